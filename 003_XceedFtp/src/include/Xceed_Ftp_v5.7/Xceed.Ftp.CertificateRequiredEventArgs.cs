/*
 * Passes a certificate to an event handler, which may replace it or set it to null through the
 * Certificate property; the constructor accepts null as well.
 */
using System;

namespace Xceed.Ftp
{
  public class CertificateRequiredEventArgs : EventArgs
  {
    internal CertificateRequiredEventArgs( Certificate certificate )
    {
      m_certificate = certificate;
    }

    public Certificate Certificate
    {
      get
      {
        return m_certificate;
      }
      set
      {
        m_certificate = value;
      }
    }

    private Certificate m_certificate;
  }
}
