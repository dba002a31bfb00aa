/*
 * Converts strings read from a service back into typed values. Decimals and doubles are parsed
 * with the invariant culture, so '.' is the decimal point, and a boolean is true only for exactly
 * "1". AsBin undoes the escaping that TCAService.BinToStr applies to byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace com.Evvavio.TCA {

    public class TCAData {

        private static IFormatProvider numFormat = NumberFormatInfo.InvariantInfo;

        public static String AsStr (String s) {
            return s;
        }
        public static String AsUStr (String s) {
            return s;
        }
        public static byte[] AsBin (String s) {
            return StrToBin(s);
        }
        public static int AsInt (String s) {
            return Convert.ToInt32(s);
        }
        public static decimal AsDec (String s) {
            return Convert.ToDecimal(s, numFormat);
        }
        public static double AsDbl (String s) {
            return Convert.ToDouble(s, numFormat);
        }
        public static bool AsBool (String s) {
            if (s == "1") {
                return true;
            }
            return false;
        }
        
        //converting the ansi string to a binary array of bytes
        private static byte[] StrToBin (String s) {
            List<byte> ls = new List<byte>();
            char[] chars = s.ToCharArray();
            for (int i=0; i < chars.Length; i++) 
            {
                // A char of value 1 escapes the next char: another 1 means one byte of 1, any
                // other value n means n - 1 zero bytes; for example {1, 4} gives three zeros.
                if (chars[i] != 1) {
                    ls.Add((byte)chars[i]);
                }
                else {
                    i++;
                    // A lone 1 at the very end adds nothing.
                    if (i < chars.Length) {
                        if (chars[i] == 1) {
                            ls.Add((byte)chars[i]);
                        }
                        else {
                            for (int j = 0; j < chars[i] - 1; j++) {
                                ls.Add(0);
                            }
                        }
                    }
                }
            }
            // Each char stands for one byte value, 0 to 255.
            return ls.ToArray();
        }
    }
}
