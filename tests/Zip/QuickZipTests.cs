using System;
using System.IO;
using System.Linq;
using Xceed.Compression;
using Xceed.Zip;
using Xunit;

namespace Tests.Zip
{
  /// <summary>
  /// Runs in the serial "Zip" collection, with the other zip test classes.
  /// </summary>
  [Collection( "Zip" )]
  public class QuickZipTests : IDisposable
  {
    private readonly ZipTestFolder m_folder = new ZipTestFolder();

    public void Dispose()
    {
      m_folder.Dispose();
    }

    private static string[] Names( QuickZipItem[] items )
    {
      // Sorted ordinally, so the checks depend neither on the order of the entries in the archive
      // nor on the culture.
      return items.Select( item => item.FullName ).OrderBy( name => name, StringComparer.Ordinal ).ToArray();
    }

    // With preservePaths, QuickZip keeps the files' full paths, less their root.
    private string InZip( string relativePath )
    {
      return m_folder.Path( relativePath );
    }

    // Debian's unzip knows up to BZip2; 7-Zip knows all but Xceed's BWT.
    [Theory]
    [InlineData( CompressionMethod.Stored, true, true )]
    [InlineData( CompressionMethod.Deflated, true, true )]
    [InlineData( CompressionMethod.Deflated64, true, true )]
    [InlineData( CompressionMethod.BZip2, true, true )]
    [InlineData( CompressionMethod.LZMA, false, true )]
    [InlineData( CompressionMethod.PPMd, false, true )]
    [InlineData( CompressionMethod.BWT, false, false )]
    public void ZipFolderTreeWithMaskAndRecursion( CompressionMethod method, bool unzipKnowsIt, bool sevenZipKnowsIt )
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "tree.zip" );

      // The "*.txt" mask leaves b.log out, and recursion reaches sub and sub/deep.
      QuickZip.Zip( zipPath, string.Empty, EncryptionMethod.Compatible, method, true, true, true, Path.Combine( source, "*.txt" ) );

      QuickZipItem[] items = QuickZip.GetZipContents( zipPath, "*" );
      Assert.Equal( new[] { InZip( "src/a.txt" ), InZip( "src/big.txt" ), InZip( "src/sub/c.txt" ), InZip( "src/sub/deep/d.txt" ) }, Names( items ) );
      Assert.All( items, item => Assert.Equal( method, item.CompressionMethod ) );

      QuickZipItem big = items.Single( item => item.Name == "big.txt" );
      Assert.Equal( new FileInfo( Path.Combine( source, "big.txt" ) ).Length, big.Size );
      // big.txt repeats 97 distinct lines, so every real method gets it below a tenth of its size;
      // Stored keeps both sizes equal.
      if( method == CompressionMethod.Stored )
        Assert.Equal( big.Size, big.CompressedSize );
      else
        Assert.True( big.CompressedSize < big.Size / 10 );

      string output;
      // Each tool only tests the methods it reads, as set by the rows above.
      if( unzipKnowsIt )
        Assert.True( m_folder.Run( "unzip", "-t \"" + zipPath + "\"", out output ) == 0, output );
      if( sevenZipKnowsIt )
        Assert.True( m_folder.Run( "7z", "t \"" + zipPath + "\"", out output ) == 0, output );

      QuickZip.Unzip( zipPath, m_folder.Path( "out" ), "big.txt" );
      // Extraction recreates the full stored path under "out", as out/<temp folder>/src/big.txt,
      // hence "out" joined to an absolute path.
      Assert.Equal( m_folder.Read( "src/big.txt" ), m_folder.Read( "out" + m_folder.Path( "src/big.txt" ) ) );
    }

    [Fact]
    public void ZipWithoutRecursionOrPathsKeepsTheTopFiles()
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "top.zip" );

      // Without recursion only the files of src itself are taken, and without paths they sit at
      // the archive's root.
      QuickZip.Zip( zipPath, true, false, false, Path.Combine( source, "*" ) );

      Assert.Equal( new[] { "/a.txt", "/b.log", "/big.txt" }, Names( QuickZip.GetZipContents( zipPath, "*" ) ) );
    }

    [Fact]
    public void UnzipRestoresTheTree()
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "tree.zip" );
      QuickZip.Zip( zipPath, Path.Combine( source, "*" ) );

      QuickZip.Unzip( zipPath, m_folder.Path( "out" ), "*.txt" );

      string restored = "out" + m_folder.Path( "src" );
      Assert.Equal( m_folder.Read( "src/big.txt" ), m_folder.Read( restored + "/big.txt" ) );
      Assert.Equal( "delta", m_folder.Read( restored + "/sub/deep/d.txt" ) );
      Assert.False( File.Exists( m_folder.Path( restored + "/b.log" ) ) );
    }

    [Fact]
    public void GetZipContentsFiltersByMaskAndRecursion()
    {
      m_folder.MakeTree();
      m_folder.Write( "top.txt", "top" );
      string output;
      // Run from the test folder, so the entries are named "top.txt" and "src/...".
      Assert.Equal( 0, m_folder.Run( "zip", "-r made.zip top.txt src", out output ) );
      string zipPath = m_folder.Path( "made.zip" );

      // Without recursion only top.txt, at the root, matches; the files under src need recursion.
      Assert.Equal( new[] { "/top.txt" }, Names( QuickZip.GetZipContents( zipPath, false, "*.txt" ) ) );
      Assert.Equal( new[] { "/src/a.txt", "/src/big.txt", "/src/sub/c.txt", "/src/sub/deep/d.txt", "/top.txt" }, Names( QuickZip.GetZipContents( zipPath, true, "*.txt" ) ) );

      QuickZipItem c = QuickZip.GetZipContents( zipPath, "c.txt" ).Single();
      // "charlie" is 7 bytes; zip falls back to Stored when deflating does not shrink the data.
      Assert.Equal( 7, c.Size );
      Assert.Equal( CompressionMethod.Stored, c.CompressionMethod );
      Assert.False( c.Encrypted );
    }

    [Fact]
    public void RemoveDeletesMatchingFiles()
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "tree.zip" );
      QuickZip.Zip( zipPath, true, true, false, Path.Combine( source, "*" ) );

      QuickZip.Remove( zipPath, "*.txt" );

      Assert.Equal( new[] { "/b.log" }, Names( QuickZip.GetZipContents( zipPath, "*" ) ) );
      m_folder.AssertToolsAccept( zipPath );
    }

    [Fact]
    public void AFileThatIsNotAZipIsReported()
    {
      m_folder.Write( "text.zip", "This is a text file, not a zip file." );

      QuickZipException exception = Assert.Throws<QuickZipException>( () => QuickZip.GetZipContents( m_folder.Path( "text.zip" ), "*" ) );
      // QuickZip wraps the library's exception; the cause is the inner one.
      Assert.IsType<InvalidZipStructureException>( exception.InnerException );
    }
  }
}
