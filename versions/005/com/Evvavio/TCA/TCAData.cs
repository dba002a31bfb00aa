using System;
using System.Collections;

namespace com.Evvavio.TCA {

	/// <summary>
	///   A class for representing and converting TCA client-side datatypes.
	/// </summary>
	public class TCAData
	{
		/// <summary>
		///   Obtains an internal representation for a String using the
		///   string literal encode / decode conventions.
		/// </summary>
		///
		/// <returns>An internal string representation for the given
		///   string, using literal encode and decode.</returns>
		public static String AsStr( String s ) {
			// Strings are returned unchanged. No literal decoding is applied to text values.
			return s;
		}

		/// <summary>
		///   Obtains an internal representation for a binary string
		///   using the string literal encode / decode conventions.
		/// </summary>
		///
		/// <returns>An internal binary representation.</returns>
		public static byte[] AsBin( String s ) {
			return StrToBin( s );
		}

		/// <summary>
		///   Obtains an internal representation an int.
		/// </summary>
		///
		/// <returns>An internal int representation.</returns>
		public static int AsInt( String s ) {
			return Convert.ToInt32( s );
		}

		/// <summary>
		///   Obtains an internal representation of a decimal.
		/// </summary>
		///
		/// <returns>An internal decimal representation.</returns>
		public static decimal AsDec( String s ) {
			// Uses the invariant culture, so the decimal point is always '.' whatever the machine
			// locale.
			return Convert.ToDecimal( s, numFormat );
		}

		/// <summary>
		///   Obtains an internal representation of a double.
		/// </summary>
		///
		/// <returns>An internal double representation.</returns>
		public static double AsDbl( String s ) {
			return Convert.ToDouble( s, numFormat );
		}

		/// <summary>
		///   Obtains an internal representation of a Boolean.
		/// </summary>
		///
		/// <returns>An internal Boolean representation.</returns>
		public static bool AsBool( String s ) {
			// Only the exact string "1" counts as true. Every other value, including "true", gives
			// false.
			return ( s == "1" );
		}

		/// <summary>
		///   Performs literal translation on binary string data.
		/// </summary>
		///
		/// <param name="s">String to process.</param>
		///
		/// <returns>Bytes resulting from translation.</returns>
		private static byte[] StrToBin( String s ) {
			ArrayList btl = new ArrayList();
			char[] ca = s.ToCharArray();
			for( int i = 0; i < ca.Length; i++ ) {
				// Character 1 is an escape. The pair 1,1 stands for a literal 1, and the pair 1,k
				// stands for k - 1 zero characters. For example, 1,4 gives three zeros.
				if( ca[i] != 1 ) btl.Add( ca[i] );
				else {
					i++;
					// An escape character at the very end of the string is dropped.
					if( i < ca.Length ) {
						if( ca[i] == 1 ) btl.Add( ca[i] );
						else {
							for( int j = 0; j < ca[i] - 1; j++ ) {
								btl.Add( (char)0 );
							}
						}
					}
				}
			}
			char[] ra = (char[]) btl.ToArray( typeof(char) );
			// ISO-8859-1 turns each character into one byte. Characters above 255 do not survive
			// the conversion.
			return TCAConnection.getEncoding().GetBytes( ra );
		}

		private static System.IFormatProvider numFormat =
			System.Globalization.NumberFormatInfo.InvariantInfo;
	}
}
