/*
 * Reads and writes an extra field that holds a file's modified, accessed and creation times as
 * three 64-bit Windows file times. Read walks the field's tag/size records after a 4-byte prefix.
 * It applies the times only when parsing a central header, and in that case also sets
 * CanChangeDates to false. Write emits the field only for central headers, always in a fixed
 * 36-byte form.
 */
using System;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Dates;
using Xceed.Utils.Exceptions;

namespace Xceed.Zip
{
	internal class FileTimesExtraHeader : ExtraHeader
	{
		public const short FileTimesSignature = 10;

		private const ushort FileTimesTag = 1;

		public FileTimesExtraHeader() : base(10)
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
			if (size < 4)
			{
				throw new InvalidZipStructureException("The FileTimes extra header's reported size is too small.");
			}
			// The first 4 bytes of data are skipped; Write fills them with zeros.
			int position = 4;
			while (position < size)
			{
				if (position + 4 > size)
				{
					throw new InvalidZipStructureException("The FileTimes extra header's reported size is too small.");
				}
				ushort tag = BitConverter.ToUInt16(data, offset + position);
				ushort tagSize = BitConverter.ToUInt16(data, offset + position + 2);
				position += 4;
				// A record with tag 0 and size 0, followed by exactly 24 bytes, is read as a tag-1
				// record that spans the rest of the field.
				if (tag == 0 && tagSize == 0 && size - position == 24)
				{
					tag = 1;
					tagSize = (ushort)(size - position);
				}
				// Example: a size-32 field with one tag-1 record has position 8 after the record's
				// 4-byte header, and 8 + 24 = 32, so the record fits and the loop ends at 32.
				if (position + (int)tagSize > size)
				{
					throw new InvalidZipStructureException("The FileTimes extra header's reported size is too small.");
				}
				if (tag == 1)
				{
					if (tagSize < 24)
					{
						throw new InvalidZipStructureException("The FileTimes extra header contains an invalid map size.");
					}
					// Local-header copies are still bounds-checked but change nothing on the
					// header.
					if (fromCentralHeader)
					{
						// Record offsets 0, 8 and 16 hold the modified, accessed and creation
						// times, in the same order Write stores them.
						header.LastModifiedDateTime = DateTime.FromFileTime(BitConverter.ToInt64(data, offset + position));
						header.LastAccessedDateTime = DateTime.FromFileTime(BitConverter.ToInt64(data, offset + position + 8));
						header.CreationDateTime = DateTime.FromFileTime(BitConverter.ToInt64(data, offset + position + 16));
						header.CanChangeDates = false;
					}
					position += (int)tagSize;
				}
				else
				{
					// Records with other tags are skipped by their declared size.
					position += (int)tagSize;
				}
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
			if (!forCentralHeader)
			{
				return 0;
			}
			writer.Write(this.Signature);
			// 32 = 4 prefix bytes + a 4-byte tag header + 24 bytes of times; adding the signature
			// and this size gives 36, the value returned.
			writer.Write((ushort)32);
			writer.Write(0u);
			writer.Write((ushort)1);
			writer.Write((ushort)24);
			long modifiedFileTime = 0L;
			modifiedFileTime = header.LastModifiedDateTime.ToFileTime();
			writer.Write(modifiedFileTime);
			// DateTime.MinValue marks a missing time, which is written as the modified time
			// instead.
			if (header.LastAccessedDateTime == DateTime.MinValue)
			{
				writer.Write(modifiedFileTime);
			}
			else
			{
				writer.Write(header.LastAccessedDateTime.ToFileTime());
			}
			if (header.CreationDateTime == DateTime.MinValue)
			{
				writer.Write(modifiedFileTime);
			}
			else
			{
				writer.Write(header.CreationDateTime.ToFileTime());
			}
			return 36;
		}
	}
}
