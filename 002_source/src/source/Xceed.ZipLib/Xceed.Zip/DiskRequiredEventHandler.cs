/*
 * Declares the public handler for a disk-required event, passing DiskRequiredEventArgs.
 */
namespace Xceed.Zip
{
	public delegate void DiskRequiredEventHandler( object sender, DiskRequiredEventArgs e );
}
