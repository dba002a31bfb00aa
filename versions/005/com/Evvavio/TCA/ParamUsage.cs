namespace com.Evvavio.TCA
{
	#region ** public enum ParamUsage : int

	/// <summary>
	/// <p>Definition of Service Parameter</p>
	/// </summary>
	public enum ParamUsage : int
	{
		/// <summary>
		/// Values are part of the service call protocol; do not renumber.
		/// </summary>
		IN = 0,
		OUT = 1,
		RSET = 2
	}
	#endregion
}
