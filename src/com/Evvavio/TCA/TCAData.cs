using System;
using System.Collections;
using System.Globalization;

namespace com.Evvavio.TCA
{
	/// <summary>
	/// Deprecated in .NET, do not use
	/// </summary>
	public class TCAData
	{
		/// <summary>
		/// Invariant formatting so "1.5" parses the same under any current culture.
		/// </summary>
		static IFormatProvider numFormat = NumberFormatInfo.InvariantInfo;

		/// <summary>Deprecated in .NET, do not use</summary>
		public static string AsStr(string s)
		{
			return s;
		}

		/// <summary>Deprecated in .NET, do not use</summary>
		public static string AsUStr(string s)
		{
			return s;
		}

		/// <summary>Deprecated in .NET, do not use</summary>
		public static byte[] AsBin(string s)
		{
			return StrToBin(s);
		}

		/// <summary>Deprecated in .NET, do not use</summary>
		public static int AsInt(string s)
		{
			return Convert.ToInt32(s);
		}

		/// <summary>Deprecated in .NET, do not use</summary>
		/// <returns>A decimal</returns>
		public static decimal AsDec(string s)
		{
			return Convert.ToDecimal(s, numFormat);
		}

		/// <summary>Deprecated in .NET, do not use</summary>
		/// <returns>A double</returns>
		public static double AsDbl(string s)
		{
			return Convert.ToDouble(s, numFormat);
		}

		/// <summary>Deprecated in .NET, do not use</summary>
		public static bool AsBool(string s)
		{
			if (s=="1") return true;
			// Only exactly "1" is true; "true", "2" or "" are all false.
			return false; // we take anything that is not "1" to be false
		}

		/// <summary>
		/// Reverses BinToStr: \x01\x01 is a literal 0x01, and \x01 followed by char n is n-1 zero
		/// bytes. Example: "A\x01\x04B" gives A,0,0,0,B.
		/// </summary>
		private static byte[] StrToBin(string s)
		{
			System.Collections.ArrayList lo = new System.Collections.ArrayList ();
			char[] ca = s.ToCharArray();
			for (int i=0; i<ca.Length; i++)
			{
				if ( ca[i] != '\x01' ) lo.Add(ca[i]);
				else
				{	// this is the escape sequence for \x01 (1)
					i++; // now get the next character
					// A trailing lone \x01 is dropped.
					if ( i<ca.Length )
					{
						if ( ca[i] == '\x01' ) // this is the escape seq for \x01
							lo.Add(ca[i]);
						else // nulls are encoded as \x01 followed by the number of nulls after plus 1
							for (int j=0; j< ca[i]-1; j++) lo.Add('\x00');
					}
				}
			}
			
			// now get it out
			char[] newca = new char[lo.Count];
			lo.CopyTo(newca);

			// Chars become bytes through the shared encoding; ISO-8859-1 maps chars 0-255 to the
			// same byte values.
			return TcaProtocol.getEncoding().GetBytes(newca);
		}
	}
}
