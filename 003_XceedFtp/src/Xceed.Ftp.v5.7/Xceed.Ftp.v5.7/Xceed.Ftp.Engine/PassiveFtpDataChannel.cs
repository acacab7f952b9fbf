/*
 * Opens the client side of a passive-mode FTP data connection. BeginConnect creates a socket,
 * binds it to LocalAddress when one is set, and starts an asynchronous connect to the endpoint
 * chosen by GetRemoteAddress. The socket is carried in the FtpAsyncResult's UserState. When the
 * connect finishes, ConnectCompleted sets the timeouts and wraps the socket. It runs the proxy
 * handshake if the command channel has a proxy, sets up TLS when it is enabled and applies
 * DataFormat. It then completes the result with either the stream or an error. EndConnect waits
 * for that result up to DefaultTimeout, while CancelConnection completes the result early with an
 * error.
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

  internal class PassiveFtpDataChannel : FtpDataChannel
  {
    public PassiveFtpDataChannel( FtpCommandChannel commandChannel, IPEndPoint localAddress, IPEndPoint remoteAddress )
      : base( commandChannel, localAddress )
    {
      // GetRemoteAddress later reads this endpoint or its port, so a null value is rejected here.
      if( remoteAddress == null )
      {
        throw new ArgumentNullException( "remoteAddress" );
      }

      m_remoteAddress = remoteAddress;
    }

    /// <summary>
    /// The stream is closed before the socket, each in its own try block so that a failure on one
    /// still lets the other close. Both fields are set to null, so calling this again does nothing.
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
      Socket handle = null;
      FtpAsyncResult result = null;
      try
      {
        handle = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
        result = new FtpAsyncResult( handle, callback, state );
        bool permitAssert = false;

        // The socket is bound only when a local address is set; otherwise the OS chooses the local
        // endpoint while connecting.
        if( LocalAddress != null )
        {
          // On thread-pool threads a SocketPermission is asserted only around the bind and
          // reverted in the finally block. A local port of 0 becomes -1 in the permission, which
          // is SocketPermission's value for all ports, because binding to port 0 lets the OS pick
          // the port.
          if( Thread.CurrentThread.IsThreadPoolThread )
          {
            new SocketPermission(
              NetworkAccess.Accept,
              TransportType.Tcp,
              LocalAddress.Address.ToString(),
              LocalAddress.Port == 0 ? -1 : LocalAddress.Port ).Assert();

            permitAssert = true;
          }

          try
          {
            handle.Bind( LocalAddress );
          }
          finally
          {
            if( permitAssert )
            {
              CodeAccessPermission.RevertAssert();
            }
          }
        }

        // The connect target is either the proxy, the advertised endpoint, or the cached server IP
        // with the advertised port, as GetRemoteAddress decides.
        IPEndPoint remoteAddress = GetRemoteAddress();
        permitAssert = false;

        if( Thread.CurrentThread.IsThreadPoolThread )
        {
          new SocketPermission(
            NetworkAccess.Connect,
            TransportType.Tcp,
            remoteAddress.Address.ToString(),
            remoteAddress.Port ).Assert();

          permitAssert = true;
        }

        try
        {
          // The FtpAsyncResult is passed as the async state so that ConnectCompleted can get back
          // both it and the socket inside it.
          handle.BeginConnect( remoteAddress, new AsyncCallback( this.ConnectCompleted ), result );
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
      catch( Exception ex )
      {
        // If setup fails, the channel is closed and any result that was created is disposed before
        // the error is wrapped in an FtpIOException.
        Disconnect();
        if( result != null )
        {
          result.Dispose();
        }

        throw new FtpIOException( "An error occurred while connecting to the FTP server's data connection.", ex );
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
        Socket socket = result.UserState as Socket;
        if( socket == null )
        {
          throw new FtpInternalException( "The user state should have been a Socket." );
        }

        try
        {
          // Validate response.
          double awaitMs = CommandChannel.Engine.DefaultTimeout.TotalMilliseconds;
          // WaitOne takes an int, so the timeout is capped: 30 seconds becomes 30000 ms, and any
          // value above Int32.MaxValue milliseconds, about 24.8 days, is capped at that maximum.
          int timeoutval = ( awaitMs <= Int32.MaxValue ? (int)awaitMs : Int32.MaxValue );
          // A wait that runs out raises a timeout. Otherwise the error that ConnectCompleted or
          // CancelConnection stored in the result is thrown.
          if( !result.AsyncWaitHandle.WaitOne( timeoutval, false ) )
          {
            throw new FtpTimeoutException( "The connection to the FTP server's data channel timed-out." );
          }
          else if( result.Error != null )
          {
            throw result.Error;
          }
        }
        catch
        {
          // Any failure closes the channel before the error is passed on.
          Disconnect();
          throw;
        }

        return result.ReturnValue as Stream;
      }
      finally
      {
        // The result is disposed on every path, success included, so one result cannot be ended
        // twice.
        result.Dispose();
      }
    }

    public override void CancelConnection( IAsyncResult asyncResult, Exception innerException )
    {
      if( asyncResult == null )
      {
        throw new ArgumentNullException( "asyncResult" );
      }

      FtpAsyncResult ftpResult = asyncResult as FtpAsyncResult;
      if( ftpResult == null )
      {
        throw new ArgumentException( "An invalid IAsyncResult object was provided." );
      }

      Socket handle = ftpResult.UserState as Socket;
      if( handle == null )
      {
        throw new ArgumentException( "An invalid IAsyncResult object was provided." );
      }

      // Completing the result with an FtpIOException that wraps innerException wakes a waiting
      // EndConnect with that error. The socket is then closed.
      ftpResult.Complete( new FtpIOException( "The data connection was canceled.", innerException ), null );
      Disconnect();
    }

    private bool OnServerCertificateValidationCallback( object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors )
    {
      // The data channel certificate is accepted only when it equals the certificate already held
      // by the command channel. The accepted certificate is kept in m_serverCertificate.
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
      // This always gives the command channel's client certificate, whatever the host or
      // acceptable issuers are.
      return CommandChannel.ClientCertificate;
    }

    private IPEndPoint GetRemoteAddress()
    {
      // When a proxy is set, the connection goes to the proxy's address, and m_remoteAddress is
      // sent to the proxy during the handshake instead.
      if( CommandChannel.Proxy == null )
      {
        if( CommandChannel.Engine.UseRemoteAddress )
        {
          return new IPEndPoint( CommandChannel.CachedServerAddress.Address, m_remoteAddress.Port );
        }
        else
        {
          return m_remoteAddress;
        }
      }
      else
      {
        return CommandChannel.Proxy.Address;
      }
    }

    private void ConnectCompleted( IAsyncResult asyncResult )
    {
      // This callback runs after socket.BeginConnect finishes, and any error inside it is reported
      // through result.Complete.
      FtpAsyncResult result = asyncResult.AsyncState as FtpAsyncResult;
      if( result == null )
      {
        throw new FtpInternalException( "Invalid state object type." );
      }

      try
      {
        // Storing the socket in m_socket lets Disconnect close it from now on.
        m_socket = result.UserState as Socket;

        Socket socket = m_socket;
        if( socket == null )
        {
          throw new FtpInternalException( "The user state should have been a Socket." );
        }

        try
        {
          socket.EndConnect( asyncResult );

          double awaitMs = CommandChannel.Engine.DefaultTimeout.TotalMilliseconds;
          int timeoutval = ( awaitMs <= Int32.MaxValue ? (int)awaitMs : Int32.MaxValue );
          // The same capped DefaultTimeout value in milliseconds applies to every later read and
          // write on the data socket.
          socket.ReceiveTimeout = timeoutval;
          socket.SendTimeout = timeoutval;

          // ownsSocket is false, so closing this NetworkStream does not close the socket, and
          // Disconnect closes the socket separately.
          NetworkStream stream = new NetworkStream( socket, false );
          m_socketStream = new FtpDataChannelStream( CommandChannel.Engine, this, stream, socket );

          // If RemoteEndPoint is not available as an IPEndPoint, the endpoint chosen by
          // GetRemoteAddress is used instead for tracing and as the TLS host name.
          IPEndPoint currentRemoteAddress = socket.RemoteEndPoint as IPEndPoint;
          if( currentRemoteAddress == null )
          {
            currentRemoteAddress = GetRemoteAddress();
          }

          ProxyClient proxy = CommandChannel.Proxy;
          if( proxy == null )
          {
            CommandChannel.Engine.Tracing.WriteLine( "Data connection established with {0} on {1} @ {2}", currentRemoteAddress, DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString() );

            if( CommandChannel.DataChannelSecurityProtocol != SslProtocols.None )
            {
              SslStream secureStream = new FtpDataSslStream(
                m_socketStream,
                false,
                new RemoteCertificateValidationCallback( this.OnServerCertificateValidationCallback ),
                new LocalCertificateSelectionCallback( this.OnLocalCertificateSelectionCallback ) );

              X509CertificateCollection certificateCollection = null;
              // A certificate kept from an earlier accepted handshake on this instance is passed
              // as the certificate collection argument, and otherwise null is passed.
              if( m_serverCertificate != null )
              {
                certificateCollection = new X509CertificateCollection( new X509Certificate[] { m_serverCertificate } );
              }

              // The TLS target host is the remote IP address as text, and the last argument turns
              // off the revocation check.
              secureStream.AuthenticateAsClient(
                currentRemoteAddress.Address.ToString(),
                certificateCollection,
                CommandChannel.DataChannelSecurityProtocol,
                false );

              m_socketStream = secureStream;
            }

            // m_socketStream keeps the stream without DataFormat applied, while the formatted
            // stream is what the caller receives from EndConnect.
            Stream dataStream = CommandChannel.DataFormat.GetStream( m_socketStream );
            result.Complete( null, dataStream );
          }
          else
          {
            // Use this connection to connect to to the proxy.
            CommandChannel.Engine.Tracing.WriteLine( "Data connection established with proxy {0} for server {1} on {2} @ {3}",
                                currentRemoteAddress, m_remoteAddress, DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString() );
            // The handshake runs over the plain connection to the proxy and names the real server
            // endpoint. The bytes it returns are passed to DataFormat.GetStream later in this
            // method.
            byte[] reply = proxy.Handshake( CommandChannel, m_socketStream, m_remoteAddress.Address.ToString(), m_remoteAddress.Port );
            if( m_socketStream == null )
              throw new FtpInternalException( "An error occurred while connecting to the proxy server." );

            if( CommandChannel.DataChannelSecurityProtocol != SslProtocols.None )
            {
              SslStream secureStream = new FtpDataSslStream(
                m_socketStream,
                false,
                new RemoteCertificateValidationCallback( this.OnServerCertificateValidationCallback ),
                new LocalCertificateSelectionCallback( this.OnLocalCertificateSelectionCallback ) );

              // When a proxy is set, GetRemoteAddress returns the proxy's address, so here the TLS
              // host name is the proxy's IP.
              secureStream.AuthenticateAsClient(
                GetRemoteAddress().Address.ToString(),
                null,
                CommandChannel.DataChannelSecurityProtocol,
                false );

              m_socketStream = secureStream;
            }

            // In the proxy case m_socketStream holds the outermost formatted stream, so Disconnect
            // closes that stream.
            m_socketStream = CommandChannel.DataFormat.GetStream( m_socketStream, reply );
            result.Complete( null, m_socketStream );
          }
        }
        catch( SocketException ex )
        {
          Disconnect();
          // Socket errors become FtpIOException and any other error becomes FtpInternalException,
          // each after Disconnect. The outer catch then stores that exception in the result.
          throw new FtpIOException( "An I/O error occurred while accepting the FTP server's data connection.", ex );
        }
        catch( Exception ex )
        {
          Disconnect();
          throw new FtpInternalException( "An unexpected error occurred while accepting the FTP server's data connection.", ex );
        }
      }
      catch( Exception ex )
      {
        // The result is completed with the error so that EndConnect rethrows it. Calling
        // Disconnect again here has no effect once the fields are null.
        result.Complete( ex, null );
        Disconnect();
      }
    }

    private IPEndPoint m_remoteAddress;
    private Socket m_socket;
    private Stream m_socketStream;
    private Certificate m_serverCertificate;
  }
}
