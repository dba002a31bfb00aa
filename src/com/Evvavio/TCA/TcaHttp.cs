/*
 * Tunnels broker service calls over HTTP. The client half posts one '&'-joined, URL-encoded list:
 * service name, session id, output count, result-column count, then the inputs. The server half is
 * an ASP.NET handler that replays that list on a TCAConnection to the broker named in app
 * settings. The reply uses the same encoding and starts with the session id to resume, then the
 * outputs, then the result rows flattened column by column. A failure replies with the error
 * marker and the message instead. A request naming the disconnect marker only ends the session and
 * gets an empty body.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Web;
using System.IO;
using System.Net;
using System.Configuration;

namespace com.Evvavio.TCA
{
    public class TcaHttp : IHttpHandler
    {
        /// <summary>
        /// Items are URL-encoded before joining, so a '&amp;' inside an item becomes %26 and cannot
        /// split it.
        /// </summary>
        const char SEPARATOR = '&';
        /// <summary>
        /// Sent in place of a service name to end the session instead of running a service.
        /// </summary>
        internal const string DISCONNECT = "__disconnect";
        /// <summary>
        /// Takes the reply's first slot, where the session id would be, when the server call
        /// failed; the message follows it.
        /// </summary>
        internal const string ERROR = "__error";
        
        /// <summary>
        /// Null and an empty list both give an empty string. For example, ["a b", "x&amp;y"]
        /// becomes "a+b&amp;x%26y".
        /// </summary>
        private string SerializeRequest(List<String> inputs)
        {
            if (inputs == null)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < inputs.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(SEPARATOR);
                }
                sb.Append(HttpUtility.UrlEncode(inputs[i]));
            }

            return sb.ToString();
        }
        /// <summary>
        /// Splits on the raw separator first and decodes each piece afterwards, which reverses
        /// SerializeRequest. An empty string yields one empty item, not zero.
        /// </summary>
        private String[] DeserializeRequest(string request)
        {
            string[] tmp = request.Split(new char[] { SEPARATOR });
            for(int i = 0; i < tmp.Length; i++)
            {
                tmp[i] = HttpUtility.UrlDecode(tmp[i]);
            }
            return tmp;
        }

        #region Client code
        /// <summary>
        /// Blocks on the POST and its response and returns the decoded reply items. The four header
        /// items go before the inputs in the order ProcessRequest(HttpContext) reads them. A null
        /// inputs list makes AddRange throw.
        /// </summary>
        public List<string> SendRequest(string url, string svcName, string uniqueId, List<string> inputs, int nout, int nr)
        {
            List<string> payload = new List<string>();
            payload.Add(svcName);
            payload.Add(uniqueId);
            payload.Add(Convert.ToString(nout));
            payload.Add(Convert.ToString(nr));
            payload.AddRange(inputs);
            byte[] data = Encoding.UTF8.GetBytes(SerializeRequest(payload));

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.ContentLength = data.Length;

            // Implementing the request
            using (Stream stream = webRequest.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
            {
                // Only 200 is accepted; any other status the response carries is raised as a
                // TCAException.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new TCAException("Bad HTTP return code from tunnel : " + response.StatusDescription);
                }

                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        return new List<string>(DeserializeRequest(sr.ReadToEnd()));
                    }
                }
            }
        }
        #endregion

        #region Server code
        /// <summary>
        /// Opens a fresh connection for each HTTP request. It resumes the broker session only when
        /// a non-empty unique id arrives, runs the service by position, and returns the
        /// connection's unique id followed by the outputs and the flattened rows.
        /// </summary>
        private IEnumerable<string> ProcessRequest(string svcName, string uniqueId, List<string> inputs, int nout, int nr)
        {
            // These reads sit outside the try, so a missing or non-numeric tcaPort setting throws
            // out of the handler instead of becoming an error reply.
            string host = ConfigurationManager.AppSettings["tcaBroker"];
            int port = int.Parse(ConfigurationManager.AppSettings["tcaPort"]);

            TCAConnection conn = new TCAConnection();
            try
            {
                conn.Connect(host, port, "6", uniqueId, uniqueId != null && uniqueId.Length > 0);
                if (svcName == DISCONNECT)
                {
                    conn.Disconnect(false);
                    return null;
                }

                TCAService svc = conn.Service(svcName);
                int i;

                for (i = 0; i < inputs.Count; i++)
                {
                    svc.setInputStr(i, inputs[i]);
                }

                svc.Execute();

                List<string> rc = new List<string>();
                
                for (i = 0; i < nout; i++)
                {
                    rc.Add(svc.getOutputStr(i));
                }

                // Each More() call moves to one row, and nr columns are read from it. So 2 rows of
                // 3 columns add 6 items after the outputs.
                if (nr > 0)
                {
                    while (svc.More())
                    {
                        for (i = 0; i < nr; i++)
                        {
                            rc.Add(svc.getResultStr(i));
                        }
                    }
                }

                conn.Disconnect(true);
                // The id is read after Disconnect(true) and placed first, because the client takes
                // item 0 as the session id for its next call.
                rc.Insert(0, conn.UniqueId);
                return rc;
            }
            catch (Exception ex)
            {
                // An error reply carries no unique id to resume the session with, so it is ended
                // here; a failure to end it leaves the first error as the one reported.
                try
                {
                    conn.Disconnect(false);
                }
                catch (TCAException)
                {
                }
                // The message travels as a normal 200 reply; the client recognises the failure
                // only by the marker in item 0.
                return new List<string> { ERROR, ex.Message };
            }
        }

        /// <summary>
        /// The handler keeps no per-request data in fields, so it reports one instance as reusable
        /// across requests.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        /// <summary>
        /// Reads the whole body and requires the four header items. It then writes the reply items
        /// URL-encoded and '&amp;'-joined; a null result from a disconnect leaves the body empty.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            
            StreamReader sr = new StreamReader(request.InputStream);

            // Get the request from the input stream. It should be a k-v url
            // encoded stream
            string[] tmp = DeserializeRequest(sr.ReadToEnd());
            sr.Close();

            // Too few items is thrown out of the handler instead of being sent back as an error
            // reply.
            if (tmp.Length < 4)
            {
                throw new TCAException("Bad HTTP request - not enough parameters");
            }

            string svcName = tmp[0];
            string uniqueId = tmp[1];
            // Non-numeric counts make Convert.ToInt32 throw here, outside the inner error
            // handling.
            int nOut = Convert.ToInt32(tmp[2]);
            int nRs = Convert.ToInt32(tmp[3]);
            List<String> inputs = new List<String>();

            for (int i = 4; i < tmp.Length; i++)
            {
                inputs.Add(tmp[i]);
            }
            IEnumerable<string> rcs = ProcessRequest(svcName, uniqueId, inputs, nOut, nRs);
            if (rcs != null)
            {
                bool first = true;
                foreach (string res in rcs)
                {
                    if (!first)
                    {
                        context.Response.Write(SEPARATOR);
                    }
                    else
                    {
                        first = false;
                    }
                    context.Response.Write(HttpUtility.UrlEncode(res));
                }
            }
        }
        #endregion
    }
}
