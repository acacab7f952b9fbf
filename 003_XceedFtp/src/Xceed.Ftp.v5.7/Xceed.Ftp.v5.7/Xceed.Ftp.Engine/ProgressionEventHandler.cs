/*
 * Internal delegate for handlers that receive a sender and ProgressionEventArgs.
 */
namespace Xceed.Ftp.Engine
{
  internal delegate void ProgressionEventHandler( object sender, ProgressionEventArgs e );
}
