/*
 * Flags for optional extra headers, each a single bit so they combine; for example, Unicode,
 * FileTimes and ExtendedTimeStamp together give 0x0007, and None (0) asks for no extra header.
 */
using System;

namespace Xceed.Zip
{
	[Flags]
	public enum ExtraHeaders
	{
		None = 0x0000,
		UTF8Filename = 0x0008,
		UTF8Comment = 0x0010,
		Unicode = 0x0001,
		FileTimes = 0x0002,
		ExtendedTimeStamp = 0x0004
	}
}
