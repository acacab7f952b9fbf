using System;
using System.IO;
using System.Linq;
using System.Text;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;
using Xunit;

namespace Tests.Zip
{
  [Collection( "Zip" )]
  public class ZipArchiveTests : IDisposable
  {
    private readonly ZipTestFolder m_folder = new ZipTestFolder();

    public void Dispose()
    {
      m_folder.Dispose();
    }

    // A new ZipArchive object that reads the zip file again.
    private ZipArchive Reopen( string zipPath )
    {
      // Without clearing, the new object could be served from a cached handler instead of the
      // file.
      ZipArchive.ClearCachedZipHandlers();
      return new ZipArchive( new DiskFile( zipPath ) );
    }

    private static string Text( AbstractFile file )
    {
      using( StreamReader reader = new StreamReader( file.OpenRead(), Encoding.UTF8 ) )
        return reader.ReadToEnd();
    }

    private static void Write( AbstractFile file, string text )
    {
      // An existing item is rewritten through OpenWrite; a missing one is created.
      using( Stream stream = file.Exists ? file.OpenWrite( true ) : file.CreateWrite() )
      {
        byte[] bytes = Encoding.UTF8.GetBytes( text );
        stream.Write( bytes, 0, bytes.Length );
      }
    }

    private static string[] Names( AbstractFolder folder )
    {
      // Recursive and with folders; folder names end with '/', as in "/sub/".
      return folder.GetItems( true ).Select( item => item.FullName ).OrderBy( name => name, StringComparer.Ordinal ).ToArray();
    }

    [Fact]
    public void AddFilesAndFoldersThenReadThemBack()
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "model.zip" );

      ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
      new DiskFolder( source ).CopyFilesTo( archive, true, true );
      archive.GetFolder( "empty" ).Create();

      ZipArchive read = this.Reopen( zipPath );
      Assert.Equal( new[] { "/a.txt", "/b.log", "/big.txt", "/empty/", "/sub/", "/sub/c.txt", "/sub/deep/", "/sub/deep/d.txt" }, Names( read ) );
      Assert.Equal( m_folder.Read( "src/big.txt" ), Text( read.GetFile( "big.txt" ) ) );
      Assert.Equal( "delta", Text( read.GetFile( "sub/deep/d.txt" ) ) );

      ZippedFile big = ( ZippedFile )read.GetFile( "big.txt" );
      Assert.Equal( CompressionMethod.Deflated, big.CompressionMethod );
      Assert.True( big.CompressedSize < big.Size / 10 );
      // Zip's DOS times hold only even seconds, hence the two-second tolerance.
      Assert.Equal( File.GetLastWriteTime( Path.Combine( source, "big.txt" ) ), big.LastWriteDateTime, TimeSpan.FromSeconds( 2 ) );

      m_folder.AssertToolsAccept( zipPath );
    }

    [Fact]
    public void ReplaceAndDeleteEntries()
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "update.zip" );
      new DiskFolder( source ).CopyFilesTo( new ZipArchive( new DiskFile( zipPath ) ), true, true );

      ZipArchive archive = this.Reopen( zipPath );
      // The batch holds the changes back and writes them all when it is disposed, before the
      // archive is read again.
      using( new AutoBatchUpdate( archive ) )
      {
        Write( archive.GetFile( "a.txt" ), "replaced content" );
        archive.GetFile( "sub/c.txt" ).Delete();
        // Deleting sub/deep takes d.txt with it; sub stays, as an empty folder, once c.txt is
        // gone.
        archive.GetFolder( "sub/deep" ).Delete();
        m_folder.Write( "src/b.log", "newer log" );
        // b.log is changed on disk first; CopyTo with true replaces the entry already in the
        // archive.
        new DiskFile( Path.Combine( source, "b.log" ) ).CopyTo( archive, true );
      }

      ZipArchive read = this.Reopen( zipPath );
      Assert.Equal( new[] { "/a.txt", "/b.log", "/big.txt", "/sub/" }, Names( read ) );
      Assert.Equal( "replaced content", Text( read.GetFile( "a.txt" ) ) );
      Assert.Equal( "newer log", Text( read.GetFile( "b.log" ) ) );
      Assert.Equal( m_folder.Read( "src/big.txt" ), Text( read.GetFile( "big.txt" ) ) );
      m_folder.AssertToolsAccept( zipPath );
    }

    [Fact]
    public void ZipEventsReportReadingAndBuilding()
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "events.zip" );
      QuickZip.Zip( zipPath, true, true, false, Path.Combine( source, "*" ) );

      ZipEvents events = new ZipEvents();
      // Sets, so an item reported more than once counts once and the order does not matter.
      System.Collections.Generic.HashSet<string> read = new System.Collections.Generic.HashSet<string>();
      System.Collections.Generic.HashSet<string> built = new System.Collections.Generic.HashSet<string>();
      long builtBytes = 0;
      events.ReadingZipItemProgression += ( sender, e ) => read.Add( e.CurrentItem.FullName );
      events.BuildingZipItemProgression += ( sender, e ) => built.Add( e.CurrentItem.FullName );
      events.BuildingZipByteProgression += ( sender, e ) => builtBytes = e.AllFilesBytes.Processed;

      // Cleared so that the constructor reads the file and raises the reading events.
      ZipArchive.ClearCachedZipHandlers();
      ZipArchive archive = new ZipArchive( events, null, new DiskFile( zipPath ) );
      // QuickZip did not keep paths: c.txt and d.txt sit at the root, and there are no folder
      // entries.
      Assert.Equal( new[] { "/a.txt", "/b.log", "/big.txt", "/c.txt", "/d.txt" }, read.OrderBy( name => name, StringComparer.Ordinal ) );

      archive.BeginUpdate( events, null );
      // The delete happens inside the update begun with these events, so the rebuild reports the
      // four items that are kept.
      archive.GetFile( "b.log" ).Delete();
      archive.EndUpdate( events, null );

      Assert.Equal( new[] { "/a.txt", "/big.txt", "/c.txt", "/d.txt" }, built.OrderBy( name => name, StringComparer.Ordinal ) );
      Assert.True( builtBytes > ( ( ZippedFile )archive.GetFile( "big.txt" ) ).CompressedSize );
    }

    [Fact]
    public void ArchiveAndEntryComments()
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "comments.zip" );
      new DiskFolder( source ).CopyFilesTo( new ZipArchive( new DiskFile( zipPath ) ), true, true );

      ZipArchive archive = this.Reopen( zipPath );
      // Outside a batch each setter writes to the file at once; the accents check that the archive
      // comment survives beyond ASCII.
      archive.Comment = "The archive's comment, café déjà";
      ( ( ZippedFile )archive.GetFile( "a.txt" ) ).Comment = "A file's comment";
      ( ( ZippedFolder )archive.GetFolder( "sub" ) ).Comment = "A folder's comment";

      ZipArchive read = this.Reopen( zipPath );
      Assert.Equal( "The archive's comment, café déjà", read.Comment );
      Assert.Equal( "A file's comment", ( ( ZippedFile )read.GetFile( "a.txt" ) ).Comment );
      Assert.Equal( "A folder's comment", ( ( ZippedFolder )read.GetFolder( "sub" ) ).Comment );
      // An item without a comment reads back as an empty string, not null.
      Assert.Equal( string.Empty, ( ( ZippedFile )read.GetFile( "b.log" ) ).Comment );

      string output;
      // unzip -z prints the archive comment and zipinfo -v an item's; only their ASCII part is
      // checked.
      Assert.Equal( 0, m_folder.Run( "unzip", "-z comments.zip", out output ) );
      Assert.Contains( "The archive's comment", output );
      Assert.Equal( 0, m_folder.Run( "zipinfo", "-v comments.zip a.txt", out output ) );
      Assert.Contains( "A file's comment", output );
      m_folder.AssertToolsAccept( zipPath );
    }

    [Fact]
    public void UnicodeNameAndFileTimesExtraHeaders()
    {
      // A static setting: it is kept here and restored in the finally block, so that other tests
      // see the default.
      ExtraHeaders defaults = ZipArchive.DefaultExtraHeaders;
      string zipPath = m_folder.Path( "extra.zip" );
      const string name = "Grüße-日本.txt";
      // The 789 ms of the creation time must come back exactly, as asserted below, which DOS times
      // could not hold.
      DateTime creation = new DateTime( 2001, 2, 3, 4, 5, 6, 789, DateTimeKind.Local );
      DateTime access = new DateTime( 2002, 3, 4, 5, 6, 7, DateTimeKind.Local );
      DateTime write = new DateTime( 2003, 4, 5, 6, 7, 8, DateTimeKind.Local );

      try
      {
        ZipArchive.DefaultExtraHeaders = ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp | ExtraHeaders.Unicode | ExtraHeaders.UTF8Filename;
        ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
        using( new AutoBatchUpdate( archive ) )
        {
          AbstractFile file = archive.GetFile( name );
          Write( file, "unicode" );
          file.CreationDateTime = creation;
          file.LastAccessDateTime = access;
          file.LastWriteDateTime = write;
        }
      }
      finally
      {
        ZipArchive.DefaultExtraHeaders = defaults;
      }

      // The name is stored in code page 437 in the header, the Unicode name in the extra headers.
      ZipArchive read = this.Reopen( zipPath );
      ZippedFile unicode = ( ZippedFile )read.GetFiles( false ).Single();
      Assert.Equal( name, unicode.Name );
      Assert.Equal( "unicode", Text( unicode ) );
      // UTF8Filename was asked for when writing, but it is not among the headers read back.
      Assert.Equal( ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp | ExtraHeaders.Unicode, unicode.ExtraHeaders );
      Assert.Equal( TextEncoding.Standard, unicode.TextEncoding );
      Assert.Equal( creation, unicode.CreationDateTime );
      Assert.Equal( access, unicode.LastAccessDateTime );
      Assert.Equal( write, unicode.LastWriteDateTime );

      string output;
      Assert.Equal( 0, m_folder.Run( "7z", "l extra.zip", out output ) );
      Assert.Contains( name, output );
      // 7z shows the write time as it was set, in local time.
      Assert.Contains( "2003-04-05 06:07:08", output );
      m_folder.AssertToolsAccept( zipPath );
    }

    [Fact]
    public void NewLastWriteTimeOfAnItemIsSaved()
    {
      string zipPath = m_folder.Path( "times.zip" );
      Write( new ZipArchive( new DiskFile( zipPath ) ).GetFile( "a.txt" ), "alpha" );
      DateTime write = new DateTime( 2003, 4, 5, 6, 7, 8, DateTimeKind.Local );

      // A lone property change made outside a batch is written to the file at once.
      this.Reopen( zipPath ).GetFile( "a.txt" ).LastWriteDateTime = write;

      Assert.Equal( write, this.Reopen( zipPath ).GetFile( "a.txt" ).LastWriteDateTime );
    }

    [Fact]
    public void UnicodeTextEncodingSetsTheLanguageEncodingFlag()
    {
      string zipPath = m_folder.Path( "utf8.zip" );
      const string name = "Ελληνικά.txt";
      ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
      // Only the names that need it get the Unicode encoding; plain.txt stays Standard.
      archive.DefaultTextEncoding = TextEncoding.Unicode;
      Write( archive.GetFile( name ), "greek" );
      Write( archive.GetFile( "plain.txt" ), "ascii" );

      ZipArchive read = this.Reopen( zipPath );
      Assert.Equal( TextEncoding.Unicode, ( ( ZippedFile )read.GetFile( name ) ).TextEncoding );
      Assert.Equal( TextEncoding.Standard, ( ( ZippedFile )read.GetFile( "plain.txt" ) ).TextEncoding );
      Assert.Equal( "greek", Text( read.GetFile( name ) ) );

      string output;
      Assert.Equal( 0, m_folder.Run( "unzip", "-l utf8.zip", out output ) );
      Assert.Contains( name, output );
    }

    [Fact]
    public void RewritingAnItemKeepsTheEncodingOfItsName()
    {
      string zipPath = m_folder.Path( "names.zip" );
      const string name = "日本語/中文名.txt";
      ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
      archive.DefaultTextEncoding = TextEncoding.Unicode;
      Write( archive.GetFile( name ), "first" );

      // Rewritten through a new object whose default encoding is Standard; the name must not turn
      // into a second entry.
      Write( this.Reopen( zipPath ).GetFile( name ), "second" );

      ZipArchive read = this.Reopen( zipPath );
      Assert.Equal( new[] { "/日本語/", "/日本語/中文名.txt" }, Names( read ) );
      Assert.Equal( "second", Text( read.GetFile( name ) ) );
    }

    // An empty file has no compressed data and, with a Compatible password, no encryption
    // header: it is recorded stored, and unencrypted but under AES, so that the tools accept it.
    [Theory]
    [InlineData( CompressionMethod.Deflated, EncryptionMethod.Compatible, "" )]
    [InlineData( CompressionMethod.BZip2, EncryptionMethod.Compatible, "s3cret" )]
    [InlineData( CompressionMethod.PPMd, EncryptionMethod.WinZipAes, "s3cret" )]
    public void EmptyFilesAreStoredSoThatToolsAcceptThem( CompressionMethod method, EncryptionMethod encryption, string password )
    {
      m_folder.Write( "src/empty.txt", string.Empty );
      m_folder.Write( "src/full.txt", "full" );
      string zipPath = m_folder.Path( "empty.zip" );
      ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
      archive.DefaultCompressionMethod = method;
      archive.DefaultEncryptionMethod = encryption;
      archive.DefaultEncryptionPassword = password;
      new DiskFolder( m_folder.Path( "src" ) ).CopyFilesTo( archive, true, true );
      // Created and closed with no data, so the item is empty without ever being written.
      archive.GetFile( "created.txt" ).CreateWrite().Close();

      ZipArchive read = this.Reopen( zipPath );
      Assert.Equal( CompressionMethod.Stored, ( ( ZippedFile )read.GetFile( "created.txt" ) ).CompressionMethod );
      // The empty password of the first row leaves full.txt unencrypted.
      Assert.Equal( password.Length > 0, ( ( ZippedFile )read.GetFile( "full.txt" ) ).Encrypted );
      Assert.Equal( encryption == EncryptionMethod.WinZipAes, ( ( ZippedFile )read.GetFile( "empty.txt" ) ).Encrypted );
      string output;
      // 7z gets the password in every row; the unencrypted entries do not need it.
      Assert.True( m_folder.Run( "7z", "t -ps3cret empty.zip", out output ) == 0, output );
      // Only for Compatible, as unzip does not read WinZip AES.
      if( encryption == EncryptionMethod.Compatible )
        Assert.True( m_folder.Run( "unzip", "-t -P s3cret empty.zip", out output ) == 0, output );
    }

    [Fact]
    public void Zip64WithMoreThan65535Entries()
    {
      // 65536 plus last.txt gives 65537 entries, more than the 65535 a 16-bit count holds.
      const int count = 65536;
      ExtraHeaders defaults = ZipArchive.DefaultExtraHeaders;
      string zipPath = m_folder.Path( "zip64.zip" );

      try
      {
        ZipArchive.DefaultExtraHeaders = ExtraHeaders.None;
        ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
        archive.DefaultCompressionMethod = CompressionMethod.Stored;
        using( new AutoBatchUpdate( archive ) )
        {
          for( int i = 0; i < count; i++ )
            archive.GetFile( i.ToString( "x5" ) ).CreateWrite().Close();
          Write( archive.GetFile( "last.txt" ), "last" );
        }
      }
      finally
      {
        ZipArchive.DefaultExtraHeaders = defaults;
      }

      // The ending header is saturated; the Zip64 ending header and its locator come before it.
      byte[] tail = new byte[ 98 ];
      using( FileStream stream = File.OpenRead( zipPath ) )
      {
        // 98 = 56 for the Zip64 ending header without extra data, plus 20 for its locator, plus 22
        // for the ending header without a comment.
        stream.Seek( -tail.Length, SeekOrigin.End );
        stream.Read( tail, 0, tail.Length );
      }
      Assert.Equal( 0x06064b50u, BitConverter.ToUInt32( tail, 0 ) );
      // At offset 32 of the Zip64 ending header: the 64-bit total number of entries.
      Assert.Equal( ( ulong )( count + 1 ), BitConverter.ToUInt64( tail, 32 ) );
      Assert.Equal( 0x07064b50u, BitConverter.ToUInt32( tail, 56 ) );
      Assert.Equal( 0x06054b50u, BitConverter.ToUInt32( tail, 76 ) );
      // The ending header starts at 76 = 56 + 20; its 16-bit total of entries, at 76 + 10 = 86,
      // holds 0xFFFF.
      Assert.Equal( 0xFFFF, BitConverter.ToUInt16( tail, 86 ) );

      ZipArchive read = this.Reopen( zipPath );
      Assert.Equal( count + 1, read.GetFiles( false ).Length );
      Assert.Equal( "last", Text( read.GetFile( "last.txt" ) ) );

      string output;
      Assert.True( m_folder.Run( "7z", "t zip64.zip", out output ) == 0, output );
      Assert.Contains( "Files: " + ( count + 1 ), output );
      Assert.True( m_folder.Run( "unzip", "-tq zip64.zip", out output ) == 0, output );
    }

    [Theory]
    [InlineData( "zip -q -r made.zip src" )]
    [InlineData( "7z a -tzip made.zip src" )]
    [InlineData( "7z a -tzip -mx=0 made.zip src" )]
    [InlineData( "7z a -tzip -mm=Deflate64 made.zip src" )]
    [InlineData( "7z a -tzip -mm=BZip2 made.zip src" )]
    [InlineData( "7z a -tzip -mm=LZMA made.zip src" )]
    [InlineData( "7z a -tzip -mm=PPMd made.zip src" )]
    public void ReadArchivesMadeByOtherTools( string command )
    {
      m_folder.MakeTree();
      string output;
      // Split at the first space only: the tool, then all of its arguments.
      string[] parts = command.Split( new[] { ' ' }, 2 );
      Assert.True( m_folder.Run( parts[ 0 ], parts[ 1 ], out output ) == 0, output );

      ZipArchive read = this.Reopen( m_folder.Path( "made.zip" ) );
      AbstractFolder src = read.GetFolder( "src" );
      // GetFiles counts files only, so the five of the tree.
      Assert.Equal( 5, src.GetFiles( true ).Length );
      Assert.Equal( m_folder.Read( "src/big.txt" ), Text( src.GetFile( "big.txt" ) ) );
      Assert.Equal( "delta", Text( src.GetFile( "sub/deep/d.txt" ) ) );
    }

    [Fact]
    public void AddToAnArchiveWithDataDescriptors()
    {
      // Data read from a pipe: zip follows it with a data descriptor.
      string output;
      // zip names an entry read from standard input "-".
      Assert.True( m_folder.Run( "sh", "-c \"printf 'from a pipe' | zip -q piped.zip -\"", out output ) == 0, output );
      string zipPath = m_folder.Path( "piped.zip" );

      ZipArchive archive = this.Reopen( zipPath );
      // The entry with the data descriptor must stay readable beside the new one.
      Write( archive.GetFile( "added.txt" ), "added" );

      ZipArchive read = this.Reopen( zipPath );
      Assert.Equal( "from a pipe", Text( read.GetFile( "-" ) ) );
      Assert.Equal( "added", Text( read.GetFile( "added.txt" ) ) );
      m_folder.AssertToolsAccept( zipPath );
    }

    [Fact]
    public void DataInFrontOfTheArchiveIsKept()
    {
      // A stub put in front of an archive without its offsets being updated.
      m_folder.MakeTree();
      File.WriteAllBytes( m_folder.Path( "stub" ), Enumerable.Repeat( ( byte )'M', 1000 ).ToArray() );
      string output;
      // cat puts 1000 bytes in front without changing the offsets, so every stored offset is 1000
      // short.
      Assert.True( m_folder.Run( "sh", "-c \"zip -q -r made.zip src && cat stub made.zip > front.zip\"", out output ) == 0, output );
      string zipPath = m_folder.Path( "front.zip" );

      ZipArchive archive = this.Reopen( zipPath );
      // The 1000 bytes are found as the archive's prefix.
      Assert.Equal( 1000, archive.SfxPrefix.SourceModuleSize );
      Write( archive.GetFile( "added.txt" ), "added" );
      m_folder.AssertToolsAccept( zipPath );
      archive.GetFile( "src/a.txt" ).Delete();

      ZipArchive read = this.Reopen( zipPath );
      Assert.Equal( "added", Text( read.GetFile( "added.txt" ) ) );
      Assert.Equal( "delta", Text( read.GetFile( "src/sub/deep/d.txt" ) ) );
      Assert.False( read.GetFile( "src/a.txt" ).Exists );
      // Both updates kept the prefix byte for byte.
      Assert.Equal( File.ReadAllBytes( m_folder.Path( "stub" ) ), File.ReadAllBytes( zipPath ).Take( 1000 ) );
      m_folder.AssertToolsAccept( zipPath );

      // The prefix can be taken away.
      read.SfxPrefix = null;
      // With the prefix gone, the file starts with a local header signature.
      Assert.Equal( 0x04034b50, BitConverter.ToInt32( File.ReadAllBytes( zipPath ), 0 ) );
      m_folder.AssertToolsAccept( zipPath );
    }

    [Fact]
    public void DamagedArchivesAreReported()
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "damaged.zip" );
      QuickZip.Zip( zipPath, true, true, false, Path.Combine( source, "*" ) );
      byte[] bytes = File.ReadAllBytes( zipPath );

      // The central directory points at data that is not a local header.
      bytes[ 0 ] = 0;
      // Zeroing the first byte breaks the signature of the first local header, at the offset the
      // central directory gives.
      File.WriteAllBytes( zipPath, bytes );
      Assert.Throws<InvalidZipStructureException>( () => this.Reopen( zipPath ) );

      // Half of the archive is missing.
      File.WriteAllBytes( zipPath, bytes.Skip( bytes.Length / 2 ).ToArray() );
      // The ending header is still at the end, but the offsets it and the central directory hold
      // no longer match the file.
      Assert.Throws<InvalidZipStructureException>( () => this.Reopen( zipPath ) );
    }
  }
}
