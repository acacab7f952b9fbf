using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using Tests.Ftp;
using Xceed.Ftp;
using Xunit;

namespace Tests.FtpSecure
{
  // FtpClient over TLS against pyftpdlib's TLS handler (a self-signed certificate for 127.0.0.1).
  public class FtpTlsTests : IDisposable
  {
    private FtpServer m_server;
    private readonly FtpClient m_client;

    public FtpTlsTests()
    {
      Tests.Support.Licensing.Grant();
      m_client = new FtpClient();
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
        if( m_server != null )
          m_server.Dispose();
      }
    }

    private static byte[] Data( int size )
    {
      byte[] data = new byte[ size ];
      new Random( size ).NextBytes( data );
      return data;
    }

    // A self-signed client certificate with its key, made by openssl in a PKCS#12 file.
    private static Certificate ClientCertificate()
    {
      string folder = Path.Combine( Path.GetTempPath(), "ftpclientcert-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( folder );
      try
      {
        string pem = Path.Combine( folder, "client.pem" );
        string pfx = Path.Combine( folder, "client.pfx" );
        Run( "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=client -keyout \"" + pem + "\" -out \"" + pem + "\"" );
        Run( "pkcs12 -export -in \"" + pem + "\" -out \"" + pfx + "\" -passout pass:secret -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1" );
        return new Certificate( pfx, "secret" );
      }
      finally
      {
        Directory.Delete( folder, true );
      }
    }

    private static void Run( string arguments )
    {
      ProcessStartInfo info = new ProcessStartInfo( "openssl", arguments );
      info.UseShellExecute = false;
      info.RedirectStandardError = true;
      using( Process process = Process.Start( info ) )
      {
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True( process.ExitCode == 0, error );
      }
    }

    private void Start( string option )
    {
      m_server = new FtpServer( option );
      File.WriteAllBytes( m_server.PathOf( "down.bin" ), Data( 70000 ) );
    }

    private void ListAndTransfer()
    {
      Assert.Equal( new[] { "down.bin" }, m_client.GetFolderContents().Cast<FtpItemInfo>().Select( item => item.Name ).ToArray() );
      MemoryStream received = new MemoryStream();
      m_client.ReceiveFile( "down.bin", received );
      Assert.Equal( Data( 70000 ), received.ToArray() );
      m_client.SendFile( new MemoryStream( Data( 5000 ) ), "up.bin" );
      Assert.Equal( Data( 5000 ), File.ReadAllBytes( m_server.PathOf( "up.bin" ) ) );
    }

    // AUTH, PBSZ and PROT P; the caller sees the self-signed certificate and hands its own when asked.
    [Theory]
    [InlineData( AuthenticationMethod.Tls )]
    [InlineData( AuthenticationMethod.Ssl )]
    public void ListingAndTransferUnderExplicitTlsWithPrivateDataChannel( AuthenticationMethod method )
    {
      Start( "--tls" );
      VerificationStatus status = VerificationStatus.NoError;
      Certificate serverCertificate = null;
      m_client.CertificateReceived += ( sender, e ) =>
      {
        status = e.Status;
        serverCertificate = e.ServerCertificate;
      };
      Certificate clientCertificate = ClientCertificate();
      int required = 0;
      m_client.CertificateRequired += ( sender, e ) =>
      {
        required++;
        e.Certificate = clientCertificate;
      };

      m_client.Connect( "127.0.0.1", m_server.Port );
      m_client.Authenticate( method, VerificationFlags.None, null, DataChannelProtection.Private );
      m_client.Login( FtpServer.User, FtpServer.Password );

      Assert.Equal( DataChannelProtection.Private, m_client.DataChannelProtection );
      ListAndTransfer();
      Assert.Equal( VerificationStatus.UntrustedRoot, status & VerificationStatus.UntrustedRoot );
      Assert.Equal( "CN=127.0.0.1", serverCertificate.Subject );
      Assert.True( required > 0 );

      m_client.ChangeDataChannelProtection( DataChannelProtection.Clear, SslProtocols.None );
      Assert.Equal( DataChannelProtection.Clear, m_client.DataChannelProtection );
      Assert.Equal( 2, m_client.GetFolderContents().Count );

      // Several protocols may be allowed at once.
      m_client.ChangeDataChannelProtection( DataChannelProtection.Private, SslProtocols.Tls11 | SslProtocols.Tls12 );
      Assert.Equal( 2, m_client.GetFolderContents().Count );
    }

    // Connect with an AuthenticationMethod: TLS from the first byte, then PBSZ and PROT P.
    [Fact]
    public void ListingAndTransferUnderImplicitTls()
    {
      Start( "--implicit" );

      m_client.Connect( "127.0.0.1", m_server.Port, AuthenticationMethod.Tls, VerificationFlags.None, null );
      m_client.Login( FtpServer.User, FtpServer.Password );

      Assert.Equal( DataChannelProtection.Private, m_client.DataChannelProtection );
      ListAndTransfer();
    }

    [Theory]
    [InlineData( "--tls" )]
    [InlineData( "--implicit" )]
    public void CertificateRejectedByTheCallerEndsTheConnection( string option )
    {
      Start( option );
      m_client.CertificateReceived += ( sender, e ) => e.Action = VerificationAction.Reject;

      FtpException error;
      if( option == "--tls" )
      {
        m_client.Connect( "127.0.0.1", m_server.Port );
        error = Assert.ThrowsAny<FtpException>( () => m_client.Authenticate( AuthenticationMethod.Tls, VerificationFlags.None, null ) );
      }
      else
      {
        error = Assert.ThrowsAny<FtpException>( () => m_client.Connect( "127.0.0.1", m_server.Port, AuthenticationMethod.Tls, VerificationFlags.None, null ) );
        Assert.False( m_client.Connected );
      }

      Assert.Contains( Causes( error ), cause => cause is FtpSslException );
      Assert.ThrowsAny<FtpException>( () => m_client.GetCurrentFolder() );
    }

    private static Exception[] Causes( Exception error )
    {
      return error == null ? new Exception[ 0 ] : new[] { error }.Concat( Causes( error.InnerException ) ).ToArray();
    }

    [Fact]
    public void ClearCommandChannelThenPlainCommand()
    {
      Start( "--tls" );
      m_client.Connect( "127.0.0.1", m_server.Port );
      m_client.Authenticate( AuthenticationMethod.Tls, VerificationFlags.None, null, DataChannelProtection.Private );
      m_client.Login( FtpServer.User, FtpServer.Password );

      m_client.ClearCommandChannel();

      Assert.Equal( "/", m_client.GetCurrentFolder() );
      m_client.CreateFolder( "sub" );
      Assert.True( Directory.Exists( m_server.PathOf( "sub" ) ) );
      Assert.Equal( 2, m_client.GetFolderContents().Count );
    }
  }
}
