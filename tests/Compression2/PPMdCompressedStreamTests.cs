/*
 * Tests PPMdCompressedStream on its own: the streaming constructors, the static Compress and
 * Decompress helpers, the header it writes, and its refusal of a header that differs.
 */
using System;
using System.IO;
using Xceed.Compression;
using Xceed.Compression.Formats;
using Xceed.Compression.PPMd;
using Xunit;

namespace Tests.Compression2
{
  public class PPMdCompressedStreamTests
  {
    public PPMdCompressedStreamTests()
    {
      Tests.Support.Licensing.Grant();
    }

    [Fact]
    public void RoundTripWithHeader()
    {
      byte[] data = CompressedStreamRoundTripTests.MakeData( 150000, 0 );
      MemoryStream compressed = new MemoryStream();

      // The 3 and 6 show up in the header below as 3 MB and order 6.
      using( PPMdCompressedStream stream = new PPMdCompressedStream( compressed, 3, 6, ModelRestorationMethod.Restart ) )
      {
        stream.Write( data, 0, 100000 );
        stream.Write( data, 100000, 50000 );
      }

      byte[] bytes = compressed.ToArray();

      // Signature 0x84ACAF8F, variant I, then the zip PPMd header: order 6, 3 MB, restart.
      Assert.Equal( new byte[] { 0x8F, 0xAF, 0xAC, 0x84, ( byte )( 'I' - 'A' ), 0x25, 0x00 }, new ArraySegment<byte>( bytes, 0, 7 ) );
      Assert.True( bytes.Length < data.Length / 2 );

      MemoryStream output = new MemoryStream();

      using( PPMdCompressedStream stream = new PPMdCompressedStream( new MemoryStream( bytes ) ) )
        stream.CopyTo( output );

      Assert.Equal( data, output.ToArray() );
    }

    [Fact]
    public void StaticCompressAndDecompress()
    {
      byte[] data = CompressedStreamRoundTripTests.MakeData( 80000, 0 );
      byte[] compressed = PPMdCompressedStream.Compress( data );

      Assert.Equal( data, PPMdCompressedStream.Decompress( compressed ) );
      Assert.Equal( new byte[ 0 ], PPMdCompressedStream.Decompress( PPMdCompressedStream.Compress( data, 10, 0 ) ) );
    }

    [Theory]
    [InlineData( 0 )] // signature
    [InlineData( 4 )] // variant
    public void ForeignHeaderIsRefused( int index )
    {
      byte[] compressed = PPMdCompressedStream.Compress( CompressedStreamRoundTripTests.MakeData( 1000, 0 ) );
      // Flipping the low bit changes either the first signature byte or the variant byte.
      compressed[ index ] ^= 0x01;

      // A wrong header surfaces as IOException rather than CompressionException.
      Assert.Throws<IOException>( () => PPMdCompressedStream.Decompress( compressed ) );
    }
  }
}
