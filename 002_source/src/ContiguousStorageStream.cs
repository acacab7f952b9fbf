namespace Xceed.Utils.Storage {

	using System;
	using System.IO;
	using Xceed.FileSystem;
	using Xceed.Utils.Streams;
	using Xceed.Zip;

	// This stream is used for create flat storage where
	// data is completely stored on one disk if it is fits.
	internal class ContiguousStorageStream : GenericPassThroughStream, ISpannedStream {

		public ContiguousStorageStream( Stream innerStream ) : base( innerStream ) {
		}

		#region ISpannedStream implementation

		/// <summary>
		/// No session or storage is attached, so both return null.
		/// </summary>
		public FileSystemEventsSession Session {
			get {
				return null;
			}
		}

		public ISpannedStorage Storage {
			get {
				return null;
			}
		}

		/// <summary>
		/// Breaking is always allowed, and the setter is ignored.
		/// </summary>
		public bool AllowBreak {
			get {
				return true;
			}
			set {
			}
		}

		/// <summary>
		/// No break protection is needed, since the data is never split here.
		/// </summary>
		public void WriteNoBreak( Stream outerStream, byte[] buffer, int offset, int count ) {
			outerStream.Write( buffer, offset, count );
		}

		public void Lock( long lockCount ) {
		}

		public void ChangeDisk( uint diskNumber, DiskRequiredReason reason ) {
			// Don't break on disk size, no need to change disk.
			throw new NotSupportedException();
		}

		public uint DiskNumber {
			get {
				return 0;
			}
		}

		#endregion
	}
}
