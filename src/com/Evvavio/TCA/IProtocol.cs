/*
 * Declares the internal wire-protocol contract: connecting and closing, queuing commands, strings,
 * byte arrays and integers, exchanging them, reading them back, and fetching result sets.
 */
using System;
using System.Net.Sockets;

namespace com.Evvavio.TCA
{
	internal interface IProtocol
	{
		void Close();
		void putCmd(String cmd);
		string[] extract_params(Boolean outputs);
		void Connect(String host,int port);
		void exchange();
		void putString(String s);
		void putString(byte[] b);
        byte[] getStringBytes();
		void putInt(int n);
		int getInt();
		String getString();
        void FetchResults(int handle, int nr, TCAResults r);
        string[] extract_results();
        object BufferSem{ get; }
    }
}
