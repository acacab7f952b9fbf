/*
 * Declares the internal handler signature for a stream-closing notification, passing
 * NotifyStreamArgs.
 */
namespace Xceed.Utils.Streams
{
  internal delegate void ClosingStreamEventHandler( object sender, NotifyStreamArgs args );
}
