/*
 * Version and host-system values for ZIP headers. The low byte holds the version times ten, so
 * VerZip64 (0x2D) is 45, or 4.5. OsWin32 occupies the high byte, so OsWin32 and VerZip64 together
 * give 0x0B2D.
 */
using System;

namespace Xceed.Zip
{
	[Flags]
	internal enum ZipVersionField : ushort
	{
		OsDos = 0x0000,
		OsWin32 = 0x0B00,
		VerAny = 0x0A,
		VerRecent = 0x14,
		VerDeflate64 = 0x15,
		VerZip64 = 0x2D,
		VerBZip2 = 0x2E,
		VerLanguageEncoding = 0x3F,

		VerLZMA = 0x3F,
		VerPPMd = 0x3F
	}
}
