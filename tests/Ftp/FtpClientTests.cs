using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xceed.Ftp;
using Xunit;

namespace Tests.Ftp
{
  // FtpClient against pyftpdlib on 127.0.0.1: one server over a fresh root folder per test.
  public class FtpClientTests : IDisposable
  {
    private readonly FtpServer m_server;
    private readonly FtpClient m_client;
    /// <summary>
    /// Client-side folder for local source and target files, unique to each test.
    /// </summary>
    private readonly string m_local;

    public FtpClientTests()
    {
      Tests.Support.Licensing.Grant();
      m_server = new FtpServer();
      m_client = new FtpClient();
      m_local = Path.Combine( Path.GetTempPath(), "ftplocal-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( m_local );
    }

    public void Dispose()
    {
      try
      {
        if( m_client.Connected )
          m_client.Disconnect();
      }
      finally
      {
        m_server.Dispose();
        Directory.Delete( m_local, true );
      }
    }

    /// <summary>
    /// Connects and logs in with the server's fixed account. Tests that check failures connect by
    /// hand instead.
    /// </summary>
    private void Login()
    {
      m_client.Connect( "127.0.0.1", m_server.Port );
      m_client.Login( FtpServer.User, FtpServer.Password );
    }

    private string Local( string name )
    {
      return Path.Combine( m_local, name );
    }

    /// <summary>
    /// Seeding with the size makes the output depend on size alone: Data( 10 ) called twice gives
    /// the same ten bytes, which ResumeAndAppend and ConnectThroughHttpProxy rely on.
    /// </summary>
    private static byte[] Data( int size )
    {
      byte[] data = new byte[ size ];
      new Random( size ).NextBytes( data );
      return data;
    }

    [Fact]
    public void ConnectAndLogin()
    {
      Login();

      Assert.True( m_client.Connected );
      Assert.Equal( FtpClientState.Connected, m_client.State );
      Assert.Equal( "/", m_client.GetCurrentFolder() );
    }

    [Fact]
    public void WrongPasswordIsReportedWithTheServerReply()
    {
      m_client.Connect( "127.0.0.1", m_server.Port );

      FtpException error = Assert.ThrowsAny<FtpException>( () => m_client.Login( FtpServer.User, "wrong" ) );

      // The reply exception may be wrapped, so the chain is searched instead of checking error
      // itself.
      FtpReplyException reply = FindReplyException( error );
      Assert.Equal( 530, reply.Reply.ReplyCode );
      Assert.Equal( FtpReplyType.PermanentNegativeCompletion, reply.Reply.Type );
      Assert.Contains( "Authentication failed", reply.Message );
      // A failed login does not drop the control connection.
      Assert.True( m_client.Connected );
    }

    private static FtpReplyException FindReplyException( Exception error )
    {
      // Walks from the outer exception inward and returns the first FtpReplyException. Reaching
      // the end of the chain fails the test.
      for( ; error != null; error = error.InnerException )
      {
        if( error is FtpReplyException )
          return ( FtpReplyException )error;
      }

      throw new Xunit.Sdk.XunitException( "No FtpReplyException in the chain." );
    }

    [Fact]
    public void CommandsNeedAConnection()
    {
      // No Connect was made, so the client refuses before sending anything and stays NotConnected.
      Assert.Throws<FtpInvalidStateException>( () => m_client.GetCurrentFolder() );
      Assert.Equal( FtpClientState.NotConnected, m_client.State );
    }

    [Fact]
    public void Folders()
    {
      Login();

      m_client.CreateFolder( "a" );
      m_client.ChangeCurrentFolder( "a" );
      Assert.Equal( "/a", m_client.GetCurrentFolder() );
      m_client.CreateFolder( "b" );
      m_client.ChangeToParentFolder();
      Assert.Equal( "/", m_client.GetCurrentFolder() );
      // b was created relative to the current folder /a, so it sits at a/b on disk.
      Assert.True( Directory.Exists( m_server.PathOf( "a/b" ) ) );

      // Paths are relative to the current folder, which is / again at this point.
      m_client.DeleteFolder( "a/b" );
      Assert.False( Directory.Exists( m_server.PathOf( "a/b" ) ) );
      Assert.ThrowsAny<FtpException>( () => m_client.ChangeCurrentFolder( "missing" ) );
    }

    [Fact]
    public void DeleteFolderRecursively()
    {
      Directory.CreateDirectory( m_server.PathOf( "tree/sub/deeper" ) );
      File.WriteAllText( m_server.PathOf( "tree/one.txt" ), "1" );
      File.WriteAllText( m_server.PathOf( "tree/sub/deeper/two.txt" ), "2" );
      Login();

      // tree is not empty, so a plain delete is refused and the recursive overload is needed.
      Assert.ThrowsAny<FtpException>( () => m_client.DeleteFolder( "tree" ) );
      m_client.DeleteFolder( "tree", true );

      Assert.False( Directory.Exists( m_server.PathOf( "tree" ) ) );
      // The recursive delete leaves the current folder at the root.
      Assert.Equal( "/", m_client.GetCurrentFolder() );
    }

    /// <summary>
    /// Uses three different sizes so the files can be told apart: one.txt has 3 bytes, two.dat 1234
    /// bytes and sub/three.txt 7 bytes.
    /// </summary>
    private void MakeListingTree()
    {
      File.WriteAllBytes( m_server.PathOf( "one.txt" ), Data( 3 ) );
      File.WriteAllBytes( m_server.PathOf( "two.dat" ), Data( 1234 ) );
      Directory.CreateDirectory( m_server.PathOf( "sub" ) );
      File.WriteAllBytes( m_server.PathOf( "sub/three.txt" ), Data( 7 ) );
    }

    private static string Describe( FtpItemInfoList items )
    {
      // Sorting by name removes the server's order. Folders omit the size, so one.txt gives
      // one.txt:File:3 and sub gives sub:Folder.
      return string.Join( ",", items.Cast<FtpItemInfo>().OrderBy( item => item.Name )
        .Select( item => item.Name + ":" + item.Type + ( item.Type == FtpItemType.File ? ":" + item.Size : "" ) ) );
    }

    [Fact]
    public void FolderContentsByList()
    {
      MakeListingTree();
      Login();

      Assert.Equal( "one.txt:File:3,sub:Folder,two.dat:File:1234", Describe( m_client.GetFolderContents() ) );
      // The mask matches only the top level, so sub/three.txt is not listed; a folder path before
      // the mask lists inside that folder.
      Assert.Equal( "one.txt:File:3", Describe( m_client.GetFolderContents( "*.txt" ) ) );
      Assert.Equal( "three.txt:File:7", Describe( m_client.GetFolderContents( "sub/*.txt" ) ) );

      // The mask names a single file, so index 0 is two.dat.
      FtpItemInfo file = m_client.GetFolderContents( "two.dat" )[ 0 ];
      // pyftpdlib gives LIST times in UTC.
      Assert.Equal( File.GetLastWriteTimeUtc( m_server.PathOf( "two.dat" ) ).Date, file.DateTime.Date );
    }

    [Fact]
    public void FolderContentsByMachineListing()
    {
      MakeListingTree();
      Login();

      m_client.ChangeListingMethod( ListingMethod.MachineFormat );

      Assert.Equal( ListingMethod.MachineFormat, m_client.ListingMethod );
      Assert.Equal( "one.txt:File:3,sub:Folder,two.dat:File:1234", Describe( m_client.GetFolderContents() ) );
      // Under machine listing, passing a folder name lists that folder's contents.
      Assert.Equal( "three.txt:File:7", Describe( m_client.GetFolderContents( "sub" ) ) );

      FtpItemInfo file = m_client.GetFolderContents().Cast<FtpItemInfo>().Single( item => item.Name == "two.dat" );
      // LastWrite is compared with the local write time to within two seconds, a closer check than
      // the date-only one in the LIST test.
      Assert.True( Math.Abs( ( File.GetLastWriteTime( m_server.PathOf( "two.dat" ) ) - file.LastWrite ).TotalSeconds ) < 2 );
    }

    [Fact]
    public void AutomaticListingMethodChoosesMachineListing()
    {
      Login();

      m_client.ChangeListingMethod( ListingMethod.Automatic );

      // Automatic is not kept as the value: the client settles on MachineFormat.
      Assert.Equal( ListingMethod.MachineFormat, m_client.ListingMethod );
    }

    [Fact]
    public void RawFolderContents()
    {
      MakeListingTree();
      Login();

      StringList lines = m_client.GetRawFolderContents();
      // Each of the three items from MakeListingTree gives one line, and the first is one.txt in
      // Unix form, starting with the dash that marks a file.
      Assert.Equal( 3, lines.Count );
      Assert.StartsWith( "-", lines[ 0 ] );
      Assert.EndsWith( " one.txt", lines[ 0 ] );

      // With true, only the names come back.
      StringList names = m_client.GetRawFolderContents( true );
      Assert.Equal( new[] { "one.txt", "sub", "two.dat" }, names.Cast<string>().ToArray() );
    }

    [Fact]
    public void ParsingListingLineCanRejectAndAccept()
    {
      MakeListingTree();
      Login();
      m_client.ParsingListingLine += ( sender, e ) =>
      {
        // Lines already rejected stay rejected. Valid lines are dropped when the name ends in
        // .dat, so two.dat vanishes from the result.
        if( e.Valid )
          e.Valid = !e.Item.Name.EndsWith( ".dat" );
      };

      Assert.Equal( "one.txt:File:3,sub:Folder", Describe( m_client.GetFolderContents() ) );
    }

    [Fact]
    public void SendAndReceiveFiles()
    {
      byte[] data = Data( 100000 );
      File.WriteAllBytes( Local( "up.bin" ), data );
      Login();

      m_client.SendFile( Local( "up.bin" ), "remote.bin" );
      Assert.Equal( data, File.ReadAllBytes( m_server.PathOf( "remote.bin" ) ) );

      m_client.ReceiveFile( "remote.bin", Local( "down.bin" ) );
      Assert.Equal( data, File.ReadAllBytes( Local( "down.bin" ) ) );

      // The stream overload sends what the stream holds, here the first 10 bytes of data.
      m_client.SendFile( new MemoryStream( data, 0, 10 ), "stream.bin" );
      Assert.Equal( data.Take( 10 ), File.ReadAllBytes( m_server.PathOf( "stream.bin" ) ) );

      MemoryStream received = new MemoryStream();
      m_client.ReceiveFile( "remote.bin", received );
      Assert.Equal( data, received.ToArray() );
    }

    [Fact]
    public void ResumeAndAppend()
    {
      byte[] data = Data( 50000 );
      File.WriteAllBytes( m_server.PathOf( "file.bin" ), data );
      File.WriteAllBytes( Local( "part.bin" ), data.Take( 20000 ).ToArray() );
      Login();

      // Resumes at 20000 into the local file that already holds the first 20000 bytes, appending
      // the remaining 30000 to give all 50000.
      m_client.ReceiveFile( "file.bin", 20000, Local( "part.bin" ), true );
      Assert.Equal( data, File.ReadAllBytes( Local( "part.bin" ) ) );

      MemoryStream tail = new MemoryStream();
      // From offset 49990, only the last 10 of the 50000 bytes arrive.
      m_client.ReceiveFile( "file.bin", 49990, tail );
      Assert.Equal( data.Skip( 49990 ), tail.ToArray() );

      File.WriteAllBytes( Local( "more.bin" ), Data( 10 ) );
      // true appends the 10 bytes to the remote file, making 50010 bytes. Data( 10 ) gives the
      // same bytes again for the check.
      m_client.SendFile( Local( "more.bin" ), "file.bin", true );
      Assert.Equal( data.Concat( Data( 10 ) ), File.ReadAllBytes( m_server.PathOf( "file.bin" ) ) );
    }

    [Fact]
    public void SendFileToUniqueName()
    {
      File.WriteAllText( Local( "unique.txt" ), "unique" );
      Login();

      // The server picks the remote name and the client returns it, so two sends give two
      // different files.
      string first = m_client.SendFileToUniqueName( Local( "unique.txt" ) );
      string second = m_client.SendFileToUniqueName( new MemoryStream( Encoding.ASCII.GetBytes( "other" ) ) );

      Assert.NotEqual( first, second );
      Assert.Equal( "unique", File.ReadAllText( m_server.PathOf( first ) ) );
      Assert.Equal( "other", File.ReadAllText( m_server.PathOf( second ) ) );
    }

    [Fact]
    public void DownloadAndUploadStreams()
    {
      byte[] data = Data( 70000 );
      File.WriteAllBytes( m_server.PathOf( "file.bin" ), data );
      Login();

      // Starts the download at offset 100 of the 70000 bytes; the stream can only be read.
      using( Stream download = m_client.GetDownloadStream( "file.bin", 100 ) )
      {
        Assert.False( download.CanWrite );
        Assert.Equal( data.Skip( 100 ), ReadAll( download ) );
      }

      // Disposing the download stream ends the transfer and returns the client to Connected.
      Assert.Equal( FtpClientState.Connected, m_client.State );

      using( Stream upload = m_client.GetUploadStream( "copy.bin" ) )
      {
        Assert.False( upload.CanRead );
        upload.Write( data, 0, data.Length );
      }

      // The uploaded bytes are on the server once the upload stream has been disposed.
      Assert.Equal( data, File.ReadAllBytes( m_server.PathOf( "copy.bin" ) ) );
      Assert.Equal( "/", m_client.GetCurrentFolder() );
    }

    private static byte[] ReadAll( Stream stream )
    {
      MemoryStream copy = new MemoryStream();
      stream.CopyTo( copy );
      return copy.ToArray();
    }

    [Fact]
    public void ReceiveMultipleFiles()
    {
      Directory.CreateDirectory( m_server.PathOf( "tree/sub" ) );
      File.WriteAllText( m_server.PathOf( "tree/a.txt" ), "a" );
      File.WriteAllText( m_server.PathOf( "tree/b.dat" ), "b" );
      File.WriteAllText( m_server.PathOf( "tree/sub/c.txt" ), "c" );
      Login();

      // With these arguments the transfer descends into tree/sub and keeps the tree folder under
      // m_local. b.dat does not match the mask.
      m_client.ReceiveMultipleFiles( "tree/*.txt", m_local, true, true );

      Assert.Equal( "a", File.ReadAllText( Local( "tree/a.txt" ) ) );
      Assert.Equal( "c", File.ReadAllText( Local( "tree/sub/c.txt" ) ) );
      Assert.False( File.Exists( Local( "tree/b.dat" ) ) );
    }

    [Fact]
    public void MultipleFileTransferErrorCanIgnoreAFile()
    {
      Directory.CreateDirectory( m_server.PathOf( "tree" ) );
      File.WriteAllText( m_server.PathOf( "tree/a.txt" ), "a" );
      File.WriteAllText( m_server.PathOf( "tree/b.txt" ), "b" );
      // A local folder named a.txt stands where the file a.txt should be written, so receiving
      // that file fails.
      Directory.CreateDirectory( Local( "tree/a.txt" ) );
      List<string> errors = new List<string>();
      m_client.MultipleFileTransferError += ( sender, e ) =>
      {
        errors.Add( e.RemoteItemName );
        // Ignore skips the failed file and lets the transfer go on to b.txt.
        e.Action = MultipleFileTransferErrorAction.Ignore;
      };
      Login();

      m_client.ReceiveMultipleFiles( "tree/*.txt", m_local, false, true );

      Assert.Equal( new[] { "a.txt" }, errors );
      Assert.Equal( "b", File.ReadAllText( Local( "tree/b.txt" ) ) );
      Assert.Equal( FtpClientState.Connected, m_client.State );
    }

    [Fact]
    public void SendMultipleFiles()
    {
      Directory.CreateDirectory( Local( "tree/sub" ) );
      File.WriteAllText( Local( "tree/a.txt" ), "a" );
      File.WriteAllText( Local( "tree/b.dat" ), "b" );
      File.WriteAllText( Local( "tree/sub/c.txt" ), "c" );
      Login();
      m_client.CreateFolder( "dest" );
      m_client.ChangeCurrentFolder( "dest" );

      // Files land under the current folder dest. sub is kept, but the tree folder itself is not,
      // unlike with ReceiveMultipleFiles.
      m_client.SendMultipleFiles( Path.Combine( Local( "tree" ), "*.txt" ), true, true );

      Assert.Equal( "a", File.ReadAllText( m_server.PathOf( "dest/a.txt" ) ) );
      Assert.Equal( "c", File.ReadAllText( m_server.PathOf( "dest/sub/c.txt" ) ) );
      Assert.False( File.Exists( m_server.PathOf( "dest/b.dat" ) ) );
    }

    [Fact]
    public void RenameAndDeleteFiles()
    {
      File.WriteAllText( m_server.PathOf( "old.txt" ), "x" );
      Login();

      m_client.RenameFile( "old.txt", "new.txt" );
      Assert.False( File.Exists( m_server.PathOf( "old.txt" ) ) );
      Assert.True( File.Exists( m_server.PathOf( "new.txt" ) ) );

      m_client.DeleteFile( "new.txt" );
      Assert.False( File.Exists( m_server.PathOf( "new.txt" ) ) );
      // Deleting a file that is already gone is reported as an error.
      Assert.ThrowsAny<FtpException>( () => m_client.DeleteFile( "new.txt" ) );
    }

    [Fact]
    public void AsciiConvertsLineEndsAndBinaryDoesNot()
    {
      // The server file has Unix line ends.
      File.WriteAllText( m_server.PathOf( "lines.txt" ), "one\ntwo\n" );
      Login();

      m_client.RepresentationType = RepresentationType.Binary;
      m_client.ReceiveFile( "lines.txt", Local( "binary.txt" ) );
      m_client.RepresentationType = RepresentationType.Ascii;
      m_client.ReceiveFile( "lines.txt", Local( "ascii.txt" ) );
      m_client.SendFile( new MemoryStream( Encoding.ASCII.GetBytes( "a\rb" ) ), "up.txt" );

      // File.ReadAllText leaves line ends alone, so the expected strings show the bytes as
      // transferred. Binary keeps \n, while ASCII mode turns each \n into \r\n on download and a
      // lone \r into \n on upload.
      Assert.Equal( "one\ntwo\n", File.ReadAllText( Local( "binary.txt" ) ) );
      Assert.Equal( "one\r\ntwo\r\n", File.ReadAllText( Local( "ascii.txt" ) ) );
      Assert.Equal( "a\nb", File.ReadAllText( m_server.PathOf( "up.txt" ) ) );
    }

    [Theory]
    [InlineData( true )]
    [InlineData( false )]
    public void PassiveAndActiveTransfers( bool passive )
    {
      byte[] data = Data( 30000 );
      List<string> commands = new List<string>();
      m_client.CommandSent += ( sender, e ) => commands.Add( e.Command );
      m_client.PassiveTransfer = passive;
      Login();

      m_client.SendFile( new MemoryStream( data ), "file.bin" );
      MemoryStream received = new MemoryStream();
      m_client.ReceiveFile( "file.bin", received );

      Assert.Equal( data, received.ToArray() );
      Assert.Single( m_client.GetFolderContents() );
      // The upload, the download and the listing each open one data connection, so three PASV or
      // three PORT commands are expected.
      Assert.Equal( 3, commands.Count( command => command.StartsWith( passive ? "PASV" : "PORT" ) ) );
    }

    [Fact]
    public void Events()
    {
      File.WriteAllBytes( m_server.PathOf( "file.bin" ), Data( 200000 ) );
      List<string> commands = new List<string>();
      List<int> replies = new List<int>();
      List<FtpClientState> states = new List<FtpClientState>();
      List<long> transferred = new List<long>();
      m_client.CommandSent += ( sender, e ) => commands.Add( e.Command );
      m_client.ReplyReceived += ( sender, e ) => replies.Add( e.Reply.ReplyCode );
      m_client.StateChanged += ( sender, e ) => states.Add( m_client.State );
      // All handlers are attached before Login, so the connect and login traffic is recorded too.
      m_client.FileTransferStatus += ( sender, e ) => transferred.Add( e.BytesTransferred );

      Login();
      m_client.ReceiveFile( "file.bin", new MemoryStream() );

      // USER and PASS are the first commands, so connecting sends no command before login.
      Assert.Equal( new[] { "USER test", "PASS secret" }, commands.Take( 2 ) );
      Assert.Contains( "RETR file.bin", commands );
      // 220 is the greeting, 331 asks for the password and 230 confirms the login; the last reply,
      // 226, ends the download.
      Assert.Equal( new[] { 220, 331, 230 }, replies.Take( 3 ) );
      Assert.Equal( 226, replies.Last() );
      // Connecting, logging in and receiving each pass through their own state, and each returns
      // to Connected afterwards.
      Assert.Equal( "Connecting,Connected,LoggingIn,Connected,ReceivingFile,Connected", string.Join( ",", states ) );
      // The last progress report carries the full 200000 bytes.
      Assert.Equal( 200000, transferred.Last() );
    }

    [Fact]
    public void MultilineReplies()
    {
      Login();

      // The feature list arrives as a multiline reply. Its lines are trimmed because feature lines
      // begin with a space.
      StringList features = m_client.GetRawExtendedFeatures();

      Assert.Contains( features.Cast<string>(), line => line.Trim().StartsWith( "MLST type*;" ) );
      Assert.Contains( features.Cast<string>(), line => line.Trim() == "REST STREAM" );
    }

    [Fact]
    public void ConnectThroughHttpProxy()
    {
      // A separate server started with the proxy option supplies the proxy port; the test's own
      // m_server is not used here.
      using( FtpServer server = new FtpServer( true ) )
      {
        File.WriteAllBytes( server.PathOf( "file.bin" ), Data( 70001 ) );
        FtpClient client = new FtpClient();
        client.Proxy = new HttpProxyClient( "127.0.0.1", server.ProxyPort );

        client.Connect( "127.0.0.1", server.Port );
        client.Login( FtpServer.User, FtpServer.Password );
        MemoryStream received = new MemoryStream();
        client.ReceiveFile( "file.bin", received );
        client.Disconnect();

        // Data( 70001 ) recomputes the same bytes because the generator is seeded with the size.
        Assert.Equal( Data( 70001 ), received.ToArray() );
      }
    }

    [Fact]
    public void ProxyRefusalIsReported()
    {
      using( FtpServer server = new FtpServer( true ) )
      {
        FtpClient client = new FtpClient();
        client.Proxy = new HttpProxyClient( "127.0.0.1", server.ProxyPort );

        // Nothing listens on port 1: the proxy answers 502.
        FtpException error = Assert.ThrowsAny<FtpException>( () => client.Connect( "127.0.0.1", 1 ) );

        Exception inner = error;
        // Searches the chain for the proxy's HTTP reply rather than assuming it is the outer
        // exception.
        while( inner != null && !( inner is HttpReplyException ) )
          inner = inner.InnerException;
        Assert.Equal( 502, ( ( HttpReplyException )inner ).Reply.ReplyCode );
        // A refused proxy connection leaves the client disconnected.
        Assert.False( client.Connected );
      }
    }
  }
}
