/*
 * Hands a server certificate to an event handler together with verification flags and status, and
 * takes back the handler's verdict. Action starts as Accept, so a handler that changes nothing
 * leaves the certificate accepted; Flags may also be changed, while the certificate and Status are
 * read-only.
 */
using System;

namespace Xceed.Ftp
{
  public class CertificateReceivedEventArgs : EventArgs
  {
    internal CertificateReceivedEventArgs( Certificate certificate, VerificationFlags flags, VerificationStatus status )
    {
      // A null certificate is refused, so ServerCertificate is never null.
      if( certificate == null )
        throw new ArgumentNullException( "certificate" );

      m_certificate = certificate;
      m_flags = flags;
      m_status = status;
      m_action = VerificationAction.Accept;
    }

    public Certificate ServerCertificate
    {
      get
      {
        return m_certificate;
      }
    }

    public VerificationFlags Flags
    {
      get
      {
        return m_flags;
      }
      set
      {
        m_flags = value;
      }
    }

    public VerificationStatus Status
    {
      get
      {
        return m_status;
      }
    }

    public VerificationAction Action
    {
      get
      {
        return m_action;
      }
      set
      {
        // Rejects any integer cast to VerificationAction that names no defined member.
        if( !Enum.IsDefined( typeof( VerificationAction ), value ) )
          throw new ArgumentException( "The verification action is invalid.", "Action" );

        m_action = value;
      }
    }

    private Certificate m_certificate;
    private VerificationFlags m_flags;
    private VerificationStatus m_status;
    private VerificationAction m_action;
  }
}
