/*
 * Runs a named service over HTTP using TcaHttpRequest. DeclareParamNo fixes the number of input
 * slots, output values and fields per result row, and setInputStr fills the slots by position.
 * Execute then blocks for the reply, while BeginExecute returns at once and EndExecute handles the
 * reply. Each reply starts with the connection's new unique id, followed by the outputs and then
 * the result fields, which are cut into rows. More moves a row cursor that getResultStr reads, so
 * More must return true before the first getResultStr.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace com.Evvavio.TCA {
    public class TcaHttpService : TCAService {

        private String _svcname;
        private TcaHttpConnection _conn;
        private List<String> _inputs;
        private List<String> _outputs;
        private List<String[]> _results;
        private int nOut=0;
        private int nRs = 0;
        private int resultPos;
        private AsyncCallback _executeCompletedCallback;
        private event EventHandler _executeCompleted;

        internal TcaHttpService (TcaHttpConnection conn, String svcname) {
            _conn = conn;
            _svcname = svcname;
            _inputs = new List<String>();
            _outputs = new List<String>();
            _results = new List<String[]>();
        }

        public override void DeclareParam(String name, int id, ParamUsage usage) {
            // this is a no-op. We don't use it presently because our server doesn't. But it might be needed
            return;
        }

        public override void DeclareParamNo(ParamUsage usage, int no) {
            switch(usage) {
                case ParamUsage.OUT:
                    nOut = no;
                    return;

                case ParamUsage.RSET:
                    nRs = no;
                    return;

                case ParamUsage.IN:
                    // Replaces the slots with no empty strings; setInputStr can then write only
                    // indexes 0 to no - 1.
                    _inputs = new List<String>(no);
                    for (int i = 0; i < no; i++) {
                        _inputs.Add("");
                    }
                    return;
            }
        }

        public override void BeginExecute(AsyncCallback callback, Object svc) {
            _executeCompletedCallback = callback;
            // Inputs and counts are read now; the reply is handled in EndExecute once the request
            // completes.
            TcaHttpRequest req = new TcaHttpRequest(_conn.Url, _svcname, _conn.UniqueId, _inputs, nOut, nRs);
            _outputs.Clear();
            _results.Clear();
            req.SendRequestAsync(new AsyncCallback(EndExecute), svc);
        }

        void EndExecute(IAsyncResult result) {
            int i=0;
            List<string> reslist = new List<string>(nRs);
            TcaHttpRequest reqres = (TcaHttpRequest) result.AsyncState;
            // If the request failed this throws the stored error, so neither the event nor the
            // callback below runs.
            List<String> list = reqres.Outputs;
            // Example: nOut 1, nRs 2 and the reply [id, o, a, b, c, d, e] give UniqueId id, output
            // o and rows {a, b} and {c, d}; the leftover e never fills a row and is dropped.
            foreach (String s in list) {
                if (i == 0) {
                    _conn.UniqueId = s;
                } else if (i < nOut + 1) {
                    _outputs.Add(s);
                } else {
                    reslist.Add(s);
                    if (reslist.Count == nRs) {
                        _results.Add(reslist.ToArray());
                        reslist.Clear();
                    }
                }
                i++;
            }
            resultPos = -1;
            _conn.UniqueId = list[0];
            for (i = 1; i < nOut + 1; i++) {
                _outputs.Add(list[i]);
            }

            if (_executeCompleted != null) {
                _executeCompleted(this, EventArgs.Empty);
            }

            // Hands back the object given to BeginExecute, carried by the request as Service.
            _executeCompletedCallback(new TcaServiceResult(reqres.Service));
        }

        public override void Execute (bool async) {
            if (async) {
                throw (new TCAException("Async calls not implemented over HTTP"));
            }
            // Blocks the calling thread until the reply arrives; a failed request throws
            // TCAException from here.
            List<String> list = TcaHttpRequest.SendRequest(_conn.Url, _svcname, _conn.UniqueId, _inputs, nOut, nRs);
            _outputs.Clear();
            _results.Clear();
            int i=0;
            List<string> reslist = new List<string>(nRs);
            foreach (String s in list) {
                if (i == 0) {
                    _conn.UniqueId = s;
                } else if (i < nOut + 1) {
                    _outputs.Add(s);
                } else  {
                    reslist.Add(s);
                    if (reslist.Count == nRs) {
                        _results.Add(reslist.ToArray());
                        reslist.Clear();
                    }
                }
                i++;
            }
            // Resets the cursor so the first More() moves to row 0.
            resultPos = -1;
            _conn.UniqueId = list[0];
            for (i=1; i < nOut+1; i++) {
                _outputs.Add(list[i]);
            }
            // The list is now empty, so inputs must be declared again with DeclareParamNo before
            // they are set for another call.
            _inputs.Clear();
        }

        public event EventHandler ExecuteCompleted {
            add {
                _executeCompleted += value;
            }
            remove {
                _executeCompleted -= value;
            }
        }

        public override string getOutputStr(int clientpos) {
            return _outputs[clientpos];
        }

        protected override void setInputStr(int clientPos, string value, Encoding encoding) {
            _inputs[clientPos] = value;
        }

        public override void drop() {
            throw (new TCAException("Not implemented for connections over HTTP"));
        }

        public override String getResultStr(int clientPos) {
            // Reads the row chosen by the last More(); field indexes follow reply order.
            return _results[resultPos][clientPos];
        }

        public override bool More() {
            // The first call after an execute moves the cursor from -1 to row 0.
            ++resultPos;
            return (resultPos < _results.Count);
        }

        public override bool Poll () {
            throw (new TCAException("Not implemented for connections over HTTP"));
        }

    }
}
