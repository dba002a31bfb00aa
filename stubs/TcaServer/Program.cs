// A stand-in for the TCA server (the Accelerator), which can't be had here. It speaks the wire
// protocol as com.Evvavio.TCA writes and reads it, on 127.0.0.1 at the port given (7563 by
// default), and serves two services that compute their answers from their inputs: echo and split.
// Run: mono stubs/TcaServer/bin/Debug/net48/TcaServer.exe [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TcaServer
{
	/// <summary>
	/// A service opened on a session, with the outputs and rows of its last run.
	/// </summary>
	class Instance
	{
		public string Name;
		public string[] Outputs;
		public List<string[]> Rows = new List<string[]>();
		public int NextRow;
	}

	/// <summary>
	/// A client session: its connection handle and the services open on it.
	/// </summary>
	class Session
	{
		public int Handle;
		public Dictionary<int, Instance> Services = new Dictionary<int, Instance>();
	}

	class Program
	{
		const int PageRows = 100;
		static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
		static readonly object Sync = new object();
		/// <summary>
		/// Detached sessions by the unique id that their detach handed out.
		/// </summary>
		static readonly Dictionary<string, Session> Kept = new Dictionary<string, Session>();
		static int lastHandle;

		static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 7563;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("TCA stand-in listening on 127.0.0.1:" + port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		static void Serve(TcpClient client)
		{
			Session session = null;
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					bool close = false;
					while (!close)
					{
						List<string> request = ReadFrame(stream);
						if (request == null)
							return;
						MemoryStream reply = new MemoryStream();
						int status = 0;
						try
						{
							close = Handle(request, ref session, reply);
						}
						catch (Exception e)
						{
							status = 1;
							reply = new MemoryStream();
							Put(reply, e.Message);
						}
						WriteFrame(stream, status, reply.ToArray());
					}
				}
				catch (IOException)
				{
				}
			}
		}

		/// <summary>
		/// Answers one request into reply; returns true when the client closes the socket after it.
		/// </summary>
		static bool Handle(List<string> request, ref Session session, MemoryStream reply)
		{
			string cmd = request[0];
			Instance service;
			if (cmd == "connect" || cmd == "reconnect")
			{
				// host, version, platform, address, previous handle, client type, throttle, security, unique id
				string id = Arg(request, 9);
				lock (Sync)
				{
					if (id.Length > 0 && Kept.TryGetValue(id, out session))
						Kept.Remove(id);
					else if (cmd == "reconnect")
						throw new Exception("no detached session has the unique id '" + id + "'");
					else
						session = new Session { Handle = ++lastHandle };
				}
				Put(reply, session.Handle.ToString());
				Put(reply, "");
				Put(reply, "");	// no licence error
				return false;
			}
			if (session == null)
				throw new Exception("not connected");
			switch (cmd)
			{
				case "service":
					CheckHandle(session, request[1]);
					string description = Describe(Arg(request, 2));
					int handle;
					lock (Sync)
						handle = ++lastHandle;
					session.Services[handle] = new Instance { Name = request[2] };
					Put(reply, handle.ToString());
					Put(reply, description);
					return false;
				case "execute":
				case "execasync":
					service = Find(session, request[1]);
					Run(service, request.GetRange(2, request.Count - 2));
					if (cmd == "execute")
						PutAll(reply, service.Outputs);
					return false;
				case "poll":
					service = Find(session, request[1]);
					if (service.Outputs == null)
						throw new Exception("nothing was executed to poll");
					Put(reply, "0");
					PutAll(reply, service.Outputs);
					return false;
				case "fetch":
					service = Find(session, request[1]);
					int end = Math.Min(service.NextRow + PageRows, service.Rows.Count);
					for (; service.NextRow < end; service.NextRow++)
					{
						MemoryStream record = new MemoryStream();
						PutAll(record, service.Rows[service.NextRow]);
						reply.WriteByte((byte)(record.Length >> 8));
						reply.WriteByte((byte)record.Length);
						record.WriteTo(reply);
					}
					if (service.NextRow == service.Rows.Count)
					{
						reply.WriteByte(0xFF);
						reply.WriteByte(0xFF);
					}
					return false;
				case "drop":
					Find(session, request[1]);
					session.Services.Remove(int.Parse(request[1]));
					return false;
				case "detach":
					CheckHandle(session, request[1]);
					string uniqueId = Guid.NewGuid().ToString("N");
					lock (Sync)
						Kept[uniqueId] = session;
					Put(reply, uniqueId);
					return true;
				case "disconnect":
					CheckHandle(session, request[1]);
					return true;
			}
			throw new Exception("unknown command '" + cmd + "'");
		}

		/// <summary>
		/// The description a service reply carries: F;N; then name;type;length;x;usage; for each
		/// parameter (usage 1 input, 2 output, 0 both), one more field, M; then name;type;length;x;
		/// for each result column.
		/// </summary>
		static string Describe(string name)
		{
			switch (name)
			{
				case "echo":
					return "0;1;value;C;4000;0;0;0;0;";
				case "split":
					return "0;3;text;C;4000;0;1;separator;C;8;0;1;count;N;8;0;2;0;2;pos;N;8;0;word;C;4000;0;";
			}
			throw new Exception("unknown service '" + name + "'");
		}

		/// <summary>
		/// echo gives back its value; split cuts text at separator (white space when empty) into
		/// count parts, one row (pos from 1, word) each.
		/// </summary>
		static void Run(Instance service, List<string> inputs)
		{
			service.Rows.Clear();
			service.NextRow = 0;
			if (service.Name == "echo")
			{
				service.Outputs = new string[] { Arg(inputs, 0) };
				return;
			}
			string text = Arg(inputs, 0);
			string separator = Arg(inputs, 1);
			string[] parts;
			if (text.Length == 0)
				parts = new string[0];
			else if (separator.Length == 0)
				parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			else
				parts = text.Split(new string[] { separator }, StringSplitOptions.None);
			for (int i = 0; i < parts.Length; i++)
				service.Rows.Add(new string[] { (i + 1).ToString(), parts[i] });
			service.Outputs = new string[] { parts.Length.ToString() };
		}

		static void CheckHandle(Session session, string handle)
		{
			if (handle != session.Handle.ToString())
				throw new Exception("unknown connection handle " + handle);
		}

		static Instance Find(Session session, string handle)
		{
			int h;
			Instance service;
			if (!int.TryParse(handle, out h) || !session.Services.TryGetValue(h, out service))
				throw new Exception("unknown service handle " + handle);
			return service;
		}

		static string Arg(List<string> strings, int i)
		{
			return i < strings.Count ? strings[i] : "";
		}

		static void Put(Stream s, string value)
		{
			byte[] b = Latin1.GetBytes(value);
			s.Write(b, 0, b.Length);
			s.WriteByte(0);
		}

		static void PutAll(Stream s, string[] values)
		{
			foreach (string value in values)
				Put(s, value);
		}

		/// <summary>
		/// Reads a frame: a status digit, the payload length in 4 digits and a 0 byte (5 digits
		/// above 9999), then the payload, a run of 0-terminated strings. Null when the client has gone.
		/// </summary>
		static List<string> ReadFrame(Stream s)
		{
			byte[] header = new byte[6];
			if (!ReadAll(s, header))
				return null;
			int size = 0;
			for (int i = 1; i < 6 && header[i] != 0; i++)
				size = size * 10 + (header[i] - '0');
			byte[] body = new byte[size];
			if (!ReadAll(s, body))
				return null;
			List<string> strings = new List<string>();
			int start = 0;
			for (int i = 0; i < size; i++)
			{
				if (body[i] == 0)
				{
					strings.Add(Latin1.GetString(body, start, i - start));
					start = i + 1;
				}
			}
			return strings;
		}

		static bool ReadAll(Stream s, byte[] buf)
		{
			int got = 0;
			while (got < buf.Length)
			{
				int n = s.Read(buf, got, buf.Length - got);
				if (n == 0)
					return false;
				got += n;
			}
			return true;
		}

		static void WriteFrame(Stream s, int status, byte[] body)
		{
			string length = body.Length > 9999 ? body.Length.ToString("D5") : body.Length.ToString("D4") + "\0";
			byte[] header = Latin1.GetBytes((char)('0' + status) + length);
			s.Write(header, 0, header.Length);
			s.Write(body, 0, body.Length);
		}
	}
}
