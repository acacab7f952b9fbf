/*
 * Decompresses zip LZMA data handed over in chunks. The bytes collect in an input stream that the
 * LzmaStream reads from. Decode first takes the 9-byte header, then creates the decoder once
 * enough input is buffered. Unless endOfData is set, each call decodes only as much output as the
 * buffered input surely covers, so the decoder does not run out of input in the middle of a
 * symbol. The end is found by the end marker or at the uncompressed size. A known compressed size
 * decides how many given bytes lie past it.
 */
using System;
using SharpCompress.Compressors.LZMA;
using Xceed.Compression.Coder;
using Xceed.Compression.LZMA;
using Xceed.Utils.Exceptions;

namespace Xceed.Compression
{
  /// <summary>
  /// The LZMA decompressor: reads the zip LZMA header, then hands the decoding to
  /// SharpCompress's LzmaStream.
  /// </summary>
  internal class ManagedLzmaDecompressor : Decompressor, IDisposable
  {
    /// <summary>
    /// Version (2 bytes) and properties size (2 bytes), then the 5 properties: 9 bytes.
    /// </summary>
    private const int HeaderSize = 4 + ManagedLzmaCompressor.PropertiesSize;

    // The range decoder reads 5 bytes to start.
    private const int RangeDecoderStartSize = 5;

    // The most compressed bytes one LZMA symbol (a literal or a match) can take: one byte per
    // bit decoded at most, and a match decodes fewer than 64 bits.
    private const int MaxInputPerSymbol = 64;

    public ManagedLzmaDecompressor( long compressedSize, long uncompressedSize, LZMAHeaderType headerType )
    {
      Licenser.VerifyLicense( FeatureID.LZMA );

      m_compressedSize = compressedSize;
      m_uncompressedSize = uncompressedSize;
      // A negative uncompressed size means it is unknown, so decoding runs until the end marker.
      m_untilEndMarker = ( headerType == LZMAHeaderType.EndMarker ) || ( uncompressedSize < 0 );
      m_input = new CoderInputStream();
      m_decoded = new byte[ 65536 ];
    }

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

      try
      {
        // Each call gets a new output stream; only the returned count of bytes in its buffer is
        // the result.
        CoderOutputStream output = new CoderOutputStream( 0 );

        if( !m_ended )
        {
          m_input.Append( buffer, offset, count );
          m_received += count;

          this.Decode( endOfData, output );
        }

        if( m_ended )
        {
          endOfData = true;
          // Example: compressedSize 1000 and 1100 bytes received gives remaining 100. With no
          // known size, the buffered bytes the decoder has not read are returned.
          remaining = ( m_compressedSize >= 0 ) ? ( int )( m_received - m_compressedSize ) : m_input.Available;
        }
        else
        {
          remaining = 0;
        }

        decompressed = output.GetBuffer();
        return ( int )output.Length;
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

    public void Dispose()
    {
      m_lzma = null;
      m_input = null;
    }

    /// <summary>
    /// Works in three stages across calls: header, decoder creation, then decoding. An early return
    /// keeps the buffered bytes for the next call.
    /// </summary>
    private void Decode( bool endOfData, CoderOutputStream output )
    {
      if( m_properties == null )
      {
        // Waits for the whole header. At endOfData, zero bytes means an empty stream, while a
        // partial header is an error.
        if( m_input.Available < HeaderSize )
        {
          if( !endOfData )
            return;

          if( m_input.Available > 0 )
            throw new CompressionException( "The LZMA data ends within its header." );

          // No data at all.
          m_ended = true;
          return;
        }

        byte[] header = new byte[ HeaderSize ];
        m_input.Read( header, 0, HeaderSize );

        // Bytes 2 and 3 must give the properties size 5; the version bytes 0 and 1 are not
        // checked.
        if( ( header[ 2 ] | ( header[ 3 ] << 8 ) ) != ManagedLzmaCompressor.PropertiesSize )
          throw new CompressionException( "The LZMA header gives an unexpected properties size." );

        m_properties = new byte[ ManagedLzmaCompressor.PropertiesSize ];
        Array.Copy( header, 4, m_properties, 0, m_properties.Length );
      }

      if( m_lzma == null )
      {
        // Waits until 5 + 64 = 69 bytes are buffered, so that the range decoder's start bytes and
        // one full symbol are in hand.
        if( !endOfData && m_input.Available < RangeDecoderStartSize + MaxInputPerSymbol )
          return;

        // Both sizes are passed as -1; the loop below keeps the limits itself.
        m_lzma = new LzmaStream( m_properties, m_input, -1, -1 );
      }

      while( true )
      {
        long wanted = m_decoded.Length;

        // With a known size, the request stops at the bytes still due; 0 means the size is
        // reached.
        if( !m_untilEndMarker )
          wanted = Math.Min( wanted, m_uncompressedSize - m_produced );

        if( wanted > 0 && !endOfData )
        {
          // Keeps a 64-byte margin and allows 64 input bytes per output byte. Example: 1000 bytes
          // buffered gives (1000 - 64) / 64 = 14 bytes.
          wanted = Math.Min( wanted, ( m_input.Available - MaxInputPerSymbol ) / MaxInputPerSymbol );

          if( wanted <= 0 )
            return;
        }

        int decodedCount = 0;

        // A read error is passed on only if the decoder stayed within the input; otherwise the
        // check below reports the truncation instead.
        try
        {
          if( wanted > 0 )
            decodedCount = m_lzma.Read( m_decoded, 0, ( int )wanted );
        }
        catch( Exception )
        {
          // Past the end of the input, the decoder only meets garbage.
          if( m_input.Overrun == 0 )
            throw;
        }

        if( m_input.Overrun > 0 )
          throw new CompressionException( "The LZMA data ends before its end." );

        output.Write( m_decoded, 0, decodedCount );
        m_produced += decodedCount;

        // Fewer bytes than asked means the decoder stopped at the end marker; a request of 0 means
        // the size was reached.
        if( decodedCount < wanted || wanted == 0 )
        {
          // The end marker, or the uncompressed size, is reached. With a known compressed
          // size, the end is where it says, once all of it has come.
          if( m_compressedSize < 0 || m_received >= m_compressedSize || endOfData )
            m_ended = true;

          return;
        }
      }
    }

    private long m_compressedSize;
    private long m_uncompressedSize;
    private bool m_untilEndMarker;
    private CoderInputStream m_input;
    private byte[] m_decoded;
    private byte[] m_properties;
    private LzmaStream m_lzma;
    /// <summary>
    /// Total compressed bytes given over all calls, compared with m_compressedSize.
    /// </summary>
    private long m_received;
    /// <summary>
    /// Total bytes decoded, compared with m_uncompressedSize.
    /// </summary>
    private long m_produced;
    private bool m_ended;
  }
}
