/*
 * Round-trips data through ZLibCompressedStream for Deflated and Deflated64, including empty
 * input. It checks the RFC 1950 framing of the Deflated output, so that DeflateStream decodes the
 * body after the two-byte header and the big-endian Adler-32 trailer matches. A flipped checksum
 * bit must make reading raise IOException.
 */
using System;
using System.IO;
using System.IO.Compression;
using Tests.Support;
using Xceed.Compression.Formats;
using Xunit;
using CompressionLevel = Xceed.Compression.CompressionLevel;
using CompressionMethod = Xceed.Compression.CompressionMethod;

namespace Tests.Compression
{
  public class ZLibCompressedStreamTests
  {
    public ZLibCompressedStreamTests()
    {
      Tests.Support.Licensing.Grant();
    }

    [Theory]
    [InlineData( CompressionMethod.Deflated, 400000 )]
    [InlineData( CompressionMethod.Deflated64, 400000 )]
    [InlineData( CompressionMethod.Deflated, 0 )]
    public void RoundTrip( CompressionMethod method, int size )
    {
      byte[] data = CompressionData.Make( size, 20 );

      byte[] compressed = Compress( data, method );

      using( ZLibCompressedStream zlib = new ZLibCompressedStream( new MemoryStream( compressed ), method, CompressionLevel.Level6 ) )
      {
        Assert.Equal( data, CompressionData.ReadAll( zlib ) );
      }
    }

    [Fact]
    public void IsReadByDeflateStreamAfterTheHeaderWithItsAdler32()
    {
      byte[] data = CompressionData.Make( 400000, 21 );

      byte[] compressed = Compress( data, CompressionMethod.Deflated );

      // RFC 1950: CMF 0x78 (deflate, 32K window), a header that is a multiple of 31, the Adler-32 last.
      Assert.Equal( 0x78, compressed[ 0 ] );
      // For example 0x789C is 30876, which is 31 × 996, and the second byte is chosen so that this
      // check holds.
      Assert.Equal( 0, ( ( compressed[ 0 ] << 8 ) | compressed[ 1 ] ) % 31 );
      // The slice skips the two header bytes but still holds the four-byte trailer, so
      // DeflateStream must stop at the final block without using the trailer.
      using( DeflateStream deflate = new DeflateStream( new MemoryStream( compressed, 2, compressed.Length - 2 ), CompressionMode.Decompress ) )
      {
        Assert.Equal( data, CompressionData.ReadAll( deflate ) );
      }
      int end = compressed.Length;
      // Unlike gzip's little-endian CRC, the zlib Adler-32 is stored with its most significant
      // byte first.
      uint adler32 = ( uint )( ( compressed[ end - 4 ] << 24 ) | ( compressed[ end - 3 ] << 16 ) | ( compressed[ end - 2 ] << 8 ) | compressed[ end - 1 ] );
      Assert.Equal( CompressionData.Adler32( data ), adler32 );
    }

    [Fact]
    public void CorruptAdler32IsReported()
    {
      byte[] compressed = Compress( CompressionData.Make( 30000, 22 ), CompressionMethod.Deflated );
      // Flipping the lowest bit of the last byte changes only the checksum's least significant
      // byte, so the Deflate data still decodes, and the mismatch surfaces while ReadAll reads
      // rather than at construction.
      compressed[ compressed.Length - 1 ] ^= 0x01;

      using( ZLibCompressedStream zlib = new ZLibCompressedStream( new MemoryStream( compressed ), CompressionMethod.Deflated, CompressionLevel.Level6 ) )
      {
        Assert.Throws<IOException>( () => CompressionData.ReadAll( zlib ) );
      }
    }

    private static byte[] Compress( byte[] data, CompressionMethod method )
    {
      MemoryStream output = new MemoryStream();

      using( ZLibCompressedStream zlib = new ZLibCompressedStream( output, method, CompressionLevel.Level6 ) )
      {
        // The data is written in two calls split at one third, for example 133333 and then 266667
        // bytes for 400000. For size 0 both calls pass a count of 0.
        zlib.Write( data, 0, data.Length / 3 );
        zlib.Write( data, data.Length / 3, data.Length - data.Length / 3 );
      }

      return output.ToArray();
    }
  }
}
