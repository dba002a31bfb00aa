/*
 * Runs a named broker service through the HTTP tunnel as a TCAService. Callers size inputs,
 * outputs and result columns with DeclareParamNo, fill inputs by position, then call BeginExecute
 * or the blocking Execute. Both send one request carrying the connection's session id. EndExecute
 * splits the reply into the new session id, output values and result rows, which getOutputStr,
 * More and getResultStr then read. TcaServiceResult is the completion object handed to a
 * BeginExecute caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace com.Evvavio.TCA
{
    /// <summary>
    /// Wraps the caller's state for the completion callback and reports the work as finished, never
    /// synchronously.
    /// </summary>
    internal class TcaServiceResult : IAsyncResult
    {
        private object _asyncState;
        private ManualResetEvent _waitHnd;

        internal TcaServiceResult(object state)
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

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return true; }
        }
    }
    
    public class TcaHttpService : TCAService
    {
        private string _svcname;
        private TcaHttpConnection _conn;
        private List<string> _inputs;
        private List<string> _outputs;
        /// <summary>
        /// Each entry is one row holding nRs column strings.
        /// </summary>
        private List<string[]> _results;
        private int nOut;
        private int nRs;
        /// <summary>
        /// Row cursor: set to -1 after each reply, and advanced by More() before any row is read.
        /// </summary>
        private int resultPos;
        private AsyncCallback _executeCompletedCallback;

        /// <summary>
        /// Inputs start empty, so setInputStr throws on any index until DeclareParamNo(IN, n) has
        /// run.
        /// </summary>
        internal TcaHttpService(TcaHttpConnection conn, string svcname)
        {
            _conn = conn;
            _svcname = svcname;
            _inputs = new List<string>();
            _outputs = new List<string>();
            _results = new List<string[]>();
            nOut = 0;
            nRs = 0;
        }

        /// <summary>
        /// Names are ignored; only the counts given to DeclareParamNo shape the request.
        /// </summary>
        public override void DeclareParam(string name, int id, ParamUsage usage)
        {
        }

        public override void DeclareParamNo(ParamUsage usage, int no)
        {

            switch (usage)
            {
                case ParamUsage.IN:
                    // Replaces the list with n empty strings and drops earlier values, so it must
                    // come before setInputStr.
                    _inputs = new List<string>(no);
                    for(int i = 0; i < no; i++)
                    {
                        _inputs.Add("");
                    }
                    break;
                case ParamUsage.OUT:
                    nOut = no;
                    break;
                case ParamUsage.RSET:
                    nRs = no;
                    break;
             }
        }
        
        /// <summary>
        /// The callback is stored and invoked from EndExecute once the reply is parsed. Previous
        /// outputs and rows are cleared before sending so they do not mix with this reply.
        /// </summary>
        public override void BeginExecute(AsyncCallback callback, Object svc)
        {
            _executeCompletedCallback = callback;
            TcaHttpRequest tReq = new TcaHttpRequest(_conn.Url, _svcname,
                _conn.UniqueId, _inputs, nOut, nRs);
            _outputs.Clear();
            _results.Clear();
            tReq.SendRequestAsync(new AsyncCallback(EndExecute), svc);
        }

        /// <summary>
        /// Walks the reply by position. Item 0 is the session id or the error marker, items 1 to
        /// nOut are outputs, and later items are grouped nRs at a time into rows. With nOut=1 and
        /// nRs=2, [id, o, a, b, c, d] gives output o and rows [a, b] and [c, d]. After the error
        /// marker, the next item, the server's message, is thrown as a TCAException.
        /// </summary>
        private void EndExecute(IAsyncResult result)
        {
            int i = 0;
            List<string> tempResult = new List<string>(nRs);
            TcaHttpRequest tReq = (TcaHttpRequest)result.AsyncState;
            List<string> res = tReq.Outputs;
            bool errorReturned = false;
            
            foreach (string o in res)
            {
                if (errorReturned)
                {
                    throw new TCAException("Server returned error : " + o);
                }
                
                if (i == 0)
                {
                    if (o == TcaHttp.ERROR)
                    {
                        errorReturned = true;
                    }
                    else
                    {
                        _conn.UniqueId = o;
                    }
                }
                else if (i < nOut + 1)
                {
                    _outputs.Add(o);
                }
                else
                {
                    tempResult.Add(o);
                    // Items after the last full row stay in tempResult and are dropped when the
                    // method returns.
                    if (tempResult.Count == nRs)
                    {
                        _results.Add(tempResult.ToArray());
                        tempResult.Clear();
                    }
                }
                
                i++;
            }
            
            // Rewinds the cursor so the first More() moves to row 0.
            resultPos = -1;
            _conn.UniqueId = res[0];
            i = 1;
            
            while(i < nOut + 1)
            {
                _outputs.Add(res[i]);
                i++;
            }

            // The event fires before the stored callback runs.
            if (ExecuteCompleted != null)
            {
                ExecuteCompleted(this, EventArgs.Empty);
            }

            _executeCompletedCallback.Invoke(new TcaServiceResult(tReq.Service));
        }


        /// <summary>
        /// Blocks by running the asynchronous path and waiting on an event. The stored completion
        /// callback sets the event after EndExecute succeeds, and the HTTP callback sets it on
        /// failure. It replaces any callback an earlier BeginExecute stored.
        /// </summary>
        public override void Execute(bool async)
        {
            if (async) {
                throw new TCAException("Async calls not implemented over HTTP - use BeginExecute() instead");
            }
            ManualResetEvent waitUntilComplete = new ManualResetEvent(false);
            Exception error = null;
            _executeCompletedCallback = delegate(IAsyncResult target)
            {
                waitUntilComplete.Set();
            };

            TcaHttpRequest tReq = new TcaHttpRequest(_conn.Url, _svcname,
                _conn.UniqueId, _inputs, nOut, nRs);
            _outputs.Clear();
            _results.Clear();

            // An error in the reply is thrown on the thread that got the response; it is handed to this caller.
            AsyncCallback httpCallback = delegate(IAsyncResult result)
            {
                try
                {
                    EndExecute(result);
                }
                catch (Exception e)
                {
                    error = e;
                    waitUntilComplete.Set();
                }
            };

            tReq.SendRequestAsync(httpCallback, null);
            waitUntilComplete.WaitOne();
            if (error != null)
            {
                // Rethrowing the caught object with throw resets its stack trace to this method.
                throw error;
            }
        }

        // An older version of Execute().
        public void ExecuteOld(bool async)
        {
            if (async) {
                throw new TCAException("Async calls not implemented over HTTP - use BeginExecute() instead");
            }
            // Parses the reply as EndExecute does, but without the error-marker check. It clears
            // the inputs list afterwards, so DeclareParamNo(IN, n) must run again before
            // setInputStr.
            List<string> res = TcaHttpRequest.SendRequest(_conn.Url, _svcname, _conn.UniqueId, _inputs, nOut, nRs);
            _outputs.Clear();
            int i = 0;
            
            List<string> tempResult = new List<string>(nRs);
            
            foreach (string o in res)
            {
                if (i == 0)
                {
                    _conn.UniqueId = o;
                }
                else if (i < nOut + 1)
                {
                    _outputs.Add(o);
                }
                else
                {
                    tempResult.Add(o);
                    if (tempResult.Count == nRs)
                    {
                        _results.Add(tempResult.ToArray());
                        tempResult.Clear();
                    }
                }
                
                i++;
            }
            
            resultPos = -1;
            _conn.UniqueId = res[0];
            i = 1;
            
            while(i < nOut + 1)
            {
                _outputs.Add(res[i]);
                i++;
            }

            _inputs.Clear();
        }

        public event EventHandler ExecuteCompleted;
        
        public override string getOutputStr(int clientpos)
        {
            return _outputs[clientpos];
        }

        /// <summary>
        /// The encoding argument is not used; the value is stored as given.
        /// </summary>
        protected override void setInputStr(int clientPos, string value, Encoding encoding)
        {
            _inputs[clientPos] = value;
        }

        public override void drop()
        {
            throw new TCAException("Not implemented for connections over HTTP");
        }

        /// <summary>
        /// Reads column clientPos of the row More() last moved to. Calling it before More() indexes
        /// -1 and throws.
        /// </summary>
        public override string getResultStr(int clientPos)
        {
            return _results[resultPos][clientPos];
        }

        /// <summary>
        /// Advances first, then tests, so while (More()) visits rows 0 to Count-1. After it returns
        /// false the cursor stays past the end.
        /// </summary>
        public override bool More()
        {
            resultPos++;
            return resultPos < _results.Count;
        }

        public override bool Poll()
        {
            throw new TCAException("Not implemented for connections over HTTP");
        }

    }

}
