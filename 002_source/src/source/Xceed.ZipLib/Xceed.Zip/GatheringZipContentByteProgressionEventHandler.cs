/*
 * Declares the public handler for byte progress while an archive's content is gathered, passing
 * ByteProgressionEventArgs.
 */
using Xceed.FileSystem;

namespace Xceed.Zip
{
	public delegate void GatheringZipContentByteProgressionEventHandler( object sender, ByteProgressionEventArgs e );
}
