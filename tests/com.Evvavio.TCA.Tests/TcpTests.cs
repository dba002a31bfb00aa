using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using com.Evvavio.TCA;
using Microsoft.Win32;
using Xunit;

namespace com.Evvavio.TCA.Tests
{
	/// <summary>
	/// Tests over TCP, against the stand-in TCA server that the README's test command starts on 127.0.0.1:7563.
	/// </summary>
	public class TcpTests
	{
		const string Host = "127.0.0.1";
		const int Port = 7563;

		/// <summary>
		/// Opens a fresh service each call; with nothing declared, TCP goes by the server's
		/// description, where echo's one parameter "value" has usage 0, so slot 0 is both input and
		/// output.
		/// </summary>
		static string Echo(TCAConnection con, string value)
		{
			TCAService svc = con.Service("echo");
			svc.setInputStr(0, value);
			svc.Execute();
			return svc.getOutputStr(0);
		}

		/// <summary>
		/// Port 0 lets the system pick a free port; stopping the listener leaves it with nobody
		/// listening, so connecting there is refused.
		/// </summary>
		internal static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		[Fact]
		public void ConnectByHostAndPortRunsAServiceAndDisconnects()
		{
			TCAConnection con = new TCAConnection();
			con.Connect(Host, Port);
			Assert.Equal("hello", Echo(con, "hello"));
			con.Disconnect();
			Assert.Throws<TCAException>(() => con.NumServices());

			con = TCAConnection.OpenConnection(Host, Port);
			Assert.Equal("again", Echo(con, "again"));
			con.Disconnect();
		}

		[Fact]
		public void DsnIsLookedUpInCurrentUserThenLocalMachineThenWow6432NodeThenLocalhost()
		{
			// The Guid suffix keeps these keys apart from any that already exist.
			string dsn = "TcaTestDsn" + Guid.NewGuid().ToString("N");
			string key = "Software\\Evvavio\\TCF_Client\\" + dsn;
			string wowKey = "Software\\Wow6432Node\\Evvavio\\TCF_Client\\" + dsn;
			// Three different ports let each error message show which key was read.
			int users = FreePort(), machine = FreePort(), wow = FreePort();
			try
			{
				// Ports where nothing listens: the error names the host and port that the key held.
				Registry.CurrentUser.CreateSubKey(key).SetValue("HostName", Host);
				Registry.CurrentUser.OpenSubKey(key, true).SetValue("Port", users.ToString());
				Registry.LocalMachine.CreateSubKey(key).SetValue("HostName", Host);
				// This Port is stored as a number and the others as strings, so the lookup has to
				// take both.
				Registry.LocalMachine.OpenSubKey(key, true).SetValue("Port", machine);
				Registry.LocalMachine.CreateSubKey(wowKey).SetValue("HostName", Host);
				Registry.LocalMachine.OpenSubKey(wowKey, true).SetValue("Port", wow.ToString());

				// Each deletion uncovers the next place in the order: CurrentUser, then
				// LocalMachine, then Wow6432Node.
				Assert.Contains(Host + ":" + users, Assert.Throws<TCAException>(() => TCAConnection.OpenConnection(dsn)).Message);
				Registry.CurrentUser.DeleteSubKeyTree(key);
				Assert.Contains(Host + ":" + machine, Assert.Throws<TCAException>(() => new TCAConnection().Connect(dsn)).Message);
				Registry.LocalMachine.DeleteSubKeyTree(key);
				Assert.Contains(Host + ":" + wow, Assert.Throws<TCAException>(() => TCAConnection.OpenConnection(dsn)).Message);
				Registry.LocalMachine.DeleteSubKeyTree(wowKey);

				// With no key left, the DSN falls back to localhost, where the server answers.
				TCAConnection con = TCAConnection.OpenConnection(dsn);
				Assert.Equal("fallback", Echo(con, "fallback"));
				con.Disconnect();
			}
			finally
			{
				// Passing false keeps the delete from throwing when the key is already gone, so
				// cleanup works whether or not the test got that far.
				Registry.CurrentUser.DeleteSubKeyTree(key, false);
				Registry.LocalMachine.DeleteSubKeyTree(key, false);
				Registry.LocalMachine.DeleteSubKeyTree(wowKey, false);
			}
		}

		[Fact]
		public void ServiceWithoutConnectUsesTcaHostAndTcaPort()
		{
			try
			{
				// A connection that was never connected reads these variables when Service is
				// first called.
				Environment.SetEnvironmentVariable("TCAHost", Host);
				Environment.SetEnvironmentVariable("TCAPort", Port.ToString());
				TCAConnection con = new TCAConnection();
				Assert.Equal("env", Echo(con, "env"));
				con.Disconnect();

				Environment.SetEnvironmentVariable("TCAPort", "port");
				Assert.Throws<TCAException>(() => new TCAConnection().Service("echo"));
			}
			finally
			{
				Environment.SetEnvironmentVariable("TCAHost", null);
				Environment.SetEnvironmentVariable("TCAPort", null);
			}
		}

		[Fact]
		public void ServiceDescriptionListsParametersAndColumns()
		{
			TCAConnection con = TCAConnection.OpenConnection(Host, Port);
			TCAService split = con.Service("split");
			// The counts come from split's description: text and separator have usage 1, count
			// usage 2, and pos and word are its two columns. Index 1 is past the end of the
			// outputs, so OutParamName(1) throws.
			Assert.Equal(2, split.numInputParams());
			Assert.Equal(1, split.numOutputParams());
			Assert.Equal(2, split.numResultParams());
			Assert.Equal("separator", split.InParamName(1));
			Assert.Equal("count", split.OutParamName(0));
			Assert.Equal("word", split.ResultParamName(1));
			Assert.Throws<TCAException>(() => split.OutParamName(1));

			TCAService echo = con.Service("echo");
			// Usage 0 makes "value" both an input and an output; the description lists no columns.
			Assert.Equal(new[] { "value" }, echo.getInputParams());
			Assert.Equal(new[] { "value" }, echo.getOutputParams());
			Assert.Equal(0, echo.numResultParams());
			con.Disconnect();
		}

		[Fact]
		public void TypedValuesTravelThroughEcho()
		{
			TCAConnection con = TCAConnection.OpenConnection(Host, Port);
			TCAService svc = con.Service("echo");

			svc.setInputInt(0, -42);
			svc.Execute();
			Assert.Equal(-42, svc.getOutputInt(0));

			CultureInfo saved = Thread.CurrentThread.CurrentCulture;
			// Under de-DE, setInputDec must still write 12.5 with a point; the culture is restored
			// before Execute.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			svc.setInputDec(0, 12.5m);
			Thread.CurrentThread.CurrentCulture = saved;
			svc.Execute();
			Assert.Equal(12.5m, svc.getOutputDec(0));

			svc.setInputDbl(0, 2.5);
			svc.Execute();
			// Doubles go out with nine decimals, so 2.5 is sent as "2.500000000" and echo returns
			// that text.
			Assert.Equal("2.500000000", svc.getOutputStr(0));
			Assert.Equal(2.5, svc.getOutputDbl(0));

			svc.setInputBool(0, false);
			svc.Execute();
			Assert.False(svc.getOutputBool(0));
			svc.setInputBool(0, true);
			svc.Execute();
			Assert.True(svc.getOutputBool(0));

			// Wire strings end at a 0 byte, so these zeros must travel escaped to come back
			// intact.
			byte[] bin = new byte[] { 0, 0, 7, 1, 0, 255, 0 };
			svc.setInputBin(0, bin);
			svc.Execute();
			Assert.Equal(bin, svc.getOutputBin(0));
			bin = new byte[300];
			svc.setInputBin(0, bin);
			svc.Execute();
			Assert.Equal(bin, svc.getOutputBin(0));

			// € lies outside iso-8859-1, which the server uses for every string, so the UStr calls
			// must carry it in a form that survives that.
			svc.setInputUStr(0, "Grüße €");
			svc.Execute();
			Assert.Equal("Grüße €", svc.getOutputUStr(0));

			svc.setInputValue("value", "by name");
			svc.Execute();
			// Names match regardless of case: "VALUE" finds "value".
			Assert.Equal("by name", svc.getOutputValue("VALUE"));
			Assert.Throws<TCAException>(() => svc.setInputValue("nosuch", "x"));
			con.Disconnect();
		}

		[Fact]
		public void LongValuesTravelInFramesWithFiveDigitLengths()
		{
			// 12003 characters plus the 0 terminator make a 12004-byte payload, so WriteFrame
			// writes a five-digit length with no 0 byte after it.
			string big = new string('x', 12000) + "end";
			TCAConnection con = TCAConnection.OpenConnection(Host, Port);
			Assert.Equal(big, Echo(con, big));
			con.Disconnect();
		}

		[Fact]
		public void RowsArriveOverSeveralFetches()
		{
			string[] words = Enumerable.Range(1, 250).Select(i => "w" + i).ToArray();
			TCAConnection con = TCAConnection.OpenConnection(Host, Port);
			TCAService svc = con.Service("split");
			svc.setInputStr(0, string.Join(" ", words));
			svc.Execute();
			Assert.Equal(250, svc.getOutputInt(0));
			// The server sends at most PageRows (100) rows per fetch, so only the first page is
			// held after Execute; the loop pulls 100, 100, then 50 and the 0xFFFF end mark.
			Assert.Equal(100, svc.NumResultRows());

			int row = 0;
			while (svc.More())
			{
				Assert.Equal(row + 1, svc.getResultInt(0));
				Assert.Equal(words[row], svc.getResultStr(1));
				Assert.Equal(words[row], svc.getResultValue("word"));
				row++;
			}
			Assert.Equal(250, row);
			Assert.Equal(250, svc.NumResultRows());
			// Rows are numbered from 0, so row 199 holds pos 200 and word w200, and 250 is past
			// the end.
			Assert.Equal("w200", svc.getResultValue(199, "word"));
			Assert.Equal("200", svc.getResultValue(199, 0));
			Assert.Throws<TCAException>(() => svc.getResultValue(250, "word"));

			// With "," in the separator slot, the same words arrive as 250 rows; getResultValues
			// returns them all, the last being 250, w250.
			svc.setInputStr(0, string.Join(",", words));
			svc.setInputStr(1, ",");
			svc.Execute();
			string[][] all = svc.getResultValues();
			Assert.Equal(250, all.Length);
			Assert.Equal(new[] { "250", "w250" }, all[249]);
			con.Disconnect();
		}

		[Fact]
		public void ExecuteAsyncThenPollUntilDone()
		{
			TCAConnection con = TCAConnection.OpenConnection(Host, Port);
			TCAService svc = con.Service("split");
			svc.setInputStr(0, "a b c");
			// The server runs execasync at once but sends back no outputs; each poll is answered
			// with "0" and the outputs, and the loop stops once Poll returns false.
			svc.ExecuteAsync();
			while (svc.Poll())
				Thread.Sleep(10);
			Assert.Equal(3, svc.getOutputInt(0));
			Assert.True(svc.More());
			Assert.Equal("a", svc.getResultStr(1));
			con.Disconnect();
		}

		[Fact]
		public void BeginExecuteCallsBackWithItsState()
		{
			TCAConnection con = TCAConnection.OpenConnection(Host, Port);
			TCAService svc = con.Service("echo");
			svc.setInputStr(0, "async");
			object state = new object();
			object got = null;
			string output = null;
			svc.BeginExecute(delegate(IAsyncResult r)
			{
				got = r.AsyncState;
				output = svc.getOutputStr(0);
			}, state);
			// These are checked without waiting, so over TCP the callback must have run before
			// BeginExecute returned.
			Assert.Same(state, got);
			Assert.Equal("async", output);
			con.Disconnect();
		}

		[Fact]
		public void DeclaredParametersReachTheirServerSlots()
		{
			TCAConnection con = TCAConnection.OpenConnection(Host, Port);
			TCAService svc = con.Service("split");
			// The declared order differs from the server's (text, separator): slot 0 maps to
			// separator, slot 1 to text, and "nosuch" has no server slot. So "x;y" split at ";"
			// gives count 2 in output 1, and the columns swap to word, pos.
			svc.DeclareParamNo(ParamUsage.IN, 3);
			svc.DeclareParam("separator", 0, ParamUsage.IN);
			svc.DeclareParam("text", 1, ParamUsage.IN);
			svc.DeclareParam("nosuch", 2, ParamUsage.IN);
			svc.DeclareParamNo(ParamUsage.OUT, 2);
			svc.DeclareParam("nosuch", 0, ParamUsage.OUT);
			svc.DeclareParam("count", 1, ParamUsage.OUT);
			svc.DeclareParamNo(ParamUsage.RSET, 2);
			svc.DeclareParam("word", 0, ParamUsage.RSET);
			svc.DeclareParam("pos", 1, ParamUsage.RSET);

			svc.setInputStr(0, ";");
			svc.setInputStr(1, "x;y");
			svc.setInputStr(2, "ignored");
			svc.Execute();
			Assert.Equal(2, svc.getOutputInt(1));
			Assert.Throws<TCAException>(() => svc.getOutputStr(0));
			Assert.True(svc.More());
			Assert.Equal("x", svc.getResultStr(0));
			Assert.Equal("1", svc.getResultStr(1));

			// By name, a parameter takes its own server slot whatever the declared numbers are.
			svc.setInputValue("text", "p;q;r");
			svc.Execute();
			// The ";" set in slot 0 still applies, so "p;q;r" gives 3.
			Assert.Equal("3", svc.getOutputValue("count"));
			con.Disconnect();
		}

		[Fact]
		public void DropRemovesTheService()
		{
			TCAConnection con = TCAConnection.OpenConnection(Host, Port);
			TCAService svc = con.Service("echo");
			svc.drop();
			// Drop removes the service on the server, so Execute then fails with an unknown
			// service handle.
			Assert.Throws<TCAException>(() => svc.Execute());
			con.Disconnect();
		}

		[Fact]
		public void DetachAndReattachThroughSerialization()
		{
			TCAConnection con = TCAConnection.OpenConnection(Host, Port);
			Assert.Equal("before", Echo(con, "before"));
			BinaryFormatter f = new BinaryFormatter();
			MemoryStream m = new MemoryStream();
			// Serializing sets a non-empty UniqueId; the copy carries that id, and its echo
			// succeeding shows the server took the kept session back under it.
			f.Serialize(m, con);
			Assert.NotEqual("", con.UniqueId);
			m.Position = 0;
			TCAConnection copy = (TCAConnection)f.Deserialize(m);
			Assert.Equal(con.UniqueId, copy.UniqueId);
			Assert.Equal("after", Echo(copy, "after"));
			copy.Disconnect();
		}

		[Fact]
		public void ErrorsBecomeTcaExceptions()
		{
			TCAConnection con = TCAConnection.OpenConnection(Host, Port);
			Assert.Contains("unknown service 'nosuch'", Assert.Throws<TCAException>(() => con.Service("nosuch")).Message);
			con.Disconnect();

			// Nothing listens on a free port, so opening fails with "Connect problem".
			Assert.StartsWith("Connect problem", Assert.Throws<TCAException>(() => TCAConnection.OpenConnection(Host, FreePort())).Message);

			// A one-shot server: it reads the 6-byte header, takes the length from its digits 1 to
			// 4, drains the payload and answers status 0 with the fields "1", "" and "expired".
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Thread server = new Thread(() =>
			{
				using (TcpClient c = listener.AcceptTcpClient())
				{
					NetworkStream s = c.GetStream();
					byte[] header = new byte[6];
					s.Read(header, 0, 6);
					int size = int.Parse(Encoding.ASCII.GetString(header, 1, 4));
					for (int got = 0; got < size; )
						got += s.Read(new byte[size], 0, size - got);
					byte[] body = Encoding.ASCII.GetBytes("1\0\0expired\0");
					byte[] reply = Encoding.ASCII.GetBytes("0" + body.Length.ToString("D4") + "\0").Concat(body).ToArray();
					s.Write(reply, 0, reply.Length);
				}
			});
			server.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// A non-empty third field of the connect reply is reported as a licence error.
			Assert.Equal("Connect Failed! License Error: expired",
				Assert.Throws<TCAException>(() => TCAConnection.OpenConnection(Host, port)).Message);
			// Join waits until the thread has written its reply and closed the client before the
			// listener stops.
			server.Join();
			listener.Stop();
		}
	}
}
