/*
 * Accepts the connection the server opens for an active-mode (PORT) FTP data transfer. The
 * constructor binds and starts listening at once, so LocalAddress reports the actual endpoint,
 * including an OS-chosen port, as soon as the object exists. BeginConnect starts an asynchronous
 * accept, and Accepted then sets the timeouts, wraps the socket, sets up TLS when it is enabled,
 * applies DataFormat and completes the FtpAsyncResult. EndConnect waits up to DefaultTimeout,
 * returns the stream and closes the listener on every path. After that, BeginConnect throws, so
 * each instance accepts only one connection.
 */
namespace Xceed.Ftp.Engine
{
  using System;
  using System.IO;
  using System.Net;
  using System.Net.Security;
  using System.Net.Sockets;
  using System.Security;
  using System.Security.Authentication;
  using System.Security.Cryptography.X509Certificates;
  using System.Threading;

  internal class PortFtpDataChannel : FtpDataChannel
  {
    public PortFtpDataChannel( FtpCommandChannel commandChannel, IPEndPoint localAddress )
      : base( commandChannel, localAddress )
    {
      // If binding or listening fails, CreateListener closes the socket and the constructor
      // throws.
      m_listenerSocket = this.CreateListener( localAddress );
    }

    /// <summary>
    /// The value comes from the listener rather than the constructor argument, so a request to bind
    /// to port 0 reports the port the OS actually assigned. It is available only until EndConnect
    /// clears the listener.
    /// </summary>
    public override IPEndPoint LocalAddress
    {
      get
      {
        return m_listenerSocket.LocalEndPoint as IPEndPoint;
      }
    }

    /// <summary>
    /// Only the accepted socket and its stream are closed here, and the listener is closed by
    /// EndConnect.
    /// </summary>
    public override void Disconnect()
    {
      try
      {
        if( m_socketStream != null )
        {
          m_socketStream.Close();
          m_socketStream = null;
        }
      }
      catch( Exception )
      {
      }

      try
      {
        if( m_socket != null )
        {
          m_socket.Close();
          m_socket = null;
        }
      }
      catch( Exception )
      {
      }
    }

    public override IAsyncResult BeginConnect( AsyncCallback callback, object state )
    {
      if( m_listenerSocket == null )
      {
        throw new FtpInternalException( "There is no active listener." );
      }

      // The listener socket is the result's UserState, and EndConnect, CancelConnection and
      // Accepted all compare it by reference to reject results that belong to another channel.
      FtpAsyncResult result = new FtpAsyncResult( m_listenerSocket, callback, state );
      bool permitAssert = false;
      if( Thread.CurrentThread.IsThreadPoolThread )
      {
        // On thread-pool threads the accept permission is asserted for the bound port and reverted
        // in the finally block.
        new SocketPermission( NetworkAccess.Accept, TransportType.Tcp, LocalAddress.Address.ToString(), LocalAddress.Port ).Assert();
        permitAssert = true;
      }

      try
      {
        m_listenerSocket.BeginAccept( new AsyncCallback( this.Accepted ), result );
        return result;
      }
      catch( Exception ex )
      {
        // If the accept cannot start, the result is disposed and the channel is closed before an
        // FtpIOException is thrown.
        result.Dispose();
        Disconnect();
        throw new FtpIOException( "An error occurred while accepting the FTP server's data connection.", ex );
      }
      finally
      {
        if( permitAssert )
        {
          CodeAccessPermission.RevertAssert();
        }
      }
    }

    public override Stream EndConnect( IAsyncResult asyncResult )
    {
      FtpAsyncResult result = asyncResult as FtpAsyncResult;
      if( result == null )
      {
        throw new ArgumentException( "An invalid IAsyncResult object was provided." );
      }

      try
      {
        if( result.UserState != m_listenerSocket )
        {
          throw new ArgumentException( "An invalid IAsyncResult object was provided." );
        }

        // Validate response.
        double awaitMs = CommandChannel.Engine.DefaultTimeout.TotalMilliseconds;
        // WaitOne takes an int, so 30 seconds becomes 30000 ms and longer spans are capped at
        // Int32.MaxValue.
        int timeoutval = ( awaitMs <= Int32.MaxValue ? (int)awaitMs : Int32.MaxValue );
        if( !result.AsyncWaitHandle.WaitOne( timeoutval, false ) )
        {
          throw new FtpTimeoutException( "Connection to the FTP server's data channel timed-out." );
        }
        else if( result.Error != null )
        {
          throw result.Error;
        }

        Stream dataChannelStream = result.ReturnValue as Stream;
        return dataChannelStream;
      }
      finally
      {
        // On success, timeout or error alike, the result is disposed and the listener is closed
        // and set to null.
        result.Dispose();
        try
        {
          if( m_listenerSocket != null )
          {
            m_listenerSocket.Close();
            m_listenerSocket = null;
          }
        }
        catch( Exception )
        {
        }
      }
    }

    public override void CancelConnection( IAsyncResult asyncResult, Exception innerException )
    {
      if( asyncResult == null )
      {
        throw new ArgumentNullException( "asyncResult" );
      }

      FtpAsyncResult result = asyncResult as FtpAsyncResult;
      if( result == null )
      {
        throw new ArgumentException( "An invalid IAsyncResult object was provided." );
      }

      if( result.UserState != m_listenerSocket )
      {
        throw new ArgumentException( "An invalid IAsyncResult object was provided." );
      }

      // This only completes the result with the error, which wakes a waiting EndConnect. The
      // sockets are not closed here.
      result.Complete( new FtpIOException( "The data connection was cancelled.", innerException ), null );
    }

    private Socket CreateListener( IPEndPoint localAddress )
    {
      Socket result = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );

      try
      {
        bool permitAssert = false;

        if( Thread.CurrentThread.IsThreadPoolThread )
        {
          new SocketPermission( NetworkAccess.Accept, TransportType.Tcp, localAddress.Address.ToString(), localAddress.Port == 0 ? -1 : localAddress.Port ).Assert();
          permitAssert = true;
        }

        try
        {
          result.Bind( localAddress );
          // A backlog of 1 queues at most one pending incoming connection.
          result.Listen( 1 );
        }
        finally
        {
          if( permitAssert )
          {
            CodeAccessPermission.RevertAssert();
          }
        }

        return result;
      }
      catch
      {
        result.Close();
        throw;
      }
    }

    private void Accepted( IAsyncResult asyncResult )
    {
      // This callback runs after BeginAccept finishes, and every error inside it is stored in the
      // result instead of escaping the callback.
      FtpAsyncResult result = asyncResult.AsyncState as FtpAsyncResult;
      if( result == null )
      {
        throw new FtpInternalException( "Invalid state object type." );
      }

      try
      {
        if( result.UserState != m_listenerSocket )
        {
          throw new ArgumentException( "An invalid IAsyncResult object was provided." );
        }

        try
        {
          // Storing the accepted socket in m_socket lets Disconnect close it.
          m_socket = m_listenerSocket.EndAccept( asyncResult );
          Socket socket = m_socket;

          double awaitMs = CommandChannel.Engine.DefaultTimeout.TotalMilliseconds;
          int timeoutval = ( awaitMs <= Int32.MaxValue ? (int)awaitMs : Int32.MaxValue );
          socket.ReceiveTimeout = timeoutval;
          socket.SendTimeout = timeoutval;

          EndPoint remoteAddress = socket.RemoteEndPoint;
          CommandChannel.Engine.Tracing.WriteLine( "Data connection established with {0} on {1} @ {2}", ( remoteAddress == null ? string.Empty : remoteAddress.ToString() ), DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString() );

          // Unlike the passive channel, ownsSocket is true here, so closing this stream also
          // closes the accepted socket.
          NetworkStream stream = new NetworkStream( socket, true );
          Stream ftpStream = new FtpDataChannelStream( CommandChannel.Engine, this, stream, socket );

          if( CommandChannel.DataChannelSecurityProtocol != SslProtocols.None )
          {
            SslStream secureStream = new FtpDataSslStream(
              ftpStream,
              false,
              new RemoteCertificateValidationCallback( this.OnServerCertificateValidationCallback ),
              new LocalCertificateSelectionCallback( this.OnLocalCertificateSelectionCallback ) );

            // The TLS host name is the IP address of the peer that connected.
            IPEndPoint currentRemoteAddress = socket.RemoteEndPoint as IPEndPoint;

            X509CertificateCollection certificateCollection = null;
            if( m_serverCertificate != null )
            {
              certificateCollection = new X509CertificateCollection( new X509Certificate[] { m_serverCertificate } );
            }

            secureStream.AuthenticateAsClient(
              currentRemoteAddress.Address.ToString(),
              certificateCollection,
              CommandChannel.DataChannelSecurityProtocol,
              false );

            ftpStream = secureStream;
          }

          // The outermost stream is stored so that Disconnect closes the whole chain, and the same
          // stream is what EndConnect returns.
          m_socketStream = CommandChannel.DataFormat.GetStream( ftpStream );

          result.Complete( null, m_socketStream );
        }
        catch( SocketException ex )
        {
          throw new FtpIOException( "An I/O error occurred while accepting the FTP server's data connection.", ex );
        }
        catch( ObjectDisposedException ex )
        {
          throw new FtpIOException( "An I/O error occurred while accepting the FTP server's data connection.", ex );
        }
        catch( Exception ex )
        {
          throw new FtpInternalException( "An unexpected error occurred while accepting the FTP server's data connection.", ex );
        }
      }
      catch( Exception ex )
      {
        // The wrapped error is stored in the result, where EndConnect will throw it.
        result.Complete( ex, null );
      }
    }

    private bool OnServerCertificateValidationCallback( object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors )
    {
      // The data channel certificate is accepted only when it equals the command channel's
      // certificate, and in that case it is stored in m_serverCertificate.
      if( CommandChannel.ServerCertificate != null )
      {
        Certificate serverCertificate = new Certificate( certificate );

        if( CommandChannel.ServerCertificate.Equals( serverCertificate ) )
        {
          m_serverCertificate = serverCertificate;
          return true;
        }
        else
        {
          CommandChannel.Engine.Tracing.WriteLine( "The certificate received for the data channel does not match the certificate received for the command channel." );
        }
      }
      else
      {
        CommandChannel.Engine.Tracing.Write( "An attempt was made to accept a certificate for the data channel while the command channel's certificate is null." );
      }

      return false;
    }

    private X509Certificate OnLocalCertificateSelectionCallback( object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers )
    {
      return CommandChannel.ClientCertificate;
    }

    private Socket m_listenerSocket;
    private Socket m_socket;
    private Stream m_socketStream;
    private X509Certificate m_serverCertificate;
  }
}
