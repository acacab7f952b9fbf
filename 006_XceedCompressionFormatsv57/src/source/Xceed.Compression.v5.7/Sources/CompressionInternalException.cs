namespace Xceed.Compression
{
	/// <summary>
	/// Occurs when an unexpected or otherwise unknown internal failure occurs.
	/// Users of the compression engine should never normally receive
	/// such exception as they are uncontrolled exceptions that are either bugs
	/// or unknown exceptions in the public framework.
	/// </summary>
	public class CompressionInternalException : CompressionException
	{
		/// <summary>
		/// Used to wrap exceptions that ExceptionFilter does not treat as public. Because it
		/// derives from IOException, CompressedStream's IOException handlers rethrow it unchanged.
		/// </summary>
		public CompressionInternalException()
			: base( m_defaultMessage )
		{
		}

		public CompressionInternalException( System.Exception inner )
			: base( m_defaultMessage, inner )
		{
		}

		public CompressionInternalException( string message )
			: base( message )
		{
		}

		public CompressionInternalException( string message, System.Exception inner )
			: base( message, inner )
		{
		}

		private const string m_defaultMessage = "An unexpected internal failure occurred in the compression engine.";
	}
}
