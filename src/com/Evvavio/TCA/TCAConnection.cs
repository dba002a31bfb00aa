using System;
using Microsoft.Win32;

namespace com.Evvavio.TCA
{
	/// <summary>
	/// Bridge to the Evvavio Connect Accelerator<br/>Use this class to connect and disconnect an application from the TCA
	/// </summary>
	[Serializable]
	public class TCAConnection : System.Runtime.Serialization.ISerializable
	{
		internal const string TRACECAT = "TCA";
		private bool connected=false;
		private int conhandle;
		internal IProtocol protocol;
		private string[] service_names;
		private string host;
		private int port;
		private int logLevel=0;
		private string uniqueId="";

		/// <summary>
		/// Create a connection object; call Connect to attach it to the TCA
		/// </summary>
		public TCAConnection() {}

		/// <summary>Called by the dotnet remoting engine to deserialize the data back into an object</summary>
		protected TCAConnection(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
		{
			// Rebuilds a connection after remoting has carried it across a layer; the uniqueId
			// saved by GetObjectData lets the server reattach the detached session.
			host = info.GetString("host");
			port = info.GetInt32("port");
			uniqueId = info.GetString("uniqueId");
			// Passes reconnect=true so the server gets "reconnect" instead of "connect" and can
			// match the uniqueId to the detached session.
			Connect(host, port, uniqueId, true);
		}

		/// <summary>
		/// Called by the dotnet remoting engine when a TCAConnection is about to travel across a layer of a .NET layered application
		/// </summary>
		void System.Runtime.Serialization.ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
		{
			// Detaching before the fields are written is needed because the detach reply carries
			// the uniqueId that the far side must send back on reconnect.
			Disconnect(true);
			info.AddValue("host", host);
			info.AddValue("port", port);
			info.AddValue("uniqueId", uniqueId);
		}

		/// <summary>
		/// Looks up a DSN under one registry root; the Wow6432Node path covers 32-bit client
		/// entries read from a 64-bit view.
		/// </summary>
		private void ConnectKey(RegistryKey key, string dsn)
		{
			RegistryKey r = key.OpenSubKey("Software\\Evvavio\\TCF_Client\\"+dsn);
			if (r == null) r = key.OpenSubKey("Software\\Wow6432Node\\Evvavio\\TCF_Client\\"+dsn);
			// HostName and Port must both exist under the key; Port is stored in a form
			// Convert.ToInt32 accepts.
			if (r!=null) using (r) Connect(r.GetValue("HostName").ToString(),
				Convert.ToInt32(r.GetValue("Port"))); 
			else throw new TCANoClientException("Client not found");
		}

		/// <summary>
		/// Connect to a TCA using a DSN specified (in the registry). Tries both HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE registry hives.
		/// </summary>
		public virtual void Connect(string dsn)
		{
			// Lookup order is HKEY_CURRENT_USER, then HKEY_LOCAL_MACHINE, then localhost:7563 when
			// neither holds the DSN.
			try
			{
				ConnectKey(Registry.CurrentUser, dsn);
			}
			catch (TCANoClientException)
			{
				// Try local machine
				try
				{
					ConnectKey(Registry.LocalMachine, dsn);
				}
				catch (TCANoClientException)
				{
					// No DSN, just connect
					Connect("localhost", 7563);
				}
			}
		}

		/// <summary>
		/// Connect to a TCA using a hostname and port, but let the TCA pick the UniqueId.
		/// </summary>
		public virtual void Connect(string host, int port)
		{
			// An empty uniqueId lets the server assign one.
			Connect(host, port, "", false);
		}

		/// <summary>
		/// Internal method to create a new TCAConnection object in the location the client took it.
		/// This enables a remoting client program to get the same or a similar object even if he is
		/// not able to reconnect to a specific TCA.
		/// </summary>
		public static TCAConnection OpenConnection(string dsn)
		{
			TCAConnection tcac;
            Uri uri;
            // Any absolute URI selects the HTTP connection type; anything else is treated as a
            // registry DSN.
            if (Uri.TryCreate(dsn, UriKind.Absolute, out uri)) tcac = new TcaHttpConnection();
            else tcac = new TCAConnection();
            tcac.Connect(dsn);
			return tcac;
		}

		/// <summary>
		/// Internal method to create a new TCAConnection object in the location the client took it.
		/// This enables a remoting client program to get the same or a similar object even if he is
		/// not able to reconnect to a specific TCA.
		/// </summary>
		public static TCAConnection OpenConnection(string host, int port)
		{
			TCAConnection tcac = new TCAConnection();
			tcac.Connect(host, port);
			return tcac;
		}

		internal void Connect(string host, int port, string uniqueId, bool reconnect)
		{
			// "4" is the client type sent in the connection flags field of the handshake.
			Connect(host, port, "4", uniqueId, reconnect);
		}

		internal void Connect(string host, int port, string clientType, string uniqueId, bool reconnect)
		{
			// Host, port and uniqueId are stored before the attempt so serialization can still
			// replay them if it fails.
			this.host = host;
			this.port = port;
			this.uniqueId = uniqueId;

			try
			{
				// Each connect opens a fresh protocol and socket, so every connect replaces the
				// previous protocol object.
				protocol = new TcaProtocol();
				protocol.Connect(host, port);
				string ipaddr = ((TcaProtocol)protocol).IpAddress;
				// The protocol buffer is shared by every request on this connection, so each
				// put/exchange/get sequence must hold BufferSem.
				lock(protocol.BufferSem)
				{
					if (reconnect) protocol.putCmd("reconnect");
					else protocol.putCmd("connect");

					// The server reads these handshake fields by position; their order must not
					// change.
					protocol.putString(host); // iplookup hostname
					protocol.putString("8");	// Accelerator Version Number
					protocol.putString(".Net");	// Platform
					protocol.putString(ipaddr);	// IP address
					protocol.putString("0");	// Prev Connection handle
					protocol.putString(clientType); // TCF Connection flags
					protocol.putString("0");	// Throttle mode
					protocol.putString("0");	// Transport security mode

					protocol.putString(uniqueId);

					protocol.exchange();

					// Reply order: connection handle, an unused string, then license text; any
					// non-empty license text means refusal.
					conhandle =	protocol.getInt();
					protocol.getString();
					string license_buffer = protocol.getString();
					if (license_buffer.Length>0)
						throw new TCAException("Connect Failed! License Error: " + license_buffer);

				}
				// Set only after a full handshake, so a thrown failure leaves the object
				// disconnected, with its socket closed.
				connected = true;
			}
			catch (TCAException)
			{
				protocol.Close();
				throw;
			}
			catch (System.Net.Sockets.SocketException e)
			{
				// Socket failures are wrapped so callers only need to catch TCAException.
				throw new TCAException("Connect problem. (" + host + ":" + port + ") Winsock error: " + e.ErrorCode, e);
			}
		}

		/// <summary>
		/// Used when Service is called before any Connect; TCAHost and TCAPort override
		/// localhost:7563, and a non-numeric TCAPort ends up as TCAException.
		/// </summary>
		private void default_connect()
		{

			// Get the environment variables

			string host;
			int port;
			try
			{
				host = Environment.GetEnvironmentVariable("TCAHost");
				if (host==null)
					host = "localhost";
				string sport = Environment.GetEnvironmentVariable("TCAPort");
				if (sport==null)
					sport = "7563";

				port = Convert.ToInt32(sport);
			}
			catch (Exception e)
			{
				throw new TCAException(e.Message);			
			}

			Connect(host,port);
		}

		/// <summary>
		/// Disconnect from the Accelerator. Connections must be disconnected before the process exits.
		/// </summary>
		public virtual void Disconnect()
		{
			Disconnect(false);
		}

		/// <summary>
		/// detach keeps the server-side session alive for a later reconnect; disconnect ends it.
		/// </summary>
		internal void Disconnect(bool detach)
		{
			// Calling this twice, or before connecting, does nothing.
			if (!connected) return;
			try
			{
				lock (protocol.BufferSem)
				{
					if (detach) protocol.putCmd("detach");
					else protocol.putCmd("disconnect");
					protocol.putInt(conhandle);
					protocol.exchange();	
					if (detach) 
						uniqueId = protocol.getString();
					protocol.Close();
				}
			}
			catch(Exception e)
			{
				protocol.Close();
				connected = false;
				throw new TCAException(e.Message);			
			}
	
			// Reached when the exchange succeeded; on an exception the catch above closes the
			// socket and clears connected as well.
			connected = false;
		}
	
		/// <summary>
		/// Returns the value of the connection handle. This is an internal method.
		/// </summary>
		public virtual int handle()
		{
			return conhandle;
		}

		/// <summary>
		/// Return the number of services available from the connection
		/// </summary>
		public virtual int NumServices()
		{
			if (!connected) throw new TCAException("No connection established");

			// service_names is only read here, so this and ServiceName throw
			// NullReferenceException when connected unless it has been filled.
			return service_names.Length;
		}

		/// <summary>
		/// Deprecated in .NET use the array of strings returned from the Services() call
		/// <br/>Returns the service name for a service number in the list of services
		/// </summary>
		public virtual string ServiceName(int sno)
		{
			if (!connected) throw new TCAException("No connection established");

			if (sno<0 || sno>=service_names.Length) throw new TCAException("invalid service number");

			return service_names[sno];
		}

		/// <summary>
		/// The UniqueId is a unique id that is given to each TCAConnection so that an object accessed via .NET remoting
		/// can be associated back with the right connection.
		/// </summary>
		public string UniqueId
		{
			get
			{
				return uniqueId;
			}
			set
			{
				uniqueId = value;
			}
		}

		/// <summary>
		/// Factory method for creating a TCAService object
		/// </summary>
		public virtual TCAService Service(string svcname)
		{
			if (!connected)
				default_connect();

			return new TCAService(this, svcname);
		}

		public int LogLevel
		{
			get
			{
				return logLevel;
			}
			set
			{
				logLevel = value;
			}
		}

		/// <summary>Return convert string data from .NET to a format that Connect Transports can use</summary>
		public static System.Text.Encoding StringEncoding
		{
			get
			{
				// The encoding is static, so changing it affects every connection and service in
				// the process.
				return TcaProtocol.StringEncoding;
			}
			set
			{
				TcaProtocol.StringEncoding = value;
			}
		}
	}
}
