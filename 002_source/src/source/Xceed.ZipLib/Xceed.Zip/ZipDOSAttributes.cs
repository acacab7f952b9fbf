/*
 * DOS attribute bits for an entry, which combine; for example, a read-only file with the archive
 * bit set gives 0x21.
 */
using System;

namespace Xceed.Zip
{
	[Flags]
	internal enum ZipDOSAttributes : uint
	{
		Normal = 0x00000000,
		ReadOnly = 0x00000001,
		Hidden = 0x00000002,
		System = 0x00000004,
		Volume = 0x00000008,
		Directory = 0x00000010,
		Archive = 0x00000020,
		Compressed = 0x00000800
	}
}
