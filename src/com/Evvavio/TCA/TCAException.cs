using System;
using System.Net;
using System.Net.Sockets;

namespace com.Evvavio.TCA
{
	/// <summary>
	/// Connect Accelerator Exception
	/// </summary>
	[Serializable]
	public class TCAException : ApplicationException
	{
		/// <summary>
		/// Create an exception with a message
		/// </summary>
		public TCAException(string msg) : base(msg){}
		/// <summary>
		/// Create an exception derived from another exception, with a message
		/// </summary>
		public TCAException(string msg, Exception e) : base(msg, e){}
	}
	/// <summary>
	/// Connect Accelerator Exception when a client is not found
	/// </summary>
	[Serializable]
	public class TCANoClientException : TCAException
	{
		/// <summary>
		/// Create an exception that indicates that a connection to the client has not been established
		/// </summary>
		public TCANoClientException(string msg) : base(msg){}
	}
	/// <summary>
	/// Provides connection detail
	/// </summary>
	internal class TcaProtocol : IProtocol
	{
        /// <summary>
        /// The buffer starts at 4 KB and grows by at least 256 bytes at a time.
        /// </summary>
        private const int INIT_SIZE=4096;
        private const int INC_SIZE=256;

		/// <summary>
		/// One lock object per protocol; all request/response sequences on a connection go through
		/// it.
		/// </summary>
		private object bufferSem = new object();

		private System.Net.Sockets.TcpClient tcpClient;
		private System.Net.Sockets.NetworkStream netStream;
		/// <summary>
		/// ISO-8859-1 by default so every byte value 0-255 maps to one char and back.
		/// </summary>
		private static System.Text.Encoding stringEnc = System.Text.Encoding.GetEncoding("iso-8859-1");

		private byte[] buffer;		/* main buffer */
		private int bsize;			/* size of main buffer */
		private int bused;			/* buffer space used by current buffer */
		private int bpos;			/* position of 'cursor' */

		/// <summary>Connect Accelerator internal method</summary>
		public void Connect(string host,int port)
		{
			tcpClient = new System.Net.Sockets.TcpClient();
			// Requests are small and answered at once, so Nagle delay is turned off.
			tcpClient.NoDelay = true;
			tcpClient.Connect(host, port);

			if (!tcpClient.Connected)
			{
				throw new TCAException("Cannot connect to " + host + ":" + port);
			}
			netStream = tcpClient.GetStream();

		}
	
		/// <summary>Connect Accelerator internal method</summary>
		public void Close()
		{
			tcpClient.Close();
		}

		/// <summary>Connect Accelerator internal method</summary>
		public string IpAddress
		{
			get {
				System.Net.EndPoint ep = tcpClient.Client.LocalEndPoint;
				if (ep is IPEndPoint) return ((IPEndPoint)ep).Address.ToString();
				return "0.0.0.0";
			}
		}

		/// <summary>Connect Accelerator internal method</summary>
		public object BufferSem
		{
			get {return bufferSem;}
		}
		
		/// <summary>Connect Accelerator internal method</summary>
		private void sock_write(byte[] buf, int len)
		{
			netStream.Write(buf, 0, len);
		}

		/// <summary>Connect Accelerator internal method</summary>
		private void sock_read(byte[] buf, int len)
		{
			int res;
			int os = 0;
			// Network reads may return fewer bytes than asked; the loop keeps reading until
			// exactly len bytes arrive.
			while (len>0)
			{
				res = netStream.Read(buf, os, len);
				if (res==0)
					throw new TCAException("socket closed by client");
				len -= res;
				os += res;
			}
		}

		/// <summary>Connect Accelerator internal method</summary>
		private void write(int status)  
		{
			// write a 1 byte status
			// write 4 bytes of size
			// write buffer
			int txSize = bused;
			// The frame header is always 6 bytes: a status digit, then the length in decimal.
			// Lengths up to 9999 use 4 digits plus a zero byte, e.g. 123 is "0", "0123", 0. Larger
			// lengths fill all 5 digits, e.g. 12345 is "012345".
			int size = txSize>9999 ? 5 : 4;
			byte[] hdr = new byte[2 + size];
			hdr[0] = (byte)('0' + status);
			hdr[5] = 0;
			for (int i=0; i<size; i++)
			{
				// Digits are written right to left so the length reads most significant digit
				// first.
				hdr[size-i] = (byte)('0' + (txSize%10));
				txSize /= 10;
			}	

			try
			{
				sock_write(hdr, 6);
				sock_write(buffer, bused);
			} 
			catch (Exception e) 
			{
				throw new TCAException(e.Message);			
			}
		}

		private void read()
		{
			byte[] hdr;
			hdr = new byte[6];
			int size = 0;

			try 
			{
				sock_read(hdr, hdr.Length);

				int status = hdr[0] - '0';
				// Reads at most 5 digits and stops at the zero byte, matching both header forms.
				for (int i=0; i<5; i++)
				{
					if (hdr[1+i]==0) break;
					size *= 10;
					size += hdr[1+i] - '0';
				}
				// The buffer must hold the whole payload; it is reused for the reply and
				// overwrites the request.
				allow(size);
				bused = size;
				bpos = 0;
				sock_read(buffer, size);
				// A non-zero status means the payload is an error message, raised once the body
				// has been read.
				if (status!=0) 
					throw new TCAException(getString());
			} 
			catch (Exception e) 
			{
				if (e is TCAException)
					throw;
				throw new TCAException(e.Message);
			}
		}

		/// <summary>Connect Accelerator internal method</summary>
		public void exchange()
		{
			// The request is sent before reset, since reset marks the buffer empty.
			write(0);
			reset();
			read();
		}

		private void reset()
		{
			bpos = 0;
			bused = 0;
		}

		private void putByte(byte b)
		{
			allow(1);
			buffer[bused++] = b;
		}

		private void putBytes(byte[] b)
		{
			int s = b.Length;
			allow(s);
			for (int i=0; i<s; i++)
			{
				buffer[bused++] = b[i];
			}
		}

		/// <summary>Connect Accelerator internal method</summary>
		public void putString(byte[] b)
		{
			putBytes(b);
			putByte(0);
		}

		/// <summary>Connect Accelerator internal method</summary>
		public void putString(string s)
		{
			putString(s, StringEncoding);
		}

		private void putString(string s, System.Text.Encoding e)
		{
			byte[] b = e.GetBytes(s);
			putString(b);
		}

		/// <summary>Connect Accelerator internal method</summary>
		public void putInt(int n)
        {
            putString(Convert.ToString(n));
        }

		/// <summary>Connect Accelerator internal method</summary>
        public void putCmd(String cmd)
        {
			// Each command starts a new request, dropping anything left in the buffer.
			reset();
            putString(cmd);
        }

		private void allow(int n)
		{
			if (buffer==null)
			{
				buffer = new byte[INIT_SIZE];
				bsize = INIT_SIZE;
			}
			int free = bsize-bused;
			if (free>=n) return;

			int inc = INC_SIZE;
			
			// Grows by 256 unless more is needed. Example: bsize 4096, bused 4000 (free 96): n=200
			// gives 4352; n=500 gives exactly 4500.
			if (free+inc < n) 
				inc = n - free;
			bsize += inc;
			byte[] nb = new byte[bsize];
			for (int i=0; i<bused; i++)
			{
				nb[i] = buffer[i];
			}
			buffer = nb;
		}

		/// <summary>Connect Accelerator internal method</summary>
		public byte[] getStringBytes()
		{
			int len = 0;
			int startpos = bpos;
			// Consumes through the NUL terminator; a string without one stops at the end of the
			// data.
			while(bpos<bused)
			{
				if (buffer[bpos++] == '\x00')
					break;
				len++;
			}
			byte[] sb = new byte[len];
			Array.Copy(buffer, startpos, sb, 0, len);
			return sb;
		}

		/// <summary>Connect Accelerator internal method</summary>
		public string getString()
		{
			int len = 0;
			int startpos = bpos;
			while(bpos<bused)
			{
				if (buffer[bpos++] == '\x00')
					break;
				len++;
			}
			return (stringEnc.GetString(buffer, startpos, len));
		}

		/// <summary>Connect Accelerator internal method</summary>
		public static System.Text.Encoding StringEncoding
		{
			get
			{
				return stringEnc;
			}
			set
			{
				stringEnc = value;
			}
		}

		/// <summary>Connect Accelerator internal method</summary>
		public static System.Text.Encoding getEncoding()
		{
			return stringEnc;
		}

		/// <summary>Connect Accelerator internal method</summary>
		public int getInt()
		{
			return Convert.ToInt32(getString());
		}

		private int getReclen()
		{
                byte r1, r2;
                int r;

                // Record length is two bytes, high byte first; 0xFFFF, or running out of data,
                // yields -1.
                if (bpos<bused) r1 = buffer[bpos++];
                else return -1;
                if (bpos<bused) r2 = buffer[bpos++];
				else return -1;
                r = r1;
                int r2i = r2;
                r &= 255;
                r2i &= 255;
                if (r==255 && r2i==255) return -1;
                return r*256 + r2i;
		}

		private int next_semi(int from)
		{
			if (from<0) return -1;
			int count = from;
			while (count<bused)
			{
				// A NUL ends the field list, so a ';' beyond it is never matched.
				if (buffer[count] == '\x00') return -1;
				if (buffer[count] == ';') return count;
				count++;
			}
			return -1;
		}


		/// <summary>
		/// Returns the position just after the nth ';' from 'from', or -1 if there are fewer.
		/// </summary>
		private int skipn(int from, int n)
		{
			// find the end of n strings
			int count = from;
			for (int i=0; i<n; i++)
			{
				count = next_semi(count);
				if (count<0) return -1;
				count++;
			}
			return count;
		}

		/// <summary>
		/// Turns any out-of-range parse position into a protocol error instead of an index fault.
		/// </summary>
		private int checkPos(int pos)
		{
			if (pos<0 || pos>=bused)
				throw new TCAException("invalid response from server");
			return pos;
		}
		
		/// <summary>Connect Accelerator internal method</summary>
		public string[] extract_params(bool outputs)
		{
			// length number in req
			// length string with # of params
			int s1 = checkPos(next_semi(bpos));
			int s2 = checkPos(next_semi(s1+1));
			int numparams
				= Convert.ToInt32(stringEnc.GetString(buffer, s1+1, s2-s1-1));
			string[] result = null;

			string cur;
			int count=0; // second time around, set number of results
			int startpos = s2+1; // skip the fields above
			// Two passes: the first counts matching parameters, the second fills an array of that
			// size.
			for (int j=0; j<2; j++)
			{
				s1 = startpos;
				for (int i=0; i<numparams; i++)
				{
					s2 = checkPos(next_semi(s1));
					cur = stringEnc.GetString(buffer, s1, s2-s1);
					// skip to the important field
					s2 = checkPos(skipn(s2+1, 3));
					if (outputs && buffer[s2] != '1' || !outputs && buffer[s2] != '2')
					{
						if (result == null) count++;
						else result[count++] = cur;
					}
						
					s1 = checkPos(next_semi(s2)) + 1;
				}
				if (j==0)
				{
					//	if there are no output params, return null
					if (count == 0) return null;
					result = new string[count];
					count = 0;
				}
			}
			return result;
		}

		/// <summary>Connect Accelerator internal method</summary>
        public string[] extract_results()
        {
			// length number in req
			// length string with # of params
			int s1 = checkPos(next_semi(bpos));
			int s2 = checkPos(next_semi(s1+1));
			int numparams
				= Convert.ToInt32(stringEnc.GetString(buffer, s1+1, s2-s1-1));
			if (numparams<0 || numparams>bused)
				throw new TCAException("invalid response from server");
			string[] result = null;
			int count=0;

			// move ahead past parameters
			s1 = checkPos(skipn(s2+1, numparams*5+1));
			s2 = checkPos(next_semi(s1));
			// A count of 0 gives null rather than an empty array, as the parameter lists do.
			count = Convert.ToInt32(stringEnc.GetString(buffer, s1, s2-s1));
			//	if it is 0, then return null
			if (count == 0) return null;
			if (count<0 || count>bused-s2)
				throw new TCAException("invalid response from server");

			result = new string[count];
			s1 = s2+1;
			//	now read in the result set
			for (int i=0; i<count; i++)
			{
				s2 = checkPos(next_semi(s1));
				result[i] = stringEnc.GetString(buffer, s1, s2-s1);
				// Each result column takes four fields: a name plus three skipped ones.
				s1 = skipn(s2+1, 3);
			}
			return result;
		}
		
		/// <summary>Connect Accelerator internal method</summary>
		public void FetchResults(int handle, int nr, TCAResults r)
		{
			int reclen=-1;
			byte[][] res;

			lock(bufferSem)
			{
				putCmd("fetch");
				putInt(handle);
				exchange();
				// Reading stops at the 0xFFFF marker; if the data runs out first, the last length
				// was real, so MoreResults stays true and another fetch is made.
				while(bpos<bused)
				{
					reclen = getReclen();
					if (reclen == -1)
						break;
					// Each record holds nr NUL-terminated column values; the length bytes
					// themselves are not used to size the row.
					res = new byte[nr][];
					for (int i=0; i<nr; i++)
						res[i] = getStringBytes();
					r.Add(res);
				}
				r.MoreResults = (reclen != -1);
			}
		}

		/// <summary>Used internally for async connections</summary>
		public byte[] Buffer
		{
			get {return buffer;}
		}
	}
}
