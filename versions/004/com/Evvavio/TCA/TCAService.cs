/*
TCAService.cs
------------
Encapsulates the core funtional component of TCA. Contains the actual Prepare, Execute and Done cycle.
*/

using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace com.Evvavio.TCA {
    /// <summary>
    /// encapsulates a TCA service - handles Prepare, Execute and Done, plus all setters and getters associated with this cycle
    /// </summary>
    public abstract class TCAService  {

        private TCAConnection con;
        private String name;
        private int handle;
        /// <summary>
        /// en-US format so decimals and doubles are always sent with '.' as the decimal point.
        /// </summary>
        private static NumberFormatInfo numEnc = new CultureInfo("en-US").NumberFormat;
        private static Encoding strEnc = TCAConnection.defaultEncoding;
        private String[] inParamNames;
        private String[] outParamNames;
        private String[] resultNames;
        private byte[][] inputs;
        private byte[][] outputs;

        protected TCAService () {
        }

        public abstract void DeclareParamNo (ParamUsage usage, int no);
        public abstract void DeclareParam(String name, int id, ParamUsage usage);
        /// <summary>
        /// Destroy service at client end
        /// </summary>
        public abstract void drop ();

        /// <summary>
        /// Synchronous form; ExecuteAsync passes true to the same abstract Execute.
        /// </summary>
        public void Execute () {
            Execute(false);
        }

        public void ExecuteAsync () {
            Execute(true);
        }
        /// <summary>
        /// internal
        /// </summary>
        /// <param name="async">true if executed asynchronously</param>
        public abstract void Execute (bool async);

        public abstract void BeginExecute (System.AsyncCallback callback, Object svc);

        // Get list of input params
        // No information on types of params returned - leaving this open for now.

        public String[] getInputParams() {
            return inParamNames;
        }

        // Number of input params
        public int numInputParams() {
            // Undeclared names count as zero parameters rather than throwing.
            if (inParamNames != null) {
                return inParamNames.Length;
            }
            else {
                return 0;
            }
        }

        // Get list of output params
        public String[] getOutputParams() {
            return outParamNames;
        }

        // number of output params
        public int numOutputParams() {
            if (outParamNames != null) {
                return outParamNames.Length;
            }
            else {
                return 0;
            }
        }

        // no of returned params
        public String[] getResultParams() {
            return resultNames;
        }

        public int numResultParams() {
            if (resultNames != null) {
                return resultNames.Length;
            }
            else {
                return 0;
            }
        }

        // Param Number is the client ordered no (as allocated with declareInParam etc..)
        private String getParamName (String[] pnames, int pno) {
            int size = pnames == null ? 0 : pnames.Length;
            if (pno < 0 || pno >= size) {
                throw (new TCAException("invalid parameter number"));
            }
            return pnames[pno];
        }

        public String InParamName (int pno) {
            return getParamName(inParamNames, pno);
        }

        public String OutParamName (int pno) {
            return getParamName(outParamNames, pno);
        }

        public String ResultParamName (int pno) {
            return getParamName(resultNames, pno);
        }

        public abstract bool Poll();

        //Input setters
        protected abstract void setInputStr(int clientPos, String value, Encoding encoding);
        public void setInputStr (int clientPos, String value) {
            // Default encoding here, UTF-8 forced in setInputUStr; with defaultEncoding as
            // declared both are UTF-8.
            setInputStr(clientPos, value, strEnc);
        }
        public void setInputUStr (int clientPos, String value) {
            setInputStr(clientPos, value, Encoding.UTF8);
        }
        public void setInputBin (int pno, byte[] value) {
            // Binary goes through BinToStr so zero and one bytes survive as text.
            setInputStr(pno, BinToStr(value));
        }
        public void setInputInt (int pno, int value) {
            setInputStr(pno, Convert.ToString(value));
        }
        public void setInputDec (int pno, decimal value) {
            // Formatted with '.' as the decimal point, as doubles are.
            setInputStr(pno, Convert.ToString(value, numEnc));
        }
        public void setInputDbl (int pno, double value) {
            // Fixed nine decimals, e.g. 2.5 is sent as "2.500000000"; digits past the ninth are
            // rounded away.
            setInputStr(pno, String.Format(numEnc, "{0:f9}", value));
        }
        public void setInputBool (int pno, bool value) {
            // Flags go as "1" or "0", matching what TCAData.AsBool reads back.
            if (value) {
                setInputStr(pno, "1");
            }
            else {
                setInputStr(pno, "0");
            }
        }
    
        /***********************
        * getters 
        ***********************/

        //single output getters

        /// <summary>
        /// This forms a Conversation with the Service element at the server to retrieve output parameters of the service.
        /// </summary>
        /// <param name="clientpos">Position no of the parameter (for color purposes only. Default positions are 0,1,2....)</param>
        /// <returns>output as a string</returns>
        public abstract String getOutputStr(int clientpos);
        public byte[] getOutputBin (int pno) {
            // Each output getter reads the text form first and converts it via TCAData, so a
            // failed parse throws from there.
            return TCAData.AsBin(getOutputStr(pno));
        }
        public int getOutputInt (int pno) {
            return TCAData.AsInt(getOutputStr(pno));
        }
        public decimal getOutputDec (int pno) {
            return TCAData.AsDec(getOutputStr(pno));
        }
        public double getOutputDbl (int pno) {
            return TCAData.AsDbl(getOutputStr(pno));
        }
        public bool getOutputBool (int pno) {
            return TCAData.AsBool(getOutputStr(pno));
        }

        /// <summary>
        /// Calls getResults()/retrieves the next available rowset from the server, for which outputs are requested.
        /// Returns true if returned non-empty rowset.
        /// </summary>
        /// <returns>true if a non-empty rowset has been returned, else false</returns>
        public abstract bool More();

        // results tabular set access methods
        public abstract String getResultStr (int clientPos);

        public byte[] getResultBin (int pno) {
            // Result getters read the current row, so More() must have returned true first.
            return TCAData.AsBin(getResultStr(pno));
        }
        public int getResultInt (int pno) {
            return TCAData.AsInt(getResultStr(pno));
        }
        public decimal getResultDec (int pno) {
            return TCAData.AsDec(getResultStr(pno));
        }
        public double getResultDbl (int pno) {
            return TCAData.AsDbl(getResultStr(pno));
        }
        public bool getResultBool (int pno) {
            return TCAData.AsBool(getResultStr(pno));
        }


        private void mylog (String s) {
        }


        /// <summary>
        /// converts the binary array of bytes into an ansi string
        /// </summary>
        /// <param name="b">a byte array representing value.
        /// This could be characters, integers or floats. Do not pss in null terminated strings - use SetInputStr for that
        /// For special values that would translate to an ansi 0 or 1 char, send in actual 0 as {1 0} and 1 as {1 1}.
        /// </param> 
        /// <returns>the ansi converted translation of this array</returns>
        private static String BinToStr (byte[] b) {
            List<char> ls = new List<char>();
            Int32 nullcount = 0;
            for (Int32 i=0; i < b.Length; i++) {
                byte x = b[i];

                // A run is capped at 254 so its marker char never exceeds 255.
                if (x == 0 && nullcount < 254) {
                    nullcount++;
                }
                else {
                    // Any pending run of zeros is written before the current byte, keeping byte
                    // order.
                    if (nullcount != 0) {
                        ls.Add(Convert.ToChar(1));
                        ls.Add(Convert.ToChar(1 + nullcount));
                        nullcount = 0;
                    }

                    // A zero past the cap starts the next run.
                    if (x == 0) {
                        nullcount = 1;
                    }
                    // A byte of value 1 is escaped as {1 1}
                    else if (x == 1) {
                        ls.Add(Convert.ToChar(1));
                        ls.Add(Convert.ToChar(1));
                    }
                    else {
                        ls.Add(Convert.ToChar(x));
                    }
                }
            }
            // Flush a run of zeros that ends the array.
            if (nullcount != 0) {
                ls.Add(Convert.ToChar(1));
                ls.Add(Convert.ToChar(1 + nullcount));
            }
            Char[] chars = ls.ToArray();
            return new String(chars, 0, chars.Length);
        }
    }
}
