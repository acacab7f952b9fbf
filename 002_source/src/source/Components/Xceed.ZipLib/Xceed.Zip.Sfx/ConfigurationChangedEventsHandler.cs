/*
 * Declares the public handler signature for a configuration-changed notification, passing a sender
 * and plain EventArgs.
 */
using System;

namespace Xceed.Zip.Sfx
{
	public delegate void ConfigurationChangedEventsHandler( object sender, EventArgs e );
}
