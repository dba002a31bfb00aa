namespace com.Evvavio.TCA
{
    /// <summary>
    /// Enumeration denoting which direction information in a parameter block flows (IN or OUT)
    /// </summary>
    public enum ParamUsage
    {
        /// <summary>
        /// input parameter
        /// </summary>
        IN,

        /// <summary>
        /// output parameter
        /// </summary>
        OUT,

        /// <summary>
        /// result set delimiter
        /// </summary>
        RSET
    } //ParamUsage

    /// <summary>
    /// An interface to be implemented by protocol/transport layer objects.  For an example, see TcaProtocol.
    /// </summary>
    internal interface IProtocol
    {
        object BufferSem { get; }
        void Close();
        void Connect(string host, int port);
        void exchange();
        void putCmd(string cmd);
        void putString(string s);
        void putString(byte[] b);
        void putInt(int n);
        string getString();
        byte[] getStringBytes();
        int getInt();
        string[] extract_params(bool outputs);
        string[] extract_results();
        void FetchResults(int handle, int nr, TCAResults r);
    } //IProtocol
}
