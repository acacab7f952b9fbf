/*
 * Parses and writes the AES encryption extra field of a zip item. Read copies the stored version,
 * strength and real compression method into the ItemHeader and marks the item WinZipAes. Write
 * emits the same 11-byte field, but only for items already marked as AES encrypted. The class
 * keeps no per-item state, so CreateInstance hands back the same instance for every header.
 */
using System;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Exceptions;

namespace Xceed.Zip
{
	internal class AesExtraHeader : ExtraHeader
	{
		public const ushort AesSignature = 39169;

		public const short VendorVersion = 2;

		public const short VendorID = 17729;

		public override bool Volatile
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// -26367 is the signed 16-bit form of AesSignature (39169 - 65536 = -26367), so Signature
		/// writes the same two bytes.
		/// </summary>
		public AesExtraHeader() : base(-26367)
		{
		}

		public override ExtraHeader CreateInstance(ItemHeader header)
		{
			return this;
		}

		public override bool Read(ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader)
		{
			if (header == null)
			{
				throw new ArgumentNullException("header");
			}
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			if (offset < 0 || offset > data.Length)
			{
				ThrowException.ThrowArgumentOutOfRangeException("offset", offset, "The offset is out of range.");
			}
			if (size < 0 || offset + size > data.Length)
			{
				ThrowException.ThrowArgumentOutOfRangeException("size", size, "The size is out of range.");
			}
			// The field data is 7 bytes: version (2), vendor ID (2), strength (1) and actual
			// compression method (2), read at offsets 0, 2, 4 and 5.
			if (size < 7)
			{
				throw new InvalidZipStructureException("The FileTimes extra header's reported size is too small.");
			}
			short version = BitConverter.ToInt16(data, offset);
			short vendorId = BitConverter.ToInt16(data, offset + 2);
			byte strength = data[offset + 4];
			short actualMethod = BitConverter.ToInt16(data, offset + 5);
			if (version != 1 && version != 2)
			{
				throw new FileSystemNotSupportedException("Unknown AES extra header version.", (FileSystemItem)null);
			}
			if (vendorId != 17729)
			{
				throw new FileSystemNotSupportedException("Unknown AES extra header vendor ID.", (FileSystemItem)null);
			}
			if (strength < 1 || strength > 3)
			{
				throw new InvalidZipStructureException("The AES extra header contains an invalid strength value.");
			}
			// Maps strength codes 1, 2 and 3 to 128, 192 and 256 bits; for example 3 * 64 + 64 =
			// 256.
			int encryptionStrength = (int)(strength * 64 + 64);
			header.CompressionMethod = (ZipCompressionMethod)((ushort)actualMethod);
			// The level is derived from the method set just above, so this line must follow the
			// CompressionMethod assignment.
			header.CompressionLevel = ItemHeader.ToCompressionLevel(header.CompressionMethod, header.GeneralBitFlags);
			header.EncryptionMethod = EncryptionMethod.WinZipAes;
			header.EncryptionStrength = encryptionStrength;
			header.EncryptionVendorVersion = version;
			return true;
		}

		public override short Write(ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader)
		{
			if (header == null)
			{
				throw new ArgumentNullException("header");
			}
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			if (!header.Encrypted || header.EncryptionMethod != EncryptionMethod.WinZipAes)
			{
				return 0;
			}
			writer.Write(this.Signature);
			// A data size of 7 matches what Read requires; with the 2-byte signature and this
			// 2-byte size, the call writes 11 bytes, which is the value returned.
			writer.Write((short)7);
			writer.Write(VendorVersion);
			writer.Write(VendorID);
			// This is the inverse of Read's mapping: (256 - 64) / 64 = 3. A strength below 128, or
			// of 320 or more, gives a code outside 1..3 and throws.
			int strengthCode = (header.EncryptionStrength - 64) / 64;
			if (strengthCode < 1 || strengthCode > 3)
			{
				throw new FileSystemInternalException("Unexpected encryption strength while writing AES extra header.");
			}
			writer.Write((byte)strengthCode);
			// unchecked keeps the 16-bit pattern of method values above 32767 instead of failing
			// in a checked context.
			writer.Write(unchecked((short)((ushort)header.CompressionMethod)));
			return 11;
		}
	}
}
