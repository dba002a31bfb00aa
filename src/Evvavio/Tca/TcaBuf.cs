using System;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;

namespace Evvavio.Tca {

	/// <summary>
	///   A message buffer over a network connection to a host that is
	///   running a TCA server.
	/// </summary>
	internal class TcaBuf
	{
		private const int INIT_SIZE = 4096;
		private const int INC_SIZE = 256;

		private byte[] buffer; // network data exchange buffer
		private int size; // current size of the buffer
		private int used; // amount of buffer in use
		private int pos; // current read position in the input buffer
		private TcpClient client;
		private NetworkStream netStream;

		/// <summary>
		///   Creates a new buffer of default size.
		/// </summary>
		public TcaBuf() {
			// Unlike TCAConnection, the buffer is allocated at once, so Allow never sees a null
			// buffer.
			size = INIT_SIZE;
			buffer = new byte[ size ];
		}


        /// <summary>
        ///   Connect to a server at the given location (host name and port
        ///   number).
        /// </summary>
        ///
        /// <param name="host">Host name of the TCA gateway.</param>
        /// <param name="port">Port of the TCA gateway.</param>
        ///
        /// <exception cref="TcaException">The connection could not
        /// be established.</exception>
        public void Connect( String host, int port ) {
            client = new TcpClient();
            // Nagle is turned off, so the small header and the body go out without delay.
            client.NoDelay = true;
            client.Connect( host, port );
            if( !client.Connected ) {
                throw new TcaException("Cannot connect to " + host +
                    ":" + port + ". Winsock err " +
                    Marshal.GetLastWin32Error()
                );
            }
            netStream = client.GetStream();
        }


        /// <summary>
        ///   Breaks the connection to the TCA gateway.
        /// </summary>
        public void Disconnect() {
            // Both objects are required here, so calling this before Connect or twice fails with a
            // null reference.
            netStream.Close();
            client.Close();
            client = null;
        }


        /// <summary>
        ///   Ensures that the message buffer has enough space to hold
        ///   at least an extra <code>n</code> bytes.
        /// </summary>
        ///
        /// <param name="n">The extra buffer space for which we need to allow.</param>
        private void Allow( int n ) {
            // This grows by at least 256 bytes, as in TCAConnection.allow. For example, size 4096,
            // used 4096 and n 1 gives 4352.
            int space = size - used;
            if( space >= n ) return;
            int inc = INC_SIZE;
            if( space + inc < n ) inc = n - space;
            size += inc;
            byte[] nb = new byte[size];
            // The whole old array is copied, not only the used part.
            buffer.CopyTo(nb, 0);
            buffer = nb;
        }


        /// <summary>
        ///   Reset read and write markers to the beginning of the
        ///   buffer.
        ///
        ///   Should only be called by this class;
        ///   buffer contents may be modified by other classes.
        /// </summary>
        private void Reset() {
            pos = 0;
            used = 0;
        }


        /// <summary>
        ///   Gets the next zero-terminated string from the message buffer.
        /// </summary>
        ///
        /// <returns>The next string from the current position in the message
        ///   buffer.</returns>
        public String GetString() {
            return TcaApp.StringEncoding.GetString(GetStringBytes());
        }


        /// <summary>
        ///   Gets the next zero-terminated string raw bytes from the message buffer.
        /// </summary>
        ///
        /// <returns>The next string from the current position in the message
        ///   buffer.</returns>
        public byte[] GetStringBytes() {
            int count = 0;
            int start = pos;
            // The zero terminator is consumed but left out of the result. At the end of the data
            // an empty array is returned.
            for( ; pos < used; ) {
                if(buffer[pos++] == 0) break;
                else count++;
            }
            byte[] bytes = new byte[count];
            Array.Copy(buffer, start, bytes, 0, count);
            return bytes;
        }


        /// <summary>
        ///   Reads an integer from the current message buffer.
        /// </summary>
        ///
        /// <returns>An integer from the given position in the current message
        ///   buffer.</returns>
        public int GetInt() {
            return Convert.ToInt32(GetString());
        }


        /// <summary>
        ///   Determines the length of the next record from the message buffer.
        /// </summary>
        ///
        /// <returns>Byte length of the next record or -1 (end of the record set).</returns>
        public int GetRecLen() {
            byte b, b1;
            if( pos < used ) {
                b = buffer[pos++];
            } else return -1;
            if( pos < used ) {
                b1 = buffer[pos++];
            } else return -1;
            int i = b, i1 = b1;
            i &= 0xff;
            i1 &= 0xff;
            // 0xFF 0xFF is the end marker. Otherwise the length is a high byte times 256 plus a
            // low byte, so 0x00 0x10 gives 16.
            if( ( i == 0xff ) && ( i1 == 0xff ) ) {
                return -1;
            }
            return i * INC_SIZE + i1;
        }


        /// <summary>
        ///   Puts a single byte into the current message buffer.
        /// </summary>
        ///
        /// <param name="b">Byte to insert.</param>
        private void PutByte( byte b ) {
            Allow( 1 );
            buffer[used++] = b;
        }


        /// <summary>
        ///   Inserts an array of bytes into the current message buffer.
        /// </summary>
        ///
        /// <param name="b">Byte array to insert.</param>
        private void PutBytes( byte[] b ) {
            int sb = b.Length;
            Allow( sb );
            Array.Copy(b, 0, buffer, used, sb);
            used += sb;
        }


        /// <summary>
        ///   Puts a zero-terminated string of bytes into the message buffer.
        /// </summary>
        ///
        /// <param name="b">Byte string to put in.</param>
        public void PutStringBytes( byte[] b ) {
            PutBytes(b);
            PutByte(0);
        }


        /// <summary>
        ///   Puts a zero-terminated string into the message buffer.
        /// </summary>
        ///
        /// <param name="s">String to put in.</param>
        public void PutString( String s ) {
            byte[] b = TcaApp.StringEncoding.GetBytes(s);
            PutStringBytes(b);
        }


        /// <summary>
        ///   Put an integer into the current message buffer.
        ///   It is stored as a character string representation,
        ///   to keep in line with this system's data exchange
        /// </summary>
        public void PutInt( int n ) {
            PutString( Convert.ToString( n ) );
        }


        /// <summary>
        /// Puts a command into the buffer.
        /// </summary>
        ///
        /// <param name="cmd">Command to put in the buffer.</param>
        public void PutCmd( String cmd ) {
            // Any earlier contents are discarded, so every message begins with its command string.
            Reset();
            PutString(cmd);
        }


        /// <summary>
        /// Exchange data with the TCA gateway, sending the current
        /// contents of the transmit buffer and receiving a fresh
        /// response message in the current message buffer.
        /// </summary>
        ///
        /// <exception cref="TcaException">An exchange problem
        /// or a problem on the far side.</exception>
        public void Exchange() {
            // Send, then clear the positions, then read the reply into the same buffer. This order
            // must be kept.
            Write(0);
            Reset();
            Read();
        }


        /// <summary>
        /// Writes the current contents of the network buffer
        /// to the TCA gateway.
        /// </summary>
        ///
        /// <param name="status">Status for the message.</param>
        private void Write(int status) {
            int len = used;
            int i;
            // For 42 bytes and status 0, the header is "00042" followed by a zero byte.
            int numLenChars = len > 9999 ? 5 : 4;
            byte[] hbuf = new byte[2 + numLenChars];
            hbuf[0] = (byte)(status + '0');
            hbuf[5] = 0;
            for( i = 0; i < numLenChars; i++ ) {
                hbuf[( numLenChars - i )] = ( byte )( ( len % 10 ) + '0' );
                len /= 10;
            }
            SockWrite(hbuf, 6);
            SockWrite(buffer, used);
        }


        /// <summary>
        /// Reads the next message from the TCA gateway into the
        /// message buffer.
        /// </summary>
        ///
        /// <exception cref="TcaException">
        ///    In the event of a read error on the socket, or if the gateway
        ///    sends a failure code back, the corresponding exception is thrown
        ///    in this class.
        /// </exception>
        private void Read() {
            byte[] hbuf = new byte[6];
            int len = 0;

            /* Retrieve the 6-byte header. */
            SockRead(hbuf, hbuf.Length);

            /* The zeroth byte of the header is the status. */
            int status = hbuf[0] - '0';

            /* The next five bytes are a numeric representation of the
               number of characters in the message that will follow. */
            for( int i = 0; i < 5; i++ ) {
                // A zero byte ends the length digits early.
                if( hbuf[1 + i] == 0 ) break;
                len *= 10;
                len += ( hbuf[1 + i] - '0' );
            }

            /* Make sure the message buffer field is long enough to
             * contain the incoming data. */
            Allow( len );
            used = len;
            pos = 0;

            /* Retrieve the message, notionally a succession of
             * zero-terminated strings, but that's for the higher level
             * routines to decode. */
            SockRead( buffer, len );

            /* If failure code, retrieve and throw an error message
             * describing why. */
            if( status != 0 ) {
                // Gateway-side failures surface as TcaServiceException. Transport failures surface
                // as the base TcaException.
                throw new TcaServiceException( GetString() );
            }
        }


        /// <summary>
        /// Sends the supplied byte buffer to the TCA gateway.
        /// </summary>
        ///
        /// <param name="buf">The byte buffer holding data to send.</param>
        /// <param name="len">Number of bytes of the buffer to send.</param>
        private void SockWrite( byte[] buf, int len ) {
            netStream.Write( buf, 0, len );
        }

        /// <summary>
        /// Reads bytes from the TCA gateway.
        /// </summary>
        ///
        /// <param name="buf">Byte buffer which the data are read into.</param>
        /// <param name="len">Number of bytes to read into the buffer.</param>
        private void SockRead( byte[] buf, int len ) {
            int readlen;
            int rpos = 0;
            // Read may return less than asked for, so the loop runs until len bytes have arrived.
            // A return value of 0 means the peer closed the stream.
            while( len > 0 ) {
                readlen = netStream.Read( buf, rpos, len );
                if( readlen == 0 ) {
                    throw new TcaException(
                        "socket closed by client");
                }
                len -= readlen;
                rpos += readlen;
            }
        }


        public bool Empty {
            // True once every byte of the received data has been read.
            get { return pos >=used; }
        }
    }
}
