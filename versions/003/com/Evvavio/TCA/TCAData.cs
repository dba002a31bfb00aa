using System;
using System.Globalization;
using System.Collections;
using System.Text;

namespace com.Evvavio.TCA
{
	/// <summary>
	/// Conversions of TCA string values to C# types.
	/// </summary>
	public class TCAData
	{
		private static IFormatProvider numFormat = NumberFormatInfo.InvariantInfo;
		public static string AsStr(string s)
		{
			return s;
		}

		public static byte[] AsBin(string s)
		{
			return StrToBin(s);
		}

		public static int AsInt(string s)
		{
			return System.Convert.ToInt32(s);
		}

		public static decimal AsDec(string s)
		{
			return Convert.ToDecimal(s,numFormat);
		}

		public static double AsDbl(string s)
		{
			return Convert.ToDouble(s,numFormat);
		}

		public static bool AsBool(string s)
		{
			// Only "1" counts as true; any other text, including "true", gives false.
			return s=="1";
		}

		/// <summary>
		/// Undoes BinToStr: 0x01 0x01 becomes one 0x01 byte, and 0x01 followed by k becomes k-1
		/// zero bytes. A lone trailing 0x01 is dropped.
		/// </summary>
		private static byte[] StrToBin(string s)
		{
			// Decodes a string as encoded in the TCA protocol and returns an array of bytes.

			ArrayList bl = new ArrayList();

			char[] ca = s.ToCharArray();
			for(int i=0;i < ca.Length ;i++) {
				if (ca[i] != '\x01') {
					bl.Add(ca[i]);
				} else {
					i++;
					if (i<ca.Length) {
						if (ca[i] == '\x01') {
							bl.Add(ca[i]); //a binary '1'

						} else {
						    for (int j=0;j < ca[i]-1;j++) {
								//decode nulls
								bl.Add('\0');
							}
						}
					}
				}
			}
			return TCAConnection.getEncoding().GetBytes((char[])bl.ToArray(typeof(char)));
		}
	}
}
