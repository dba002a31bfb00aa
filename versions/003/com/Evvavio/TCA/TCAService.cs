using System;
using System.Globalization;
using System.Collections;

namespace com.Evvavio.TCA
{
	/// <summary>
	/// TCA service object. Used to run services held in TCA servers.
	/// </summary>
	public class TCAService
	{
		private static NumberFormatInfo numEnc = (new CultureInfo("en-US",false)).NumberFormat;

		private TCAConnection con;
		private string name;
		private int handle=0;
		private string[] inParamNames=null;
		private string[] outParamNames=null;
		private string[] resultNames=null;
		private string[] inputs=null;
		private string[] outputs=null;
		private string[][] results=null;
		private int numrows=0;
		private int thisrow=0;
		private ParamMap inputMap;
		private ParamMap outputMap;
		private ParamMap resultMap;
		private LogObj l= LogObj.getReference();

		public TCAService(TCAConnection con, string svcname)
		{
			this.con=con;
			this.name=svcname;
			// Locks the connection's current buffer array. If the buffer is null (before any
			// connect) lock throws, and a buffer replaced by allow() is a different lock object.
			// Connection methods lock bufferSem, which is not this object.
			lock(con.Buffer) {
				this.con.putCmd("service");
				this.con.putInt(this.con.handle());
				this.con.putString(svcname);
				this.con.exchange();
				// Reply order: service handle, then the service description. Inputs, outputs and
				// results are each parsed from the same start position.
				this.handle=this.con.getInt();
				this.inParamNames=this.con.extract_params(false);
				this.outParamNames=this.con.extract_params(true);
				this.resultNames=this.con.extract_results();
				int inputNum=this.inParamNames == null ? 0 : this.inParamNames.Length;
				if(inputNum > 0) {
					this.inputs = new string[inputNum];
				}
				int outputNum=this.outParamNames == null ? 0 : this.outParamNames.Length;
				if(outputNum > 0) {
					this.outputs = new string[outputNum];
				}
				// By default client number i maps to server position i for each usage.
				inputMap= new ParamMap(inputNum);
				outputMap=new ParamMap(outputNum);
				resultMap=new ParamMap(this.resultNames == null ? 0 : this.resultNames.Length);

			}
		}

		/// <summary>
		/// Clears the client to server parameter number mapping for the given usage.
		/// </summary>
		/// <param name="usage">specifies whether this parameter is used for input, output or results</param>
		/// <param name="no">the client parameter number to be used for subsequent get/put methods</param>
		public void DeclareParamNo(ParamUsage usage, int no) {
			// Clears all existing mappings for the usage, so that DeclareParam calls can rebuild
			// them; no is not used.
			if(usage==ParamUsage.IN) {
				inputMap= new ParamMap(0);
			} else if (usage==ParamUsage.OUT) {
				outputMap=new ParamMap(0);
			} else {
				resultMap=new ParamMap(0);
			}
		}

		/// <summary>
		/// Maps a client parameter number to a server parameter found by name.
		/// </summary>
		///  <param name="name">name of parameter</param>
		///  <param name="id">id map param to by name.</param>
		///  <param name="usage">specifies whether this parameter is used for input, output or results</param>
		public void DeclareParam(string name, int id, ParamUsage usage) {
			string[] plist;
			ParamMap pmap;
			if(usage==ParamUsage.IN) {
				plist=inParamNames;
				pmap=inputMap;
			} else if (usage==ParamUsage.OUT) {
				plist=outParamNames;
				pmap=outputMap;
			} else {
				plist=resultNames;
				pmap=resultMap;
			}
			// An unknown name maps to -1. Setters then ignore that number, while getters throw.
			// Hashtable.Add throws if id is already mapped.
			int serverpos=findNameNum(plist,name);
			pmap.AddMapping(serverpos,id);
		}

		private int findNameNum(string[] names, string name) {
			if(names==null) return -1;
			for(int i=0;i < names.Length;i++) {
				// Names are compared case-insensitively.
				if(String.Compare(name,names[i],true)==0) {
					return i;
				}
			}
			return -1;
		}

		private  int findName(string[] names, string name) {
			int pno=findNameNum(names,name);
			if (pno < 0) {
				throw new TCAException("parameter '" + name + "' is not valid");
			}
			return pno;
		}
	
		/// <summary>
		/// Delete the service that has been created.
		/// </summary>
		public void drop()
		{
			lock(con.Buffer) {
				this.con.putCmd("drop");
				this.con.putInt(this.handle);
				this.con.exchange();
			}
		}

		/// <summary>
		/// Synchroniously execute a service that has been created through calling putXXX for all inputs.
		/// </summary>
		public void Execute()
		{
			this.Execute(false);
		}

		/// <summary>
		/// Asynchroniously execute a service that has been created through calling putXXX for all inputs.
		/// </summary>
		public void ExecuteAsync()
		{
			this.Execute(true);
		}

		/// <summary>
		/// Execute a service synchroniously or asynchroniously.
		/// </summary>
		public void Execute(bool async)
		{
			lock(con.Buffer) {
				if(async) { 
					this.con.putCmd("execasync");
				} else {
					this.con.putCmd("execute");
				}
				this.con.putInt(this.handle);
				int inNum=this.inParamNames == null ? 0 : this.inParamNames.Length;
				for(int i=0;i<inNum;i++) {
					// Every input slot is sent in server order, and unset inputs go as empty
					// strings.
					if (this.inputs[i] == null) {
						this.con.putString("");
					} else {
						this.con.putString(this.inputs[i]);
					}
				}
				this.con.exchange();
				if(async)
					return;
				int outNum=this.outParamNames == null ? 0 : this.outParamNames.Length;
				for(int i=0;i < outNum;i++) {
					// Output values come straight after the execute reply header, in server
					// parameter order, before the rows are fetched.
					this.outputs[i]=this.con.getString();
				}
				int resNum=this.resultNames == null ? 0 : this.resultNames.Length;
				this.results=this.con.getResults(this.handle,resNum);
				this.numrows=this.results==null?0:this.results.Length;
				this.thisrow=0;
			}
		}

		/// <summary>
		/// Get results from a service executed by ExecuteAsync(). Returns true while results are not ready yet.
		/// </summary>
		public bool Poll()
		{
			lock(con.Buffer) {
				this.con.putCmd("poll");
				this.con.putInt(this.handle);
				this.con.exchange();
				// A nonzero value means the async call is still running and the reply holds
				// nothing more.
				int len=this.con.getInt();
				if(len!=0) {
					// not ready yet
					return true;
				}
				int outNum=this.outParamNames == null ? 0 : this.outParamNames.Length;
				for(int i=0;i < outNum;i++) {
					this.outputs[i]=this.con.getString();
				}
				int resNum=this.resultNames == null ? 0 : this.resultNames.Length;
				this.results=this.con.getResults(this.handle,resNum);
				this.numrows=this.results==null?0:this.results.Length;
				this.thisrow=0;
				return false;
			}
		}

		/// <summary>
		/// Return an array of input parameter names.
		/// </summary>
		public string[] getInputParams()
		{
			return this.inParamNames;
		}

		/// <summary>
		/// Return number of input parameters.
		/// </summary>
		public int numInputParams()
		{
			return (this.inParamNames!=null)?this.inParamNames.Length:0;
		}

		/// <summary>
		/// Return an array of output parameter names.
		/// </summary>
		public string[] getOutputParams()
		{
			return this.outParamNames;
		}
		
		/// <summary>
		/// Return number of output parameters.
		/// </summary>
		public int numOutputParams()
		{
			return (this.outParamNames!=null)?this.outParamNames.Length:0;
		}

		/// <summary>
		/// Return an array of result parameter names.
		/// </summary>
		public string[] getResultParams()
		{
			return this.resultNames;
		}

		/// <summary>
		/// Return number of result parameters.
		/// </summary>
		public int numResultParams()
		{
			return (this.resultNames!=null)?this.resultNames.Length:0;
		}

		private string getParamName(string[] pnames, int pno)
		{
			int max_pno=pnames == null ? 0 : pnames.Length;
			if(pno < 0 || max_pno <= pno) {
				throw new TCAException("invalid parameter number");
			}
			return pnames[pno];
		}

		/// <summary>
		/// Return input parameter name.
		/// </summary>
		public string InParamName(int pno)
		{
			return this.getParamName(this.inParamNames,pno);
		}

		/// <summary>
		/// Return output parameter name.
		/// </summary>
		public string OutParamName(int pno)
		{
			return this.getParamName(this.outParamNames,pno);
		}

		/// <summary>
		/// Return result parameter name.
		/// </summary>
		public string ResultParamName(int pno)
		{
			return this.getParamName(this.resultNames,pno);
		}

		/// <summary>
		/// Sets several input parameter values.
		/// </summary>
		public void setInputValues(string[] pnames, string[] values)
		{
			for(int i=0;i < pnames.Length;i++) {
				this.setInputValue(pnames[i],values[i]);
			}
		}

		/// <summary>
		/// Sets input parameter.
		/// </summary>
		public void setInputValue(string pname, string value)
		{
			this.inputs[this.findName(this.inParamNames,pname)]=value;
		}
		
		/// <summary>
		/// Sets input parameter number as string.
		/// </summary>
		public void setInputStr(int clientPos, string value)
		{
			int serverPos=inputMap.Map(clientPos);
			// Unmapped client numbers are silently ignored for inputs.
			if(serverPos<0) return;
			int max_pno=this.inParamNames == null ? 0 : this.inParamNames.Length;
			mylog("Setting string " + value);
			if(serverPos < 0 || max_pno <= serverPos) {
				throw new TCAException("invalid parameter number");
			}
			this.inputs[serverPos]=value;
		}

		/// <summary>
		/// Sets input parameter number to byte array as string representation.
		/// </summary>
		public void setInputBin(int pno, byte[] value)
		{
			this.setInputStr(pno, BinToStr(value));
		}
	
		/// <summary>
		/// Sets input parameter number as integer.
		/// </summary>
		public void setInputInt(int pno, int value)
		{
			this.setInputStr(pno,Convert.ToString(value));
		}
		
		/// <summary>
		/// Sets input parameter number as fixed point decimal.
		/// </summary>
		public void setInputDec(int pno, decimal value)
		{
			// Formatted with a '.' separator whatever the machine settings are, as doubles are.
			this.setInputStr(pno,Convert.ToString(value,numEnc));
		}

		/// <summary>
		/// Sets input parameter number as floating point.
		/// </summary>
		public void setInputDbl(int pno, double value)
		{
			// Formatted with nine fixed decimals and a '.' separator; for example, 1.5 becomes
			// "1.500000000".
			this.setInputStr(pno,String.Format(numEnc,"{0:f9}", value));
		}

		/// <summary>
		/// Sets input parameter number as boolean.
		/// </summary>
		public void setInputBool(int pno, bool value)
		{
			if(value) {
				this.setInputStr(pno,"1");
			} else {
				this.setInputStr(pno,"0");
			}
		}

		/// <summary>
		/// Get all output values.
		/// </summary>
		public string[] getOutputValues()
		{
			return this.outputs;
		}

		/// <summary>
		/// Get output parameter by name.
		/// </summary>
		public string getOutputValue(string pname)
		{
			return this.outputs[this.findName(this.outParamNames,pname)];
		}
		
		/// <summary>
		/// Get output parameter by number.
		/// </summary>
		public string getOutputStr(int clientpos)
		{
			int serverpos=outputMap.Map(clientpos);
			int max_pno=this.outParamNames == null ? 0 : this.outParamNames.Length;
			if(serverpos < 0 || max_pno <= serverpos) {
				throw new TCAException("invalid parameter number");
			}
			mylog("Getting string " + this.outputs[serverpos]);
			return this.outputs[serverpos];
		}

		/// <summary>
		/// Gets output parameter number as bytes.
		/// </summary>
		public byte[] getOutputBin(int pno)
		{
			return TCAData.AsBin(this.getOutputStr(pno));
		}

		/// <summary>
		/// Gets output parameter number as integer.
		/// </summary>
		public int getOutputInt(int pno)
		{
			return TCAData.AsInt(this.getOutputStr(pno));
		}
		
		/// <summary>
		/// Gets output parameter number as decimal.
		/// </summary>
		public decimal getOutputDec(int pno)
		{
			return TCAData.AsDec(this.getOutputStr(pno));
		}

		/// <summary>
		/// Gets output parameter number as floating point.
		/// </summary>
		public double getOutputDbl(int pno)
		{
			return TCAData.AsDbl(this.getOutputStr(pno));
		}

		/// <summary>
		/// Gets output parameter number as boolean.
		/// </summary>
		public bool getOutputBool(int pno)
		{
			return TCAData.AsBool(this.getOutputStr(pno));
		}

		/// <summary>
		/// Returns the number of rows in the results from the service.
		/// </summary>
		public int NumResultRows()
		{
			return (this.results!=null)?this.results.Length:0;
		}

		/// <summary>
		/// Fetches the next row from the results.
		/// </summary>
		public bool More()
		{
			// Rows are 1-based through thisrow: More() must be called before the first row can be
			// read, and readers use thisrow-1.
			if (this.thisrow >= this.numrows)
				return false;
			this.thisrow++;
			return true;
		}

		/// <summary>
		/// Returns whole result array for service.
		/// </summary>
		public string[][] getResultValues()
		{
			return this.results;
		}

		/// <summary>
		/// Returns single value in result array.
		/// </summary>
		public string getResultValue(int rno, string pname)
		{
			int max_rno=this.results == null ? 0 : this.results.Length;
			if(rno < 0 || max_rno <= rno) {
				throw new TCAException("invalid row number");
			}
			return this.results[rno][this.findName(this.resultNames,pname)];
		}
		
		/// <summary>
		/// Returns single value in result array from last row fetched.
		/// </summary>
		public string getResultValue(string pname)
		{
			return this.getResultValue(this.thisrow-1,pname);
		}

		/// <summary>
		/// Returns single value in result array by row and parameter number in string representation
		/// </summary>
		public string getResultValue(int rno, int pno)
		{
			int max_pno=this.resultNames == null ? 0 : this.resultNames.Length;
			int max_rno=this.results == null ? 0 : this.results.Length;
			if(pno  < 0 || max_pno <= pno) {
				throw new TCAException("invalid parameter number");
			}
			if(rno  < 0 || max_rno <= rno) {
				throw new TCAException("invalid row number");
			}
			mylog("Getting result string " + this.results[rno][pno]);
			return this.results[rno][pno];
		}

		public string getResultStr(int clientPos) {
			int serverPos=resultMap.Map(clientPos);
			return this.getResultValue(thisrow-1,serverPos);
		}

		public byte[] getResultBin(int pno) {
			return TCAData.AsBin(this.getResultStr(pno));
		}

		public int getResultInt(int pno) {
			return TCAData.AsInt(this.getResultStr(pno));
		}
		
		public decimal getResultDec(int pno) {
			return TCAData.AsDec(this.getResultStr(pno));
		}

		public double getResultDbl(int pno) {
			return TCAData.AsDbl(this.getResultStr(pno));
		}

		public bool getResultBool(int pno) {
			return TCAData.AsBool(this.getResultStr(pno));
		}

		private void mylog(string s) {
			l.log("  " + s);
		}

		/// <summary>
		/// Encodes bytes for the text protocol. A run of 1 to 254 zero bytes becomes 0x01 followed
		/// by (1+count), and a 0x01 byte becomes 0x01 0x01. For example, {0,0,0,5} becomes 0x01
		/// 0x04 0x05.
		/// </summary>
		private static string BinToStr(byte[] b) {
			ArrayList strs=new ArrayList();
			int nulls=0;
			for(int i=0;i<b.Length;i++) {
				byte by=b[i];
				// Runs are limited to 254 zeros so that 1+count fits in one byte. The 255th zero
				// starts the next run.
				if(by==0 && nulls < 254) {
					++nulls;
				} else {
					if(nulls!=0) {
						strs.Add(Convert.ToChar(1));
						strs.Add(Convert.ToChar(1+nulls));
						nulls=0;
					}
					if(by==0)
						nulls=1;
					else if(by==1) {
						strs.Add(Convert.ToChar(1));
						strs.Add(Convert.ToChar(1));
					} else {
						strs.Add(Convert.ToChar(by));
					}
				}
			}
			if(nulls!=0) {
				strs.Add(Convert.ToChar(1));
				strs.Add(Convert.ToChar(1+nulls));
			}
			char[] c_strs=((char[])strs.ToArray(typeof(char)));
			return new string(c_strs,0,c_strs.Length);
		}

		/// <summary>
		/// Maps client parameter numbers to server positions; a missing key gives -1.
		/// </summary>
		private class ParamMap {
			private Hashtable clientParams;

			public ParamMap(int size) {
				this.clientParams=new Hashtable();
				for(int i=0;i<size;i++) {
					this.clientParams.Add(i,i);
				}
			}

			public void AddMapping(int serverPos, int clientPos) {
				this.clientParams.Add(clientPos,serverPos);
			}

			public int Map(int clientPos) {
				object serverPos=this.clientParams[clientPos];
				if(serverPos==null) return -1;
				return (int)serverPos;
			}
		}
	}
}
