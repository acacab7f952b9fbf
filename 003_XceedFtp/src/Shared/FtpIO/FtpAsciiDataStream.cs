namespace Xceed.Ftp.Engine
{
	/// <summary>
	/// Converts outgoing line endings to CRLF: a lone LF gets a CR before it, and a lone CR gets an
	/// LF after it. Reads pass through unchanged.
	/// </summary>
	internal class FtpAsciiDataStream : FtpDataStream
	{
		public FtpAsciiDataStream( System.IO.Stream innerStream )
			: base( innerStream )
		{
		}

		public override void Write( byte[] buffer, int offset, int count )
		{
			byte[] asciiBuffer = this.ConvertToAscii( buffer, offset, count );

			if( asciiBuffer == null )
			{
				base.Write( buffer, offset, count );
				return;
			}

			base.Write( asciiBuffer, 0, asciiBuffer.Length );
		}

		public override void WriteByte( byte value )
		{
			byte[] buffer = this.ConvertToAscii( new byte[] { value }, 0, 1 );

			if( buffer == null )
			{
				base.WriteByte( value );
				return;
			}

			base.Write( buffer, 0, buffer.Length );
		}

		/// <summary>
		/// The first pass counts the output size and the second fills it. When nothing needs
		/// inserting, null is returned and the caller writes the original buffer. Example: "a\nb"
		/// (3 bytes) becomes "a\r\nb" (4 bytes).
		/// </summary>
		private byte[] ConvertToAscii( byte[] buffer, int offset, int count )
		{
			lock( this )
			{
				//clone the last byte
				byte lastByte = m_lastByte;

				//calculate the size of the new array
				int asciiBufferSize = 0;

				for( int index = offset; index < offset + count; index++ )
				{
					if( buffer[ index ] == ( byte )'\n' )
					{
						// Insert a '\r' if needed
						if( lastByte != ( byte )'\r' )
							asciiBufferSize++;
					}
					else if( lastByte == ( byte )'\r' )
					{
						// If we find a '\r', insert a '\n'
						asciiBufferSize++;
					}

					lastByte = buffer[ index ];
					asciiBufferSize++;
				}

				if( asciiBufferSize == count )
				{
					m_lastByte = lastByte;
					return null;
				}

				// Create the new array
				byte[] asciiBuffer = new byte[ asciiBufferSize ];
				int bufferPos = 0;
				// Reset so the second pass makes the same decisions as the first.
				lastByte = m_lastByte;

				for( int index = offset; index < offset + count; index++ )
				{
					if( buffer[ index ] == '\n' )
					{
						// Insert a '\r' if needed
						if( lastByte != '\r' )
							asciiBuffer[ bufferPos++ ] = ( byte )'\r';
					}
					else if( lastByte == '\r' )
					{
						// If we find a '\r', insert a '\n'
						asciiBuffer[ bufferPos++ ] = ( byte )'\n';
					}

					lastByte = buffer[ index ];
					asciiBuffer[ bufferPos++ ] = lastByte;
				}

				m_lastByte = lastByte;

				return asciiBuffer;
			}
		}

		private byte m_lastByte;
	}
}
