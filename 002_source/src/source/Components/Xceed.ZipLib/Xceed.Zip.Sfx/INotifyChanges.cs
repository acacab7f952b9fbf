/*
 * Declares an internal contract for objects that raise a Changed event through
 * ChangedEventHandler.
 */
namespace Xceed.Zip.Sfx
{
	internal interface INotifyChanges
	{
		event ChangedEventHandler Changed;
	}
}
