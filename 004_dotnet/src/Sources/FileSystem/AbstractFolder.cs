/*
 * Implements the folder operations shared by every kind of folder in the file system: resolving
 * relative paths to child files and folders, listing contents, creating items, and copying and
 * moving. Overloads without events pass FileSystemEvents.Empty. Each overload with events opens a
 * session and routes failures through the session's handlers, which can retry, skip or throw, and
 * then through PrepareException. Derived classes supply DoGetChildItems, DoGetFile and
 * DoGetFolder, and path resolution and listing call them one folder at a time. Copy and move first
 * queue work in the session through BuildList, then run that work inside batch updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xceed.Utils.Exceptions;

namespace Xceed.FileSystem
{
  public abstract class AbstractFolder : FileSystemItem
  {
    #region IsRoot Public Property
    public bool IsRoot
    {
      get
      {
        try
        {
          return DoIsRoot;
        }
        catch( Exception ex )
        {
          // PrepareException may replace ex. When it returns true the original exception is
          // rethrown with its stack; otherwise the possibly replaced exception is thrown. Every
          // public method here ends with the same pattern.
          if( PrepareException( this, ref ex ) )
            throw;
          throw ex;
        }
      }
    }

    /// <summary>
    /// Derived classes may override this to compute root status. The default returns m_isRoot,
    /// which stays false unless a derived class sets it.
    /// </summary>
    protected virtual bool DoIsRoot
    {
      get
      {
        return m_isRoot;
      }
    }

    protected bool m_isRoot;
    #endregion

    #region CreateFile Public Methods
    public AbstractFile CreateFile( string relativeName, bool replaceIfExists )
    {
      return CreateFile( FileSystemEvents.Empty, null, relativeName, replaceIfExists );
    }

    /// <summary>
    /// The name is resolved first, so an invalid name fails before any session or batch update
    /// starts. An existing file is an error unless replaceIfExists is set. When replacing, a failed
    /// delete goes to the session handler, which can retry the delete or throw; any other answer
    /// returns null and creates nothing.
    /// </summary>
    public AbstractFile CreateFile( FileSystemEvents events, object userData, string relativeName, bool replaceIfExists )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      AbstractFile item = this.GetFile( relativeName );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        session.CurrentItem = this;

        // Puts the delete and the create in one batch update of this folder, which ends when the
        // block is left, including by return or throw.
        using( new AutoBatchUpdate( BatchUpdateable, events, userData ) )
        {
          if( item.Exists )
          {
            if( !replaceIfExists )
              throw new ItemAlreadyExistsException( item );

            bool retry = false;

            do
            {
              try
              {
                item.DoDelete( session );
              }
              catch( Exception ex )
              {
                ItemExceptionAction action = session.OnException( ex );

                if( action == ItemExceptionAction.Throw )
                  throw;

                retry = ( action == ItemExceptionAction.Retry );
                if( !retry )
                  return null;
              }

            } while( retry );

          }

          item.Create( session.Events, session.UserData );
          return item;
        }
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        throw ex;
      }
    }
    #endregion

    #region CreateFolder Public Methods
    public AbstractFolder CreateFolder( string relativeName )
    {
      return CreateFolder( FileSystemEvents.Empty, null, relativeName );
    }

    /// <summary>
    /// Unlike CreateFile, an existing folder is returned as is with no error; only a missing folder
    /// is created.
    /// </summary>
    public AbstractFolder CreateFolder( FileSystemEvents events, object userData, string relativeName )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      AbstractFolder folder = this.GetFolder( relativeName );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        session.CurrentItem = this;

        using( new AutoBatchUpdate( BatchUpdateable, events, userData ) )
        {
          if( folder.Exists )
            return folder;

          folder.Create( session.Events, session.UserData );

          return folder;
        }
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        throw ex;
      }
    }
    #endregion

    #region GetFile Public Methods
    public AbstractFile GetFile( string relativeName )
    {
      return GetFile( FileSystemEvents.Empty, null, relativeName );
    }

    /// <summary>
    /// Resolves a relative name to a file object, which need not exist. Validation and resolution
    /// run inside a loop. On any failure, the session's path handler gets the exception and the
    /// name by reference, so it can supply a corrected name and answer Retry; an answer other than
    /// Throw or Retry returns null.
    /// </summary>
    public AbstractFile GetFile( FileSystemEvents events, object userData, string relativeName )
    {
      AbstractFile returnedFile = null;

      if( events == null )
        throw new ArgumentNullException( "events" );

      // Null is rejected up front, outside the retry loop, so the path handler never sees it.
      if( relativeName == null )
        throw new ArgumentNullException( "relativeName" );

      string invalidRelativeName = relativeName;

      FileSystemEventsSession session = events.CreateSession( this, userData );

      bool retry;

      do
      {
        retry = false;

        // Each pass restarts from the name last set by the handler, not from the trimmed copy.
        relativeName = invalidRelativeName;

        try
        {
          // Inital checks before GetFile
          relativeName = relativeName.TrimEnd();

          if( relativeName.Length == 0 )
            throw new ArgumentException( "The relative name is empty or contains only whitespace.", "relativeName" );

          int invalidCharsIndex;

          // The inner exception carries the index of the first invalid character, so a name whose
          // fourth character is in InvalidChars reports index 3.
          if( ( invalidCharsIndex = relativeName.IndexOfAny( InvalidChars ) ) != -1 )
          {
            Exception innerException = new InvalidCharacterInPathException( relativeName, invalidCharsIndex, InvalidChars, this );

            ThrowException.ThrowArgumentException( "The relative name contains invalid characters.", "relativeName", innerException );
          }

          // Unlike GetFolder, this refuses a trailing separator, because no file name would
          // remain.
          if( relativeName.EndsWith( FolderSeparator ) )
            throw new ArgumentException( "The relative name specifies a folder without a file name.", "relativeName" );

          if( IsPathRooted( relativeName ) == true )
            throw new ArgumentException( "The relative name cannot be an absolute path.", "relativeName" );

          session.CurrentItem = this;

          // Resolution is bracketed as a sub-operation of the events object, and the finally keeps
          // Begin and End paired when resolution throws.
          events.BeginSubOperation();

          try
          {
            returnedFile = GetFileFromRelativeName( session, relativeName );
          }
          finally
          {
            events.EndSubOperation();
          }
        }
        catch( Exception ex )
        {
          ItemExceptionAction action = session.OnPathException( ex, typeof( AbstractFile ), ref invalidRelativeName );

          if( action == ItemExceptionAction.Throw )
          {
            if( PrepareException( this, ref ex ) )
              throw;
            throw ex;
          }

          retry = ( action == ItemExceptionAction.Retry );
          if( !retry )
          {
            returnedFile = null;
            break;
          }
        }

      } while( retry );

      return returnedFile;
    }
    #endregion

    #region GetFolder( relativeName ) Public Methods
    public AbstractFolder GetFolder( string relativeName )
    {
      return GetFolder( FileSystemEvents.Empty, null, relativeName );
    }

    /// <summary>
    /// Uses the same validation and retry loop as GetFile, except that a trailing separator is
    /// accepted, so "a\b\" names the folder b.
    /// </summary>
    public AbstractFolder GetFolder( FileSystemEvents events, object userData, string relativeName )
    {
      AbstractFolder returnedFolder = null;

      if( events == null )
        throw new ArgumentNullException( "events" );

      if( relativeName == null )
        throw new ArgumentNullException( "relativeName" );

      string invalidRelativeName = relativeName;

      FileSystemEventsSession session = events.CreateSession( this, userData );

      bool retry;

      do
      {
        retry = false;

        relativeName = invalidRelativeName;

        try
        {
          // Inital checks before GetFolder
          relativeName = relativeName.TrimEnd();

          if( relativeName.Length == 0 )
            throw new ArgumentException( "The relative name is empty or contains only whitespace.", "relativeName" );

          int invalidCharsIndex;

          if( ( invalidCharsIndex = relativeName.IndexOfAny( InvalidChars ) ) != -1 )
          {
            Exception innerException = new InvalidCharacterInPathException( relativeName, invalidCharsIndex, InvalidChars, this );

            ThrowException.ThrowArgumentException( "The relative name contains invalid characters.", "relativeName", innerException );
          }

          if( IsPathRooted( relativeName ) == true )
            throw new ArgumentException( "The relative name cannot be an absolute path.", "relativeName" );

          session.CurrentItem = this;

          events.BeginSubOperation();

          try
          {
            returnedFolder = GetFolderFromRelativeName( session, relativeName );
          }
          finally
          {
            events.EndSubOperation();
          }
        }
        catch( Exception ex )
        {
          ItemExceptionAction action = session.OnPathException( ex, typeof( AbstractFolder ), ref invalidRelativeName );

          if( action == ItemExceptionAction.Throw )
          {
            if( PrepareException( this, ref ex ) )
              throw;
            throw ex;
          }

          retry = ( action == ItemExceptionAction.Retry );
          if( !retry )
          {
            returnedFolder = null;
            break;
          }
        }

      } while( retry );

      return returnedFolder;
    }
    #endregion

    #region GetFiles Public Methods
    public AbstractFile[] GetFiles( bool recursive, params object[] filters )
    {
      return GetFiles( FileSystemEvents.Empty, null, recursive, filters );
    }

    /// <summary>
    /// When this folder is missing, ItemDoesNotExistException is thrown before the session is
    /// opened. This check sits outside the try, so PrepareException never sees it.
    /// </summary>
    public AbstractFile[] GetFiles( FileSystemEvents events, object userData, bool recursive, params object[] filters )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( !this.Exists )
        throw new ItemDoesNotExistException( this );

      Filter[] items = Filter.GetFiltersFromParams( filters );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        return DoGetFiles( session, recursive, items );
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        throw ex;
      }
    }

    /// <summary>
    /// Lists direct children through GetItems and keeps each file that matches every filter. When
    /// recursive is set, each subfolder is descended unless its Recurse-scope result is Reject.
    /// Results follow child order, with a subfolder's files inserted at that subfolder's position.
    /// </summary>
    protected virtual AbstractFile[] DoGetFiles( FileSystemEventsSession session, bool recursive, Filter[] filters )
    {
      var childItems = this.GetItems( session.Events, session.UserData, false );
      var returnedFileList = new List<AbstractFile>();

      AbstractFolder folder;

      foreach( FileSystemItem item in childItems )
      {
        var newFile = item as AbstractFile;

        if( newFile != null )
        {
          if( Filter.IsItemMatchingAll( item, filters ) )
            returnedFileList.Add( newFile );
        }
        else if( recursive )
        {
          folder = item as AbstractFolder;

          // Should the item be added to a subsequent scan
          if( Filter.IsItemMatchingAll( folder, FilterScope.Recurse, filters ) != FilterResult.Reject )
            returnedFileList.AddRange( folder.DoGetFiles( session, true, filters ) );

        }
      }

      return returnedFileList.ToArray();
    }
    #endregion

    #region GetFolders Public Methods
    public AbstractFolder[] GetFolders( bool recursive, params object[] filters )
    {
      return GetFolders( FileSystemEvents.Empty, null, recursive, filters );
    }

    public AbstractFolder[] GetFolders( FileSystemEvents events, object userData, bool recursive, params object[] filters )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( !this.Exists )
        throw new ItemDoesNotExistException( this );

      Filter[] items = Filter.GetFiltersFromParams( filters );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        return DoGetFolders( session, recursive, items );
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        throw ex;
      }
    }

    /// <summary>
    /// A subfolder's own match and the descent into it are decided separately. A folder that fails
    /// the filters can still be searched, and a matching folder is listed before its own
    /// subfolders.
    /// </summary>
    protected virtual AbstractFolder[] DoGetFolders( FileSystemEventsSession session, bool recursive, Filter[] filters )
    {
      var childItems = this.GetItems( session.Events, session.UserData, false );
      var returnedFolderList = new List<AbstractFolder>();

      AbstractFolder folder;

      foreach( FileSystemItem item in childItems )
      {
        folder = item as AbstractFolder;

        if( folder != null )
        {
          if( Filter.IsItemMatchingAll( folder, filters ) )
            returnedFolderList.Add( folder );

          if( recursive && Filter.IsItemMatchingAll( folder, FilterScope.Recurse, filters ) != FilterResult.Reject )
          {
            returnedFolderList.AddRange( folder.DoGetFolders( session, true, filters ) );
          }
        }
      }

      return returnedFolderList.ToArray();
    }
    #endregion

    #region GetItems Public Methods
    public FileSystemItem[] GetItems( bool recursive )
    {
      return GetItems( FileSystemEvents.Empty, null, recursive );
    }

    /// <summary>
    /// DoGetItems is retried while the session handler answers Retry. Any answer other than Throw
    /// or Retry ends the loop and returns an empty array rather than null.
    /// </summary>
    public FileSystemItem[] GetItems( FileSystemEvents events, object userData, bool recursive )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        bool retry = false;

        do
        {
          retry = false;

          try
          {
            return DoGetItems( session, recursive );
          }
          catch( Exception ex )
          {
            ItemExceptionAction action = session.OnException( ex );

            if( action == ItemExceptionAction.Throw )
              throw;

            retry = ( action == ItemExceptionAction.Retry );
          }
        } while( retry );

        return new FileSystemItem[ 0 ];
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        throw ex;
      }
    }

    /// <summary>
    /// When recursive is set, all direct children come first, followed by each subfolder's
    /// descendants in child order. For children [f1, d1, f2] where d1 holds g, the result is [f1,
    /// d1, f2, g]. Each folder visited is reported through OnScanningFolder before its children are
    /// read.
    /// </summary>
    protected virtual FileSystemItem[] DoGetItems( FileSystemEventsSession session, bool recursive )
    {
      if( !Exists )
        throw new ItemDoesNotExistException( this );

      session.OnScanningFolder( this );

      FileSystemItem[] childItems = DoGetChildItems( session );

      if( recursive )
      {
        var itemList = new List<FileSystemItem>();

        itemList.AddRange( childItems );

        foreach( FileSystemItem item in childItems )
        {
          if( item is AbstractFolder )
            itemList.AddRange( ( ( AbstractFolder )item ).DoGetItems( session, true ) );
        }

        return itemList.ToArray();
      }

      return childItems;
    }
    #endregion

    #region CopyTo Public Methods
    /// <summary>
    /// The file-only variants pass includeFolders as false, so folders are never queued; they are
    /// only walked when recursive is set.
    /// </summary>
    public void CopyFilesTo( AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles, params object[] filters )
    {
      FileSystemEvents events = FileSystemEvents.Empty;

      CopyItemsTo( events, null, destinationFolder, recursive, false, replaceExistingFiles, filters );
    }

    public void CopyFilesTo( FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles, params object[] filters )
    {
      CopyItemsTo( events, userData, destinationFolder, recursive, false, replaceExistingFiles, filters );
    }

    public void CopyItemsTo( AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles, params object[] filters )
    {
      FileSystemEvents events = FileSystemEvents.Empty;

      CopyItemsTo( events, null, destinationFolder, recursive, true, replaceExistingFiles, filters );
    }

    public void CopyItemsTo( FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles, params object[] filters )
    {
      CopyItemsTo( events, userData, destinationFolder, recursive, true, replaceExistingFiles, filters );
    }

    /// <summary>
    /// BuildList fills the session with source and destination pairs in forward order, so each
    /// folder comes before its contents. ListCopyTo then processes those pairs inside one batch
    /// update of the destination.
    /// </summary>
    protected void CopyItemsTo( FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool recursive, bool includeFolders, bool replaceExistingFiles, params object[] filters )
    {
      if( destinationFolder == null )
        throw new ArgumentNullException( "destinationFolder" );

      if( events == null )
        throw new ArgumentNullException( "events" );

      Filter[] items = Filter.GetFiltersFromParams( filters );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        this.BuildList( session, destinationFolder, true, recursive, includeFolders, items );

        using( new AutoBatchUpdate( destinationFolder.BatchUpdateable, events, userData ) )
        {
          // Checked inside the batch, so even an empty copy begins and ends a destination batch
          // update.
          if( session.IsEmpty )
            return;

          ListCopyTo( session, replaceExistingFiles );
        }
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        throw ex;
      }
    }

    /// <summary>
    /// Copying a folder only creates the destination and applies this folder's properties to it;
    /// BuildList queues the contents as separate items. When the destination already exists,
    /// nothing happens, not even the property update.
    /// </summary>
    protected override void DoCopyTo( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles )
    {
      if( !this.Exists )
        throw new ItemDoesNotExistException( this );

      if( !destination.Exists )
      {
        FileSystemEvents events = session.Events;

        events.BeginSubOperation();

        try
        {
          destination.Create( events, session.UserData );
        }
        finally
        {
          events.EndSubOperation();
        }

        events.BeginSubOperation();

        try
        {
          ApplyPropertiesTo( session.Events, session.UserData, destination );
        }
        finally
        {
          events.EndSubOperation();
        }
      }
    }
    #endregion

    #region MoveTo Public Methods
    public void MoveFilesTo( AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles, params object[] filters )
    {
      FileSystemEvents events = FileSystemEvents.Empty;

      MoveItemsTo( events, null, destinationFolder, recursive, false, replaceExistingFiles, filters );
    }

    public void MoveFilesTo( FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles, params object[] filters )
    {
      MoveItemsTo( events, userData, destinationFolder, recursive, false, replaceExistingFiles, filters );
    }

    public void MoveItemsTo( AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles, params object[] filters )
    {
      FileSystemEvents events = FileSystemEvents.Empty;

      MoveItemsTo( events, null, destinationFolder, recursive, true, replaceExistingFiles, filters );
    }

    public void MoveItemsTo( FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles, params object[] filters )
    {
      MoveItemsTo( events, userData, destinationFolder, recursive, true, replaceExistingFiles, filters );
    }

    /// <summary>
    /// Works like CopyItemsTo, but BuildList runs in reverse order, so each folder is queued after
    /// its contents, and both source and destination are batch updated.
    /// </summary>
    protected void MoveItemsTo( FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool recursive, bool includeFolders, bool replaceExistingFiles, params object[] filters )
    {
      if( destinationFolder == null )
        throw new ArgumentNullException( "destinationFolder" );

      if( events == null )
        throw new ArgumentNullException( "events" );

      Filter[] items = Filter.GetFiltersFromParams( filters );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        this.BuildList( session, destinationFolder, false, recursive, includeFolders, items );

        // Nested usings dispose in reverse order, so the destination batch ends before the source
        // batch.
        using( new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        using( new AutoBatchUpdate( destinationFolder.BatchUpdateable, events, userData ) )
        {
          if( session.IsEmpty )
            return;

          ListMoveTo( session, replaceExistingFiles );
        }
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        throw ex;
      }
    }
    #endregion

    #region Utility Methods 

    #region CreateTempFile Public Methods
    /// <summary>
    /// Draws GUID names ending in .tmp until one names a missing file, then creates that file. A
    /// failing Create is reported as a non-unique name, with the cause wrapped inside.
    /// </summary>
    public AbstractFile CreateTempFile()
    {
      AbstractFile file = this.GetFile( Guid.NewGuid().ToString() + ".tmp" );

      while( file.Exists )
      {
        file = this.GetFile( Guid.NewGuid().ToString() + ".tmp" );
      }

      try
      {
        file.Create();
      }
      catch( Exception ex )
      {
        throw new FileSystemInternalException( "Generated temporary filename was not unique.", file, ex );
      }

      return file;
    }
    #endregion

    /// <summary>
    /// Derived classes implement this to read this folder's direct children; DoGetItems calls it
    /// after checking that the folder exists.
    /// </summary>
    protected abstract FileSystemItem[] DoGetChildItems( FileSystemEventsSession session );

    /// <summary>
    /// Resolves a single name segment within this folder; the path walkers below call it one level
    /// at a time.
    /// </summary>
    protected abstract AbstractFile DoGetFile( FileSystemEventsSession session, string fileName );
    protected abstract AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName );

    /// <summary>
    /// Walks the name one segment at a time. A leading separator restarts at the root, ".\" stays
    /// here, and "..\" moves to the parent. Otherwise the first segment is resolved with
    /// DoGetFolder and the rest is passed to that child. For "a\..\b.txt", this folder resolves a,
    /// a sends "b.txt" back up to its parent, and DoGetFile runs there.
    /// </summary>
    private AbstractFile GetFileFromRelativeName( FileSystemEventsSession session, string relativeName )
    {
      // Normalizes alternate separators, so the prefix checks below only need to test
      // DirectorySeparatorChar.
      relativeName = relativeName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // "\Dir1\..."
      if( relativeName.StartsWith( FolderSeparator ) )
        return RootFolder.GetFileFromRelativeName( session, relativeName.Remove( 0, FolderSeparator.Length ) );

      // ".\..."
      if( relativeName.StartsWith( "." + Path.DirectorySeparatorChar ) )
        return GetFileFromRelativeName( session, relativeName.Remove( 0, ( @".".Length + FolderSeparator.Length ) ) );

      // "..\..."
      if( relativeName.StartsWith( ".." + Path.DirectorySeparatorChar ) )
      {
        // A ".." above a folder with no parent is an error; it does not stay at the current level.
        if( ParentFolder == null )
          throw new FileSystemException( "GetFile was called with a relative name referring to the folder's parent (\"..\") on a folder that has no parent.", this );

        return ParentFolder.GetFileFromRelativeName( session, relativeName.Remove( 0, ( @"..".Length + FolderSeparator.Length ) ) );
      }

      // "..."
      string directoryName = string.Empty;

      directoryName = Xceed.Utils.Paths.Path.GetDirectoryNameSimple( relativeName );

      // We're dealing with a file located in a subfolder
      if( directoryName.Length != 0 )
      {
        // Appending a separator guarantees that IndexOf below finds one, so Substring returns the
        // first segment.
        directoryName = ( directoryName.EndsWith( FolderSeparator ) ) ? directoryName : directoryName + Path.DirectorySeparatorChar;

        string currentDirectory = directoryName.Substring( 0, directoryName.IndexOf( Path.DirectorySeparatorChar ) );

        // Strips the first segment and its separator from the full name, so "a\b\c.txt" leaves
        // "b\c.txt".
        string childRelativeName = relativeName.Remove( 0, relativeName.IndexOf( Path.DirectorySeparatorChar ) + 1 );

        // Scanning is not reported for this folder when the remainder leaves the child again
        // through "..\" or a root prefix. The folder that finally resolves the rest reports it
        // instead.
        if( !childRelativeName.StartsWith( ".." + Path.DirectorySeparatorChar ) && !childRelativeName.StartsWith( FolderSeparator ) )
          session.OnScanningFolder( this );

        AbstractFolder childFolder = DoGetFolder( session, currentDirectory );

        return childFolder.GetFileFromRelativeName( session, childRelativeName );
      }
      else
      {
        session.OnScanningFolder( this );

        // We're dealing with the file
        return DoGetFile( session, relativeName );
      }
    }

    /// <summary>
    /// Follows the same walk as GetFileFromRelativeName, but first forces the name to end in a
    /// separator and resolves the last segment with DoGetFolder. For "a\b", the name becomes
    /// "a\b\", a is resolved here, and a receives "b\". That remainder is empty, so b is trimmed
    /// and resolved inside a.
    /// </summary>
    private AbstractFolder GetFolderFromRelativeName( FileSystemEventsSession session, string relativeName )
    {
      relativeName = relativeName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // "\..."
      if( relativeName.StartsWith( FolderSeparator ) )
        return RootFolder.GetFolderFromRelativeName( session, relativeName.Remove( 0, FolderSeparator.Length ) );

      // ".\..."
      if( relativeName.StartsWith( "." + Path.DirectorySeparatorChar ) )
        return GetFolderFromRelativeName( session, relativeName.Remove( 0, ( @".".Length + FolderSeparator.Length ) ) );

      // "..\..."
      if( relativeName.StartsWith( ".." + Path.DirectorySeparatorChar ) )
      {
        if( ParentFolder == null )
          throw new FileSystemException( "GetFolder was called with a relative name referring to the folder's parent (\"..\") on a folder that has no parent.", this );

        return ParentFolder.GetFolderFromRelativeName( session, relativeName.Remove( 0, ( @"..".Length + FolderSeparator.Length ) ) );
      }

      relativeName = ( relativeName.EndsWith( FolderSeparator ) ) ? relativeName : relativeName + Path.DirectorySeparatorChar;

      string childRelativeName = relativeName.Remove( 0, relativeName.IndexOf( Path.DirectorySeparatorChar ) + 1 );

      // "..."
      if( childRelativeName.Length != 0 )
      {
        string currentDirectory = relativeName.Substring( 0, relativeName.IndexOf( Path.DirectorySeparatorChar ) );

        if( !childRelativeName.StartsWith( ".." + Path.DirectorySeparatorChar ) && !childRelativeName.StartsWith( FolderSeparator ) )
          session.OnScanningFolder( this );

        AbstractFolder childFolder = DoGetFolder( session, currentDirectory );

        return childFolder.GetFolderFromRelativeName( session, childRelativeName );
      }
      else
      {
        relativeName = relativeName.TrimEnd( Path.DirectorySeparatorChar );

        session.OnScanningFolder( this );

        return DoGetFolder( session, relativeName );
      }
    }
    #endregion

    #region BuildList Methods 
    /// <summary>
    /// Queues work for copy and move into the session through OnNewItemToProcess, pairing each
    /// source item with the item of the same name in the destination. Forward order queues this
    /// folder, then its files, then its subfolders; reverse order queues subfolders, then files,
    /// then this folder last. A null destination queues items with no target, and a lookup that
    /// returns null skips that item and its whole subtree.
    /// </summary>
    protected internal override void BuildList( FileSystemEventsSession session, FileSystemItem destination, bool forward, bool recursive, bool includeFolders, Filter[] filters )
    {
      var events = session.Events;
      var userData = session.UserData;
      // Reads direct children only; recursion happens through the BuildList calls below, so each
      // level reads its own children.
      var childItems = this.GetItems( events, userData, false );
      // The cast throws when destination is a non-folder item. A null destination casts to null
      // and is only dereferenced in the branches that check for non-null.
      var destinationFolder = ( AbstractFolder )destination;

      if( forward )
      {
        #region Process parent folder or not
        // This folder is queued only when it matches all filters, but its children are examined
        // either way.
        if( includeFolders )
        {
          var isItemInScaneSpace = Filter.IsItemMatchingAll( this, filters );

          if( isItemInScaneSpace )
            session.OnNewItemToProcess( this, destination );
        }
        #endregion

        #region Process Children Items

        #region Copy out files
        foreach( FileSystemItem item in childItems )
        {
          if( item is AbstractFile )
          {
            if( destination != null )
            {
              var name = item.Name;

              var destinationFile = destinationFolder.GetFile( events, userData, name );

              if( destinationFile != null )
              {
                // Each file gets its own BuildList with the same filters. Its destination is
                // looked up by name through GetFile, which does not require the file to exist yet.
                item.BuildList( session, destinationFile, false, false, false, filters );
              }
            }
            else
            {
              item.BuildList( session, null, false, false, false, filters );
            }
          }
        }
        #endregion

        #region Copy out folders
        foreach( FileSystemItem item in childItems )
        {
          if( item is AbstractFolder )
          {
            if( recursive )
            {
              // A Reject result from the Recurse-scope check prunes the subfolder entirely. Any
              // other result descends into it, and the subfolder decides whether to queue itself.
              if( Filter.IsItemMatchingAll( item, FilterScope.Recurse, filters ) != FilterResult.Reject )
              {
                if( destination != null )
                {
                  var name = item.Name;

                  var destinationFolder1 = destinationFolder.GetFolder( events, userData, name );

                  if( destinationFolder1 != null )
                  {
                    item.BuildList( session, destinationFolder1, true, true, includeFolders, filters );
                  }
                }
                else
                {
                  item.BuildList( session, null, true, true, includeFolders, filters );
                }
              }
            }
            else if( includeFolders && Filter.IsItemMatchingAll( item, filters ) )
            {
              if( destination != null )
              {
                var name = item.Name;

                var destinationFolder1 = destinationFolder.GetFolder( events, userData, name );

                if( destinationFolder1 != null )
                {
                  session.OnNewItemToProcess( item, destinationFolder1 );
                }
              }
              else
              {
                session.OnNewItemToProcess( item, null );
              }
            }
          }
        }
        #endregion

        #endregion

      }
      else
      {
        #region Copy Out Folders
        // Subfolders are handled before files, so their contents are queued ahead of this folder's
        // files and ahead of this folder itself.
        foreach( FileSystemItem item in childItems )
        {
          if( item is AbstractFolder )
          {
            if( recursive )
            {
              if( Filter.IsItemMatchingAll( item, FilterScope.Recurse, filters ) == FilterResult.Reject )
                continue;

              if( destination != null )
              {
                var name = item.Name;

                var destinationFolder2 = destinationFolder.GetFolder( events, userData, name );

                if( destinationFolder2 != null )
                {
                  item.BuildList( session, destinationFolder2, false, true, includeFolders, filters );
                }
              }
              else
              {
                item.BuildList( session, null, false, true, includeFolders, filters );
              }
            }
            else if( includeFolders && Filter.IsItemMatchingAll( item, filters ) )
            {
              if( destination != null )
              {
                var name = item.Name;

                var destinationFolder2 = destinationFolder.GetFolder( events, userData, name );

                if( destinationFolder2 != null )
                {
                  session.OnNewItemToProcess( item, destinationFolder2 );
                }
              }
              else
              {
                session.OnNewItemToProcess( item, null );
              }
            }
          }
        }
        #endregion

        #region Copy Out Files
        foreach( FileSystemItem item in childItems )
        {
          if( item is AbstractFile )
          {
            if( destination != null )
            {
              var name = item.Name;

              var destinationFile = destinationFolder.GetFile( events, userData, name );

              if( destinationFile != null )
              {
                item.BuildList( session, destinationFile, false, false, false, filters );
              }
            }
            else
            {
              item.BuildList( session, null, false, false, false, filters );
            }
          }
        }
        #endregion

        #region Copy Out Parent
        // Queued last, so in a move this folder comes after everything inside it.
        if( includeFolders )
        {
          if( Filter.IsItemMatchingAll( this, filters ) == true )
            session.OnNewItemToProcess( this, destination );
        }
        #endregion

      }
    }
    #endregion
  }
}
