/*
 * Delegate for handlers that receive a sender and ReplyReceivedEventArgs.
 */
namespace Xceed.Ftp
{
  public delegate void ReplyReceivedEventHandler( object sender, ReplyReceivedEventArgs e );
}
