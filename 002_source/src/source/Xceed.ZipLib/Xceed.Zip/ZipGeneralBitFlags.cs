/*
 * General-purpose bit flags for a ZIP header. Bits 1 and 2 hold the compression level and are read
 * by masking with CompLevelMask, so 0x0006 gives LowestCompLevel and 0 gives NormalCompLevel.
 * UsefulBitsMask keeps the low 13 bits.
 */
using System;

namespace Xceed.Zip
{
	[Flags]
	internal enum ZipGeneralBitFlags : ushort
	{
		Encrypted = 0x0001,
		NormalCompLevel = 0x0000,
		MaxCompLevel = 0x0002,
		LowCompLevel = 0x0004,
    LowestCompLevel = 0x0006,
		CompLevelMask = 0x0006,
		DescriptorHeader = 0x0008,
		/// <summary>
		/// This flag uses bit 1 (0x0002), the same value as MaxCompLevel, so the flags alone cannot
		/// show which meaning applies.
		/// </summary>
		EndOfStreamMarker = 0x0002,
		LanguageEncoding = 0x0800,
		UsefulBitsMask = 0x1FFF
	}
}
