using System;
using System.IO;
using System.IO.IsolatedStorage;
using Xceed.Utils.Diagnostics;

using Xceed.Utils.Exceptions;
using Xceed.Utils.Strings;

namespace Xceed.FileSystem
{ 
  /// <summary>
  /// Represents a folder in the same isolated store as IsolatedFile. The full name always starts
  /// and ends with a separator. The root is exactly one separator and has an empty name.
  /// </summary>
  public class IsolatedFolder : AbstractFolder
  {
    private string m_name = string.Empty;
    private string m_fullName = string.Empty;

    /// <summary>
    /// Unlike IsolatedFile, an empty or whitespace-only name is accepted and yields the root.
    /// </summary>
    public IsolatedFolder( string folderName )
    {
      // folderName must not be null.
      if( folderName == null )
        throw new ArgumentNullException( "folderName" );

      // TrimEnd all Whitespace from the folderName
      folderName = folderName.TrimEnd();

      // folderName must not contain invalid characters
      if( folderName.IndexOfAny( InvalidChars ) != -1 )
        throw new ArgumentException( "The folder name contains invalid characters.", "folderName" );

      // Separators are unified first so the start and end checks below see only
      // DirectorySeparatorChar.
      folderName = folderName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // make sure the folderName start and end with DirectorySeparatorChar 
      folderName = ( folderName.StartsWith( Path.DirectorySeparatorChar.ToString() ) ) ? folderName : Path.DirectorySeparatorChar + folderName;
      // Where the separator is '\', "docs" and "\docs\" both become "\docs\", and "" becomes "\".
      folderName = ( folderName.EndsWith( Path.DirectorySeparatorChar.ToString() ) ) ? folderName : folderName + Path.DirectorySeparatorChar;


      // Cache the fullname so that it can be returned by FullName.
      m_fullName = folderName;

      // Only the single-separator name is the root. m_isRoot marks it.
      if( m_fullName == Path.DirectorySeparatorChar.ToString() )
      {
        m_name = string.Empty;
        m_isRoot = true;
      }
      else
      {
        // The trailing separator is removed so GetFileName returns the last segment: "\docs\sub\"
        // gives "sub".
        m_name = StringCheck.ReplaceNull( Path.GetFileName( folderName.TrimEnd( Path.DirectorySeparatorChar ) ) );
      }

    }

    // Overriden Methods

    #region protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session );

    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      try
      {
        FileSystemItem[] items;


        IsolatedStorageFile isoFile = m_domainStore;

        // Get the childitems of this folder.
        string[] fileNames = isoFile.GetFileNames( this.FullName.TrimStart( Path.DirectorySeparatorChar ) + "*" );
        // Patterns are relative to the store: "\docs\" searches "docs\*" and the root searches
        // "*". The returned names are bare, so FullName is prefixed below.
        string[] folderNames = isoFile.GetDirectoryNames( this.FullName.TrimStart( Path.DirectorySeparatorChar ) + "*" );

        // Folders take the first slots and files follow.
        items = new FileSystemItem[ folderNames.Length + fileNames.Length ];

        // Transform each folder name into an IsolatedFolder.
        for( int i = 0; i < folderNames.Length; i++ )
        {
          // "\docs\" + "sub" gives "\docs\sub", and the constructor adds the trailing separator.
          items[ i ] = new IsolatedFolder( this.FullName + folderNames[ i ] );
        }

        // Transform each file name into an IsolatedFile.
        for( int i = 0; i < fileNames.Length; i++ )
        {
          items[ folderNames.Length + i ] = new IsolatedFile( this.FullName + fileNames[ i ] );
        }

        return items;
      }
      catch( IsolatedStorageException ex )
      {
        throw new FileSystemException( "The list of child items could not be retrieved from the folder.", this, ex );
      }
    }

    #endregion

    #region protected override string DoName

    protected override string DoName
    {
      get
      {
        return m_name;
      }

      // Renaming an existing folder creates the new folder, moves every child into it with
      // overwrite, and then deletes this one. For a missing folder only the path changes: "\docs\"
      // + "new" + "\" gives "\docs\new\".
      set
      {
        // If the name is being set to its current value, simply return (since there is nothing to do).
        if( value == this.Name )
          return;

        if( this.Exists )
        {
          // Get the parent's folder name.
          string folderName = this.ParentFolder.FullName;

          // Create a new folder to replace this one.
          IsolatedFolder replaceFolder = new IsolatedFolder( folderName + value );
          // The new folder is created before the move so the children have a destination.
          replaceFolder.Create();

          // Move everything to the new folder.
          foreach( FileSystemItem item in this.GetItems( false ) )
            item.MoveTo( replaceFolder, true );

          // Delete this folder.
          this.Delete();

          // The folder now has the fullname and name of the replacement folder.
          m_fullName = replaceFolder.FullName;
          m_name = replaceFolder.Name;
        }
        else
        {
          // The folder has the same parent, but has a different name.
          m_fullName = this.ParentFolder.FullName + value + Path.DirectorySeparatorChar;

          // Update the name.
          m_name = value;
        }
      }
    }

    #endregion

    #region protected override string DoFullName

    protected override string DoFullName
    {
      get
      {
        return m_fullName;
      }
    }

    #endregion

    #region protected override bool DoHasAttributes

    /// <summary>
    /// None of the Has* properties is true, so the guards below are never expected to run.
    /// </summary>
    protected override bool DoHasAttributes
    {
      get
      {
        return false;
      }
    }

    #endregion

    #region protected override FileAttributes DoAttributes

    protected override FileAttributes DoAttributes
    {
      get
      {
        throw new FileSystemInternalException( "DoAttributes should never be called since DoHasAttributes returns false." );
      }

      set
      {
        throw new FileSystemInternalException( "DoAttributes should never be called since DoHasAttributes returns false." );
      }
    }

    #endregion

    #region protected override bool DoHasCreationDateTime

    protected override bool DoHasCreationDateTime
    {
      get
      {
        return false;
      }
    }

    #endregion

    #region protected override DateTime DoCreationDateTime

    protected override DateTime DoCreationDateTime
    {
      get
      {
        throw new FileSystemInternalException( "DoCreationDateTime should never be called since DoHasCreationDateTime returns false." );
      }

      set
      {
        throw new FileSystemInternalException( "DoCreationDateTime should never be called since DoHasCreationDateTime returns false." );
      }
    }

    #endregion

    #region protected override bool DoHasLastWriteDateTime

    protected override bool DoHasLastWriteDateTime
    {
      get
      {
        return false;
      }
    }

    #endregion

    #region protected override DateTime DoLastWriteDateTime

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        throw new FileSystemInternalException( "DoLastWriteDateTime should never be called since DoHasLastWriteDateTime returns false." );
      }

      set
      {
        throw new FileSystemInternalException( "DoLastWriteDateTime should never be called since DoHasLastWriteDateTime returns false." );
      }
    }

    #endregion

    #region protected override bool DoHasLastAccessDateTime

    protected override bool DoHasLastAccessDateTime
    {
      get
      {
        return false;
      }
    }

    #endregion

    #region protected override DateTime DoLastAccessDateTime

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        throw new FileSystemInternalException( "DoLastAccessDateTime should never be called since DoHasLastAccessDateTime returns false." );
      }

      set
      {
        throw new FileSystemInternalException( "DoLastAccessDateTime should never be called since DoHasLastAccessDateTime returns false." );
      }
    }

    #endregion

    #region protected override AbstractFolder DoParentFolder

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        // Remove any ending DirectorySeparator chars so that Path.GetDirectoryName returns the parent's full name.
        string fullName = this.FullName.TrimEnd( Path.DirectorySeparatorChar );

        // The root trims to an empty string and has no parent, so null is returned for it.
        if( fullName.Length != 0 )
        {
          // Get the parent folder's fullname.
          string parentName = string.Empty;
          try
          {
            // "\docs\sub" gives "\docs", and "\docs" gives "\", the root.
            parentName = StringCheck.ReplaceNull( Path.GetDirectoryName( fullName ) );
          }
          catch( PathTooLongException ex )
          {
            // FullName is readonly and is always initialized with a valid value
            throw new FileSystemIOException( "The parent folder's full name is too long for folder : " + this.FullName, null, ex );
          }

          // An empty parent name also leads to null.
          if( ( parentName != null ) && ( parentName.Length != 0 ) )
          {
            return new IsolatedFolder( parentName );
          }
        }

        return null;
      }
    }

    #endregion

    #region protected override AbstractFolder DoRootFolder

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        // "" normalizes to "\".
        return new IsolatedFolder( String.Empty );
      }
    }

    #endregion

    #region protected override bool DoExists

    protected override bool DoExists
    {
      get
      {

        // The root always exists and is never queried from the store.
        if( this.IsRoot )
          return true;

        // The store fails on a folder below a missing one.
        if( !this.ParentFolder.Exists )
          return false;

        // Because of the parent check above, each lookup costs one store query per level below the
        // root.
        try
        {
          // remove the '\'
          string key = this.FullName.Trim( Path.DirectorySeparatorChar );

          IsolatedStorageFile isoFile = m_domainStore;
          // "\docs\sub\" is looked up as "docs\sub". Any match means the folder exists.
          return ( isoFile.GetDirectoryNames( key ).Length != 0 );
        }
        catch( DirectoryNotFoundException )
        {
          return false;
        }
        catch( IsolatedStorageException )
        {
          return false;
        }
      }
    }

    #endregion

    #region protected override IBatchUpdateable BatchUpdateable

    protected override IBatchUpdateable BatchUpdateable
    {
      get
      {
        return null;
      }
    }

    #endregion


    // Overriden methods

    #region protected internal override void Create( FileSystemEventsSession session );

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      // Make sure the persistent store containing the folder does not exist.
      if( this.Exists )
        throw new ItemAlreadyExistsException( this );

      // Check the item's parent.
      if( this.ParentFolder != null && !( this.ParentFolder.Exists ) )
        throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.", this );

      // The root never gets here, since it always exists and the check above throws for it.
      try
      {
        // remove the '\'
        string key = this.FullName.Trim( Path.DirectorySeparatorChar );

        IsolatedStorageFile isoFile = m_domainStore;
        // The parent check above means only the last level is created.
        isoFile.CreateDirectory( key );
      }
      catch( IsolatedStorageException ex )
      {
        throw new FileSystemException( "The physical folder represented by the item could not be created.", this, ex );
      }
    }

    #endregion

    #region protected override void DoRefresh( FileSystemEventsSession session );

    protected override void DoRefresh( FileSystemEventsSession session )
    {
      // Nothing is cached for a folder, so a refresh only checks existence.
      if( !( this.Exists ) )
        throw new ItemDoesNotExistException( this );
    }

    #endregion

    #region protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName );

    protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName )
    {
      // FullName ends with a separator, so the child name is appended directly: "\docs\" +
      // "a.txt".
      return new IsolatedFile( this.FullName + fileName );
    }

    #endregion

    #region protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName );

    protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName )
    {
      return new IsolatedFolder( this.FullName + folderName );
    }

    #endregion


    // Abstract methods (signed internal in AbstractFileSystemItem

    #region public bool IsSameAs( FileSystemItem target );

    public override bool IsSameAs( FileSystemItem target )
    {
      // The target is null.
      if( target == null )
        return false;

      // The target is not an instance of IsolatedFolder.
      if( !( target is IsolatedFolder ) )
        return false;

      // The target is the same folder if it has the same full name since two files cannot have the same full name.
      return ( this.FullName == target.FullName );
    }

    #endregion

    #region protected override bool IsPathRooted( string path )

    protected override bool IsPathRooted( string path )
    {
      return false;
    }

    #endregion
    #region protected internal override void DoDelete( FileSystemEventsSession session );

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      // Make sure the persistent store containing the folder exists.
      if( !( this.Exists ) )
        throw new ItemDoesNotExistException( this );

      // Delete the folder.
      try
      {
        // remove the '\'
        string key = this.FullName.Trim( Path.DirectorySeparatorChar );

        IsolatedStorageFile isoFile = m_domainStore;
        // The store only deletes an empty directory. Otherwise it throws IsolatedStorageException,
        // which is wrapped below.
        isoFile.DeleteDirectory( key );
      }
      catch( IsolatedStorageException ex )
      {
        throw new FileSystemException( "The physical folder represented by the item could not be deleted.", this, ex );
      }
    }

    #endregion


    /// <summary>
    /// One user store for the domain is opened on first use of this type and shared by IsolatedFile
    /// and IsolatedFolder. If it cannot be obtained, the type initializer fails and every later
    /// access throws TypeInitializationException.
    /// </summary>
    internal static IsolatedStorageFile m_domainStore = IsolatedStorageFile.GetUserStoreForDomain();
  }
}
