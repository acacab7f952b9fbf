/*
 * Declares the public handler for item progress while an archive is built, passing
 * ItemProgressionEventArgs.
 */
using Xceed.FileSystem;

namespace Xceed.Zip
{
	public delegate void BuildingZipItemProgressionEventHandler( object sender, ItemProgressionEventArgs e );
}
