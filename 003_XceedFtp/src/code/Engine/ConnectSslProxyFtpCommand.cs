using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Xceed.Ftp.Engine
{
  /// <summary>
  /// Combines the proxy connect with SSL. The SSL options are applied only after the proxy
  /// handshake, as the comment on ChangeSecurityOptions explains.
  /// </summary>
  internal class ConnectSslProxyFtpCommand : ConnectSslFtpCommand
  {
    //*******************************************************************
    private ProxyClient m_proxy;

    //*******************************************************************
    public ConnectSslProxyFtpCommand(IPEndPoint localAddress, string hostName, int port,
      AuthenticationMethod method, VerificationFlags flags, Certificate certificate,
      ProxyClient proxy) :
      base(localAddress, hostName, port, method, flags, certificate)
    {
      if (proxy == null)
        throw new ArgumentNullException("proxy");

      m_proxy = proxy;
    }

    //*******************************************************************
    public ConnectSslProxyFtpCommand(IPEndPoint localAddress, string hostName,
      AuthenticationMethod method, VerificationFlags flags, Certificate certificate, ProxyClient proxy) :
      base(localAddress, hostName, method, flags, certificate)
    {
      if (proxy == null)
        throw new ArgumentNullException("proxy");

      m_proxy = proxy;
    }

    //*******************************************************************
    public ConnectSslProxyFtpCommand(IPEndPoint localAddress, IPEndPoint serverAddress,
      AuthenticationMethod method, VerificationFlags flags, Certificate certificate,
      ProxyClient proxy) :
      base(localAddress, serverAddress, method, flags, certificate)
    {
      if (proxy == null)
        throw new ArgumentNullException("proxy");

      m_proxy = proxy;
    }

    //*******************************************************************
    protected ConnectSslProxyFtpCommand(ConnectSslProxyFtpCommand template) :
      base(template)
    {
      m_proxy = template.m_proxy;
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new ConnectSslProxyFtpCommand(this);
    }

    //*******************************************************************
    // When connecting to a SSL FTP server through a HTTP or Socks proxy,
    // the SSL security options (protocol, flags, certificate) cannot be
    // applied to the socket (calling
    // FtpCommandChannel.ChangeSecurityOptions) BEFORE making the proxy handshake
    // because the entire SSL handshake becomes embeded within the proxy
    // handshake.
    // In fact, this method can only be called when the socket is connected
    // and before writing/reading from it.
    protected override void ChangeSecurityOptions(FtpCommandChannel commandChannel)
    {
      // Do nothing here.
    }

    //*******************************************************************
    protected override IPEndPoint GetRemoteAddress() // Throws a SocketException ***********
    {
      // Same as the plain proxy command: the socket targets the proxy, and HostName keeps the
      // target name for the handshake.
      m_proxy.UpdateProxyAddress();
      return m_proxy.Address;
    }

    //*******************************************************************
    protected override void StartConversation(byte[] remainingBuffer)
    {
      FtpCommandAsyncResult ftpAsyncResult = this.AsyncResult;

      // The order is fixed: proxy handshake, then Proxy set on the channel, then SSL options, then
      // greeting. base.ChangeSecurityOptions calls ConnectSslFtpCommand's version directly,
      // bypassing the no-op override in this class.
      try
      {
        // Will throw an FtpException *******
        remainingBuffer = m_proxy.Handshake(this.CommandChannel, this.CommandChannel.CommandChannelStream,
          this.HostName, this.Port);

        // Set the proxy only once the handshake has been done.
        this.CommandChannel.Proxy = m_proxy;

        // Now, apply the security options.
        base.ChangeSecurityOptions(this.CommandChannel);

        base.StartConversation(remainingBuffer);
      }
      catch (FtpException e)
      {
        // Unlike ConnectProxyFtpCommand, errors are stored and not rethrown while an async result
        // exists. Execute picks them up after its wait. They are thrown only when no result
        // exists.
        this.OnCompleting(false);

        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(e, null);
        else
          throw;
      }
      catch (SocketException e)
      {
        this.OnCompleting(false);

        // SocketExceptions are wrapped here, so Execute only ever sees FtpExceptions from this
        // step.
        FtpIOException ioException = new FtpIOException("An I/O error occurred while connecting to remote FTP server.", e);

        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(ioException, null);
        else
          throw ioException;
      }
      catch (Exception e)
      {
        this.OnCompleting(false);

        FtpInternalException internalException = new FtpInternalException("An unexpected error occurred while connecting to remote FTP server.", e);

        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(internalException, null);
        else
          throw internalException;
      }
    }
  }
}
