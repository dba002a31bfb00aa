namespace com.Evvavio.TCA
{
	/// <summary>
	/// Specifies how a service parameter is used.
	/// </summary>
	public enum ParamUsage
	{
		/// <summary>
		/// The values select which parameter list and map DeclareParam and DeclareParamNo work on;
		/// anything other than IN and OUT is treated as results.
		/// </summary>
		IN		= 0,
		OUT		= 1,
		RSET	= 2
	}
}
