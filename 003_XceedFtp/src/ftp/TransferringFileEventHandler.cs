/*
 * Delegate for handlers that receive a sender and TransferringFileEventArgs.
 */
namespace Xceed.Ftp
{
  public delegate void TransferringFileEventHandler( object sender, TransferringFileEventArgs e );
}
