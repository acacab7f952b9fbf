/*
 * Checks FtpConnection, FtpFile and QuickFtp over TLS, with MODE Z compression, and in FXP copies
 * between two TLS servers. Each test starts the one or two servers it needs in m_server and
 * m_other. Dispose stops whichever of them were set and then deletes the per-test temporary
 * folder. Connect builds a TLS connection with a private data channel, explicit or implicit
 * according to its flag. ReadAll reads a remote file whole into memory.
 */
using System;
using System.IO;
using System.Linq;
using Tests.Ftp;
using Xceed.FileSystem;
using Xceed.Ftp;
using Xunit;

namespace Tests.FtpSecure
{
  // FtpConnection, FtpFile and QuickFtp with implicit and explicit TLS, MODE Z and FXP.
  public class FtpConnectionSecureTests : IDisposable
  {
    /// <summary>
    /// These fields are not readonly because each test assigns only the servers it needs, and
    /// Dispose skips those left null.
    /// </summary>
    private FtpServer m_server;
    private FtpServer m_other;
    private readonly string m_local;

    public FtpConnectionSecureTests()
    {
      Tests.Support.Licensing.Grant();
      m_local = Path.Combine( Path.GetTempPath(), "ftpsecure-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( m_local );
    }

    public void Dispose()
    {
      try
      {
        foreach( FtpServer server in new FtpServer[] { m_server, m_other } )
        {
          if( server != null )
            server.Dispose();
        }
      }
      finally
      {
        Directory.Delete( m_local, true );
      }
    }

    /// <summary>
    /// The same size always gives the same bytes, so calling Data(50000) twice yields equal arrays.
    /// </summary>
    private static byte[] Data( int size )
    {
      byte[] data = new byte[ size ];
      new Random( size ).NextBytes( data );
      return data;
    }

    private static byte[] ReadAll( AbstractFile file )
    {
      MemoryStream copy = new MemoryStream();
      using( Stream stream = file.OpenRead() )
        stream.CopyTo( copy );
      return copy.ToArray();
    }

    private static FtpConnection Connect( FtpServer server, bool implicitTls )
    {
      // When true, the last argument selects implicit TLS, and when false, explicit TLS.
      return new FtpConnection( "127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, AuthenticationMethod.Tls,
        VerificationFlags.None, null, DataChannelProtection.Private, implicitTls );
    }

    [Fact]
    public void FilesThroughAnImplicitTlsConnection()
    {
      m_server = new FtpServer( "--implicit" );
      File.WriteAllBytes( m_server.PathOf( "down.bin" ), Data( 50000 ) );
      VerificationStatus status = VerificationStatus.NoError;

      using( FtpConnection connection = Connect( m_server, true ) )
      {
        // The handler keeps the status of the certificate it last saw, which is checked after the
        // connection is closed.
        connection.CertificateReceived += ( sender, e ) => status = e.Status;

        Assert.Equal( new[] { "down.bin" }, new FtpFolder( connection ).GetFiles( false ).Select( file => file.Name ).ToArray() );
        Assert.Equal( Data( 50000 ), ReadAll( new FtpFile( connection, "/down.bin" ) ) );
        using( Stream stream = new FtpFile( connection, "/up.bin" ).CreateWrite() )
        {
          // While this connection writes, a second one lists, under implicit TLS too.
          Assert.Equal( 2, new FtpFolder( connection ).GetFiles( false ).Length );
          stream.Write( Data( 3000 ), 0, 3000 );
        }
      }

      Assert.Equal( Data( 3000 ), File.ReadAllBytes( m_server.PathOf( "up.bin" ) ) );
      // The status is a set of flags, so UntrustedRoot is tested by masking rather than by
      // equality.
      Assert.Equal( VerificationStatus.UntrustedRoot, status & VerificationStatus.UntrustedRoot );
    }

    // The overloads taking a TransferMode set FtpConnection.TransferMode, which sends MODE Z.
    [Fact]
    public void QuickFtpSendsAndReceivesInModeZ()
    {
      m_server = new FtpServer( "--modez" );
      string sent = Path.Combine( m_local, "sent.bin" );
      File.WriteAllBytes( sent, Data( 120000 ) );
      StringWriter trace = new StringWriter();

      // The TransferMode argument, just before the file list, puts the connection in MODE Z. The
      // trace writer passed here records the commands checked at the end.
      QuickFtp.Send( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, AuthenticationMethod.None, VerificationFlags.None, null,
        DataChannelProtection.Clear, false, "/", true, false, false, null, 30, true, RepresentationType.Binary, trace, null, null, null, null, null, null,
        TransferMode.ZLibCompressed, sent );
      Assert.Equal( Data( 120000 ), File.ReadAllBytes( m_server.PathOf( "sent.bin" ) ) );

      string received = Path.Combine( m_local, "received" );
      Directory.CreateDirectory( received );
      // The receive writes into a local folder created just before it, and also runs in MODE Z.
      QuickFtp.Receive( "127.0.0.1", m_server.Port, FtpServer.User, FtpServer.Password, AuthenticationMethod.None, VerificationFlags.None, null,
        DataChannelProtection.Clear, false, received, true, false, false, null, 30, true, RepresentationType.Binary, null, null, null, null, null, null, null,
        TransferMode.ZLibCompressed, "/sent.bin" );
      Assert.Equal( Data( 120000 ), File.ReadAllBytes( Path.Combine( received, "sent.bin" ) ) );
      Assert.Contains( "> MODE Z", trace.ToString() );
    }

    // Both connections under explicit TLS with PROT P: the servers settle the TLS roles by SSCN.
    [Fact]
    public void FtpFileCopiedByFxpBetweenTwoTlsConnections()
    {
      m_server = new FtpServer( "--tls" );
      m_other = new FtpServer( "--tls" );
      File.WriteAllBytes( m_server.PathOf( "file.bin" ), Data( 80000 ) );
      StringWriter trace = new StringWriter();

      using( FtpConnection source = Connect( m_server, false ) )
      using( FtpConnection target = Connect( m_other, false ) )
      {
        source.TraceWriter = TextWriter.Synchronized( trace );
        source.FxpTransferPolicy = FxpTransferPolicy.AcceptOutgoingTransfers;
        target.FxpTransferPolicy = FxpTransferPolicy.AcceptIncomingTransfers;

        new FtpFile( source, "/file.bin" ).CopyTo( new FtpFile( target, "/copy.bin" ), false );
      }

      Assert.Equal( Data( 80000 ), File.ReadAllBytes( m_other.PathOf( "copy.bin" ) ) );
      // The check reads the source connection's trace, where SSCN was sent.
      Assert.Contains( "> SSCN ON", trace.ToString() );
    }
  }
}
