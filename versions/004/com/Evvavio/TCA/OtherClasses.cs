using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;

namespace com.Evvavio.TCA
{
    /// <summary>
    ///   An exception that is thrown when a client cannot be found.
    /// </summary>
    public class TCANoClientException : TCAException
    {
        public TCANoClientException(string msg)
            : base(msg)
        {
        }
    }

    /// <summary>
    ///   A Connection that allows TCA to function over HTTP
    /// </summary>
    /// <remarks>
    ///   Compatible with Silverlight
    /// </remarks>
    public class TcaHttpConnection : TCAConnection
    {
        private string _url;

        /// <summary>
        /// Only stores the address; no request is sent here, and the session id is cleared so the
        /// next request starts without one.
        /// </summary>
        public override void Connect(String dsn)
        {
            //Connect is done asynchronously, no further action required
            _url = dsn;
            UniqueId = null;
        }

        /// <summary>
        /// Over HTTP a connection is addressed by URL, so host/port always throws; use Connect(dsn)
        /// instead.
        /// </summary>
        public override void Connect(String host, int port)
        {
            throw new TCAException("Host/port connect not implemented over HTTP");
        }

        /// <summary>
        /// Sends the "__disconnect" command with the current session id and an empty parameter
        /// list, then blanks the id so later requests carry no stale session.
        /// </summary>
        public override void Disconnect()
        {
            TcaHttpRequest.SendRequest(
                _url, TcaHttpRequest.DISCONNECT, UniqueId,
                new List<string>(), 0, 0
                );
            UniqueId = "";
        }

        public override TCAService Service(String svcname)
        {
            return new TcaHttpService(this, svcname);
        }

        public string Url
        {
            get { return _url; }
        }

        /// <summary>
        /// handle, ServiceName and NumServices always throw over HTTP; callers must not rely on
        /// them with this connection.
        /// </summary>
        public override int handle()
        {
            throw new TCAException("Not implemented for connections over HTTP");
        }

        public override string ServiceName(int sno)
        {
            throw new TCAException("Not implemented for connections over HTTP");
        }

        public override int NumServices()
        {
            throw new TCAException("Not implemented for connections over HTTP");
        }
    }

    /// <summary>
    ///   For returning an asynchronous result.  Implements <see cref="System.IAsyncResult" />
    /// </summary>
    /// <remarks>
    ///   Compatible with Silverlight
    /// </remarks>
    class TcaServiceResult : IAsyncResult
    {
        private Object _asyncState;
        private ManualResetEvent _waitHnd;

        internal TcaServiceResult(Object state)
        {
            _asyncState = state;
            _waitHnd = new ManualResetEvent(false);
        }

        public object AsyncState
        {
            get { return _asyncState; }
        }

        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get { return _waitHnd; }
        }

        public Boolean CompletedSynchronously
        {
            get { return false; }
        }

        public Boolean IsCompleted
        {
            get { return true; }
        }
    }

    /// <summary>
    /// Encapsulates an outgoing or incoming message.
    /// </summary>
    internal class PipeString
    {
        public string Data;
        public Encoding Encoding;
        public PipeString(string data, Encoding encoding)
        {
            Data = data;
            Encoding = encoding;
        }
    }
}
