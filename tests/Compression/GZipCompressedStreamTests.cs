/*
 * Writes gzip data with every optional header field set and has the gzip tool test and restore it,
 * then reads those fields back. It also reads two members that gzip wrote one after another,
 * round-trips the static Compress and Decompress, including empty data, and requires IOException
 * for a corrupt trailer. Each instance makes a temporary folder, and Dispose removes it.
 */
using System;
using System.IO;
using Tests.Support;
using Xceed.Compression;
using Xceed.Compression.Formats;
using Xunit;

namespace Tests.Compression
{
  public class GZipCompressedStreamTests : IDisposable
  {
    private readonly string m_folder;

    public GZipCompressedStreamTests()
    {
      Tests.Support.Licensing.Grant();
      m_folder = CompressionData.NewFolder();
    }

    public void Dispose()
    {
      Directory.Delete( m_folder, true );
    }

    [Fact]
    public void WritesWhatGzipReadsWithTheHeaderFields()
    {
      byte[] data = CompressionData.Make( 300000, 10 );
      DateTime time = new DateTime( 2021, 3, 4, 5, 6, 8, DateTimeKind.Utc );
      // The extra field is laid out as an RFC 1952 subfield: the two ID bytes 'X' and 'c', the
      // length 2 in little-endian, then the two data bytes 7 and 9.
      byte[] extra = { ( byte )'X', ( byte )'c', 2, 0, 7, 9 };
      string path = Path.Combine( m_folder, "out.gz" );

      using( GZipCompressedStream gzip = new GZipCompressedStream( File.Create( path ), CompressionLevel.Highest ) )
      {
        gzip.Header.FileName = "original.bin";
        gzip.Header.Comment = "made by a test";
        // The header holds a local time, and gzip keeps whole seconds since 1970, so the UTC time
        // with whole seconds compares equal after ToLocalTime and ToUniversalTime.
        gzip.Header.LastWriteDateTime = time.ToLocalTime();
        gzip.Header.ExtraHeader = extra;
        gzip.Header.IsTextFile = true;
        gzip.Header.HasHeaderChecksum = true;
        gzip.Write( data, 0, data.Length );
      }

      // gzip checks the header checksum and the data's CRC, and restores the name and time.
      CompressionData.Run( m_folder, "gzip", "-t out.gz" );
      // -N restores the stored name original.bin and the modification time, and -k keeps out.gz
      // for the read-back below.
      CompressionData.Run( m_folder, "gzip", "-d -N -k out.gz" );
      string restored = Path.Combine( m_folder, "original.bin" );
      Assert.Equal( data, File.ReadAllBytes( restored ) );
      Assert.Equal( time, File.GetLastWriteTimeUtc( restored ) );

      // Reading back gives the fields gzip does not show.
      using( GZipCompressedStream gzip = new GZipCompressedStream( File.OpenRead( path ) ) )
      {
        byte[] first = new byte[ 100 ];
        Assert.Equal( 100, gzip.Read( first, 0, first.Length ) );
        Assert.Equal( "original.bin", gzip.Header.FileName );
        Assert.Equal( "made by a test", gzip.Header.Comment );
        Assert.Equal( time, gzip.Header.LastWriteDateTime.ToUniversalTime() );
        Assert.Equal( extra, gzip.Header.ExtraHeader );
        Assert.True( gzip.Header.IsTextFile );
        Assert.True( gzip.Header.HasHeaderChecksum );
      }
    }

    [Fact]
    public void ReadsConcatenatedMembersWrittenByGzip()
    {
      byte[] first = CompressionData.Make( 200000, 11 );
      byte[] second = CompressionData.Make( 150000, 12 );
      DateTime time = new DateTime( 2019, 12, 31, 23, 59, 58, DateTimeKind.Utc );
      File.WriteAllBytes( Path.Combine( m_folder, "first.bin" ), first );
      File.WriteAllBytes( Path.Combine( m_folder, "second.bin" ), second );
      File.SetLastWriteTimeUtc( Path.Combine( m_folder, "first.bin" ), time );
      // The shell runs >> to append a second member to both.gz. When gzip compresses a named file
      // it stores the name and time, so the first member's header holds first.bin and the time set
      // above.
      CompressionData.Run( m_folder, "sh", "-c \"gzip -c first.bin > both.gz && gzip -c second.bin >> both.gz\"" );

      using( GZipCompressedStream gzip = new GZipCompressedStream( File.OpenRead( Path.Combine( m_folder, "both.gz" ) ), true ) )
      {
        byte[] start = new byte[ 10 ];
        Assert.Equal( 10, gzip.Read( start, 0, start.Length ) );
        Assert.Equal( "first.bin", gzip.Header.FileName );
        Assert.Equal( time, gzip.Header.LastWriteDateTime.ToUniversalTime() );

        MemoryStream all = new MemoryStream();
        all.Write( start, 0, start.Length );
        byte[] rest = CompressionData.ReadAll( gzip );
        all.Write( rest, 0, rest.Length );

        byte[] expected = new byte[ first.Length + second.Length ];
        first.CopyTo( expected, 0 );
        second.CopyTo( expected, first.Length );
        Assert.Equal( expected, all.ToArray() );
      }
    }

    [Theory]
    [InlineData( 500000 )]
    [InlineData( 0 )]
    public void StaticCompressAndDecompress( int size )
    {
      byte[] data = CompressionData.Make( size, 13 );

      byte[] compressed = GZipCompressedStream.Compress( data );
      File.WriteAllBytes( Path.Combine( m_folder, "static.gz" ), compressed );

      Assert.Equal( data, GZipCompressedStream.Decompress( compressed ) );
      // gzip -dc writes the decoded data to standard output, and the returned bytes are compared
      // with the input; for size 0 that output is empty.
      Assert.Equal( data, CompressionData.Run( m_folder, "gzip", "-dc static.gz" ) );
    }

    [Theory]
    [InlineData( 8 )]   // the CRC-32 of the data
    [InlineData( 1 )]   // the size of the data
    public void CorruptFooterIsReported( int fromEnd )
    {
      byte[] compressed = GZipCompressedStream.Compress( CompressionData.Make( 50000, 14 ) );
      compressed[ compressed.Length - fromEnd ] ^= 0x55;

      Assert.Throws<IOException>( () => GZipCompressedStream.Decompress( compressed ) );
    }
  }
}
