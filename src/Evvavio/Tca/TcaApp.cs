/*
 * Manages one client session with a TCA server over a TcaBuf, sending connect and disconnect
 * commands and keeping the handle the server returns. Connect(dsn) looks up host and port in the
 * current user's registry, then the local machine's, and falls back to localhost:7563. Serializing
 * detaches the live session and saves host, port and uniqueId, and deserializing reconnects with
 * them. NewService hands this instance to each new TcaBasicService.
 */
using System;
using System.Runtime.Serialization;

namespace Evvavio.Tca
{
	[Serializable]
	public class TcaApp : ISerializable
	{
		private bool connected = false;
		private bool testdata = false;
		private int handle = 0;
		private string host;
		private int port;
		private string uniqueId;
		private TcaBuf buffer = new TcaBuf();
		/// <summary>
		/// Static, so the setter changes the encoding for every instance in the process.
		/// </summary>
		private static System.Text.Encoding stringEncoding = System.Text.Encoding.GetEncoding("iso-8859-1"); 

		public TcaApp()
		{
		}
		protected TcaApp(SerializationInfo info, StreamingContext context)
		{
			host = info.GetString("host");
			port = info.GetInt32("port");
			uniqueId = info.GetString("uniqueId");
			// Passing true sends "reconnect" with the saved uniqueId rather than starting a fresh
			// "connect".
			Connect( host, port, uniqueId, true );
		}
		void ISerializable.GetObjectData ( SerializationInfo info, StreamingContext context )
		{
			// Detaching first refreshes uniqueId from the server before it is saved; if not
			// connected, the previous id is saved unchanged.
			Disconnect( true );
			info.AddValue( "host", host );
			info.AddValue( "port", port );
			info.AddValue( "uniqueId", uniqueId );
		}
		private void ConnectKey( Microsoft.Win32.RegistryKey key, string dsn )
		{
			Microsoft.Win32.RegistryKey subkey;
    
			subkey = key.OpenSubKey(@"Software\Evvavio\TCF_Client\" + dsn);
			if ( subkey == null )
			{
				// Tried only when the first path is missing.
				subkey = key.OpenSubKey(@"Software\Wow6432Node\Evvavio\TCF_Client\" + dsn);
			}
			if(subkey == null){
				throw new TcaNoClientException("Client not found");
			}
			using (subkey) Connect(subkey.GetValue("HostName").ToString(),
					 Convert.ToInt32(subkey.GetValue("Port")) );
		}
		public void Connect( string dsn )
		{
			try
			{
				ConnectKey(Microsoft.Win32.Registry.CurrentUser, dsn);
			}
			catch (TcaNoClientException)
			{
				try {
					ConnectKey(Microsoft.Win32.Registry.LocalMachine, dsn);
				}
				catch (TcaNoClientException)
				{
					// Only TcaNoClientException leads to the default; any other exception from
					// either registry lookup propagates.
					Connect( "localhost", 7563 );
				}
			}
		}
		public void Connect( string host, int port )
		{
			Connect( host, port, "", false );
		}
		private void Connect( string host, int port, string uniqueId, bool reconnect  )
		{
			this.host = host;
			this.port = port;
			this.uniqueId = uniqueId;
			// Locking the shared buffer keeps each command and its reply together when several
			// threads use this connection.
			lock(buffer)
			{
				buffer.Connect(host, port);
				buffer.PutCmd(reconnect ? "reconnect" : "connect");
				buffer.PutString(host);
				buffer.PutString("8"); // version
				buffer.PutString(".Net"); // os
				buffer.PutString("127.0.0.1"); // ip address
				buffer.PutString("0"); // security
				buffer.PutString("4"); // packetsize
				buffer.PutString("0"); // language id
				buffer.PutString("0"); // reconnect
				buffer.PutString(uniqueId);
				buffer.Exchange();
				handle = buffer.GetInt();
				/* Transaction Isolation */ buffer.GetString();
				
				// Replies are read in order: handle, a discarded isolation string, then this
				// message; a non-empty message throws and leaves connected unchanged.
				string message = buffer.GetString();
				
				if (message.Length > 0)
				{
					throw new TcaException("Connect Failed! License Error: " + message);
				}
			}
			connected = true;
			testdata = false;
		}
		public  void ConnectTestData()
		{
			connected = true;
			testdata = true;
		}

		public void Disconnect()
		{
			Disconnect(false);
		}
		public void Disconnect(bool detach)
		{
			if (!connected) return;
			lock(buffer)
			{
				buffer.PutCmd(detach ? "detach" : "disconnect");
				buffer.PutInt(handle);
				buffer.Exchange();
				if (detach)
				{
					// The id returned on detach is what a later reconnect sends.
					uniqueId = buffer.GetString();
				}
				buffer.Disconnect();
			}
			connected = false;
		}
		internal TcaBuf Buffer
		{
			get { return buffer; }
		}
		internal int Handle
		{
			get { return handle; }
		}
		public TcaBasicService NewService(string serviceName)
		{
			return new TcaBasicService(this, serviceName);
		}
		
		public static System.Text.Encoding StringEncoding
		{
			get { return stringEncoding; }
			set { stringEncoding = value; }
		}
		
		public bool Testdata
		{
			get { return testdata; }
		}
	}
}
