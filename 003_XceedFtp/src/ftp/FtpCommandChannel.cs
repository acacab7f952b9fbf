/*
 * Manages one FTP control connection. Connect opens a TCP socket, either directly or on a
 * background worker through BeginConnect and EndConnect. The CommandChannelStream getter builds
 * the stream stack on demand: a NetworkStream, wrapped in an SslStream once ChangeSecurityOptions
 * has set a protocol. Commands are written to that stream. Replies are read by one shared
 * ReceiveReplyOperation, which turns received bytes into lines, builds replies from them and gives
 * finished replies to waiting clients through arbiters. Replies nobody claims, plus any partial
 * reply, are parked on the channel for the next operation. One lock object, also taken by the
 * nested classes, guards all of this shared state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using Xceed.Utils.Threading;

namespace Xceed.Ftp.Engine
{
  /// <summary>
  /// Holds at most one socket at a time. Connect refuses while a socket exists or while a
  /// disconnect is still in progress.
  /// </summary>
  internal class FtpCommandChannel
  {
    public FtpCommandChannel( FtpEngine engine )
    {
      if( engine == null )
      {
        throw new ArgumentNullException( "engine" );
      }

      // The data format object is built from the same engine and lives as long as the channel.
      m_dataFormat = new FtpDataFormat( engine );
      m_engine = engine;
      // Holds finished replies that no client claimed, in arrival order. The next receive
      // operation is seeded with them.
      m_queuedReplies = new Queue<FtpReply>( 2 );
    }

    public FtpEngine Engine
    {
      [DebuggerStepThrough]
      get
      {
        return m_engine;
      }
    }

    public FtpDataFormat DataFormat
    {
      [DebuggerStepThrough]
      get
      {
        return m_dataFormat;
      }
    }

    public IPEndPoint LocalAddress
    {
      [DebuggerStepThrough]
      get
      {
        // Stays null when no socket exists, or when the local endpoint is not an IPEndPoint.
        IPEndPoint localAddress = null;

        lock( m_lock )
        {
          if( m_socket != null )
          {
            localAddress = m_socket.LocalEndPoint as IPEndPoint;
          }
        }

        return localAddress;
      }
    }

    public ProxyClient Proxy
    {
      [DebuggerStepThrough]
      get
      {
        return m_proxy;
      }

      set
      {
        lock( m_lock )
        {
          m_proxy = value;
        }
      }
    }

    public IPEndPoint CachedServerAddress
    {
      [DebuggerStepThrough]
      get
      {
        return m_cachedServerAddress;
      }
    }

    /// <summary>
    /// Takes a snapshot of the socket and the cached stream under the lock. It then does the slow
    /// work outside the lock: creating the stream and the TLS handshake. The result is cached, so
    /// later calls return the same stream and do not repeat the handshake.
    /// </summary>
    public Stream CommandChannelStream
    {
      get
      {
        Socket socket = null;
        Stream commandChannelStream = null;
        lock( m_lock )
        {
          socket = m_socket;
          commandChannelStream = m_commandChannelStream;
        }

        if( socket == null )
        {
          // With no socket this getter throws instead of returning null. Callers such as
          // Disconnect depend on that.
          throw new FtpInternalException( "The command channel socket is not connected." );
        }

        if( commandChannelStream == null )
        {
          // The NetworkStream does not own the socket, so disposing the stream leaves the socket
          // open. Disconnect closes the socket separately.
          commandChannelStream = new NetworkStream( socket, false );
          var timeout = this.Engine.DefaultTimeout.TotalMilliseconds;
          // Socket timeouts are whole milliseconds, so the engine timeout is clamped. For example,
          // a 30-day timeout is 2,592,000,000 ms, which is above int.MaxValue (2,147,483,647), so
          // int.MaxValue is used.
          var iTimeout = ( timeout <= (double)int.MaxValue ) ? (int)timeout : int.MaxValue;
          socket.ReceiveTimeout = iTimeout;
          socket.SendTimeout = iTimeout;

          lock( m_lock )
          {
            m_socketNetworkStream = commandChannelStream as NetworkStream;
          }
        }

        // SSL is wanted whenever a command protocol other than None is set. The type test stops
        // the stream from being wrapped again after it has already been upgraded.
        bool sslEnabled = ( m_commandChannelProtocol != SslProtocols.None );
        if( sslEnabled && ( !( commandChannelStream is SslStream ) ) )
        {
          SslStream sslStream = null;
          try
          {
            // leaveInnerStreamOpen is false, so closing the SslStream also closes the stream under
            // it. That inner stream may be a CombinedStream left by ProcessStartingBuffer.
            sslStream = new SslStream( commandChannelStream, false,
              OnServerCertificateValidationCallback,
              OnLocalCertificateSelectionCallback );
          }
          catch( Exception ex )
          {
            throw new FtpSslException( "SslStream creation failed.",
              ex );
          }

          try
          {
            // With no client certificate set, null is passed, and the local selection callback
            // decides what to offer.
            X509CertificateCollection clientCerts = null;
            if( m_clientCertificate != null )
            {
              clientCerts = new X509CertificateCollection(
                new X509Certificate[]
                {
                  m_clientCertificate
                } );
            }

            // The target host is the host name given to ChangeSecurityOptions, or the server's IP
            // address as text when that name is empty. The last argument turns off certificate
            // revocation checking.
            sslStream.AuthenticateAsClient( String.IsNullOrEmpty( m_hostName ) ?
              CachedServerAddress.Address.ToString() : m_hostName,
              clientCerts,
              CommandChannelSecurityProtocol,
              false );

            commandChannelStream = sslStream;
          }
          catch( Exception ex )
          {
            // Any handshake failure, including a rejection by the validation callback, ends up
            // here as an FtpSslException.
            throw new FtpSslException( "SslStream authentication failed. Possible " +
              "causes: 1) The server requires a certificate in order to connect and " +
              "none was provided. 2) The certificate provided was rejected by the .NET " +
              "framework/Windows (usually because it doesn't contain a private key). 3) " +
              "The certificate provided was rejected by the server.",
              ex );
          }
        }

        lock( m_lock )
        {
          // The finished top of the stack is stored, so every reader and writer shares it from now
          // on.
          m_commandChannelStream = commandChannelStream;
        }

        return commandChannelStream;
      } // get
    }

    public Certificate ClientCertificate
    {
      get
      {
        return m_clientCertificate;
      }
    }

    public Certificate ServerCertificate
    {
      get
      {
        return m_serverCertificate;
      }
    }

    public SslProtocols CommandChannelSecurityProtocol
    {
      get
      {
        return m_commandChannelProtocol;
      }
    }

    public SslProtocols DataChannelSecurityProtocol
    {
      get
      {
        return m_dataChannelProtocol;
      }
    }

    public string OriginalHostName
    {
      get
      {
        return m_hostName;
      }
    }

    /// <summary>
    /// Raised only by Disconnect, and only when a socket was present at that moment.
    /// </summary>
    public event EventHandler Disconnected;

    public event CommandSentEventHandler CommandSent;

    public event ReplyReceivedEventHandler ReplyReceived;

    public event CertificateReceivedEventHandler CertificateReceived;

    public event CertificateRequiredEventHandler CertificateRequired;

    protected virtual void OnDisconnected()
    {
      // The handler is copied to a local first, so an unsubscribe between the null test and the
      // call cannot make the call fail.
      var disconnected = this.Disconnected;
      if( disconnected != null )
      {
        disconnected( this, EventArgs.Empty );
      }
    }

    protected virtual void OnCommandSent( string command )
    {
      // Notify core if wanted.
      var commandSent = this.CommandSent;
      if( commandSent != null )
      {
        commandSent( this, new CommandSentEventArgs( command ) );
      }
    }

    protected virtual void OnReplyReceived( FtpReply reply )
    {
      var replyReceived = this.ReplyReceived;
      if( replyReceived != null )
      {
        replyReceived( this, new ReplyReceivedEventArgs( reply ) );
      }
    }

    /// <summary>
    /// Records the server certificate first, so ServerCertificate is set even when validation
    /// fails. With no policy errors it accepts at once. Otherwise it raises CertificateReceived
    /// with the combined chain status and acts on the handler's choice. VerifyAgain stores the new
    /// flags and loops, raising the event again over the same chain and errors.
    /// </summary>
    private bool OnServerCertificateValidationCallback( object sender,
      X509Certificate certificate,
      X509Chain chain,
      SslPolicyErrors sslPolicyErrors )
    {
      m_serverCertificate = new Certificate( certificate );

      var certificateReceived = this.CertificateReceived;

      bool ignore = false;
      do
      {
        ignore = false;

        if( sslPolicyErrors == SslPolicyErrors.None )
        {
          return true;
        }

        // All chain element statuses are ORed into one value. For example, a chain reporting
        // UntrustedRoot on one element and NotTimeValid on another gives both bits set.
        X509ChainStatus[] chainStatus = chain.ChainStatus;
        X509ChainStatusFlags errorStatus = X509ChainStatusFlags.NoError;
        foreach( X509ChainStatus chainStatusItem in chainStatus )
        {
          errorStatus |= chainStatusItem.Status;
        }

        // The combined flags are cast straight to VerificationStatus, so the bit values carry over
        // unchanged.
        CertificateReceivedEventArgs e = new CertificateReceivedEventArgs(
          this.m_serverCertificate,
          m_verificationFlags,
          (VerificationStatus)errorStatus );

        if( certificateReceived != null )
        {
          certificateReceived( this, e );
        }

        switch( e.Action )
        {
        case VerificationAction.VerifyAgain:
          m_verificationFlags = e.Flags;
          ignore = true;
          break;

        case VerificationAction.Accept:
          return true;

        case VerificationAction.Reject:
          return false;
        }
      } while( ignore );

      // Reached only when the handler leaves an action outside the three that are handled.
      throw new FtpSslException( "An error occurred while verifying the client certificate." );
    }

    /// <summary>
    /// Without a CertificateRequired handler it returns null and no client certificate is offered.
    /// Otherwise the handler sees the current certificate and may replace it. The replacement is
    /// kept, so ClientCertificate reports it afterwards.
    /// </summary>
    private X509Certificate OnLocalCertificateSelectionCallback( object sender,
      string targetHost,
      X509CertificateCollection localCertificates,
      X509Certificate remoteCertificate,
      string[] acceptableIssuers )
    {
      CertificateRequiredEventHandler certificateRequired = this.CertificateRequired;
      if( certificateRequired != null )
      {
        CertificateRequiredEventArgs e = new CertificateRequiredEventArgs(
          this.m_clientCertificate );

        certificateRequired( this, e );

        if( e.Certificate != m_clientCertificate )
        {
          m_clientCertificate = e.Certificate;
        }

        return m_clientCertificate;
      }

      return null;
    }

    /// <summary>
    /// Connects synchronously. It returns null on success and throws otherwise. On failure the new
    /// socket is closed and removed from the channel, so Connect can be called again.
    /// </summary>
    public byte[] Connect( IPEndPoint localAddress, IPEndPoint remoteAddress )
    {
      if( remoteAddress == null )
      {
        throw new ArgumentNullException( "remoteAddress" );
      }

      Socket socket = null;
      lock( m_lock )
      {
        // This refuses a second connect, and also a connect during the teardown window of
        // Disconnect.
        if( m_socket != null || m_disconnecting )
        {
          throw new FtpInvalidStateException( "The FTP command channel is already connected." );
        }

        // The socket is created for IPv4.
        m_socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
        socket = m_socket;
      }

      Exception exception = null;

      try
      {
        // The address is cached before binding, so it stays set even when the connect fails.
        m_cachedServerAddress = remoteAddress;
        if( localAddress != null )
        {
          socket.Bind( localAddress );
        }
        socket.Connect( remoteAddress );

        if( socket == null )
        {
          throw new FtpIOException( "The socket was abruptly disconnected." );
        }

        if( remoteAddress != null )
        {
          m_cachedServerAddress = remoteAddress;
        }

        this.Engine.Tracing.WriteLine(
          "Connected to {0} on {1} @ {2}",
          this.CachedServerAddress.ToString(),
          DateTime.Now.ToShortDateString(),
          DateTime.Now.ToLongTimeString() );
      }
      catch( SocketException sex )
      {
        // Socket errors map to FtpIOException. Anything else maps to FtpInternalException.
        exception = new FtpIOException( "An error occurred while connecting to the FTP server.",
          sex );
      }
      catch( Exception ex )
      {
        exception = new FtpInternalException( "An unexpected error occurred while connecting to the " +
          "FTP server.",
          ex );
      }
      finally
      {
        if( exception != null )
        {
          if( socket != null )
          {
            lock( m_lock )
            {
              // The field is cleared only if it still holds this socket, so a socket installed in
              // the meantime is left alone.
              if( m_socket == socket )
              {
                m_socket = null;
              }
            }
            socket.Close();
            socket = null;
          }

          // The exception is thrown from finally, after cleanup has finished.
          throw exception;
        }
      }

      return null;
    }
    /// <summary>
    /// Runs Connect on a BackgroundWorkerWrapper and returns an FtpAsyncResult, which is completed
    /// by the worker's completion handler. The pending result and worker live in single fields, so
    /// a second BeginConnect before completion replaces them.
    /// </summary>
    public IAsyncResult BeginConnect( IPEndPoint localAddress, IPEndPoint remoteAddress,
        AsyncCallback callback, object state )
    {
      FtpAsyncResult connectAsyncResult = new FtpAsyncResult( this, callback, state );
      lock( m_lock )
      {
        m_asyncConnectResult = connectAsyncResult;
        m_asyncConnectBackgroundWorker = new BackgroundWorkerWrapper();
        m_asyncConnectBackgroundWorker.DoWork += AsyncConnectBackgroundWorker_DoWork;
        m_asyncConnectBackgroundWorker.RunWorkerCompleted +=
            AsyncConnectBackgroundWorker_RunWorkerCompleted;
        m_asyncConnectBackgroundWorker.RunWorkerAsync( new ConnectState(
            localAddress, remoteAddress ) );
      }

      return connectAsyncResult;
    }

    /// <summary>
    /// Blocks for at most the engine's DefaultTimeout. A timeout throws but does not stop the
    /// background connect. A failure stored by the completion handler is rethrown. The async result
    /// is disposed on every path.
    /// </summary>
    public byte[] EndConnect( IAsyncResult asyncResult )
    {
      FtpAsyncResult ftpAsyncResult = asyncResult as FtpAsyncResult;
      if( ftpAsyncResult == null )
      {
        throw new ArgumentException( "Invalid IAsyncResult object provided." );
      }

      byte[] returnValue = null;
      using( ftpAsyncResult )
      {
        // Wait for the operation to be completed.
        if( !BaseFtpCommand.GlobalWaitOne( ftpAsyncResult.AsyncWaitHandle, this.Engine.DefaultTimeout ) )
        {
          throw new FtpTimeoutException( "Connection to the FTP server " +
              "timed-out." );
        }

        if( ftpAsyncResult.Error != null )
        {
          throw ftpAsyncResult.Error;
        }

        returnValue = ftpAsyncResult.ReturnValue as byte[];
      }

      return returnValue;
    }

    /// <summary>
    /// Reading CommandChannelStream first throws when there is no socket. The outer catch swallows
    /// that, so calling Disconnect on an unconnected channel does nothing.
    /// </summary>
    public void Disconnect()
    {
      try
      {
        // Close the connection.
        //
        // Disconnection through Disconnect() is different from disconnection
        // through the Disconnected event in that it nulls the channel
        // and frees the object.

        bool wasConnected = false;

        Socket socket = null;
        Stream commandChannelStream = this.CommandChannelStream;
        Stream tempStream = null;

        // Socket and streams are detached under the lock, so any other thread sees the channel as
        // disconnected from this point on.
        lock( m_lock )
        {
          tempStream = m_commandChannelStream;
          socket = m_socket;
          m_socketNetworkStream = null;
          m_commandChannelStream = null;
          m_socket = null;
        }

        if( socket != null )
        {
          lock( m_lock )
          {
            // While this flag is set, Connect refuses to run and a receive operation in progress
            // completes without reading.
            m_disconnecting = true;
          }
          wasConnected = true;
        }

        if( wasConnected )
        {
          try
          {
            IPEndPoint serverEndPoint = this.CachedServerAddress;
            string serverAddress = serverEndPoint == null ?
              String.Empty : serverEndPoint.ToString();

            this.Engine.Tracing.WriteLine(
              "Disconnected from {0} on {1} @ {2}",
              serverAddress,
              DateTime.Now.ToShortDateString(),
              DateTime.Now.ToLongTimeString() );

            // Notifies whoever is using the command channel.
            //
            // Since we nulled the socket and stream too, any callback operation left
            // pending will complete with a null socket and will finish without raising
            // any event if it was in the middle of being executed.
            OnDisconnected();
          }
          finally
          {
            // Semi-gracefully close the socket and stream, since we're just hammering at
            // this point.
            if( commandChannelStream != null )
            {
              // The stream from the getter and the stored stream may be the same object. Disposing
              // a stream twice is allowed.
              commandChannelStream.Dispose();
              commandChannelStream = null;
            }

            if( tempStream != null )
            {
              tempStream.Dispose();
              tempStream = null;
            }

            if( socket != null )
            {
              socket.Close();
            }

            // The flag is cleared in finally, so a later Connect can succeed even if tracing or a
            // Disconnected handler threw.
            lock( m_lock )
            {
              m_disconnecting = false;
            }
          }
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Bytes that were already received, such as those that came with a proxy reply, are put in
    /// front of the live stream. Reads then return them before any socket data. A null buffer
    /// leaves the stream unchanged.
    /// </summary>
    public void ProcessStartingBuffer( byte[] startingBuffer )
    {
      if( startingBuffer != null )
      {
        // The bytes received with the proxy's reply are the first ones the replies are read from.
        Stream commandChannelStream = this.CommandChannelStream;
        lock( m_lock )
        {
          m_commandChannelStream = new Xceed.Utils.Streams.CombinedStream( startingBuffer, commandChannelStream );
        }
      }
    }

    /// <summary>
    /// Appends CRLF, encodes with the engine's encoding and writes under the lock. CommandSent is
    /// raised outside the lock. Returns the number of bytes written. A null command fails at the
    /// trace step and comes out as FtpInternalException.
    /// </summary>
    public int SendString( string command )
    {
      int bytesToSend = 0;

      try
      {
        lock( m_lock )
        {
          // Trace what we send.
          if( command.StartsWith( "PASS " ) )
          {
            this.Engine.Tracing.WriteLine( "> PASS *****" );
          }
          else
          {
            this.Engine.Tracing.WriteLine( "> " + command );
          }

          // Send the command.
          Stream commandChannelStreamStreamStream = this.CommandChannelStream;
          if( commandChannelStreamStreamStream == null )
          {
            throw new FtpInvalidStateException( "The FtpCommandChannel is not connected." );
          }

          // For example, "NOOP" becomes "NOOP\r\n", which is 6 bytes in a single-byte encoding.
          byte[] commandBytes = this.Engine.Encoding.GetBytes( command + "\r\n" );
          commandChannelStreamStreamStream.Write( commandBytes, 0, commandBytes.Length );

          bytesToSend = commandBytes.Length;
        }

        // Notify core if wanted.
        OnCommandSent( command );

        return bytesToSend;
      }
      catch( FtpException ex )
      {
        this.Engine.Tracing.WriteLine( "Error sending command: " + ex.Message );
        throw;
      }
      catch( SocketException sex )
      {
        this.Engine.Tracing.WriteLine( "Error sending command: " + sex.Message );
        // Socket, cryptographic and authentication errors are traced and rewrapped as library
        // exceptions. FtpExceptions pass through after being traced.
        throw new FtpIOException( "An I/O error occurred while sending a command.", sex );
      }
      catch( CryptographicException cex )
      {
        this.Engine.Tracing.WriteLine( "Error sending command: " + cex.Message );
        throw new FtpSslException( "An SSL error occurred while sending a command.",
          cex );
      }
      catch( AuthenticationException aex )
      {
        this.Engine.Tracing.WriteLine( "Error sending command: " + aex.Message );
        throw new FtpSslException( "An SSL error occurred while sending a command: " +
          "unable to authenticate with the server.",
          aex );
      }
      catch( Exception ex )
      {
        this.Engine.Tracing.WriteLine( "Error sending command: " + ex.Message );
        throw new FtpInternalException( "An unexpected error occurred while sending " +
          "a command.",
          ex );
      }
    }

    /// <summary>
    /// Writes raw bytes under the same lock as SendString, but without tracing or raising
    /// CommandSent.
    /// </summary>
    public int SendBytes( byte[] buffer )
    {
      try
      {
        lock( m_lock )
        {
          Stream commandChannelStreamStreamStream = this.CommandChannelStream;
          if( commandChannelStreamStreamStream == null )
          {
            throw new FtpInvalidStateException( "The FtpCommandChannel is not connected." );
          }

          commandChannelStreamStreamStream.Write( buffer, 0, buffer.Length );

          return buffer.Length;
        }
      }
      catch( FtpException )
      {
        throw;
      }
      catch( SocketException sex )
      {
        throw new FtpIOException( "An I/O error occurred while sending a command.", sex );
      }
      catch( Exception ex )
      {
        throw new FtpInternalException( "An unexpected error occurred while sending " +
          "a command.",
          ex );
      }
    }

    /// <summary>
    /// Registers a monitor client on the shared receive operation. The monitor is completed when
    /// the next read finishes and is marked Disconnected if that read returned zero bytes. No
    /// IAsyncResult is handed back to the caller.
    /// </summary>
    public void MonitorConnectionState()
    {
      this.BeginReceiveReply( null, true );
    }

    public IAsyncResult BeginReceiveReply()
    {
      return BeginReceiveReply( null );
    }

    public IAsyncResult BeginReceiveReply( IReceiveReplyArbiter arbiter )
    {
      return BeginReceiveReply( arbiter, false );
    }

    // Operations pending clients
    private IAsyncResult BeginReceiveReply( IReceiveReplyArbiter arbiter, bool monitorOnly )
    {
      // The first caller creates the shared operation. It seeds the operation with the channel's
      // queued replies and partial reply, then clears them from the channel so each reply is owned
      // by one place. Later callers join the same operation. Every call then runs
      // ReadOperationCompleted(null) on the calling thread. That either serves clients from
      // replies already held or starts a read.
      ReceiveReplyOperation operation = null;
      ReceiveReplyClient client = null;
      ConnectionMonitorClient monitorClient = null;

      if( ( arbiter == null ) && ( !monitorOnly ) )
      {
        // Default to the neautral arbiter that will claim a reply only when
        // there are as many replies as clients.
        arbiter = ReceiveReplyArbiterNeutral;
      }

      lock( m_lock )
      {
        // Setup a new receive reply operation if no other is running
        if( m_receiveReplyOperation == null )
        {
          m_receiveReplyOperation = new ReceiveReplyOperation( this, m_queuedReplies,
              m_incompleteReply );
          m_queuedReplies.Clear();
          m_incompleteReply = null;
        }

        // Create a client for this pending operation
        operation = m_receiveReplyOperation;
        if( !monitorOnly )
        {
          client = new ReceiveReplyClient( operation, arbiter );
          operation.AddClient( client );
        }
        else
        {
          monitorClient = new ConnectionMonitorClient( operation );
          operation.AddMonitor( monitorClient );
        }
      }

      // Trigger the actual read
      try
      {
        operation.ReadOperationCompleted( null );
      }
      catch( Exception ex )
      {
        throw new FtpInternalException( "An unexpected error occurred while " +
          "connecting to the FTP server.", ex );
      }

      // In monitor-only mode no client is created, so null is returned.
      return (IAsyncResult)client;
    }

    /// <summary>
    /// Waits with no timeout until the client completes. It then either returns the claimed reply
    /// or throws the stored exception wrapped in an FtpException. The client is disposed on both
    /// paths, so each IAsyncResult can be ended only once.
    /// </summary>
    public FtpReply EndReceiveReply( IAsyncResult asyncResult )
    {
      ReceiveReplyClient client = asyncResult as ReceiveReplyClient;
      if( client == null )
      {
        throw new ArgumentException( "Invalid IAsyncResult object provided." );
      }

      if( !client.IsCompleted )
      {
        // The client may be waiting for a specific reply, which may have not been received
        // yet. So we have to block until we receive a reply, even if the current state
        // says it occurs "sometimes in the future" (could be soon or later, blocking here
        // gives a nice uniform/non racy/deterministic behavior).
        client.AsyncWaitHandle.WaitOne();
      }

      if( client.Exception != null )
      {
        var exception = client.Exception;

        client.Dispose();

        throw new FtpException(
          "A " + exception.GetType().FullName + " occurred while receiving a reply. Please see " +
          "and report the value of the InnerException property, which contains the actual " +
          "exception and stack trace.", exception );
      }

      var returnValue = client.Reply;
      client.Dispose();
      return returnValue;
    }

    /// <summary>
    /// Never blocks. Returns true only when the client has completed and holds an exception.
    /// </summary>
    public bool CheckReceiveReplyError( IAsyncResult asyncResult )
    {
      bool returnValue;

      ReceiveReplyClient receiveReplyClient = asyncResult as ReceiveReplyClient;
      if( receiveReplyClient == null )
      {
        throw new ArgumentException( "Invalid IAsyncResult object provided." );
      }

      returnValue = receiveReplyClient.IsCompleted;
      if( returnValue )
        returnValue = ( receiveReplyClient.Exception != null );

      return returnValue;
    }

    /// <summary>
    /// Continues the stored partial reply, or starts a new one, and adds lines until FtpReply stops
    /// reporting Multiline. All further lines go into a single new partial reply. A finished reply
    /// raises ReplyReceived. An unfinished one becomes the stored partial reply, unless extra lines
    /// were read after it, in which case it throws.
    /// </summary>
    private FtpReply ProcessReceivedState( AsyncReceiveState state )
    {
      string receivedLine = null;
      FtpReply finishedReply = m_incompleteReply;
      m_incompleteReply = null;

      if( finishedReply == null )
      {
        finishedReply = new FtpReply();
      }

      // The first line of a new reply
      while( ( receivedLine = state.ReadLine() ) != null )
      {
        this.Engine.Tracing.WriteLine( "< " + receivedLine );

        finishedReply.AddLine( receivedLine );
        if( finishedReply.Type != FtpReplyType.Multiline )
          break;
      }

      while( ( receivedLine = state.ReadLine() ) != null )
      {
        // Subsequent lines of a multi-line reply
        if( m_incompleteReply == null )
        {
          m_incompleteReply = new FtpReply();
        }

        m_incompleteReply.AddLine( receivedLine );
      }

      if( finishedReply.Type != FtpReplyType.Multiline )
      {
        // We have ourselves a finished reply, notify receivers
        OnReplyReceived( finishedReply );
      }
      else
      {
        // We have a new incomplete multi-line reply

        if( m_incompleteReply != null )
        {
          throw new FtpInternalException( "An unexpected exception occurred while reading the reply." );
        }

        // Store the incomplete reply for reuse
        m_incompleteReply = finishedReply;
      }

      return finishedReply;
    }

    /// <summary>
    /// Adds every available line to the partial reply passed by ref. Each time that reply stops
    /// reporting Multiline, it is moved to the result list and a new one is started with the next
    /// line. Returns null if no reply finished, and raises ReplyReceived for each finished reply
    /// after all lines are read. For example, if FtpReply reports Multiline after line one but not
    /// after lines two and three, three lines give two replies.
    /// </summary>
    private ICollection<FtpReply> ProcessReceivedState( AsyncReceiveState state,
      ref FtpReply incompleteReply )
    {
      string receivedLine = null;
      List<FtpReply> replies = null;

      while( ( receivedLine = state.ReadLine() ) != null )
      {
        // We report each line of reply right away
        this.Engine.Tracing.WriteLine( "< " + receivedLine );

        if( incompleteReply == null )
        {
          incompleteReply = new FtpReply();
        }

        incompleteReply.AddLine( receivedLine );

        if( incompleteReply.Type != FtpReplyType.Multiline )
        {
          if( replies == null )
          {
            replies = new List<FtpReply>();
          }
          replies.Add( incompleteReply );
          incompleteReply = null;
        }
      }

      if( ( replies != null ) && ( replies.Count > 0 ) )
      {
        foreach( FtpReply reply in replies )
          OnReplyReceived( reply );
      }

      return replies;
    }

    /// <summary>
    /// Only stores the settings. The TLS upgrade happens the next time CommandChannelStream is read
    /// and finds no SslStream yet. None is rejected.
    /// </summary>
    public void ChangeSecurityOptions( SslProtocols protocol, string hostName,
        VerificationFlags verificationFlags, Certificate clientCertificate )
    {
      if( protocol == SslProtocols.None )
      {
        throw new FtpInternalException( "SSL cannot be disabled once it is enabled." );
      }

      m_commandChannelProtocol = protocol;
      m_hostName = hostName;
      m_verificationFlags = verificationFlags;
      m_clientCertificate = clientCertificate;
    }

    /// <summary>
    /// Stores the protocol before checking the socket, so the field changes even when the method
    /// then throws. With None and an SslStream in place, it closes that stack and clears the cached
    /// streams. The next access then builds a plain NetworkStream over the same socket, which stays
    /// open.
    /// </summary>
    public void ChangeCommandChannelSecurityProtocol( SslProtocols sslProtocol)
    {
      m_commandChannelProtocol = sslProtocol;

      Socket socket = null;
      Stream commandChannelStream = null;
      lock( m_lock )
      {
        socket = m_socket;
        commandChannelStream = m_commandChannelStream;
      }

      if( socket == null )
      {
        throw new FtpInternalException( "An error occurred while changing the security protocol " +
          "for the command channel: the inner socket is null." );
      }

      if( ( sslProtocol == SslProtocols.None ) && ( commandChannelStream != null ) &&
        ( commandChannelStream is SslStream ) )
      {
        commandChannelStream.Close();
        commandChannelStream = null;

        lock( m_lock )
        {
          m_commandChannelStream = null;
          m_socketNetworkStream = null;
        }

        // Get rid of the pending garbage in the buffer.
        if( socket != null )
        {
          // Discards only the bytes already waiting at this moment, using a single Receive into a
          // buffer of exactly that size.
          if( socket.Available > 0 )
          {
            byte[] receiveBuffer = new byte[socket.Available];
            socket.Receive( receiveBuffer );
          }
        }
      }
    }

    /// <summary>
    /// Clear always forces None. Private requires a real protocol. Any other protection value keeps
    /// the protocol as given.
    /// </summary>
    public void ChangeDataChannelSecurityProtocol( DataChannelProtection dataChannelProtection,
      SslProtocols sslProtocol )
    {
      switch( dataChannelProtection )
      {
      case DataChannelProtection.Clear:
        {
          if( sslProtocol != SslProtocols.None )
          {
            sslProtocol = SslProtocols.None;
          }
          break;
        }
      case DataChannelProtection.Private:
        {
          if( sslProtocol == SslProtocols.None )
          {
            throw new FtpException( "Cannot change the data channel protection to Private " +
              "and specify None as SslProtocols." );
          }
          break;
        }
      }

      m_dataChannelProtocol = sslProtocol;
    }

    public void EnableDataChannelSecurity( bool enabled )
    {
      // Enabling reuses the command channel's current protocol for data connections.
      if( enabled )
        m_dataChannelProtocol = m_commandChannelProtocol;
      else
        m_dataChannelProtocol = SslProtocols.None;
    }

    /// <summary>
    /// Sends a NOOP and ignores every failure, including one from disposing the command.
    /// </summary>
    public void KeepAlive()
    {
      NoopFtpCommand noop = new NoopFtpCommand();
      try
      {
        noop.Execute( this );
      }
      catch( Exception )
      {
      }
      finally
      {
        try
        {
          noop.Dispose();
        }
        catch( Exception )
        {

        }
      }
    }

    public void AttachFtpCommand( BaseFtpCommand command )
    {
      // Registers a command so that AbortFtpCommands can reach it. Adding the same command twice
      // lists it twice.
      lock( m_lock )
      {
        m_pendingCommands.Add( command );
      }
    }

    public void DetachFtpCommand( BaseFtpCommand command )
    {
      lock( m_lock )
      {
        m_pendingCommands.Remove( command );
      }
    }

    public void AbortFtpCommands()
    {
      List<BaseFtpCommand> commands;
      lock( m_lock )
      {
        // Aborts run on a copy taken under the lock. This keeps the lock out of each Abort and
        // stops the loop from being disturbed if commands attach or detach during an abort.
        commands = new List<BaseFtpCommand>( m_pendingCommands );
      }

      foreach( BaseFtpCommand command in commands )
      {
        command.Abort();
      }
    }

    /// <summary>
    /// Runs on the worker thread. The completion handler reads any failure from e.Error.
    /// </summary>
    private void AsyncConnectBackgroundWorker_DoWork( object sender, DoWorkEventArgs e )
    {
      ConnectState state = e.Argument as ConnectState;
      if( state == null )
      {
        throw new FtpInternalException( "An unexpected exception occurred while " +
          "connecting to the FTP server." );
      }

      e.Result = this.Connect( state.LocalAddress, state.RemoteAddress );
    }

    private void AsyncConnectBackgroundWorker_RunWorkerCompleted( object sender,
        RunWorkerCompletedEventArgs e )
    {
      // The pending result is taken and cleared under the lock, so it is completed at most once.
      FtpAsyncResult ftpAsyncResult = null;
      lock( m_lock )
      {
        ftpAsyncResult = m_asyncConnectResult;
        m_asyncConnectResult = null;
      }
      try
      {
        Exception error = e.Error;
        object result = null;

        // Result is read only when there is no error, because RunWorkerCompletedEventArgs.Result
        // throws when Error is set.
        if( error == null )
        {
          result = e.Result;
        }

        if( ftpAsyncResult != null )
        {
          ftpAsyncResult.Complete( error, result );
        }
      }
      catch( Exception ex )
      {
        if( ftpAsyncResult != null )
        {
          ftpAsyncResult.Complete( ex, null );
        }
      }
      finally
      {
        // The worker is disposed and released whatever the outcome, so a later BeginConnect starts
        // from a clean state.
        lock( m_lock )
        {
          if( m_asyncConnectBackgroundWorker != null )
          {
            m_asyncConnectBackgroundWorker.Dispose();
          }
          m_asyncConnectBackgroundWorker = null;
        }
      }
    }

    // Command made specifically to read and parse replies
    private class ReceiveReplyOperation : Xceed.Utils.Threading.AsyncOperation
    {
      /// <summary>
      /// The single reply reader shared by all pending BeginReceiveReply calls. It owns the held
      /// replies and waiting clients until it finishes, then gives leftovers back to the channel.
      /// The constructor copies any queued replies, oldest first, and adopts the channel's partial
      /// reply.
      /// </summary>
      public ReceiveReplyOperation( FtpCommandChannel commandChannel,
        Queue<FtpReply> queuedReplies,
        FtpReply incompleteReply )
        : base( false )
      {
        if( commandChannel == null )
        {
          throw new ArgumentNullException( "commandChannel" );
        }

        this.CommandChannel = commandChannel;
        this.IncompleteReply = incompleteReply;

        m_receiveState = new AsyncReceiveState();
        m_clients = new List<ReceiveReplyClient>( 2 );
        m_replies = new List<FtpReply>( 2 );
        m_connectionMonitors = new List<ConnectionMonitorClient>( 2 );

        if( queuedReplies != null )
        {
          m_replies.AddRange( queuedReplies );
        }
      }

      public FtpCommandChannel CommandChannel;

      /// <summary>
      /// The command stream, captured on the first call and reused for every BeginRead and EndRead
      /// of this operation.
      /// </summary>
      public Stream Stream;

      /// <summary>
      /// Non-null while a BeginRead is outstanding. This is how the reader tells whether a read is
      /// already in flight.
      /// </summary>
      public IAsyncResult ReadOperation;

      /// <summary>
      /// The multi-line reply still being assembled. It is passed by ref to ProcessReceivedState.
      /// </summary>
      public FtpReply IncompleteReply;

      /// <summary>
      /// Set when reading fails. It is copied to every client and monitor when the operation
      /// completes.
      /// </summary>
      public Exception Exception;

      /// <summary>
      /// Clients waiting for a reply, in the order they joined.
      /// </summary>
      protected List<ReceiveReplyClient> m_clients;

      /// <summary>
      /// Finished replies not yet claimed, oldest first.
      /// </summary>
      protected List<FtpReply> m_replies;

      protected AsyncReceiveState m_receiveState;

      protected List<ConnectionMonitorClient> m_connectionMonitors;

      /// <summary>
      /// A manual dispose empties the lists before the references are dropped.
      /// </summary>
      protected override void Dispose( bool manualDispose )
      {
        if( !m_disposed )
        {
          if( manualDispose )
          {
            m_replies.Clear();
            m_clients.Clear();
            m_connectionMonitors.Clear();
          }

          this.CommandChannel = null;
          this.Stream = null;
          this.ReadOperation = null;
          this.IncompleteReply = null;
          this.Exception = null;
          m_clients = null;
          m_replies = null;
          m_receiveState = null;
          m_connectionMonitors = null;
        }

        base.Dispose( manualDispose );
      }

      /// <summary>
      /// Takes the channel's lock, not its own, so list changes line up with the channel state.
      /// Returns the client count afterwards.
      /// </summary>
      public int AddClient( ReceiveReplyClient client )
      {
        int returnValue;
        lock( this.CommandChannel.m_lock )
        {
          if( client != null )
            m_clients.Add( client );

          returnValue = m_clients.Count;
        }

        return returnValue;
      }

      public int RemoveClient( ReceiveReplyClient client )
      {
        int returnValue = 0;
        lock( this.CommandChannel.m_lock )
        {
          if( client != null )
            m_clients.Remove( client );

          returnValue = m_clients.Count;
        }

        return returnValue;
      }

      public int AddMonitor( ConnectionMonitorClient client )
      {
        int returnValue;
        lock( this.CommandChannel.m_lock )
        {
          if( client != null )
            m_connectionMonitors.Add( client );

          returnValue = m_connectionMonitors.Count;
        }

        return returnValue;
      }

      public int RemoveMonitor( ConnectionMonitorClient client )
      {
        int returnValue = 0;
        lock( this.CommandChannel.m_lock )
        {
          if( client != null )
            m_connectionMonitors.Remove( client );

          returnValue = m_connectionMonitors.Count;
        }

        return returnValue;
      }

      /// <summary>
      /// Runs first with null, called synchronously from BeginReceiveReply, and then as the
      /// callback of each BeginRead. A completed read notifies monitors, adds the data, parses it
      /// and stores the finished replies. Clients are then served by the arbiters followed by
      /// in-order catch-up. The operation ends when no clients or monitors remain. Otherwise it
      /// issues another read.
      /// </summary>
      public void ReadOperationCompleted( IAsyncResult asyncResult )
      {
        try
        {
          lock( this.CommandChannel.m_lock )
          {
            // Abort all if disconnecting
            if( this.CommandChannel.m_disconnecting )
            {
              this.OperationCompleted( ( asyncResult == null ) );
              return;
            }

            // The stream is fetched only on a fresh call and only once. If there is no socket,
            // this throws, and the exception ends the operation below.
            if( ( asyncResult == null ) && ( this.Stream == null ) )
            {
              this.Stream = this.CommandChannel.CommandChannelStream;
            }

            // Get as much data as possible
            int bytesRead = 0;
            int monitorCount = 0;

            if( asyncResult != null )
            {
              // Finish reading
              bytesRead = this.Stream.EndRead( asyncResult );
              ReadOperation = null;

              // Notify Connection Monitors
              List<ConnectionMonitorClient> monitors = null;

              // Taking the same lock again while already holding it is allowed, because Monitor
              // locks are re-entrant.
              lock( this.CommandChannel.m_lock )
              {
                monitorCount = m_connectionMonitors.Count;
                if( monitorCount > 0 )
                {
                  monitors =
                       new List<ConnectionMonitorClient>( m_connectionMonitors );
                  // Monitors are removed after notification, so each one fires for exactly one
                  // completed read.
                  m_connectionMonitors.Clear();
                }
              }

              for( int index = 0; index < monitorCount; index++ )
              {
                ConnectionMonitorClient monitorClient = monitors[ index ];
                monitorClient.Disconnected = ( bytesRead == 0 );
                monitorClient.OperationCompleted();
              }
              monitors = null;
              monitorCount = 0;
            }

            // We'll continue if we got something of if it's a fresh operation
            if( bytesRead > 0 || asyncResult == null )
            {
              if( asyncResult != null )
              {
                // Add data to Receive state
                m_receiveState.AddBuffer( bytesRead, this.CommandChannel.Engine.Encoding );
                ICollection<FtpReply> newReplies =
                     this.CommandChannel.ProcessReceivedState( m_receiveState,
                      ref this.IncompleteReply );

                // When no reply has finished yet, another read starts at once. Since ReadOperation
                // is now set, arbitration is skipped until that read completes.
                if( newReplies == null )
                {
                  // Nothing yet
                  this.ReadOperation = this.Stream.BeginRead(
                    m_receiveState.Buffer, 0, m_receiveState.Buffer.Length,
                    ReadOperationCompleted, null );
                }
                else
                {
                  // We have replies, store them
                  m_replies.AddRange( newReplies );
                }
              }

              // Apply Arbiters only if fresh or read waiting to start again
              if( ( asyncResult == null ) || ( this.ReadOperation == null ) )
              {
                bool allDone = false; // Will be set to true if done after arbitrations

                int replyCount = m_replies.Count;
                List<ReceiveReplyClient> arbitratedClients = null;
                int clientCount;

                // Apply flexible claimers
                lock( this.CommandChannel.m_lock )
                {
                  clientCount = m_clients.Count;
                  // Arbiters get a turn only when at least two clients are waiting and at least
                  // one reply is held. A lone client is left for catch-up.
                  if( ( clientCount > 0 ) &&
                      ( replyCount > 0 ) && ( clientCount > 1 ) )
                  {
                    arbitratedClients = new List<ReceiveReplyClient>( m_clients );
                    m_clients.Clear();
                  }
                }

                if( arbitratedClients != null )
                {
                  // Claim the first ready reply for any interrested arbiters
                  int index = 0;
                  // A claiming client is removed, which shifts the next client into the same
                  // index, so index grows only on a refusal. For example, with clients
                  // [first-reply, neutral] and one reply, the first client takes reply 0,
                  // replyCount drops to 0 and the loop stops. The neutral client is then put back.
                  while( ( replyCount > 0 ) && ( index < clientCount ) )
                  {
                    ReceiveReplyClient client = arbitratedClients[ index ];
                    int claimedReplyIndex =
                     client.Arbiter.ClaimReply( m_replies, index, clientCount,
                      this.CommandChannel );

                    if( claimedReplyIndex >= 0 )
                    {
                      // Make sure it almost exists
                      if( claimedReplyIndex >= replyCount )
                      {
                        // An index past the end is clamped to the last reply. For example, index 5
                        // with 3 replies becomes 2.
                        claimedReplyIndex = replyCount - 1;
                      }
                      arbitratedClients.RemoveAt( index );
                      clientCount--;

                      client.Reply = m_replies[ claimedReplyIndex ];
                      m_replies.RemoveAt( claimedReplyIndex );
                      replyCount--;
                      client.OperationCompleted();
                    }
                    else
                    {
                      index++;
                    }
                  }

                  // Move remaining clients back in the waiting queue
                  lock( this.CommandChannel.m_lock )
                  {
                    // Unserved clients go back to the front, ahead of any clients that joined
                    // while the list was detached, so the original order is kept.
                    m_clients.InsertRange( 0, arbitratedClients );
                  }
                  arbitratedClients = null;
                }

                // Apply catch up for remaining clients
                lock( this.CommandChannel.m_lock )
                {
                  clientCount = m_clients.Count;
                  // Catch-up runs only when there are at least as many replies as clients. Then
                  // each waiting client, in order, takes the oldest reply. For example, 2 clients
                  // and 1 reply means nothing happens and everyone waits. 2 clients and 3 replies
                  // serves both and leaves one reply held.
                  if( ( clientCount > 0 ) && ( replyCount >= clientCount ) )
                  {
                    arbitratedClients = new List<ReceiveReplyClient>( m_clients );
                    m_clients.Clear();
                  }
                }

                if( arbitratedClients != null )
                {
                  int index = 0;
                  int replyIndex = 0;
                  // Move the rest of the clients in line with replies (the remaining
                  // replies that is after the flexible arbiters have claimed theirs)
                  for( ; index < clientCount; index++ )
                  {
                    ReceiveReplyClient client = arbitratedClients[ index ];
                    client.Reply = m_replies[ replyIndex ]; // Take from top
                    m_replies.RemoveAt( replyIndex );
                    replyCount--;
                    client.OperationCompleted();
                  }
                  arbitratedClients = null;
                }

                // Test if we're finished
                lock( this.CommandChannel.m_lock )
                {
                  clientCount = m_clients.Count;
                  monitorCount = m_connectionMonitors.Count;

                  if( !allDone )
                  {
                    allDone = ( clientCount <= 0 ) && ( monitorCount <= 0 );
                  }

                  if( allDone )
                  {
                    // Unregister, finish the receive reply operation and await new operations
                    OperationCompleted( ( asyncResult == null ), false );
                  }
                }

                // Clients or monitors are still waiting, we need to read more.
                if( !allDone && this.ReadOperation == null )
                {
                  this.ReadOperation = this.Stream.BeginRead(
                    m_receiveState.Buffer, 0, m_receiveState.Buffer.Length,
                    ReadOperationCompleted, null );
                }
              }
            }
            else
            {
              // Connection is bad, force a disconnection (clients will be notified)
              this.CommandChannel.Disconnect();
              this.OperationCompleted( ( asyncResult == null ) );
            }
          }
        }
        catch( Exception ex )
        {
          // Any failure ends the operation. The exception is passed to every waiting client and
          // monitor.
          this.Exception = ex;
          this.OperationCompleted( ( asyncResult == null ) );
        }
      }

      /// <summary>
      /// Used when the caller does not hold the channel lock.
      /// </summary>
      public void OperationCompleted( bool synchronous )
      {
        OperationCompleted( synchronous, true );
      }

      /// <summary>
      /// Under the lock, it appends held replies to the channel queue in order, returns the partial
      /// reply and frees the operation slot, so the next BeginReceiveReply starts a new operation.
      /// Clients and monitors are completed after that. A client ended through a disconnect gets no
      /// exception and a null Reply, so EndReceiveReply returns null for it.
      /// </summary>
      public void OperationCompleted( bool synchronous, bool lockCommandChannel )
      {
        // Notify clients of results
        if( lockCommandChannel )
        {
          Monitor.Enter( this.CommandChannel.m_lock );
        }

        try
        {
          // Requeue everything received and waiting
          int replyCount = m_replies.Count;
          int replyIndex = -1;
          while( ++replyIndex < replyCount )
          {
            this.CommandChannel.m_queuedReplies.Enqueue( m_replies[ replyIndex ] );
          }
          m_replies.Clear();

          // Requeue incomplete reply
          this.CommandChannel.m_incompleteReply = this.IncompleteReply;

          // Release the operation
          this.CommandChannel.m_receiveReplyOperation = null;
        }
        finally
        {
          if( lockCommandChannel )
          {
            Monitor.Exit( this.CommandChannel.m_lock );
          }
        }

        // Notify Clients
        int clientCount = m_clients.Count;
        int currentClient = -1;
        while( ++currentClient < clientCount )
        {
          ReceiveReplyClient client = m_clients[ currentClient ];
          client.Exception = this.Exception;
          client.OperationCompleted();
        }
        m_clients.Clear();

        // Notify Connection Monitors
        clientCount = m_connectionMonitors.Count;
        currentClient = -1;
        while( ++currentClient < clientCount )
        {
          ConnectionMonitorClient client = m_connectionMonitors[ currentClient ];
          client.Exception = this.Exception;
          client.OperationCompleted();
        }

        // Trigger operation completion (frees the operation)
        if( synchronous )
        {
          // On the synchronous first call, only CompletedSynchronously is set. Otherwise the base
          // completion runs.
          this.CompletedSynchronously = true;
        }
        else
        {
          this.OperationCompleted();
        }
      }

      public override void OperationCompleted()
      {
        base.OperationCompleted();
      }
    }

    // Client of a ReceiveReplyOperation
    private class ReceiveReplyClient : EventAsyncOperation
    {
      /// <summary>
      /// The IAsyncResult that BeginReceiveReply returns. It carries the arbiter that decides its
      /// reply and receives either Reply or Exception. Both the operation and the arbiter are
      /// required.
      /// </summary>
      public ReceiveReplyClient( ReceiveReplyOperation operation,
        IReceiveReplyArbiter arbiter )
        : base( false, true )
      {
        if( operation == null )
        {
          throw new ArgumentNullException( "operation" );
        }

        if( arbiter == null )
        {
          throw new ArgumentNullException( "arbiter" );
        }

        this.ReceiveReplyOperation = operation;
        this.Arbiter = arbiter;
      }

      public ReceiveReplyOperation ReceiveReplyOperation;

      public IReceiveReplyArbiter Arbiter;

      public Exception Exception;

      public FtpReply Reply;

      protected override void Dispose( bool manualDispose )
      {
        if( !m_disposed )
        {
          this.ReceiveReplyOperation = null;
          this.Exception = null;
          this.Reply = null;
        }

        base.Dispose( manualDispose );
      }
    }

    // Connection Monitor that simply notifies the caller of when the
    // connection is broken
    private class ConnectionMonitorClient : Xceed.Utils.Threading.AsyncOperation
    {
      /// <summary>
      /// Completed after the next finished read, with Disconnected true if that read returned zero
      /// bytes. It may also be completed with the operation's Exception.
      /// </summary>
      public ConnectionMonitorClient( ReceiveReplyOperation operation )
        : base( false )
      {
        if( operation == null )
        {
          throw new ArgumentNullException( "operation" );
        }

        this.ReceiveReplyOperation = operation;
      }

      public ReceiveReplyOperation ReceiveReplyOperation;

      public Exception Exception;

      public bool Disconnected;

      protected override void Dispose( bool manualDispose )
      {
        if( !m_disposed )
        {
          this.ReceiveReplyOperation = null;
          this.Exception = null;
        }

        base.Dispose( manualDispose );
      }
    }

    /// <summary>
    /// Carries the two endpoints from BeginConnect to the worker thread.
    /// </summary>
    private class ConnectState
    {
      private IPEndPoint m_localAddress;
      private IPEndPoint m_remoteAddress;

      public ConnectState( IPEndPoint localAddress, IPEndPoint remoteAddress )
      {
        m_localAddress = localAddress;
        m_remoteAddress = remoteAddress;
      }

      public IPEndPoint LocalAddress
      {
        get
        {
          return m_localAddress;
        }
      }

      public IPEndPoint RemoteAddress
      {
        get
        {
          return m_remoteAddress;
        }
      }
    }

    // Used to grab received chunk of data
    private class AsyncReceiveState
    {
      /// <summary>
      /// The fixed 4096-byte array that every BeginRead fills. Its contents count only up to the
      /// number of bytes the read returned.
      /// </summary>
      public byte[] Buffer
      {
        [DebuggerStepThrough]
        get
        {
          return m_buffer;
        }
      }

      /// <summary>
      /// Decodes the first count bytes of Buffer and appends the text to the line cache. Zero
      /// counts and counts larger than the buffer are rejected.
      /// </summary>
      public void AddBuffer( int count, Encoding encoding )
      {
        if( count == 0 )
        {
          throw new FtpInternalException( "Cannot add empty buffer." );
        }

        if( count > m_buffer.Length )
        {
          throw new FtpInternalException( "Byte count out of range." );
        }

        if( encoding == null )
        {
          // A null encoding falls back to UTF-8.
          encoding = Encoding.UTF8;
        }

        m_cache.Append( encoding.GetString( m_buffer, 0, count ) );
      }

      /// <summary>
      /// Appends bytes from an outside buffer in the same way. A length larger than that buffer is
      /// rejected.
      /// </summary>
      public void AddStartingBuffer( byte[] buffer, int length, Encoding encoding )
      {
        if( buffer == null )
        {
          throw new ArgumentNullException( "buffer" );
        }

        if( length > buffer.Length )
        {
          throw new FtpInternalException( "Byte count out of range." );
        }

        if( encoding == null )
        {
          encoding = Encoding.UTF8;
        }

        m_cache.Append( encoding.GetString( buffer, 0, length ) );
      }

      /// <summary>
      /// Returns the text before the first CR and removes it from the cache together with that CR
      /// and a LF right after it. Returns null, leaving the cache unchanged, when there is no CR
      /// yet. For example, "220 Hi\r\n331" returns "220 Hi" and leaves "331".
      /// </summary>
      public string ReadLine()
      {
        string cache = m_cache.ToString();
        int index = cache.IndexOf( '\r' ); // \n is optional on the server side
        if( index == -1 )
        {
          return null;
        }

        try
        {
          return cache.Substring( 0, index );
        }
        finally
        {
          // The finally block runs after Substring has produced the return value, so the line is
          // removed only once it has been copied out.
          if( cache.Length > ( index + 1 ) && cache[ index + 1 ] == '\n' )
          {
            index++;
          }

          m_cache.Remove( 0, index + 1 );
        }
      }

      private byte[] m_buffer = new byte[ 4096 ];
      private StringBuilder m_cache = new StringBuilder();
    }

    #region Arbiter/Claimer types and implementations

    /// <summary>
    /// clientIndex is the client's position among the clients waiting right now, and clientCount is
    /// how many of them there are.
    /// </summary>
    public interface IReceiveReplyArbiter
    {
      // ClaimReply returns the index of the reply claimed.
      // Returning -1 means the arbiter cannot work with this set of replies
      // and will want a new chance when more replies come in.
      // Returning an index higher than the number of replies will have the result
      // of setting the index to the last reply.
      int ClaimReply( IList<FtpReply> replies, int clientIndex, int clientCount,
        FtpCommandChannel commandChannel );
    }

    /// <summary>
    /// Never claims, so its clients rely on the in-order catch-up step.
    /// </summary>
    private class NeutralReplyArbiter : IReceiveReplyArbiter
    {
      public int ClaimReply( IList<FtpReply> replies, int clientIndex,
        int clientCount, FtpCommandChannel commandChannel )
      {
        int claimIndex = -1;
        return claimIndex;
      }
    }

    /// <summary>
    /// Claims the oldest held reply as soon as it gets a turn.
    /// </summary>
    private class FirstReplyArbiter : IReceiveReplyArbiter
    {
      public int ClaimReply( IList<FtpReply> replies, int clientIndex,
        int clientCount, FtpCommandChannel commandChannel )
      {
        int claimIndex = 0;
        return claimIndex;
      }
    }

    /// <summary>
    /// Waits until at least as many replies are held as clients are waiting, then claims the one at
    /// position clientCount - 1. For example, with 3 clients and 3 replies it takes index 2. Its
    /// own clientIndex is not used.
    /// </summary>
    private class LastReplyArbiter : IReceiveReplyArbiter
    {
      public int ClaimReply( IList<FtpReply> replies, int clientIndex,
        int clientCount, FtpCommandChannel commandChannel )
      {
        int claimIndex = -1;
        if( replies.Count >= clientCount )
        {
          claimIndex = clientCount - 1;
        }
        return claimIndex;
      }
    }

    /// <summary>
    /// Shared instances are created on first use without a lock. The arbiters hold no state, so any
    /// instance behaves the same.
    /// </summary>
    private static NeutralReplyArbiter m_gNeutralReplyArbiter;

    public static IReceiveReplyArbiter ReceiveReplyArbiterNeutral
    {
      get
      {
        if( m_gNeutralReplyArbiter == null )
        {
          m_gNeutralReplyArbiter = new NeutralReplyArbiter();
        }

        return m_gNeutralReplyArbiter;
      }
    }

    private static FirstReplyArbiter m_gFirstReplyArbiter;

    public static IReceiveReplyArbiter ReceiveReplyArbiterFirstReply
    {
      get
      {
        if( m_gFirstReplyArbiter == null )
        {
          m_gFirstReplyArbiter = new FirstReplyArbiter();
        }

        return m_gFirstReplyArbiter;
      }
    }

    private static LastReplyArbiter m_gLastReplyArbiter;

    public static IReceiveReplyArbiter ReceiveReplyArbiterLastReply
    {
      get
      {
        if( m_gLastReplyArbiter == null )
        {
          m_gLastReplyArbiter = new LastReplyArbiter();
        }

        return m_gLastReplyArbiter;
      }
    }
    #endregion

    #region Members

    private FtpEngine m_engine;
    private FtpDataFormat m_dataFormat;
    private ProxyClient m_proxy = null;
    /// <summary>
    /// Null whenever no connection is open. Connect and Disconnect use it to decide whether a
    /// connection exists.
    /// </summary>
    private Socket m_socket = null;
    private NetworkStream m_socketNetworkStream = null;
    /// <summary>
    /// The top of the cached stream stack: a NetworkStream, a CombinedStream or an SslStream.
    /// </summary>
    private Stream m_commandChannelStream = null;
    private IPEndPoint m_cachedServerAddress = null;
    /// <summary>
    /// True only while Disconnect is tearing down.
    /// </summary>
    private bool m_disconnecting = false;
    /// <summary>
    /// Guards the socket, the streams, the reply queue, the pending commands and the state of the
    /// shared receive operation.
    /// </summary>
    private object m_lock = new object();
    /// <summary>
    /// When empty, the TLS target host falls back to the server's IP address.
    /// </summary>
    private string m_hostName = String.Empty;
    /// <summary>
    /// A multi-line reply left unfinished by the last receive operation, handed to the next one.
    /// </summary>
    private FtpReply m_incompleteReply = null;
    private BackgroundWorkerWrapper m_asyncConnectBackgroundWorker;
    private FtpAsyncResult m_asyncConnectResult;
    private List<BaseFtpCommand> m_pendingCommands = new List<BaseFtpCommand>();
    /// <summary>
    /// The one active reply reader, or null when no receive is pending.
    /// </summary>
    private ReceiveReplyOperation m_receiveReplyOperation = null;
    private Queue<FtpReply> m_queuedReplies = null;
    /// <summary>
    /// None means the command channel uses no TLS.
    /// </summary>
    private SslProtocols m_commandChannelProtocol = SslProtocols.None;
    private SslProtocols m_dataChannelProtocol = SslProtocols.None;
    private VerificationFlags m_verificationFlags;
    private Certificate m_clientCertificate;
    private Certificate m_serverCertificate;

    #endregion
  }
}
