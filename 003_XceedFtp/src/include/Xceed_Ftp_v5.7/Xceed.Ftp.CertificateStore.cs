/*
 * Marks a certificate store wrapper obsolete with the error flag set, so any code that references
 * the type fails to compile. Its only state is a private X509Store assigned by a private
 * constructor that rejects null.
 */
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Xceed.Ftp
{
  [Obsolete( "The CertificateStore class is obsolete. Use the X509Store class from the .NET Framework instead.", true )]
  public class CertificateStore
  {
    public CertificateStore()
    {
    }

    private CertificateStore( X509Store innerStore )
    {
      if( innerStore == null )
        throw new ArgumentNullException( "innerStore" );

      m_innerStore = innerStore;
    }

    private X509Store m_innerStore;
  }
}
