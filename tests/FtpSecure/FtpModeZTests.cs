/*
 * Sends and receives through FtpClient in MODE Z against a local server, in binary and in ASCII.
 * The constructor starts the server and creates an unconnected client. Each test then connects,
 * logs in and switches the mode. Dispose disconnects only if the test got as far as connecting,
 * and stops the server even if disconnecting throws.
 */
using System;
using System.IO;
using System.Linq;
using Tests.Ftp;
using Xceed.Ftp;
using Xunit;

namespace Tests.FtpSecure
{
  // MODE Z: the data channel carries zlib data (ZLibCompressedStream), against the helper's MODE Z handler.
  public class FtpModeZTests : IDisposable
  {
    private readonly FtpServer m_server;
    private readonly FtpClient m_client;

    public FtpModeZTests()
    {
      Tests.Support.Licensing.Grant();
      m_server = new FtpServer( "--modez" );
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
        m_server.Dispose();
      }
    }

    private static byte[] Data( int size )
    {
      byte[] data = new byte[ size ];
      Random random = new Random( size );
      for( int i = 0; i < size; i++ )
        data[ i ] = ( byte )( ( i % 7 == 0 ) ? random.Next( 256 ) : 'a' + i % 13 );
      return data;
    }

    [Fact]
    public void UploadAndDownloadArriveIntact()
    {
      m_client.Connect( "127.0.0.1", m_server.Port );
      m_client.Login( FtpServer.User, FtpServer.Password );
      m_client.ChangeTransferMode( TransferMode.ZLibCompressed );
      Assert.Equal( TransferMode.ZLibCompressed, m_client.TransferMode );

      m_client.SendFile( new MemoryStream( Data( 300000 ) ), "up.bin" );
      Assert.Equal( Data( 300000 ), File.ReadAllBytes( m_server.PathOf( "up.bin" ) ) );

      File.WriteAllBytes( m_server.PathOf( "down.bin" ), Data( 200001 ) );
      MemoryStream received = new MemoryStream();
      m_client.ReceiveFile( "down.bin", received );
      Assert.Equal( Data( 200001 ), received.ToArray() );

      // Listing still works after the switch to MODE Z and shows both files.
      Assert.Equal( new[] { "down.bin", "up.bin" }, m_client.GetFolderContents().Cast<FtpItemInfo>().Select( item => item.Name ).OrderBy( name => name ).ToArray() );
    }
  
    // ASCII line ends are converted on the uncompressed data, inside the zlib stream.
    [Fact]
    public void AsciiUploadAndDownloadConvertLineEnds()
    {
      string text = string.Join( "\n", Enumerable.Range( 0, 3000 ).Select( i => "line " + i ) ) + "\n";
      m_client.Connect( "127.0.0.1", m_server.Port );
      m_client.Login( FtpServer.User, FtpServer.Password );
      m_client.ChangeTransferMode( TransferMode.ZLibCompressed );
      m_client.RepresentationType = RepresentationType.Ascii;

      m_client.SendFile( new MemoryStream( System.Text.Encoding.ASCII.GetBytes( text ) ), "up.txt" );
      // The server stores the uploaded text with its LF line ends unchanged.
      Assert.Equal( text, File.ReadAllText( m_server.PathOf( "up.txt" ) ) );

      MemoryStream received = new MemoryStream();
      m_client.ReceiveFile( "up.txt", received );
      // On the ASCII download, each LF arrives as CR LF.
      Assert.Equal( text.Replace( "\n", "\r\n" ), System.Text.Encoding.ASCII.GetString( received.ToArray() ) );
    }
  }
}
