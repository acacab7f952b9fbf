/*
 * Connects the control channel through a proxy instead of straight to the FTP server.
 * GetRemoteAddress is overridden so the socket opens to the proxy's own address, and
 * StartConversation first runs the proxy handshake naming the real host and port, then lets the
 * base class read the FTP greeting starting from whatever bytes the handshake returned. The proxy
 * object comes from the caller and copies hold the same reference.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Xceed.Ftp.Engine
{
  internal class ConnectProxyFtpCommand : ConnectFtpCommand
  {
    //*******************************************************************
    private ProxyClient m_proxy;

    //*******************************************************************
    public ConnectProxyFtpCommand(IPEndPoint localAddress, string hostName, int port, ProxyClient proxy) :
      base(localAddress, hostName, port)
    {
      if (proxy == null)
        throw new ArgumentNullException("proxy");

      m_proxy = proxy;
    }

    //*******************************************************************
    public ConnectProxyFtpCommand(IPEndPoint localAddress, string hostName, ProxyClient proxy) :
      base(localAddress, hostName)
    {
      if (proxy == null)
        throw new ArgumentNullException("proxy");

      m_proxy = proxy;
    }

    //*******************************************************************
    public ConnectProxyFtpCommand(IPEndPoint localAddress, IPEndPoint serverAddress, ProxyClient proxy) :
      base(localAddress, serverAddress)
    {
      if (proxy == null)
        throw new ArgumentNullException("proxy");

      m_proxy = proxy;
    }

    //*******************************************************************
    protected ConnectProxyFtpCommand(ConnectProxyFtpCommand template) :
      base(template)
    {
      m_proxy = template.m_proxy;
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new ConnectProxyFtpCommand(this);
    }

    //*******************************************************************
    protected override IPEndPoint GetRemoteAddress() // Throws a SocketException ***********
    {
      // The proxy address is refreshed before each connect, so the socket goes to the proxy rather
      // than to HostName and Port.
      m_proxy.UpdateProxyAddress();
      return m_proxy.Address;
    }

    //*******************************************************************
    protected override void StartConversation(byte[] remainingBuffer)
    {
      FtpCommandAsyncResult ftpAsyncResult = this.AsyncResult;

      // This override never fills the cached endpoint, so HostName is the name given to the
      // constructor, or the IP text when built from an endpoint.
      try
      {
        FtpCommandChannel commandChannel = this.CommandChannel;

        commandChannel.Engine.Tracing.WriteLine("Processing proxy handshake ...");
        // May throw a FtpException ****************
        remainingBuffer = m_proxy.Handshake(commandChannel,
          commandChannel.CommandChannelStream,
          this.HostName,
          this.Port);
        // The channel is given the proxy only after the handshake has succeeded.
        commandChannel.Proxy = m_proxy;

        // May throw a FtpException ***************
        base.StartConversation(remainingBuffer);
      }
      catch (FtpException e)
      {
        // Each handler records an error on the async result but rethrows the original exception,
        // so a socket error reaches the caller unwrapped while the result holds the
        // FtpIOException.
        this.OnCompleting(false);

        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(e, null);

        throw;
      }
      catch (SocketException e)
      {
        this.OnCompleting(false);

        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(
            new FtpIOException("An I/O error occurred while connecting to remote FTP server.", e), null);

        throw;
      }
      catch (Exception e)
      {
        this.OnCompleting(false);

        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(
            new FtpInternalException("An unexpected error occurred while connecting to remote FTP server.", e), null);

        throw;
      }
    }
  }
}
