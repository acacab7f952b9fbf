/*
 * Declares the internal handler signature for a plain change notification, passing only a sender
 * and EventArgs; INotifyChanges.Changed uses it.
 */
using System;

namespace Xceed.Zip.Sfx
{
	internal delegate void ChangedEventHandler( object sender, EventArgs e );
}
