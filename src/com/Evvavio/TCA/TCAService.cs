using System;
using System.Globalization;

namespace com.Evvavio.TCA
{
	/// <summary>
	/// An object that communicates with a single instance of a single service
	/// <br/>Can be instantiated by calling the TCAConnection Service method or the OpenService method
	/// </summary>
	public class TCAService
	{
		private TCAConnection con;
		private string name;
		private int handle;

		private string[] inParamNames;
		private string[] outParamNames;
		private string[] resultNames;

		private byte[][] inputs;
		private byte[][] outputs; 
		private TCAResults results;
		
		private ParamMap inputMap;
		private ParamMap outputMap;
		private ParamMap resultMap;

		/// <summary>
		/// en-US formatting keeps '.' as the decimal separator of decimals and doubles sent to the
		/// server whatever the local culture is.
		/// </summary>
		private static NumberFormatInfo numEnc = new CultureInfo("en-US",false).NumberFormat;

		internal TCAService()
		{
		}

		/// <summary>
		/// Create a service that has a unique connection to the Accelerator and a particular instance of a service.
		/// </summary>
		public TCAService(TCAConnection con, string svcname)
		{
			this.con = con;
			name = svcname;

			// Get service info
			lock(con.protocol.BufferSem)
			{
				con.protocol.putCmd("service");
				con.protocol.putInt(con.handle());
				con.protocol.putString(svcname);
				con.protocol.exchange();
				handle  = con.protocol.getInt();
				// Inputs and outputs come from the same parameter list, split by a usage flag;
				// each call rescans from the same cursor.
				inParamNames  = con.protocol.extract_params(false);
				outParamNames = con.protocol.extract_params(true);
				resultNames = con.protocol.extract_results();

				// Create Input and Output arrays to store the transaction data
				// Set them to null otherwise
				int numin = (inParamNames == null) ? 0 : inParamNames.Length;
				// inputs and outputs stay null when there are none; loops below use the name
				// counts so they never touch them.
				if (numin>0) inputs = new byte[numin][];
				int numout = (outParamNames == null) ? 0 : outParamNames.Length;
				if (numout>0) outputs = new byte[numout][];
				int numres = (resultNames == null) ? 0 : resultNames.Length;

				// Maps start as identity (client position n means server position n).
				inputMap = new ParamMap(numin);
				outputMap = new ParamMap(numout);
				resultMap = new ParamMap(numres);
				}
		}

		/// <summary>
		/// Used by TCAConnection.Service()
		/// </summary>
		internal TCAConnection Connection
		{
			get { return con; }
		}

		/// <summary>
		/// Used by TCAConection.Service()
		/// </summary>
		internal string Name
		{
			get { return name; }
		}

		/// <summary>
		/// DeclareParamNo(usage, no) Can be used to set up the input data matrices.
		/// </summary>
		/// <param name="usage">The ParamUsage enum</param>
		/// <param name="no">The number of parameters to expect for that type.</param>
		public virtual void DeclareParamNo(ParamUsage usage, int no)
		{
			// Clears the map entirely, so after this only positions declared with DeclareParam are
			// accepted; no is not used.
			if (usage==ParamUsage.IN)
				inputMap = new ParamMap(0);
			else if (usage==ParamUsage.OUT)
				outputMap = new ParamMap(0);
			else
				resultMap = new ParamMap(0);
		}

		/////////////////////////////////////////////
		// this method allows a client to be decoupled
		// from the actual parameter order of a service

		/// <summary>
		/// Declare a parameter number based on the parameter name, a lookup is made to determine what order the parameters come in.
		/// </summary>
		/// <param name="name">The name of the input or output parameter</param>
		/// <param name="id">The system (not client) id of the parameter</param>
		/// <param name="usage">Whether it is an input paraameter, output parameter, or result column</param>
		public virtual void DeclareParam(string name, int id, ParamUsage usage)
		{
			string[] names;
			ParamMap map;
			if (usage==ParamUsage.IN)
			{
				names = inParamNames;
				map = inputMap;
			}
			else if (usage==ParamUsage.OUT)
			{
				names = outParamNames;
				map = outputMap;
			}
			else
			{
				names = resultNames;
				map = resultMap;
			}
			// An unknown name maps its client id to -1, which later makes the value ignored on
			// input or rejected on output.
			int serverid = findNameNum(names, name);
			// Declaring the same client id twice throws, since the map refuses duplicate keys.
			map.AddMapping(serverid, id);
		}
			
		private int findNameNum(string[] names, string name)
		{
			if (names == null)
				return -1;
			for (int i=0; i<names.Length; i++)
			{
				// Name matching ignores case.
				if (String.Compare(name, names[i], true)==0)
					return i;
			}
			return -1;
		}


		private int findName(string[] names, string name)
		{
			int id = findNameNum(names, name);
			if (id<0) 
				throw new TCAException("parameter '"+name+"' is not valid");
			return id;
		}
		
		/// <summary>
		/// This call will drop an instance of a service, creating another instance of the service the next time setInput, execute, getOutput, and getResult calls are made
		/// </summary>
		public virtual void drop()
		{
			lock (con.protocol.BufferSem)
			{
				con.protocol.putCmd("drop");
				con.protocol.putInt(handle);
				con.protocol.exchange();
			}
		}

		/// <summary>
		/// The non-parameter specific way to use service inputs.
		/// <br/>Executes a service, called after setting the input values
		/// </summary>
		public void Execute()
		{
			Execute(false);
		}

		/// <summary>
		/// Same as Execute, but does not expect a return from the service.
		/// </summary>
		public void ExecuteAsync()
		{
			Execute(true);
		}

		/// <summary>
		/// Synchronous calls to the Transact call in the relevant service.
		/// </summary>
		public virtual void Execute(bool async)
		{
			lock(con.protocol.BufferSem)
			{

				if (async) con.protocol.putCmd("execasync");
				else con.protocol.putCmd("execute");
				con.protocol.putInt(handle);

				int numin  = (inParamNames == null) ? 0 : inParamNames.Length;
				for (int i=0; i<numin; i++)
				{
					// Inputs never set are sent as empty strings; the server expects exactly one
					// string per input in declared order.
					if (inputs[i]!=null)
						con.protocol.putString(inputs[i]);
					else
						con.protocol.putString("");
				}
				con.protocol.exchange();
				// Async execution leaves outputs and results unread until Poll.
				if (!async)
					GetOutputsAndResults();
			}
		}


		/// <summary>
		/// Executes the service, then calls back with the state object; over TCP the call completes before it returns.
		/// </summary>
		public virtual void BeginExecute(AsyncCallback callback, Object svc)
		{
			Execute();
			callback(new TcaServiceResult(svc));
		}

		/// <summary>
		/// Poll to see if an asynchronous exec has finished
		/// <br/>This provides a faculty to poll if a callback is not possible - true while the service is still running, false once it is done and its outputs and results are read
		/// </summary>
		public virtual bool Poll()
		{
			int st;
			lock(con.protocol.BufferSem)
			{
				con.protocol.putCmd("poll");
				con.protocol.putInt(handle);
				con.protocol.exchange();
				st = con.protocol.getInt();
				// A non-zero status returns right away; a zero status goes on to read outputs and
				// results from the reply.
				if (st != 0)
					return true;   // exchange is done
				GetOutputsAndResults();
			}
			return false;
		}
		
		/// <summary>deprecated in .NET, do not use</summary>
		public void GetOutputsAndResults()
		{
			int numout = (outParamNames == null) ? 0 : outParamNames.Length;
			for (int i=0; i<numout; i++)
			{
				// Outputs arrive in server order, one NUL-terminated string each, ahead of any
				// result data.
				outputs[i] = con.protocol.getStringBytes();
			}
			int numres = (resultNames == null) ? 0 : resultNames.Length;
			results = getResults(numres);
		}
			
		internal TCAResults getResults(int nr)
		{
			// Services with no result columns keep results null, so More and the current-row
			// getters need a service that has result columns.
			if (nr==0) return null;

			TCAResults res = new TCAResults(this, handle, nr);
 			lock (con.protocol.BufferSem)
			{
				// The lock is reentrant, so FetchResults taking the same lock again is allowed.
				con.protocol.FetchResults(handle, nr, res);
			}

			return res;
		}

		/// <summary>Deprecated in .NET, do not use</summary>
		public string[] getInputParams()
		{
			return inParamNames;
		}

		/// <summary>
		/// Returns the number of input paramaters
		/// </summary>
		public int numInputParams()
		{
			if (inParamNames!=null)
				return inParamNames.Length;
			return 0;
		}

		/// <summary>Deprecated in .NET, do not use</summary>
		public string[] getOutputParams()
		{
			return outParamNames;
		}
		
		/// <summary>
		/// Returns the number of output paramaters
		/// </summary>
		public int numOutputParams()
		{
			if (outParamNames!=null)
				return outParamNames.Length;
			return 0;
		}

		/// <summary>Deprecated in .NET, do not use</summary>
		public string[] getResultParams()
		{
			return resultNames;
		}

		/// <summary>
		/// Returns the number of result columns
		/// </summary>
		public int numResultParams()
		{
			if (resultNames!=null)
				return resultNames.Length;
			return 0;
		}

		private string getParamName(string[] pnames, int pno)
		{
			int numpn = (pnames == null) ? 0 : pnames.Length;
			if (pno<0 || pno>=numpn) throw new TCAException("invalid parameter number");

			return pnames[pno];
		}
		
		/// <summary>
		/// Returns the name of an input parameter, given its position in the list of input parameters returned by the service
		/// </summary>
		public string InParamName(int pno)
		{
			return getParamName(inParamNames, pno);
		}
		
		/// <summary>
		/// Returns the name of an output parameter, given its position in the list of output parameters returned by the service
		/// </summary>
		public string OutParamName(int pno)
		{
			return getParamName(outParamNames, pno);
		}

		/// <summary>
		/// Returns the name of a result column, given its position in the list of result columns returned by the service
		/// </summary>
		public string ResultParamName(int pno)
		{
			return getParamName(resultNames, pno);
		}

		/// <summary>
		/// Deprecated in .NET, do not use. 
		/// </summary>
		public void setInputValues(string[] pnames, string[] values)
		{
			for(int i=0; i<pnames.Length; i++)
				setInputValue(pnames[i], values[i]);
		}

		/// <summary>
		/// An alternative to the setInput<type>(pno) versions of the setInput function.  To set an input parameter by its name
		/// </summary>
		public void setInputValue(string pname, string value)
		{
			inputs[findName(inParamNames,pname)] = TcaProtocol.StringEncoding.GetBytes(value);
		}

		/// <summary>
		/// The non-parameter specific version of setting a string input parameter
		/// </summary>
		protected virtual void setInputStr(int clientPos, string value, System.Text.Encoding encoding)
		{
			int serverPos = inputMap.Map(clientPos);
			// Client positions with no mapping are ignored without error.
			if (serverPos < 0)
				return;

			int numin = (inParamNames == null) ? 0 : inParamNames.Length;
			mylog("Setting string "+value);
			if (serverPos<0 || serverPos>=numin) throw new TCAException("invalid parameter number");
			inputs[serverPos] = encoding.GetBytes(value);
		}

		/// <summary>
		/// Another non-parameter specific version of setting a String input.
		/// </summary>
		public void setInputStr(int clientPos, string value)
		{
			setInputStr(clientPos, value, TcaProtocol.StringEncoding);
		}

		/// <summary>
		/// Version of setInputStr that assumes the string is in UTF8 format
		/// </summary>
		public void setInputUStr(int clientPos, string value)
		{
			setInputStr(clientPos, value, System.Text.Encoding.UTF8);
		}

		/// <summary>
		/// Non-Parameter specific method of mapping Binary data on input. 
		/// <br/>Note: <b>Consider using TCAConnection.StringEncoding = ISO-8859-1 instead of using setInputBin/getOutputBin the setInput/getOutput string availible to you</b>
		/// </summary>
		public void setInputBin(int pno, byte[] value)
		{
			setInputStr(pno, BinToStr(value));
		}

		/// <summary>
		/// Non-parameter specific method of setting an int. 
		/// </summary>
		public void setInputInt(int pno, int value)
		{
			setInputStr(pno, Convert.ToString(value));
		}

		/// <summary>
		/// Non-parameter specific method of setting a decimal.
		/// </summary>
		public void setInputDec(int pno, decimal value)
		{
			setInputStr(pno, Convert.ToString(value, numEnc));
		}

		/// <summary>
		/// Non-parameter specific method of setting a double.
		/// </summary>
		public void setInputDbl(int pno, double value)
		{
			// Nine fixed decimals so a double always carries a fraction, e.g. 2.0 is sent as
			// "2.000000000".
			setInputStr(pno, String.Format(numEnc, "{0:f9}", value)); // force enough decimals so a double is not a decimal
		}

		/// <summary>
		/// Non-parameter specific method of setting a bool. 
		/// <br/>False is equal to "0", "". True is taken to be anything but false.
		/// </summary>
		public void setInputBool(int pno, bool value)
		{
			if (value)
				setInputStr(pno, "1");
			else
				setInputStr(pno, "0");
		}

		/// <summary>
		/// Deprecated in .NET, do not use.
		/// </summary>
		public string[] getOutputValues()
		{
			// leave it just as a string array, allow user to cache the results
			string[] outvalues = new string[outputs.Length];
			for (int i=0; i<outvalues.Length; i++)
			{
				outvalues[i] = getOutputStr(i);
			}
			return outvalues;
		}

		/// <summary>
		/// Get the value of a named parameter on output.
		/// </summary>
		public string getOutputValue(string pname)
		{
			int pno = findName(outParamNames, pname);
			return TcaProtocol.StringEncoding.GetString(outputs[pno]);
		}

		private byte[] getOutputStrBytes(int clientpos)
		{
			int serverpos = outputMap.Map(clientpos);
			int numout = (outParamNames==null) ? 0 : outParamNames.Length;
			// Unlike input, an unmapped output position throws.
			if (serverpos<0 || serverpos>=numout) throw new TCAException("invalid parameter number");
			mylog("Getting string " + outputs[serverpos]);
			return outputs[serverpos];
		}

		/// <summary>
		/// A non-parameter specific version of getting an output string
		/// </summary>
		public virtual string getOutputStr(int clientpos)
		{
			return TcaProtocol.StringEncoding.GetString(getOutputStrBytes(clientpos));
		}

		/// <summary>
		/// A non-parameter specific version of getting an output string that is in UTF8 format
		/// </summary>
		public string getOutputUStr(int clientpos)
		{
			return System.Text.Encoding.UTF8.GetString(getOutputStrBytes(clientpos));
		}

		/// <summary>Non-parameter specific version of getting an output binary, <b>do not use, look at TCAConnection.StringEncoding</b></summary>
		public byte[] getOutputBin(int pno)
		{
			return TCAData.AsBin(getOutputStr(pno));
		}

		/// <summary>A non-parameter specific version of getting an output int</summary>
		public int getOutputInt(int pno)
		{
			return TCAData.AsInt(getOutputStr(pno));
		}

		/// <summary>A non-parameter specific version of getting an output decimal</summary>
		public decimal getOutputDec(int pno)
		{
			return TCAData.AsDec(getOutputStr(pno));
		}

		/// <summary>A non-parameter specific version of getting an output double</summary>
		public double getOutputDbl(int pno)
		{
			return TCAData.AsDbl(getOutputStr(pno));
		}

		/// <summary>A non-parameter specific version of getting an output bool</summary>
		public bool getOutputBool(int pno)
		{
			return TCAData.AsBool(getOutputStr(pno));
		}

		/// <summary>
		/// Return the number of result rows in the loaded result set
		/// </summary>
		public int NumResultRows()
		{
			if (results!=null) return results.Length;
			return 0;
		}

		// Yet another way of implementing the loop to iterate through query rows
		/// <summary>
		/// Implements the looping used to move through result sets one row at a time.
		/// </summary>
		public virtual bool More()
		{
			return results.NextRow();
		}

		/// <summary>
		/// Deprecated in .NET, do not use.
		/// </summary>
		public string[][] getResultValues()
		{
			byte[][][] result = results.ToArray();
			string[][] cs = new string[result.Length][];
			for (int i=0; i<result.Length; i++)
			{
				cs[i] = new string[result[i].Length];
				for (int j=0; j<result[i].Length; j++)
				{
					cs[i][j] = TcaProtocol.StringEncoding.GetString(result[i][j]);
				}
			}
			return cs;
		}


		/// <summary>
		/// Looks at a specific previously retrieved row by name of the result column
		/// </summary>
		public string getResultValue(int rno, string pname)
		{
			int numrows = (results == null || results.Length==0) ? 0 : results.Length;	
			if (rno<0 || rno>=numrows) throw new TCAException("invalid row number");
			
			return getResultValue(rno, findName(resultNames, pname));
		}
	
	
		/// <summary>
		/// Looks at the current row's values
		/// </summary>
		public string getResultValue(string pname)
		{
			// ThisRow is 1-based after More(), so the current row is ThisRow-1.
			return getResultValue(results.ThisRow-1, pname);
		}


		/// <summary>
		/// Looks at a specific previously retrieved row by its number
		/// </summary>
		public string getResultValue(int rno, int pno)
		{
			
			return TcaProtocol.StringEncoding.GetString(getResultValueBytes(rno, pno));
		}

		private byte[] getResultValueBytes(int rno, int pno)
		{
			int numcol = (resultNames == null) ? 0 : resultNames.Length;
			int numrows = (results == null) ? 0 : results.Length;
			if (pno<0 || pno>=numcol) throw new TCAException("invalid parameter number");
			if (rno<0 || rno>=numrows) throw new TCAException("invalid row number");
			
			mylog("Getting result string " + results[rno][pno]);
			return results[rno][pno];

		}

		/// <summary>
		/// A non-parameter specific call for looking at result column strings
		/// </summary>
		public virtual string getResultStr(int clientPos)
		{
			int serverPos = resultMap.Map(clientPos);
			return getResultValue(results.ThisRow-1, serverPos);
		}

		/// <summary>
		/// A non-parameter specific call for looking at result column strings
		/// </summary>
		public string getResultUStr(int clientPos)
		{
			int serverPos = resultMap.Map(clientPos);
			return System.Text.Encoding.UTF8.GetString(getResultValueBytes(results.ThisRow-1, serverPos));
		}

		/// <summary>Non-parameter specific call for getting a result binary, <b>Consider using TCAConnection.StringEncoding</b></summary>
		public byte[] getResultBin(int pno)
		{
			return TCAData.AsBin(getResultStr(pno));
		}

		/// <summary>A non-parameter specific call for getting a result int</summary>
		public int getResultInt(int pno)
		{
			return TCAData.AsInt(getResultStr(pno));
		}

		/// <summary>A non-parameter specific call for getting a result decimal</summary>
		public decimal getResultDec(int pno)
		{
			return TCAData.AsDec(getResultStr(pno));
		}

		/// <summary>A non-parameter specific call for getting a result double</summary>
		public double getResultDbl(int pno)
		{
			return TCAData.AsDbl(getResultStr(pno));
		}

		/// <summary>A non-parameter specific call for getting a result bool</summary>
		public bool getResultBool(int pno)
		{
			return TCAData.AsBool(getResultStr(pno));
		}

		private void mylog(string s)
		{
		}
		
		/// <summary>
		/// Encodes bytes as chars: each run of zero bytes becomes \x01 plus (run length + 1), and a
		/// 0x01 byte becomes \x01\x01. Example: {0,0,0,'A'} gives "\x01\x04A".
		/// </summary>
		private static string BinToStr(byte[] b)
		{
			System.Collections.ArrayList lo = new System.Collections.ArrayList ();
			int nnulls = 0;
			for ( int i=0; i<b.Length; i++ )
			{
				byte c = b[i];
				// Runs are capped at 254 so the count char (254+1) stays below 256; a 255th zero
				// ends the run and starts a new one.
				if ( c == 0 && nnulls < 254 ) // allow a max buffer of 254 + 1 for zero count
				{ 
					nnulls++;
					continue;
				} 
				// Process non-null characters
				if (nnulls > 0) // Encode preceding nulls
				{
					lo.Add(Convert.ToChar(1));
					lo.Add(Convert.ToChar(1 + nnulls));
					nnulls = 0;
				}
				// When the cap is hit, the current zero byte starts the next run.
				if (c == 0) nnulls = 1;
				else if (c == 1) // escape the special null character
				{
					lo.Add(Convert.ToChar(1));
					lo.Add(Convert.ToChar(1));
				} 
				else 
				{
					lo.Add(Convert.ToChar(c));
				}
			}
			// Zero bytes at the end of the input would otherwise be lost.
			if (nnulls > 0) // Encode remaining (if last chars are null)
			{
				lo.Add(Convert.ToChar(1));
				lo.Add(Convert.ToChar(1 + nnulls));      
			}

			char[] newca = (char[])lo.ToArray(typeof(char));
			return new string(newca, 0, newca.Length);
		}

		/// <summary>
		/// Maps client parameter positions to server positions; an absent key means unmapped and
		/// yields -1.
		/// </summary>
		private class ParamMap
		{
			private System.Collections.Hashtable clientParams;

			public ParamMap(int size)
			{
				clientParams = new System.Collections.Hashtable();
				for (int i=0; i<size; i++)
				{
					clientParams.Add(i, i);
				}
			}

			public void AddMapping(int serverPos, int clientPos)
			{
				// Hashtable.Add throws on a duplicate client position.
				clientParams.Add(clientPos, serverPos);
			}

			public int Map(int clientPos)
			{
				object serverPos = clientParams[clientPos];
				if (serverPos == null)
					return -1;
				return (int)serverPos;
			}

			public int Count
			{
				get { return clientParams.Count; }
			}
		}
	}
}
