/*
 * Delegate for handlers that receive a sender and CertificateReceivedEventArgs.
 */
namespace Xceed.Ftp
{
  public delegate void CertificateReceivedEventHandler( object sender, CertificateReceivedEventArgs e );
}
