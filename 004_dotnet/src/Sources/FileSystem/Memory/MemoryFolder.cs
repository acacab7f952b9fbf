/*
 * Exposes an in-memory folder through the AbstractFolder API as a root handler plus a path
 * relative to that root. Each property and operation looks the handler up again through
 * m_root.GetFolder(m_folderName). That lookup creates missing path entries, so a MemoryFolder can
 * name a folder that does not exist yet. Create and Delete flip the handler's existence and wrap
 * failures through PrepareException. Child listing and lookups wrap handlers in new MemoryFile or
 * MemoryFolder objects.
 */
using System;
using System.Security.Permissions;

namespace Xceed.FileSystem
{
  public class MemoryFolder : AbstractFolder
  {
    // CTORs
    //
    public MemoryFolder()
    {
      // Root
      //
      m_root = new MemoryRootHandler();
      // The default constructor always gets a new root with a generated name, so two such folders
      // never share contents.
      m_folderName = string.Empty;
      m_isRoot = true;
    }

    public MemoryFolder( string fullName )
    {
      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      if( fullName.Length == 0 )
        throw new ArgumentException( "The memory folder name cannot be empty.", "fullName" );

      // Paths are normalised to the primary separator before parsing, because the handlers split
      // only on that character.
      fullName = fullName.Replace( System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar );
      // GetRoot splits at the first ':'. For "RAM1:\a\b" it picks root "RAM1" and leaves "\a\b" in
      // fullName. A missing or empty part on either side throws ArgumentException.
      m_root = MemoryRootHandler.GetRoot( ref fullName );
      if( fullName.Length == 0 )
        m_folderName = string.Empty;
      else
      {
        MemoryFolderHandler folder = m_root.GetFolder( fullName );
        // Taking off the root's FullName leaves the relative path. With "RAM1:\a\b\" minus
        // "RAM1:\" this is "a\b\", and for the root itself it is empty.
        m_folderName = folder.FullName.Substring( m_root.FullName.Length );
      }

      m_isRoot = ( m_folderName.Length == 0 );
    }

    public MemoryFolder( string rootName, string fullPath )
    {
      if( rootName == null )
        throw new ArgumentNullException( "rootName" );

      if( fullPath == null )
        throw new ArgumentNullException( "fullPath" );

      if( rootName.Length == 0 )
        throw new ArgumentException( "The virtual memory drive name cannot be empty.", "rootName" );

      fullPath = fullPath.Replace( System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar );
      // The named root is created if no live root of that name is registered.
      m_root = MemoryRootHandler.GetRoot( rootName );
      MemoryFolderHandler folder = m_root.GetFolder( fullPath );
      m_folderName = folder.FullName.Substring( m_root.FullName.Length );

      m_isRoot = ( m_folderName.Length == 0 );
    }

    internal MemoryFolder( MemoryFolderHandler handler )
    {
      m_root = handler.Root;
      // Rebuilds the relative path from the handler's FullName, so the new object refers to the
      // handler's current position.
      m_folderName = handler.FullName.Substring( m_root.FullName.Length );

      m_isRoot = ( m_folderName.Length == 0 );
    }


    // Properties
    // 
    protected override string DoName
    {
      get
      {
        // The handler is looked up on every access instead of being cached, so the object follows
        // renames made through m_folderName.
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        return handler.Name;
      }
      set
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        // A rename onto a taken name is rethrown only if this folder exists. If it does not, the
        // object points at the sibling of that name under the same parent instead.
        try
        {
          handler.Name = value;
        }
        catch( ItemAlreadyExistsException )
        {
          if( handler.Exists )
            throw;
          handler = handler.Parent.GetFolder( value );
        }

        // The relative path is rebuilt so that later lookups use the new name.
        m_folderName = handler.FullName.Substring( m_root.FullName.Length );
      }
    }

    protected override string DoFullName
    {
      get
      {
        return m_root.FullName + m_folderName;
      }
    }

    protected override System.IO.FileAttributes DoAttributes
    {
      get
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        // The Directory flag is always added on read, whether or not it was ever set.
        return handler.Attributes | System.IO.FileAttributes.Directory;
      }
      set
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        handler.Attributes = value;
      }
    }

    protected override DateTime DoCreationDateTime
    {
      get
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        return handler.CreationDateTime;
      }
      set
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        handler.CreationDateTime = value;
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        return handler.LastWriteDateTime;
      }
      set
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        handler.LastWriteDateTime = value;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        return handler.LastAccessDateTime;
      }
      set
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        handler.LastAccessDateTime = value;
      }
    }

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        // Only the root handler has no parent, so the root folder reports a null parent.
        if( handler.Parent == null )
          return null;

        return new MemoryFolder( handler.Parent ); 
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        if( this.IsRoot )
          return this;

        // The internal constructor gives an empty relative path, so the result counts as the root.
        return new MemoryFolder( m_root );
      }
    }

    protected override bool DoExists
    {
      get
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );
        return handler.Exists;
      }
    }

    protected override IBatchUpdateable BatchUpdateable
    {
      get
      {
        // Memory folders offer no batch updates, so callers receive null here.
        return null;
      }
    }


    // Methods
    //

    #region IFileSystemItem Members

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      // GetFolder has already created the handler entry if it was missing, so only its Exists flag
      // tells whether the folder is present.
      MemoryFolderHandler folder = m_root.GetFolder( m_folderName );

      if( folder.Exists )
        throw new ItemAlreadyExistsException( this );

      // A missing parent is reported as an internal error instead of being created, so callers
      // must create parents first.
      if( folder.Parent != null && !folder.Parent.Exists )
        throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.", this );

      try
      {
        folder.Create();
      }
      catch( Exception except )
      {
        // Every failure is passed through PrepareException, so callers get a file-system
        // exception, a public exception or an internal wrapper.
        throw PrepareException( except );
      }
    }

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      MemoryFolderHandler folder = m_root.GetFolder( m_folderName );

      if( !folder.Exists )
        throw new ItemDoesNotExistException( this );

      // A read-only folder cannot be deleted; the attribute must be cleared first.
      if( ( folder.Attributes & System.IO.FileAttributes.ReadOnly ) == System.IO.FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      try
      {
        folder.Delete();
      }
      catch( Exception except )
      {
        throw PrepareException( except );
      }
    }

    protected override void DoRefresh( FileSystemEventsSession session )
    {
      // nothing to do.
    }

    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
        return false;

      if( !( target is MemoryFolder ) )
        return false;

      // Two memory folders are the same when their full names match exactly, root name included.
      return this.FullName == target.FullName;
    }

    #endregion

    #region AbstractFolder Members

    protected override bool IsPathRooted( string path )
    {
      // A leading separator means a path from this folder's root, so it is treated as not rooted.
      path = path.Replace( System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar );
      if( path.StartsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
        return false;

      string result = string.Empty;
      try
      {
        // Any other path counts as rooted when Path.GetPathRoot gives a non-empty root; too-long
        // paths are rethrown as FileSystemIOException.
        result = System.IO.Path.GetPathRoot( path );
      }
      catch( System.IO.PathTooLongException pt )
      {
        throw new FileSystemIOException( "The root's full name is too long for item : " + path, null, pt );
      }

      return ( ( result != null ) && ( result.Length > 0 ) );
    }

    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      MemoryFolderHandler folder = m_root.GetFolder( m_folderName );
      // Only existing children are returned, folders before files.
      MemoryHandler[] handlers = folder.GetChildItems();

      FileSystemItem[] result = new FileSystemItem[handlers.Length];

      for( int i = 0; i < handlers.Length; i++ )
      {
        // A handler that is not a file is assumed to be a folder handler.
        MemoryFileHandler fileHanler = handlers[i] as MemoryFileHandler;
        if( fileHanler == null )
          result[i] = new MemoryFolder( handlers[i] as MemoryFolderHandler );
        else
          result[i] = new MemoryFile( fileHanler );
      }

      return result;
    }

    protected override AbstractFile DoGetFile( FileSystemEventsSession session, string name )
    {
      MemoryFolderHandler folder = m_root.GetFolder( m_folderName );
      // The name may hold subfolders, and any missing file or folder handlers are created without
      // being marked as existing.
      MemoryFileHandler fileHandler = folder.GetFile( name );

      return new MemoryFile( fileHandler );
    }

    protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string name )
    {
      MemoryFolderHandler folder = m_root.GetFolder( m_folderName );
      MemoryFolderHandler result = folder.GetFolder( name );

      return new MemoryFolder( result );
    }

    #endregion


    // Privates
    //
    private Exception PrepareException( Exception except )
    {
      // A file-system exception is returned as-is, with this folder filled in as its item when it
      // has none.
      FileSystemException fse = except as FileSystemException;
      if( fse != null )
      {
        if( fse.Item == null )
          fse.Item = this;

        return fse;
      }

      if( except is NotSupportedException )
        return new FileSystemNotSupportedException( this, except );

      // Exceptions accepted by ExceptionFilter.IsPublicException pass through unchanged; anything
      // else is wrapped as FileSystemInternalException.
      if( Utils.Exceptions.ExceptionFilter.IsPublicException( except ) )
        return except;

      return new FileSystemInternalException( this, except );
    }


    // Fields
    //
    private MemoryRootHandler m_root = null;
    /// <summary>
    /// The path relative to m_root, ending in a separator, or empty for the root folder itself.
    /// </summary>
    private string m_folderName = null;
  }
}
