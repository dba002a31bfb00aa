/*
 * Sends one service call to the HTTP tunnel as a form-encoded POST and parses the reply into a
 * list of strings. The body is the service name, unique id, output count and row width, followed
 * by the inputs, each URL-encoded and joined with '&'; the reply is split and decoded the same
 * way. SendRequestAsync starts the chain, GotRequestStream writes the body and GotResponse reads
 * the reply. Each step is wrapped by Guarded, so a failure is stored and still reaches the
 * caller's callback. Outputs then returns the parsed list or throws the stored error, and
 * SendRequest wraps the whole chain in a blocking wait.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;
using System.Web;

namespace com.Evvavio.TCA {

    class TcaHttpRequest : IAsyncResult {

        /// <summary>
        /// URL-encoding turns any '&amp;' inside a value into %26, so splitting on this character
        /// recovers exactly the encoded items.
        /// </summary>
        private const char SEPARATOR = '&';
        internal const String DISCONNECT = "__disconnect";

        private String _url;
        private String _svcName;
        private String _uniqueId;
        private List<String> _inputs;
        /// <summary>
        /// Sent as the third and fourth items of the body; TcaHttpService passes its output count
        /// and fields per result row here.
        /// </summary>
        private int _nout;
        private int _nr;
        private byte [] _buf;
        private List<String> _outputs;
        private bool complete = false;
        private AsyncCallback _callback;
        /// <summary>
        /// Caller's object, handed back through Service so the completion handler can find it.
        /// </summary>
        private Object _callback_svc;
        private Exception _error;

        internal List<String> Outputs{
            get {
                // A failed call throws its error to whoever reads the reply.
                if (_error != null) {
                    throw _error;
                }
                return _outputs;
            }
        }

        internal bool IsComplete {
            get { return complete;}
        }

        internal Object Service {
            get { return _callback_svc;}
        }

        internal TcaHttpRequest (String url, String svcName, String uniqueId, List<String> inputs, int nout, int nr) {
            _url = url;
            _svcName = svcName;
            _uniqueId = uniqueId;
            _inputs = inputs;
            _nout = nout;
            _nr = nr;
        }

        internal static List<String> SendRequest (String url, String svcName, String uniqueId, List<String> inputs, int nout, int nr) {
            TcaHttpRequest req = new TcaHttpRequest(url, svcName, uniqueId, inputs, nout, nr);
            // The callback only signals; WaitOne returns once GotResponse or Guarded has run it,
            // whether the call succeeded or failed.
            ManualResetEvent replied = new ManualResetEvent(false);
            req.SendRequestAsync(delegate(IAsyncResult result) { replied.Set(); }, null);
            replied.WaitOne();
            return req.Outputs;
        }

        private String SerializeRequest (List<String> inputs) {
            if (inputs == null) {
                // With no inputs the body is empty.
                return "";
            } 
            StringBuilder buf = new StringBuilder();
            for (int i=0; i < inputs.Count; i++) {
                if (i > 0) {
                    buf.Append(SEPARATOR);
                }
                buf.Append(HttpUtility.UrlEncode(inputs[i]));
            }
            return buf.ToString();
        }

        private String [] DeserializeRequest (String request) {
            // An empty reply gives one empty item, not an empty array.
            String [] parts = request.Split(SEPARATOR);
            for (int i=0; i < parts.Length; i++) {
                parts[i] = HttpUtility.UrlDecode(parts[i]);
            }
            return parts;
        }
        

        // use asynchronous operation
        internal void SendRequestAsync (AsyncCallback callback, Object svcObj) {
            // Cleared so a reused instance never shows the previous reply.
            _outputs = null;
            List<String> tempInput = new List<String>();

            tempInput.Add(_svcName);
            tempInput.Add(_uniqueId);
            tempInput.Add(Convert.ToString(_nout));
            tempInput.Add(Convert.ToString(_nr));
            // Example: service S, id X, nout 1, nr 2 and input "a&b" give the body S&X&1&2&a%26b.
            tempInput.AddRange(_inputs);

            _callback = callback;
            _callback_svc = svcObj;
            // The bytes are kept in a field because GotRequestStream writes them later, from the
            // stream callback.
            _buf = Encoding.UTF8.GetBytes(SerializeRequest(tempInput));
            HttpWebRequest  req = (HttpWebRequest)WebRequest.Create(new Uri(_url));
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            // Continues in GotRequestStream then GotResponse; the callback runs once the reply is
            // parsed or a step has failed.
            req.BeginGetRequestStream(Guarded(GotRequestStream), req);
        }

        void GotRequestStream(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            // Disposing the stream ends the body before the response is requested.
            using (Stream poststream = req.EndGetRequestStream(result)) {
                poststream.Write(_buf, 0, _buf.Length);
            }
            req.BeginGetResponse(Guarded(GotResponse), req);
        }

        void GotResponse(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            using (HttpWebResponse rsp = (HttpWebResponse)req.EndGetResponse(result)) {
                // Handed to the callback by Guarded, and thrown from Outputs.
                if (rsp.StatusCode != HttpStatusCode.OK) {
                    throw (new TCAException("Bad HTTP return code from tunnel : " + rsp.StatusDescription));
                }
                using (Stream strm = rsp.GetResponseStream()) {
                    using (StreamReader rdr = new StreamReader(strm)) {
                        _outputs = new List<string>(DeserializeRequest(rdr.ReadToEnd()));
                        // Marked before the callback, so an exception thrown by the callback is
                        // rethrown by Guarded rather than stored as a request error.
                        complete = true;
                        _callback(this);
                    }
                }
            }
        }

        // A step that fails still ends in the callback, with the error kept for Outputs; an error
        // from the callback itself goes on as before.
        AsyncCallback Guarded(AsyncCallback step) {
            return delegate(IAsyncResult result) {
                try {
                    step(result);
                }
                catch (Exception e) {
                    if (complete) {
                        throw;
                    }
                    // Other errors are wrapped with the original as InnerException, so readers of
                    // Outputs only see TCAException.
                    _error = e is TCAException ? e : new TCAException(e.Message, e);
                    complete = true;
                    _callback(this);
                }
            };
        }
        #region IAsyncResult Members

        public object AsyncState {
            // EndExecute in TcaHttpService casts AsyncState back to this request to read Outputs
            // and Service.
            get { return this;}
        }

        public System.Threading.WaitHandle AsyncWaitHandle {
            get { throw new NotSupportedException("The method or operation is not implemented."); }
        }

        public bool CompletedSynchronously {
            get { return false; }
        }

        public bool IsCompleted {
            get { return true; }
        }

        #endregion
    }
}
