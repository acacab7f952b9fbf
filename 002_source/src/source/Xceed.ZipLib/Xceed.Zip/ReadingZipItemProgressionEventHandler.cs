/*
 * Declares the public handler for item progress while an archive is read, passing
 * ItemProgressionEventArgs.
 */
using Xceed.FileSystem;

namespace Xceed.Zip
{
	public delegate void ReadingZipItemProgressionEventHandler( object sender, ItemProgressionEventArgs e );
}
