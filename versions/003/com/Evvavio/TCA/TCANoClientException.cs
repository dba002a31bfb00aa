using System;

namespace com.Evvavio.TCA
{
	/// <summary>
	/// Exception raised when no client definition is found.
	/// </summary>
	public class TCANoClientException : TCAException
	{
		/// <summary>
		/// Thrown when no registry client definition is found, which triggers the next fallback.
		/// </summary>
		public TCANoClientException(string msg):base (msg){}
	}
}
