using System;
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Text;

namespace com.Evvavio.TCA {

	/// <summary>
	///   This class represents a physical connection to a network host that is
	///   running a TCA server.
	/// </summary>
	public class TCAConnection
	{
		/// <summary>
		/// The buffer starts at 4096 bytes and then grows by at least 256 bytes whenever it runs
		/// short.
		/// </summary>
		private const int INIT_SIZE = 4096;
		/// <summary>
		/// This also serves as the high-byte multiplier in getReclen. Changing it changes how
		/// record lengths are decoded, not only how the buffer grows.
		/// </summary>
		private const int INC_SIZE = 256;

		/// <summary>
		/// Set only after a full licence handshake succeeds, and cleared by Disconnect. Service
		/// uses it to decide whether to call default_connect.
		/// </summary>
		private bool connected;
		private Socket socket; // the sockect to the TCA gateway
		private int conhandle; // the TCA server connection handle
		private byte[] buffer; // network data exchange buffer
		private int bsize; // current size of the buffer
		private int bused; // amount of buffer in use
		private int bpos; // current position in the input buffer
		/// <summary>
		/// This field is never assigned here. NumServices and ServiceName read it once connected is
		/// true.
		/// </summary>
		private String[] service_names;

		private LogObj l = LogObj.getReference();
		/// <summary>
		/// Guards the shared buffer and its positions. A command, its exchange and the reading of
		/// its reply must run as one unit under this lock, or two threads would mix their messages
		/// in the one buffer.
		/// </summary>
		private Object bufferSem = new Object();

        /* Use to convert string data to the appropriate binary form.
         * The ISO-8859-1 encoding has a one-byte character set represented the
         * same by both C# strings and Java strings, making it the most
         * appropriate form to use for communication with the gateway. All
         * transformations to and from strings for communication with the TCA
         * gateway should use this encoding.
         */
		private static Encoding stringEnc = Encoding.GetEncoding("iso-8859-1");

		public TCAConnection() {
		}

		/// <summary>
		///   Retrieves client details from the specified registry key.
		///   Connects to the location described by those details.
		///   See <see cref="Connect(string, int)"/> for possible exceptions.
		/// </summary>
		///
		/// <param name="key">Registry key from which client
		/// details are read as subkeys of the given names.</param>
		/// <param name="dsn">Name of the client.</param>
		private void ConnectKey(RegistryKey key, String dsn)
		{
			// The client name is appended to the path as given, so a name containing backslashes
			// reaches deeper subkeys.
			RegistryKey clientKey = key.OpenSubKey(
				"Software\\Evvavio\\TCF_Client\\" + dsn);
			// A missing subkey is reported as TCANoClientException so that Connect(String) can
			// fall back to the next location. Other failures pass straight through, such as a
			// missing HostName value or a Port that does not convert.
			if(clientKey != null) {
                using(clientKey) Connect(clientKey.GetValue("HostName").ToString(),
						Convert.ToInt32(clientKey.GetValue("Port"))
					   );
			}
			else {
				throw new TCANoClientException("Client not found");
			}
		}

		/// <summary>
		///   Connect to the client with the given name.
		///
		///   <p>First look in the HKEY_CURRENT_USER registry section,
		///   then in HKEY_LOCAL_MACHINE.
		///   In both cases assume the registry contains subkeys
		///   Software\Evvavio\TCF_Client\<i>name</i>,
		///   which have values HostName and Port, defining where
		///   the client is to be contacted. These details are passed
		///   to <see cref="Connect(string, int)"/>, which in turn
		///   may throw an exception.</p>
		///
		///   <p>If neither of those registry keys is present, looks
		///   for a client running on localhost using port 7563. The
		///   client name is then ignored.</p>
		/// </summary>
		///
		/// <param name="dsn">The client name.</param>
		///
		/// <see cref="ConnectKey"/>
		/// <see cref="Connect(string, int)"/>
		public void Connect(String dsn) {
			// The order is the CurrentUser hive, then LocalMachine, then localhost:7563. Only
			// TCANoClientException moves the search on to the next location. A failure to connect
			// to a location that was found is not retried elsewhere.
			try {
				ConnectKey(Registry.CurrentUser, dsn);
			} catch (TCANoClientException) {
				try {
					ConnectKey(Registry.LocalMachine, dsn);
				} catch (TCANoClientException) {
					// Default connection to port 7563 on local host.
					Connect("localhost", 7563);
				}
			}
		}

		/// <summary>
		///   Connect to a server at the given location (host name and port
		///   number) and perform the initial TCA protocol for confirming
		///   the licence.
		/// </summary>
		///
		/// <param name="host">Host name of the TCA gateway.</param>
		/// <param name="port">Port of the TCA gateway.</param>
		///
		/// <exception cref="TCAException">The network could not be reached,
		/// or a TCA gateway could not understand us, or the licence
		/// negotiation failed.</exception>
		public void Connect(String host, int port)
		{
			try
			{
				// Only the first resolved address is tried. If that address refuses the
				// connection, no other address is attempted.
				IPAddress ipaddr = Dns.Resolve(host).AddressList[0];
				IPEndPoint endpt = new IPEndPoint(ipaddr, port);

				// The local address is sent to the gateway during the handshake as this client's
				// identity. It is the first address the host name resolves to.
				String local_host_ip =  Dns.Resolve(Dns.GetHostName()).
										AddressList[0].ToString();

				socket = new Socket(
							AddressFamily.InterNetwork,
							SocketType.Stream,
							System.Net.Sockets.ProtocolType.Tcp
						);
				socket.SetSocketOption(
							SocketOptionLevel.Tcp,
							SocketOptionName.Debug, 1);
				socket.Connect(endpt);
				if(socket.Connected == false)
				{
					throw new TCAException("Cannot connect to " + host +
						":" + port + ". Winsock err " +
						Convert.ToString(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
				}
				// The handshake fields must be sent in this exact order. The gateway reads them by
				// position, and each is a zero-terminated string.
				lock(bufferSem)
				{
					// Perform the initial TCA connection protocol.
					putCmd("connect");
					putString(host);
					putString("4");		// Interface version
					putString(".Net");	// Platform
					putString(local_host_ip);
					putString("0");		// Language
					putString("4");		// C# string encoding

					exchange();

					// Reply fields are read by position: the connection handle, then a date, then
					// a licence message. An empty licence message means the licence was accepted.
					conhandle = getInt();
					getString();		// date, not used currently
					String license_res = getString();
					// Any non-empty text is treated as a licence failure. The socket is closed
					// and connected stays false, so the next call to Service will try to connect
					// again.
					if(license_res.Length > 0)
					{
						throw new TCAException("Connect Failed! License Error: "
								+ license_res);
					}
				}
				// Set only after the licence check passes. If any step above throws, the object
				// still counts as unconnected.
				connected = true;
			}
			catch(TCAException te)
			{
				// Rethrown so that TCAExceptions from the handshake reach the caller unchanged
				// instead of being wrapped, once the socket is closed.
				socket.Close();
				throw te;
			}
			catch(SocketException se)
			{
				// SocketExceptions from resolving or connecting are wrapped, with the host, port
				// and Winsock error code kept in the message.
				throw new TCAException("Connect problem. ("+host+":"+port+
						") Winsock error: "+se.ErrorCode, se);
			}
		}

		/// <summary>
		///   Connect to a TCA gateway using the default location.
		///
		///   <p>The <code>TCAHost</code> environment variable may be set
		///   to supply a host name instead of <code>localhost</code>, and
		///   the <code>TCAPort</code> environment variable may be set
		///   to supply a port number to use instead of the default
		///   port number of 7563.</p>
		/// </summary>
		private void default_connect()
		{
			String host;
			int port;
			try {
				// An unset variable gives null, and that is replaced by the default. A variable
				// that is set but empty is used as it stands.
				host = System.Environment.GetEnvironmentVariable("TCAHost");
				if(host == null) host = "localhost";
				String portstr = System.Environment.GetEnvironmentVariable(
						"TCAPort"
					);
				if(portstr == null) portstr = "" + 7563;
				// A non-numeric TCAPort fails here and is rethrown as a TCAException that carries
				// only the conversion message.
				port = Convert.ToInt32(portstr);
			}
			catch(Exception ex) {
				throw new TCAException(ex.Message);
			}
			Connect(host, port);
		}

		/// <summary>
		///   Breaks the connection to the TCA gateway, if there is one.
		///   If there isn't, there is no effect.
		/// </summary>
		public void Disconnect()
		{
			// Calling this when not connected does nothing, so repeated calls are harmless.
			if(connected == false) return;
			try
			{
				/* Send a disconnect request, then close the socket. */
				lock(bufferSem)
				{
					// The gateway is told about the disconnect and replies before the socket is
					// closed. If that exchange fails, the catch below closes the socket and clears
					// connected.
					putCmd("disconnect");
					putInt(conhandle);
					exchange();
					socket.Close();
				}
			}
			catch(Exception e) {
				socket.Close();
				connected = false;
				throw new TCAException(e.Message);
			}
			connected = false;
		}

		/// <summary>
		///   Gets the handle assigned to this connection by the TCA gateway.
		///   Not something you normally need to use.
		/// </summary>
		public int handle()
		{
			return conhandle;
		}

		/// <summary>
		///   Returns the number of services available from the TCA gateway. 
		///   Requires that the connection is established.
		/// </summary>
		public int NumServices() 
		{
			if(!connected) throw new TCAException("No connection established");
			return service_names.Length;
		}

		/// <summary>
		///   Obtains the name of one of the services available from this
		///   TCA gateway connection.
		/// </summary>
		public String ServiceName(int sno)
		{
			if(!connected) throw new TCAException("No connection established");
			if((sno < 0) || (sno >= service_names.Length))
					throw new TCAException("invalid service number");
			return service_names[sno];
		}

		/// <summary>
		///   Obtains a new service interface with the given name.
		///   This does <em>not</em> execute it.
		///
		///   <p>If no connection is yet established use the default host
		///   (see <see cref="default_connect"/>).</p>
		/// </summary>
		public TCAService Service(String svcname)
		{
			// Connects lazily. The first call to Service with no connection uses the environment
			// settings or localhost, not the registry lookup.
			if(!connected)
			{
				default_connect();
			}

			return new TCAService(this, svcname);
		}

		/// <summary>
		///   Exchange data with the TCA gateway, sending the current
		///   contents of the network buffer and receiving a fresh
		///   bufferful in return.
		/// </summary>
		///
		/// <exception cref="TCAException">An exchange problem
		/// or a problem on the far side.</exception>
		public void exchange()
		{
			// The order of these three steps matters. write sends the outgoing bytes, reset clears
			// the positions so the same buffer can take the reply, and read fills it. Resetting
			// before write would send an empty message.
			write(0);
			reset();
			read();
		}

		/// <summary>
		///   Gets or sets the log level.
		/// </summary>
		public int LogLevel
		{
			get { return l.LogLevel; }
			set { l.LogLevel = value; }
		}

		/// <summary>
		///   Sends the supplied byte buffer to the TCA gateway.
		/// </summary>
		///
		/// <param name="buf">The byte buffer holding data to send.</param>
		/// <param name="len">Number of bytes of the buffer to send.</param>
		private void sock_write(byte[] buf, int len)
		{
			// A single Send call with no check of how many bytes were sent.
			socket.Send(buf, len, SocketFlags.None);
		}

		/// <summary>
		///   Reads bytes from the TCA gateway.
		/// </summary>
		///
		/// <param name="buf">Byte buffer which the data are read into.</param>
		/// <param name="len">Number of bytes to read into the buffer.</param>
		private void sock_read(byte[] buf, int len)
		{
			int readlen;
			int rpos = 0;
			// Receive may return fewer bytes than asked for, so the loop continues until exactly
			// len bytes have arrived. A return value of 0 means the peer closed the connection.
			while(len > 0)
			{
				readlen = socket.Receive(buf, rpos, len, SocketFlags.None);
				if(readlen == 0)
				{
					throw new TCAException(
							"socket closed by client");
				}
				len -= readlen;
				rpos += readlen;
			}
		}

		/// <summary>
		///   Writes the current contents of the network buffer
		///   to the TCA gateway.
		/// </summary>
		///
		/// <param name="status">Status for the message.</param>
		private void write(int status)
		{
			int len = bused;
			int i;
			// The header holds a status digit and then zero-padded decimal length digits. For
			// example, status 0 and 123 bytes give the header "00123" followed by a zero byte.
			int numLenChars = len > 9999 ? 5 : 4;

			byte[] hbuf = new byte[2 + numLenChars];

			hbuf[0] = (byte)(status + '0');
			// With four length digits this byte ends the header. read stops parsing the length at
			// the first zero byte.
			hbuf[5] = 0;

			for(i = 0; i < numLenChars; i++)
			{
				hbuf[(numLenChars - i)] = (byte)((len % 10) + '0');
				len /= 10;
			}

			try {
				/* Write the 6-byte header, then the strings-with-zero-separator
				 * message. */
				sock_write(hbuf, 6);
				// The body is sent as it stands. Its length is the value written in the header.
				sock_write(buffer, bused);
			}
			catch(Exception e) {
				throw new TCAException(e.Message);
			}
		}

		/// <summary>
		///   Reads the next message from the TCA gateway into the
		///   message buffer.
		/// </summary>
		///
		/// <exception cref="TCAException">
		///    In the event of a read error on the socket, or if the gateway
		///    sends a failure code back, the corresponding exception is thrown
		///    in this class.
		/// </exception>
		private void read()
		{
			byte[] hbuf = new byte[6];
			int len = 0;

			try {
				/* Retrieve the 6-byte header. */
				sock_read(hbuf, hbuf.Length);

				/* The zeroth byte of the header is the status. */
				int status = hbuf[0] - '0';

				/* The next five bytes are a numeric representation of the
				   number of characters in the message that will follow. */
				for(int i = 0; i < 5; i++)
				{
					// A zero byte ends the length early, so a 4-digit length followed by a zero
					// byte and a 5-digit length both parse.
					if(hbuf[1 + i] == 0) break;
					len *= 10;
					len += (hbuf[1 + i] - '0');
				}

				/* Make sure the message buffer field is long enough to
				 * contain the incoming data. */
				allow(len);
				bused = len;
				bpos = 0;

				/* Retrieve the message, notionally a succession of
				 * zero-terminated strings, but that's for the higher level
				 * routines to decode. */
				sock_read(buffer, len);

				/* If failure code, retrieve and throw an error message
				 * describing why. */
				if(status != 0) {
					// On failure the message body starts with the error text. It is read before
					// throwing, while bpos is still 0.
					throw new TCAException(getString());
				}
			}
			catch(Exception e) {
				// Exceptions of other types, including socket errors, are wrapped as TCAException
				// so that callers only need to handle one type.
				if(e is TCAException) throw;
				else throw new TCAException(e.Message);
			}
		}

		/// <summary>
		///   Ensures that the message buffer has enough space to hold
		///   at least an extra <code>n</code> bytes.
		/// </summary>
		///
		/// <param name="n">The extra buffer space for which we need to allow.</param>
		private void allow(int n) {
			if(buffer == null) {
				buffer = new byte[INIT_SIZE];
				bsize = INIT_SIZE;
			}
			int space = bsize - bused;
			// Example: bsize 4096, bused 4000, n 200 gives space 96. 96 + 256 is enough, so the
			// buffer grows to 4352. With n 1000, inc becomes 904 and the buffer grows to 5000.
			if(space >= n) return;
			int inc = INC_SIZE;
			if(space + inc < n) inc = n - space;
			bsize += inc;
			byte[] nb = new byte[bsize];
			// Only the bytes in use are copied. Anything beyond bused is lost on growth.
			for(int i = 0; i < bused; i++) {
				nb[i] = buffer[i];
			}
			buffer = nb;
		}

		/// <summary>
		///   Retrieves the next zero-terminated string from the message buffer.
		/// </summary>
		///
		/// <returns>The next string from the current position in the message
		///   buffer.</returns>
		public String getString() {
			int count = 0;
			int start = bpos;
			// Stops at the zero byte or at the end of the data. The zero byte is consumed but not
			// counted, so bpos ends just past it. At the end of the buffer this returns an empty
			// string.
			for( ; bpos < bused; ) {
				if(buffer[bpos++] == 0) break;
				else count++;
			}
		   
			return stringEnc.GetString(buffer, start, count);
		}

		/// <summary>
		///   Returns the string encoder used by this class.
		///   This should be consistent with the conversion only being
		///   used internally by the TCA classes.
		/// </summary>
		public static Encoding getEncoding() {
			return stringEnc;
		}

		/// <summary>
		///   Extracts the next zero-terminated string from the
		///   message buffer and parses it into an integer number.
		/// </summary>
		///
		/// <returns>An integer from the given position in the current message
		///   buffer.</returns>
		public int getInt() {
			// An empty or non-numeric field makes Convert throw a FormatException here. The
			// exception is not wrapped.
			return Convert.ToInt32(getString());
		}

		/// <summary>
		///   Determines the length of the next record from the message buffer.
		///   Returns -1 if the end of the message buffer has been reached.
		/// </summary>
		///
		/// <returns>Byte length of the next record or -1 (end of the record set).</returns>
		private int getReclen() {

			byte b, b1;
			int i, i1;

			if(bpos < bused) {
				b = buffer[bpos++];
			} else return -1;

			// A lone trailing byte also counts as the end of the data, and that byte is consumed.
			if(bpos < bused) {
				b1 = buffer[bpos++];
			} else return -1;

			i = b; i1 = b1;
			i &= 0xff; i1 &= 0xff;

			// Two 0xFF bytes mark the end of the record set.
			if((i == 0xff) && (i1 == 0xff)) {
				return -1;
			}

			// The length is two bytes, high byte first. For example, 0x01 0x02 gives 1 * 256 + 2 =
			// 258.
			return i * INC_SIZE + i1;
		}

		/// <summary>
		///   Resets the read and write positions of the message buffer.
		/// </summary>
		private void reset()
		{
			bpos = 0;
			bused = 0;
		}

		/// <summary>
		///   Puts a single byte into the current message buffer.
		/// </summary>
		///
		/// <param name="b">Byte to insert.</param>
		private void putByte(byte b) {
			allow(1);
			buffer[bused++] = b;
		}

		/// <summary>
		///   Inserts an array of bytes into the current message buffer.
		/// </summary>
		///
		/// <param name="b">Byte array to insert.</param>
		private void putBytes(byte[] b) {
			int sb = b.Length;
			allow(sb);
			for(int i = 0; i < sb; i++) {
				buffer[bused++] = b[i];
			}
		}

		/// <summary>
		/// Puts a string into the message buffer.
		/// </summary>
		///
		/// <param name="s">String to put in.</param>
		public void putString(String s) {
			byte[] b = stringEnc.GetBytes(s);
			putBytes(b);
			putByte(0);
		}

		/// <summary>
		///   Put an integer into the current message buffer.
		///   It is stored as a character string representation,
		///   to keep in line with this system's data exchange
		/// </summary>
		public void putInt(int n) {
			putString(Convert.ToString(n));
		}

		/// <summary>
		///   Puts a command into the buffer.
		///
		///   This also <code>reset</code>s the buffer first, as any
		///   command should only be issued at the start of a reset buffer.
		/// </summary>
		///
		/// <param name="cmd">Command to put in the buffer.</param>
		public void putCmd(String cmd) {
			// Any earlier unread reply in the buffer is discarded by this reset.
			reset();
			putString(cmd);
		}

		/// <summary>
		/// Finds the position of the next semicolon in the buffer,
		/// working forwards from a given position in the buffer. Returns -1
		/// if a zero byte is reached first or the starting position is negative.
		/// </summary>
		///
		/// <param name="from">Starting position at which to start the search.</param>
		///
		/// <returns>The position of the next semicolon in the buffer, or -1.</returns>
		private int next_semi(int from) {
			if(from < 0) return -1;
			int pos = from;
			for(;;) {
				// The scan relies on a zero byte or a semicolon to stop. It does not check against
				// bused or the buffer length.
				if(buffer[pos] == 0) return -1;
				if(buffer[pos] == ';') return pos;
				pos++;
			}
		}

		/// <summary>
		/// Finds the position immediately after the <code>n</code>th semicolon in
		/// the buffer, working forwards from a given position in the buffer.
		/// </summary>
		///
		/// <param name="from">Starting position at which to start the search.</param>
		/// <param name="n">Which semicolon we're interested in finding.</param>
		///
		/// <returns>One character past the <code>n</code>th next semicolon in the buffer.</returns>
		private int skipn(int from, int n) {
			int ptr = from;
			for(int i = 0; i < n; i++) {
				// If next_semi returns -1, ptr becomes 0. Later searches then restart from the
				// start of the buffer rather than failing.
				ptr = next_semi(ptr) + 1;
			}
			return ptr;
		}

		/// <summary>
		/// Reads parameter information from the message buffer,
		/// as written by the TCA gateway.
		/// <p>The serialised parameter list is made up of five strings
		/// per parameter. The first string is the parameter name;
		/// the fifth is the direction field used for selection.</p>
		///
		/// <p>When <code>outputs</code> is true, parameters whose direction
		/// field is '1' are left out; when false, those whose direction
		/// field is '2' are left out.</p>
		/// </summary>
		///
		/// <param name="outputs">Selects which parameters are left out.</param>
		///
		/// <returns>The set of parameter names, or <code>null</code>
		///    if there are none.</returns>
		public String[] extract_params(bool outputs) {
			/* Start of param list. */
			int pars = next_semi(bpos);
			/* Start of field list. */
			int flds = next_semi(pars + 1);
			/* Number of parameters. */
			int npar = Convert.ToInt32(
				stringEnc.GetString(buffer, pars + 1, flds - pars - 1)
			);
			// ret stays null during the counting pass. That is how the inner loop knows whether to
			// count or to store.
			String[] ret = null;
			String val;
			int j = 0;
			/* Start position for scanning for each list. */
			int start = flds + 1;

			/* Run through the list twice. The first time is just to
			 * count, so that we know how many entries we need. Then
			 * allocate something adequately sized and use that. */
			for(int pass = 0; pass < 2; pass++) {
				/* Run through the list. */
				int pos = start;
				for(int i = 0; i < npar; i++) {

					/* Extract this parameter name, which is the
					 * first semicolon-terminated string of the relevant
					 * parameter list. */
					int epos = next_semi(pos);
					// The name is the text from pos up to the semicolon, without the semicolon
					// itself.
					val = stringEnc.GetString(buffer, pos, epos - pos);

					/* Copy past second, third and fourth strings. */
					epos = skipn(epos + 1, 3);

					/* Keep the parameter unless its direction field
					 * excludes it from the requested set. */
					if((!outputs || buffer[epos] != '1') &&
					   (outputs || buffer[epos] != '2')) {
						// Both passes apply the same filter, so the count from the first pass
						// matches the number of stores in the second.
						if(ret == null) j++;
						else ret[j++] = val;
					}

					/* Go on to handle the next parameter. */
					pos = next_semi(epos) + 1;
				}
				// When no parameter qualifies, the result is null, not an empty array.
				if(pass==0) {
					/* At the end of the first pass, we make an array
					 * according to the counted contents and go round
					 * again to fill it. */
					if(j == 0) return null;
					else {
						ret = new String[j];
						j = 0;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Reads result information from the message buffer,
		/// as written by the TCA gateway.
		/// </summary>
		public String[] extract_results() {
			/* Start of param list. */
			int pars = next_semi(bpos);
			/* Start of field list. */
			int flds = next_semi(pars + 1);
			/* Number of parameters. */
			int npar = Convert.ToInt32(
				stringEnc.GetString(buffer, pars + 1, flds - pars - 1)
			);
			String[] ret = null;
			int j = 0;
			// Each parameter takes five fields, and there is one extra field before the result
			// count, so 5 * npar + 1 fields are skipped. For example, npar 2 skips 11 fields.
			int start = skipn(flds + 1, 5 * npar + 1);
			int end;
			end = next_semi(start);
			j = Convert.ToInt32(
					stringEnc.GetString(buffer, start, end - start)
				);

			if(j == 0) return null;

			ret = new String[j];

			int pos = end + 1;
			// Each result entry takes four fields. The first is the name, and the other three are
			// skipped.
			for(int i = 0; i < j; i++) {
				end = next_semi(pos);
				ret[i] = stringEnc.GetString(buffer, pos, end - pos);
				pos = skipn(end + 1, 3);
			}

			return ret;
		}

		/// <summary>
		///   Fetches <code>nr</code> columns and all records for
		///   execution with the given execution handle.
		/// </summary>
		///
		/// <param name="handle">Execution handle number.</param>
		/// <param name="nr">Number of columns to read from each record.</param>
		///
		/// <returns>
		///   A list of result rows, each of which is a list of columns.
		///   Each will contain exactly <code>nr</code> elements
		///   (columns in the result set).</returns>
		public String[][] getResults(int handle, int nr)
		{
			// With no columns requested, no fetch is sent and the result is null, not an empty
			// array.
			if(nr == 0) return null;
			int nrec = 0;

			ArrayList recset = new ArrayList();

			int len = 0;
			lock(bufferSem)
			{
				/* Perform fetch. */
				do
				{
					putCmd("fetch");
					putInt(handle);
					exchange();
					// If a reply body is empty, len stays -1 and the loop ends, just as it does
					// for an explicit end marker.
					len = -1;
					while(bpos < bused)
					{
						len = getReclen();
						if(len == -1)
							break;
						String[] rec = new String[nr];
						// The record length from getReclen is not used for parsing. Each record is
						// read as exactly nr zero-terminated strings.
						for(int i = 0; i < nr; i++)
						{
							rec[i] = getString();
						}
						recset.Add(rec);
					}
				}
				while(len != -1);
			} // lock bufferSem
			nrec = recset.Count;
			String[][] newrecs = new String[nrec][];
			IEnumerator en = recset.GetEnumerator();
			int i1 = 0;
			while(en.MoveNext())
			{
				newrecs[i1++] = (String[])en.Current;
			}
			return newrecs;
		}

		/// <summary>
		///   Obtains a reference to this connection's network data buffer.
		///   This could be handy for allowing access to the bytes as
		///   read from the TCA gateway, outside the remit of the
		///   <see cref="getString"/> and similar methods.
		/// </summary>
		public byte[] Buffer {
			// This returns the live array, not a copy. It is replaced whenever the buffer grows,
			// and it is overwritten by every exchange.
			get { return buffer; }
		}
	}
}
