using System;

namespace Xceed.Ftp
{
	/// <summary>
	/// The exception thrown by Xceed FTP for .NET when errors and conditions occur.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	[ Serializable() ]
	public class FtpException : ApplicationException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FtpException"/> class with a specified error message.
		/// </summary>
		/// <param name="message">The error message.</param>
		public FtpException( string message )
			: base( message )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpException"/> class with a specified error message
		/// and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="message">The error message.</param>
		/// <param name="inner">The inner exception.</param>
		public FtpException( string message, Exception inner )
			: base( message, inner )
		{

		}
	}

	/// <summary>
	/// The exception thrown by Xceed FTP for .NET when an operation is aborted.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	[ Serializable() ]
	public class FtpAbortException : FtpException
	{
		/// <summary>
		/// The constructor taking an inner exception unwraps one level when given another
		/// FtpAbortException, so re-wrapping an abort does not nest. An abort whose inner is an
		/// IOException yields a new abort whose inner is that IOException.
		/// </summary>
		private const string DefaultMessage = "The current operation was aborted.";

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpAbortException"/> class.
		/// </summary>
		public FtpAbortException()
			: base( DefaultMessage )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpAbortException"/> class with the inner exception specified.
		/// </summary>
		/// <param name="inner">The inner exception.</param>
		public FtpAbortException( Exception inner )
			: base( DefaultMessage, ( inner is FtpAbortException ) ? inner.InnerException : inner )
		{

		}
	}

	/// <summary>
	/// The exception thrown by Xceed FTP for .NET when an unexpected internal problem is encountered.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	[ Serializable() ]
	public class FtpInternalException : FtpException
	{
		/// <summary>
		/// The parameterless and inner-only constructors use this message, while the other two take
		/// the caller's message.
		/// </summary>
		private const string DefaultMessage = "An unexpected internal failure occurred in the FTP library.";

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpInternalException"/> class.
		/// </summary>
		public FtpInternalException()
			: base( DefaultMessage )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpInternalException"/> class with the message specified.
		/// </summary>
		/// <param name="message">The error message.</param>
		public FtpInternalException( string message )
			: base( message )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpInternalException"/> class with the inner exception specified.
		/// </summary>
		/// <param name="inner">The inner exception.</param>
		public FtpInternalException( Exception inner )
			: base( DefaultMessage, inner )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpInternalException"/> class with the message and inner exception specified.
		/// </summary>
		/// <param name="message">The error message.</param>
		/// <param name="inner">The inner exception.</param>
		public FtpInternalException( string message, Exception inner )
			: base( message, inner )
		{

		}
	}

	/// <summary>
	/// The exception thrown by Xceed FTP for .NET when a method on a class is not allowed in its current state.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	[ Serializable() ]
	public class FtpInvalidStateException : FtpException
	{
		/// <summary>
		/// One message covers busy, already connected and not yet connected, since this constructor
		/// is not told which state applied.
		/// </summary>
		private const string DefaultMessage = "Cannot perform the operation because the component is either busy, the connection is already active, or the connection was not yet made.";

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpInvalidStateException"/> class.
		/// </summary>
		public FtpInvalidStateException()
			: base( DefaultMessage )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpInvalidStateException"/> class with the message specified.
		/// </summary>
		/// <param name="message">The error message.</param>
		public FtpInvalidStateException( string message )
			: base( message )
		{

		}
	}

	/// <summary>
	/// The exception thrown by Xceed FTP for .NET when an input/output error has occured while transferring commands or data.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	[ Serializable() ]
	public class FtpIOException : FtpException
	{
		/// <summary>
		/// Only the inner-only constructor uses this message, and there is no parameterless form.
		/// </summary>
		private const string DefaultMessage = "An I/O exception occurred while transferring commands or data.";

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpIOException"/> class with the message specified.
		/// </summary>
		/// <param name="message">The error message.</param>
		public FtpIOException( string message )
			: base( message )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpIOException"/> class with the inner exception specified.
		/// </summary>
		/// <param name="inner">The inner exception.</param>
		public FtpIOException( Exception inner )
			: base( DefaultMessage, inner )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpIOException"/> class with the message and inner exception specified.
		/// </summary>
		/// <param name="message">The error message.</param>
		/// <param name="inner">The inner exception.</param>
		public FtpIOException( string message, Exception inner )
			: base( message, inner )
		{

		}
	}

	/// <summary>
	/// The exception thrown by Xceed FTP for .NET when a bad FTP reply code is returned from the server.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	[ Serializable() ]
	public class FtpReplyException : FtpException
	{
		/// <summary>
		/// The single-argument constructor builds its message from Message and ReplyCode, e.g.
		/// "File unavailable (reply code 550)". The code is formatted with the invariant culture so
		/// it reads the same under any thread culture.
		/// </summary>
		private FtpReply m_reply;

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpReplyException"/> class with the message and FTP reply specified.
		/// </summary>
		/// <param name="reply">The FTP reply.</param>
		/// <param name="message">The message.</param>
		public FtpReplyException( FtpReply reply, string message )
			: base( message )
		{
			// The single-argument constructor reads reply.Message while building its message, so a
			// null reply fails there with a NullReferenceException before reaching this check.
			// Only this constructor reports ArgumentNullException.
			if( reply == null )
				throw new ArgumentNullException( "reply" );

			m_reply = reply;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpReplyException"/> class with the FTP reply specified.
		/// </summary>
		/// <param name="reply">The FTP reply.</param>
		public FtpReplyException( FtpReply reply )
			: this( reply, reply.Message + " (reply code " + reply.ReplyCode.ToString( System.Globalization.CultureInfo.InvariantCulture ) + ")" )
		{

		}

		/// <summary>
		/// Gets the FTP reply associated with the exception.
		/// </summary>
		/// <value>The FTP reply associated with the exception.</value>
		public FtpReply Reply
		{
			get
			{
				return m_reply;
			}
		}

		/// <summary>
		/// Returns a representation of the exception as a <see cref="System.String"/>.
		/// </summary>
		public override string ToString()
		{
			// This appends the reply's own text on a new CRLF line after the standard exception
			// text. m_reply is never null here because both constructors pass through the null
			// check.
			return base.ToString() + "\r\nThe FTP reply was:\r\n" + this.Reply.ToString();
		}
	}

	/// <summary>
	/// The exception thrown by Xceed FTP for .NET when a secure negotiation errors occurs.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	[ Serializable() ]
	public class FtpSslException : FtpException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FtpSslException"/> class with the message and inner exception specified.
		/// </summary>
		internal FtpSslException( string message, Exception inner )
			: base( message, inner )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpSslException"/> class with the message specified.
		/// </summary>
		internal FtpSslException( string message )
			: base( message )
		{

		}
	}

	/// <summary>
	/// The exception thrown by Xceed FTP for .NET when a timeout occurs during an operation.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	[ Serializable() ]
	public class FtpTimeoutException : FtpException
	{
		/// <summary>
		/// Only the parameterless constructor uses this message.
		/// </summary>
		private const string DefaultMessage = "The current operation timed-out.";

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpTimeoutException"/> class.
		/// </summary>
		public FtpTimeoutException()
			: base( DefaultMessage )
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FtpTimeoutException"/> class with the message specified.
		/// </summary>
		/// <param name="message">The error message.</param>
		public FtpTimeoutException( string message )
			: base( message )
		{

		}
	}

	/// <summary>
	/// The exception thrown by Xceed FTP for .NET when a bad HTTP reply code is returned from the server.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	[ Serializable() ]
	public class HttpReplyException : FtpException
	{
		/// <summary>
		/// As in FtpReplyException, the single-argument form uses ReasonPhrase, e.g. "Not Found
		/// (reply code 404)", with the code formatted in the invariant culture.
		/// </summary>
		private HttpReply m_reply;

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpReplyException"/> class with the message and HTTP reply specified.
		/// </summary>
		/// <param name="reply">The HTTP reply.</param>
		/// <param name="message">The message.</param>
		public HttpReplyException( HttpReply reply, string message )
			: base( message )
		{
			// A null reply given to the single-argument constructor fails on reply.ReasonPhrase
			// before this check runs.
			if( reply == null )
				throw new ArgumentNullException( "reply" );

			m_reply = reply;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpReplyException"/> class with the HTTP reply specified.
		/// </summary>
		/// <param name="reply">The HTTP reply.</param>
		public HttpReplyException( HttpReply reply )
			: this( reply, reply.ReasonPhrase + " (reply code " + reply.ReplyCode.ToString( System.Globalization.CultureInfo.InvariantCulture ) + ")" )
		{

		}

		/// <summary>
		/// Gets the HTTP reply associated with the exception.
		/// </summary>
		/// <value>The HTTP reply associated with the exception.</value>
		public HttpReply Reply
		{
			get
			{
				return m_reply;
			}
		}

		/// <summary>
		/// Returns a representation of the exception as a <see cref="System.String"/>.
		/// </summary>
		public override string ToString()
		{
			// m_reply is never null here, since both constructors pass the null check.
			return base.ToString() + "\r\nThe HTTP reply was:\r\n" + this.Reply.ToString();
		}
	}
}
