/*
 * Models one entry of a storage-backed archive, a file or a folder, as a node in a tree of
 * handlers keyed by full name with case-insensitive ordinal comparison. Each handler wraps a
 * StorageItem and its owning StorageHandler. Create, Delete, OpenRead, OpenWrite and RenameTo
 * bracket their work with the handler's AddReference/ReleaseReference, so the last release can
 * trigger a rebuild. Changes are not written immediately: they are recorded by setting the item's
 * state and calling the Storage's RequiresUpdate. Write streams are wrapped in a NotifyStream
 * whose closing event disposes the raw storage stream and clears the single-writer flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Streams;

namespace Xceed.Utils.Storage
{
	internal abstract class StorageItemHandler
	{
		#region Constructors

		protected StorageItemHandler( StorageHandler handler, StorageItem item )
		{
			if( handler == null )
				throw new ArgumentNullException( "handler" );
			if( item == null )
				throw new ArgumentNullException( "item" );

			m_handler = handler;
			m_item = item;
			m_exists = true;
		}

		/// <summary>
		/// m_item is left null here, and FullName, Item, Persistent and StorageOffset dereference
		/// it, so a derived class must set the protected m_item before those members are used.
		/// </summary>
		protected StorageItemHandler( StorageHandler handler, bool exists )
		{
			if( handler == null )
				throw new ArgumentNullException( "handler" );

			m_handler = handler;
			m_exists = exists;
		}

		#endregion Constructors

		#region Abstract Members

		public abstract bool IsFolder
		{
			get;
		}

		public abstract bool IsRootFolder
		{
			get;
		}

		protected abstract bool FullNameTooLong( string path, string name );

		#endregion Abstract Members

		#region Public Members

		public bool Exists
		{
			get { return m_exists; }
		}

		public string FullName
		{
			get { return m_item.FullName; }
		}

		public StorageHandler Handler
		{
			get { return m_handler; }
		}

		public StorageItem Item
		{
			get { return m_item; }
		}

		public string Name
		{
			get
			{
				String name = this.FullName;

				// The trailing separator is trimmed first so that a folder's full name still
				// yields its last segment instead of an empty name.
				name = name.TrimEnd( Path.DirectorySeparatorChar );
				return Xceed.Utils.Paths.Path.GetFileNameSimple( name );
			}
		}

		public virtual string ParentFullName
		{
			get { return GetParentFullName( this.FullName ); }
		}

		public bool Persistent
		{
			// Persistent depends only on whether the item has a storage location, not on Exists; a
			// deleted item can still be persistent until the next update discards it.
			get { return ( Item.Location.Storage != null ); }
		}

		public long StorageOffset
		{
			get { return m_item.Location.Offset; }
		}

		/// <summary>
		/// The trailing separator is trimmed so a folder's parent is taken from its own name, e.g.
		/// "a/b/" is looked up as "a/b". Exactly one separator is then appended so the result
		/// matches how folder keys are stored.
		/// </summary>
		public static string GetParentFullName( string fullName )
		{
			string parentFullName = fullName.TrimEnd( Path.DirectorySeparatorChar );

			parentFullName = Xceed.Utils.Paths.Path.GetDirectoryNameSimple( parentFullName );
			parentFullName = parentFullName.TrimEnd( Path.DirectorySeparatorChar ) + Xceed.Utils.Paths.Path.DirectorySeparatorString;

			return parentFullName;
		}

		public void AddChild( StorageItemHandler child )
		{
			string childName = child.FullName;

			// A second child with the same name replaces the first. A persistent old child is
			// marked Discarded so the next storage update drops it instead of writing both.
			if( m_children.ContainsKey( childName ) )
			{
				StorageItemHandler oldChild = m_children[childName];

				// If the item is persistent, we have to hide it.
				if( oldChild.Persistent )
					oldChild.Item.State = StorageItemState.Discarded;

				// This will discard the duplicate item.
				m_children.Remove( childName );
			}

			m_children.Add( childName, child );
		}

		/// <summary>
		/// Appends to the caller's list instead of returning a new one. With onlyExisting false,
		/// placeholders that GetItem created for paths that do not exist are included too.
		/// </summary>
		public void GetChildItems( List<StorageItemHandler> childItems, bool onlyExisting )
		{
			foreach( StorageItemHandler child in m_children.Values )
			{
				// Only add existing items.
				if( !onlyExisting || child.Exists )
					childItems.Add( child );
			}
		}

		/// <summary>
		/// Exists is set before OnCreated so the hook sees the item as existing, and it reverts to
		/// false if the hook or RequiresUpdate throws. If this call holds the only reference, the
		/// final ReleaseReference sees the modification and rebuilds.
		/// </summary>
		public void Create()
		{
			if( this.Exists )
				throw new FileSystemInternalException( "Trying to create an already existing item." );

			this.Handler.AddReference();

			try
			{
				m_exists = true;
				this.OnCreated( false );
				this.RequiresUpdate();
			}
			catch
			{
				m_exists = false;
				throw;
			}
			finally
			{
				this.Handler.ReleaseReference();
			}
		}

		/// <summary>
		/// Unlike Create, a failure in OnDeleted or RequiresUpdate leaves m_exists false.
		/// </summary>
		public void Delete()
		{
			if( !this.Exists )
				throw new FileSystemInternalException( "Trying to delete a non-existing item." );

			this.Handler.AddReference();

			try
			{
				m_exists = false;
				this.OnDeleted();
				this.RequiresUpdate();
			}
			finally
			{
				this.Handler.ReleaseReference();
			}
		}

		/// <summary>
		/// Changes only the item's name. Callers must move the entry in the handler map and in the
		/// parent's child list themselves, as OnDuplicateItem does with RenameChild and RenameItem.
		/// </summary>
		public void ForceFullName( string fullName )
		{
			this.Item.FullName = fullName;
		}

		/// <summary>
		/// The first call caches the path, the base name and a format of "{n}" followed by the
		/// extension, starting at index 2. Later calls continue from the last index used. For
		/// "dir/report" plus extension E, the first candidate is "dir/report{2}E"; if that name is
		/// taken, the next is "dir/report{3}E".
		/// </summary>
		public string GetNextUniqueFullName()
		{
			if( m_duplicateIndex == 0 )
			{
				string fullName = this.FullName;
				string name = this.Name;

				int startIndex = fullName.LastIndexOf( Path.DirectorySeparatorChar );

				this.m_duplicatePath = fullName.Substring( 0, startIndex + 1 );
				string duplicateName = Xceed.Utils.Paths.Path.GetFileNameWithoutExtensionSimple( name );
				string duplicateExtension = Xceed.Utils.Paths.Path.GetExtensionSimple( name );

				this.m_duplicateName = duplicateName;
				this.m_duplicateExtension = "{{{0}}}" + duplicateExtension;
				this.m_duplicateIndex = 2;
			}

			// Each outer pass takes the next index. The inner loop retries that same index with a
			// base name one character shorter while the result is too long, and moves to the next
			// index once the name is already taken.
			while( true )
			{
				string suffix = String.Format( m_duplicateExtension, m_duplicateIndex++ );

				while( true )
				{
					string fileName = m_duplicateName + suffix;

					if( !this.Handler.NewFileNameUnique( m_duplicatePath + fileName ) )
						break;

					if( !FullNameTooLong( m_duplicatePath, fileName ) )
					{
						return ( m_duplicatePath + fileName );
					}

					// The filename would be too long, shorten the m_duplicateName and try
					// again with it.  After a few tries it should work.
					if( m_duplicateName.Length == 0 )
						throw new FileSystemNotSupportedException( "Duplicate filename too long.",
																   null );

					m_duplicateName = m_duplicateName.Substring( 0, m_duplicateName.Length - 1 );
				}
			}
		}

		public virtual Stream OpenRead( FileSystemEventsSession session, FileShare share )
		{
			return this.OpenRead( session, share, null );
		}

		public virtual Stream OpenRead( FileSystemEventsSession session, FileShare share, object context )
		{
			if( !this.Exists )
				throw new FileSystemInternalException( "Trying to open a non-existing item." );

			// An empty item returns Stream.Null without touching storage or taking a handler
			// reference.
			if( this.Item.Location.DataSize == 0 )
				return Stream.Null;

			this.Handler.AddReference();

			try
			{
				this.OnPreparingStorageOpenRead( session, share, context );

				// The handler reference taken above covers only the opening; the finally releases
				// it whether the open succeeds or fails.
				Stream inputStream = this.Item.Location.Storage.OpenRead( session, this.Item, session );

				try
				{
					return this.OnPreparingReadStream( session, share, inputStream, context );
				}
				catch
				{
					// If the derived hook throws, the raw storage stream is closed so it is not
					// left open.
					inputStream.Close();
					throw;
				}
			}
			finally
			{
				this.Handler.ReleaseReference();
			}
		}

		public Stream OpenWrite( FileSystemEventsSession session )
		{
			return this.OpenWrite( session, false );
		}

		/// <summary>
		/// With createWrite true the item must not exist yet and is marked existing before the hook
		/// runs; otherwise the item must already exist. Only one write stream per handler may be
		/// open at a time, tracked by m_openForWriting until the notify stream closes.
		/// </summary>
		public virtual Stream OpenWrite( FileSystemEventsSession session, bool createWrite )
		{
			if( createWrite )
			{
				if( this.Exists )
					throw new FileSystemInternalException( "Trying to create an already existing item." );
			}
			else if( !this.Exists )
				throw new FileSystemInternalException( "Trying to open a non-existing item." );

			if( m_openForWriting )
				throw new FileSystemNotSupportedException( "Cannot open this file for writing more than once.",
														   null );

			this.Handler.AddReference();

			if( createWrite )
			{
				m_exists = true;
				this.OnCreated( createWrite );
			}

			// allowAdd is the inverse of createWrite. The returned storage is the one the item's
			// data is written to.
			Storage storage = this.RequiresUpdate( !createWrite );
			try
			{
				// Make sure the Item has an OutputStream available,
				// and that it is in UpdateMode.
				Stream outputStream = storage.OpenWrite( session, this.Item, createWrite );
				m_openForWriting = true;

				try
				{
					// The derived hook receives the TransientStream wrapper. The NotifyStream also
					// carries outputStream, so the closing handler can dispose the raw storage
					// stream.
					Stream preparedStream = new TransientStream( outputStream );

					preparedStream = this.OnPreparingWriteStream( session, preparedStream );

					var notificationStream =
						new NotifyStream( preparedStream, outputStream );

					notificationStream.WritingToStream +=
						new WritingToStreamEventHandler( this.NotifyStream_WritingToStream );

					notificationStream.ClosingStream +=
						new ClosingStreamEventHandler( this.NotifyStream_ClosingWriteStream );

					return notificationStream;
				}
				catch
				{
					// Undo the open flag and, for a newly created item, the existence set above
					// before rethrowing.
					outputStream.Close();
					m_openForWriting = false;

					if( createWrite )
						m_exists = false;

					throw;
				}
			}
			finally
			{
				this.Handler.ReleaseReference();
			}
		}

		/// <summary>
		/// The parent is resolved from the current name, so the new name is registered in that same
		/// parent's child list.
		/// </summary>
		public void RenameTo( string fullName )
		{
			if( this.FullName != fullName )
			{
				this.Handler.AddReference();

				try
				{
					StorageItemHandler newParent = this.Handler.GetItem( this.ParentFullName, false );

					this.RenameTo( newParent, fullName );
				}
				finally
				{
					this.Handler.ReleaseReference();
				}
			}
		}

		public void ReplaceChildren( StorageItemHandler replaced )
		{
			// The list is copied rather than shared, so later changes to either handler's children
			// do not affect the other. AddItem uses this when a new handler takes over an existing
			// key.
			m_children = new SortedList<string, StorageItemHandler>( replaced.m_children, StringComparer.OrdinalIgnoreCase );
		}

		/// <summary>
		/// An entry already under the new name can be replaced only if its item is Unassigned or
		/// Discarded; any other state throws ItemAlreadyExistsException.
		/// </summary>
		public void RenameChild( StorageItemHandler child, string currentFullName, string newFullName )
		{
			m_children.Remove( currentFullName );

			// Ensure that no anormal items are taking precedence over the renamed 
			// item.
			StorageItemHandler existingItem = null;

			if( m_children.TryGetValue( newFullName, out existingItem ) )
			{
				StorageItemState existingState = existingItem.Item.State;

				// If the current item is either unassigned or scheduled for deletion
				// on the next update, we can replace it.
				if( ( existingState == StorageItemState.Unassigned ) ||
					( existingState == StorageItemState.Discarded ) )
				{
					m_children[newFullName] = child;

					return;
				}

				string msg =
					String.Format
					(
					  "RenameChild() is attempting to replace an existing child <{0}> of state '{1}' with another item. The existing child should either be not in the list or be unassigned or have been discarded.",
					  newFullName,
					  existingState
					);

				throw new ItemAlreadyExistsException( msg, null );
			}

			m_children.Add( newFullName, child );
		}
		#endregion Public Members

		#region Protected Members

		protected virtual void OnCreated( bool createdForImmediateWrite )
		{
		}

		protected virtual void OnDeleted()
		{
		}

		protected virtual void OnPreparingStorageOpenRead( FileSystemEventsSession session, FileShare share, object context )
		{
		}

		protected virtual Stream OnPreparingReadStream( FileSystemEventsSession session, FileShare share,
														Stream stream, object context )
		{
			return stream;
		}

		protected virtual Stream OnPreparingWriteStream( FileSystemEventsSession session, Stream stream )
		{
			return stream;
		}

		protected virtual void OnWritingToStream( NotifyStream stream, DataNotifyStreamArgs args )
		{
		}

		protected virtual void OnClosingWriteStream( NotifyStream stream, Stream storageStream )
		{
		}

		/// <summary>
		/// By default an item is persistent exactly when it exists. RequiresUpdate uses this to
		/// choose between scheduling a write and discarding the item.
		/// </summary>
		protected virtual bool IsPersistent()
		{
			return this.Exists;
		}

		protected Storage RequiresUpdate()
		{
			return this.RequiresUpdate( true );
		}

		/// <summary>
		/// A persistent item is marked NeedUpdate and gets a storage from FindStorageForUpdate when
		/// it has none. A non-persistent item that still has a storage is marked Discarded so the
		/// next update removes it. When neither applies, nothing is recorded and null is returned.
		/// </summary>
		protected virtual Storage RequiresUpdate( bool allowAdd )
		{
			StorageItem item = this.Item;
			Storage storage = item.Location.Storage;

			if( this.IsPersistent() )
			{
				item.State = StorageItemState.NeedUpdate;

				// If the Item does not have a target Storage, ask the StorageHandler
				// to provide one.
				if( storage == null )
				{
					storage = this.Handler.FindStorageForUpdate( item );
				}

				// Tell the Storage that this Item needs to be updated.
				// Storage makes a decision to keep it in its list or not.
				storage.RequiresUpdate( item, allowAdd );
			}
			else if( storage != null )
			{
				// This Item is being replaced by another one or it was deleted.
				item.State = StorageItemState.Discarded;
				storage.RequiresUpdate( item, true );
			}
			// Return the Item's storage, which hopefully is non-null.
			return storage;
		}

		#endregion Protected Members

		#region Event Handling

		private void NotifyStream_WritingToStream( object sender, DataNotifyStreamArgs args )
		{
			this.OnWritingToStream( sender as NotifyStream, args );
		}

		/// <summary>
		/// Runs when the write stream closes. The raw storage stream is disposed after the hook,
		/// and the write flag is cleared even if the hook throws, so OpenWrite can be called again.
		/// </summary>
		private void NotifyStream_ClosingWriteStream( object sender, NotifyStreamArgs args )
		{
			this.Handler.AddReference();
			try
			{
				using( Stream storageStream = args.UserData as Stream )
				{
					this.OnClosingWriteStream( sender as NotifyStream, storageStream as Stream );
				}
			}
			finally
			{
				m_openForWriting = false;
				this.Handler.ReleaseReference();
			}
		}

		#endregion Event Handling

		#region Private Methods

		/// <summary>
		/// The item's name changes first, then the handler map and the parent's list. Children are
		/// then renamed recursively under the new prefix, with this handler as their parent. For
		/// example, renaming "a/" to "b/" turns "a/x.txt" into "b/x.txt" and "a/s/" into "b/s/".
		/// The copy of the list is needed because child.RenameTo calls this handler's RenameChild,
		/// which changes m_children during the loop.
		/// </summary>
		protected void RenameTo( StorageItemHandler parent, string fullName )
		{
			string savedName = this.Item.FullName;

			try
			{
				this.Item.FullName = fullName;

				this.Handler.RenameItem( this, savedName, fullName );
				parent.RenameChild( this, savedName, fullName );

				// Rename all childs of this item.. if the item was a Folder.
				// We're actually copying the children list because the call to
				// RenameTo() will actually change the children collection.
				var children =
					new SortedList<string, StorageItemHandler>
					(
					  m_children,
					  StringComparer.OrdinalIgnoreCase
					);

				foreach( StorageItemHandler child in children.Values )
				{
					// NOTE: No need to use Path.GetFileName(..) because member names
					// NEVER end with DirectorySeparatorChar
					string newChildName = fullName + child.Name;

					if( child.IsFolder )
						newChildName += Path.DirectorySeparatorChar;

					child.RenameTo( this, newChildName );
				}

				this.RequiresUpdate();
			}
			catch
			{
				// Undo renaming the current item.
				this.Item.FullName = savedName;
				throw;
			}
		}

		#endregion Private Methods

		#region Private/Protected Fields

		private StorageHandler m_handler;
		protected StorageItem m_item;
		private bool m_exists;
		/// <summary>
		/// Keys are children's full names, compared case-insensitively like the handler's own map.
		/// </summary>
		private SortedList<string, StorageItemHandler> m_children = new SortedList<string, StorageItemHandler>(StringComparer.OrdinalIgnoreCase);

		// For duplicate naming
		private string m_duplicatePath;
		private string m_duplicateName;
		private string m_duplicateExtension;
		/// <summary>
		/// Zero means the cached duplicate-name parts have not been computed yet.
		/// </summary>
		private int m_duplicateIndex;

		private bool m_openForWriting;

		#endregion Private/Protected Fields
	}
}
