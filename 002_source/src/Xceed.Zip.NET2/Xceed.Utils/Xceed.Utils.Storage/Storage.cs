/*
 * Keeps a sorted set of items stored in one storage file, reads them from a source stream, hands
 * out per-item read and write streams, and commits changes. ReadItems fills the list through
 * ReadItem, SkipData and ReadFooter. OpenRead wraps the file stream so that only one item's data
 * is visible. OpenWrite appends after the last item, or sends the item to a slave storage when
 * this one cannot take it. Update either rewrites headers and footers in place or moves every item
 * into a commit file. Cached streams and busy counters are shared state, guarded by the handler's
 * lock token, and derived classes customize each step through virtual hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xceed.FileSystem;
using Xceed.Utils;
using Xceed.Utils.Streams;
using Xceed.Zip;

namespace Xceed.Utils.Storage
{
    /// <summary>
    /// Abstract base for one storage file. Batch-update calls are forwarded to the file's batch
    /// updateable. The spanning properties come from the handler, except for slave storages, which
    /// always report no split, no spanning, disk 0 and being on the last disk.
    /// </summary>
    [DebuggerDisplay( "D={m_currentDisk} S={m_slave} {m_storageFile}" )]
    internal abstract class Storage : IBatchUpdateable, ISpannedStorage
    {
        /// <summary>
        /// Marks a disk number that is not yet known. m_currentDisk starts with it,
        /// HaveCurrentDiskNumber and HaveLastDiskNumber compare against it, and OnStorageFileOpened
        /// replaces it with 0 on the first write.
        /// </summary>
        public const uint UnknownDiskNumberIndicator = 0xffffffff;
        public const uint LastDiskNumberIndicator = 0;
        #region Fields

        /// <summary>
        /// Shared with the other storages of the same archive. Every public operation brackets its
        /// work with AddReference and ReleaseReference, and state that streams can change is
        /// touched only under AcquireLockToken.
        /// </summary>
        private StorageHandler m_handler = null;
        /// <summary>
        /// Replaced by ChangeDisk, DiskChanged and OnUpdateCreatingCommitFile, so it always refers
        /// to the current disk's file.
        /// </summary>
        private AbstractFile m_storageFile = null;
        /// <summary>
        /// Set in the constructor. When it is null, the four batch-update methods do nothing.
        /// </summary>
        private IBatchUpdateable m_storageBatch = null;

        /// <summary>
        /// The storage-file stream left by the last closed read stream. The next OpenRead reuses it
        /// when the item is on the same disk and, for a forward-only stream, lies ahead.
        /// </summary>
        private Stream m_cachedReadStream = null;
        /// <summary>
        /// Number of read streams currently open. It is incremented in OpenRead and decremented
        /// when a read stream closes or when OpenRead fails, always under the lock token.
        /// </summary>
        private Int32 m_busyReadStreams = 0;

        /// <summary>
        /// Underlying write stream kept after an item write closes, so that the next OpenWrite or
        /// Update continues on it without reopening the file. CloseCachedStreams completes and
        /// closes it.
        /// </summary>
        private Stream m_cachedWriteStream = null;
        /// <summary>
        /// Non-null while an item write is open. OpenWrite sends further writes to a slave storage
        /// during that time, and Available reports false.
        /// </summary>
        private Stream m_busyWriteStream = null;

        /// <summary>
        /// Keys are the items' own Location objects, ordered by mg_keyComparer. Code that changes a
        /// location's offset removes the entry first and adds it back afterwards so that the sorted
        /// order stays valid. Adding a key equal to an existing one throws ArgumentException.
        /// </summary>
        private SortedList<StorageKey, StorageItem> m_items;
        /// <summary>
        /// Set by RequiresUpdate and cleared at the end of Update.
        /// </summary>
        private bool m_requiresUpdate = false;
        /// <summary>
        /// Starts true and is reset to true after each Update. RemoveItem of an item with data
        /// clears it, and RequiresUpdate clears it for split archives, for changed header sizes,
        /// and for prefix items that would sort before the first item.
        /// </summary>
        private bool m_canUpdateInPlace;
        /// <summary>
        /// Storages created by FindPrefixStorage for prefix items this storage could not write.
        /// MoveItems moves their items ahead of this storage's own items.
        /// </summary>
        private Queue<Storage> m_prefixStorages;
        /// <summary>
        /// Storages created by FindSlaveStorage for writes this storage could not take. Their items
        /// are moved after this storage's items by UpdateItems and MoveItems, and their files are
        /// deleted by CleanUpSlaveStorages.
        /// </summary>
        private Queue<Storage> m_slaveStorages;
        private uint m_currentDisk = Xceed.Utils.Storage.Storage.UnknownDiskNumberIndicator;
        /// <summary>
        /// True for storages created through FindPrefixStorage or FindSlaveStorage, which stops
        /// them from reporting the handler's split and spanning state.
        /// </summary>
        private bool m_slave = false;
        /// <summary>
        /// When null, MoveItems starts from disk 0 and treats every item as a move candidate, and
        /// Update's commit file uses disk 0. It is reset to null after each Update.
        /// </summary>
        private StorageItem m_firstUpdatedItem = null;
        /// <summary>
        /// Items added by AddItem that have no bytes written yet. UpdateEmptyItems writes a header,
        /// empty data and a footer for each of them before the next item, and then drops them from
        /// this list.
        /// </summary>
        private List<StorageItem> m_emptyItems = null;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Disk number unknown and not a slave. A first write later sets the disk to 0 in
        /// OnStorageFileOpened.
        /// </summary>
        public Storage( StorageHandler handler, AbstractFile storageFile )
          : this( handler, storageFile, Xceed.Utils.Storage.Storage.UnknownDiskNumberIndicator, false )
        {
        }

        public Storage( 
          StorageHandler handler, 
          AbstractFile storageFile,
          uint diskNumber )
          : this( handler, storageFile, diskNumber, false )
        {
        }

        /// <summary>
        /// Throws ArgumentNullException for a null handler or storage file. The slave flag set here
        /// can only change later through FindPrefixStorage or FindSlaveStorage.
        /// </summary>
        public Storage( 
          StorageHandler handler, 
          AbstractFile storageFile,
          uint diskNumber,
          bool slave )
        {
          if( handler == null )
            throw new ArgumentNullException( "handler" );
          if( storageFile == null )
            throw new ArgumentNullException( "storageFile" );

          m_slave = slave;
          m_items = new SortedList<StorageKey, StorageItem>( Xceed.Utils.Storage.Storage.mg_keyComparer );
          m_emptyItems = new List<StorageItem>();

          m_canUpdateInPlace = true;
          m_prefixStorages = new Queue<Storage>();
          m_slaveStorages = new Queue<Storage>();

          m_handler = handler;
          m_storageFile = storageFile;
          m_currentDisk = diskNumber;

          // Prefer the file's own batch updateable; fall back on its root folder.
          try
          {
            // Any failure in the lookup, including a null property when the file type has no such
            // member, ends in the catch and the root-folder fallback. When the property exists but
            // its value is not an IBatchUpdateable, the field stays null and no fallback is tried.
            PropertyInfo bupProp = storageFile.GetType().GetProperty( "BatchUpdateable", BindingFlags.NonPublic | BindingFlags.Instance );
            m_storageBatch = bupProp.GetGetMethod( true ).Invoke( storageFile, null ) as IBatchUpdateable;
          }
          catch
          {
            m_storageBatch = storageFile.RootFolder as IBatchUpdateable;
          }
        }

        #endregion Constructors

        /// <summary>
        /// Live values view of the sorted list, in key order. It includes DiscardedStorageItem
        /// placeholders left by RemoveItem.
        /// </summary>
        public IList<StorageItem> Items
        {
          get{ return m_items.Values; }
        }

        public IEnumerable<Storage> Slaves
        {
          get{ return m_slaveStorages;}
        }
        
        public bool Slave
        {
          get{ return m_slave; }
        }

        /// <summary>
        /// Only an available storage is reused by FindPrefixStorage and FindSlaveStorage.
        /// </summary>
        public bool Available
        {
          get{ return m_busyWriteStream == null && m_busyReadStreams == 0; }
        }

        public bool CanUpdateInPlace
        {
          get{ return m_canUpdateInPlace; }
        }
        
        public bool DoesRequireUpdate
        {
          get{ return m_requiresUpdate; }
        }
        
        /// <summary>
        /// Returns the first item in key order when its offset is 0, and null otherwise, including
        /// when the list is empty. Later items never replace it, because the loop only fills
        /// firstItem once. The two breaks only stop the scan early, at the first positive offset or
        /// the first item with data.
        /// </summary>
        public StorageItem FirstItem
        {
          get
          {
            StorageItem firstItem = null;
            foreach( StorageItem item in m_items.Values )
            {
              if( item.Location.Offset > 0 )
                break;

              if( firstItem == null )
                firstItem = item;

              if( item.Location.TotalSize > 0 )
                break;
            }
            return firstItem;
          }
        }
        
        public StorageHandler Handler
        {
          get
          {
            return m_handler;
          }
        }
        #region ISpannedStorage Members

        AbstractFile ISpannedStorage.StorageFile
        {
          get{ return this.StorageFile; }
        }

        Stream ISpannedStorage.OpenStorageFileForWriting()
        {
          return this.OpenWriteStorageFile();
        }

        Stream ISpannedStorage.OpenStorageFileForReading()
        {
          return this.OnOpenReadOpenStorageFile();
        }

        /// <summary>
        /// Zero for slaves, so a slave storage never splits its output.
        /// </summary>
        public ulong SplitSize
        {
          get
          {
            if( !Slave )
              return Handler.SplitSize;

            return 0;
          }
        }

        public bool AllowSpanning
        {
          get
          {
            if( !Slave )
              return Handler.AllowSpanning;

            return false;
          }
        }

        public uint CurrentDiskNumber
        {
          get
          {
            return m_currentDisk;
          }
        }

        /// <summary>
        /// Slaves always count as being on the last disk, so OpenWrite on a slave never asks for a
        /// disk change.
        /// </summary>
        public bool IsOnLastDisk
        {
          get
          {
            if( !Slave )
            {
              // The case of Current is UnknownDiskNumberIndicator or Last is UnknownDiskNumberIndicator 
              // is useful when writing a split forced to be zip64 on open, when no item was yet added.
              // In that case, the Last is UnknownDiskNumberIndicator because it's still being written,
              // and we need to accept writing directly on that disk.
              // (Last will become the last split when Close is called).
              uint lastDiskNumber = this.LastDiskNumber;
              return ( lastDiskNumber == Xceed.Utils.Storage.Storage.UnknownDiskNumberIndicator ||
                m_currentDisk == Xceed.Utils.Storage.Storage.UnknownDiskNumberIndicator ||
                m_currentDisk == lastDiskNumber );
            }
            return true;
          }
        }
        
        public bool HaveCurrentDiskNumber
        {
          get
          {
            return ( m_currentDisk != Xceed.Utils.Storage.Storage.UnknownDiskNumberIndicator );
          }
        }

        public uint LastDiskNumber
        {
          get
          {
            if( !Slave )
              return Handler.LastDiskNumber;

            return 0;
          }
        }

        public bool HaveLastDiskNumber
        {
          get
          {
            uint lastDiskNumber = this.LastDiskNumber;
            return (lastDiskNumber != Xceed.Utils.Storage.Storage.UnknownDiskNumberIndicator);
          }
        }

        /// <summary>
        /// Maps an unknown last disk to 0. OpenWrite uses the result as the disk to change to
        /// before appending.
        /// </summary>
        public uint GetSafeLastDiskNumber()
        {
          uint lastDiskNumber = this.LastDiskNumber;
          return ( lastDiskNumber == Xceed.Utils.Storage.Storage.UnknownDiskNumberIndicator ? 0 : lastDiskNumber );
        }

        public bool IsSplittingOrSpanning
        {
          get
          {
            if( !Slave )
              return Handler.IsSplittingOrSpanning;
            return false;
          }
        }

        public bool IsSplitOrSpanned
        {
          get
          {
            if( !Slave )
              return Handler.IsSplitOrSpanned;
            return false;
          }
        }
        #endregion

        #region IBatchUpdateable Members

        /// <summary>
        /// All four batch methods forward to m_storageBatch unchanged and do nothing when it is
        /// null.
        /// </summary>
        public void BeginUpdate( FileSystemEvents events, Object userData )
        {
          if( m_storageBatch != null )
            m_storageBatch.BeginUpdate( events, userData );
        }

        public void BeginUpdate()
        {
          if( m_storageBatch != null )
            m_storageBatch.BeginUpdate();
        }

        public void EndUpdate( FileSystemEvents events, Object userData )
        {
          if( m_storageBatch != null )
            m_storageBatch.EndUpdate( events, userData );
        }

        public void EndUpdate()
        {
          if( m_storageBatch != null )
            m_storageBatch.EndUpdate();
        }

        #endregion

        /// <summary>
        /// Throws on a null source. A read session from the derived class, when there is one,
        /// receives the live item list, so items become visible to it as they are read. The spanned
        /// stream is searched for in the pass-through chain and may be null.
        /// </summary>
        public void ReadItems( FileSystemEventsSession session, Stream source )
        {
          if( source == null )
            throw new ArgumentNullException( "source" );

          ReadItemsSession readItemsSession = this.CreateReadItemsSession( session, source );
          if( readItemsSession != null )
            readItemsSession.Items = m_items;
          
          ISpannedStream spannedSource = PassThroughStream.Find<ISpannedStream>( source );

          this.DoReadItems( session, readItemsSession, source, spannedSource );
        }
        
        /// <summary>
        /// Reads items until ReadItem sets endOfStorage. For each item before the end, the disk
        /// number, data size and footer size come from the item itself while the source advances
        /// past the data. An item returned together with endOfStorage is still added, but without
        /// skipping data or reading a footer. Each key is tagged with this storage and registered
        /// with both the list and the handler.
        /// </summary>
        protected virtual void DoReadItems( 
          FileSystemEventsSession session,
          ReadItemsSession readItemsSession,
          Stream source,
          ISpannedStream spannedStream )
        {
          bool endOfStorage = false;
          while( endOfStorage == false )
          {
            StorageItem item = this.ReadItem( session, readItemsSession, source, spannedStream, ref endOfStorage );
            if( item != null )
            {
              StorageKey storageKey = item.Location;
              if( endOfStorage == false )
              {
                storageKey.DiskNumber = item.DiskNumber();
                storageKey.DataSize = item.SkipData( readItemsSession, source );
                storageKey.FooterSize = item.ReadFooter( readItemsSession, source );
              }
              storageKey.Storage = this;
              m_items.Add( storageKey, item );
              this.Handler.AddItem( item );
              this.OnItemRead( session, readItemsSession, source, spannedStream, item );
            }
          }
        }
        
        /// <summary>
        /// Throws when the item's location is not in this storage. The handler reference taken here
        /// is released when the returned stream is closed, through NotifyStream_ClosingReadStream,
        /// or immediately if opening fails. Any cached write stream is completed and closed first.
        /// </summary>
        public Stream OpenRead( FileSystemEventsSession session, StorageItem item, Object context )
        {
          StorageKey key = item.Location;
          if( m_items.ContainsKey( key ) == false )
            throw new FileSystemInternalException( "Item not found." );

          uint currentDisk = this.CurrentDiskNumber;
          uint itemDisk = key.DiskNumber;
          // Data begins right after the header. For example, offset 100 with a header of 30 gives
          // 130.
          long itemOffset = checked( key.Offset + key.HeaderSize );
          long itemSize = key.DataSize;

          this.Handler.AddReference();

          this.CloseCachedStreams( true );

          try
          {
            Stream storageFile = null;
            Stream openStream = null;

            using( this.Handler.AcquireLockToken() )
            {
              // Counted under the lock before any stream work, so Available turns false as soon as
              // a read is in progress.
              m_busyReadStreams = checked( m_busyReadStreams + 1 );
              // The cached stream is taken out of the cache inside the lock, so only one reader
              // can claim it.
              if( m_cachedReadStream != null )
              {
                storageFile = m_cachedReadStream;
                m_cachedReadStream = null;

                // Don't bother with the cached stream if we need to swap disks,
                // or seek backwards with a forward only stream.
                if( ( itemDisk != currentDisk ) || 
                  ( storageFile is ForwardSeekableStream && itemOffset < storageFile.Position ) )
                {
                  storageFile.Close();
                  storageFile = null;
                }
              }
            }

            // A fresh open on another disk first changes the disk, and that change closes the
            // cached streams and updates m_storageFile.
            if( storageFile == null )
            {
              if( itemDisk != currentDisk )
              {
                this.ChangeDisk( session, itemDisk, DiskRequiredReason.Reading );
              }
              storageFile = this.OnOpenReadOpenStorageFile();
            }

            try
            {
              // The hooks run in this order: handler storage stream, read-stream wrapper, then
              // read preparation. Each hook may replace the stream.
              openStream = this.OnStorageFileOpened( session, storageFile, false );
              openStream = this.OnReadStreamOpened( session, item, openStream, context );
              openStream = this.OnPreparingReadStream( session, item, openStream, context );

              // Recomputed from the key after the hooks have run, and these values define the
              // window.
              itemOffset = checked( key.Offset + key.HeaderSize );
              itemSize = key.DataSize;
              // A target behind the current position on a non-seekable stream cannot be reached,
              // so that case throws.
              if( openStream.Position != itemOffset )
              {
                if( openStream.CanSeek || openStream.Position < itemOffset )
                {
                  // ForwardSeekableStreams are CanSeek = false, but they DO accept positive seeks.
                  openStream.Seek( itemOffset, SeekOrigin.Begin );
                }
                else
                {
                  throw new FileSystemInternalException( "A non-seekable stream was open on a file, with a position already behind the target offset." );
                }
              }

              // Always transient.
              NotifyStream notifyStream = new NotifyStream( openStream, storageFile );
              notifyStream.Transient = true;
              // The closing handler receives the storage-file stream as user data. It caches or
              // closes that stream, decrements the busy count and releases the handler reference.
              notifyStream.ClosingStream += new ClosingStreamEventHandler( this.NotifyStream_ClosingReadStream );

              // Limits the caller to this item's data. With offset 100, header 30 and data size
              // 500, the window covers positions 130 to 629.
              WindowStream windowStream = new WindowStream( notifyStream, itemOffset, itemSize );

              return windowStream;
            }
            catch( Exception ex )
            {
              openStream.Close();
              throw new Exception( "Storage.OpenRead(): When attempting to prepare the openeed stream for reading.", ex );
            }
          }
          catch( Exception ex )
          {
            // Undoes the busy count and the reference taken above, because no closing event will
            // ever fire for a stream that was never returned.
            using( this.Handler.AcquireLockToken() )
            {
              m_busyReadStreams = checked( m_busyReadStreams - 1 );
            }
            this.Handler.ReleaseReference();
            throw new Exception( "Storage.OpenRead(): When attempting to open the stream.", ex );
          }
        }

        /// <summary>
        /// Tries ReadWrite sharing, then Read, then None, moving to the next mode only on
        /// FileSystemNotSupportedException. Other exceptions propagate. A stream that cannot seek
        /// comes back wrapped in a ForwardSeekableStream.
        /// </summary>
        public Stream OnOpenReadOpenStorageFile()
        {
          Stream storageFile = null;

          FileSystemEvents events = FileSystemEvents.Empty;
          FileOptions options = FileOptions.RandomAccess;

          try
          {
            storageFile = m_storageFile.OpenRead( events, null, FileShare.ReadWrite, options );
          }
          catch( FileSystemNotSupportedException )
          {
            try
            {
              storageFile = m_storageFile.OpenRead( events, null, FileShare.Read, options );
            }
            catch( FileSystemNotSupportedException )
            {
              storageFile = m_storageFile.OpenRead( events, null, FileShare.None, options );
            }
          }

          // If it can't seek directly, wrap in a forward seekable stream to allow seeking.
          if( storageFile.CanSeek == false && !( storageFile is ForwardSeekableStream ) )
          {
            storageFile = new ForwardSeekableStream( storageFile );
          }

          return storageFile;
        }

        /// <summary>
        /// Same as the two-argument overload with adding allowed.
        /// </summary>
        public void RequiresUpdate( StorageItem item )
        {
          this.RequiresUpdate( item, true );
        }
        
        /// <summary>
        /// Marks this storage, and through the handler the archive, as needing an update. A
        /// discarded item is removed, and in-place update survives only if it had no data or the
        /// archive is not split or spanned. A NeedUpdate item without a storage is appended. Items
        /// in other states only set the flag.
        /// </summary>
        public void RequiresUpdate( StorageItem item, bool allowAdd )
        {
          this.Handler.AddReference();
          try
          {
            m_requiresUpdate = true;

            if( item != null )
            {
              StorageKey key = item.Location;

              switch( item.State )
              {
                case StorageItemState.Discarded:
                  {
                    m_canUpdateInPlace &= ( key.TotalSize == 0 || ( !this.IsSplitOrSpanned && !this.IsSplittingOrSpanning ) );
                    this.RemoveItem( item );
                  }
                  break;

                case StorageItemState.NeedUpdate:
                  {
                    if( allowAdd && key.Storage == null )
                    {
                      this.AddItem( item );
                    }

                    if( item.IsPrefixItem && m_canUpdateInPlace )
                    {
                      StorageItem first = this.FirstItem;
                      if( first != null && !object.ReferenceEquals( first, item ) )
                      {
                        // For example, a prefix item whose key sorts before the current first item
                        // cannot be written in place, so the whole storage falls back to a
                        // rewrite.
                        m_canUpdateInPlace = ( key > first.Location );
                      }
                    }
                    m_canUpdateInPlace &= ( !this.IsSplitOrSpanned && !this.IsSplittingOrSpanning );
                    // A header whose size changed cannot overwrite the old bytes. A recorded size
                    // of 46 with a CurrentHeaderSize of 50 disables in-place update, while a
                    // recorded size of 0 means nothing was written yet.
                    m_canUpdateInPlace = m_canUpdateInPlace && ( key.HeaderSize == 0 || key.HeaderSize == item.CurrentHeaderSize );
                  }
                  break;
              }
            }
            
            this.Handler.RequiresUpdate();
          }
          finally
          {
            this.Handler.ReleaseReference();
          }
        }
        
        /// <summary>
        /// The item need not belong to this storage yet, and nothing is removed before writing.
        /// </summary>
        public Stream CreateWrite( FileSystemEventsSession session, StorageItem item )
        {
          return this.OpenWrite( session, item, true );
        }
        
        public Stream OpenWrite( FileSystemEventsSession session, StorageItem item )
        {
          return this.OpenWrite( session, item, false );
        }
        
        /// <summary>
        /// Writes the item after the last item of this storage when possible, and otherwise hands
        /// it to a slave storage. The returned stream takes its own handler reference, which is
        /// released when the stream closes. The item is added to the list only at that point.
        /// </summary>
        public virtual Stream OpenWrite( 
          FileSystemEventsSession session, 
          StorageItem item,
          bool createWrite )
        {
          // Rewriting an existing item requires that it belongs to this storage.
          if( createWrite == false 
            && object.ReferenceEquals( item.Location.Storage, this ) == false )
            throw new FileSystemInternalException( "Opening invalid storage for writing." );

          this.Handler.AddReference();

          try
          {
            Stream destStream = null;

            // If the old entry had data, it stays as a discarded placeholder, which also turns off
            // in-place update for this storage.
            if( createWrite == false )
              this.RemoveItem( item );

            // A write here needs in-place update allowed and no other write open. Any exception
            // while getting the stream is swallowed and leads to the slave path.
            if( m_canUpdateInPlace && m_busyWriteStream == null )
            {
              try
              {
                if( m_cachedWriteStream != null )
                {
                  destStream = m_cachedWriteStream;
                  m_cachedWriteStream = null;
                }
                else
                {
                  // Appending must happen on the last disk. The derived class may override this
                  // decision through the hook.
                  bool needsDiskChange = !this.IsOnLastDisk;
                  this.OnDeterminingStorageFileForWriting( 
                    session, 
                    item, 
                    ref needsDiskChange );
                  
                  if( needsDiskChange )
                  {
                    uint lastDiskNumber = GetSafeLastDiskNumber();
                    ChangeDisk( session, lastDiskNumber, DiskRequiredReason.Updating );
                  }

                  destStream = this.OpenWriteStorageFile();

                  if( destStream != null )
                    destStream = this.OnStorageFileOpened( session, destStream, true );
                }
              }
              catch
              {
                destStream = null;
              }
            }

            // The slave's RequiresUpdate adds the item when its location has no storage. The
            // slave's OpenWrite then checks that the item belongs to that slave.
            if( destStream == null )
            {
              // Find a storage with enough space, and run the open
              Storage slaveStorage = this.FindSlaveStorage( item );

              // Prepare the request
              item.Location.Clear();
              item.State = StorageItemState.NeedUpdate;

              slaveStorage.RequiresUpdate( item );
              destStream = slaveStorage.OpenWrite( session, item );
            }
            else
            {
              uint lastDisk = this.NextDisk;
              long itemOffset = this.NextOffset;

              // A seekable stream is moved to the end offset. A PositionedStream must already be
              // there, and any other stream is wrapped so that it reports that offset as its
              // position.
              if( destStream.CanSeek )
                destStream.Seek( itemOffset, SeekOrigin.Begin );
              else if( destStream is PositionedStream )
              {
                if( itemOffset != destStream.Position )
                  throw new FileSystemInternalException( "Invalid position while writing item to a non-seekable stream." );
              }
              else
              {
                destStream = new PositionedStream( destStream, itemOffset );
              }

              // The stream before the TransientStream wrapping is what becomes the cached write
              // stream once the item is closed.
              m_busyWriteStream = destStream;
              destStream = new TransientStream( destStream );

              // Iterates over a copy, because UpdateEmptyItems removes entries from m_emptyItems
              // as it goes.
              IList<StorageItem> itemList = new List<StorageItem>( m_emptyItems );

              // Pending empty items are written first and push the new item further out. For
              // example, an offset of 1000 followed by one empty item of 60 bytes puts this item
              // at 1060.
              itemOffset = this.UpdateEmptyItems( itemList, destStream, itemOffset );

              // Ready to write. Prepare location/item
              item.Location.Clear();
              item.Location.Offset = itemOffset;
              item.Location.HeaderSize = item.WriteHeader( destStream );

              destStream = this.OnPreparingWriteStream( destStream );

              NotifyStream destNotify = new NotifyStream( destStream, item );
              destNotify.Transient = true;
              destNotify.WritingToStream += new WritingToStreamEventHandler( this.NotifyStream_WritingToStream );
              destNotify.ClosingStream += new ClosingStreamEventHandler( this.NotifyStream_ClosingWriteStream );

              // Balanced by the release in NotifyStream_ClosingWriteStream. The release in the
              // finally below only balances the reference taken at the top.
              this.Handler.AddReference();

              destStream = destNotify;
            }

            return destStream;
          }
          finally
          {
            this.Handler.ReleaseReference();
          }
        }

        /// <summary>
        /// Opens an existing non-empty file without creating it, and returns null when the derived
        /// class has an ending header and the stream cannot seek. Otherwise it creates the file
        /// inside a batch update, and deletes it again, as best effort, if no stream could be
        /// opened.
        /// </summary>
        public Stream OpenWriteStorageFile()
        {
          Stream storageFile = null;

          FileSystemEvents events = FileSystemEvents.Empty;
          FileOptions options = FileOptions.RandomAccess;

          if( m_storageFile.Exists && m_storageFile.Size != 0 )
          {
            storageFile = m_storageFile.OpenWrite( events, null, /*createIfNeeded:*/false, FileShare.Read, options );

            if( this.HasEndingHeader && storageFile.CanSeek == false )
            {
              storageFile.Close();
              storageFile = null;
            }
          }
          else
          {
            // Need create path.
            AutoBatchUpdate folderUpdate = new AutoBatchUpdate( m_storageBatch );

            try
            {
              if( m_storageFile.Exists == false )
              {
                this.OnCreatingStorageFile();
                m_storageFile.Create();
              }
              
              // A file with a host file is opened exclusively. Otherwise Read sharing is tried
              // first, falling back to None if that open throws.
              FileShare share = ( m_storageFile.HostFile != null ) ? FileShare.None : FileShare.Read;
              try
              {
                try
                {
                  storageFile = m_storageFile.OpenWrite( events, null, /*createIfNeeded:*/true, share, options );
                }
                catch
                {
                  if( share == FileShare.None )
                    throw;

                  storageFile = m_storageFile.OpenWrite( events, null, /*createIfNeeded:*/true, FileShare.None, options );
                }
              }
              finally
              {
                if( storageFile == null )
                {
                  try
                  {
                    m_storageFile.Delete();
                  }
                  catch
                  {}
                }
              }
            }
            finally
            {
              if( folderUpdate != null )
                ( (IDisposable)folderUpdate ).Dispose();
            }
          }
          
          return storageFile;
        }

        /// <summary>
        /// Commits pending changes. When in-place update is allowed and a usable stream exists,
        /// headers and footers are rewritten where they are and new items are appended. Otherwise
        /// every item is moved into a commit file, which is reverted if anything throws. The update
        /// flags are reset whether it succeeds or fails.
        /// </summary>
        public virtual void Update( FileSystemEventsSession session )
        {
          CommitFile commitFile = null;
          Stream destStream = null;

          FileSystemEvents outputEvents = FileSystemEvents.Empty;
          FileShare outputShare = FileShare.None;
          FileOptions outputOptions = FileOptions.RandomAccess;
          try
          {
            if( m_canUpdateInPlace )
            {
              // Slave storages always force an update, because their items must be moved into this
              // storage.
              bool needUpdate = ( m_slaveStorages.Count > 0 );
              bool needUpdateInPlace = false;
              foreach( StorageItem item in m_items.Values )
              {
                if( item.State == StorageItemState.NeedUpdate )
                {
                  needUpdate = true;
                  // A changed item that already has bytes on disk means rewriting in the middle of
                  // the file, which a non-seekable stream cannot do.
                  if( item.Location.TotalSize > 0 )
                  {
                    needUpdateInPlace = true;
                    break;
                  }
                }
              }
              needUpdate = this.OnUpdateIsUpdateNeeded( session, needUpdate, ref needUpdateInPlace );
              if( needUpdate == false )
              {
                // Nothing changed, so only the cached write stream is completed and closed.
                this.CloseCachedStreams( true );
                return;
              }

              if( m_cachedWriteStream != null )
              {
                destStream = m_cachedWriteStream;
                m_cachedWriteStream = null;
              }
              else
              {
                Int64 size = 0;
                if( m_storageFile.Exists )
                {
                  size = m_storageFile.Size;
                  try
                  {
                    destStream = m_storageFile.OpenWrite( outputEvents, null, false, outputShare, outputOptions );
                  }
                  catch
                  {
                    destStream = null;
                  }
                }
                else
                {
                  this.OnCreatingStorageFile();
                  destStream = m_storageFile.CreateWrite( outputEvents, null, outputShare, outputOptions );
                }

                if( destStream != null )
                {
                  destStream = this.OnStorageFileOpened( session, destStream, true );
                  destStream = this.OnUpdateStreamOpened( session, destStream, null );
                }

                if( destStream != null && destStream.CanSeek == false )
                {
                  // A size of -1 means the length is unknown, and an ending header must be
                  // rewritten at the end, so neither can be appended to without seeking. Otherwise
                  // appending starts at the current file size.
                  if( size == -1 || ( size > 0 && this.HasEndingHeader ) )
                  {
                    destStream.Close();
                    destStream = null;
                  }
                  else
                  {
                    destStream = new PositionedStream( destStream, size );
                  }
                }
              }

              if( destStream != null && destStream.CanSeek == false
                && needUpdateInPlace == true )
              {
                destStream.Close();
                destStream = null;
              }
            }

            if( destStream == null )
            {
              // Close the cached read open if our update will need read access to item data
              this.CloseCachedStreams( session, true );

              // Captured before the commit file is created, and used to choose between a plain
              // commit file and one that follows the disk of the first updated item.
              bool isSplitting = this.IsSplittingOrSpanning;
              bool isSplitOrSpanned = this.IsSplitOrSpanned;

              // Let the derived class modify the storage file before the commit file is created.
              m_storageFile = this.OnUpdateCreatingCommitFile( session, m_storageFile, this.Handler.TempFolder );

              if( isSplitting == false && isSplitOrSpanned == false )
              {
                commitFile = this.Handler.CreateNewCommitFile( m_storageFile, this.Handler.TempFolder );
              }
              else
              {
                uint oldDiskNumber = (m_firstUpdatedItem==null) ? 0 : m_firstUpdatedItem.Location.DiskNumber;
                commitFile = this.Handler.CreateNewCommitFile( session, this, oldDiskNumber, this.Handler.TempFolder );
              }
              
              destStream = commitFile.OpenWrite( outputEvents, null, true, outputShare, outputOptions );
              
              destStream = this.OnUpdateStreamOpened( session, destStream, commitFile );
              if( destStream.CanSeek == false )
                destStream = new PositionedStream( destStream );

              // Passing this storage as the destination re-registers every moved item here under
              // its new location.
              this.MoveItems( session, destStream, this );
            }
            else
            {
              if( destStream.CanSeek == false
                && destStream is PositionedStream == false )
                destStream = new PositionedStream( destStream );

              this.UpdateItems( session, destStream );
            }

            // The derived class finishes the output, for example with trailing data, before the
            // stream is closed.
            this.Complete( session, destStream );
          }
          catch
          {
            // An update that fails leaves the storage file as it was.
            if( commitFile != null )
              commitFile.Revert();
            throw;
          }
          finally
          {
            if( destStream != null )
            {
              destStream.Close();
            }

            // Reset even after a failure, so the next round of changes starts from an in-place
            // attempt.
            m_requiresUpdate = false;
            m_canUpdateInPlace = true;
            m_firstUpdatedItem = null;
          }
        }
        
        /// <summary>
        /// Closes the cached read stream here and in every slave, recursively. The cached write
        /// stream is not touched.
        /// </summary>
        public void FinalRelease()
        {
          if( m_cachedReadStream != null )
          {
            m_cachedReadStream.Close();
            m_cachedReadStream = null;
          }

          foreach( Storage storage in m_slaveStorages )
            storage.FinalRelease();
        }
        
        /// <summary>
        /// Empties both queues. Each slave first cleans up its own slaves, then its cached write
        /// stream is closed without being completed, and its file is deleted if it exists.
        /// </summary>
        public void CleanUpSlaveStorages()
        {
          while( m_prefixStorages.Count > 0 )
          {
            Storage slave = m_prefixStorages.Dequeue();
            this.CleanUpSlaveStorage( slave );
          }

          while( m_slaveStorages.Count > 0 )
          {
            Storage slave = m_slaveStorages.Dequeue();
            this.CleanUpSlaveStorage( slave );
          }
        }

        private void CleanUpSlaveStorage( Storage slave )
        {
          slave.CleanUpSlaveStorages();

          slave.CloseCachedStreams( false );

          if( slave.m_storageFile.Exists )
            slave.m_storageFile.Delete();
        }
        
        /// <summary>
        /// Any cached read stream is closed after the switch, so the next OpenRead opens the new
        /// file.
        /// </summary>
        public virtual void DiskChanged( bool writing, uint diskNumber, AbstractFile storageFile )
        {
          m_storageFile = storageFile;
          m_currentDisk = diskNumber;

          // A cached read stream belongs to the previous disk; close it.
          this.CloseCachedReadStreams();
        }

        /// <summary>
        /// Prefix items go to prefix storages and all other items go to slave storages.
        /// </summary>
        public Storage FindSlaveStorage( StorageItem item )
        {
          Storage slave;
          if( item.IsPrefixItem == false )
            slave = this.FindSlaveStorage();
          else
            slave = this.FindPrefixStorage();
          return slave;
        }
        
        /// <summary>
        /// When true, an existing non-empty file on a non-seekable stream is rejected for
        /// appending, both in OpenWriteStorageFile and in Update.
        /// </summary>
        protected virtual bool HasEndingHeader
        {
          get { return false; }
        }

        protected AbstractFile StorageFile
        {
          get
          {
            return m_storageFile;
          }
        }
        
        /// <summary>
        /// Places the item right after the last item in key order, on that item's disk, and marks
        /// it as pending empty data. For example, a last item at offset 200 with a total size of 80
        /// puts the new item at 280.
        /// </summary>
        protected virtual void AddItem( StorageItem item )
        {
          this.Handler.AddReference();
          try
          {
            item.Location.Clear();
            item.Location.DiskNumber = this.NextDisk;
            item.Location.Offset = this.NextOffset;
            item.Location.Storage = this;

            m_items.Add( item.Location, item );
            m_emptyItems.Add( item );
          }
          finally
          {
            this.Handler.ReleaseReference();
          }
        }
        
        /// <summary>
        /// Drops the item from both lists. If it had bytes on disk, a DiscardedStorageItem keeps
        /// its location in the sorted list, so its space is still counted and NextOffset does not
        /// move backwards. The item ends Unassigned with no storage.
        /// </summary>
        protected virtual void RemoveItem( StorageItem item )
        {
          this.Handler.AddReference();
          try
          {
            StorageKey key = item.Location;
            m_items.Remove( key );
            m_emptyItems.Remove( item );

            // We need to keep track of the discarded items for updating purpose
            if( key.TotalSize > 0 )
            {
              DiscardedStorageItem discardedItem = new DiscardedStorageItem( item );
              m_items.Add( discardedItem.Location, discardedItem );
              m_canUpdateInPlace = false;
            }

            item.State = StorageItemState.Unassigned;
            key.Storage = null;
          }
          finally
          {
            this.Handler.ReleaseReference();
          }
        }
        
        /// <summary>
        /// The default is null, and ReadItems then passes no session on.
        /// </summary>
        protected virtual ReadItemsSession CreateReadItemsSession( FileSystemEventsSession session, Stream source )
        {
          return null;
        }
        
        /// <summary>
        /// A header size of 0 marks the end of the items. The item created for it is discarded.
        /// </summary>
        protected virtual StorageItem ReadItem( 
          FileSystemEventsSession session,
          ReadItemsSession readItemsSession,
          Stream source,
          ISpannedStream spannedStream,
          ref bool endOfStorage )
        {
          StorageItem item = this.CreateItem();
          item.Location.Offset = source.Position;
          item.Location.HeaderSize = item.ReadHeader( readItemsSession, source );

          if( item.Location.HeaderSize == 0 )
          {
            endOfStorage = true;
            return null;
          }
          return item;
        }

        protected abstract StorageItem CreateItem();

        /// <summary>
        /// Uses a session with empty events, so Complete runs without raising anything.
        /// </summary>
        protected virtual void CloseCachedStreams( bool complete )
        {
          FileSystemEventsSession session = FileSystemEvents.Empty.CreateSession( null, null );
          this.CloseCachedStreams( session, complete );
        }
        
        /// <summary>
        /// With complete set, the derived class finishes the cached write stream before it is
        /// closed, and the close still happens if Complete throws. Only the write cache is handled
        /// here. Read streams are closed by CloseCachedReadStreams.
        /// </summary>
        protected virtual void CloseCachedStreams( FileSystemEventsSession session, bool complete )
        {
          // We take a lock token here because of the check for null + close + set to null
          // sequence we have that allows to swap a new instance to a closed one.
          using( this.Handler.AcquireLockToken() )
          {
            if( m_cachedWriteStream != null )
            {
              try
              {
                if( complete )
                  this.Complete( session, m_cachedWriteStream );
              }
              finally
              {
                m_cachedWriteStream.Close();
                m_cachedWriteStream = null;
              }
            }
          }
        }
        
        protected virtual void CloseCachedReadStreams()
        {
          using( this.Handler.AcquireLockToken() )
          {
            if( m_cachedReadStream != null )
            {
              m_cachedReadStream.Close();
              m_cachedReadStream = null;
            }
          }
        }
        
        /// <summary>
        /// Does nothing by default. It is called on the final output stream by Update and on the
        /// cached write stream by CloseCachedStreams(true).
        /// </summary>
        protected virtual void Complete( FileSystemEventsSession session, Stream stream )
        {
        }
        
        /// <summary>
        /// Writes each NeedUpdate item as header, empty data and footer starting at offset, and
        /// re-adds it under its new key. Discarded items are only dropped, and any other state
        /// throws. It returns the offset after the last written item. For example, offset 500 with
        /// a 30-byte header, 0 bytes of data and a 16-byte footer gives 546.
        /// </summary>
        protected virtual long UpdateEmptyItems( IEnumerable<StorageItem> emptyItems, Stream destStream, long offset )
        {
          StorageKey key;
          foreach( StorageItem item in emptyItems )
          {
            key = item.Location;

            // Need to remove/add when we reorder
            m_items.Remove( key );
            m_emptyItems.Remove( item );

            if( item.State == StorageItemState.NeedUpdate )
            {
              key.Offset = offset;
              key.HeaderSize = item.WriteHeader( destStream );
              key.DataSize = item.WriteEmptyData( destStream );
              key.FooterSize = item.WriteFooter( destStream );

              offset = checked( offset + key.TotalSize );

              m_items.Add( key, item );
            }
            else if( item.State != StorageItemState.Discarded )
            {
              throw new FileSystemInternalException( "Unexpected item state: '" + item.State.ToString() + "'." );
            }
          }

          return offset;
        }
        
        /// <summary>
        /// Rewrites changed items in place, walking the list in key order. Each header and footer
        /// is overwritten with exactly its recorded size, and the data between them is skipped.
        /// Empty changed items and discarded placeholders are collected and handed to
        /// UpdateEmptyItems, which writes the empty items after the last item that has data and
        /// drops the placeholders. Slave items are then appended.
        /// </summary>
        protected virtual void UpdateItems( FileSystemEventsSession session, Stream destStream )
        {
          IList<StorageItem> emptyItems = new List<StorageItem>();
          long offset = 0;
          m_emptyItems.Clear();
          foreach( StorageItem item in m_items.Values )
          {
            if( item.State == StorageItemState.NeedUpdate )
            {
              if( item.Location.TotalSize == 0 )
                emptyItems.Add( item );
              else
              {
                if( session != null )
                  this.OnPrepartingItemUpdate( session, item, checked( item.Location.HeaderSize + item.Location.FooterSize ), destStream );
                // A spanned archive may keep the item on another disk.
                if( this.CurrentDiskNumber != item.Location.DiskNumber )
                  this.ChangeDisk( session, item.Location.DiskNumber, DiskRequiredReason.Updating );
                destStream.Seek( item.Location.Offset, SeekOrigin.Begin );
                item.WriteHeader( destStream, item.Location.HeaderSize );
                if( session != null )
                  this.OnUpdatingItem( session, item, item.Location.HeaderSize );
                if( item.Location.FooterSize > 0 )
                {
                  destStream.Seek( item.Location.DataSize, SeekOrigin.Current );
                  item.WriteFooter( destStream, item.Location.FooterSize );
                  if( session != null )
                    this.OnUpdatingItem( session, item, item.Location.FooterSize );
                }
                if( session != null )
                  this.OnItemUpdated( session, item, destStream );
              }
            }
            else if( item.State == StorageItemState.Discarded )
            {
              emptyItems.Add( item );
            }

            // Discarded items with data also advance the offset, so their old space stays in place
            // and is not overwritten.
            if( item.Location.TotalSize > 0 )
              offset = checked( item.Location.Offset + item.Location.TotalSize );
          }

          // Positions the stream at the end of the last item that has data, where empty items and
          // slave items are appended.
          if( offset > 0 )
          {
            if( destStream.CanSeek )
              destStream.Seek( offset, SeekOrigin.Begin );
            else if( destStream.Position != offset )
              throw new FileSystemInternalException( "A non-seekable stream was used to update an archive in-place." );
          }
          offset = this.UpdateEmptyItems( emptyItems, destStream, offset );

          this.MoveSlaveStorages( session, destStream, this );
        }
        
        /// <summary>
        /// Copies this storage's items, and those of its prefix and slave storages, to destStream
        /// and registers them with destStorage. Consecutive up-to-date items are batched into one
        /// pending run that is copied in a single pass. Changed items are rewritten with fresh
        /// headers and footers, and discarded placeholders are left out.
        /// </summary>
        protected virtual void MoveItems( FileSystemEventsSession session, Stream destStream, Storage destStorage )
        {
          Stream sourceStream = null;

          try
          {
            // The items variable refers to the items that will stay in the new storage.
            SortedList<StorageKey, StorageItem> items = new SortedList<StorageKey, StorageItem>( m_items, Xceed.Utils.Storage.Storage.mg_keyComparer );
            m_items.Clear();

            // Prefix items are written first, so they come before this storage's own items.
            this.MovePrefixStorages( session, destStream, destStorage );

            // Make sure the source is on the disk of the first updated item before copying.
            StorageKey firstLocation = null;
            if( m_firstUpdatedItem != null )
              firstLocation = m_firstUpdatedItem.Location;
            uint firstDisk = ( firstLocation == null ) ? 0 : firstLocation.DiskNumber;
            if( this.HaveCurrentDiskNumber && this.CurrentDiskNumber != firstDisk )
              this.ChangeDisk( session, firstDisk, DiskRequiredReason.MovingExistingItems );

            ISpannedStream spannedSourceStream = null;
            ISpannedStream spannedDestStream = null;

            spannedDestStream = PassThroughStream.Find<ISpannedStream>( destStream );
            // The disk the source positions count from: reading on over the end of a disk keeps them counting.
            uint sourceDisk = this.CurrentDiskNumber;
            long deltaOffset = 0;
            long sourceCopyStart = 0;
            uint sourceCopyDisk = 0;
            long endOfPreviousItem = 0;
            // The bytes before the first updated item start the pending run, copied from offset 0
            // with their offsets unchanged.
            if( firstLocation != null )
              endOfPreviousItem = firstLocation.Offset;
            IList<StorageItem> itemList = items.Values;
            int i = 0;
            int itemCount = itemList.Count;
            // Items that sort before the first updated item are re-registered without being
            // copied, because their bytes are part of the pending run.
            if( firstLocation != null )
            {
              for( ; i < itemCount; i++ )
              {
                StorageItem item = itemList[i];
                if( !( item.Location < firstLocation ) )
                  break;

                if( session != null )
                {
                  long totalItemSize = item.Location.TotalSize;
                  this.OnPreparingItemMove( session, item, totalItemSize, destStream );
                  this.OnMovingItem( session, totalItemSize );
                }

                item.Location.Storage = destStorage;
                try
                {
                  destStorage.m_items.Add( item.Location, item );
                }
                catch( ArgumentException ex )
                {
                  throw BuildAddItemException( "FirstUpdatedLocation loop.", ex, destStorage, item );
                }
              }
            }
            byte[] buffer = new byte[ AbstractFile.DefaultStreamBufferSize ];
            Xceed.Utils.Streams.StreamCopy.OnBytesWritten onWritten = null;
            // Progress for copied bytes is reported only when there is a session.
            if( session != null )
            {
              if( onWritten == null )
                onWritten += delegate( long bytesWritten )
                {
                  this.OnMovingItem( session, bytesWritten );
                };
            }

            for( ; i < itemCount; i++ )
            {
              StorageItem item = itemList[i];
              bool needsUpdatedWrite = item.RequiresUpdateOnMove;
              // An unchanged item extends the pending run. It gets its destination offset as the
              // run's start position plus the bytes already in the run. For example, with
              // destStream at 1000, items of 200 and 50 bytes land at 1000 and 1200.
              if( item.State == StorageItemState.UpToDate
                && needsUpdatedWrite == false )
              {
                if( session != null )
                  this.OnPreparingItemMove( session, item, 0, destStream );

                // The first item of a run records where to copy from in the source and where the
                // run begins in the destination.
                if( endOfPreviousItem == 0 )
                {
                  sourceCopyStart = item.Location.Offset;
                  sourceCopyDisk = item.Location.DiskNumber;
                  deltaOffset = destStream.Position;
                }

                item.Location.Offset = deltaOffset + endOfPreviousItem;
                item.Location.Storage = destStorage;
                try
                {
                  destStorage.m_items.Add( item.Location, item );
                }
                catch( ArgumentException ex )
                {
                  throw BuildAddItemException( "Main loop, UpToDate section.", ex, destStorage, item );
                }

                endOfPreviousItem = checked( endOfPreviousItem + item.Location.TotalSize );

                if( session != null )
                  this.OnItemMoved( session, item, destStream );
              }
              else
              {
                // Changed items and discarded placeholders end the pending run. Only changed
                // items, and up-to-date items that need an updated write, are rewritten.
                bool needsMove = ( item.State == StorageItemState.NeedUpdate );
                needsMove |= ( item.State == StorageItemState.UpToDate && needsUpdatedWrite );

                // The source file is opened lazily, only once something actually has to be read.
                if( sourceStream == null && ( needsMove || endOfPreviousItem > 0 ) )
                  sourceStream = this.OnMoveItemsOpenSourceStream( session, out spannedSourceStream );

                if( session != null )
                {
                  long sizeOfMovingitem = endOfPreviousItem;
                  if( needsMove )
                    sizeOfMovingitem = checked( sizeOfMovingitem + ( item.CurrentHeaderSize + item.CurrentFooterSize + item.Location.DataSize ) );
                  this.OnPreparingItemMove( session, item, sizeOfMovingitem, destStream );
                }
                // The pending run is copied before the next item is written, so the destination
                // order matches the key order.
                if( endOfPreviousItem != 0 )
                {
                  if( sourceCopyDisk != sourceDisk )
                  {
                    if( spannedSourceStream == null )
                      throw new ArgumentException( "Source stream must contain a " + typeof( ISpannedStream ).Name + " somewhere in the stream stack." );
                    spannedSourceStream.ChangeDisk( sourceCopyDisk, DiskRequiredReason.Reading );
                    sourceDisk = sourceCopyDisk;
                  }
                  if( sourceCopyStart != 0 )
                    sourceStream.Seek( sourceCopyStart, SeekOrigin.Begin );
                  Xceed.Utils.Streams.StreamCopy.Copy( sourceStream, destStream, endOfPreviousItem, buffer, onWritten );
                  endOfPreviousItem = 0;
                }

                // The item is rewritten at the destination's current position, on the
                // destination's current disk. The data is copied from the source, or written as
                // empty data when the item has none.
                if( needsMove )
                {
                  if( item.Location.DataSize > 0 )
                  {
                    uint itemDiskNumber = item.Location.DiskNumber;
                    if( itemDiskNumber != sourceDisk )
                    {
                      if( spannedSourceStream == null )
                        throw new ArgumentException( "Source stream must contain a " + typeof( ISpannedStream ).Name + " somewhere in the stream stack." );
                      spannedSourceStream.ChangeDisk( itemDiskNumber, DiskRequiredReason.MovingExistingItems );
                      sourceDisk = itemDiskNumber;
                    }
                    this.OnMoveItemsSeekToData( session, sourceStream, item );
                  }

                  if( spannedDestStream != null )
                    item.Location.DiskNumber = spannedDestStream.DiskNumber;
                  else
                    item.Location.DiskNumber = destStorage.CurrentDiskNumber;

                  item.Location.Offset = destStream.Position;

                  item.Location.HeaderSize = item.WriteHeader( destStream );
                  if( session != null )
                    this.OnMovingItem( session, item.Location.HeaderSize );
                  if( item.Location.DataSize > 0 )
                  {
                    Xceed.Utils.Streams.StreamCopy.Copy( sourceStream, destStream, item.Location.DataSize, buffer, onWritten );

                  }
                  else
                  {
                    item.Location.DataSize = item.WriteEmptyData( destStream );
                  }
                  item.Location.FooterSize = item.WriteFooter( destStream );
                  if( session != null )
                    this.OnMovingItem( session, item.Location.FooterSize );

                  item.Location.Storage = destStorage;
                  try
                  {
                    destStorage.m_items.Add( item.Location, item );
                  }
                  catch( ArgumentException ex )
                  {
                    throw BuildAddItemException( "Main loop, !UpToDate section.", ex, destStorage, item );
                  }

                  if( session != null )
                    this.OnItemMoved( session, item, destStream );
                }
              }
            }

            // Copies a run that is still pending after the last item.
            if( endOfPreviousItem != 0 )
            {
              if( sourceStream == null )
                sourceStream = this.OnMoveItemsOpenSourceStream( session, out spannedSourceStream );
              
              if( sourceCopyDisk != sourceDisk )
              {
                if( spannedSourceStream == null )
                  throw new ArgumentException( "Source stream must contain a " + typeof( ISpannedStream ).Name + " somewhere in the stream stack." );
                spannedSourceStream.ChangeDisk( sourceCopyDisk, DiskRequiredReason.Updating );
              }
              if( sourceCopyStart != 0 )
                sourceStream.Seek( sourceCopyStart, SeekOrigin.Begin );
              Xceed.Utils.Streams.StreamCopy.Copy( sourceStream, destStream, endOfPreviousItem, buffer, null );
            }
          }
          finally
          {
            // The source is closed before the slave storages are moved.
            if( sourceStream != null )
              sourceStream.Close();
          }
          
          // Slave items are appended after all of this storage's items.
          this.MoveSlaveStorages( session, destStream, destStorage );
        }

        /// <summary>
        /// Builds the exception for a duplicate key in destStorage. The message names the item and
        /// the nearest existing item, with its index and type.
        /// </summary>
        private Exception BuildAddItemException( string section, Exception innerException, Storage destStorage, StorageItem item )
        {
          string message = "Adding an item to storage failed because an existing item overlaps the computed location.";

          StorageItem nearbyP = FindNearestItem( destStorage.m_items, item.Location );
          if( nearbyP != null )
          {
            int indexP = m_items.IndexOfKey( nearbyP.Location );
            message = string.Format( "{0} {1}\nItem: '{2}'. at {3}. Nearest item is {4}/{5}, '{6}' {{{7}}} at {8}.",
              message, section, item.FullName, item.Location, indexP, m_items.Count, nearbyP.FullName, nearbyP.GetType().Name, nearbyP.Location );
          }
          else
          {
            message = string.Format( "{0} {1}\nItem: '{2}'. at {3}. Nearest item not found. {4} total.",
              message, section, item.FullName, item.Location, m_items.Count );
          }
          return new FileSystemInternalException( message, innerException );
        }
        /// <summary>
        /// Returns the first item whose key sorts after the location, or the last item when none
        /// does. It returns null for a null location or an empty list.
        /// </summary>
        static private StorageItem FindNearestItem( SortedList<StorageKey, StorageItem> items, StorageKey location )
        {
          if( location == null )
            return null;
          StorageItem found = null;
          foreach( StorageKey key in items.Keys )
          {
            found = items[ key ];
            if( StorageKeyComparer.Compare( key, location ) > 0 )
              return found;
          }
          return found;
        }

        /// <summary>
        /// The spanned stream is searched for before the forward-seekable wrapping, so a disk
        /// change acts on the inner chain while reads go through the wrapper.
        /// </summary>
        private Stream OnMoveItemsOpenSourceStream( FileSystemEventsSession session, out ISpannedStream spannedSourceStream )
        {
          FileSystemEvents otherEvents = FileSystemEvents.Empty;
          FileOptions otherOptions = FileOptions.RandomAccess;

          Stream sourceStream = m_storageFile.OpenRead( otherEvents, null, FileShare.Read, otherOptions );
          sourceStream = this.OnStorageFileOpened( session, sourceStream, false );
          spannedSourceStream = PassThroughStream.Find<ISpannedStream>( sourceStream );

          if( sourceStream.CanSeek == false )
            sourceStream = new ForwardSeekableStream( sourceStream );

          return sourceStream;
        }
        
        /// <summary>
        /// Reuses the first prefix storage that is available and can update in place. Otherwise the
        /// handler creates a new one, marked as a slave and queued.
        /// </summary>
        protected virtual Storage FindPrefixStorage()
        {
          foreach( Storage storage in m_prefixStorages )
          {
            if( storage.Available && storage.CanUpdateInPlace )
              return storage;
          }

          Storage slaveStorage = this.Handler.CreateNewPrefixStorage();
          slaveStorage.m_slave = true;
          m_prefixStorages.Enqueue( slaveStorage );

          return slaveStorage;
        }
        
        /// <summary>
        /// Same reuse-or-create rule as FindPrefixStorage, for the slave queue.
        /// </summary>
        protected virtual Storage FindSlaveStorage()
        {
          foreach( Storage storage in m_slaveStorages )
          {
            if( storage.Available && storage.CanUpdateInPlace )
              return storage;
          }

          Storage slaveStorage = this.Handler.CreateNewStorage();
          slaveStorage.m_slave = true;
          m_slaveStorages.Enqueue( slaveStorage );

          return slaveStorage;
        }
        
        /// <summary>
        /// The cached write stream of each prefix storage is closed without being completed before
        /// its items are moved into destStream.
        /// </summary>
        protected virtual void MovePrefixStorages( FileSystemEventsSession session, Stream destStream, Storage destStorage )
        {
          foreach( Storage storage in m_prefixStorages )
          {
            storage.CloseCachedStreams( false );
            storage.MoveItems( session, destStream, destStorage );
          }
        }

        protected virtual void MoveSlaveStorages( FileSystemEventsSession session, Stream destStream, Storage destStorage )
        {
          foreach( Storage storage in m_slaveStorages )
          {
            storage.CloseCachedStreams( false );
            storage.MoveItems( session, destStream, destStorage );
          }
        }
        
        /// <summary>
        /// Default read hooks return the stream unchanged.
        /// </summary>
        protected virtual Stream OnReadStreamOpened( FileSystemEventsSession session, StorageItem item, Stream stream, Object context )
        {
          return stream;
        }
        
        protected virtual Stream OnPreparingReadStream( FileSystemEventsSession session, StorageItem item, Stream stream, Object context )
        {
          return stream;
        }
        
        /// <summary>
        /// The derived class may set or clear the disk-change request before OpenWrite acts on it.
        /// </summary>
        protected virtual void OnDeterminingStorageFileForWriting( 
          FileSystemEventsSession session,
          StorageItem item,
          ref bool needsUpdatingEvent )
        {
        }
        
        protected virtual AbstractFile OnOpenWriteOpeningStorageFile( 
          FileSystemEventsSession session,
          StorageItem item,
          AbstractFile storageFile,
          Object context )
        {
          return storageFile;
        }
        
        /// <summary>
        /// The first write on an unknown disk fixes the current disk at 0. The handler then wraps
        /// the raw stream, and every read and write path goes through this wrapper.
        /// </summary>
        protected virtual Stream OnStorageFileOpened( FileSystemEventsSession session, Stream stream, bool writing )
        {
          if( writing && m_currentDisk == Xceed.Utils.Storage.Storage.UnknownDiskNumberIndicator )
            m_currentDisk = 0;

          StorageHandler storageHandler = this.Handler;
          stream = storageHandler.CreateNewStorageStream( session, this, stream, writing );

          return stream;
        }
        
        protected virtual Stream OnClosingReadStream( NotifyStream notifyStream, Stream stream )
        {
          return stream;
        }
        
        protected virtual void OnCreatingStorageFile()
        {
        }
        
        protected virtual Stream OnPreparingWriteStream( Stream stream )
        {
          return stream;
        }
        
        protected virtual void OnWritingToStream( NotifyStream stream, DataNotifyStreamArgs args )
        {
        }

        protected virtual void OnClosingWriteStream( NotifyStream notifyStream, Stream destStream, StorageItem item )
        {
        }
        
        protected virtual void OnClosingUpToDateWriteStream( NotifyStream notifyStream, Stream destStream, StorageItem item )
        {
        }
        
        /// <summary>
        /// Returns needUpdate unchanged by default. An override can also change needUpdateInPlace,
        /// which decides whether a non-seekable stream can still be used.
        /// </summary>
        protected virtual bool OnUpdateIsUpdateNeeded( FileSystemEventsSession session, bool needUpdate, ref bool needUpdateInPlace )
        {
          return needUpdate;
        }
        
        /// <summary>
        /// Default keeps the same storage file. Update stores whatever is returned as
        /// m_storageFile.
        /// </summary>
        protected virtual AbstractFile OnUpdateCreatingCommitFile( FileSystemEventsSession session, AbstractFile matchingFile, AbstractFolder alternateWorkingFolder )
        {
          return matchingFile;
        }
        
        protected virtual Stream OnUpdateStreamOpened( FileSystemEventsSession session, Stream stream, CommitFile commitFile )
        {
          return stream;
        }
        
        /// <summary>
        /// Seeks to the first data byte. For example, offset 300 with a header of 40 gives 340.
        /// </summary>
        protected virtual long OnMoveItemsSeekToData( FileSystemEventsSession session, Stream sourceStream, StorageItem item )
        {
          return sourceStream.Seek( checked( item.Location.Offset + item.Location.HeaderSize ), SeekOrigin.Begin );
        }
        
        protected virtual void OnPreparingItemMove( FileSystemEventsSession session, StorageItem item, long itemSize, Stream destStream )
        {
        }
        protected virtual void OnMovingItem( FileSystemEventsSession session, long bytesWritten )
        {
        }
        protected virtual void OnItemMoved( FileSystemEventsSession session, StorageItem item, Stream destStream )
        {
        }
        protected virtual void OnPrepartingItemUpdate( FileSystemEventsSession session, StorageItem item, long itemSize, Stream destStream )
        {
        }
        protected virtual void OnUpdatingItem( FileSystemEventsSession session, StorageItem item, long bytesWritten )
        {
        }
        protected virtual void OnItemUpdated( FileSystemEventsSession session, StorageItem item, Stream destStream )
        {
        }
        protected virtual void OnItemRead( 
          FileSystemEventsSession session,
          ReadItemsSession readItemsSession,
          Stream source, 
          ISpannedStream spannedStream,
          StorageItem item )
        {
        }
        
        /// <summary>
        /// End of the last item in key order. For example, a last item at 4000 with a total size of
        /// 120 gives 4120. The caller guarantees count is at least 1.
        /// </summary>
        protected virtual long OnGetNextOffset( IList<StorageItem> items, int count )
        {
          StorageItem lastItem = items[ checked( count - 1 ) ];
          return checked( lastItem.Location.Offset + lastItem.Location.TotalSize );
        }
        
        /// <summary>
        /// Cached streams are closed without being completed. DoChangeDisk may adjust both the disk
        /// number and the file, and the current disk and storage file change only if it returns
        /// normally.
        /// </summary>
        public void ChangeDisk( FileSystemEventsSession session, uint diskNumber, DiskRequiredReason reason )
        {
          // Close streams without completing them before switching disks.
          this.PreventStreams( session );

          try
          {
            AbstractFile storageFile = this.Handler.MainFile;

            // Do the disk change first, make sure it goes through.
            this.DoChangeDisk( session, ref diskNumber, reason, ref storageFile );

            m_currentDisk = diskNumber;
            m_storageFile = storageFile;
          }
          finally
          {
            this.AllowStreams();
          }
        }
        
        /// <summary>
        /// Storages that span disks must override this, because the base version always throws.
        /// </summary>
        public virtual void DoChangeDisk( 
          FileSystemEventsSession session,
          ref uint diskNumber,
          DiskRequiredReason reason,
          ref AbstractFile storageFile )
        {
          throw new InvalidOperationException( "Base implementation of Storage.ChangeDiskCore() has been called" );
        }
        
        protected void SetCurrentDiskNumber( uint value )
        {
          m_currentDisk = value;
        }
        
        /// <summary>
        /// Closes the cached write stream, without completing it, and the cached read stream.
        /// </summary>
        public void PreventStreams( FileSystemEventsSession session )
        {
          CloseCachedStreams( session, false );
          CloseCachedReadStreams();
        }
        
        public void AllowStreams()
        {
        }

        #region Private Properties

        /// <summary>
        /// Disk of the last item in key order, or 0 for an empty storage.
        /// </summary>
        protected virtual uint NextDisk
        {
          get
          {
            // No need to take a lock on m_items
            IList<StorageItem> items = m_items.Values;
            int itemCount = items.Count;
            if( itemCount == 0 )
              return 0;
            StorageItem item = items[ checked( itemCount - 1 ) ];
            return item.Location.DiskNumber;
          }
        }

        /// <summary>
        /// Offset right after the last item as computed by OnGetNextOffset, or 0 for an empty
        /// storage.
        /// </summary>
        private long NextOffset
        {
          get
          {
            // No need to take a lock on m_items
            IList<StorageItem> items = m_items.Values;
            int itemCount = items.Count;
            if( itemCount == 0 )
              return 0;

            return this.OnGetNextOffset( items, itemCount );
          }
        }

        #endregion Private Properties
        #region Private Methods

        /// <summary>
        /// The user data is the storage-file stream given to the NotifyStream in OpenRead. It is
        /// cached only when the cache is empty and the archive is neither split nor spanned, and
        /// closed otherwise. The busy count drops under the lock, and the reference from OpenRead
        /// is released even if this throws.
        /// </summary>
        private void NotifyStream_ClosingReadStream( object sender, NotifyStreamArgs args )
        {
          Stream stream = args.UserData as Stream;
          stream = this.OnClosingReadStream( sender as NotifyStream, stream );

          try
          {
            using( this.Handler.AcquireLockToken() )
            {
              if( m_cachedReadStream == null
                && this.IsSplitOrSpanned == false
                && this.IsSplittingOrSpanning == false )
              {
                m_cachedReadStream = stream;
                stream = null;
              }
              else
              {
                stream.Close();
              }
              m_busyReadStreams = checked( m_busyReadStreams - 1 );
            }
          }
          finally
          {
            this.Handler.ReleaseReference();
          }
        }
        
        private void NotifyStream_WritingToStream( object sender, DataNotifyStreamArgs args )
        {
          this.OnWritingToStream( sender as NotifyStream, args );
        }

        /// <summary>
        /// Runs when an item's write stream closes. The data size is the distance from the end of
        /// the header to the current position: offset 1000, header 40 and position 1540 give 500.
        /// The footer is then written and the item is added under its location. The inner stream is
        /// closed, and the underlying stream becomes the cached write stream for the next write.
        /// </summary>
        private void NotifyStream_ClosingWriteStream( object sender, NotifyStreamArgs args )
        {
          try
          {
            StorageItem item = args.UserData as StorageItem;

            NotifyStream notifyStream = sender as NotifyStream;
            Stream destStream = notifyStream.InnerStream;
            try
            {
              item.Location.DataSize = checked( destStream.Position - item.Location.Offset - item.Location.HeaderSize );
              this.OnClosingWriteStream( notifyStream, destStream, item );

              item.Location.FooterSize = item.WriteFooter( destStream );
              item.Location.Storage = this;
              m_items.Add( item.Location, item );


              this.OnClosingUpToDateWriteStream( notifyStream, destStream, item );
            }
            finally
            {
              destStream.Close();
              m_cachedWriteStream = m_busyWriteStream;
              m_busyWriteStream = null;
            }
          }
          finally
          {
            // Releases the reference taken in OpenWrite just before the stream was returned.
            this.Handler.ReleaseReference();
          }
        }

        #endregion Private Methods

        /// <summary>
        /// One comparer instance shared by the item lists of every storage, including the snapshot
        /// in MoveItems.
        /// </summary>
        private static StorageKeyComparer mg_keyComparer = new StorageKeyComparer();
    }
}
