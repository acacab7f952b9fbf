/*
 * Works on a disk folder through an IDirectoryInfo obtained from an IIOHandler, falling back to
 * DiskFile.DefaultIOHandler when none is given. The path constructor normalizes and checks the
 * name and lets a FileSystemEvents session decide whether to retry after a failure.
 * SetDirectoryInfo then caches the full name, the name and the root flag that the Do overrides
 * return. Attribute and date getters refresh the info first and report defaults for a missing
 * folder, while the setters throw ItemDoesNotExistException. Child, parent and root items come
 * from the virtual Create*Instance methods, which pass the same handler along.
 */
using System;
using System.IO;
using Xceed.FileSystem.IO;
using Xceed.Utils.Strings;
using Xceed.Utils.Exceptions;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Represents a physical disk folder.
  /// </summary>
  public class DiskFolder : AbstractFolder
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DiskFolder"/> class.
    /// </summary>
    /// <param name="folderName">A string containing the full path of the target folder.</param>

    public DiskFolder( string folderName ) : this( FileSystemEvents.Empty, null, folderName )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiskFolder"/> class.
    /// </summary>
    /// <param name="events">An instance of class <see cref="FileSystemEvents"/> defining the actions to perform on some <see cref="FileSystemItem"/> events.</param>
    /// <param name="userData">A <b>System.Object</b> defining the object to associate with the current item.</param>
    /// <param name="folderName">A string containing the full path of the target folder.</param>

    public DiskFolder( FileSystemEvents events, object userData, string folderName ) : this( events, userData, folderName, null )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiskFolder"/> class.
    /// </summary>
    /// <param name="events">An instance of class <see cref="FileSystemEvents"/> defining the actions to perform on some <see cref="FileSystemItem"/> events.</param>
    /// <param name="userData">A <b>System.Object</b> defining the object to associate with the current item.</param>
    /// <param name="folderName">A string containing the full path of the target folder.</param>
    /// <param name="ioHandler">The IO handler.</param>
    protected internal DiskFolder( FileSystemEvents events, object userData, string folderName, IIOHandler ioHandler )
    {
      if( folderName == null )
        throw new ArgumentNullException( "folderName" );

      if( events == null )
        throw new ArgumentNullException( "events" );

      // Kept as given, possibly null. IOHandler resolves the default on each use, and child items
      // receive the same null, so they follow the default too.
      m_ioHandler = ioHandler;

      // One session serves every retry of the loop below.
      FileSystemEventsSession session = events.CreateSession( this, userData );

      // OnPathException may replace orgFolderName through ref, and each pass restarts the
      // normalization from it.
      string orgFolderName = folderName;
      bool retry = false;

      do
      {
        folderName = orgFolderName;
        retry = false;

        try
        {
          // Only trailing whitespace is trimmed. An all-blank name becomes empty and, like every
          // failure in this try, goes to the session.
          folderName = folderName.TrimEnd();

          if( folderName.Length == 0 )
            throw new ArgumentException( "The folder name is empty or contains only whitespace.", "folderName" );

          int invalidCharIndex = folderName.IndexOfAny( InvalidChars );

          if( invalidCharIndex != -1 )
          {
            Exception innerException = new InvalidCharacterInPathException( folderName, invalidCharIndex, InvalidChars, this );
            ThrowException.ThrowArgumentException( "The folder name contains invalid characters.", "folderName", innerException );
          }

          // Alternate separators become primary ones before the full path is resolved, so the
          // trimming in SetDirectoryInfo sees one kind of separator.
          folderName = folderName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

          try
          {
            folderName = Path.GetFullPath( folderName );
          }
          catch( Exception e )
          {
            ThrowException.ThrowArgumentException( "The folder name is invalid.", "folderName", e );
          }

          try
          {
            // A too-long path is rethrown as FileSystemIOException, which the outer catch still
            // hands to the session.
            this.SetDirectoryInfo( this.IOHandler.NewDirectoryInfo( folderName ) );
          }
          catch( PathTooLongException tooLong )
          {
            throw new FileSystemIOException( "Unable to set DirectoryInfo for folder : " + folderName, null, tooLong );
          }
        }
        catch( Exception exception )
        {
          // Only Retry loops again, using the name the session may have changed. Any other action
          // rethrows the original exception with its stack.
          ItemExceptionAction action = session.OnPathException( exception, this.GetType(), ref orgFolderName );

          retry = ( action == ItemExceptionAction.Retry );

          //Throw the original error if we can't recover.
          if( retry == false )
            throw;
        }
      }
      while( retry );
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiskFolder"/> class.
    /// </summary>
    /// <param name="info">The info.</param>
    /// <param name="ioHandler">The IO handler.</param>
    protected internal DiskFolder( IDirectoryInfo info, IIOHandler ioHandler )
    {
      // Builds an item from existing info, with no name checks and no events, as the child, parent
      // and root lookups do.
      if( info == null )
        throw new ArgumentNullException( "info" );

      m_ioHandler = ioHandler;
      this.SetDirectoryInfo( info );
    }

    protected IIOHandler IOHandler
    {
      get
      {
        return m_ioHandler ?? DiskFile.DefaultIOHandler;
      }
    }

    /// <summary>
    /// Inside this class the simple name Path resolves to this property, so every Path call here
    /// goes through the handler's delegate rather than System.IO.Path.
    /// </summary>
    internal IPathDelegate Path
    {
      get
      {
        return this.IOHandler.Path;
      }
    }

    public ReparsePointTags ReparsePointTags
    {
      get
      { return m_info.ReparsePointTags; }
    }

    /// <summary>
    /// Gets or sets the name of the current <see cref="DiskFolder"/> item. Renaming an existing
    /// folder renames the physical folder.
    /// </summary>

    protected override string DoName
    {
      get
      {
        return m_name;
      }
      set
      {
        // The string comparison is ordinal, so a change of case alone still renames.
        if( value == this.Name )
          return;

        string parent = string.Empty;

        try
        {
          parent = StringCheck.ReplaceNull( Path.GetDirectoryName( m_fullName ) );
        }
        catch( PathTooLongException tooLong )
        {
          throw new FileSystemIOException( "The parent's full name is too long for folder : " + m_fullName, null, tooLong );
        }

        // For example, full name "C:\data\old" and value "new" give "C:\data\new".
        string newFullName = Path.Combine( parent, value );

        // Refreshes so that Exists reflects the disk now, not the last lookup.
        m_info.Refresh();

        if( m_info.Exists )
        {
          try
          {
            // A folder gone since the check is ignored. Any other IOException is reported as an
            // existing target; the more specific DirectoryNotFoundException has to be caught
            // first.
            m_info.MoveTo( newFullName );
          }
          catch( DirectoryNotFoundException )
          {
          }
          catch( IOException )
          {
            throw new ItemAlreadyExistsException( this );
          }
        }

        try
        {
          // The item is retargeted even when no physical folder existed, so renaming a missing
          // folder only changes its name.
          this.SetDirectoryInfo( this.IOHandler.NewDirectoryInfo( newFullName ) );
        }
        catch( PathTooLongException tooLong )
        {
          throw new FileSystemIOException( "Unable to set DirectoryInfo for folder : " + newFullName, null, tooLong );
        }
      }
    }

    protected override string DoFullName
    {
      get
      {
        return m_fullName;
      }
    }

    protected override FileAttributes DoAttributes
    {
      get
      {
        // A missing folder reports just Directory, not an error.
        m_info.Refresh();

        if( !m_info.Exists )
          return FileAttributes.Directory;

        return m_info.Attributes;
      }
      set
      {
        // Unlike the getter, this checks Exists without refreshing, so it uses the state from the
        // last refresh.
        if( !m_info.Exists )
          throw new ItemDoesNotExistException( this );

        m_info.Attributes = value;
      }
    }

    protected override DateTime DoCreationDateTime
    {
      get
      {
        m_info.Refresh();

        // A missing folder reports DateTime.MinValue; the other date getters below do the same.
        return m_info.Exists ? m_info.CreationTime : DateTime.MinValue;
      }
      set
      {
        if( !m_info.Exists )
          throw new ItemDoesNotExistException( this );

        m_info.CreationTime = value;
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        m_info.Refresh();

        return m_info.Exists ? m_info.LastWriteTime : DateTime.MinValue;
      }
      set
      {
        if( !m_info.Exists )
          throw new ItemDoesNotExistException( this );

        m_info.LastWriteTime = value;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        m_info.Refresh();

        return m_info.Exists ? m_info.LastAccessTime : DateTime.MinValue;
      }
      set
      {
        if( !m_info.Exists )
          throw new ItemDoesNotExistException( this );

        m_info.LastAccessTime = value;
      }
    }

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        IDirectoryInfo parent = m_info.Parent;

        // A root has no parent, so the result is null.
        if( parent == null )
          return null;

        return this.CreateFolderInstance( parent );
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        return this.CreateFolderInstance( m_info.Root );
      }
    }

    protected override bool DoExists
    {
      get
      {
        return m_info.Exists;
      }
    }

    protected override IBatchUpdateable BatchUpdateable
    {
      get
      {
        // This class offers no batch updates.
        return null;
      }
    }

    protected override void DoRefresh( FileSystemEventsSession session )
    {
      m_info.Refresh();
    }

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      // Refreshes so that a folder created since the last lookup is reported as already existing.
      m_info.Refresh();

      if( m_info.Exists )
        throw new ItemAlreadyExistsException( this );

      try
      {
        m_info.Create();
      }
      catch( Exception e )
      {
        throw new FileSystemException( "The physical folder represented by the item could not be created.", this, e );
      }
    }

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      m_info.Refresh();

      if( !m_info.Exists )
        throw new ItemDoesNotExistException( this );

      // Read-only folders are refused before any delete is attempted.
      if( ( m_info.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      try
      {
        m_info.Delete();
      }
      catch( Exception e )
      {
        throw new FileSystemException( "The folder could not be deleted because it is not empty or is currently in use.", this, e );
      }
    }

    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      IFileSystemInfo[] infos;

      try
      {
        // Only a missing folder maps to ItemDoesNotExistException; other errors pass through.
        infos = m_info.GetFileSystemInfos();
      }
      catch( DirectoryNotFoundException e )
      {
        throw new ItemDoesNotExistException( this, e );
      }

      FileSystemItem[] items = new FileSystemItem[ infos.Length ];

      for( int i = 0; i < infos.Length; i++ )
      {
        IDirectoryInfo directoryInfo = infos[ i ] as IDirectoryInfo;

        // Directories become folders. Every other entry is cast to IFileInfo, which throws
        // InvalidCastException if it is not one.
        if( directoryInfo != null )
          items[ i ] = this.CreateFolderInstance( directoryInfo );
        else
          items[ i ] = this.CreateFileInstance( ( IFileInfo )infos[ i ] );
      }

      return items;
    }

    protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName )
    {
      // Goes through the validating constructor with the session's events, so bad names can be
      // retried there.
      return this.CreateFileInstance( session.Events, session.UserData, Path.Combine( m_fullName, fileName ) );
    }

    protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName )
    {
      return this.CreateFolderInstance( session.Events, session.UserData, Path.Combine( m_fullName, folderName ) );
    }

    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
        return false;

      // Compares full names exactly, case included. Subclasses of DiskFolder match; a DiskFile at
      // the same path does not.
      return ( ( target is DiskFolder ) && ( m_fullName == target.FullName ) );
    }

    protected override bool IsPathRooted( string path )
    {
      path = path.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // A path that starts with a separator counts as not rooted: "\temp" gives false, "C:\temp"
      // gives true and "sub\x" gives false.
      if( path.StartsWith( Path.DirectorySeparatorChar.ToString() ) )
        return false;

      bool result;

      try
      {
        result = ( StringCheck.ReplaceNull( Path.GetPathRoot( path ) ).Length > 0 );
      }
      catch( PathTooLongException tooLong )
      {
        throw new FileSystemIOException( "The root path is too long for path : " + path, null, tooLong );
      }

      return result;
    }

    protected virtual DiskFile CreateFileInstance( FileSystemEvents events, object userData, string fileName )
    {
      // Passes the raw handler, possibly null, so the child resolves the same default; subclasses
      // override these methods to create their own item types.
      return new DiskFile( events, userData, fileName, m_ioHandler );
    }

    protected virtual DiskFile CreateFileInstance( IFileInfo fileInfo )
    {
      return new DiskFile( fileInfo, m_ioHandler );
    }

    protected virtual DiskFolder CreateFolderInstance( FileSystemEvents events, object userData, string folderName )
    {
      return new DiskFolder( events, userData, folderName, m_ioHandler );
    }

    protected virtual DiskFolder CreateFolderInstance( IDirectoryInfo directoryInfo )
    {
      return new DiskFolder( directoryInfo, m_ioHandler );
    }

    /// <summary>
    /// Sets the directory info, and the names and root flag taken from it.
    /// </summary>
    /// <param name="info">Directory info</param>
    private void SetDirectoryInfo( IDirectoryInfo info )
    {
      m_info = info;
      // An info without a parent marks the root.
      m_isRoot = ( info.Parent == null );

      // A folder's full name ends with a separator only when it is a root.
      string fullName = info.FullName;

      // For example, "C:\data\" becomes "C:\data" with the name "data", while the root "C:\" keeps
      // its separator and is its own name.
      if( !m_isRoot )
        fullName = fullName.TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );

      m_fullName = fullName;
      m_name = m_isRoot ? fullName : StringCheck.ReplaceNull( Path.GetFileName( fullName ) );
    }

    /// <summary>
    /// Set only by SetDirectoryInfo; Refresh does not update them.
    /// </summary>
    private string m_name;
    private string m_fullName;

    /// <summary>
    /// Replaced on each rename; every disk query goes through it.
    /// </summary>
    private IDirectoryInfo m_info;
    private IIOHandler m_ioHandler;
  }
}
