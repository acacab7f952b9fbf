/*
 * Delegate for handlers that receive a sender and CertificateRequiredEventArgs.
 */
namespace Xceed.Ftp
{
  public delegate void CertificateRequiredEventHandler( object sender, CertificateRequiredEventArgs e );
}
