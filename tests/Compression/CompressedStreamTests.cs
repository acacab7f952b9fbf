/*
 * Round-trips data through CompressedStream for Stored, Deflated and Deflated64 at several levels
 * and sizes, including empty input. It also checks that System.IO.Compression's DeflateStream and
 * the 7z tool read what it writes and that it reads what they write. Malformed or cut Deflate
 * input must raise CompressionException. The Compress helper writes in uneven chunks with one
 * Flush in the middle, and Decompress reads everything back through a CompressedStream over a
 * MemoryStream.
 */
using System;
using System.IO;
using System.IO.Compression;
using Tests.Support;
using Xceed.Compression;
using Xunit;
using CompressionLevel = Xceed.Compression.CompressionLevel;

namespace Tests.Compression
{
  public class CompressedStreamTests : IDisposable
  {
    /// <summary>
    /// xUnit creates a new instance for each test case, so each test gets its own folder from
    /// NewFolder, and Dispose deletes that folder with its contents.
    /// </summary>
    private readonly string m_folder;

    public CompressedStreamTests()
    {
      Tests.Support.Licensing.Grant();
      m_folder = CompressionData.NewFolder();
    }

    public void Dispose()
    {
      Directory.Delete( m_folder, true );
    }

    [Theory]
    [InlineData( CompressionMethod.Stored, CompressionLevel.Normal, 0 )]
    [InlineData( CompressionMethod.Stored, CompressionLevel.Normal, 100000 )]
    [InlineData( CompressionMethod.Deflated, CompressionLevel.None, 200000 )]
    [InlineData( CompressionMethod.Deflated, CompressionLevel.Lowest, 3000000 )]
    [InlineData( CompressionMethod.Deflated, CompressionLevel.Normal, 0 )]
    [InlineData( CompressionMethod.Deflated, CompressionLevel.Normal, 1000 )]
    [InlineData( CompressionMethod.Deflated, CompressionLevel.Highest, 3000000 )]
    [InlineData( CompressionMethod.Deflated64, CompressionLevel.None, 200000 )]
    [InlineData( CompressionMethod.Deflated64, CompressionLevel.Lowest, 3000000 )]
    [InlineData( CompressionMethod.Deflated64, CompressionLevel.Normal, 1000 )]
    [InlineData( CompressionMethod.Deflated64, CompressionLevel.Highest, 3000000 )]
    public void RoundTrip( CompressionMethod method, CompressionLevel level, int size )
    {
      byte[] data = CompressionData.Make( size, size );

      byte[] compressed = Compress( data, method, level );

      Assert.Equal( data, Decompress( compressed, method ) );
    }

    // Level 0 stores, levels 1 to 3 match fast, the others lazily.
    [Theory]
    [InlineData( CompressionLevel.None )]
    [InlineData( CompressionLevel.Lowest )]
    [InlineData( CompressionLevel.Normal )]
    public void DeflatedIsReadByDeflateStream( CompressionLevel level )
    {
      byte[] data = CompressionData.Make( 1000000, 1 );

      // DeflateStream reads raw Deflate (RFC 1951) with no zlib or gzip framing, so this passes
      // only if CompressedStream's Deflated output has no header or trailer around the blocks.
      using( DeflateStream deflate = new DeflateStream( new MemoryStream( Compress( data, CompressionMethod.Deflated, level ) ), CompressionMode.Decompress ) )
      {
        Assert.Equal( data, CompressionData.ReadAll( deflate ) );
      }
    }

    [Fact]
    public void ReadsWhatDeflateStreamWrites()
    {
      byte[] data = CompressionData.Make( 1000000, 2 );
      MemoryStream compressed = new MemoryStream();

      // Disposing the DeflateStream writes its final block before ToArray is taken, and leaveOpen
      // keeps the MemoryStream open.
      using( DeflateStream deflate = new DeflateStream( compressed, CompressionMode.Compress, true ) )
      {
        deflate.Write( data, 0, data.Length );
      }

      Assert.Equal( data, Decompress( compressed.ToArray(), CompressionMethod.Deflated ) );
    }

    [Fact]
    public void Deflated64ReadsWhat7ZipWrites()
    {
      byte[] data = CompressionData.Make( 1500000, 3 );
      File.WriteAllBytes( Path.Combine( m_folder, "data.bin" ), data );
      CompressionData.Run( m_folder, "7z", "a -tzip -mm=Deflate64 data.zip data.bin" );
      byte[] zip = File.ReadAllBytes( Path.Combine( m_folder, "data.zip" ) );

      // The local file header: signature, method 9 (Deflate64), sizes, then the name and extra field.
      Assert.Equal( 0x04034b50u, BitConverter.ToUInt32( zip, 0 ) );
      Assert.Equal( 9, BitConverter.ToUInt16( zip, 8 ) );
      int compressedSize = BitConverter.ToInt32( zip, 18 );
      // The data follows the 30-byte fixed header, the name and the extra field. For the 8-byte
      // name data.bin and no extra field, it starts at offset 38.
      int dataOffset = 30 + BitConverter.ToUInt16( zip, 26 ) + BitConverter.ToUInt16( zip, 28 );
      byte[] compressed = new byte[ compressedSize ];
      Array.Copy( zip, dataOffset, compressed, 0, compressedSize );

      Assert.Equal( data, Decompress( compressed, CompressionMethod.Deflated64 ) );
    }

    [Theory]
    [InlineData( CompressionLevel.Lowest )]
    [InlineData( CompressionLevel.Highest )]
    public void Deflated64IsReadBy7Zip( CompressionLevel level )
    {
      byte[] data = CompressionData.Make( 1500000, 4 );
      byte[] compressed = Compress( data, CompressionMethod.Deflated64, level );
      File.WriteAllBytes( Path.Combine( m_folder, "ours.zip" ), CompressionData.ZipOfOneEntry( "data.bin", 9, 0, data, compressed ) );

      // x extracts with paths into the folder out under m_folder, because -o takes the folder with
      // no space, and -y answers yes to any prompt.
      CompressionData.Run( m_folder, "7z", "x -y -oout ours.zip" );

      Assert.Equal( data, File.ReadAllBytes( Path.Combine( m_folder, "out", "data.bin" ) ) );
    }

    /// <summary>
    /// Deflate reads bits from the lowest first. In 0x05, bit 0 sets BFINAL and the next two bits
    /// give type 2 (dynamic), and HLIT from the top five bits is 0. The low five bits of 0x1e then
    /// give HDIST 30, which means 31 distance codes.
    /// </summary>
    [Theory]
    [InlineData( new byte[] { 0x07, 0x00 } )]                         // a final block of the reserved type 3
    [InlineData( new byte[] { 0x01, 0x05, 0x00, 0x05, 0x00, 0x41 } )] // a stored block whose length complement is wrong
    [InlineData( new byte[] { 0x05, 0x1e, 0x00, 0x00 } )]             // a dynamic block with 31 distance codes, Deflate64's only
    public void InvalidDeflateDataIsReported( byte[] compressed )
    {
      Assert.Throws<CompressionException>( () => Decompress( compressed, CompressionMethod.Deflated ) );
    }

    [Fact]
    public void TruncatedDeflateDataIsReported()
    {
      byte[] compressed = Compress( CompressionData.Make( 100000, 5 ), CompressionMethod.Deflated, CompressionLevel.Normal );
      // Keeping half the bytes ends the input before the final block, so the decoder runs out of
      // data mid-stream and this case requires an exception rather than the shorter output.
      Array.Resize( ref compressed, compressed.Length / 2 );

      Assert.Throws<CompressionException>( () => Decompress( compressed, CompressionMethod.Deflated ) );
    }

    private static byte[] Compress( byte[] data, CompressionMethod method, CompressionLevel level )
    {
      MemoryStream output = new MemoryStream();

      using( CompressedStream compressed = new CompressedStream( output, method, level ) )
      {
        // Chunks of several sizes, and a flush in the middle.
        int offset = 0;
        int chunk = 1;

        while( offset < data.Length )
        {
          int count = Math.Min( chunk, data.Length - offset );
          compressed.Write( data, offset, count );
          offset += count;
          // The chunk sizes run 1, 8, 57, 400, 2801, 19608, 37254 and so on, and always stay
          // between 1 and 100003, so the writes cover both tiny and large calls.
          chunk = ( chunk * 7 ) % 100003 + 1;

          // Flush runs exactly once, on the write that carries offset past the midpoint. For 1000
          // bytes the offsets run 1, 9, 66, 466, 1000, so Flush follows the last write.
          if( offset > data.Length / 2 && offset - count <= data.Length / 2 )
            compressed.Flush();
        }
      }

      return output.ToArray();
    }

    private static byte[] Decompress( byte[] compressed, CompressionMethod method )
    {
      using( CompressedStream decompressed = new CompressedStream( new MemoryStream( compressed ), method, CompressionLevel.Normal ) )
      {
        return CompressionData.ReadAll( decompressed );
      }
    }
  }
}
