/*
 * Internal delegate for handlers that receive a sender and RemoteFileMatchedEventArgs.
 */
namespace Xceed.Ftp.Engine
{
  internal delegate void RemoteFileMatchedEventHandler( object sender, RemoteFileMatchedEventArgs e );
}
