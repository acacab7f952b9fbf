/*
 * Drives the static QuickFtp helpers for sending, receiving, listing and deleting against a local
 * test server, with and without progress and certificate callbacks. Each test gets a fresh server
 * and a unique temporary folder from the constructor. Dispose removes both, and deletes the folder
 * even if stopping the server throws. Local maps a name into the temporary folder, and Remote
 * seeds a file under the server's root on disk. Files lists a tree as sorted relative paths, so
 * that results can be compared whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tests.Ftp;
using Xceed.Ftp;
using Xunit;

namespace Tests.FtpFileSystem
{
  // QuickFtp against pyftpdlib on 127.0.0.1: one server over a fresh root per test.
  public class QuickFtpTests : IDisposable
  {
    private readonly FtpServer m_server;
    private readonly string m_local;

    public QuickFtpTests()
    {
      Tests.Support.Licensing.Grant();
      m_server = new FtpServer();
      m_local = Path.Combine( Path.GetTempPath(), "quickftp-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( m_local );
    }

    public void Dispose()
    {
      try
      {
        m_server.Dispose();
      }
      finally
      {
        Directory.Delete( m_local, true );
      }
    }

    private string Local( string name )
    {
      return Path.Combine( m_local, name );
    }

    private void Remote( string name, string text )
    {
      // Parent folders are made first, so nested names such as dir/deep/b.txt can be seeded in one
      // call.
      Directory.CreateDirectory( Path.GetDirectoryName( m_server.PathOf( name ) ) );
      File.WriteAllText( m_server.PathOf( name ), text );
    }

    private static string[] Files( string root )
    {
      // Cutting root.Length + 1 characters drops the root and the separator after it: under a root
      // /srv, the path /srv/dir/a.txt becomes dir/a.txt.
      return Directory.GetFiles( root, "*", SearchOption.AllDirectories )
        .Select( path => path.Substring( root.Length + 1 ) ).OrderBy( path => path, StringComparer.Ordinal ).ToArray();
    }

    [Fact]
    public void SendPlain()
    {
      Directory.CreateDirectory( Local( "up/sub" ) );
      File.WriteAllText( Local( "up/a.txt" ), "a" );
      File.WriteAllText( Local( "up/sub/b.txt" ), "bb" );
      File.WriteAllText( Local( "up/c.log" ), "c" );

      // The mask *.txt picks a.txt and sub/b.txt but not c.log.
      QuickFtp.Send( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, "/remote", Local( "up/*.txt" ) );

      // The plain overloads send recursively and keep each file's path below the destination.
      string kept = "remote" + Local( "up" );
      Assert.Equal( new[] { kept + "/a.txt", kept + "/sub/b.txt" }, Files( m_server.Root ) );
      Assert.Equal( "bb", File.ReadAllText( m_server.PathOf( kept + "/sub/b.txt" ) ) );
    }

    [Fact]
    public void SendWithCallbacks()
    {
      Directory.CreateDirectory( Local( "up" ) );
      File.WriteAllText( Local( "up/a.txt" ), "aaa" );
      File.WriteAllText( Local( "up/b.txt" ), "bbbbb" );

      List<string> items = new List<string>();
      long allBytes = 0;
      object seen = null;
      // The byte callback keeps the latest all-files count and the user object it was handed.
      QuickFtp.ByteProgressionCallback bytes = ( string name, long processed, long total, byte percent, long allProcessed, long allTotal, byte allPercent, object user ) =>
      {
        allBytes = allProcessed;
        seen = user;
      };
      // Each item report records the number of items done, out of the total, with the file's name.
      QuickFtp.ItemProgressionCallback progress = ( string name, long processed, long total, byte percent, ref bool abort, object user ) =>
        items.Add( processed + "/" + total + " " + Path.GetFileName( name ) );

      // The user object "user" given here is handed back unchanged to the callbacks.
      QuickFtp.Send( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, AuthenticationMethod.None, VerificationFlags.None, null, DataChannelProtection.Clear, false,
        "/", true, false, false, null, null, null, bytes, progress, "user", Local( "up/*" ) );

      Assert.Equal( new[] { "a.txt", "b.txt" }, Files( m_server.Root ) );
      // Reports come before each item: 0 of 2, then 1 of 2. The names are sorted separately
      // because their order is not fixed.
      Assert.Equal( new[] { "0/2", "1/2" }, items.Select( item => item.Split( ' ' )[ 0 ] ) );
      Assert.Equal( new[] { "a.txt", "b.txt" }, items.Select( item => item.Split( ' ' )[ 1 ] ).OrderBy( name => name, StringComparer.Ordinal ) );
      // allProcessed covers both files: 3 + 5 = 8.
      Assert.Equal( 8, allBytes );
      Assert.Equal( "user", seen );

      // Aborting from the item callback stops the transfer before the item it reports.
      QuickFtp.ItemProgressionCallback abortSecond = ( string name, long processed, long total, byte percent, ref bool abort, object user ) => abort = ( processed == 1 );
      QuickFtp.Receive( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, AuthenticationMethod.None, VerificationFlags.None, null, DataChannelProtection.Clear, false,
        Local( "down" ), true, false, false, null, null, null, null, abortSecond, null, "*" );
      // Only the first file reaches down.
      Assert.Single( Files( Local( "down" ) ) );
    }

    [Fact]
    public void ReceivePlain()
    {
      Remote( "dir/a.txt", "a" );
      Remote( "dir/deep/b.txt", "bb" );
      Remote( "dir/c.log", "c" );

      QuickFtp.Receive( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, Local( "down" ), "dir/*.txt" );

      Assert.Equal( new[] { "dir/a.txt", "dir/deep/b.txt" }, Files( Local( "down" ) ) );
      Assert.Equal( "bb", File.ReadAllText( Local( "down/dir/deep/b.txt" ) ) );
    }

    [Fact]
    public void GetFtpContents()
    {
      Remote( "dir/a.txt", "a" );
      Remote( "dir/deep/b.txt", "bb" );
      Remote( "dir/c.log", "ccc" );

      // With recursion on, every item matching any of the masks is returned: *.txt gives a.txt and
      // deep/b.txt, and *.log gives c.log, with sizes 1, 2 and 3.
      QuickFtpItem[] items = QuickFtp.GetFtpContents( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, "/dir", true, "*.txt", "*.log" );

      Assert.Equal( new[] { "/dir/a.txt 1", "/dir/c.log 3", "/dir/deep/b.txt 2" },
        items.Select( item => item.FullName + " " + item.Size ).OrderBy( item => item, StringComparer.Ordinal ) );
      // Without recursion, deep/b.txt is not reached.
      Assert.Equal( new[] { "a.txt" }, QuickFtp.GetFtpContents( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, "/dir", false, "*.txt" ).Select( item => item.Name ) );
    }

    [Fact]
    public void Delete()
    {
      Remote( "a.log", "a" );
      Remote( "dir/b.log", "b" );
      Remote( "dir/deep/c.log", "c" );
      Remote( "dir/keep.txt", "k" );

      QuickFtp.Delete( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, true, "dir/*.log" );

      Assert.Equal( new[] { "a.log", "dir/keep.txt" }, Files( m_server.Root ) );
      // A mask whose folder does not exist throws ArgumentException.
      Assert.Throws<ArgumentException>( () => QuickFtp.Delete( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, false, "none/*" ) );
    }

    [Fact]
    public void FileSystemErrorsComeAsQuickFtpException()
    {
      File.WriteAllText( Local( "a.txt" ), "a" );
      Remote( "a.txt", "old" );

      Assert.Throws<QuickFtpException>( () => QuickFtp.GetFtpContents( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, "/none", false ) );
      // Sending a.txt onto the existing remote a.txt with the flags false fails with
      // QuickFtpException, and the check after it shows the remote file still holds its old text.
      Assert.Throws<QuickFtpException>( () => QuickFtp.Send( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, AuthenticationMethod.None, VerificationFlags.None, null, DataChannelProtection.Clear, false,
        "/", false, false, false, null, null, null, null, null, null, Local( "a.txt" ) ) );
      Assert.Equal( "old", File.ReadAllText( m_server.PathOf( "a.txt" ) ) );
    }

    // Over explicit TLS the certificate callbacks decide on the server's certificate and see its request for the client's.
    [Fact]
    public void GetFtpContentsAndDeleteWithCallbacks()
    {
      using( FtpServer server = new FtpServer( "--tls" ) )
      {
        File.WriteAllText( server.PathOf( "a.txt" ), "a" );
        File.WriteAllText( server.PathOf( "b.log" ), "b" );
        List<string> received = new List<string>();
        int required = 0;
        // The callback captures answer, so changing it later changes what the next connection
        // decides.
        VerificationAction answer = VerificationAction.Accept;
        QuickFtp.CertificateReceivedCallback onReceived = ( Certificate certificate, ref VerificationAction action, ref VerificationFlags flags, VerificationStatus status ) =>
        {
          received.Add( certificate.Subject );
          // The callback returns its decision on the server's certificate through action.
          action = answer;
        };
        // This callback only counts the requests and supplies no certificate.
        QuickFtp.CertificateRequiredCallback onRequired = certificate => required++;

        QuickFtpItem[] items = QuickFtp.GetFtpContents( "127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, AuthenticationMethod.Tls, VerificationFlags.None, null, DataChannelProtection.Private, false,
          null, 30, true, RepresentationType.Binary, null, "/", false, null, onReceived, onRequired, "*" );
        Assert.Equal( new[] { "a.txt", "b.log" }, items.Select( item => item.Name ).OrderBy( name => name, StringComparer.Ordinal ) );
        Assert.Contains( "CN=127.0.0.1", received );
        Assert.True( required > 0 );

        QuickFtp.Delete( "127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, AuthenticationMethod.Tls, VerificationFlags.None, null, DataChannelProtection.Private, false,
          false, null, 30, true, RepresentationType.Binary, null, null, onReceived, onRequired, null, "*.log" );
        Assert.Equal( new[] { "a.txt" }, Files( server.Root ) );

        // Rejecting the server's certificate makes the delete fail, and the listing after it shows
        // that a.txt is still there.
        answer = VerificationAction.Reject;
        Assert.ThrowsAny<Exception>( () => QuickFtp.Delete( "127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, AuthenticationMethod.Tls, VerificationFlags.None, null, DataChannelProtection.Private, false,
          false, null, 30, true, RepresentationType.Binary, null, null, onReceived, onRequired, null, "*" ) );
        Assert.Equal( new[] { "a.txt" }, Files( server.Root ) );
      }
    }
  }
}
