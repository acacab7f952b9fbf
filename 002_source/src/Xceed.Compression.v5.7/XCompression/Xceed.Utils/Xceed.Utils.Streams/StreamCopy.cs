/*
 * Copies bytes from one stream to another in chunks through one buffer, either an exact count or
 * everything up to end of stream. The convenience overloads only pick a buffer (8192 bytes unless
 * a size is given) and an optional progress callback, then all lead to the byte[] overload, which
 * does the checks and the read/write loop.
 */
using System;
using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
	internal class StreamCopy
	{
		public delegate void OnBytesWritten( long bytesWritten );

		internal static long Copy( System.IO.Stream source, System.IO.Stream dest, long size )
		{
			return StreamCopy.Copy( source, dest, size, 8192, null );
		}

		internal static long Copy( System.IO.Stream source, System.IO.Stream dest, long size, int bufferSize )
		{
			return StreamCopy.Copy( source, dest, size, bufferSize, null );
		}

		internal static long Copy( System.IO.Stream source, System.IO.Stream dest, long size, StreamCopy.OnBytesWritten onBytesWritten )
		{
			byte[] buffer = new byte[ 8192 ]; // default 8kb
			return StreamCopy.Copy( source, dest, size, buffer, onBytesWritten );
		}

		internal static long Copy( System.IO.Stream source, System.IO.Stream dest, long size, int bufferSize, StreamCopy.OnBytesWritten onBytesWritten )
		{
			byte[] buffer = new byte[ bufferSize ];
			return StreamCopy.Copy( source, dest, size, buffer, onBytesWritten );
		}

		internal static long Copy( System.IO.Stream source, System.IO.Stream dest, long size, byte[] buffer, StreamCopy.OnBytesWritten onBytesWritten )
		{
			if( source == null )
				throw new ArgumentNullException( "source" );

			if( dest == null )
				throw new ArgumentNullException( "dest" );

			// A size of -1 means copy until end of stream; 0 and anything below -1 are rejected.
			if( ( size < -1 ) || ( size == 0 ) )
				ThrowException.ThrowArgumentOutOfRangeException( "size", size, "The size can be -1 for up to end-of-stream copy, or a value greater than 0." );

			long bytesCopied = 0;
			while( ( size == -1 ) || ( bytesCopied < size ) )
			{
				//read into the buffer
				int bufferLength = buffer.Length;
				if( size != -1 )
				{
					checked
					{
						// The last read is limited to what remains: size 10000 with an 8192-byte
						// buffer reads 8192, then 1808.
						if( bufferLength > size - bytesCopied )
							bufferLength = (int)( size - bytesCopied );
					}
				}

				int currentBytesRead = source.Read( buffer, 0, bufferLength );
				if( currentBytesRead == 0 )
				{
					if( size == -1 )
					{
						// Setting size to the count copied ends the loop, so for -1 the return
						// value is the total actually copied; for a fixed size it is the size
						// requested.
						size = bytesCopied;//   copy everything
					}
					else
					{
						throw new System.IO.EndOfStreamException( "Premature end of stream reached." );
					}
				}
				else
				{
					// Write out the buffer
					dest.Write( buffer, 0, currentBytesRead );
					if( onBytesWritten != null )
					{
						// Called once per chunk with that chunk's byte count, not the running
						// total.
						onBytesWritten( currentBytesRead );
					}

					checked
					{
						bytesCopied += currentBytesRead;
					}
				}

			}
			return size;
		}
	}
}
