/*
 * Internal file attribute flags; only the text-file bit is defined.
 */
using System;

namespace Xceed.Zip
{
	[Flags]
	internal enum ZipInternalFlags : ushort
	{
		TextFile = 0x0001
	}
}
