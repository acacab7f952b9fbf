using System;

namespace Xceed.Ftp
{
	/// <summary>
	/// The exception thrown by the Xceed FTP for .NET library when errors occur with the QuickFtp component.
	/// </summary>
	[ Serializable() ]
	public class QuickFtpException : System.ApplicationException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="QuickFtpException"/> class with the message specified.
		/// </summary>
		/// <param name="message">The error message.</param>
		public QuickFtpException( string message )
			: base( message )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="QuickFtpException"/> class with the message and inner exception specified.
		/// </summary>
		/// <param name="message">The error message.</param>
		/// <param name="inner">The inner exception.</param>
		public QuickFtpException( string message, Exception inner )
			: base( message, inner )
		{

		}
	}
}
