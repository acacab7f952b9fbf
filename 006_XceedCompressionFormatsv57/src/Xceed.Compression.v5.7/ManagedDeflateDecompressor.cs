/*
 * Decompresses Deflate data handed over in chunks, through one engine state kept across calls.
 * Each Decompress call points the engine at the given bytes and inflates them into an output
 * buffer, which starts at 64 KB and doubles while the engine keeps filling it. It returns that
 * buffer with the count of bytes produced. When the engine reports the stream end, the engine is
 * ended and any bytes past the end are reported as remaining; a call that finds no engine state
 * returns nothing and hands all its bytes back. endOfData is both an input and an output: the
 * caller sets it on the last chunk, and the method sets it once the end is found.
 */
using System;
using Xceed.Compression.CompressionEngine.Managed;
using Xceed.Utils.Exceptions;

namespace Xceed.Compression
{
  /// <summary>
  /// Decompresses Deflate data (RFC 1951) with the managed zlib engine, as raw deflate data or,
  /// with zlib headers, as a zlib stream (RFC 1950) whose Adler-32 is checked.
  /// </summary>
  internal class ManagedDeflateDecompressor : Decompressor
  {
    public ManagedDeflateDecompressor( bool useZlibHeaders, bool enforceFormatIntegrity )
      : this( useZlibHeaders, enforceFormatIntegrity, ( int )XZLib.Constant.Z_DEFLATED, ( int )XZLib.Constant.MAX_WBITS, FeatureID.NoFeatureSpecified )
    {
    }

    /// <summary>
    /// The license check runs before any engine setup. Only a failed InflateInit2 is turned into a
    /// CompressionException here; other errors are passed on or wrapped below.
    /// </summary>
    internal ManagedDeflateDecompressor( bool useZlibHeaders, bool enforceFormatIntegrity, int method, int windowBits, FeatureID featureId )
    {
      Licenser.VerifyLicense( featureId );

      try
      {
        m_enforceFormatIntegrity = enforceFormatIntegrity;
        m_zstream = new z_stream_s();

        // A negative window size asks the engine for raw deflate data, without the zlib header and Adler-32 trailer.
        if( XZLib.InflateInit2( ref m_zstream, method, useZlibHeaders ? windowBits : -windowBits ) != ReturnCode.Z_OK )
        {
          string detail = String.Format( "Unable to initialize the managed Deflate decompression engine. Method: {0}.", method );
          throw new CompressionException( detail );
        }
      }
      catch( CompressionException )
      {
        // Already the library's own error type, so it passes on unchanged instead of being wrapped
        // by the handler below.
        throw;
      }
      catch( Exception e )
      {
        // Exceptions the filter counts as public pass as they are; any other is wrapped as an
        // internal error.
        if( ExceptionFilter.IsPublicException( e ) )
          throw;

        throw new CompressionInternalException( e );
      }
    }

    /// <summary>
    /// The return value is the number of bytes written into decompressed. That array is the
    /// decompressor's own buffer, reused and possibly grown by the next call, and it is null when
    /// nothing was produced. remaining counts the given bytes that follow the end of the stream.
    /// </summary>
    public override int Decompress( byte[] buffer, int offset, int count, ref bool endOfData, out byte[] decompressed, out int remaining )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer", "The buffer parameter cannot be null." );
      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );
      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );
      if( count > buffer.Length - offset )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      decompressed = null;
      remaining = 0;

      // The end of the compressed data was already reached: nothing of the given data belongs to it.
      if( m_zstream.state == null )
      {
        endOfData = true;
        remaining = count;
        return 0;
      }

      // No compressed data at all: an empty stream.
      if( ( count == 0 ) && endOfData && ( m_zstream.total_in == 0 ) )
      {
        // The engine is ended without inflating anything; endOfData stays true and remaining stays
        // 0.
        XZLib.InflateEnd( ref m_zstream );
        return 0;
      }

      int decompressedCount = 0;

      try
      {
        // Allocated on the first call with data and kept across calls; it only grows.
        if( m_decompressionBuffer == null )
          m_decompressionBuffer = new byte[ 64 * 1024 ];

        m_zstream.next_in = buffer;
        m_zstream.next_in_index = ( uint )offset;
        m_zstream.avail_in = ( uint )count;

        bool streamEnd = false;

        while( true )
        {
          // Example: after 65536 bytes fill the buffer, a 131072-byte buffer takes their copy and
          // inflating resumes at index 65536.
          if( decompressedCount == m_decompressionBuffer.Length )
          {
            // The output buffer has been filled and there may be more to decompress
            byte[] incrementDecompressionBuffer = new byte[ m_decompressionBuffer.Length * 2 ];
            Buffer.BlockCopy( m_decompressionBuffer, 0, incrementDecompressionBuffer, 0, decompressedCount );
            m_decompressionBuffer = incrementDecompressionBuffer;
          }

          m_zstream.next_out = m_decompressionBuffer;
          m_zstream.next_out_index = ( uint )decompressedCount;
          m_zstream.avail_out = ( uint )( m_decompressionBuffer.Length - decompressedCount );

          ReturnCode status = XZLib.Inflate( ref m_zstream, FlushValue.Z_NO_FLUSH );

          // The engine advances next_out_index, so it holds the running total of bytes produced in
          // this call.
          decompressedCount = ( int )m_zstream.next_out_index;

          if( status == ReturnCode.Z_STREAM_END )
          {
            streamEnd = true;
            break;
          }

          // Z_BUF_ERROR only means no progress could be made, as when the input is used up, so it
          // is not treated as bad data.
          if( status != ReturnCode.Z_OK && status != ReturnCode.Z_BUF_ERROR )
          {
            string message = ( m_zstream.msg != null ) ? m_zstream.msg : status.ToString();
            throw new CompressionException( "The compressed data is invalid: " + message + "." );
          }

          // Output space left over means all the given data was used.
          if( m_zstream.avail_out != 0 )
            break;
        }

        // avail_in is what the engine did not consume. Example: count 100 and the stream ends
        // after 80 bytes gives remaining 20, the last 20 bytes of the given range.
        if( streamEnd )
        {
          remaining = ( int )m_zstream.avail_in;
          endOfData = true;
          XZLib.InflateEnd( ref m_zstream );
        }
        else if( endOfData && m_enforceFormatIntegrity )
        {
          throw new CompressionException( "The compressed data ended before the end of the compressed stream was reached." );
        }

        // The engine lets go of the caller's buffer so it is not held between calls.
        m_zstream.next_in = null;
        m_zstream.next_in_index = 0;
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

      if( decompressedCount > 0 )
        decompressed = m_decompressionBuffer;

      return decompressedCount;
    }

    private z_stream_s m_zstream;
    private byte[] m_decompressionBuffer;
    private bool m_enforceFormatIntegrity;
  }
}
