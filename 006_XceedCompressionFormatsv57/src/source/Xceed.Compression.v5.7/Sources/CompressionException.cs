using System;

namespace Xceed.Compression
{
	/// <summary>
	/// Occurs when a compression/decompression specific error condition occurs generally resulting from
	/// an invalid operation or parameter value.
	/// </summary>
	public class CompressionException : System.IO.IOException
	{
		/// <summary>
		/// Derives from IOException, so callers catching IOException also receive compression
		/// errors.
		/// </summary>
		public CompressionException( string message )
			: base( message )
		{
		}

		public CompressionException( string message, Exception inner )
			: base( message, inner )
		{
		}
	}
}
