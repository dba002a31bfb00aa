/*
 * Drives the client through the HTTP tunnel at Url: tests open a connection from the URL, declare
 * how many inputs, outputs and result columns a service has, then run echo or split and check
 * outputs, rows, UniqueId, callbacks and errors. Two tests call TcaHttp.SendRequest directly; its
 * reply list starts with the session id, or "__error", and then the outputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using com.Evvavio.TCA;
using Xunit;

namespace com.Evvavio.TCA.Tests
{
	/// <summary>
	/// Tests of the HTTP tunnel, against TcaHttp as the README's test command hosts it in front of the stand-in.
	/// </summary>
	public class HttpTests
	{
		const string Url = "http://127.0.0.1:8088/tca.ashx";

		/// <summary>
		/// Over HTTP a service works from these counts, so every value a test sets or reads must
		/// fall inside them.
		/// </summary>
		static TCAService Declare(TCAConnection con, string name, int nIn, int nOut, int nRs)
		{
			TCAService svc = con.Service(name);
			svc.DeclareParamNo(ParamUsage.IN, nIn);
			svc.DeclareParamNo(ParamUsage.OUT, nOut);
			svc.DeclareParamNo(ParamUsage.RSET, nRs);
			return svc;
		}

		[Fact]
		public void ExecuteThroughTheTunnelResumesTheSession()
		{
			TCAConnection con = TCAConnection.OpenConnection(Url);
			Assert.IsType<TcaHttpConnection>(con);
			// The separator input is not declared, so it goes empty and the server splits on white
			// space: "one two three" gives count 3 and rows 1=one, 2=two, 3=three.
			TCAService split = Declare(con, "split", 1, 1, 2);
			split.setInputStr(0, "one two three");
			split.Execute();
			Assert.Equal("3", split.getOutputStr(0));
			List<string> rows = new List<string>();
			while (split.More())
				rows.Add(split.getResultStr(0) + "=" + split.getResultStr(1));
			Assert.Equal(new[] { "1=one", "2=two", "3=three" }, rows);
			// Running again replaces the rows, because the server's Run clears them and restarts
			// the fetch position.
			split.setInputStr(0, "four five");
			split.Execute();
			rows.Clear();
			while (split.More())
				rows.Add(split.getResultStr(1));
			Assert.Equal(new[] { "four", "five" }, rows);
			string first = con.UniqueId;
			Assert.False(string.IsNullOrEmpty(first));

			TCAService echo = Declare(con, "echo", 1, 1, 0);
			echo.setInputStr(0, "a&b=c d");
			echo.Execute();
			Assert.Equal("a&b=c d", echo.getOutputStr(0));
			Assert.NotEqual(first, con.UniqueId);

			// A service whose inputs were never declared goes with none.
			TCAService bare = con.Service("echo");
			// Only an output is declared, so no input is sent; the server's Arg reads a missing
			// input as "", which echo returns.
			bare.DeclareParamNo(ParamUsage.OUT, 1);
			bare.Execute();
			Assert.Equal("", bare.getOutputStr(0));
			con.Disconnect();
		}

		[Fact]
		public void BeginExecuteCallsBackAndRaisesExecuteCompleted()
		{
			TCAConnection con = TCAConnection.OpenConnection(Url);
			TcaHttpService svc = (TcaHttpService)Declare(con, "echo", 1, 1, 0);
			bool completed = false;
			svc.ExecuteCompleted += delegate { completed = true; };
			svc.setInputStr(0, "later");
			object state = new object();
			object got = null;
			string output = null;
			ManualResetEvent done = new ManualResetEvent(false);
			svc.BeginExecute(delegate(IAsyncResult r)
			{
				got = r.AsyncState;
				output = svc.getOutputStr(0);
				done.Set();
			}, state);
			// The callback may run on another thread, so the test waits on done for up to 30
			// seconds before reading what it captured.
			Assert.True(done.WaitOne(30000));
			Assert.Same(state, got);
			Assert.Equal("later", output);
			Assert.True(completed);
			con.Disconnect();
		}

		[Fact]
		public void DisconnectEndsTheSessionOnTheServer()
		{
			TCAConnection con = TCAConnection.OpenConnection(Url);
			TCAService svc = Declare(con, "echo", 1, 1, 0);
			svc.setInputStr(0, "x");
			svc.Execute();
			string id = con.UniqueId;
			con.Disconnect();

			// A direct request with the id of the ended session must come back as "__error".
			List<string> reply = new TcaHttp().SendRequest(Url, "echo", id, new List<string> { "x" }, 1, 0);
			Assert.Equal("__error", reply[0]);
		}

		[Fact]
		public void ErrorsBecomeTcaExceptions()
		{
			TCAConnection con = TCAConnection.OpenConnection(Url);
			TCAService svc = Declare(con, "nosuch", 1, 1, 0);
			// The message puts "Server returned error : " before the server's own text, here from
			// Describe.
			Assert.StartsWith("Server returned error : unknown service 'nosuch'", Assert.Throws<TCAException>(() => svc.Execute()).Message);
			Assert.Throws<TCAException>(() => svc.drop());
			Assert.Throws<TCAException>(() => svc.Poll());
			Assert.Throws<TCAException>(() => svc.ExecuteAsync());
			Assert.Throws<TCAException>(() => con.Connect("127.0.0.1", 7563));

			HttpWebRequest post = (HttpWebRequest)WebRequest.Create(Url);
			post.Method = "POST";
			// The body has a service name and a separator but nothing after it; the tunnel must
			// answer 500.
			byte[] body = Encoding.UTF8.GetBytes("echo&");
			using (Stream s = post.GetRequestStream())
				s.Write(body, 0, body.Length);
			WebException e = Assert.Throws<WebException>(() => post.GetResponse());
			Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)e.Response).StatusCode);

			// A failed HTTP call reaches the caller instead of leaving it waiting.
			TCAService lost = Declare(TCAConnection.OpenConnection("http://127.0.0.1:8088/nosuch.ashx"), "echo", 1, 1, 0);
			// Task.Run with a 30-second Wait turns a hang into a failed assertion; this path is
			// not the tunnel's, so the call must end in TCAException.
			Task<Exception> call = Task.Run(() => Record.Exception(() => lost.Execute()));
			Assert.True(call.Wait(30000));
			Assert.IsType<TCAException>(call.Result);
			// FreePort gives a port with nothing listening, so the request is refused and
			// Disconnect must raise TCAException.
			TCAConnection refused = TCAConnection.OpenConnection("http://127.0.0.1:" + TcpTests.FreePort() + "/tca.ashx");
			call = Task.Run(() => Record.Exception(() => refused.Disconnect()));
			Assert.True(call.Wait(30000));
			Assert.IsType<TCAException>(call.Result);
		}

		[Fact]
		public void SendRequestReturnsTheUniqueIdAndOutputs()
		{
			TcaHttp tunnel = new TcaHttp();
			// An empty id starts a new session; the reply is the new id, then echo's one output.
			List<string> reply = tunnel.SendRequest(Url, "echo", "", new List<string> { "hi" }, 1, 0);
			Assert.Equal(2, reply.Count);
			Assert.NotEqual("", reply[0]);
			Assert.Equal("hi", reply[1]);
			tunnel.SendRequest(Url, "__disconnect", reply[0], new List<string>(), 0, 0);
		}
	}
}
