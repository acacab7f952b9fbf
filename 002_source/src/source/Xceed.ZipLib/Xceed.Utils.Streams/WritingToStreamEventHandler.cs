/*
 * Declares the internal handler signature for data written to a stream, passing
 * DataNotifyStreamArgs.
 */
namespace Xceed.Utils.Streams
{
	internal delegate void WritingToStreamEventHandler( object sender, DataNotifyStreamArgs args );
}
