/*
 * Drives the asynchronous client through Begin/End pairs against a local test server started for
 * each test. Each Begin call is paired with its End call, which blocks until the operation
 * finishes and rethrows any error. The send test also shows the callback receiving the state
 * object. Dispose disconnects first and disposes the server in finally, even if disconnecting
 * throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xceed.Ftp;
using Xunit;

namespace Tests.Ftp
{
  public class AsyncFtpClientTests : IDisposable
  {
    private readonly FtpServer m_server;
    private readonly AsyncFtpClient m_client;

    public AsyncFtpClientTests()
    {
      Tests.Support.Licensing.Grant();
      m_server = new FtpServer();
      m_client = new AsyncFtpClient();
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
      }
    }

    [Fact]
    public void BeginAndEndPairs()
    {
      File.WriteAllText( m_server.PathOf( "one.txt" ), "one" );
      byte[] data = new byte[ 40000 ];
      // Seed 1 makes the 40000 bytes the same on every run.
      new Random( 1 ).NextBytes( data );

      m_client.EndConnect( m_client.BeginConnect( "127.0.0.1", m_server.Port, null, null ) );
      m_client.EndLogin( m_client.BeginLogin( FtpServer.User, FtpServer.Password, null, null ) );

      FtpItemInfoList items = m_client.EndGetFolderContents( m_client.BeginGetFolderContents( null, null ) );
      Assert.Equal( "one.txt", items.Cast<FtpItemInfo>().Single().Name );

      // The callback is called with the state once the transfer is over.
      ManualResetEvent done = new ManualResetEvent( false );
      object callbackState = null;
      IAsyncResult send = m_client.BeginSendFile( new MemoryStream( data ), "data.bin", result =>
      {
        callbackState = result.AsyncState;
        done.Set();
      }, "state" );
      // Waits up to 30 seconds for the callback. EndSendFile is still called afterwards to collect
      // the result and any error.
      Assert.True( done.WaitOne( 30000 ) );
      m_client.EndSendFile( send );
      Assert.Equal( "state", callbackState );
      Assert.Equal( data, File.ReadAllBytes( m_server.PathOf( "data.bin" ) ) );

      MemoryStream received = new MemoryStream();
      m_client.EndReceiveFile( m_client.BeginReceiveFile( "data.bin", received, null, null ) );
      Assert.Equal( data, received.ToArray() );

      // After each transfer has ended, the client is back in the Connected state.
      Assert.Equal( FtpClientState.Connected, m_client.State );
    }

    [Fact]
    public void ErrorsComeOutOfTheEndMethod()
    {
      // Nothing to abort without a connection.
      m_client.EndAbort( m_client.BeginAbort( null, null ) );

      m_client.EndConnect( m_client.BeginConnect( "127.0.0.1", m_server.Port, null, null ) );

      // Begin does not throw on a wrong password; the failure only surfaces in EndLogin below.
      IAsyncResult login = m_client.BeginLogin( FtpServer.User, "wrong", null, null );

      Assert.ThrowsAny<FtpException>( () => m_client.EndLogin( login ) );
      // The refused login leaves the connection usable, which the real login below relies on.
      Assert.Equal( FtpClientState.Connected, m_client.State );

      // A stream that can't be had leaves the client ready for the next command.
      m_client.EndLogin( m_client.BeginLogin( FtpServer.User, FtpServer.Password, null, null ) );
      Assert.ThrowsAny<FtpException>( () => m_client.EndGetDownloadStream( m_client.BeginGetDownloadStream( "missing.txt", null, null ) ) );
      Assert.Equal( FtpClientState.Connected, m_client.State );
      // The upload target lies in a folder that does not exist on the server, so no stream is
      // opened.
      Assert.ThrowsAny<FtpException>( () => m_client.EndGetUploadStream( m_client.BeginGetUploadStream( "missing/new.txt", null, null ) ) );
      Assert.Equal( FtpClientState.Connected, m_client.State );
    }
  }
}
