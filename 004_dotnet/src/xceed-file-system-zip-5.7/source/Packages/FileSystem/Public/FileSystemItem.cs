using System;
using System.Collections.Generic;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Exceptions;

namespace Xceed.FileSystem
{
  // Summary:
  //     Represents a file system item (file or folder).
  //
  // Remarks:
  // * FileSystemItem, AbstractFile and AbstractFolder are the base classes of
  // a target file system. They are abstract classes with many abstract
  // protected members and some abstract (MustOverride) public members.
  //
  // * Deriving a class from one of these classes is relatively straightforward.
  // Every abstract protected member must be implemented. Every virtual protected
  // member which is not overridden will automatically provide a default implementation. 
  public abstract class FileSystemItem : MarshalByRefObject
  {
    #region Constructor(s)

    protected FileSystemItem()
    {
      Licenser.VerifyLicense();
    }

    #endregion

    #region Public Properties

    // Summary:
    //     The hosted file system full name (starting by a root folder) of the curent
    //     item.
    //
    // Remarks:
    //    IMPORTANT: Unlike FullName which always starts by the file system root folder
    // path, HostedFullName starts by the root folder path of the host file.
    // *  In other words, this property returns the HostFile.FullName
    // concatenated with the FullName.
    // * If the file system item is not hosted, HostedFullName == FullName.
    public virtual string HostedFullName
    {
      get
      {
        if( this.HostFile == null )
        {
          return this.FullName;
        }
        else
        {
          var fullName = this.FullName;
          // Ensures exactly one separator between the host path and the item path. A host
          // "C:\a.zip" with FullName "d\f.txt" gives "C:\a.zip\d\f.txt", and "\d\f.txt" gives the
          // same result.
          if( !fullName.StartsWith( FileSystemItem.FolderSeparator ) )
          {
            fullName = FileSystemItem.FolderSeparator + fullName;
          }
          // Recursing through the host's HostedFullName chains every enclosing host when files are
          // nested.
          return this.HostFile.HostedFullName + fullName;
        }
      }
    }

    // Summary:
    //     Gets the file hosting the current item. Returns a null reference if
    //     the item is not hosted.
    public virtual AbstractFile HostFile
    {
      get { return null; }
    }

    // Summary:
    //     Gets and sets the name of the file or folder represented by the current
    //     FileSystemItem..
    public string Name
    {
      get
      {
        try
        {
          return this.DoName;
        }
        catch( System.Exception ex )
        {
          // True means the original exception is rethrown with its stack. False means ex now holds
          // the wrapper, which is thrown instead.
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
      set
      {
        if( value == null )
          throw new ArgumentNullException();

        // Only trailing whitespace is removed, and leading spaces stay part of the name. The
        // checks below run on the trimmed value, so "   " fails as empty.
        value = value.TrimEnd();

        if( value.Length == 0 )
          throw new ArgumentException( @"The new name is empty or contains only whitespace." );

        // Both separator kinds are rejected, so a rename can never move the item into another
        // folder.
        if( value.IndexOfAny( new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar } ) != -1 )
          throw new ArgumentException( @"The new name contains a path." );

        // By default this uses the invalid path characters, not the invalid file-name characters.
        // Subclasses may narrow or widen the set.
        if( value.IndexOfAny( this.InvalidChars ) != -1 )
          throw new ArgumentException( @"The new name contains invalid characters." );

        // Arguments are validated before the root check, so a bad name is reported even on a root.
        if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
        {
          throw new ItemIsRootFolderException( this );
        }

        try
        {
          using( new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoName = value;
          }
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Gets the complete path of the current FileSystemItem, relative to the
    //     root folder. If a single folder or file was opened, the root folder is
    //     the file system root, otherwise it is the root folder from which the
    //     FileSystemItem was opened.
    public string FullName
    {
      get
      {
        try
        {
          return this.DoFullName;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Indicates if this item can hold file attributes or not. Attempting to
    //     query or set the attributes while this property is false (as result of
    //     a Folder.GetFolders() or a Folder.GetFiles() operation) will result in
    //     an exception being thrown.
    public bool HasAttributes
    {
      get
      {
        try
        {
          return this.DoHasAttributes;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Gets or sets the FileSystemItem attributes.
    public System.IO.FileAttributes Attributes
    {
      get
      {
        // Without attribute support the getter does not throw. It reports Directory for folders
        // and Normal for files, while the setter throws.
        if( this.HasAttributes == false )
        {
          if( this is AbstractFolder )
            return System.IO.FileAttributes.Directory;

          return System.IO.FileAttributes.Normal;
        }
        else
        {
          try
          {
            return this.DoAttributes;
          }
          catch( System.Exception ex )
          {
            if( PrepareException( this, ref ex ) )
            {
              throw;
            }
            throw ex;
          }
        }
      }
      set
      {
        if( this.HasAttributes == false )
          throw new FileSystemNotSupportedException( @"This item does not support attributes.", this );

        try
        {
          using( new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoAttributes = value;
          }
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Indicates if this item can hold a creation date and time or not. Attempting
    //     to query or set the creation date and time while this property is false
    //     (as result of a BuildFolderList or a BuildFileList operation) will result
    //     in an exception being thrown.
    public bool HasCreationDateTime
    {
      get
      {
        try
        {
          return this.DoHasCreationDateTime;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Gets or sets the item's creation date and time.
    public DateTime CreationDateTime
    {
      get
      {
        // An unsupported date reads as DateTime.MinValue rather than throwing.
        if( this.HasCreationDateTime == false )
          return DateTime.MinValue;

        try
        {
          return this.DoCreationDateTime;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
      set
      {
        if( this.HasCreationDateTime == false )
          throw new FileSystemNotSupportedException( @"This item does not support a creation date and time.", this );

        // Order of checks: support first, then read-only, then the range check. An item without
        // attributes reads as Directory or Normal here, so the read-only check passes.
        if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
          throw new ItemIsReadOnlyException( this );

        EnsureDateIsValid( value );

        try
        {
          using( new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoCreationDateTime = value;
          }
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Indicates if this item can hold a last write date and time or not. Attempting
    //     to query or set the last write date and time while this property is false
    //     (as result of a BuildFolderList or a BuildFileList operation) will result
    //     in an exception being thrown.
    public bool HasLastWriteDateTime
    {
      get
      {
        try
        {
          return this.DoHasLastWriteDateTime;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Gets or sets the item's last write date and time.
    public DateTime LastWriteDateTime
    {
      get
      {
        if( this.HasLastWriteDateTime == false )
          return DateTime.MinValue;

        try
        {
          return this.DoLastWriteDateTime;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
      set
      {
        if( this.HasLastWriteDateTime == false )
          throw new FileSystemNotSupportedException( @"This item does not support a last write date and time.", this );

        if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
          throw new ItemIsReadOnlyException( this );

        EnsureDateIsValid( value );

        try
        {
          using( new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoLastWriteDateTime = value;
          }
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Indicates if this item can hold a last access date and time or not. Attempting
    //     to query or set the last access date and time while this property is
    //     false (as result of a BuildFolderList or a BuildFileList operation) will
    //     result in an exception being thrown.
    public bool HasLastAccessDateTime
    {
      get
      {
        try
        {
          return this.DoHasLastAccessDateTime;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Gets or sets the item's last access date and time.
    public DateTime LastAccessDateTime
    {
      get
      {
        if( this.HasLastAccessDateTime == false )
          return DateTime.MinValue;

        try
        {
          return this.DoLastAccessDateTime;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
      set
      {
        if( this.HasLastAccessDateTime == false )
          throw new FileSystemNotSupportedException( @"This item does not support a last access date and time.", this );

        if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
          throw new ItemIsReadOnlyException( this );

        EnsureDateIsValid( value );

        try
        {
          using( new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoLastAccessDateTime = value;
          }
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Gets the direct parent folder of this FileSystemItem. Returns null if
    //     this is the target file system.
    public AbstractFolder ParentFolder
    {
      get
      {
        // A root has no parent, and the subclass is not consulted.
        if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
          return null;

        try
        {
          return this.DoParentFolder;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Gets the root folder.
    public AbstractFolder RootFolder
    {
      get
      {
        // A root is its own root.
        if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
          return (AbstractFolder)this;

        try
        {
          return this.DoRootFolder;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    // Summary:
    //     Determines whether the item represented by this FileSystemItem actualy
    //     exists in the current persistence layer.
    public bool Exists
    {
      get
      {
        try
        {
          return this.DoExists;
        }
        catch( System.Exception ex )
        {
          if( PrepareException( this, ref ex ) )
          {
            throw;
          }
          throw ex;
        }
      }
    }

    #endregion

    #region Public Methods

    // Summary: Synchronizes the current FileSystemItem with a newly updated
    // item read from the current persistence layer. Any differences between
    // the two are overwritten by the new information.
    public void Refresh()
    {
      // FileSystemEvents.Empty stands for no callbacks, since the overload rejects null.
      Refresh( FileSystemEvents.Empty, null );
    }

    // Summary:
    //     Synchronizes the current FileSystemItem with a newly updated item read
    //     from the current persistence layer. Any differences between the two are
    //     overwritten by the new information.
    //
    // Parameters:
    //   events:
    //     A set of callbacks for file system events.
    //
    //   userData:
    //     Any user-defined data.
    public void Refresh( FileSystemEvents events, Object userData )
    {
      if( events == null )
      {
        throw new ArgumentNullException( "events" );
      }

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        // Only this item is queued, with no target, and the loop drains whatever the session
        // yields.
        session.OnNewItemToProcess( this, null );

        ItemPair currentItemPair;
        do
        {
          currentItemPair = session.GetNextItemPair( false );
          if( currentItemPair != null )
          {
            currentItemPair.current.DoRefresh( session );
          }
        } while( currentItemPair != null );
      }
      catch( System.Exception ex )
      {
        if( PrepareException( this, ref ex ) )
        {
          throw;
        }
        throw ex;
      }
    }

    // Summary:
    //     Creates the folder or file represented by the current FileSystemItem if
    //     it does not already exist.
    public void Create()
    {
      this.Create( FileSystemEvents.Empty, null );
    }

    // Summary:
    //     Creates the folder or file represented by the current FileSystemItem if
    //     it does not already exist.
    //
    // Parameters:
    //   events:
    //     A set of callbacks for file system events.
    //
    //   userData:
    //     Any user-defined data.
    public void Create( FileSystemEvents events, Object userData )
    {
      if( events == null )
      {
        throw new ArgumentNullException( "events" );
      }

      if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
      {
        throw new ItemIsRootFolderException( this );
      }

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        this.BuildAndListCreate( session );
        // OnCreated runs only after every queued item was created. An exception skips it.
        this.OnCreated( session );
      }
      catch( System.Exception ex )
      {
        if( PrepareException( this, ref ex ) )
        {
          throw;
        }
        throw ex;
      }
    }

    // Summary:
    // Function executed during the server ListCreate(Recursive) operation.
    protected virtual void ListCreate( FileSystemEventsSession session )
    {
      ItemPair currentItemPair;

      do
      {
        currentItemPair = session.GetNextItemPair( false );
        if( currentItemPair != null )
        {
          this.ListCreateCore( session, currentItemPair );
          session.OnItemCompleted();
        }
      } while( currentItemPair != null );
    }

    // Summary:
    // Function executed during the server ListCreate() operation, for each item.
    protected virtual void ListCreateCore( FileSystemEventsSession session, ItemPair currentItemPair )
    {
      if( currentItemPair != null )
      {
        currentItemPair.current.DoCreate( session );
      }
    }

    // Summary:
    // Called after the session is completed.
    protected virtual void OnCreated( FileSystemEventsSession session )
    {
    }

    // Summary:
    //     Deletes the folder or file represented by the current FileSystemItem
    //     if it exists. If the current FileSystemItem represents a folder, its
    //     contents are also deleted.
    public void Delete()
    {
      this.Delete( FileSystemEvents.Empty, null );
    }

    // Summary:
    //     Deletes the folder or file represented by the current FileSystemItem
    //     if it exists. If the current FileSystemItem represents a folder, its
    //     contents are also deleted.
    //
    // Parameters:
    //   events:
    //     A set of callbacks for file system events.
    //
    //   userData:
    //     Any user-defined data.
    public void Delete( FileSystemEvents events, Object userData )
    {
      if( events == null )
      {
        throw new ArgumentNullException( "events" );
      }

      if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
      {
        throw new ItemIsRootFolderException( this );
      }

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        using( new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
          this.BuildList( session, null, false, true, true, new Filter[ 0 ] );
          this.ListDelete( session );
        }
      }
      catch( System.Exception ex )
      {
        if( PrepareException( this, ref ex ) )
        {
          throw;
        }
        throw ex;
      }
    }

    // Summary:
    //     Called by Delete.
    //
    // Parameters:
    //   session:
    //     A session to this persistence layer.
    protected virtual void ListDelete( FileSystemEventsSession session )
    {
      ItemPair currentItemPair;
      do
      {
        currentItemPair = session.GetNextItemPair( false );
        if( currentItemPair != null )
        {
          this.ListDeleteCore( session, currentItemPair );
          session.OnItemCompleted();
        }
      }
      while( currentItemPair != null );
    }

    // Summary:
    //     Called by ListDelete once for each item.
    //
    // Parameters:
    //   session:
    //     A session to the server.
    //
    //   currentItemPair:
    //     The item to delete.
    protected virtual void ListDeleteCore( FileSystemEventsSession session, ItemPair currentItemPair )
    {
      bool retry = false;
      do
      {
        try
        {
          // Make sure we delete only empty folders.
          bool deleteItem = true;
          // A folder that still holds items is left in place. If a child failed and the handler
          // moved on, its folder stays without raising a second error.
          if( currentItemPair.current is AbstractFolder )
          {
            AbstractFolder folder = (AbstractFolder)currentItemPair.current;
            if( folder.GetItems( false ).Length != 0 )
              deleteItem = false;
          }


          if( deleteItem )
            currentItemPair.current.DoDelete( session );

          retry = false;
        }
        catch( System.Exception ex )
        {
          // Throw rethrows the original exception, and Retry repeats this item. Any other action
          // leaves retry false, so the item is skipped and the list continues.
          ItemExceptionAction userAction = session.OnException( ex );
          if( userAction == ItemExceptionAction.Throw )
            throw;

          retry = userAction == ItemExceptionAction.Retry;
        }
      } while( retry );
    }

    // Summary:
    //     Copies the item represented by the current FileSystemItem to the specified
    //     destination folder. The modification and creation date and time are also
    //     copied.
    //
    // Parameters:
    //   destinationFolder:
    //     The folder in which the source item will be copied.
    //
    //   replaceExistingFiles:
    //     Indicates whether existing files should be replaced.
    //
    // Returns:
    //     The target FileSystemItem representing the copied item.
    public FileSystemItem CopyTo( AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      return this.CopyTo( FileSystemEvents.Empty, null, destinationFolder, replaceExistingFiles );
    }

    // Summary:
    //     Copies the item represented by the current FileSystemItem to the specified
    //     destination folder. The modification and creation date and time are also
    //     copied.
    //
    // Parameters:
    //   events:
    //     A set of callbacks for file system events.
    //
    //   userData:
    //     Any user-defined data.
    //
    //   destinationFolder:
    //     The folder in which the source item will be copied.
    //
    //   replaceExistingFiles:
    //     Indicates whether existing files should be replaced.
    //
    // Returns:
    //     The target item, the same type as the file system to which this object
    //     belongs, representing the copied item.
    public FileSystemItem CopyTo( FileSystemEvents events, Object userData, AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      if( destinationFolder == null )
      {
        throw new ArgumentNullException( "destinationFolder" );
      }

      if( events == null )
      {
        throw new ArgumentNullException( "events" );
      }

      if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
      {
        throw new ItemIsRootFolderException( this );
      }

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        // For a folder, the first target is a same-named subfolder of the destination. For a file,
        // the destination folder itself is passed.
        FileSystemItem firstItem = ( this is AbstractFolder ) ? destinationFolder.GetFolder( this.Name ) : (FileSystemItem)destinationFolder;
        this.BuildList( session, firstItem, true, true, true, new Filter[ 0 ] );

        // Only the destination is batched here. MoveTo batches both the source and the
        // destination, nested so the destination batch closes first.
        using( new AutoBatchUpdate( destinationFolder.BatchUpdateable, events, userData ) )
        {
          return this.ListCopyTo( session, replaceExistingFiles );
        }
      }
      catch( System.Exception ex )
      {
        if( PrepareException( this, ref ex ) )
        {
          throw;
        }
        throw ex;
      }
    }

    protected virtual FileSystemItem ListCopyTo( FileSystemEventsSession session, bool replaceExistingFiles )
    {
      ItemPair firstItemPair = session.GetNextItemPair( true );
      ItemPair currentItemPair = firstItemPair;

      while( currentItemPair != null )
      {
        this.ListCopyToCore( session, currentItemPair, replaceExistingFiles );
        session.OnItemCompleted();
        currentItemPair = session.GetNextItemPair( true );
      }

      // The result is the copy of this item, which is the first pair's target. An empty list is
      // treated as an internal error.
      if( firstItemPair != null )
        return firstItemPair.target;

      throw new FileSystemInternalException( "The firstItemPair is null in ListCopyTo" );
    }

    // Summary:
    //     Called by ListCopyTo once for each item to copy.
    //
    // Parameters:
    //   session:
    //     A session to the server.
    //
    //   currentItemPair:
    //     An array of items representing the current source and its destination.
    protected virtual void ListCopyToCore( FileSystemEventsSession session, ItemPair currentItemPair, bool replaceExistingFiles )
    {
      bool retry = false;
      do
      {
        try
        {
          currentItemPair.current.DoCopyTo( session,
                                            currentItemPair.target,
                                            replaceExistingFiles
                                          );

          retry = false;
        }
        catch( System.Exception ex )
        {
          // Bytes counted by the failed attempt are rolled back before the handler runs, so a
          // retry does not count progress twice.
          session.OnUndoBytesProcessed();

          ItemExceptionAction userAction = session.OnException( ex );
          if( userAction == ItemExceptionAction.Throw )
            throw;

          retry = ( userAction == ItemExceptionAction.Retry );
        }
      } while( retry );

      // Byte completion is reported only for files, including files skipped after a failure.
      if( currentItemPair.current is AbstractFile )
        session.OnBytesCompleted();
    }

    // Summary:
    //     Moves the item represented by the current FileSystemItem to the specified
    //     destination folder.
    //
    // Parameters:
    //   destinationFolder:
    //     The folder in which the source item will be moved.
    //
    //   replaceExistingFiles:
    //     Indicates whether existing files should be replaced.
    //
    // Returns:
    //     The target FileSystemItem representing the new location of the source
    //     item.
    public FileSystemItem MoveTo( AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      return this.MoveTo( FileSystemEvents.Empty, null, destinationFolder, replaceExistingFiles );
    }

    // Summary:
    //     Moves the item represented by the current FileSystemItem to the specified
    //     destination folder. The modification and creation date and time are copied.
    //
    // Parameters:
    //   events:
    //     A set of callbacks for file system events.
    //
    //   userData:
    //     Any user-defined data.
    //
    //   destinationFolder:
    //     The folder in which the source item will be moved.
    //
    //   replaceExistingFiles:
    //     Indicates whether existing files should be replaced.
    //
    // Returns:
    //     The target item, the same type as the file system object on which this
    //     call was invoked, representing the new location of the source item.
    public FileSystemItem MoveTo( FileSystemEvents events, Object userData, AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      if( destinationFolder == null )
      {
        throw new ArgumentNullException( "destinationFolder" );
      }

      if( events == null )
      {
        throw new ArgumentNullException( "events" );
      }

      if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
      {
        throw new ItemIsRootFolderException( this );
      }

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        FileSystemItem firstItem = ( this is AbstractFolder ) ? destinationFolder.GetFolder( this.Name ) : (FileSystemItem)destinationFolder;
        this.BuildList( session, firstItem, false, true, true, new Filter[ 0 ] );

        using( new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
          using( new AutoBatchUpdate( destinationFolder.BatchUpdateable, events, userData ) )
          {
            return this.ListMoveTo( session, replaceExistingFiles );
          }
        }
      }
      catch( System.Exception ex )
      {
        if( PrepareException( this, ref ex ) )
        {
          throw;
        }
        throw ex;
      }
    }

    protected virtual FileSystemItem ListMoveTo( FileSystemEventsSession session, bool replaceExistingFiles )
    {
      ItemPair currentItemPair;
      ItemPair lastItemPair = null;
      do
      {
        currentItemPair = session.GetNextItemPair( true );
        if( currentItemPair != null )
        {
          lastItemPair = currentItemPair;
          ListMoveToCore( session, currentItemPair, replaceExistingFiles );
          session.OnItemCompleted();
        }
      }
      while( currentItemPair != null );

      // A move returns the target of the last pair processed, while CopyTo returns the target of
      // the first.
      if( lastItemPair != null )
        return lastItemPair.target;

      throw new FileSystemInternalException( "The lastItemPair is null in ListMoveTo" );
    }

    // Summary:
    //     Called by ListMoveTo once by item pairs.
    //
    // Parameters:
    //   session:
    //     A session to the server.
    //
    //   currentItemPair:
    //     An array of items representing the current source and its destination.
    protected virtual void ListMoveToCore( FileSystemEventsSession session, ItemPair currentItemPair, bool replaceExistingFiles )
    {
      if( currentItemPair != null )
      {
        bool retry = false;
        // Once the item has been copied but its source could not be deleted,
        // only the delete is retried.
        bool deleteOnly = false;
        do
        {
          try
          {
            if( deleteOnly )
            {
              currentItemPair.current.DoDelete( session );
            }
            else
            {
              currentItemPair.current.DoMoveTo( session,
                currentItemPair.target,
                replaceExistingFiles );
            }
            retry = false;
          }
          catch( System.Exception ex )
          {
            if( deleteOnly )
            {
              // In delete-only mode every failure reaches the handler as an
              // ItemFailToDeleteException for this item.
              ex = new ItemFailToDeleteException( currentItemPair.current, ex );
            }
            else
            {
              // Only an ItemFailToDeleteException switches to delete-only mode, so a retry does
              // not copy the item a second time.
              deleteOnly = ( ex is ItemFailToDeleteException );
            }

            // When only the delete failed, the copied bytes are kept.
            if( !deleteOnly )
            {
              // When only the delete failed, the bytes already copied stay counted.
              session.OnUndoBytesProcessed();
            }

            ItemExceptionAction userAction = session.OnException( ex );
            if( userAction == ItemExceptionAction.Throw )
            {
              throw;
            }
            retry = ( userAction == ItemExceptionAction.Retry );
          }
        } while( retry );

        if( currentItemPair.current is AbstractFile )
          session.OnBytesCompleted();
      }
    }

    // Summary:
    //     Returns a String that represents the current FileSystemItem.
    public override string ToString()
    {
      return this.FullName;
    }

    #endregion

    #region Internal Methods

    internal void ApplyPropertiesFrom( FileSystemItem sourceItem )
    {
      ApplyPropertiesFrom( FileSystemEvents.Empty, null, sourceItem );
    }

    internal void ApplyPropertiesFrom( FileSystemEvents events, Object userData, FileSystemItem sourceItem )
    {
      if( events == null )
      {
        throw new ArgumentNullException( "events" );
      }

      if( sourceItem == null )
      {
        throw new ArgumentNullException( "sourceItem" );
      }

      if( ( this as AbstractFolder ) != null && ( (AbstractFolder)this ).IsRoot )
      {
        throw new ItemIsRootFolderException( this );
      }

      if( ( sourceItem as AbstractFolder ) != null && ( (AbstractFolder)sourceItem ).IsRoot )
      {
        throw new ItemIsRootFolderException( sourceItem );
      }

      // A read-only target is refused before any session starts.
      if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
      {
        throw new ItemIsReadOnlyException( this );
      }

      try
      {
        // The session is keyed on the source item while this item receives the properties.
        FileSystemEventsSession session = events.CreateSession( sourceItem, userData );

        using( new AutoBatchUpdate( BatchUpdateable, events, userData ) )
        {
          session.OnNewItemToProcess( sourceItem, this );
          ItemPair currentItemPair;
          do
          {
            currentItemPair = session.GetNextItemPair( false );
            if( currentItemPair != null )
            {
              // The base DoApplyPropertiesFrom is empty, so a subclass must override it for this
              // call to change anything.
              currentItemPair.target.DoApplyPropertiesFrom( session, currentItemPair.current );
            }
          } while( currentItemPair != null );
        }
      }
      catch( System.Exception ex )
      {
        if( PrepareException( this, ref ex ) )
        {
          throw;
        }
        throw ex;
      }
    }

    // Summary: Copy metadata (such as attributes and creation/modification/
    // last access dates and times) from one item to another. If extra
    // metadata is present, it is also copied.
    public void ApplyPropertiesTo( FileSystemItem targetItem )
    {
      this.ApplyPropertiesTo( FileSystemEvents.Empty, null, targetItem );
    }

    public void ApplyPropertiesTo( FileSystemEvents events, Object userData, FileSystemItem targetItem )
    {
      if( events == null )
      {
        throw new ArgumentNullException( "events" );
      }

      if( targetItem == null )
      {
        throw new ArgumentNullException( "targetItem" );
      }

      if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
      {
        throw new ItemIsRootFolderException( this );
      }

      if( ( targetItem as AbstractFolder ) != null && ( (AbstractFolder)targetItem ).IsRoot )
      {
        throw new ItemIsRootFolderException( targetItem );
      }

      if( ( targetItem.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
      {
        throw new ItemIsReadOnlyException( targetItem );
      }

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        using( new AutoBatchUpdate( targetItem.BatchUpdateable, events, userData ) )
        {
          session.OnNewItemToProcess( this, targetItem );
          ItemPair currentPair;

          do
          {
            currentPair = session.GetNextItemPair( false );
            if( currentPair != null )
            {
              currentPair.current.DoApplyPropertiesTo( session, currentPair.target );
            }
          } while( currentPair != null );
        }
      }
      catch( System.Exception ex )
      {
        if( PrepareException( this, ref ex ) )
        {
          throw;
        }
        throw ex;
      }
    }

    #endregion

    #region Protected Members

    /// <summary>
    /// Only supported values are filled; the rest stay null. DoSetMetadata then leaves the matching
    /// target values unchanged.
    /// </summary>
    protected virtual void DoGetMetadata(
      FileSystemEventsSession session,
      FileSystemItem targetItem,
      ref DateTime? creationDateTime,
      ref DateTime? lastWriteDateTime,
      ref DateTime? lastAccessDateTime,
      ref FileAttributes? attributes,
      ref object extraMetadata )
    {
      if( this.HasCreationDateTime )
      {
        creationDateTime = this.CreationDateTime;
      }

      if( this.HasLastWriteDateTime )
      {
        lastWriteDateTime = this.LastWriteDateTime;
      }

      if( this.HasLastAccessDateTime )
      {
        lastAccessDateTime = this.LastAccessDateTime;
      }

      if( this.HasAttributes )
      {
        attributes = this.Attributes;
      }
    }

    protected virtual void DoSetMetadata(
      FileSystemEventsSession session,
      FileSystemItem sourceItem,
      DateTime? creationDateTime,
      DateTime? lastWriteDateTime,
      DateTime? lastAccessDateTime,
      FileAttributes? attributes,
      object extraMetadata )
    {
      // MinValue is skipped because unsupported date getters return it as a placeholder.
      // FileSystemNotSupportedException is swallowed so a target lacking one field still receives
      // the others. Any other exception propagates.
      if( creationDateTime.HasValue &&
        ( creationDateTime.HasValue == false || creationDateTime.GetValueOrDefault() != DateTime.MinValue ) )
      {
        try
        {
          this.CreationDateTime = creationDateTime.Value;
        }
        catch( FileSystemNotSupportedException )
        {
        }
      }

      if( lastWriteDateTime.HasValue &&
        ( lastWriteDateTime.HasValue == false || lastWriteDateTime.GetValueOrDefault() != DateTime.MinValue ) )
      {
        try
        {
          this.LastWriteDateTime = lastWriteDateTime.Value;
        }
        catch( FileSystemNotSupportedException )
        {
        }
      }

      if( lastAccessDateTime.HasValue &&
        ( lastAccessDateTime.HasValue == false || lastAccessDateTime.GetValueOrDefault() != DateTime.MinValue ) )
      {
        try
        {
          this.LastAccessDateTime = lastAccessDateTime.Value;
        }
        catch( FileSystemNotSupportedException )
        {
        }
      }

      // Attributes are applied after the dates because the date setters refuse read-only items.
      // Copying a ReadOnly attribute first would make them throw ItemIsReadOnlyException.
      if( attributes.HasValue )
      {
        try
        {
          this.Attributes = attributes.Value;
        }
        catch( FileSystemNotSupportedException )
        {
        }
      }
    }

    /// <summary>
    /// Returns the char array containing the chars that cannot be used
    /// in a folder/file name.
    /// </summary>
    protected virtual char[] InvalidChars
    {
      get
      {
        return System.IO.Path.GetInvalidPathChars();
      }
    }

    protected virtual IBatchUpdateable BatchUpdateable
    {
      // This is null when the root does not implement IBatchUpdateable.
      get { return this.RootFolder as IBatchUpdateable; }
    }

    protected virtual bool DoHasAttributes
    {
      get
      {
        // By default a root holds no attributes or dates. Its Attributes therefore read as
        // Directory, and its dates read as MinValue.
        if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
          return false;

        return true;
      }
    }

    protected virtual bool DoHasCreationDateTime
    {
      get
      {
        if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
          return false;

        return true;
      }
    }

    protected virtual bool DoHasLastWriteDateTime
    {
      get
      {
        if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
          return false;

        return true;
      }
    }

    protected virtual bool DoHasLastAccessDateTime
    {
      get
      {
        if( this is AbstractFolder && ( (AbstractFolder)this ).IsRoot )
          return false;

        return true;
      }
    }

    /// <summary>
    /// The base accepts any date, and a subclass with a limited range can override this to throw.
    /// </summary>
    protected virtual void EnsureDateIsValid( System.DateTime value )
    {
    }

    // Summary:
    // Called by ListMoveToCore once by item pairs.
    protected virtual void DoMoveTo( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles )
    {
      // A move is a copy followed by a delete of the source. A folder that still holds items after
      // the copy is kept.
      this.DoCopyTo( session, destination, replaceExistingFiles );

      bool deleteSourceItem = true;
      if( this is AbstractFolder )
      {
        AbstractFolder folder = (AbstractFolder)this;
        if( folder.GetItems( false ).Length != 0 )
          deleteSourceItem = false;
      }

      if( deleteSourceItem )
      {
        try
        {
          this.DoDelete( session );
        }
        catch( System.Exception ex )
        {
          // Wrapping marks that the copy already succeeded, so ListMoveToCore retries only the
          // delete.
          throw new ItemFailToDeleteException( this, ex );
        }
      }
    }

    protected virtual void DoApplyPropertiesFrom( FileSystemEventsSession session, FileSystemItem sourceItem )
    {
    }

    protected virtual void DoApplyPropertiesTo( FileSystemEventsSession session, FileSystemItem targetItem )
    {
      DefaultMethodImplementations.DoApplyPropertiesTo( session, this, targetItem );
    }

    protected virtual void BuildListForCreate( FileSystemEventsSession session )
    {
      // Queue every missing item, from the first existing ancestor down to this item.
      var list = new List<FileSystemItem>();
      // Walks up to the first existing ancestor, inserting each item at the front so parents are
      // queued before children. With only \a existing, creating \a\b\c queues b, then c. The
      // do-while always queues this item even when it exists.
      var item = this;
      do
      {
        // Reaching the root means no ancestor exists, and a root cannot be created. Because of
        // this check, ParentFolder is never requested from the root here.
        if( item is AbstractFolder && ( (AbstractFolder)item ).IsRoot )
        {
          throw new ItemIsRootFolderException( "An attempt was made to create a root folder. If the root folder is a removable drive, make sure a disk is inserted.", item );
        }
        list.Insert( 0, item );
        item = item.ParentFolder;

      } while( item.Exists == false );

      foreach( var currentItem in list )
      {
        session.OnNewItemToProcess( currentItem, null );
      }
    }

    // Summary: Performs create for one session. Intended for internal use,
    // primarily.
    internal void BuildAndListCreate( FileSystemEventsSession session )
    {
      // The whole create, both building the list and creating the items, runs inside one batch on
      // this item's root.
      using( new AutoBatchUpdate( this.BatchUpdateable, session.Events, session.UserData ) )
      {
        this.BuildListForCreate( session );
        this.ListCreate( session );
      }
    }

    // Summary:
    // A method to wrap provider exceptions as information management
    // exceptions.
    protected static Boolean PrepareException( Xceed.FileSystem.FileSystemItem item, ref System.Exception except )
    {
      // Returns true when the caught exception may be rethrown unchanged, so callers use "throw;"
      // and keep its stack. Returns false after replacing it with a FileSystemInternalException
      // wrapper, which callers then throw through "throw ex".
      bool retval = true;

      var fsEx = except as FileSystemException;
      if( fsEx != null )
      {
        // Item is filled only when missing. An exception raised deeper in a tree already names the
        // item that failed, and outer callers must not overwrite it.
        if( fsEx.Item == null )
          fsEx.Item = item;

        return retval;
      }

      bool isPublicException;
      // With an item, the type's IsPublicException override decides what may surface. Without one,
      // the shared filter decides.
      if( item != null )
        isPublicException = item.IsPublicException( except );
      else
        isPublicException = ExceptionFilter.IsPublicException( except );

      if( !isPublicException )
      {
        retval = false;

        except = new FileSystemInternalException( item, except );
      }

      return retval;
    }

    protected virtual bool IsPublicException( System.Exception exception )
    {
      return ExceptionFilter.IsPublicException( exception );
    }

    #endregion

    #region Fields

    // Summary:
    //     Represents a folder separator.
    public static readonly string FolderSeparator;

    // Summary:
    //     Represents the alternate folder separator.
    public static readonly string AltFolderSeparator;

    #endregion

    #region Abstract Members

    protected abstract string DoName { get; set; }

    protected abstract string DoFullName { get; }

    protected abstract FileAttributes DoAttributes { get; set; }

    protected abstract DateTime DoCreationDateTime { get; set; }

    protected abstract DateTime DoLastWriteDateTime { get; set; }

    protected abstract DateTime DoLastAccessDateTime { get; set; }

    protected abstract AbstractFolder DoParentFolder { get; }

    protected abstract AbstractFolder DoRootFolder { get; }

    protected abstract bool DoExists { get; }

    protected abstract void DoRefresh( FileSystemEventsSession session );

    protected internal abstract void DoCreate( FileSystemEventsSession session );

    protected internal abstract void DoDelete( FileSystemEventsSession session );

    protected abstract void DoCopyTo( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles );

    public abstract bool IsSameAs( FileSystemItem target );

    protected abstract bool IsPathRooted( string path );

    protected internal abstract void BuildList( FileSystemEventsSession session, FileSystemItem destination, bool forward, bool recursive, bool includeFolders, Filter[] filters );

    #endregion

    #region Nested types

    internal static class DefaultMethodImplementations
    {

      internal static void DoApplyPropertiesTo( FileSystemEventsSession session, FileSystemItem sourceItem, FileSystemItem targetItem )
      {
        // A missing source or target makes this a silent no-op.
        if( sourceItem == null ||
          targetItem == null )
        {
          return;
        }

        // All values start as null; only what the source supports gets filled.
        FileAttributes? attributes = new FileAttributes?();
        DateTime? creationDateTime = new DateTime?();
        DateTime? lastWriteDateTime = new DateTime?();
        DateTime? lastAccessDateTime = new DateTime?();
        Object extraMetadata = null;

        sourceItem.DoGetMetadata( session, targetItem, ref creationDateTime, ref lastWriteDateTime, ref lastAccessDateTime, ref attributes, ref extraMetadata );
        targetItem.DoSetMetadata( session, sourceItem, creationDateTime, lastWriteDateTime, lastAccessDateTime, attributes, extraMetadata );
      }

    }

    #endregion

    #region Constructors

    static FileSystemItem()
    {
      // The separators are kept as one-character strings, "\" and "/" on Windows; on Unix both are
      // "/".
      FileSystemItem.FolderSeparator = System.IO.Path.DirectorySeparatorChar.ToString();
      FileSystemItem.AltFolderSeparator = System.IO.Path.AltDirectorySeparatorChar.ToString();
    }

    #endregion

  }
}
