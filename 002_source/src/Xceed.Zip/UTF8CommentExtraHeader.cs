/*
 * Reads and writes the Info-Zip Unicode comment extra field, which carries a UTF-8 copy of an
 * item's comment and is handled only for central directory headers. Reading takes a version byte,
 * stores a CRC-32 in the transient data and replaces the header's comment with the decoded UTF-8
 * text. Writing emits the signature, a size, the version, a CRC-32 of the raw comment bytes and
 * the UTF-8 bytes.
 */
using System;
using System.Text;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Streams;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Dates;

namespace Xceed.Zip
{
	internal class UTF8CommentExtraHeader : ExtraHeader
	{
		public const short UTF8CommentSignature = 25461;

		public UTF8CommentExtraHeader() : base(25461)
		{
		}

		public override ExtraHeader CreateInstance(ItemHeader header)
		{
			// Returns the same object, not a new one, so it holds no per-item state; every
			// per-item value lives in header or transientData.
			return this;
		}

		public override bool Read(ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader)
		{
			if (!fromCentralHeader)
			{
				return false;
			}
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
			// One version byte plus a four-byte CRC; the comment itself may be empty.
			int minimumSize = 5;
			if (size < minimumSize)
			{
				throw new InvalidZipStructureException("The Info-Zip Unicode comment extra header's reported size is too small.");
			}
			byte version = data[offset];
			offset++;
			if (version != 1)
			{
				// An unknown version leaves the header's comment untouched.
				return false;
			}
			transientData.FileCommentCrc32 = BitConverter.ToUInt32(data, offset);
			offset += 4;
			// For example, size 12 leaves a 7-byte UTF-8 comment after the version and CRC.
			int commentLength = size - 5;
			if (commentLength > 0)
			{
				header.FileComment = Encoding.UTF8.GetString(data, offset, commentLength);
				offset += commentLength;
			}
			return true;
		}

		public override short Write(ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader)
		{
			if (!forCentralHeader)
			{
				return 0;
			}
			if (header == null)
			{
				throw new ArgumentNullException("header");
			}
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			if (header.UnicodeOnNonASCIIOnly && !transientData.FileCommentContainsNonASCII)
			{
				return 0;
			}
			if (string.IsNullOrEmpty(header.FileComment))
			{
				return 0;
			}
			if (transientData.FileCommentArray == null)
			{
				throw new InvalidOperationException("ItemHeader for \"" + header.FileName + "\" didn't provide a file comment char array to UTF8CommentExtraHeader.Write().");
			}
			if (transientData.RawFileComment == null)
			{
				throw new InvalidOperationException("ItemHeader for \"" + header.FileName + "\" didn't provide a raw file comment to UTF8CommentExtraHeader.Write().");
			}
			writer.Write(this.Signature);
			short dataSize = 5;
			byte[] commentBytes = Encoding.UTF8.GetBytes(transientData.FileCommentArray);
			// Caps the total data at 32767 so it fits in a short: 5 + 32762; longer UTF-8 comments
			// are truncated.
			short commentLength = (short)Math.Min(commentBytes.Length, 32767 - dataSize);
			dataSize += commentLength;
			writer.Write(dataSize);
			writer.Write((byte)1);
			// The CRC covers the raw comment bytes, not the UTF-8 ones.
			uint crc = (uint)ChecksumStream.CalculateCrc32(transientData.RawFileComment, 0, transientData.RawFileComment.Length, 0);
			writer.Write(crc);
			if (commentLength > 0)
			{
				writer.Write(commentBytes, 0, commentLength);
			}
			// Adds 4 for the signature and size fields; a 10-byte comment gives 15 + 4 = 19.
			return (short)(dataSize + 4);
		}
	}
}
