/*
 * Delegate for handlers that receive a sender and MultipleFileTransferErrorEventArgs.
 */
namespace Xceed.Ftp
{
  public delegate void MultipleFileTransferErrorEventHandler( object sender, MultipleFileTransferErrorEventArgs e );
}
