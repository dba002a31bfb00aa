using System;

namespace com.Evvavio.TCA
{
	/// <summary>
	/// Exception raised by the TCA interface.
	/// </summary>
	public class TCAException : ApplicationException
	{
		/// <summary>
		/// Carries protocol, connection and server errors. Socket errors are wrapped as the inner
		/// exception.
		/// </summary>
		public TCAException(string msg):base (msg){}
		public TCAException(string msg,Exception e):base (msg,e){}
	}
}
