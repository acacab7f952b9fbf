namespace Xceed.Utils.Storage {

	using System;
	using System.IO;
	using Xceed.FileSystem;

	/// <summary>
	/// Placeholder for a dropped item. It keeps the original location and sizes so offsets still
	/// add up, but every read or write throws.
	/// </summary>
	internal class DiscardedStorageItem : StorageItem {

		public DiscardedStorageItem( StorageItem originalItem ) {
			if( originalItem == null ) {
				throw new ArgumentNullException( "originalItem" );
			}

			// The key's fields are copied at construction, so later changes to the original key
			// are not seen here.
			m_discardedLocation = new DiscardedStorageKey( originalItem.Location );
		}

		#region StorageItem members

		public override long CurrentHeaderSize {
			get {
				return m_discardedLocation.HeaderSize;
			}
		}

		public override string FullName {
			get {
				// in most cases, not overriding this would probably be OK, but since
				// we were not created from valid input, we want to assure a best failure situation
				// by not returning a garbage string here.
				return string.Empty;
			}

			set {
				throw new FileSystemInternalException(); // should never be called
			}
		}

		/// <summary>
		/// A discarded item is never rewritten when others move.
		/// </summary>
		public override bool RequiresUpdateOnMove {
			get {
				return false;
			}
		}

		public override StorageKey Location {
			get {
				return m_discardedLocation;
			}
		}

		public override StorageItemState State {
			get {
				return StorageItemState.Discarded;
			}
		}

		public override long ReadHeader( ReadItemsSession session, Stream source ) {
			throw new FileSystemInternalException(); // should never be called
		}

		public override long SkipData( ReadItemsSession session, Stream source ) {
			throw new FileSystemInternalException(); // should never be called
		}

		public override long ReadFooter( ReadItemsSession session, Stream source ) {
			throw new FileSystemInternalException(); // should never be called
		}

		public override long WriteHeader( Stream dest ) {
			throw new FileSystemInternalException(); // should never be called
		}

		public override long WriteFooter( Stream dest ) {
			throw new FileSystemInternalException(); // should never be called
		}

		#endregion

		/// <summary>
		/// StorageKey whose fields are fixed to the original item's values when created.
		/// </summary>
		private class DiscardedStorageKey : StorageKey {

			public DiscardedStorageKey( StorageKey originalKey ) {
				if( originalKey == null ) {
					throw new ArgumentNullException( "originalKey" );
				}

				this.DiskNumber = originalKey.DiskNumber;
				this.Offset = originalKey.Offset;
				this.HeaderSize = originalKey.HeaderSize;
				this.DataSize = originalKey.DataSize;
				this.FooterSize = originalKey.FooterSize;
			}
		}

		private DiscardedStorageKey m_discardedLocation;
	}
}
