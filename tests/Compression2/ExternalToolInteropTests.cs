/*
 * Checks that data written by CompressedStream is read by the external bzip2 and 7z command-line
 * tools, and that what those tools write is read back. Each test instance works in its own
 * temporary folder: the constructor creates it, Dispose deletes it with its content,
 * CompressionData.Run runs a tool there, and PathOf names files inside it. Input and compression
 * come from the round-trip test helpers, so the data matches what those tests use.
 */
using System;
using System.IO;
using Tests.Support;
using Xceed.Compression;
using Xceed.Compression.LZMA;
using Xunit;

namespace Tests.Compression2
{
  // BZip2 against Debian's bzip2; PPMd and LZMA, as zip items hold them, against 7-Zip.
  public class ExternalToolInteropTests : IDisposable
  {
    public ExternalToolInteropTests()
    {
      Tests.Support.Licensing.Grant();
      Directory.CreateDirectory( m_folder );
    }

    public void Dispose()
    {
      // The recursive delete also removes every file the tools wrote.
      Directory.Delete( m_folder, true );
    }

    private string PathOf( string name )
    {
      return Path.Combine( m_folder, name );
    }

    [Theory]
    [InlineData( CompressionLevel.Lowest, 350000 )]
    [InlineData( CompressionLevel.Highest, 1000000 )]
    public void BZip2IsReadByBzip2AndReadsIt( CompressionLevel level, int size )
    {
      byte[] data = CompressedStreamRoundTripTests.MakeData( size, 0 );

      byte[] ours = CompressedStreamRoundTripTests.Compress( CompressionMethod.BZip2, level, data );
      File.WriteAllBytes( PathOf( "ours.bz2" ), ours );
      // -d -k decompresses and keeps the input, so bzip2 writes "ours", the name without .bz2,
      // beside it.
      CompressionData.Run( m_folder, "bzip2", "-d -k " + PathOf( "ours.bz2" ) );
      Assert.Equal( data, File.ReadAllBytes( PathOf( "ours" ) ) );

      File.WriteAllBytes( PathOf( "theirs" ), data );
      // The level's integer value is passed as bzip2's -N option. bzip2 replaces "theirs" with
      // "theirs.bz2", which is read next.
      CompressionData.Run( m_folder, "bzip2", "-" + ( int )level + " " + PathOf( "theirs" ) );
      byte[] theirs = File.ReadAllBytes( PathOf( "theirs.bz2" ) );
      Assert.Equal( data, CompressedStreamRoundTripTests.Decompress( CompressionMethod.BZip2, theirs ) );

      // Written in one piece (no flush ending a block early), the data gets the same blocks,
      // sort and tables as bzip2's: the very same bytes.
      MemoryStream single = new MemoryStream();

      using( CompressedStream stream = new CompressedStream( single, CompressionMethod.BZip2, level ) )
        stream.Write( data, 0, data.Length );

      // Equal byte arrays only come from matching block splits, so the single Write call avoids
      // the flush that Compress makes after 80000 bytes.
      Assert.Equal( theirs, single.ToArray() );
    }

    [Theory]
    [InlineData( CompressionMethod.PPMd, CompressionLevel.Lowest )]
    [InlineData( CompressionMethod.PPMd, CompressionLevel.Highest )]
    [InlineData( CompressionMethod.LZMA, CompressionLevel.Normal )]
    public void ZipItemIsReadBy7Zip( CompressionMethod method, CompressionLevel level )
    {
      byte[] data = CompressedStreamRoundTripTests.MakeData( 200000, 0 );
      byte[] compressed = CompressedStreamRoundTripTests.Compress( method, level, data );

      // LZMA items written with the end marker say so in bit 1 of the general purpose flag.
      ushort flags = ( ushort )( method == CompressionMethod.LZMA ? 2 : 0 );
      // The method's enum value is written as the zip method number, so it has to equal the number
      // zip uses for that method.
      File.WriteAllBytes( PathOf( "ours.zip" ), CompressionData.ZipOfOneEntry( "data.txt", ( ushort )method, flags, data, compressed ) );

      // x extracts into the out folder, and -y answers yes to any prompt so the run cannot stop
      // and wait.
      CompressionData.Run( m_folder, "7z", "x -y -o" + PathOf( "out" ) + " " + PathOf( "ours.zip" ) );
      Assert.Equal( data, File.ReadAllBytes( PathOf( "out/data.txt" ) ) );
    }

    [Theory]
    [InlineData( "PPMd" )]
    [InlineData( "LZMA" )]
    public void ZipItemOf7ZipIsRead( string method )
    {
      byte[] data = CompressedStreamRoundTripTests.MakeData( 300000, 0 );
      File.WriteAllBytes( PathOf( "data.txt" ), data );
      // a -tzip adds data.txt to a new zip archive, and -mm picks the compression method of the
      // item.
      CompressionData.Run( m_folder, "7z", "a -tzip -mm=" + method + " " + PathOf( "theirs.zip" ) + " " + PathOf( "data.txt" ) );

      byte[] zip = File.ReadAllBytes( PathOf( "theirs.zip" ) );
      // The archive must start with a local file header: its signature, the method at offset 8,
      // the compressed and uncompressed sizes at 18 and 22, and the name and extra-field lengths
      // at 26 and 28.
      Assert.Equal( 0x04034b50, BitConverter.ToInt32( zip, 0 ) );
      int compressionMethod = BitConverter.ToUInt16( zip, 8 );
      long compressedSize = BitConverter.ToUInt32( zip, 18 );
      long uncompressedSize = BitConverter.ToUInt32( zip, 22 );
      // Data starts after the 30-byte fixed header plus the name and extra field. For example, an
      // 8-byte name and no extra field give offset 38.
      int dataOffset = 30 + BitConverter.ToUInt16( zip, 26 ) + BitConverter.ToUInt16( zip, 28 );

      // The rest of the zip (central directory) follows the item's data, as in a zip reader.
      MemoryStream itemData = new MemoryStream( zip, dataOffset, zip.Length - dataOffset );
      Decompressor decompressor;

      if( method == "PPMd" )
      {
        Assert.Equal( ( int )CompressionMethod.PPMd, compressionMethod );
        // PPMd decompression is set up from the item's data stream itself, while LZMA gets both
        // sizes from the local header instead.
        decompressor = CompressedStream.SetupPPMdDecompression( itemData );
      }
      else
      {
        Assert.Equal( ( int )CompressionMethod.LZMA, compressionMethod );
        decompressor = DecompressorFactory.CreateLzmaDecompressor( compressedSize, uncompressedSize, LZMAHeaderType.Headerless );
      }

      using( CompressedStream stream = new CompressedStream( itemData, decompressor ) )
      {
        MemoryStream output = new MemoryStream();
        stream.CopyTo( output );
        Assert.Equal( data, output.ToArray() );

        // The reader goes back to where the item's data ends, to read what follows.
        Assert.Equal( compressedSize, itemData.Position + stream.RemainingOffset );
      }
    }

    /// <summary>
    /// A new GUID for each instance keeps tests from sharing or leaving behind a folder.
    /// </summary>
    private readonly string m_folder = Path.Combine( Path.GetTempPath(), "compression2-" + Guid.NewGuid().ToString( "N" ) );
  }
}
