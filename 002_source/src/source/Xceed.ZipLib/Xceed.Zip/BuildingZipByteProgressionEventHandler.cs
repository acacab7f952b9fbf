/*
 * Declares the public handler for byte progress while an archive is built, passing
 * ByteProgressionEventArgs.
 */
using Xceed.FileSystem;

namespace Xceed.Zip
{
	public delegate void BuildingZipByteProgressionEventHandler( object sender, ByteProgressionEventArgs e );
}
