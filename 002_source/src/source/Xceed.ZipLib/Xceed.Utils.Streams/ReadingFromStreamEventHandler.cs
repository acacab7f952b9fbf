/*
 * Declares the internal handler signature for data read from a stream, passing
 * DataNotifyStreamArgs.
 */
namespace Xceed.Utils.Streams
{
	internal delegate void ReadingFromStreamEventHandler( object sender, DataNotifyStreamArgs args );
}
