using System;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Dates;
using Xceed.Utils.Exceptions;
namespace Xceed.Zip
{
	internal class ExtendedTimeStampExtraHeader : ExtraHeader
	{
		public const short ExtendedTimeStampSignature = 21589;

		/// <summary>
		/// The base signature is the same value as ExtendedTimeStampSignature.
		/// </summary>
		public ExtendedTimeStampExtraHeader() : base(21589)
		{
		}

		/// <summary>
		/// Returns the shared instance. The class holds no per-item state, so one object can serve
		/// every header.
		/// </summary>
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
			if (size < 1)
			{
				throw new InvalidZipStructureException("The Extended TimeStamp extra header's reported size is too small.");
			}
			// The first data byte is a flag set: bit 1 means modified, bit 2 means accessed, bit 4
			// means creation. Each set flag is followed by a 4-byte Unix time, in that order.
			bool hasModified = (data[offset] & 1) == 1;
			bool hasAccessed = (data[offset] & 2) == 2;
			bool hasCreation = (data[offset] & 4) == 4;
			offset++;
			size--;
			if (hasModified)
			{
				if (size < 4)
				{
					throw new InvalidZipStructureException("The Extended TimeStamp extra header's reported size is too small.");
				}
				// The modification time is skipped here and is not applied to the header.
				offset += 4;
				size -= 4;
			}
			// Central entries carry only the modification time even when the access or creation
			// flags are set (Write does the same), so those flags are ignored there.
			if (hasAccessed && !fromCentralHeader)
			{
				if (size < 4)
				{
					throw new InvalidZipStructureException("The Extended TimeStamp extra header's reported size is too small.");
				}
				// A value already on the header is kept, so whichever header sets it first wins.
				if (header.LastAccessedDateTime == DateTime.MinValue)
				{
					header.LastAccessedDateTime = Dates.FromUnixDateTime(BitConverter.ToUInt32(data, offset));
				}
				offset += 4;
				size -= 4;
			}
			if (hasCreation && !fromCentralHeader)
			{
				if (size < 4)
				{
					throw new InvalidZipStructureException("The Extended TimeStamp extra header's reported size is too small.");
				}
				if (header.CreationDateTime == DateTime.MinValue)
				{
					header.CreationDateTime = Dates.FromUnixDateTime(BitConverter.ToUInt32(data, offset));
				}
				offset += 4;
				size -= 4;
			}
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
			writer.Write(this.Signature);
			if (forCentralHeader)
			{
				// The central form holds the flag byte and the modification time only: 1 + 4 = 5
				// data bytes, or 9 bytes with the 2-byte signature and 2-byte size.
				writer.Write((short)5);
				byte centralFlags = 1;
				if (header.LastAccessedDateTime != DateTime.MinValue)
				{
					centralFlags |= 2;
				}
				if (header.CreationDateTime != DateTime.MinValue)
				{
					centralFlags |= 4;
				}
				writer.Write(centralFlags);
				writer.Write(Dates.ToUnixDateTime(header.LastModifiedDateTime));
				return 9;
			}
			byte localFlags = 1;
			// Starts with 1 flag byte and 4 modification bytes, plus 4 bytes for each optional
			// time. With all three times this gives 13 data bytes, and 17 is returned.
			short dataSize = 5;
			if (header.LastAccessedDateTime != DateTime.MinValue)
			{
				localFlags |= 2;
				dataSize += 4;
			}
			if (header.CreationDateTime != DateTime.MinValue)
			{
				localFlags |= 4;
				dataSize += 4;
			}
			writer.Write(dataSize);
			writer.Write(localFlags);
			writer.Write(Dates.ToUnixDateTime(header.LastModifiedDateTime));
			if ((localFlags & 2) == 2)
			{
				writer.Write(Dates.ToUnixDateTime(header.LastAccessedDateTime));
			}
			if ((localFlags & 4) == 4)
			{
				writer.Write(Dates.ToUnixDateTime(header.CreationDateTime));
			}
			return (short)(dataSize + 4);
		}
	}
}
