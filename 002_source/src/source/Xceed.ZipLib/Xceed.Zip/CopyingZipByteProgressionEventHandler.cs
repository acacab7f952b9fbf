/*
 * Declares the public handler for byte progress while an archive is copied, passing
 * ByteProgressionEventArgs.
 */
using Xceed.FileSystem;

namespace Xceed.Zip
{
	public delegate void CopyingZipByteProgressionEventHandler( object sender, ByteProgressionEventArgs e );
}
