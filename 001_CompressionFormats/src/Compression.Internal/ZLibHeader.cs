using System;
using System.IO;
using Xceed.Compression;

namespace Xceed.Compression.Internal
{
  /// <summary>
  /// The two bytes that open a zlib stream (RFC 1950): CMF, the compression method and window
  /// size, and FLG, the compression level and the check bits.
  /// </summary>
  internal class ZLibHeader
  {
    private ZLibHeader()
    {
    }

    /// <summary>
    /// Writes the header of a zlib stream compressed with method at level.
    /// </summary>
    public static void Write( Stream stream, CompressionMethod method, CompressionLevel level )
    {
      // Deflate (CM 8) uses a 32K window (CINFO 7); Deflate64 is method 9 with a 64K window.
      int cmf = ( method == CompressionMethod.Deflated64 ) ? 0x89 : 0x78;

      int levelFlags;

      if( ( int )level < 2 )
      {
        levelFlags = 0;   // fastest
      }
      else if( ( int )level < 6 )
      {
        levelFlags = 1;   // fast
      }
      else if( ( int )level == 6 )
      {
        levelFlags = 2;   // default
      }
      else
      {
        levelFlags = 3;   // maximum compression
      }

      int flg = levelFlags << 6;
      flg += 31 - ( ( cmf << 8 ) + flg ) % 31;

      stream.WriteByte( ( byte )cmf );
      stream.WriteByte( ( byte )flg );
    }

    /// <summary>
    /// Reads the header of a zlib stream and returns its compression method. Returns false when
    /// the stream has no more data.
    /// </summary>
    public static bool Read( Stream stream, out CompressionMethod method )
    {
      method = CompressionMethod.Deflated;

      byte[] header = new byte[ 2 ];
      int offset = 0;
      int bytesRead;

      while( ( offset < header.Length ) && ( ( bytesRead = stream.Read( header, offset, header.Length - offset ) ) > 0 ) )
      {
        offset += bytesRead;
      }

      if( offset == 0 )
        return false;

      if( offset < header.Length )
        throw new IOException( "There is not enough data in the stream for the ZLib header." );

      int cmf = header[ 0 ];
      int flg = header[ 1 ];

      if( ( ( cmf << 8 ) + flg ) % 31 != 0 )
        throw new IOException( "The compressed data contains an invalid ZLib header check." );

      switch( cmf & 0x0f )
      {
        case 8:
          if( ( cmf >> 4 ) > 7 )
            throw new IOException( "The compressed data contains an invalid ZLib window size." );

          method = CompressionMethod.Deflated;
          break;

        case 9:
          method = CompressionMethod.Deflated64;
          break;

        default:
          throw new NotSupportedException( "An attempt was made to use an unsupported compression method. " +
            "Only Deflate and Deflate64 are supported by the ZLibCompressedStream." );
      }

      if( ( flg & 0x20 ) != 0 )
        throw new NotSupportedException( "The compressed data requires a preset dictionary, which the ZLibCompressedStream does not support." );

      return true;
    }
  }
}
