/*
 * Opens the control connection to an FTP server and reads its greeting, as a command that sends no
 * command text of its own. The target is a host string with a port, a host string that may end in
 * a ':port' suffix, or a ready IPEndPoint. Execute attaches to the command channel, gets the
 * remote endpoint from the virtual GetRemoteAddress, connects the socket, then calls the virtual
 * StartConversation to read and process the first reply, waiting on the shared async result for up
 * to Timeout. Subclasses override these two hooks to connect through a proxy or to set up SSL, and
 * EndExecute waits on the same async result and disconnects on failure.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Xceed.Ftp.Engine
{
  internal class ConnectFtpCommand : FtpCommand
  {
    //*******************************************************************
    private IPEndPoint m_localAddress;
    /// <summary>
    /// Stays the constructor's name; the endpoint constructor leaves it empty.
    /// </summary>
    private string m_hostName = string.Empty;
    /// <summary>
    /// Default control port, kept when no port is given or embedded in the host string.
    /// </summary>
    private int m_port = 21;
    /// <summary>
    /// Either given directly or filled and cached by GetRemoteAddress; once set, HostName and Port
    /// report its values instead of m_hostName and m_port.
    /// </summary>
    private IPEndPoint m_serverAddress;

    public ConnectFtpCommand(IPEndPoint localAddress, string hostName, int port)
    {
      if (hostName == null)
        throw new ArgumentNullException("hostName");

      if (hostName.Length == 0)
        throw new ArgumentException("The hostname cannot be empty.", "hostName");

      // Port 0 passes this check; only values outside 0 through 65535 are rejected.
      if ((port < 0) || (port > 65535))
        Xceed.Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException("port",
          port,
          "The server port number must be between " + 0.ToString(CultureInfo.InvariantCulture) +
          " and " + 65535.ToString(CultureInfo.InvariantCulture) + " inclusively.");

      m_localAddress = localAddress;
      m_hostName = hostName;
      m_port = port;
    }

    //*******************************************************************
    public ConnectFtpCommand(IPEndPoint localAddress, string hostName)
    {
      if (hostName == null)
        throw new ArgumentNullException("hostName");

      if (hostName.Length == 0)
        throw new ArgumentException("The hostname cannot be empty.", "hostName");

      int port = 21;
      // The last colon splits off the port, so 'server:2121' gives host 'server' and port 2121;
      // without a colon the port stays 21. A host string with several colons is split at the last
      // one.
      int separatorPos = hostName.LastIndexOf(':');
      if (separatorPos > -1)
      {
        try
        {
          // NumberStyles.None accepts digits only, so a sign, spaces or an empty suffix such as
          // 'server:' make Parse throw, as does a value too large for int; each becomes an
          // ArgumentException below.
          port = int.Parse(hostName.Substring(separatorPos + 1), NumberStyles.None, CultureInfo.InvariantCulture);
          hostName = hostName.Substring(0, separatorPos);
        }
        catch (Exception e)
        {
          Xceed.Utils.Exceptions.ThrowException.ThrowArgumentException("Invalid port value embedded in the host name.", "hostName", e);
        }
      }
      // Catches suffixes that parse but fall outside the range, for example 'server:70000'.
      if ((port < 0) || (port > 65535))
        Xceed.Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException("port",
          port,
          "The server port number must be between " + 0.ToString(CultureInfo.InvariantCulture) +
          " and " + 65535.ToString(CultureInfo.InvariantCulture) +
          " inclusively.");

      m_localAddress = localAddress;
      m_hostName = hostName;
      m_port = port;
    }

    //*******************************************************************
    public ConnectFtpCommand(IPEndPoint localAddress, IPEndPoint serverAddress)
    {
      if (serverAddress == null)
        throw new ArgumentNullException("serverAddress");

      m_localAddress = localAddress;
      m_serverAddress = serverAddress;
    }

    //*******************************************************************
    protected ConnectFtpCommand(ConnectFtpCommand template) :
      base(template)
    {
      // Every target field is copied, including an endpoint already resolved, so the copy's
      // GetRemoteAddress does no new lookup.
      m_localAddress = template.m_localAddress;
      m_hostName = template.m_hostName;
      m_port = template.m_port;
      m_serverAddress = template.m_serverAddress;
    }

    //*******************************************************************
    //*******************************************************************
    public string HostName
    {
      get
      {
        // After GetRemoteAddress has cached an endpoint, this returns the IP address text rather
        // than the name given to the constructor.
        if (m_serverAddress == null || m_serverAddress.Address == null)
        {
          if (m_hostName == null)
            m_hostName = string.Empty;

          return m_hostName;
        }
        else
        {
          return m_serverAddress.Address.ToString();
        }
      }
    }

    //*******************************************************************
    public IPEndPoint LocalAddress
    {
      get
      {
        return m_localAddress;
      }
    }

    //*******************************************************************
    public int Port
    {
      get
      {
        if (m_serverAddress == null)
          return m_port;
        else
          return m_serverAddress.Port;
      }
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new ConnectFtpCommand(this);
    }

    //*******************************************************************
    public override string ToString()
    {
      // Internal command.
      return string.Empty;
    }

    //*******************************************************************
    public override FtpReply Execute(FtpCommandChannel commandChannel)
    {
      if (commandChannel == null)
        throw new ArgumentNullException("commandChannel");

      // The finally block below pairs this with Detach on every path out of the try.
      Attach(commandChannel);

      FtpAsyncResult ftpAsyncResult = null;

      try
      {
        ftpAsyncResult = this.AsyncResult;
        // Will throw a SocketException (maybe) ***************
        IPEndPoint serverAddress = this.GetRemoteAddress();

        // Connects to the endpoint from the virtual hook: the FTP server itself here, the proxy in
        // the proxy subclasses.
        commandChannel.Connect(m_localAddress, serverAddress);

        // Null means no bytes were read ahead; StartConversation reads the greeting and completes
        // the async result with the reply or the error.
        this.StartConversation(null);

        // If the async result is not signaled within Timeout, it is completed with a timeout
        // error, which the Error check below throws.
        if (!this.WaitOne(ftpAsyncResult.AsyncWaitHandle, this.Timeout))
          ftpAsyncResult.Complete(new FtpTimeoutException("The FTP command execution timed-out."), null);

        if (this.Aborted)
          throw new FtpAbortException(ftpAsyncResult.Error);

        if (ftpAsyncResult.Error != null)
          throw ftpAsyncResult.Error;
        else
          return ftpAsyncResult.ReturnValue as FtpReply;
      }
      catch (FtpException e)
      {
        // Each handler marks the command as not completing successfully and records the error on
        // the async result, keeping FtpException as is, wrapping socket errors in FtpIOException
        // and anything else in FtpInternalException; nothing is rethrown inside the handlers.
        this.OnCompleting(false);

        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(e, null);
      }
      catch (SocketException e)
      {
        this.OnCompleting(false);

        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(
            new FtpIOException("An I/O error occurred while connecting to remote FTP server.", e), null);
      }
      catch (Exception e)
      {
        this.OnCompleting(false);

        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(
            new FtpInternalException("An unexpected error occurred while connecting to remote FTP server.", e), null);
      }
      finally
      {
        this.Detach();
      }

      // Reached only after a handler ran, because the success path returns from inside the try;
      // the recorded error is thrown here, after Detach has already run.
      if (ftpAsyncResult != null)
      {
        if (ftpAsyncResult.Error != null)
          throw ftpAsyncResult.Error;
        else
          ftpAsyncResult.Complete(null, null);
      }
      else
      {
        throw new FtpInternalException("An invalid AsyncResult was received while executing a command.");
      }

      return null;
    }

    //*******************************************************************
    public override FtpReply EndExecute(IAsyncResult asyncResult)
    {
      if (asyncResult == null)
        throw new ArgumentNullException("asyncResult");

      // The result must be this command's own AsyncResult and point back at this command, so a
      // result belonging to another command is rejected.
      FtpCommandAsyncResult ftpAsyncResult = asyncResult as FtpCommandAsyncResult;
      if (ftpAsyncResult == null)
        throw new ArgumentException("An invalid IAsyncResult object was provided.", "asyncResult");

      if ((ftpAsyncResult != this.AsyncResult) || (ftpAsyncResult.Command != this))
        throw new ArgumentException("An invalid IAsyncResult object was provided.", "asyncResult");

      try
      {
        if (!this.WaitOne(ftpAsyncResult.AsyncWaitHandle, this.Timeout))
          ftpAsyncResult.Complete(new FtpTimeoutException("The FTP command execution timed-out."), null);

        if (this.Aborted)
          throw new FtpAbortException(ftpAsyncResult.Error);

        if (ftpAsyncResult.Error != null)
          throw ftpAsyncResult.Error;
        else
          return ftpAsyncResult.ReturnValue as FtpReply;
      }
      catch
      {
        // Any failure, timeout and abort included, disconnects the command channel before the
        // exception propagates.
        this.CommandChannel.Disconnect();
        throw;
      }
      finally
      {
        // Detach runs whether the wait succeeded or failed.
        base.Detach();
      }
    }

    //*******************************************************************
    protected virtual IPEndPoint GetRemoteAddress() // Throws a SocketException ************
    {
      // Resolves only once; later calls and copies reuse the cached endpoint.
      if (m_serverAddress == null)
      {
        try
        {
          // An IP literal is used directly; any parse failure falls through to a DNS lookup of the
          // same string.
          IPAddress ipAddress = IPAddress.Parse(m_hostName);
          // No Exception: Valid host-name **********
          m_serverAddress = new IPEndPoint(ipAddress, m_port);
        }
        catch
        {
          // Exception: Invalid host-name ****
          IPHostEntry serverHost = null;
          // DNS failures become FtpIOException and any other error FtpInternalException.
          try
          {
            // Will result in a SocketException in no entry is found for the specified host name. **
            serverHost = Dns.GetHostEntry(m_hostName);
          }
          catch (SocketException e)
          {
            throw new FtpIOException(
              "An error occurred while resolving the server hostname to a valid IP address.", e);
          }
          catch (Exception e)
          {
            throw new FtpInternalException(
              "An unexpected error occurred while resolving the server hostname.", e);
          }

          if (serverHost.AddressList.Length < 1)
            throw new ArgumentException("Cannot find IP address for the provided host name.");

          // Takes the first IPv4 address in the list and skips IPv6 entries; a list holding only
          // IPv6 addresses leaves the endpoint null and fails below.
          foreach (IPAddress ipAddress in serverHost.AddressList)
          {
            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
            {
              // IPv4
              m_serverAddress = new IPEndPoint(ipAddress, m_port);
              break;
            }
          }

          if (m_serverAddress == null)
            throw new ArgumentException("Cannot find an IPv4 address for the specified host name.");
        }
      }

      return m_serverAddress;
    }

    //*******************************************************************
    protected override void SendCommand(FtpCommandChannel commandChannel)
    {
      // The connection has no command text, so the generic send path does not apply; Execute
      // drives connect and greeting itself.
      throw new FtpInternalException("This method should not get called for a ConnectFtpCommand.");
    }

    //*******************************************************************
    protected virtual void StartConversation(byte[] remainingBuffer)
    {
      // remainingBuffer holds bytes already read from the stream, such as data left after a proxy
      // handshake; they go to the channel before the greeting is received.
      FtpAsyncResult ftpAsyncResult = this.AsyncResult;

      FtpReply reply = null;
      try
      {
        this.CommandChannel.ProcessStartingBuffer(remainingBuffer);
        IAsyncResult asyncResult = this.BeginReceiveReply();
        // Blocks until the greeting reply has been received.
        reply = this.EndReceiveReply(asyncResult);

        if (reply == null)
          throw new FtpReplyException(null, "A null reply was received during the connection process.");

        // The greeting goes through the normal reply handling before the async result is completed
        // with it.
        this.ProcessReply(this.CommandChannel, reply);

        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(null, reply);
      }
      catch (Exception e)
      {
        // The error is recorded on the async result and also rethrown, so the caller's handlers
        // see it too.
        if (ftpAsyncResult != null)
          ftpAsyncResult.Complete(e, null);

        throw;
      }
      finally
      {
        // The command timeout is unregistered on success and on failure alike.
        this.UnregisterCommandTimeout();
      }
    }
  }
}
