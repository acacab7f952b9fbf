using System;
using System.IO;


using Xceed.Utils.Exceptions;

namespace Xceed.FileSystem
{  
  /// <summary>
  /// A memory file keeps only its root and its path relative to that root. Members look up the
  /// current handler through m_root.GetFile, so the item follows the path rather than one handler
  /// object.
  /// </summary>
  public class MemoryFile : AbstractFile
  {
    #region Private Variables

    private MemoryRootHandler m_root;
    private string m_fileName;
    
    #endregion Private Variables

    #region Public Constructors

    /// <summary>
    /// Each call creates a new root holding one file.
    /// </summary>
    public MemoryFile()
    {
      // Create a new root.
      m_root = new MemoryRootHandler();

      // Create the file on the newly created root.
      MemoryFileHandler file = m_root.GetFile();

      // This item represents that file.
      m_fileName = file.Name;
    }

    public MemoryFile( string fullName )
    {
      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      if( fullName.Length == 0 )
        throw new ArgumentException( "The memory file name cannot be empty.", "fullName" );
      
      // Separators are unified before the root is taken from the name. GetRoot receives fullName
      // by ref, so GetFile sees the value it leaves.
      fullName = fullName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar) ;
      // Get the root from the specified name.
      m_root = MemoryRootHandler.GetRoot( ref fullName );

      // Create the file inside the root.
      MemoryFileHandler file = m_root.GetFile( fullName );

      // This item represents that file.
      m_fileName = file.FullName.Substring( m_root.FullName.Length );
    }

    /// <summary>
    /// Like the single-name constructor, except the root is given by name instead of taken from
    /// fullName.
    /// </summary>
    public MemoryFile( string rootName, string fullName )
    {
      if( rootName == null )
        throw new ArgumentNullException( "rootName" );

      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      if( rootName.Length == 0 )
        throw new ArgumentException( "The virtual memory drive name cannot be empty.", "rootName" );

      if( fullName.Length == 0 )
        throw new ArgumentException( "The memory file name cannot be empty.", "fullName" );

      
      fullName = fullName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // Get the root from the specified name.
      m_root = MemoryRootHandler.GetRoot( rootName );

      // Create the file inside the root.
      MemoryFileHandler file = m_root.GetFile( fullName );

      // This item represents that file.
      m_fileName = file.FullName.Substring( m_root.FullName.Length );
    }

    internal MemoryFile( MemoryFileHandler handler )
    {
      m_root = handler.Root;
      // Only the part after the root name is kept, so FullName can be rebuilt as m_root.FullName +
      // m_fileName.
      m_fileName = handler.FullName.Substring( m_root.FullName.Length );
    }

    #endregion Public Constructors

    #region Protected Properties and Indexers


    protected override string DoName
    {
      get
      {
        // Get the file from the root.
        MemoryFileHandler file = m_root.GetFile( m_fileName );

        // Return the file's name.
        return file.Name;
      }

      // A name conflict on an existing file is reported to the caller. A file not created yet
      // simply points to the item with the new name.
      set
      {
        // Get the file.
        MemoryFileHandler file = m_root.GetFile( m_fileName );

        // Rename the file
        try
        {
          file.Name = value;
        }
        catch( ItemAlreadyExistsException )
        {
          // An existing file cannot be renamed over another item.
          if( file.Exists )
            throw;

          // The file does not exist yet: point to the file with the new name.
          file = file.Parent.GetFile( value );
        }

        // Update our pointer, relative to the root.
        m_fileName = file.FullName.Substring( m_root.FullName.Length );
      }
    }


    protected override string DoFullName
    {
      get
      {
        return m_root.FullName + m_fileName;
      }
    }



    protected override FileAttributes DoAttributes
    {
      get
      {
        MemoryFileHandler file = m_root.GetFile( m_fileName );

        return file.Attributes;
      }

      set
      {
        MemoryFileHandler file = m_root.GetFile( m_fileName );
        if( !( file.Exists ) )
        {
          // This flag is set only while the file does not exist, and records that the value was
          // given before creation. The other time setters below follow the same rule.
          file.KnowsAttributes = true;
        }

        file.Attributes = value;
      }
    }


    protected override DateTime DoCreationDateTime
    {
      get
      {
        MemoryFileHandler file = m_root.GetFile( m_fileName );

        return file.CreationDateTime;
      }

      set
      {
        MemoryFileHandler file = m_root.GetFile( m_fileName );
        if( !( file.Exists ) )
        {
          file.KnowsCreationTime = true;
        }

        file.CreationDateTime = value;
      }
    }


    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        MemoryFileHandler file = m_root.GetFile( m_fileName );

        return file.LastWriteDateTime;
      }

      set
      {
        MemoryFileHandler file = m_root.GetFile( m_fileName );
        if( !( file.Exists ) )
        {
          file.KnowsLastWriteTime = true;
        }

        file.LastWriteDateTime = value;
      }
    }


    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        MemoryFileHandler file = m_root.GetFile( m_fileName );

        return file.LastAccessDateTime;
      }

      set
      {
        MemoryFileHandler file = m_root.GetFile( m_fileName );
        if( !( file.Exists ) )
        {
          file.KnowsLastAccessTime = true;
        }

        file.LastAccessDateTime = value;
      }
    }



    protected override AbstractFolder DoParentFolder
    {
      get
      {
        MemoryFileHandler file = m_root.GetFile( m_fileName );

        // Create a new MemoryFolder from the file's parent folder.
        return new MemoryFolder( file.Parent );
      }
    }


    protected override AbstractFolder DoRootFolder
    {
      get
      {
        return new MemoryFolder( ( MemoryFolderHandler )m_root );
      }
    }


    protected override bool DoExists
    {
      get
      {
        MemoryFileHandler file = m_root.GetFile( m_fileName );

        return file.Exists;
      }
    }

    protected override IBatchUpdateable BatchUpdateable
    {
      get
      {
        return null;
      }
    }

    #endregion Protected Properties and Indexers

    #region Protected Methods

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      MemoryFileHandler file = m_root.GetFile( m_fileName );

      // Make sure the file does not exist.
      if( file.Exists )
        throw new ItemAlreadyExistsException( this );

      // Make sure the parent folder exists.
      if( !( file.Parent.Exists ) )
        throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.", this );

      // Handler exceptions pass through PrepareException so callers see FileSystem exception
      // types.
      try
      {
        // Create the file.
        file.Create();
      }
      catch( Exception ex )
      {
        throw PrepareException( ex );
      }

    }


    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      // Get the file.
      MemoryFileHandler file = m_root.GetFile( m_fileName );

      // Make sure the file exists.
      if( !( file.Exists ) )
        throw new ItemDoesNotExistException( this );

      // Make sure the file is not readonly.
      if( ( file.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );
      

      try
      {
        // Delete the file.
        file.Delete();
      }
      catch( Exception ex )
      {
        throw PrepareException( ex );
      }
    }


    /// <summary>
    /// Every member reads the handler on each access and nothing is cached, so there is nothing to
    /// reload.
    /// </summary>
    protected override void DoRefresh( FileSystemEventsSession session )
    {
      // Nothing to do.
    }


    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
        return false;

      if( !( target is MemoryFile ) )
        return false;

      // The full names, including the root, are compared ordinally and case-sensitively.
      return ( this.FullName == target.FullName );
    }

    protected override bool IsPathRooted( string path )
    {
      // Handle both separators
      path = path.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // For a path such as "\folder\file.ext", GetPathRoot would return the first directory,
      // so such a path is not considered rooted.
      if( path.StartsWith( Path.DirectorySeparatorChar.ToString() ) )
        return false;

      // Any non-empty root, such as a drive-qualified prefix, makes the path rooted.
      string root = string.Empty;
      try
      {
        root = Path.GetPathRoot( path );
      }
      catch( PathTooLongException ex )
      {
        throw new FileSystemIOException( "The root's full name is too long for item : " + path, null, ex );
      }

      return ( ( root != null ) && ( root.Length > 0 ) );
    }


    protected override long DoSize
    {
      get
      {
        // Get the file.
        MemoryFileHandler file = m_root.GetFile( m_fileName );

        // Make sure the file exists.
        if( !( file.Exists ) )
          throw new ItemDoesNotExistException( this );

        return file.Size;
      }
    }


    protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      // Get the file.
      MemoryFileHandler file = m_root.GetFile( m_fileName );

      // Make sure the file exists.
      if( !( file.Exists ) )
        throw new ItemDoesNotExistException( this );

      try
      {
        // share is forwarded to the handler; fileOptions is not used.
        return file.OpenRead( share );
      }
      catch( Exception ex )
      {
        throw PrepareException( ex );
      }
    }


    protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions )
    {
      // Get the file.
      MemoryFileHandler file = m_root.GetFile( m_fileName );

      // Make sure the file exists.
      if( !( file.Exists ) )
        throw new ItemDoesNotExistException( this );

      // Make sure the file is not readonly.
      if( ( file.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );
      

      try
      {
        // Open the file for writing.
        return file.OpenWrite( overwrite, share );
      }
      catch( Exception ex )
      {
        throw PrepareException( ex );
      }
    }

    #endregion Protected Methods

    #region Public Methods

    /// <summary>
    /// Returns the file's contents within a byte array.
    /// </summary>
    /// <returns>A byte array containing the file's contents. If the file does not yet exist, null is returned.</returns>
    public byte[] ToArray()
    {
      // Defaults to null since there is no contents to return.
      byte[] array = null;

      // Get the file.
      MemoryFileHandler file = m_root.GetFile( m_fileName );

      // If the file exists, get its contents into the array.
      if( file.Exists )
      {
        array = file.ToArray();
      }

      // Return the files contents.
      return array;
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Helper function to prepare a MemoryFile Exception
    /// </summary>    
    private Exception PrepareException( Exception except )
    {
      // A FileSystemException is associated with this item if it has none.
      FileSystemException fsException = except as FileSystemException;
      // This check comes first so a FileSystemException gets its Item filled even if it also
      // counts as public. An item already set on it is kept.
      if( fsException != null )
      {
        if( fsException.Item == null )
          fsException.Item = this;

        return fsException;
      }

      // System.NotSupportedException will be convert into  FileSystemNotSupportedException
      if( except is NotSupportedException )
        return new FileSystemNotSupportedException( this, except );

      // Public exceptions are returned as they are.
      if(  ExceptionFilter.IsPublicException( except ) )
        return except;

      // Anything that is not public is wrapped in FileSystemInternalException.
      return new FileSystemInternalException( this, except );
    }

    #endregion Private Methods
  }
}
