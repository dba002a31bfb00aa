using System;

namespace Evvavio.Tca {

	/// <summary>
	/// The general superclass of all TCA client exceptions.
	/// </summary>
	public class TcaException : ApplicationException {
		/// <param name="msg">Exception message.</param>
		public TcaException( String msg ) : base( msg ) {}
		/// <param name="e">Encapsulated subexception.</param>
		/// <param name="msg">Exception message.</param>
		public TcaException( String msg, Exception e ) : base( msg, e ) {}
	}

	/// <summary>
	/// Exception which occurs when a client cannot be found.
	/// </summary>
	public class TcaNoClientException : TcaException {
		/// <param name="msg">Exception message.</param>
		public TcaNoClientException( String msg ) : base( msg ) {}
	}

	/// <summary>
	/// Exception which occurs when there is a problem with a service.
	/// </summary>
	public class TcaServiceException : TcaException {
		/// <param name="msg">Exception message.</param>
		public TcaServiceException( String msg ) : base( msg ) {}
	}

	/// <summary>
	/// Exception which occurs when no data exists for a service.
	/// </summary>
	public class TcaNoTestDataException : TcaServiceException {
		/// <param name="msg">Exception message.</param>
		public TcaNoTestDataException( String msg ) : base( msg ) {}
	}
}
