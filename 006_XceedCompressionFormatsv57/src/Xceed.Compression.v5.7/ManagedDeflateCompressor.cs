/*
 * Wraps the managed zlib deflate engine as a Compressor. The constructor checks the license and
 * sets up one z_stream_s, and each Compress call feeds a slice of the caller's buffer into that
 * same stream and returns the bytes produced in a reusable output buffer. Because the stream and
 * the buffer persist between calls, data must be passed in order, and the last call must have
 * endOfData set. After that call ends the stream, later calls return 0.
 */
using System;
using Xceed.Compression.CompressionEngine.Managed;
using Xceed.Utils.Exceptions;

namespace Xceed.Compression
{
  /// <summary>
  /// Compresses data with the Deflate method (RFC 1951) of the managed zlib engine, as raw
  /// deflate data or, with zlib headers, as a zlib stream (RFC 1950).
  /// </summary>
  internal class ManagedDeflateCompressor : Compressor
  {
    public ManagedDeflateCompressor( int compressionLevel, bool useZlibHeaders )
      : this( compressionLevel, useZlibHeaders, ( int )XZLib.Constant.Z_DEFLATED, ( int )XZLib.Constant.MAX_WBITS, FeatureID.NoFeatureSpecified )
    {
    }

    /// <summary>
    /// Derived types such as the Deflate64 compressor pass their own method, window bits and
    /// license feature through this constructor.
    /// </summary>
    internal ManagedDeflateCompressor( int compressionLevel, bool useZlibHeaders, int method, int windowBits, FeatureID featureId )
    {
      Licenser.VerifyLicense( featureId );

      try
      {
        m_zstream = new z_stream_s();

        // A negative window size asks the engine for raw deflate data, without the zlib header and Adler-32 trailer.
        if( XZLib.DeflateInit2( m_zstream, compressionLevel, method, useZlibHeaders ? windowBits : -windowBits,
          ( int )XZLib.Constant.DEF_MEM_LEVEL, CompressionStrategy.Z_DEFAULT_STRATEGY ) != ReturnCode.Z_OK )
        {
          string detail = String.Format( "Unable to initialize the managed Deflate compression engine. Level: {0}. Method: {1}.", compressionLevel, method );
          throw new CompressionException( detail );
        }
      }
      catch( CompressionException )
      {
        // Compression errors are rethrown as they are, so they are not wrapped by the general
        // handler below.
        throw;
      }
      catch( Exception e )
      {
        // Public exception types pass through unchanged; any other failure is wrapped in
        // CompressionInternalException.
        if( ExceptionFilter.IsPublicException( e ) )
          throw;

        throw new CompressionInternalException( e );
      }
    }

    public override int Compress( byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed )
    {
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
        // The buffer is allocated on the first call only. Its size is at least 64K, or count plus
        // a thousandth plus 64: for count 1,000,000 it is 1,001,064 bytes.
        if( m_compressionBuffer == null )
          m_compressionBuffer = new byte[ Math.Max( 64 * 1024, count + ( count / 1000 ) + 64 ) ];

        // The out parameter is set before the early return below. The same array is handed back on
        // every call, so the caller must copy the bytes before calling again.
        compressed = m_compressionBuffer;

        // Once the compressed data is completed, nothing more is produced.
        if( m_zstream.state == null )
          return 0;

        // No data and no end of data: the caller flushes, the compressed data written so far is completed up to a byte boundary.
        FlushValue flush = endOfData ? FlushValue.Z_FINISH : ( ( count == 0 ) ? FlushValue.Z_SYNC_FLUSH : FlushValue.Z_NO_FLUSH );

        m_zstream.next_in = buffer;
        m_zstream.next_in_index = ( uint )offset;
        m_zstream.avail_in = ( uint )count;

        int compressedCount = 0;

        while( true )
        {
          // A full output buffer is doubled and the bytes written so far are kept. For example, a
          // full 65536-byte buffer grows to 131072.
          if( compressedCount == m_compressionBuffer.Length )
          {
            byte[] incrementCompressionBuffer = new byte[ m_compressionBuffer.Length * 2 ];
            Buffer.BlockCopy( m_compressionBuffer, 0, incrementCompressionBuffer, 0, compressedCount );
            m_compressionBuffer = incrementCompressionBuffer;
          }

          m_zstream.next_out = m_compressionBuffer;
          m_zstream.next_out_index = ( uint )compressedCount;
          m_zstream.avail_out = ( uint )( m_compressionBuffer.Length - compressedCount );

          ReturnCode status = XZLib.Deflate( m_zstream, flush );

          // next_out_index counts from the start of the buffer, so it is the running total of
          // output, not just this pass.
          compressedCount = ( int )m_zstream.next_out_index;

          if( status == ReturnCode.Z_STREAM_END )
          {
            XZLib.DeflateEnd( m_zstream );
            break;
          }

          // Z_BUF_ERROR: nothing left to compress or to flush.
          if( status == ReturnCode.Z_BUF_ERROR )
            break;

          if( status != ReturnCode.Z_OK )
            throw new CompressionException( "Deflate: the compression engine failed (" + status.ToString() + ")." );

          // Without Z_FINISH, the loop stops once all input is consumed and output space remains.
          // With Z_FINISH, it loops until Z_STREAM_END.
          if( flush != FlushValue.Z_FINISH && m_zstream.avail_out != 0 && m_zstream.avail_in == 0 )
            break;
        }

        // This drops the reference to the caller's buffer so it is not held between calls.
        m_zstream.next_in = null;
        m_zstream.next_in_index = 0;

        compressed = m_compressionBuffer;
        return compressedCount;
      }
      catch( CompressionException )
      {
        throw;
      }
      catch( Exception e )
      {
        if( ExceptionFilter.IsPublicException( e ) )
          throw;

        throw new CompressionInternalException( e );
      }
    }

    private z_stream_s m_zstream;
    private byte[] m_compressionBuffer;
  }
}
