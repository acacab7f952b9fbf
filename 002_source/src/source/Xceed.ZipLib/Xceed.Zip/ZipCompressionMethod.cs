/*
 * Lists compression methods by the codes the ZIP format stores in its headers; for example, Stored
 * is 0 and Deflated is 8.
 */
using System;

namespace Xceed.Zip
{
	[Flags]
	internal enum ZipCompressionMethod : ushort
	{
		Stored = 0x0000,
		Deflated = 0x0008,
		Deflated64 = 0x0009,
		BZip2 = 0x000C,
		LZMA = 0x000E,
		BWT = 0x0012,
		PPMd = 0x0062,
		Unknown = 0x0063,
		WinZipAES = 0x0063
	}
}
