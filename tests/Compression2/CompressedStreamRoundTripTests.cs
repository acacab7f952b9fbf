/*
 * Round-trips generated data through CompressedStream for each method and level, and checks how
 * decoding fails. MakeData builds repeatable input. Compress writes it in 40000-byte pieces with
 * one flush after the second piece, and the two Decompress helpers read it back, either by method
 * or through a Decompressor the caller builds. The other test classes reuse these helpers. The
 * tests assert byte-for-byte equality, a size bound on compressible input, where decoding stops
 * inside a longer stream, and that truncated, corrupted or mismatched input raises
 * CompressionException.
 */
using System;
using System.IO;
using Xceed.Compression;
using Xceed.Compression.LZMA;
using Xunit;

namespace Tests.Compression2
{
  public class CompressedStreamRoundTripTests
  {
    public CompressedStreamRoundTripTests()
    {
      // Called from the constructor, so it runs before every test, since xUnit builds a new
      // instance for each test.
      Tests.Support.Licensing.Grant();
    }

    // Text-like data with repeats, random noise, or one long run of a single byte.
    internal static byte[] MakeData( int size, int kind )
    {
      // Seeding with size + kind makes each pair give the same bytes on every run. For example,
      // size 5000 and kind 0 always use seed 5000, so a failing case can be repeated.
      Random random = new Random( size + kind );
      byte[] data = new byte[ size ];
      string words = "compressed stream block sort huffman model range coder ";

      for( int i = 0; i < size; i++ )
      {
        // Kind 0 steps through the word list by 7 plus a random 0 to 2, which gives text with many
        // repeats. Kind 1 is uniform random bytes. Any other kind, 2 in these tests, gives all
        // 'z'.
        if( kind == 0 )
          data[ i ] = ( byte )words[ ( i * 7 + random.Next( 3 ) ) % words.Length ];
        else if( kind == 1 )
          data[ i ] = ( byte )random.Next( 256 );
        else
          data[ i ] = ( byte )'z';
      }

      return data;
    }

    internal static byte[] Compress( CompressionMethod method, CompressionLevel level, byte[] data )
    {
      MemoryStream compressed = new MemoryStream();

      using( CompressedStream stream = new CompressedStream( compressed, method, level ) )
      {
        stream.Transient = true;

        // Several writes, so that the coders get their input in pieces, and a flush between.
        for( int offset = 0; offset < data.Length; offset += 40000 )
        {
          // Math.Min trims the last piece: 250000 bytes go in as six pieces of 40000 and one of
          // 10000. Empty input makes no Write call at all.
          stream.Write( data, offset, Math.Min( 40000, data.Length - offset ) );

          // The flush happens once, after the pieces at offsets 0 and 40000, so only inputs over
          // 40000 bytes get a flush in mid-stream.
          if( offset == 40000 )
            stream.Flush();
        }
      }

      // ToArray works even if disposing the CompressedStream closed the MemoryStream beneath it.
      return compressed.ToArray();
    }

    internal static byte[] Decompress( Stream compressed, Decompressor decompressor )
    {
      MemoryStream output = new MemoryStream();

      using( CompressedStream stream = new CompressedStream( compressed, decompressor ) )
        stream.CopyTo( output );

      return output.ToArray();
    }

    internal static byte[] Decompress( CompressionMethod method, byte[] compressed )
    {
      MemoryStream output = new MemoryStream();

      // Reading passes CompressionLevel.Normal whatever level was used to write, so the Lowest and
      // Highest round trips also check that this level argument does not stop the decoding.
      using( CompressedStream stream = new CompressedStream( new MemoryStream( compressed ), method, CompressionLevel.Normal ) )
        stream.CopyTo( output );

      return output.ToArray();
    }

    [Theory]
    [InlineData( CompressionMethod.BZip2, CompressionLevel.Lowest, 250000, 0 )]
    [InlineData( CompressionMethod.BZip2, CompressionLevel.Highest, 1200000, 2 )]
    [InlineData( CompressionMethod.BZip2, CompressionLevel.Normal, 0, 0 )]
    [InlineData( CompressionMethod.BWT, CompressionLevel.Lowest, 150000, 1 )]
    [InlineData( CompressionMethod.BWT, CompressionLevel.Highest, 5000, 0 )]
    [InlineData( CompressionMethod.PPMd, CompressionLevel.Lowest, 100000, 0 )]
    [InlineData( CompressionMethod.PPMd, CompressionLevel.Normal, 300000, 1 )]
    [InlineData( CompressionMethod.PPMd, CompressionLevel.Highest, 20000, 2 )]
    [InlineData( CompressionMethod.PPMd, CompressionLevel.Normal, 0, 0 )]
    [InlineData( CompressionMethod.LZMA, CompressionLevel.Lowest, 300000, 1 )]
    [InlineData( CompressionMethod.LZMA, CompressionLevel.Normal, 500000, 0 )]
    [InlineData( CompressionMethod.LZMA, CompressionLevel.Highest, 1000000, 2 )]
    [InlineData( CompressionMethod.LZMA, CompressionLevel.Normal, 0, 0 )]
    public void RoundTrip( CompressionMethod method, CompressionLevel level, int size, int kind )
    {
      byte[] data = MakeData( size, kind );
      byte[] compressed = Compress( method, level, data );

      // Random data (kind 1) is left out of the size check. The empty case passes through size ==
      // 0, since 0 < 0 would fail.
      if( kind != 1 )
        Assert.True( compressed.Length < data.Length / 2 || size == 0 );

      Assert.Equal( data, Decompress( method, compressed ) );
    }

    [Theory]
    [InlineData( CompressionMethod.BZip2 )]
    [InlineData( CompressionMethod.PPMd )]
    [InlineData( CompressionMethod.LZMA )]
    public void EndOfDataIsFoundBeforeWhatFollows( CompressionMethod method )
    {
      byte[] data = MakeData( 70000, 0 );
      byte[] compressed = Compress( method, CompressionLevel.Normal, data );

      // Other bytes follow the compressed data, as a zip's data descriptor and headers do.
      MemoryStream inner = new MemoryStream();
      inner.Write( compressed, 0, compressed.Length );
      // Random trailing bytes mean any read past the end of the compressed data shows up in the
      // position check below.
      inner.Write( MakeData( 5000, 1 ), 0, 5000 );
      inner.Position = 0;

      // LZMA of unknown sizes, as the zip reader reads an item with a data descriptor.
      CompressedStream stream = ( method == CompressionMethod.LZMA )
        ? new CompressedStream( inner, DecompressorFactory.CreateLzmaDecompressor( -1, -1, LZMAHeaderType.Headerless ) )
        : new CompressedStream( inner, method, CompressionLevel.Normal );

      using( stream )
      {
        MemoryStream output = new MemoryStream();
        stream.CopyTo( output );

        Assert.Equal( data, output.ToArray() );
        // Inner position plus RemainingOffset must equal the compressed length, so RemainingOffset
        // accounts for any bytes the decoder read beyond the end of its data.
        Assert.Equal( compressed.Length, inner.Position + stream.RemainingOffset );
      }
    }

    [Fact]
    public void BwtLeavesOutTheSignatureAndTheCrcs()
    {
      byte[] data = MakeData( 10000, 0 );
      byte[] bzip2 = Compress( CompressionMethod.BZip2, CompressionLevel.Normal, data );
      byte[] bwt = Compress( CompressionMethod.BWT, CompressionLevel.Normal, data );

      // "BZh6" then the block magic; BWT starts at the level digit, and has no block CRC
      // (4 bytes) or stream CRC (4 bytes): 11 bytes less in all.
      Assert.Equal( "BZh6", System.Text.Encoding.ASCII.GetString( bzip2, 0, 4 ) );
      Assert.Equal( ( byte )'6', bwt[ 0 ] );
      Assert.Equal( bzip2.Length - 11, bwt.Length );

      // Each form is read only as itself.
      Assert.Throws<CompressionException>( () => Decompress( CompressionMethod.BZip2, bwt ) );
      Assert.Throws<CompressionException>( () => Decompress( CompressionMethod.BWT, bzip2 ) );
    }

    [Theory]
    [InlineData( CompressionMethod.PPMd )]
    [InlineData( CompressionMethod.LZMA )]
    public void TruncatedDataIsReported( CompressionMethod method )
    {
      byte[] compressed = Compress( method, CompressionLevel.Normal, MakeData( 100000, 0 ) );
      // Keeping the first half leaves the start of the stream intact, so the failure comes from
      // running out of input partway through.
      byte[] truncated = new byte[ compressed.Length / 2 ];
      Array.Copy( compressed, truncated, truncated.Length );

      Assert.Throws<CompressionException>( () => Decompress( method, truncated ) );
    }

    [Fact]
    public void CorruptBZip2BlockFailsItsCrc()
    {
      byte[] compressed = Compress( CompressionMethod.BZip2, CompressionLevel.Normal, MakeData( 100000, 0 ) );

      // The block's stored CRC follows the 4-byte header and the 6-byte block magic.
      compressed[ 10 ] ^= 0x55;

      // Offset 10 is 4 + 6, the first byte of that stored CRC. The compressed data itself is
      // untouched, so the exception has to come from the CRC check.
      Assert.Throws<CompressionException>( () => Decompress( CompressionMethod.BZip2, compressed ) );
    }
  }
}
