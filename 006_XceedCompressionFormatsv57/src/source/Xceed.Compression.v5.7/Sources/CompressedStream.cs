using System;
using System.IO;
using Xceed.Utils.Exceptions;

namespace Xceed.Compression
{
	/// <summary>
	/// A Stream derived class providing the functionality of reading from or writing
	/// data to a compressed stream using a specified compression method.
	/// </summary>
	public class CompressedStream : Stream
	{
		/// <summary>
		/// Size of each compressed chunk read from the inner stream into m_compressed.
		/// </summary>
		const int m_readSize = 32768; // we always try to read 32K bytes in compressed data, which is also used to optimize decompression

		public CompressedStream( Stream inner )
			: this( inner, CompressionMethod.Deflated, CompressionLevel.Highest )
		{
		}

		public CompressedStream( Stream inner, CompressionMethod method, CompressionLevel level )
			: this( inner, method, level, true /* Enforce format integrity */ )
		{
		}

		public CompressedStream( Stream inner, CompressionMethod method, CompressionLevel level, bool enforceFormatIntegrity )
			: this( inner, null, null )
		{
			m_enforceFormatIntegrity = enforceFormatIntegrity;

			// A method value of 128 or more carries a zlib-header flag. For example, Deflated +
			// 128 becomes Deflated with zlib headers.
			if( ( int )method >= 128 )
			{
				m_useZlibHeaders = true;
				method = ( CompressionMethod )( ( int )method - 128 );
			}

			// The level flag only affects this local copy. It turns off the Stored shortcut below
			// but does not change m_useZlibHeaders.
			bool useZlibHeaders = m_useZlibHeaders;

			if( ( int )level >= 128 )
			{
				useZlibHeaders = true;
				level = ( CompressionLevel )( ( int )level - 128 );
			}

			// Validation runs after the flag is stripped, so flagged values are accepted.
			if( !Enum.IsDefined( typeof( CompressionMethod ), method ) )
			{
				ThrowException.ThrowArgumentOutOfRangeException( "method", method, "The compression method is not a valid CompressionMethod member." );
			}

			m_compressionMethod = method;
			m_compressionLevel = level;
			// Engines are created on the first Read or Write. Until then CanRead and CanWrite
			// report true if the inner stream allows it.
			m_delayedInitialization = true;

			// No use for complex compression stuff if the no-compression CompressionMethod.Stored is specified
			if( !useZlibHeaders )
			{
				// Only the boolean result is kept. Any method or level that WillUseCompression
				// rewrites is not stored back into the fields.
				m_noCompression = !WillUseCompression( ref method, ref level );
			}
		}

		public CompressedStream( Stream inner, Compressor compressor )
			: this( inner, compressor, null )
		{
		}

		public CompressedStream( Stream inner, Decompressor decompressor )
			: this( inner, null, decompressor )
		{
		}

		// Common constructor to all the other public ones.
		public CompressedStream( Stream inner, Compressor compressor, Decompressor decompressor )
		{
			Licenser.VerifyLicense();

			if( inner == null )
				throw new ArgumentNullException( "inner", "The inner stream parameter cannot be null." );

			try
			{
				m_enforceFormatIntegrity = true;
				m_stream = inner;
				m_compressor = compressor;
				m_decompressor = decompressor;
			}
			catch( Exception ex )
			{
				if( ExceptionFilter.IsPublicException( ex ) )
					throw;

				throw new CompressionInternalException( "An unexpected internal failure prevented the CompressedStream object from being initialized properly.", ex );
			}
		}

		/// <summary>
		/// Stored always returns false and forces level Normal. Level None turns any method other
		/// than Deflated or Deflated64 into Stored. The two Deflate methods keep level None and
		/// return true.
		/// </summary>
		static public bool WillUseCompression( ref CompressionMethod method, ref CompressionLevel level )
		{
			if( method == CompressionMethod.Stored )
			{
				level = CompressionLevel.Normal;
				return false;
			}

			if( level == CompressionLevel.None && method != CompressionMethod.Deflated && method != CompressionMethod.Deflated64 )
			{
				// Use the optimal stored options (uses no true compression and skip unneeded stuff)
				method = CompressionMethod.Stored;
				level = CompressionLevel.Normal;
				return false;
			}

			return true;
		}

		/// <summary>
		/// The PPMd header is written to the compressed stream before any compressed data. Write
		/// calls this lazily, right before the first Compress output.
		/// </summary>
		static public ManagedPPMdCompressor SetupPPMdCompression( System.IO.Stream compressedStream, CompressionLevel level )
		{
			int cacheSizeMB;
			byte modelOrder;
			Xceed.Compression.PPMd.ModelRestorationMethod modelRestorationMethod;

			ManagedPPMdCompressor.ComputePPMdOptions( level, out cacheSizeMB, out modelOrder, out modelRestorationMethod );

			ManagedPPMdCompressor.WritePPMdZipHeader( compressedStream, cacheSizeMB, modelOrder, modelRestorationMethod );

			return new ManagedPPMdCompressor( cacheSizeMB, modelOrder, modelRestorationMethod );
		}

		static public ManagedPPMdDecompressor SetupPPMdDecompression( Stream compressedStream )
		{
			int cacheSizeMB;
			byte modelOrder;
			Xceed.Compression.PPMd.ModelRestorationMethod modelRestorationMethod;

			// If no header is read, the decompressor is built with default parameters.
			if( ManagedPPMdDecompressor.ReadPPMdZipHeader( compressedStream, out cacheSizeMB, out modelOrder, out modelRestorationMethod ) )
			{
				try
				{
					return new ManagedPPMdDecompressor( cacheSizeMB, modelOrder, modelRestorationMethod );
				}
				catch( ArgumentOutOfRangeException ex )
				{
					// Out-of-range parameters here come from stream data, so they are reported as
					// a CompressionException rather than as an argument error.
					throw new CompressionException( "Incorrect parameters read from the stream prevented the creation of the PPMd decompression engine. This is usually caused by invalid/corrupt stream data.", ex );
				}
			}
			else
			{
				return new ManagedPPMdDecompressor();
			}
		}

		/// <summary>
		/// Gets the number of bytes read in the inner compressed stream that belong to
		/// what we consider the end of the compressed stream. The value is incremented after
		/// every call to Read.  If the inner stream contains multiple compressed data streams,
		/// this value indicates the offset of the first data of the next compressed data stream.
		///
		/// Note that this value should be reset to 0 after every call to Read(), or otherwise
		/// careful usage of the CompressedStream/Decompressor instances should be done.
		/// </summary>
		public int RemainingOffset
		{
			get
			{
				return m_remainingOffset;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the current CompressedStream is able to read data.
		/// Note that this value is always the same as booth CanWrite since a CompressedStream object supports one operation at a time.
		/// </summary>
		public override bool CanRead
		{
			get
			{
				this.CheckIfDisposed();

				if( m_noCompression )
					return m_stream.CanRead;

				if( !m_stream.CanRead )
					return false;

				if( m_delayedInitialization )
					return true;

				return ( m_decompressor != null );
			}
		}

		/// <summary>
		/// Gets a value indicating whether the current CompressedStream supports seeking.
		/// Will always return false since a CompressedStream object cannot seek.
		/// </summary>
		public override bool CanSeek
		{
			get
			{
				this.CheckIfDisposed();

				return false;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the current CompressedStream is able to write data.
		/// Note that this value is always the same as both CanRead since a CompressedStream object supports one operation at a time.
		/// </summary>
		public override bool CanWrite
		{
			get
			{
				this.CheckIfDisposed();

				if( m_noCompression )
					return m_stream.CanWrite;

				if( !m_stream.CanWrite )
					return false;

				if( m_delayedInitialization )
					return true;

				return ( m_compressor != null );
			}
		}

		/// <summary>
		/// Gets the inner stream associated to this CompressedStream object.
		/// </summary>
		public Stream InnerStream
		{
			get
			{
				return m_stream;
			}
		}

		/// <summary>
		/// Not supported, since a CompressedStream object is not seekable.
		/// </summary>
		public override long Length
		{
			get
			{
				throw new NotSupportedException( "A CompressedStream object is not seekable." );
			}
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException( "A CompressedStream object is not seekable." );
			}
			set
			{
				throw new NotSupportedException( "A CompressedStream object is not seekable." );
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the inner stream will be closed when this CompressedStream object will be closed.
		/// </summary>
		public bool Transient
		{
			get
			{
				this.CheckIfDisposed();

				return m_transient;
			}
			set
			{
				this.CheckIfDisposed();

				m_transient = value;
			}
		}

		/// <summary>
		/// Perform a flush operation on the CompressedStream (does NOT close the stream!)
		/// </summary>
		public override void Flush()
		{
			this.CheckIfDisposed();

			// Since we don't have any knowledge of the file format, we have to rely on the user
			// knowing when to signal the end of the stream.
			// We can't close the stream on writing here, because the same ManagedCompressor
			// could be used to write multiple files by explicitly calling Flush().

			if( !m_noCompression && m_dataWritten && this.CanWrite )
			{
				// Just flush out any pending compressed data into the inner stream
				// before closing it, without adding more data
				this.Write( new byte[ 0 ], 0, 0 );
			}

			m_stream.Flush();
		}

		public override long Seek( long offset, SeekOrigin origin )
		{
			throw new NotSupportedException( "A CompressedStream object is not seekable." );
		}

		public override void SetLength( long value )
		{
			throw new NotSupportedException( "A CompressedStream object is not seekable." );
		}

		/// <summary>
		/// Read on a CompressedStream will decompress data into the buffer and return the number of bytes decompressed into the buffer.
		/// </summary>
		public override int Read( byte[] buffer, int offset, int count )
		{
			this.CheckIfDisposed();

			// Stored mode skips all argument checks and passes the call straight to the inner
			// stream.
			if( m_noCompression )
				return m_stream.Read( buffer, offset, count );

			if( !this.CanRead )
				throw new NotSupportedException( "This CompressedStream object does not support reading or decompressing." );

			if( buffer == null )
				throw new ArgumentNullException( "buffer", "The buffer parameter cannot be null." );

			if( offset < 0 )
				ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );

			if( count < 0 )
				ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

			if( count > buffer.Length - offset )
				ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

			try
			{
				if( m_decompressor == null )
				{
					switch( m_compressionMethod )
					{
						case CompressionMethod.Deflated:
							m_decompressor = new ManagedDeflateDecompressor( m_useZlibHeaders, m_enforceFormatIntegrity );
							break;

						case CompressionMethod.Deflated64:
							m_decompressor = new ManagedDeflate64Decompressor( m_useZlibHeaders, m_enforceFormatIntegrity );
							break;

						case CompressionMethod.BZip2:
							m_decompressor = new ManagedBZip2Decompressor();
							break;

						case CompressionMethod.BWT:
							m_decompressor = new ManagedBZip2Decompressor( ManagedBZip2Decompressor.BlockAlgorithm.BWT );
							break;

						case CompressionMethod.PPMd:
							m_decompressor = SetupPPMdDecompression( m_stream );
							break;

						case CompressionMethod.LZMA:
							m_decompressor = DecompressorFactory.CreateLzmaDecompressor();
							break;

						default:
							throw new CompressionInternalException( "Unknown CompressionMethod value" );
					}
				}

				int totalCount = 0;

				// Output left over from an earlier Decompress call is handed out first. The next
				// compressed chunk is decompressed only when more is needed.
				while( true )
				{
					if( m_decompressedCount > 0 )
					{
						int copyCount = ( count > m_decompressedCount ) ? m_decompressedCount : count;
						if( copyCount > 0 )
						{
							Buffer.BlockCopy( m_decompressed, m_decompressedOffset, buffer, offset, copyCount );
							m_decompressedOffset += copyCount;
							m_decompressedCount -= copyCount;
							offset += copyCount;
							count -= copyCount;
							totalCount += copyCount;

							if( m_decompressedCount == 0 )
							{
								m_decompressed = null;
								m_decompressedOffset = 0;
							}
						}
					}
					else if( m_decompressedCount == 0 )
					{
						m_decompressed = null;
					}

					// If destination buffer is completely filled or there is no more data to decompress, stop here.
					if( count == 0 || m_endOfData )
						break;

					// The inner stream is read again only after the previous chunk is fully fed
					// in. A zero-byte read marks the end of data.
					if( m_compressedCount == 0 )
					{
						m_compressedOffset = 0;

						m_compressedReadCount = m_compressedCount = m_stream.Read( m_compressed, 0, m_compressed.Length );

						// Signals we are at the end of data if we really end up getting no data read
						m_endOfData = ( m_compressedCount == 0 );
					}

					// To be able to maintain reasonable performance, no single call to Decompress() should try to
					// decompress more than 1K of data. If we don't limit the size, the performance will degrade quickly.
					int callCount = ( m_compressedCount <= 1024 ) ? m_compressedCount : 1024;

					int usedCount = 0;
					// The decompressor may set m_endOfData itself when it sees the end of the
					// compressed data.
					m_decompressedCount = m_decompressor.Decompress( m_compressed, m_compressedOffset, callCount, ref m_endOfData, out m_decompressed, out usedCount );

					if( m_endOfData )
					{
						// When writing to several compressed data streams contained in the same Stream object,
						// this is used to record how many bytes were taken out of m_stream from the beginning
						// of the read buffer. If this CompressedStream object was really placed over the given
						// Stream object, this wouldn't be needed.
						m_remainingOffset = ( m_compressedOffset + callCount ) - usedCount;

						// Take remaining bytes of the current buffer into account in the final offset
						m_remainingOffset -= m_compressedReadCount;
					}

					m_compressedOffset += callCount;
					m_compressedCount -= callCount;
				}

				return totalCount;
			}
			catch( System.IO.IOException )
			{
				throw;
			}
			catch( Exception ex )
			{
				if( ExceptionFilter.IsPublicException( ex ) )
					throw;

				throw new CompressionInternalException( ex );
			}
		}

		/// <summary>
		/// Writing on a CompressedStream will compress the buffer given and write the compressed data to the inner stream.
		/// </summary>
		public override void Write( byte[] buffer, int offset, int count )
		{
			this.CheckIfDisposed();

			if( m_noCompression )
			{
				m_stream.Write( buffer, offset, count );
				return;
			}

			if( !this.CanWrite )
				throw new NotSupportedException( "This CompressedStream object does not support writing or compressing." );

			if( buffer == null )
				throw new ArgumentNullException( "buffer", "The buffer parameter cannot be null." );

			if( offset < 0 )
				ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );

			if( count < 0 )
				ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

			if( count > buffer.Length - offset )
				ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

			try
			{
				// Do not create the compressor if no data is going to be written through this object
				if( !m_dataWritten )
					m_dataWritten = ( count > 0 );

				if( m_dataWritten )
				{
					if( m_compressor == null )
					{
						// Create the right one (delayed from constructor until here)
						switch( m_compressionMethod )
						{
							case CompressionMethod.Deflated:
								m_compressor = new ManagedDeflateCompressor( ( int )m_compressionLevel, m_useZlibHeaders );
								break;

							case CompressionMethod.Deflated64:
								m_compressor = new ManagedDeflate64Compressor( ( int )m_compressionLevel, m_useZlibHeaders );
								break;

							case CompressionMethod.BZip2:
								m_compressor = new ManagedBZip2Compressor( ( int )m_compressionLevel );
								break;

							case CompressionMethod.BWT:
								m_compressor = new ManagedBZip2Compressor( ( int )m_compressionLevel, ManagedBZip2Compressor.BlockAlgorithm.BWT );
								break;

							case CompressionMethod.PPMd:
								m_compressor = SetupPPMdCompression( m_stream, m_compressionLevel );
								break;

							case CompressionMethod.LZMA:
								m_compressor = CompressorFactory.CreateLzmaCompressor( m_compressionLevel );
								break;

							default:
								throw new CompressionInternalException( "Unknown CompressionMethod value" );
						}
					}

					byte[] compressed = null;
					// m_endOfData is true only during Dispose, so this is the call that finishes
					// the compressed stream.
					int compressedCount = m_compressor.Compress( buffer, offset, count, m_endOfData, out compressed );
					if( compressedCount > 0 )
						m_stream.Write( compressed, 0, compressedCount );
				}
			}
			catch( System.IO.IOException )
			{
				throw;
			}
			catch( NotSupportedException ex )
			{
				throw new NotSupportedException( "This CompressedStream object does not support writing or compressing.", ex );
			}
			catch( Exception ex )
			{
				if( ExceptionFilter.IsPublicException( ex ) )
					throw;

				throw new CompressionInternalException( ex );
			}
		}

		~CompressedStream()
		{
			this.Dispose( false );
		}

		/// <summary>
		/// The finalizer path only marks the object disposed. The inner stream and the engines are
		/// left alone.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			Exception closingException = null;

			if( !m_disposed )
			{
				try
				{
					if( disposing && m_dataWritten )
					{
						// Must be set before Flush so that its empty Write finalizes the
						// compressed data.
						m_endOfData = true;
						this.Flush();
					}
				}
				catch( NotSupportedException )
				{
					// NotSupportedException would have happened earlier...
					// Do not replace the exception if already caused by NotSupportedException.
					// It's far too common for the layer above the CompressedStream to not ask for
					// writing and so trying to flush and failing with this error anyway.
				}
				catch( Exception ex )
				{
					if( disposing )
					{
						if( ExceptionFilter.IsPublicException( ex ) )
						{
							closingException = ex;
						}
						else
						{
							closingException = new CompressionInternalException( ex );
						}
					}
				}

				if( disposing )
				{
					// When Transient is true the inner stream is left open for the caller.
					if( !m_transient )
						m_stream.Close();

					// IDisposable used since we don't know which one of Compressor/Decompressor (if any) to cleanup

					IDisposable disposable = m_compressor as IDisposable;
					if( disposable != null )
						disposable.Dispose();

					disposable = m_decompressor as IDisposable;
					if( disposable != null )
						disposable.Dispose();

					m_compressor = null;
					m_decompressor = null;
				}

				m_stream = null;

				m_disposed = true;

				// The exception is thrown only after cleanup and after m_disposed is set. A failed
				// close still leaves the object disposed, and a second Dispose does nothing.
				if( closingException != null )
					throw closingException;
			}
		}

		private CompressedStream() // not intended to be used
		{
		}

		private void CheckIfDisposed()
		{
			if( m_disposed )
				throw new ObjectDisposedException( "CompressedStream", "Cannot access a stream once it has been closed." );
		}

		private Stream m_stream;
		private Compressor m_compressor;
		private Decompressor m_decompressor;
		private bool m_delayedInitialization;
		private CompressionMethod m_compressionMethod;
		private CompressionLevel m_compressionLevel;
		private byte[] m_decompressed;
		private int m_decompressedCount;
		private int m_decompressedOffset;
		private byte[] m_compressed = new byte[ m_readSize ];
		private int m_compressedCount;
		private int m_compressedOffset;
		private bool m_endOfData;
		private bool m_transient;
		private bool m_noCompression;
		private byte[] m_remainingBytes = new byte[ 0 ];
		private int m_remainingOffset;
		private int m_compressedReadCount;
		private bool m_enforceFormatIntegrity;
		private bool m_disposed;
		private bool m_dataWritten;
		private bool m_useZlibHeaders;
	}
}
