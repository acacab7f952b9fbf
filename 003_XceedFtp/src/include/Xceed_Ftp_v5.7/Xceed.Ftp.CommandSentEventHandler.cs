/*
 * Delegate for handlers that receive a sender and CommandSentEventArgs.
 */
namespace Xceed.Ftp
{
  public delegate void CommandSentEventHandler( object sender, CommandSentEventArgs e );
}
