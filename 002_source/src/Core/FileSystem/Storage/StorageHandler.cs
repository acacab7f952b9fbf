using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xceed.FileSystem;
using Xceed.Utils.Streams;

namespace Xceed.Utils.Storage
{
	// NOTE: This object does not care about threading. All Transient or Persistent
	// operations should be properly synchronized by the caller.
	internal abstract class StorageHandler
	{
		protected StorageHandler( AbstractFile mainFile )
		{
			if( mainFile == null )
				throw new ArgumentNullException( "mainFile" );

			m_mainFile = mainFile;
		}

		#region Protected methods

		protected void CheckRebuilding()
		{
			lock( m_lock )
			{
				// This only tests the flag; it does not wait for a rebuild to finish.
				if( m_rebuilding )
				{
					throw new FileSystemInternalException
						( "Cannot read archive while it's being updated.",
						  m_mainFile );
				}
			}
		}

		/// <summary>
		/// The root is re-added after clearing so GetItem's walk up the parents always ends on a
		/// registered entry.
		/// </summary>
		protected virtual void ResetContents()
		{
			m_mainStorage = null;
			m_itemHandlers.Clear();

			StorageItemHandler root = this.CreateRootItemHandler();
			m_itemHandlers.Add( root.FullName, root );
		}

		protected virtual void Rebuild()
		{
			Rebuild( null );
		}

		protected virtual void Rebuild( FileSystemEventsSession session )
		{
			try
			{
				// Slave storages are cleaned up even when Update throws.
				m_mainStorage.Update( session );
			}
			finally
			{
				m_mainStorage.CleanUpSlaveStorages();
			}
		}

		protected virtual DuplicateItemAction OnDuplicateItem( StorageItemHandler existingItemHandler, StorageItemHandler newItemHandler,
															   bool replaceExisting )
		{
			// Two folders at the same path are merged by replacing, whatever replaceExisting says.
			if( existingItemHandler.IsFolder && newItemHandler.IsFolder )
				return DuplicateItemAction.Replace;

			if( replaceExisting )
			{
				string currentFullName = existingItemHandler.FullName;

				// The existing item moves to a unique name in its own folder and is re-keyed in
				// its parent and in the handler map, freeing the old name for the new item.
				existingItemHandler.ForceFullName( existingItemHandler.GetNextUniqueFullName() );

				StorageItemHandler newParent = this.GetItem( existingItemHandler.ParentFullName, false );
				newParent.RenameChild( existingItemHandler, currentFullName, existingItemHandler.FullName );
				this.RenameItem( existingItemHandler, currentFullName, existingItemHandler.FullName );

				return DuplicateItemAction.Rename;
			}
			else
			{
				string nextUniqueName = String.Empty;

				if( newItemHandler.IsFolder )
					nextUniqueName = existingItemHandler.GetNextUniqueFullName();
				else
					nextUniqueName = newItemHandler.GetNextUniqueFullName();

				newItemHandler.ForceFullName( nextUniqueName );

				return DuplicateItemAction.Rename;
			}
		}

		protected virtual Stream OnPreparingRefreshStream( FileSystemEventsSession session, FileShare share, Stream stream )
		{
			return stream;
		}

		protected virtual void OnFirstReference( FileSystemEventsSession session )
		{
		}

		protected virtual void OnFinalRelease( FileSystemEventsSession session )
		{
		}

		#endregion Protected methods

		#region Abstract Properties

		public abstract uint LastDiskNumber { get; }
		public abstract bool CanSplit { get; }

		public abstract ulong SplitSize
		{
			get;
			set;
		}

		public abstract bool AllowSpanning
		{
			get;
			set;
		}

		public abstract bool IsSplittingOrSpanning
		{
			get;
			set;
		}

		public abstract bool IsSplitOrSpanned
		{
			get;
			set;
		}

		#endregion Abstract Properties

		#region Abstract Methods

		public abstract Stream CreateNewStorageStream( FileSystemEventsSession session, ISpannedStorage storage, Stream innerStream, bool writing );

		// This method is only called within Refresh(), therefore temporary resources
		// such as readOnly AbstractFile don't need to be disposed upon failure.
		protected abstract Storage CreateStorage( AbstractFile file );

		protected abstract StorageItemHandler CreateItemHandler( StorageItem item );
		protected abstract StorageItemHandler CreateItemHandler( string fullName, bool exists );
		protected abstract StorageItemHandler CreateRootItemHandler();

		#endregion Abstract Methods

		#region Virtual Methods

		public virtual void AddItem( StorageItem item )
		{
			StorageItemHandler newItem = this.CreateItemHandler( item );
			string fullName = newItem.FullName;

			if( m_itemHandlers.ContainsKey( fullName ) )
			{
				// A non-persistent item never displaces a handler already registered under its
				// name.
				if( !newItem.Persistent )
					return;

				StorageItemHandler existingItem = m_itemHandlers[fullName];

				// A non-persistent existing handler is replaced without consulting
				// OnDuplicateItem.
				if( existingItem.Persistent )
				{
					DuplicateItemAction duplicateAction = this.OnDuplicateItem( existingItem, newItem, false );

					switch( duplicateAction )
					{
						// Replace duplicate item with the new one
						case DuplicateItemAction.Replace:
							break;

						// Skip the new item. But still add references to outside world.
						case DuplicateItemAction.Skip:
							return;

						// Rename the new item..
						case DuplicateItemAction.Rename:
							// Rename gave the new item a unique full name; starting over runs the
							// conflict checks again on that name.
							this.AddItem( item );
							return;

						default:
							throw new FileSystemInternalException( "Unknown DuplicateItemAction value." );
					}
				}

				// The new handler takes over the old one's children, so items nested under this
				// path stay reachable.
				m_itemHandlers.Remove( fullName );

				// Move all children of 'existingItem' to the 'newItem'.
				newItem.ReplaceChildren( existingItem );
			}
			else if( newItem.IsFolder )
			{
				// Folder keys end with a separator; dropping that last character finds a file key
				// with the same name.
				string folderPath = fullName.Substring( 0, fullName.Length - 1 );

				if( m_itemHandlers.ContainsKey( folderPath ) )
				{
					StorageItemHandler existingItem = m_itemHandlers[folderPath];

					if( existingItem.Persistent )
					{
						// With replaceExisting true the existing file is renamed out of the way,
						// then the folder is added below. Replace is rejected here.
						DuplicateItemAction duplicateAction = this.OnDuplicateItem( existingItem, newItem, true );

						switch( duplicateAction )
						{
							case DuplicateItemAction.Rename:
								// Let the "normal" process handle the replace.
								break;

							case DuplicateItemAction.Skip:
								return;

							case DuplicateItemAction.Replace:
								throw new FileSystemInternalException( "Invalid operation on duplicate item." );

							default:
								throw new FileSystemInternalException( "Unknown DuplicateItemAction value." );
						}
					}
				}
			}
			else
			{
				// A file whose name plus a separator is an existing folder key also conflicts; the
				// base OnDuplicateItem then renames the new file.
				string folderPath = fullName + Path.DirectorySeparatorChar;

				if( m_itemHandlers.ContainsKey( folderPath ) )
				{
					StorageItemHandler existingItem = m_itemHandlers[folderPath];

					if( existingItem.Persistent )
					{
						switch( this.OnDuplicateItem( existingItem, newItem, false ) )
						{
							// Replace duplicate item with the new one
							case DuplicateItemAction.Replace:
								break;

							// Skip the new item. But still add references to outside world.
							case DuplicateItemAction.Skip:
								return;

							// Rename the new item..
							case DuplicateItemAction.Rename:
								this.AddItem( item );
								return;

							default:
								throw new FileSystemInternalException( "Unknown DuplicateItemAction value." );
						}
					}
				}
			}

			m_itemHandlers.Add( fullName, newItem );

			// If the item has been imported without a parent, we need
			// to make sure that the default '.' item is the parent .

			StorageItemHandler parent = this.GetItem( newItem.ParentFullName, true );
			parent.AddChild( newItem );
		}

		public virtual StorageItemHandler GetItem( string fullName, bool exists )
		{
			if( fullName == null )
				throw new ArgumentNullException( "fullName" );
			if( fullName.Length == 0 )
				throw new ArgumentException( "The fullName cannot be empty.", "fullName" );

			// The reference makes lookups throw during a rebuild instead of seeing half-updated
			// state.
			this.AddReference();

			try
			{
				if( m_itemHandlers.ContainsKey( fullName ) )
					return m_itemHandlers[fullName];

				// NOTE: 'child' can be a file or folder and it doesn't need to exist.

				StorageItemHandler item = this.CreateItemHandler( fullName, exists );

				// Make sure the parent has been
				// added to this child
				m_itemHandlers.Add( fullName, item );

				// Always add the parent folder, just to make sure it'll exists and to simplify
				// upper layer implementation.

				StorageItemHandler parent = this.GetItem( item.ParentFullName, exists );

				// The child is registered before its parent is looked up. The recursion stops at
				// the first ancestor already in the map, and ResetContents always registers the
				// root.
				parent.AddChild( item );

				return item;
			}
			finally
			{
				this.ReleaseReference();
			}
		}

		public StorageItemHandler GetFirstItem()
		{
			StorageItem firstItem = m_mainStorage.FirstItem;

			if( firstItem == null )
				return null;

			StorageItemHandler firstItemHandler = this.GetItem( firstItem.FullName, false );

			return firstItemHandler;
		}

		public virtual void RenameItem( StorageItemHandler itemHandler, string currentFullName, string newFullName )
		{
			if( m_itemHandlers.ContainsKey( newFullName ) )
			{
				StorageItemHandler existingHandler = m_itemHandlers[newFullName];

				// The Change the fullname fails, so undo the change on the item.
				if( existingHandler.Exists )
				{
					throw new ItemAlreadyExistsException( "The new filename already exists.",
														  null );
				}

				m_itemHandlers.Remove( newFullName );
			}

			m_itemHandlers.Remove( currentFullName );
			m_itemHandlers.Add( newFullName, itemHandler );
		}

		public virtual void AddReference()
		{
			lock( m_lock )
			{
				this.CheckRebuilding();

				// checked turns an overflow past long.MaxValue into an OverflowException instead
				// of a wrapped count.
				checked { m_references++; }
			}
		}

		// Used by StorageItems to tell the Storage that is has to be updated.
		public virtual void RequiresUpdate()
		{
			lock( m_lock )
			{
				m_modified = true;
			}
		}

		public virtual void ReleaseReference()
		{
			this.ReleaseReference( null );
		}

		public virtual void ReleaseReference( FileSystemEventsSession session )
		{
			bool lastReference = false;
			bool rebuildFailed;

			lock( m_lock )
			{
				// A release with no outstanding reference is ignored.
				if( m_references > 0 )
				{
					checked { m_references--; }

					// Last user is releasing its reference.
					if( m_references == 0 )
					{
						lastReference = true;
						m_references = 0;

						// FinalRelease runs on every drop to zero; a rebuild follows only if
						// RequiresUpdate was called since the last one.
						m_mainStorage.FinalRelease();

						// Setting m_rebuilding here, still under the lock, makes every later
						// AddReference throw through CheckRebuilding, so no reader can reach the
						// items while Rebuild rewrites the file.
						if( m_modified )
							m_rebuilding = true;
					}
				}
			}

			if( m_rebuilding )
			{
				if( session == null )
					session = FileSystemEvents.Empty.CreateSession( this, null );

				// Rebuild the original AbstractFile archive
				rebuildFailed = false;
				try
				{
					this.Rebuild( session );
				}
				catch 
				{
					rebuildFailed = true;
					throw;
				}
				finally
				{
					// Recording the rebuilt file's size and write time lets the next Refresh see
					// the file as unchanged and keep the current items instead of reloading them.
					if( m_rebuilding && !rebuildFailed )
					{
						if( m_mainFile.Exists )
							m_refreshedSize = m_mainFile.Size;
						else
							m_refreshedSize = 0;

						if( m_mainFile.HasLastWriteDateTime )
						{
							m_mainFile.Refresh();
							m_refreshedLastWriteDateTime = m_mainFile.LastWriteDateTime;
						}

						// OnFinalRelease is reached only through a successful rebuild; a last
						// release with nothing modified does not call it.
						if( lastReference )
							this.OnFinalRelease( session );
					}

					// Cleared whether or not the rebuild succeeded, so references can be taken
					// again either way.
					lock( m_lock )
					{
						m_rebuilding = false;
						m_modified = false;
					}

					// After a failed rebuild the items no longer match the file, so a forced
					// Refresh reloads them. Its own errors are swallowed so the rebuild exception
					// is the one that propagates.
					try
					{
						if( rebuildFailed )
							this.Refresh( session, true );
					}
					catch
					{
					}
				}
			}
		}

		public virtual Storage CreateNewStorage()
		{
			AbstractFile file = TempFolder.CreateTempFile();

			return CreateStorage( file );
		}

		public virtual Storage CreateNewPrefixStorage()
		{
			AbstractFile file = TempFolder.CreateTempFile();

			return CreateStorage( file );
		}

		public virtual CommitFile CreateNewCommitFile( AbstractFile matchingFile,
													   AbstractFolder alternateWorkingFolder )
		{
			return new CommitFile( matchingFile, alternateWorkingFolder );
		}

		public virtual CommitFile CreateNewCommitFile( FileSystemEventsSession session,
													   ISpannedStorage storage, uint diskNumber, AbstractFolder alternateWorkingFolder )
		{
			return new CommitFile( storage.StorageFile, alternateWorkingFolder );
		}

		/// <summary>
		/// A name is unique only if neither it nor it plus a separator is a key, so a file and a
		/// folder never share a name.
		/// </summary>
		public virtual bool NewFileNameUnique( string fileName )
		{
			if( !m_itemHandlers.ContainsKey( fileName ) )
			{
				fileName = fileName + Path.DirectorySeparatorChar;

				if( !m_itemHandlers.ContainsKey( fileName ) )
					return true;
			}

			return false;
		}

		#endregion Virtual Methods

		#region Refresh methods

		public void Refresh( FileSystemEventsSession session )
		{
			this.Refresh( session, false );
		}

		public virtual void Refresh( FileSystemEventsSession session, bool forceRefresh )
		{
			// Refreshing replaces every item handler, so it is skipped while anyone holds a
			// reference.
			lock( m_lock )
			{
				if( m_references > 0 )
					return;
			}

			// m_refreshedSize starts at -1, so the first call always loads. Once it is 0 (empty or
			// unreadable file), only a forced call or a size or time change reloads.
			bool refreshBecauseNeeded = ( m_refreshedSize != 0 ) ? true : forceRefresh;

			try
			{
				if( m_mainFile.Exists )
				{
					m_mainFile.Refresh();

					// If the last write time are still valid, check the modification
					// time, otherwise just use the size
					if( !forceRefresh )
					{
						if( m_mainFile.HasLastWriteDateTime )
						{
							// Compare our internal properties with the current AbstractFile stat.
							refreshBecauseNeeded = ( m_refreshedLastWriteDateTime != m_mainFile.LastWriteDateTime ) ||
												   ( m_refreshedSize != m_mainFile.Size );
						}
						else
						{
							// Compare our internal properties with the current AbstractFile stat.
							refreshBecauseNeeded = ( m_refreshedSize != m_mainFile.Size );
						}
					}
				}
			}
			catch
			{ // m_mainFile.Exists raised an exception
				// just keep going
			}

			try
			{
				// Only refresh if needed!
				if( refreshBecauseNeeded )
				{
					this.ResetContents();

					m_mainStorage = this.CreateStorage( m_mainFile );

					Stream inputStream = null;

					FileSystemEvents eventSource = FileSystemEvents.Empty;
					FileShare share = FileShare.Read;
					FileOptions options = FileOptions.RandomAccess;

					// An absent or zero-length file leaves only the root handler and records a
					// size of 0.
					if( m_mainFile.Exists && ( m_mainFile.Size != 0 ) )
					{
						try
						{
							inputStream = m_mainFile.OpenRead( eventSource, null, share, options );
						}
						catch( FileSystemNotSupportedException )
						{
							// On some file systems/devices (like Host-protected Area or HPA on
							// Linux), this exception gets thrown because the file system is
							// read only.  Even if FileShare.None is unsupported in general, we
							// accept the limitation in case that it is the reason that caused
							// the exception.
							try
							{
								// If this retry also fails, inputStream stays null and the archive
								// is treated as empty.
								share = FileShare.None;
								inputStream = m_mainFile.OpenRead( eventSource, null, share, options );
							}
							catch
							{
							}
						}
					}

					if( inputStream == null )
					{
						m_refreshedSize = 0;

						if( m_mainFile.HasLastWriteDateTime )
							m_refreshedLastWriteDateTime = m_mainFile.LastWriteDateTime;
					}
					else
					{
						inputStream = this.CreateNewStorageStream( session, m_mainStorage, inputStream, false );
						inputStream = this.OnPreparingRefreshStream( session, share, inputStream );

						// ReadItems always gets a seekable stream; a forward-only source is
						// wrapped rather than rejected.
						if( !inputStream.CanSeek )
							inputStream = new ForwardSeekableStream( inputStream );

						try
						{
							m_mainStorage.ReadItems( session, inputStream );

							// Save refresh information for later check.
							m_refreshedSize = m_mainFile.Size;

							if( m_mainFile.HasLastWriteDateTime )
								m_refreshedLastWriteDateTime = m_mainFile.LastWriteDateTime;
						}
						finally
						{
							inputStream.Close();
						}
					}
				}
			}
			catch( IOException ex )
			{
				throw new FileSystemIOException( m_mainFile, ex );
			}
		}
		#endregion Refresh methods

		#region Data
		/// <summary>
		/// The token holds m_lock from creation until Dispose. Dispose it once, on the same thread,
		/// since Monitor.Exit from another thread throws SynchronizationLockException.
		/// </summary>
		public IDisposable AcquireLockToken()
		{
			return new LockToken( this.m_lock );
		}

		private class LockToken : IDisposable
		{
			private object m_lock;

			public LockToken( object locked )
			{
				if( locked == null )
					throw new ArgumentNullException( "locked" );

				m_lock = locked;

				Monitor.Enter( locked );
			}

			void IDisposable.Dispose()
			{
				Monitor.Exit( m_lock );
			}
		}

		public void BeginUpdate( FileSystemEventsSession session )
		{
			bool firstReference = false;

			lock( m_lock )
			{
				firstReference = ( m_references == 0 );
			}

			// Refresh returns early while any reference is held, so contents must be reloaded
			// before the AddReference below. Swapping the order would leave the first update
			// working on a stale item list.
			if( firstReference )
			{
				this.OnFirstReference( session );
				this.Refresh( session );
			}

			// Make sure that the stream readers won't destroy our working archive
			// while this update is running. Also prevent external read or write of
			// Items, because we have no idea of what we are doing right?
			this.AddReference();
		}

		public void EndUpdate( FileSystemEventsSession session )
		{
			// Allow the update to re-think its decision and free our internal datas.
			this.ReleaseReference( session );
		}

		public Storage FindStorageForUpdate( StorageItem item )
		{
			Storage storage = this.MainStorage;

			// A main storage that cannot be updated in place hands the item to a slave storage.
			if( !storage.CanUpdateInPlace )
				storage = storage.FindSlaveStorage( item );

			return storage;
		}

		public long ReferenceCount
		{
			get { return m_references; }
		}
		#endregion Data

		#region Data

		public Xceed.FileSystem.AbstractFile MainFile
		{
			get { return m_mainFile; }
			set { m_mainFile = value; }
		}

		public Storage MainStorage
		{
			get { return m_mainStorage; }
		}

		public AbstractFolder TempFolder
		{
			get { return m_tempFolder; }
			set
			{
				// Null falls back to the default folder as it is now; later changes to
				// DefaultTempFolder are not followed.
				if( value == null )
					m_tempFolder = mg_defaultTempFolder;
				else
					m_tempFolder = value;
			}
		}

		public static AbstractFolder DefaultTempFolder
		{
			get { return mg_defaultTempFolder; }
			set
			{
				// Null restores a folder on the system temp path.
				if( value == null )
					mg_defaultTempFolder = new DiskFolder( Path.GetTempPath() );
				else
					mg_defaultTempFolder = value;
			}
		}

		public IList<StorageItemHandler> ItemHandlers
		{
			// A live, read-only view, ordered case-insensitively by full name.
			get { return m_itemHandlers.Values; }
		}

		#endregion Data

		#region Private/Protected Fields

		private object m_lock = new object();

		private static AbstractFolder mg_defaultTempFolder = new DiskFolder( Path.GetTempPath() );
		private AbstractFile m_mainFile;
		private Storage m_mainStorage;
		private AbstractFolder m_tempFolder = mg_defaultTempFolder;

		private DateTime m_refreshedLastWriteDateTime = DateTime.MaxValue;
		private long m_refreshedSize = -1;

		/// <summary>
		/// Folder keys end with a directory separator and file keys do not. Lookups are ordinal and
		/// case-insensitive, so "A.txt" and "a.txt" are one key.
		/// </summary>
		private SortedList<string, StorageItemHandler> m_itemHandlers = new SortedList<string, StorageItemHandler>(StringComparer.OrdinalIgnoreCase);

		private long m_references = 0;

		private bool m_modified;
		private bool m_rebuilding;

		#endregion Private/Protected Fields
	}
}
