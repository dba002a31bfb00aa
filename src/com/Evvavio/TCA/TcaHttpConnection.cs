/*
 * Provides a TCAConnection whose services post their calls to an HTTP tunnel. Connect(dsn) only
 * records the tunnel URL and clears the session id. Members that need a direct broker socket,
 * including host/port connect, throw.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace com.Evvavio.TCA
{
    public class TcaHttpConnection: TCAConnection
    {
        private string _url;
        public override void Connect(string dsn)
        {
            _url = dsn;
            // Null starts without a session; each reply's first item then becomes the id sent with
            // the next call.
            UniqueId = null;
        }

        public override void Connect(string host, int port)
        {
            throw new TCAException("Host/port connect not implemented over HTTP");
        }

        public override void Disconnect()
        {
            // Sends the disconnect marker with the current id and no inputs, outputs or result
            // columns, then leaves the id empty.
            TcaHttpRequest.SendRequest(_url, TcaHttp.DISCONNECT, UniqueId, new List<string>() , 0, 0);
            UniqueId = "";
        }

        public override TCAService Service(string svcname)
        {
            return new TcaHttpService(this, svcname);
        }

        public string Url
        {
            get { return _url; }
        }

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
}
