/*
 * Copies one file between two local servers with FtpClient.FxpCopy and with
 * AsyncFtpClient.BeginFxpCopy, in plain and TLS setups. Each test calls Start first. Start starts
 * both servers, logs a client into each and seeds file.bin on the source. Dispose disconnects only
 * the clients that are still connected and then stops whichever servers were started.
 */
using System;
using System.IO;
using Tests.Ftp;
using Xceed.Ftp;
using Xunit;

namespace Tests.FtpSecure
{
  // FXP: a file goes from one local server to the other, which take each other's data addresses.
  public class FtpFxpTests : IDisposable
  {
    private FtpServer m_source;
    private FtpServer m_target;
    private AsyncFtpClient m_sourceClient;
    private AsyncFtpClient m_targetClient;

    public FtpFxpTests()
    {
      Tests.Support.Licensing.Grant();
    }

    public void Dispose()
    {
      foreach( FtpClient client in new FtpClient[] { m_sourceClient, m_targetClient } )
      {
        if( ( client != null ) && client.Connected )
          client.Disconnect();
      }

      foreach( FtpServer server in new FtpServer[] { m_source, m_target } )
      {
        if( server != null )
          server.Dispose();
      }
    }

    private static byte[] Data( int size )
    {
      byte[] data = new byte[ size ];
      new Random( size ).NextBytes( data );
      return data;
    }

    private void Start( bool secure )
    {
      m_source = new FtpServer( secure ? "--tls" : "--fxp" );
      m_target = new FtpServer( secure ? "--tls" : "--fxp" );
      m_sourceClient = Login( m_source, secure );
      m_targetClient = Login( m_target, secure );
      File.WriteAllBytes( m_source.PathOf( "file.bin" ), Data( 100000 ) );
    }

    private static AsyncFtpClient Login( FtpServer server, bool secure )
    {
      AsyncFtpClient client = new AsyncFtpClient();
      client.Connect( "127.0.0.1", server.Port );
      // Authenticate comes between Connect and Login, so the login itself runs over TLS.
      if( secure )
        client.Authenticate( AuthenticationMethod.Tls, VerificationFlags.None, null, DataChannelProtection.Private );
      client.Login( FtpServer.User, FtpServer.Password );
      return client;
    }

    [Theory]
    [InlineData( FxpServer.Source )]
    [InlineData( FxpServer.Target )]
    public void FxpCopyBetweenTwoServers( FxpServer passiveServer )
    {
      Start( false );

      // passiveServer picks which of the two servers waits for the data connection, and both
      // choices are run.
      FtpClient.FxpCopy( m_sourceClient, "file.bin", m_targetClient, "copy.bin", passiveServer );

      Assert.Equal( Data( 100000 ), File.ReadAllBytes( m_target.PathOf( "copy.bin" ) ) );
    }

    // PROT P on both: by SSCN the source becomes the TLS client of the data connection, by CPSV
    // the passive server does.
    [Theory]
    [InlineData( FxpSecureClientNegotiation.Default )]
    [InlineData( FxpSecureClientNegotiation.UseCPSVOnly )]
    public void FxpCopyUnderTls( FxpSecureClientNegotiation negotiation )
    {
      Start( true );

      // The passive server stays the source, and only the way the TLS client role is settled
      // varies.
      FtpClient.FxpCopy( m_sourceClient, "file.bin", m_targetClient, "copy.bin", FxpServer.Source, negotiation );

      Assert.Equal( Data( 100000 ), File.ReadAllBytes( m_target.PathOf( "copy.bin" ) ) );
    }

    [Fact]
    public void BeginFxpCopyUnderTlsEndsWhenTheFileIsCopied()
    {
      Start( true );

      // No callback or state is passed; EndFxpCopy waits for this copy to finish before the file
      // is checked.
      IAsyncResult result = AsyncFtpClient.BeginFxpCopy( m_sourceClient, "file.bin", m_targetClient, "copy.bin", FxpServer.Target, null, null, null );
      AsyncFtpClient.EndFxpCopy( result );

      Assert.Equal( Data( 100000 ), File.ReadAllBytes( m_target.PathOf( "copy.bin" ) ) );
    }
  }
}
