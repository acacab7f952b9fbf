using System;
using IO = System.IO;

namespace Xceed.Utils.Streams
{
	/// <summary>
	/// Searches a stream for a byte pattern. On success, both directions leave the stream just
	/// after the matched bytes. An empty pattern matches at once without moving the stream.
	/// </summary>
	internal class StreamSearcher
	{
		public StreamSearcher( IO.Stream stream )
			: this( stream, 0 )
		{
		}

		public StreamSearcher( IO.Stream stream, Int32 bufferSize )
		{
			if( stream == null )
				throw new ArgumentNullException( "stream" );

			m_stream = stream;
			// On a non-seekable stream this throws for any size other than 0 or 1.
			this.BufferSize = bufferSize;
		}

		public Int32 BufferSize
		{
			get
			{
				return m_bufferSize;
			}
			set
			{
				// Determine what the buffer size should be
				if( m_stream.CanSeek )
				{
					// The buffer is the default 32768 bytes when the value is zero or negative.
					m_bufferSize = ( value > 0 ) ? value : DefaultBufferSize;
				}
				else
				{
					// If the inner stream does not support the Seek operation we must
					// force the buffer to be ONE byte.
					if( ( value == 0 ) || ( value == 1 ) )
					{
						// A match found inside a larger buffer needs a backward Seek. Reading one
						// byte at a time leaves the stream already just past the match.
						m_bufferSize = 1;
					}
					else
					{
						throw new ArgumentOutOfRangeException( "The buffer size cannot be greater than one for a non-seekable stream." );
					}
				}
			}
		}

		public bool Find( bool value )
		{
			// BitConverter produces the platform's byte order, so multi-byte values are searched
			// in that order.
			return this.InternalFind( BitConverter.GetBytes( value ) );
		}

		public bool Find( char value )
		{
			return this.InternalFind( BitConverter.GetBytes( value ) );
		}

		public bool Find( double value )
		{
			return this.InternalFind( BitConverter.GetBytes( value ) );
		}

		public bool Find( Int16 value )
		{
			return this.InternalFind( BitConverter.GetBytes( value ) );
		}

		public bool Find( Int32 value )
		{
			return this.InternalFind( BitConverter.GetBytes( value ) );
		}

		public bool Find( Int64 value )
		{
			return this.InternalFind( BitConverter.GetBytes( value ) );
		}

		public bool Find( Single value )
		{
			return this.InternalFind( BitConverter.GetBytes( value ) );
		}

		public bool Find( UInt16 value )
		{
			return this.InternalFind( BitConverter.GetBytes( value ) );
		}

		public bool Find( UInt32 value )
		{
			return this.InternalFind( BitConverter.GetBytes( value ) );
		}

		public bool Find( UInt64 value )
		{
			return this.InternalFind( BitConverter.GetBytes( value ) );
		}

		public bool Find( byte[] value )
		{
			if( value == null )
				throw new ArgumentNullException( "value" );

			return this.InternalFind( value );
		}

		public bool ReverseFind( bool value )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ) );
		}

		public bool ReverseFind( char value )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ) );
		}

		public bool ReverseFind( double value )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ) );
		}

		public bool ReverseFind( Int16 value )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ) );
		}

		public bool ReverseFind( Int32 value )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ) );
		}

		public bool ReverseFind( Int64 value )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ) );
		}

		public bool ReverseFind( Single value )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ) );
		}

		public bool ReverseFind( UInt16 value )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ) );
		}

		public bool ReverseFind( UInt32 value )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ) );
		}

		public bool ReverseFind( UInt32 value, bool withinRange )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ), withinRange );
		}

		public bool ReverseFind( UInt64 value )
		{
			return this.InternalReverseFind( BitConverter.GetBytes( value ) );
		}

		public bool ReverseFind( byte[] value )
		{
			if( value == null )
				throw new ArgumentNullException( "value" );

			return this.InternalReverseFind( value );
		}

		public bool ReverseFind( byte[] value, Int32 initialRange, Int32 secondaryRange, bool continuousSearch )
		{
			if( value == null )
				throw new ArgumentNullException( "value" );

			return this.InternalReverseFind( value, initialRange, secondaryRange, continuousSearch );
		}

		protected StreamSearcher()
		{
		}

		/// <summary>
		/// matchingBytes carries over between reads, so a pattern split across two buffers is still
		/// found.
		/// </summary>
		protected virtual bool FindImpl( Byte[] value )
		{
			Int32 bytesRead = 0;
			byte[] buffer = new byte[ this.BufferSize ];
			Int32 index = 0;
			Int32 matchingBytes = 0;
			// Iterate until the end of the file
			while( ( bytesRead = m_stream.Read( buffer, 0, buffer.Length ) ) > 0 )
			{
				index = 0;
				// Iterate over every byte in our buffer
				while( index < bytesRead )
				{
					// See if we have a match
					if( buffer[ index ] == value[ matchingBytes ] )
					{
						matchingBytes++;
					}
					else if( matchingBytes > 0 ) // back track the loop if we have a partial match and didn't find what we were looking for
					{
						// Rewinds to the byte after where the partial match began; the index++
						// below supplies the +1. For example, a match at 4..6 failing at 7 resumes
						// at 5.
						index -= matchingBytes;
						// The partial match began in a previous buffer: rescan it from the pattern itself
						if( index < 0 )
						{
							index += matchingBytes;
							// The earlier bytes are no longer in the buffer. The pattern itself is
							// used to find how much of it the matched bytes plus the current byte
							// still form.
							matchingBytes = StreamSearcher.GetFallbackMatch( value, matchingBytes, buffer[ index ] );
						}
						else
						{
							// Start (searching) the pattern
							matchingBytes = 0;
						}
					}

					index++;
					if( matchingBytes >= value.Length ) // we have a match!
					{
						// Seek backwards until we have reached the match 
						int offset = bytesRead - index;
						// Skipping the zero seek keeps a non-seekable stream with a 1-byte buffer
						// from ever calling Seek.
						if( offset != 0 )
						{
							m_stream.Seek( 0 - ( bytesRead - index ), IO.SeekOrigin.Current );
						}
						return true;
					}
				} // while( index < bytesRead )
			} // while( ( bytesRead = m_stream.Read( buffer, 0, buffer.Length ) ) > 0 )

			return false;
		}

		/// <summary>
		/// When withinRange is true, only one 1 KB chunk before the current position is searched.
		/// Otherwise the search continues with 63 KB chunks after the first 1 KB.
		/// </summary>
		protected virtual bool ReverseFindImpl( byte[] value, bool withinRange )
		{
			if( withinRange )
			{
				return ReverseFindImpl( value, 1024, -1, false ); // Read 1 KB at a time
			}
			else
			{
				return ReverseFindImpl( value, 1024, 64512, true ); // Read 1 KB at a time, then if we're not done right away, 63 KB
			}
		}

		/// <summary>
		/// Reads chunks backward from the current position and scans each one from its end. If
		/// secondaryRange is not positive, only one chunk is searched.
		/// </summary>
		protected virtual bool ReverseFindImpl( byte[] value, Int32 initialRange, Int32 secondaryRange, bool continuousSearch )
		{
			Int32 bytesRead = 0;
			byte[] buffer = new byte[ initialRange ];

			Int32 index = 0;
			Int32 valueIndex = value.Length;
			bool useSecondaryRange = false;

			Int64 position = m_stream.Position;//holds the current (final) position
			checked
			{
				while( position > 0 ) // If the position is 0 then there's nothing more to search!
				{
					int bytesToRead = (int)Math.Min( position, buffer.Length ); // Only read as much as we can
					// The read moves the stream forward again. The seek after the scan puts it
					// back at the chunk start, so the next iteration steps further back.
					m_stream.Seek( 0 - bytesToRead, IO.SeekOrigin.Current );
					if( ( bytesRead = m_stream.Read( buffer, 0, bytesToRead ) ) > 0 )
					{
						// Iterate over every byte in our buffer
						index = bytesRead;
						while( index > 0 )
						{
							//decrement index
							--index;

							byte bufferByte = buffer[ index ];
							byte valueByte = value[ --valueIndex ];

							if( bufferByte == valueByte )
							{
								if( valueIndex == 0 ) // We have a match!
								{
									//seek to the matched pattern
									long relativePosition = ( 0 - ( bytesRead - index ) ) + value.Length;
									m_stream.Seek( relativePosition, IO.SeekOrigin.Current );
									return true;
								}
							}
							else
							{
								// Back track the data pointer if there is a partial match
								index += ( ( value.Length - valueIndex ) - 1 );
								if( index > bytesRead )
								{
									index = bytesRead;
								}
								valueIndex = value.Length;
							}
						}

						position -= bytesRead;
					}
					m_stream.Seek( 0 - bytesToRead, IO.SeekOrigin.Current );

					// Check to see if we still haven't found our pattern 
					// and if we haven't switched to using the 
					// the secondary buffer size
					if( secondaryRange > 0 )
					{
						if( !useSecondaryRange || continuousSearch )
						{
							if( buffer.Length != secondaryRange )
							{
								//make the buffer bigger and try again - perf would not like this when too many iterations
								buffer = new byte[ secondaryRange ];
							}
						}
						else
						{
							//we've tried it once or more let's stop the searching
							return false;
						}
					}
					else
					{
						return false;
					}// if( secondaryRange  > 0 )

				}

				return false;
			}
		}

		private bool InternalFind( byte[] value )
		{
			return value.Length == 0 ? true : this.FindImpl( value );
		}

		/// <summary>
		/// Example: pattern ABAC with ABA matched and current byte B. Length 3 fails since A != B.
		/// Length 2 has B == B and A == A, so 2 is returned and AB continues the match.
		/// </summary>
		private static Int32 GetFallbackMatch( byte[] value, Int32 matchingBytes, byte current )
		{
			// Longest prefix of value that ends the sequence value[0..matchingBytes-1] followed by current
			for( Int32 length = matchingBytes; length > 0; length-- )
			{
				if( value[ length - 1 ] != current )
					continue;

				bool match = true;
				for( Int32 i = 0; i < length - 1; i++ )
				{
					if( value[ i ] != value[ matchingBytes - length + 1 + i ] )
					{
						match = false;
						break;
					}
				}

				if( match )
					return length;
			}

			return 0;
		}

		private bool InternalReverseFind( byte[] value )
		{
			return value.Length == 0 ? true : this.ReverseFindImpl( value, false );
		}

		private bool InternalReverseFind( byte[] value, bool withinRange )
		{
			return value.Length == 0 ? true : this.ReverseFindImpl( value, withinRange );
		}

		private bool InternalReverseFind( byte[] value, int initialRange, int secondaryRange, bool continuousSearch )
		{
			return value.Length == 0 ? true : this.ReverseFindImpl( value, initialRange, secondaryRange, continuousSearch );
		}

		#region Private Internal Variables
		protected const int DefaultBufferSize = 32768;
		protected IO.Stream m_stream;
		private Int32 m_bufferSize = DefaultBufferSize;
		#endregion Private Internal Variables
	}
}
