using System;
using System.IO;
using Xceed.Compression;
using Xceed.Compression.Internal;
using Xceed.Utils.Streams;

namespace Xceed.Compression.Formats
{
  /// <summary>
  /// The ZLibCompressedStream allows data to be read and written using the ZLib compression
  /// format (RFC 1950): a two byte header, the compressed data and the Adler-32 checksum of the
  /// uncompressed data.
  /// </summary>
  public class ZLibCompressedStream : FormattedCompressedStream
  {
    private const int FooterLength = 4;

    private CompressionMethod m_method;
    private CompressionLevel m_level;
    private SlidingWindowStream m_slidingWindowStream;
    private CompressedStream m_compressedStream;
    private ChecksumStream m_checksumStream;
    private bool m_dataWritten;

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ZLibCompressedStream"/> for reading or writing
    /// using the specified compression parameters.
    /// </summary>
    /// <param name="inner">The inner stream, i.e. the stream containing 
    /// the compressed data for reading or the stream that will receive 
    /// the compressed data in write mode.</param>
    /// <param name="method">The <see name="CompressionMethod"/> used for compression: Deflated or Deflated64.</param>
    /// <param name="level">The <see name="CompressionLevel"/> to use for compression.</param>
    public ZLibCompressedStream( Stream inner, CompressionMethod method, CompressionLevel level )
      : this( new SlidingWindowStream( inner ), method, level )
    {
    }

    // The sliding window lets the footer be read after the deflate data, even though the
    // decompression reads ahead of the end of that data.
    private ZLibCompressedStream( SlidingWindowStream slidingWindowStream, CompressionMethod method, CompressionLevel level )
      : base( slidingWindowStream )
    {
      Licenser.VerifyLicense();

      if( ( method != CompressionMethod.Deflated ) && ( method != CompressionMethod.Deflated64 ) )
        throw new NotSupportedException( "Only the Deflated and Deflated64 compression methods are supported by the ZLibCompressedStream." );

      m_slidingWindowStream = slidingWindowStream;
      m_method = method;
      m_level = level;
    }

    #endregion

    #region FormattedCompressedStream Overrides

    protected override void Reset()
    {
      if( m_checksumStream != null )
      {
        // The m_compressedStream is closed at the same time.
        m_checksumStream.Close();
        m_checksumStream = null;
        m_compressedStream = null;
      }

      base.Reset();
    }

    protected override Stream ReadHeader( Stream stream )
    {
      CompressionMethod method;

      if( !ZLibHeader.Read( stream, out method ) )
      {
        // No more data: nothing to decompress.
        return new TransientStream( stream );
      }

      m_compressedStream = new CompressedStream( stream, method, m_level + 128 );

      // Transient the CompressedStream since the ChecksumStream manages its disposal.
      m_compressedStream.Transient = true;

      m_checksumStream = new ChecksumStream( m_compressedStream, ChecksumType.Adler32 );

      return m_checksumStream;
    }

    protected override Stream WriteHeader( Stream stream )
    {
      ZLibHeader.Write( stream, m_method, m_level );

      CompressedStream compressedStream = new CompressedStream( stream, m_method, m_level + 128 );

      // Transient the CompressedStream since the ChecksumStream manages its disposal.
      compressedStream.Transient = true;

      return new ChecksumStream( compressedStream, ChecksumType.Adler32 );
    }

    protected override void ReadFooter( Stream stream )
    {
      if( m_compressedStream != null )
      {
        // The decompression reads ahead of the end of the deflate data: go back to its end.
        m_slidingWindowStream.SeekFromCurrentPosition( m_compressedStream.RemainingOffset );

        byte[] footer = new byte[ FooterLength ];
        int offset = 0;

        while( offset < FooterLength )
        {
          int bytesRead = m_slidingWindowStream.Read( footer, offset, FooterLength - offset );

          if( bytesRead == 0 )
            throw new IOException( "Unexpected end of stream reached before reading the ZLib footer." );

          offset += bytesRead;
        }

        // The Adler-32 checksum of the uncompressed data, most significant byte first.
        int adler32 = ( footer[ 0 ] << 24 ) | ( footer[ 1 ] << 16 ) | ( footer[ 2 ] << 8 ) | footer[ 3 ];

        if( adler32 != m_checksumStream.Checksum )
          throw new IOException( "The calculated checksum differs from the stored checksum." );
      }

      this.Reset();
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      base.Write( buffer, offset, count );

      if( count > 0 )
        m_dataWritten = true;
    }

    protected override void WriteFooter( Stream stream )
    {
      ChecksumStream checksumStream = this.InnerStream as ChecksumStream;

      // Without data, no compressed data was written: the deflate data still needs its final, empty block.
      if( !m_dataWritten )
        stream.Write( new byte[] { 0x03, 0x00 }, 0, 2 );
      uint adler32 = ( uint )checksumStream.Checksum;

      byte[] footer = new byte[ FooterLength ];
      footer[ 0 ] = ( byte )( adler32 >> 24 );
      footer[ 1 ] = ( byte )( adler32 >> 16 );
      footer[ 2 ] = ( byte )( adler32 >> 8 );
      footer[ 3 ] = ( byte )adler32;

      stream.Write( footer, 0, FooterLength );
    }

    #endregion
  }
}
