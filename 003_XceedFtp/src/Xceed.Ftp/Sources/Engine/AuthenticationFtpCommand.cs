/*
 * Sends AUTH SSL or AUTH TLS. When the server accepts, it switches the command channel to the
 * chosen protocol using the stored host name, verification flags and certificate. The SSL feature
 * license is checked before any argument, and any method other than Ssl or Tls is rejected.
 */
using System;
using System.Security.Authentication;

namespace Xceed.Ftp.Engine
{
  internal class AuthenticationFtpCommand : FtpCommand
  {
    public AuthenticationFtpCommand ( string hostName, AuthenticationMethod method, VerificationFlags flags, Certificate certificate )
    {
      Licenser.VerifyLicense( FeatureID.SSL );

      if( hostName == null )
        throw new ArgumentNullException( "hostName" );

      switch( method )
      {
        case AuthenticationMethod.Ssl:
          m_authentication = "SSL";
          break;

        case AuthenticationMethod.Tls:
          m_authentication = "TLS";
          break;

        default:
          throw new ArgumentException( "Invalid authentication method.", "method" );
      }

      // The AuthenticationMethod value is cast straight to SslProtocols, so the two enums must
      // share numeric values for Ssl and Tls.
      m_protocol  = (SslProtocols)method;
      m_hostName = hostName;
      m_flags = flags;
      m_certificate = certificate;
    }

    protected AuthenticationFtpCommand( AuthenticationFtpCommand template )
      :base( template )
    {
      m_authentication = template.m_authentication;
      m_certificate = template.m_certificate;
      m_flags = template.m_flags;
      m_hostName = template.m_hostName;
      m_protocol = template.m_protocol;
    }

    public override BaseFtpCommand GetCopy()
    {
      return new AuthenticationFtpCommand( this );
    }

    public override string ToString()
    {
      return "AUTH " + m_authentication;
    }

    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      base.ProcessSuccessReply( commandChannel, reply );

      try
      {
        commandChannel.ChangeSecurityOptions( m_protocol, m_hostName, m_flags, m_certificate );
      }
      catch( Exception e )
      {
        // Any failure while preparing the channel is wrapped as FtpSslException, after the base
        // success handling has already run.
        throw new FtpSslException( "Could not prepare socket for SSL connection.", e );
      }
    }

    private SslProtocols m_protocol;
    private VerificationFlags m_flags;
    private Certificate m_certificate;
    private string m_hostName = string.Empty;
    private string m_authentication = string.Empty;
  }
}
