/*
 * Abstract base for zip extra-field handlers, each tied to one 16-bit signature. Subclasses supply
 * CreateInstance; Read, which applies a field's bytes to an ItemHeader; and Write, which emits a
 * field and returns a byte count.
 */
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Dates;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
	internal abstract class ExtraHeader
	{
		private short m_signature;

		public short Signature
		{
			get
			{
				return this.m_signature;
			}
		}

		public virtual bool Volatile
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// This constructor is private so that every subclass must pass a signature to the
		/// protected constructor.
		/// </summary>
		private ExtraHeader()
		{
		}

		protected ExtraHeader(short signature)
		{
			this.m_signature = signature;
		}

		public abstract ExtraHeader CreateInstance(ItemHeader header);

		public abstract bool Read(ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader);

		public abstract short Write(ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader);
	}
}
