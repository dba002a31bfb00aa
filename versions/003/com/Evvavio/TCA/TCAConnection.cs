using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Text;
using System.Runtime.Serialization;
using Microsoft.Win32;
using System.Security;

namespace com.Evvavio.TCA
{
	/// <summary>
	/// Represents a connection to a TCA server
	/// </summary>
	[Serializable]
	public class TCAConnection : ISerializable
	{
		private const int INIT_SIZE = 4096;
		private const int INC_SIZE = 256;

		private bool connected=false;
		private System.Net.Sockets.Socket socket=null;
		private int conhandle = 0;
		private byte[] buffer=null;
		private int bsize = 0;
		private int bused = 0;
		private int bpos = 0;
		private string[] service_names=null;
		private object bufferSem = new object();
		private LogObj l= LogObj.getReference();
		private static Encoding stringEnc = Encoding.GetEncoding("iso-8859-1");
		private string host=null;
		private int port=0;
		private string uniqueId="";
		
		/// <summary>
		/// Create a new TCAConnection object
		/// </summary>
		public TCAConnection()
		{
		}

		/// <summary>
		/// Create an unconnected TCAConnection object from deserialised data
		/// </summary>
		/// <remarks>
		/// Used by .NET to create new TCAConnection objects from serialised data
		/// Not intended to be called directly
		/// </remarks>

		protected TCAConnection(SerializationInfo info, StreamingContext context)
		{
			
			// Only host, port and uniqueId are restored; the constructor then sends "reconnect"
			// with the saved uniqueId, so a detached server-side connection is resumed rather than
			// a new one being opened.
			host= info.GetString("host");
			port= info.GetInt32("port");
			uniqueId= info.GetString("uniqueId");
			this.Connect(host,port,uniqueId,true);
		}

		/// <summary>
		/// Set a small amount of serialized data.
		/// </summary>
		/// <remarks>
		/// Only store host and port of connection. All other state information is ignored.
		/// </remarks>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Serialising detaches the live connection: the server returns a uniqueId that
			// replaces the stored one before it is written out, so the object is no longer usable
			// once serialised.
			Disconnect(true);
			// Use the AddValue method to specify serialized values.
			info.AddValue("host", host);
			info.AddValue("port", port);
			info.AddValue("uniqueId", uniqueId);
		}

		/// <summary>
		/// Looks up HostName and Port under the client definition; a missing key throws
		/// TCANoClientException so Connect(dsn) can try the next hive.
		/// </summary>
		private void ConnectKey(RegistryKey key, string dsn) {
			RegistryKey  Rkey;
			Rkey = key.OpenSubKey("Software\\Evvavio\\TCF_Client\\" + dsn);
			if(Rkey != null) {
				using(Rkey) Connect(Rkey.GetValue("HostName").ToString(),Convert.ToInt32(Rkey.GetValue("Port")));
				return;
			}
			throw new TCANoClientException("Client not found");
		}

		/// <summary>
		/// Connect to a named TCF client
		/// </summary>
		/// <param name="dsn">the unique identifier used in the Registry to store the client definition</param>
		public void Connect(string dsn)
		{
			// Lookup order is the user hive, then the machine hive, then localhost:7563. Errors
			// other than TCANoClientException, such as a missing HostName value, are not caught
			// here.
			try {
				ConnectKey(Registry.CurrentUser, dsn);
			} catch (TCANoClientException) {
				try {
					ConnectKey(Registry.LocalMachine, dsn);
				} catch (TCANoClientException) {
					Connect("localhost",7563);
				}
			}
		}

		/// <summary>
		/// Connect to a TCF client at specified IP address, TCP port and database daemon.
		/// </summary>
		/// <param name="host">The IP address.</param>
		/// <param name="port">TCP port number (7563 for TCF, 7015 for PSI)</param>
		public void Connect(string host, int port)
		{
			Connect(host,port,"",false);
		}

		/// <summary>
		/// Stores host, port and uniqueId before any network work, so they stay set even when the
		/// connect fails.
		/// </summary>
		private void Connect(string host, int port, string uniqueId,bool reconnect)
		{
			this.uniqueId=uniqueId;
			this.host=host;
			this.port=port;
			try {
				IPAddress hostIP = (Dns.Resolve(host)).AddressList[0];
				IPEndPoint ep=new IPEndPoint(hostIP,port);
			
				// Create a client host ip entry
			
				string ipS=(Dns.Resolve(Dns.GetHostName())).AddressList[0].ToString();
			
				// Create the socket
			
				this.socket=new Socket (AddressFamily.InterNetwork,SocketType.Stream,
					ProtocolType.Tcp);
				this.socket.SetSocketOption(SocketOptionLevel.Tcp,SocketOptionName.NoDelay,1);
			
				// Connect to tca database daemone.

				this.socket.Connect(ep);
				if (!this.socket.Connected) {
					throw new TCAException("Cannot connect to " + host + ":" + port + 
						". Winsock err " + Convert.ToString(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
				}
				// The whole request and reply must be built and read under bufferSem, because
				// every command shares one buffer and one read position.
				lock (bufferSem) {
					if(reconnect) {
						this.putCmd("reconnect");
					} else {
						this.putCmd("connect");		
					}
					this.putString(host);
					// The fields below are sent in a fixed positional order that the server reads
					// by position; adding, dropping or reordering any of them breaks the
					// handshake.
					this.putString("8");  // Network byte order
					this.putString(".Net");// "host type" of client.
					this.putString(ipS);  // clients IP address - will get overwritten
					this.putString("0");  // value of 'o' parameter to TCFConnect 
					this.putString("4");  // value of 'fileopts' param to tcf_connect.
					this.putString("0");  // value of 'flags' param to tcf_connect
					this.putString("0");  // nextLargePacket
					this.putString(uniqueId);  // unique on client side for detach and reattach
									   //(if supported by database daemon on server side).
					this.exchange();
		
					// Decode conhandle, client IP and license info.

					this.conhandle = this.getInt();
					// The server IP is read only to move past it; the license field comes next in
					// the reply.
					this.getString(); //server IP address.
					string license_err=this.getString();
					if(license_err.Length > 0) {
						throw new TCAException("Connect Failed! License Error: " + license_err);
					}
				}
				// Set only after the handshake and license check succeed, so a failed connect
				// leaves the object unconnected, with its socket closed.
				this.connected=true;
			} catch (TCAException e) {
				this.socket.Close();
				throw e;
			} catch (SocketException e) {
				throw new TCAException("Connect problem. (" +
					host + ":" + port + ") Winsock error: " + e.ErrorCode,
					e);
			}
		}

		private void default_connect()
		{
			string host;
			int port;
			try {
				// A missing variable falls back to localhost:7563. A TCAPort value that is not
				// numeric becomes a TCAException.
				host=System.Environment.GetEnvironmentVariable("TCAHost");
				if (host == null) host = "localhost";
				string port_s=System.Environment.GetEnvironmentVariable("TCAPort");
				if (port_s == null) port_s = "7563";
				port=System.Convert.ToInt32(port_s);
			} catch (Exception e) {
				throw new TCAException(e.Message);
			}
			Connect(host,port);
		} // default_connect

		/// <summary>
		/// Disconnect from TCF client.
		/// </summary>
		public void Disconnect()
		{
			this.Disconnect(false);
		}

		private void Disconnect(bool detach)
		{
			// Returns without error when not connected, so calling Disconnect twice does nothing.
			if (!this.connected) return;
			try {
				lock (bufferSem)
				{
					if(detach) {
						putCmd("detach");
					} else {
						putCmd("disconnect");
					}
					putInt(conhandle);
					exchange();
					if(detach) {
						// On detach the server returns the uniqueId that a later reconnect must
						// present.
						uniqueId=getString();
					}
					this.socket.Close();
				}
			} catch(Exception e) {
				this.socket.Close();
				this.connected=false;
				throw new TCAException(e.Message);
			}
			// Runs only if the exchange and Close succeed; after an error the catch above closes
			// the socket and clears connected as well.
			this.connected=false;
		}

		/// <summary>
		/// Return the server side connection handle. This probably shouldn't be called by code using this interface.
		/// </summary>
		public int handle()
		{
			return this.conhandle;
		}

		/// <summary>
		/// Return the number of services available for this connection.
		/// </summary>
		public int NumServices()
		{
			if(!this.connected) {
				throw new TCAException("No connection established");
			}
			return this.service_names.Length;
		}

		/// <summary>
		/// Return a single service name from the list of services known in this connection.
		/// </summary>
		/// <param name="sno">The service number, index starts from zero</param>
		public string ServiceName(int sno)
		{
			if(!this.connected) {
				throw new TCAException("No connection established");
			}
			if(sno < 0 || this.service_names.Length <= sno) {
				throw new TCAException("invalid service number");
			}
			return this.service_names[sno];
		}

		/// <summary>
		/// Get/Set the unique client side identifier used when detaching this connection
		/// </summary>
		public string UniqueId {
			get { return this.uniqueId;}
			set { this.uniqueId=value;}
		}

		/// <summary>
		/// Create a TCA Service. This method is similiar to creating a database handle in ODBC.
		/// </summary>
		/// <param name="svcname">The service name to execute</param>
		/// <returns>Return a TCF service handle</returns>
		public TCAService Service(string svcname)
		{
			// An unconnected object connects on first use, using the TCAHost and TCAPort
			// environment settings.
			if(!this.connected) {
				this.default_connect();
			}
			return new TCAService(this,svcname);
		}

		/// <summary>
		/// Invoke a service that has been set up by calling putCmd and put_XXX
		/// </summary>
		public void exchange()
		{
			// The reply overwrites the request in the same buffer, so every get* call after
			// exchange reads from the reply.
			this.write(0);
			this.reset();
			this.read();
		}
		
		/// <summary>
		/// Get/Set the logging level for the TCA external interface. 
		/// </summary>
		public int LogLevel {
			get { return l.LogLevel;}
			set { l.LogLevel = value;}
		}

		private void sock_write(byte[] buf, int len)
		{
			this.socket.Send(buf,len,0);
		}

		private void sock_read(byte[] buf, int len)
		{
			int got;
			int bufpos=0;

			while(len > 0) {
				// Receive can return fewer bytes than asked for, so the loop runs until len bytes
				// have arrived; a zero return means the peer closed.
				got=this.socket.Receive(buf,bufpos,len,SocketFlags.None);
				if(got==0) {
					/* socket closed by client */
					throw new TCAException("socket closed by client");
				}
				len -= got;
				bufpos += got;
			}
		}

		/// <summary>
		/// Frame header: one status digit, then the payload length as ASCII digits. For example,
		/// status 0 and 42 bytes gives "0", then "0042", then a 0 byte.
		/// </summary>
		private void write(int status)
		{
			int len=this.bused;
			// Up to 9999 bytes the length takes 4 digits, with the byte after it set to 0. Beyond
			// that it takes 5 digits and fills all 6 header bytes. 99999 is the largest length
			// that fits.
			int st_len=(len > 9999)?5:4;
			byte[]  prefix = new byte[2+st_len];
			int i;

			prefix[0]=(byte)('0'+status);
			// This 0 byte ends the 4-digit length. A 5-digit length overwrites it in the loop
			// below.
			prefix[5]=0;
			for(i=0;i < st_len;i++) {
				prefix[st_len-i]=(byte)('0' + len % 10);
				len /= 10;
			}
			try {
				this.sock_write(prefix,6);
				this.sock_write(this.buffer,this.bused);
			} catch(Exception e) {
				throw new TCAException(e.Message);
			}
		}

		private void read()
		{
			byte[] rbuf=new byte[6];
			int message_size=0;
			try {
				this.sock_read(rbuf,rbuf.Length);
				// Reads the same 6-byte header: status, then up to 5 length digits that stop at a
				// 0 byte. Any other non-digit byte is rejected.
				int status=rbuf[0]-'0';
				for (int i=0;i<5;i++) {
					if(rbuf[1+i]=='\0')
						break;
					int digit=rbuf[1+i] - '0';
					if(digit < 0 || digit > 9) {
						throw new TCAException("invalid message header");
					}
					message_size *= 10;
					message_size += digit;
				}
				// Reply data replaces the buffer contents from offset 0. allow() counts the old
				// bused as still used, so the buffer may grow more than needed.
				this.allow(message_size);
				this.bused=message_size;
				this.bpos=0;
				this.sock_read(this.buffer,message_size);
				// A nonzero status means the payload carries an error text, which becomes the
				// exception message.
				if(status != 0) {
					throw new TCAException(this.getString());
				}
			} catch (Exception e) {
				if(e is TCAException)
					throw;
				throw new TCAException(e.Message);
			}
				
		}

		/// <summary>
		/// Makes room for n more bytes after bused. It grows by at least INC_SIZE, or by the exact
		/// shortfall if that is larger. With bsize 4096, bused 4000 and n 500, left is 96, so the
		/// buffer grows by 404 to 4500.
		/// </summary>
		private void allow(int n)
		{
			if(this.buffer==null) {
				this.buffer = new byte[INIT_SIZE];
				this.bsize=INIT_SIZE;
			}
			int left=this.bsize-this.bused;
			if (left >= n) return;
			int grow= INC_SIZE;
			if (left + grow < n) {
				grow = n - left;
			}
			this.bsize += grow;
			byte[] cp = new byte[this.bsize];
			for(int i=0;i<this.bused;i++) {
				cp[i]=this.buffer[i];
			}
			this.buffer = cp;
		}

		/// <summary>
		/// Extracts a single string from the current data buffer.
		/// </summary>
		public string getString()
		{
			int len=0;
			int start=this.bpos;
			// Reads up to the next 0 byte, or to the end of the data if there is none, and leaves
			// bpos just past the terminator.
			while(this.bpos < this.bused) {
				if(this.buffer[this.bpos++] == '\0')
					break;
				len++;
			}
			return stringEnc.GetString(this.buffer,start,len);
		}

		/// <summary>
		/// Get/Set a static data member used in conversion of data between C# and TCF strings
		/// </summary>
		public static Encoding StringEncoding {
			// The encoding is static and shared by every connection, so changing it affects all of
			// them.
			get { return stringEnc;}
			set { stringEnc = value;}
		}

		/// <summary>
		/// Return the encoding used in string conversions 
		/// </summary>
		static public Encoding getEncoding()
		{
			return TCAConnection.stringEnc;
		}

		/// <summary>
		/// Make sense out of the next null terminated string in the message buffer. 
		/// </summary>
		/// <remarks>
		/// Assume that if a string represents a number then it should be translated to integer.
		/// </remarks>
		public int getInt()
		{
			return Convert.ToInt32(this.getString());
		}

		/// <summary>
		/// Returns length of record based on 2byte big endian length. EOF signalled by 0xff
		/// </summary>
		private int getReclen()
		{
			byte b1,b2;
			// Running past the end of the data counts the same as the 0xFF 0xFF end marker.
			if(this.bpos < this.bused) {
				b1=this.buffer[this.bpos++];
			} else return -1;
			if(this.bpos < this.bused) {
				b2=this.buffer[this.bpos++];
			} else return -1;
			int decode1=b1;
			int decode2=b2;
			decode1 &= 0xff;
			decode2 &= 0xff;
		
			if(decode1 == 255 && decode2 == 255) {
				return -1;
			}

			return decode1*256+decode2;
		}

		/// <summary>
		/// Sets the message buffer to empty. Must be used before putting a new message.
		/// </summary>
		private void reset()
		{
			this.bpos=0;
			this.bused=0;
		}

		/// <summary>
		/// Puts a single byte in the message buffer.
		/// </summary>
		private void putByte(byte b)
		{
			this.allow(1);
			this.buffer[this.bused++]=b;
		}

		/// <summary>
		/// Puts an array of bytes in the message buffer.
		/// </summary>
		private void putBytes(byte[] b)
		{
			int len=b.Length;
			this.allow(len);
			for(int i=0;i < len ;i++) {
				this.buffer[this.bused++]=b[i];
			}
		}

		/// <summary>
		/// Puts a single null terminated string in the message buffer.
		/// </summary>
		/// <param name="s">The string to put in the message buffer.</param>
		public void putString(string s)
		{
			byte[] bytes=stringEnc.GetBytes(s);
			this.putBytes(bytes);
			this.putByte(0);
		}

		/// <summary>
		/// Puts an integer in the message buffer as a null terminated string.
		/// </summary>
		public void putInt(int n)
		{
			this.putString(Convert.ToString(n));
		}

		/// <summary>
		/// Sets the 'main' command in a message. This also resets the message buffer.
		/// </summary>
		public void putCmd(string cmd)
		{
			this.reset();
			this.putString(cmd);
		}

		/// <summary>
		/// Returns the index of the next ';' at or after from. It stops at a 0 byte or the end of
		/// data and returns -1, and a negative from also gives -1.
		/// </summary>
		private int next_semi(int from)
		{
			if(from<0)
				return -1;
			int p=from;
			for(;;p++) {
				if (p >= this.bused || this.buffer[p]==0)
					return -1;
				if (this.buffer[p]==';')
					return p;
			}
		}

		/// <summary>
		/// Skips n ';'-terminated fields and returns the start of the field after them, or -1 if
		/// there are too few.
		/// </summary>
		private int skipn(int from, int n)
		{
			int p=from;
			for(int i=0;i<n;i++) {
				p=this.next_semi(p);
				if(p<0)
					return -1;
				p++;
			}
			return p;
		}

		private int checkPos(int p)
		{
			if(p < 0 || p >= this.bused)
				throw new TCAException("malformed service description");
			return p;
		}

		/// <summary>
		/// No count can be larger than the number of bytes in the message, which limits allocation
		/// from a bad header.
		/// </summary>
		private int checkCount(int n)
		{
			if(n < 0 || n > this.bused)
				throw new TCAException("malformed service description");
			return n;
		}

		/// <summary>
		/// Extracts parameter names.
		/// </summary>
		/// <remarks>
		/// This function is used to extract parameter names from the start of a TCF message 
		/// describing a service
		/// </remarks>
		public string[] extract_params(bool outputs)
		{
			// Parameter descriptions start after the first two fields; the second holds the
			// parameter count. Each parameter has a name and then four more fields, and the fourth
			// of those is the usage digit.
			string[] result=null;
			int start=this.bpos;

			int lastsemi=this.checkPos(this.next_semi(start));
			int nextsemi=this.checkPos(this.next_semi(lastsemi+1));
			int nparams=this.checkCount(Convert.ToInt32(stringEnc.GetString(this.buffer,lastsemi+1,nextsemi-lastsemi-1)));
			int actual_nparams=0;
			int first=nextsemi+1;

			string tmp;
			// Two passes over the same data: the first counts the matching parameters so the array
			// can be sized, and the second fills it.
			for(int pass=0;pass<2;pass++) {
				lastsemi = first;
		
				for(int i=0;i < nparams ;i++) {
					start=this.checkPos(lastsemi);
					nextsemi=this.checkPos(this.next_semi(start));
					tmp=stringEnc.GetString(this.buffer,start,nextsemi-start);
		
					
					/* 'string', semi, 'C', semi, usage, semi.
					  where usage is '0', '1', '2'
					  */
					nextsemi=this.checkPos(this.skipn(nextsemi+1,3));
					if(outputs) {
						// Outputs skip usage '1' and inputs skip usage '2', so a parameter with
						// usage '0' appears in both lists.
						if(this.buffer[nextsemi]=='1') {
							lastsemi=this.next_semi(nextsemi)+1;
							continue;
						}
					} else {
						if(this.buffer[nextsemi]=='2') {
							lastsemi=this.next_semi(nextsemi)+1;
							continue;
						}
					}
					if(result != null) {
						result[actual_nparams]=tmp;
						actual_nparams++;
					} else {
						actual_nparams++;
					}
					lastsemi=this.next_semi(nextsemi)+1;
				}
				if(pass==0) {
					// Returns null, not an empty array, when nothing matches; callers treat null
					// as zero parameters.
					if(actual_nparams==0)
						return null;
					result= new string[actual_nparams];
					actual_nparams=0;
				}
			}
			return result;
		}

		/// <summary>
		/// Extracts result column names.
		/// </summary>
		/// <remarks>
		/// This function is used to extract result column names from the start of a TCF message 
		/// describing a service
		/// </remarks>
		public string[] extract_results()
		{
			string[] result=null;
			int start=this.bpos;

			int lastsemi=this.checkPos(this.next_semi(start));
			int nextsemi=this.checkPos(this.next_semi(lastsemi+1));
			int nparams=this.checkCount(System.Convert.ToInt32(stringEnc.GetString(this.buffer,lastsemi+1,nextsemi-lastsemi-1)));
			int actual_nparams=0;

			// Moves past the 5*nparams parameter fields and one more field to reach the result
			// column count.
			lastsemi = this.checkPos(this.skipn(nextsemi+1,5*nparams+1));
		
			nextsemi=this.checkPos(this.next_semi(lastsemi));
			actual_nparams=this.checkCount(Convert.ToInt32(stringEnc.GetString(this.buffer,lastsemi,nextsemi-lastsemi)));
		
			if(actual_nparams==0)
				return null;
		
			result=new string[actual_nparams];
			lastsemi = nextsemi+1;
		
			for(int i=0;i < actual_nparams ;i++) {
				start=this.checkPos(lastsemi);
				nextsemi=this.checkPos(this.next_semi(start));
				result[i]=stringEnc.GetString(this.buffer,start,nextsemi-start);
				lastsemi=this.skipn(nextsemi+1,3);
			}
			return result;
		}

		/// <summary>
		/// Fetches all result rows of a service, each with nr values.
		/// </summary>
		public string[][] getResults(int handle, int nr)
		{
			// With no result columns nothing is fetched and null is returned, so NumResultRows
			// reports 0.
			if(nr==0) return null;
			int count=0;
			ArrayList  rows=new ArrayList(); 
			int rlen=0;

			lock(bufferSem) {
				// Keeps sending "fetch" until a reply ends with the end-of-rows marker. Each
				// record is a 2-byte length, which is then ignored, followed by nr null-terminated
				// values.
				do {
					this.putCmd("fetch");
					this.putInt(handle);
					this.exchange();
					rlen=-1;
					while(bpos < bused) {
						rlen= this.getReclen();
						if (rlen == -1)
							break;
						string[] a_row = new string[nr];
						for (int i = 0;i < nr;i++)
							a_row[i]= this.getString();
						rows.Add(a_row);
					}
				} while(rlen!=-1);
			}
			count=rows.Count;
			string[][] results = new string[count][];
			IEnumerator rowEnum = rows.GetEnumerator();
			int j=0;
			while(rowEnum.MoveNext()) {
				results[j++]=(string[])rowEnum.Current;
			}
			return results;
		}

		/// <summary>
		/// Get the connection buffer. This may be transitory.
		/// </summary>
		public byte[] Buffer {
			get { return buffer;}
		}

	}//tcf_connection
 
		
} // namespace
