/*
 * Connects to an FTP server with SSL or TLS applied to the control connection from the start. The
 * constructors accept only the Ssl or Tls authentication methods and keep the protocol,
 * verification flags and client certificate. Execute applies these to the command channel through
 * the virtual ChangeSecurityOptions and only then hands over to the base connect, which opens the
 * socket and reads the greeting.
 */
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Xceed.Ftp.Engine
{
  internal class ConnectSslFtpCommand : ConnectFtpCommand
  {
    //*******************************************************************
    private SslProtocols m_protocol;
    private VerificationFlags m_flags;
    private Certificate m_certificate;

    //*******************************************************************
    public ConnectSslFtpCommand(IPEndPoint localAddress, string hostName, int port,
      AuthenticationMethod method, VerificationFlags flags, Certificate certificate) :
      base(localAddress, hostName, port)
    {
      Licenser.VerifyLicense(FeatureID.SSL);

      switch (method)
      {
        case AuthenticationMethod.Ssl:
        case AuthenticationMethod.Tls:
          // The cast keeps the numeric value, so the chosen method maps to the SslProtocols member
          // with the same value.
          m_protocol = (SslProtocols)method;
          m_flags = flags;
          m_certificate = certificate;
          break;

        // Any other method, including values outside the enumeration, is rejected.
        default:
          throw new ArgumentException("Invalid authentication method.", "method");
      }
    }

    //*******************************************************************
    public ConnectSslFtpCommand(IPEndPoint localAddress, string hostName,
      AuthenticationMethod method, VerificationFlags flags, Certificate certificate) :
      base(localAddress, hostName)
    {
      switch (method)
      {
        case AuthenticationMethod.Ssl:
        case AuthenticationMethod.Tls:
          m_protocol = (SslProtocols)method;
          m_flags = flags;
          m_certificate = certificate;
          break;

        default:
          throw new ArgumentException("Invalid authentication method.", "method");
      }
    }

    //*******************************************************************
    public ConnectSslFtpCommand(IPEndPoint localAddress, IPEndPoint serverAddress,
      AuthenticationMethod method, VerificationFlags flags, Certificate certificate) :
      base(localAddress, serverAddress)
    {
      switch (method)
      {
        case AuthenticationMethod.Ssl:
        case AuthenticationMethod.Tls:
          m_protocol = (SslProtocols)method;
          m_flags = flags;
          m_certificate = certificate;
          break;

        default:
          throw new ArgumentException("Invalid authentication method.", "method");
      }
    }

    //*******************************************************************
    protected ConnectSslFtpCommand(ConnectSslFtpCommand template) :
      base(template)
    {
      m_certificate = template.m_certificate;
      m_flags = template.m_flags;
      m_protocol = template.m_protocol;
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new ConnectSslFtpCommand(this);
    }

    //*******************************************************************
    public override FtpReply Execute(FtpCommandChannel commandChannel)
    {
      if (commandChannel == null)
        throw new ArgumentNullException("commandChannel");

      try
      {
        // Options are set before base.Execute opens the socket; a failure here is wrapped in
        // FtpSslException and no connection is attempted.
        this.ChangeSecurityOptions(commandChannel);
      }
      catch (Exception e)
      {
        throw new FtpSslException("Could not prepare socket for SSL connection.", e);
      }

      return base.Execute(commandChannel);
    }

    //*******************************************************************
    protected virtual void ChangeSecurityOptions(FtpCommandChannel commandChannel)
    {
      // Called before resolution in Execute, so HostName is still the name given to the
      // constructor, or the IP text when built from an endpoint.
      commandChannel.ChangeSecurityOptions(m_protocol,
      this.HostName,
      m_flags,
      m_certificate);

      // Data connections opened later on this channel are secured as well.
      commandChannel.EnableDataChannelSecurity(true);
    }
  }
}
