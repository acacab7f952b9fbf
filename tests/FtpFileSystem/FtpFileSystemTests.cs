/*
 * Exercises the Xceed file-system classes over FTP against a local test server: listing, seeking
 * reads, text reads, writes, creation, renaming, deletion, and copies between servers, disk
 * folders and zip archives. Xunit builds a new instance for each test. The constructor starts a
 * server, opens one FtpConnection to it and makes a unique temporary folder, and Dispose tears all
 * three down, so each test begins on an empty server root and an empty local folder. Tests seed
 * and check the server's files directly on disk through PathOf, and reach them through the library
 * only over m_connection. Data gives reproducible bytes and Names gives order-free listings to
 * compare.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Tests.Ftp;
using Xceed.FileSystem;
using Xceed.Ftp;
using Xceed.Zip;
using Xunit;

namespace Tests.FtpFileSystem
{
  // FtpConnection, FtpFolder and FtpFile against pyftpdlib on 127.0.0.1: one server over a fresh root per test.
  public class FtpFileSystemTests : IDisposable
  {
    private readonly FtpServer m_server;
    private readonly FtpConnection m_connection;
    private readonly string m_local;

    /// <summary>
    /// Licensing.Grant runs before any library object is created, and the server is started before
    /// the connection because the connection needs its port.
    /// </summary>
    public FtpFileSystemTests()
    {
      Tests.Support.Licensing.Grant();
      m_server = new FtpServer();
      m_connection = new FtpConnection( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password );
      // A GUID in "N" format (32 hex digits, no hyphens) keeps this test's folder apart from any
      // other.
      m_local = Path.Combine( Path.GetTempPath(), "ftpfs-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( m_local );
    }

    /// <summary>
    /// The connection is closed inside the try, so the finally still stops the server and deletes
    /// the local folder with all its contents even if closing the connection throws.
    /// </summary>
    public void Dispose()
    {
      try
      {
        m_connection.Dispose();
      }
      finally
      {
        m_server.Dispose();
        Directory.Delete( m_local, true );
      }
    }

    /// <summary>
    /// Seeding Random with the size makes the content depend only on the size, so a test can
    /// rebuild the expected bytes by calling Data again with the same number.
    /// </summary>
    private static byte[] Data( int size )
    {
      byte[] data = new byte[ size ];
      new Random( size ).NextBytes( data );
      return data;
    }

    private static string[] Names( IEnumerable<FileSystemItem> items )
    {
      // Sorting ordinally makes the comparison independent of the order in which the server lists
      // items.
      return items.Select( item => item.Name ).OrderBy( name => name, StringComparer.Ordinal ).ToArray();
    }

    [Fact]
    public void ListFolder()
    {
      Directory.CreateDirectory( m_server.PathOf( "sub/deep" ) );
      File.WriteAllBytes( m_server.PathOf( "a.txt" ), Data( 10 ) );
      File.WriteAllBytes( m_server.PathOf( "sub/b.bin" ), Data( 1234 ) );
      File.WriteAllBytes( m_server.PathOf( "sub/deep/c.txt" ), Data( 3 ) );

      FtpFolder root = new FtpFolder( m_connection );

      Assert.True( root.IsRoot );
      // GetItems(false) stays at the top level and returns folders as well as files: a.txt and
      // sub, but nothing inside sub.
      Assert.Equal( new[] { "a.txt", "sub" }, Names( root.GetItems( false ) ) );
      // GetFiles(true) walks every level but returns files only, so the folders sub and deep are
      // absent.
      Assert.Equal( new[] { "a.txt", "b.bin", "c.txt" }, Names( root.GetFiles( true ) ) );
      // Both filters must hold. The *.txt mask keeps a.txt and c.txt, and NotFilter("a*") then
      // drops a.txt, leaving c.txt.
      Assert.Equal( new[] { "c.txt" }, Names( root.GetFiles( true, "*.txt", new NotFilter( "a*" ) ) ) );

      AbstractFile file = new FtpFolder( m_connection, "/sub" ).GetFile( "b.bin" );
      Assert.True( file.Exists );
      Assert.Equal( 1234, file.Size );
      Assert.Equal( "/sub/b.bin", file.FullName );
      Assert.Equal( "sub", file.ParentFolder.Name );
      // Items can be built for paths that are not on the server; they then report Exists as false.
      Assert.False( new FtpFile( m_connection, "/sub/none.bin" ).Exists );
      Assert.False( new FtpFolder( m_connection, "/none" ).Exists );
    }

    [Fact]
    public void ReadFileSeekingByRestart()
    {
      byte[] data = Data( 200000 );
      File.WriteAllBytes( m_server.PathOf( "big.bin" ), data );
      StringWriter trace = new StringWriter();
      // TextWriter.Synchronized serializes writes to the StringWriter; the REST checks at the end
      // read the commands back from this trace.
      m_connection.TraceWriter = TextWriter.Synchronized( trace );

      using( Stream stream = new FtpFile( m_connection, "/big.bin" ).OpenRead() )
      {
        Assert.True( stream.CanSeek );
        Assert.Equal( data.Length, stream.Length );

        byte[] buffer = new byte[ 100 ];
        // Far ahead and then back: both reopen the download at the new offset (REST).
        foreach( long offset in new long[] { 150000, 1000, 1100 } )
        {
          stream.Seek( offset, SeekOrigin.Begin );
          int read = 0;
          // Read may return fewer bytes than asked for, so it is repeated until all 100 have
          // arrived.
          while( read < buffer.Length )
            read += stream.Read( buffer, read, buffer.Length - read );
          Assert.Equal( data.Skip( ( int )offset ).Take( 100 ), buffer );
          // After the read at 1000 the position is already 1100, so the last seek lands where the
          // stream stands, and no REST 1100 is checked for.
          Assert.Equal( offset + 100, stream.Position );
        }

        // With a length of 200000 this lands at 199990, so the read asking for 100 bytes gets only
        // the last 10, and the download restarts with REST 199990.
        stream.Seek( -10, SeekOrigin.End );
        Assert.Equal( 10, stream.Read( buffer, 0, 100 ) );
        Assert.Equal( data.Skip( data.Length - 10 ), buffer.Take( 10 ) );
      }

      Assert.Contains( "REST 150000", trace.ToString() );
      Assert.Contains( "REST 1000", trace.ToString() );
      Assert.Contains( "REST " + ( data.Length - 10 ), trace.ToString() );
    }

    [Fact]
    public void ReadAsText()
    {
      // The server sends its lines with CR LF in ASCII.
      File.WriteAllText( m_server.PathOf( "text.txt" ), "one\ntwo\n" );
      FtpFile file = new FtpFile( m_connection, "/text.txt" );

      using( StreamReader reader = new StreamReader( file.OpenRead( RepresentationType.Ascii ) ) )
        Assert.Equal( "one\r\ntwo\r\n", reader.ReadToEnd() );
      // The representation type given holds for that stream only.
      using( StreamReader reader = new StreamReader( file.OpenRead() ) )
        Assert.Equal( "one\ntwo\n", reader.ReadToEnd() );
    }

    [Fact]
    public void CopyFileBetweenServers()
    {
      byte[] data = Data( 100000 );
      File.WriteAllBytes( m_server.PathOf( "source.bin" ), data );

      // --fxp: the data may reach the target server before its STOR does.
      using( FtpServer other = new FtpServer( "--fxp" ) )
      using( FtpConnection target = new FtpConnection( "127.0.0.1", other.Port, FtpServer.User, FtpServer.Password ) )
      {
        StringWriter trace = new StringWriter();
        target.TraceWriter = TextWriter.Synchronized( trace );
        // The same source object is copied three times, each time to a new FtpFile on the second
        // server's connection.
        FtpFile source = new FtpFile( m_connection, "/source.bin" );

        // Without a policy allowing FXP, the data goes through this client.
        source.CopyTo( new FtpFile( target, "/streamed.bin" ), false );
        Assert.Equal( data, File.ReadAllBytes( other.PathOf( "streamed.bin" ) ) );
        // The target's trace has no PORT, so the first copy never pointed the target server at a
        // data address.
        Assert.DoesNotContain( "PORT", trace.ToString() );

        // With it, from server to server: the target server is told where to connect.
        m_connection.FxpTransferPolicy = FxpTransferPolicy.AcceptOutgoingTransfers;
        // The source accepts outgoing and the target incoming FXP transfers; with both set, CopyTo
        // sends PORT to the target.
        target.FxpTransferPolicy = FxpTransferPolicy.AcceptIncomingTransfers;
        source.CopyTo( new FtpFile( target, "/fxp.bin" ), false );
        Assert.Equal( data, File.ReadAllBytes( other.PathOf( "fxp.bin" ) ) );
        Assert.Contains( "PORT", trace.ToString() );

        // /fxp.bin now exists, so copying onto it again with false as the last argument throws
        // instead of replacing it.
        Assert.Throws<ItemAlreadyExistsException>( () => source.CopyTo( new FtpFile( target, "/fxp.bin" ), false ) );
      }
    }

    [Fact]
    public void WriteFile()
    {
      byte[] data = Data( 70000 );
      FtpFile file = new FtpFile( m_connection, "/new.bin" );

      using( Stream stream = file.CreateWrite() )
        stream.Write( data, 0, data.Length );
      Assert.Equal( data, File.ReadAllBytes( m_server.PathOf( "new.bin" ) ) );

      // OpenWrite(true) on the existing file leaves only the 5 new bytes; none of the earlier
      // 70000 remain.
      using( Stream stream = file.OpenWrite( true ) )
        stream.Write( data, 0, 5 );
      Assert.Equal( data.Take( 5 ), File.ReadAllBytes( m_server.PathOf( "new.bin" ) ) );
      Assert.Equal( 5, file.Size );

      // Opening a missing file for writing and asking its size both throw, rather than creating
      // the file or returning a default.
      Assert.Throws<ItemDoesNotExistException>( () => new FtpFile( m_connection, "/none.bin" ).OpenWrite( true ) );
      Assert.Throws<ItemDoesNotExistException>( () => new FtpFile( m_connection, "/none.bin" ).Size );
    }

    [Fact]
    public void CreateRenameAndDelete()
    {
      FtpFolder root = new FtpFolder( m_connection );

      AbstractFolder folder = root.CreateFolder( "made" );
      AbstractFile file = folder.CreateFile( "empty.txt", false );
      Assert.True( Directory.Exists( m_server.PathOf( "made" ) ) );
      Assert.Equal( 0, new FileInfo( m_server.PathOf( "made/empty.txt" ) ).Length );
      // With false, a second CreateFile of the same name throws and leaves the existing file
      // untouched.
      Assert.Throws<ItemAlreadyExistsException>( () => folder.CreateFile( "empty.txt", false ) );

      // Setting Name renames the file on the server and updates FullName on the same object.
      file.Name = "renamed.txt";
      Assert.Equal( "/made/renamed.txt", file.FullName );
      Assert.True( File.Exists( m_server.PathOf( "made/renamed.txt" ) ) );
      Assert.True( file.Exists );

      folder.Name = "moved";
      Assert.True( Directory.Exists( m_server.PathOf( "moved" ) ) );
      // What was known of the folders below is forgotten too.
      Assert.False( new FtpFile( m_connection, "/made/renamed.txt" ).Exists );
      Assert.Equal( new[] { "renamed.txt" }, Names( folder.GetFiles( false ) ) );

      // The file is deleted before its folder. Afterwards the folder object itself reports that it
      // no longer exists.
      folder.GetFile( "renamed.txt" ).Delete();
      Assert.False( File.Exists( m_server.PathOf( "moved/renamed.txt" ) ) );
      folder.Delete();
      Assert.False( Directory.Exists( m_server.PathOf( "moved" ) ) );
      Assert.False( folder.Exists );
    }

    [Fact]
    public void CopyTreeToServerAndBack()
    {
      byte[] big = Data( 150000 );
      Directory.CreateDirectory( Path.Combine( m_local, "up", "sub" ) );
      File.WriteAllBytes( Path.Combine( m_local, "up", "big.bin" ), big );
      File.WriteAllText( Path.Combine( m_local, "up", "sub", "small.txt" ), "small" );

      List<string> items = new List<string>();
      long bytes = 0, total = 0;
      FileSystemEvents events = new FileSystemEvents();
      // ItemProgression records each target path. ByteProgression overwrites bytes and total on
      // every report, so they end at the last report's counts.
      events.ItemProgression += ( sender, e ) => items.Add( e.TargetItem.FullName );
      events.ByteProgression += ( sender, e ) => { bytes = e.AllFilesBytes.Processed; total = e.AllFilesBytes.Total; };

      // /remote does not exist beforehand; the copy creates it along with sub.
      FtpFolder remote = new FtpFolder( m_connection, "/remote" );
      new DiskFolder( Path.Combine( m_local, "up" ) ).CopyFilesTo( events, null, remote, true, false );

      Assert.Equal( big, File.ReadAllBytes( m_server.PathOf( "remote/big.bin" ) ) );
      Assert.Equal( "small", File.ReadAllText( m_server.PathOf( "remote/sub/small.txt" ) ) );
      Assert.Equal( new[] { "/remote/big.bin", "/remote/sub/small.txt" }, items.OrderBy( item => item, StringComparer.Ordinal ) );
      // The total spans all files: 150000 + 5 = 150005, and the last report has processed all of
      // it.
      Assert.Equal( big.Length + 5, total );
      Assert.Equal( total, bytes );

      // Only items is cleared; the second copy's reports overwrite bytes and total again.
      items.Clear();
      DiskFolder down = new DiskFolder( Path.Combine( m_local, "down" ) );
      remote.CopyFilesTo( events, null, down, true, false );

      Assert.Equal( big, File.ReadAllBytes( Path.Combine( m_local, "down", "big.bin" ) ) );
      Assert.Equal( "small", File.ReadAllText( Path.Combine( m_local, "down", "sub", "small.txt" ) ) );
      Assert.Equal( 2, items.Count );
      Assert.Equal( total, bytes );
    }

    [Fact]
    public void CopyZipEntriesToServer()
    {
      byte[] big = Data( 120000 );
      Directory.CreateDirectory( Path.Combine( m_local, "tree", "sub" ) );
      File.WriteAllBytes( Path.Combine( m_local, "tree", "big.bin" ), big );
      File.WriteAllText( Path.Combine( m_local, "tree", "sub", "small.txt" ), "small" );
      string zipPath = Path.Combine( m_local, "tree.zip" );
      // Running the zip tool quietly and recursively from the tree folder, with relative names,
      // makes the entries big.bin and sub/small.txt rather than full disk paths.
      ProcessStartInfo info = new ProcessStartInfo( "zip", "-q -r \"" + zipPath + "\" big.bin sub" );
      info.WorkingDirectory = Path.Combine( m_local, "tree" );
      info.UseShellExecute = false;
      using( Process zip = Process.Start( info ) )
      {
        zip.WaitForExit();
        Assert.Equal( 0, zip.ExitCode );
      }

      long bytes = 0;
      FileSystemEvents events = new FileSystemEvents();
      events.ByteProgression += ( sender, e ) => bytes = e.AllFilesBytes.Processed;
      FtpFolder remote = new FtpFolder( m_connection, "/unzipped" );
      // The archive's entries are copied to the server like files in a disk folder.
      new ZipArchive( new DiskFile( zipPath ) ).CopyFilesTo( events, null, remote, true, false );

      Assert.Equal( big, File.ReadAllBytes( m_server.PathOf( "unzipped/big.bin" ) ) );
      Assert.Equal( "small", File.ReadAllText( m_server.PathOf( "unzipped/sub/small.txt" ) ) );
      // Processed bytes count the uncompressed contents: 120000 + 5 = 120005.
      Assert.Equal( big.Length + 5, bytes );

      // And back from the server into a new archive.
      string backPath = Path.Combine( m_local, "back.zip" );
      // backPath is not there yet, so the copy fills a new archive with the remote tree.
      remote.CopyFilesTo( new ZipArchive( new DiskFile( backPath ) ), true, false );
      // A fresh ZipArchive on the same file reads the entry back, which shows that sub was kept as
      // a folder inside the archive.
      AbstractFile small = new ZipArchive( new DiskFile( backPath ) ).GetFile( "sub/small.txt" );
      using( StreamReader reader = new StreamReader( small.OpenRead() ) )
        Assert.Equal( "small", reader.ReadToEnd() );
    }
  }
}
