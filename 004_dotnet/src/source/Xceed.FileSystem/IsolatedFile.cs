using System;
using System.IO;
using System.IO.IsolatedStorage;
using Xceed.Utils.Diagnostics;

using Xceed.Utils.Exceptions;
using Xceed.Utils.Strings;

namespace Xceed.FileSystem
{  
  /// <summary>
  /// Represents a file in the user's isolated store for the domain. The full name always starts
  /// with a separator and never ends with one. m_size caches the file's length, or holds -1 when
  /// the length could not be read.
  /// </summary>
  public class IsolatedFile : AbstractFile
  {
    private string m_name = string.Empty;
    private string m_fullName = string.Empty;
    private long m_size = -1;

    public IsolatedFile( string fileName )
    {
      // fileName must not be null
      if( fileName == null )
        throw new ArgumentNullException( "fileName" );

      // TrimEnd all Whitespace from the fileName
      fileName = fileName.TrimEnd();

      // fileName must not be empty after trimming the Whitespace
      if( fileName.Length == 0 )
        throw new ArgumentException( "The file name is empty or contains only whitespace.", "fileName" );

      // fileName must not contain invalid characters
      if( fileName.IndexOfAny( InvalidChars ) != -1 )
        throw new ArgumentException( "The file name contains invalid characters.", "fileName" );

      // Both separators are accepted. Where the separator is '\', "docs/a.txt" becomes
      // "\docs\a.txt" once the leading separator is added below.
      fileName = fileName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );
      if( fileName.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
      {
        // fileName must not be a folder name (this constructor can't determine if the specified file name is a file name or a folder name).
        throw new ArgumentException( "The fileName is not a file", "fileName" );
      }
      else
      {
        // make sure the fileName start with DirectorySeparatorChar 

        fileName = ( fileName.StartsWith( Path.DirectorySeparatorChar.ToString() ) ) ? fileName : Path.DirectorySeparatorChar + fileName;
      }


      // Cache the full name so that it can be returned by FullName.
      m_fullName = fileName;

      // Cache the name so that it can be returned by Name.
      m_name = StringCheck.ReplaceNull( Path.GetFileName( fileName ) );

      // fileName must not represent a folder name i.e: "c:\\test\\test\\"
      if( m_name.Length == 0 )
        throw new ArgumentException( "The file name represents a folder name.", "fileName" );

      // Attempt to read the initial size of the file.
      try
      {
        // The file may not exist yet. RefreshSize then leaves -1 and construction still succeeds.
        this.RefreshSize();
      }
      catch
      {
      }
    }


    // Overriden implementation of properties

    #region protected override long DoSize

    protected override long DoSize
    {
      // The cached size changes only on construction, Create, Refresh, Delete and rename. Data
      // written through a stream is not reflected until Refresh is called.
      get
      {
        // Throw an exception if the item does not exist.
        if( !( this.Exists ) )
        {
          throw new ItemDoesNotExistException( this );
        }

        // return the cached size
        return m_size;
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

      // Renaming an existing file copies its content into a new file under the new name, then
      // deletes this one.
      set
      {
        // If the name is being set to its current value, simply return (since there is nothing to do).
        if( value == this.Name )
          return;

        // If the file exists, rename it and reset the cached properties.
        if( this.Exists )
        {
          // Get the file's parent folder.
          string folderName = this.ParentFolder.FullName;

          // Create a new file that will replace the file.
          IsolatedFile newFile = new IsolatedFile( folderName + value );

          // Explicitly create the new file so that it is not visible until it has its content.
          newFile.Create();

          // Copy the content of the file by copying the streams.
          bool hasBeenCopied = false;
          // hasBeenCopied turns true only after the original is deleted. Any failure before that
          // point removes the partial copy and leaves the original in place.
          try
          {
            using( Stream inputStream = this.OpenRead() )
            {
              using( Stream outputStream = newFile.OpenWrite( true ) )
              {
                // 64 KB is read per pass. The loop ends when Read returns 0 at the end of the
                // stream.
                byte[] buffer = new byte[ 65536 ];
                int count;

                while( ( count = inputStream.Read( buffer, 0, buffer.Length ) ) > 0 )
                {
                  outputStream.Write( buffer, 0, count );
                }
              }
            }

            // Delete the original file.
            this.Delete();
            // Once the original is gone, the new file must not be deleted on a later failure, or
            // the content would be lost.
            hasBeenCopied = true;

            // The file now has the fullname and name of the new file.
            m_fullName = newFile.FullName;
            m_name = newFile.Name;
            // StoreName now resolves to the new file, so the cached size is read from it.
            this.RefreshSize();
          }
          catch( Exception e )
          {
            // If the original file was not deleted, delete the new file.
            if( !( hasBeenCopied ) )
            {
              // A cleanup failure is ignored so that the original exception is the one reported.
              try
              {
                newFile.Delete();
              }
              catch
              {
              }
            }

            // Wrap *only* I\O exceptions.
            if( ( e is FileSystemIOException ) || ( e is IOException ) )
            {
              // Other exception types propagate unchanged through the bare throw, keeping their
              // stack trace.
              throw new FileSystemException( "An I/O exception occurred while renaming the item.", this, e );
            }
            else
              throw;
          }
        }
        else
        {
          // The file has the same parent, but has a different name.
          m_fullName = this.ParentFolder.FullName + value;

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
    /// None of the Has* properties is true, so the matching getters and setters below are never
    /// expected to run. They throw FileSystemInternalException if they do.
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
        throw new FileSystemInternalException( "DoHasLastAccessDateTime should never be called since DoHasLastAccessDateTime returns false." );
      }

      set
      {
        throw new FileSystemInternalException( "DoHasLastAccessDateTime should never be called since DoHasLastAccessDateTime returns false." );
      }
    }

    #endregion

    #region protected override AbstractFolder DoParentFolder

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        try
        {
          // "\docs\a.txt" gives "\docs", and the folder constructor restores the trailing
          // separator: "\docs\". A file at the top gives "\", the root.
          return new IsolatedFolder( StringCheck.ReplaceNull( Path.GetDirectoryName( this.FullName ) ) );
        }
        catch( System.IO.PathTooLongException ex )
        {
          // FullName is readonly and is always initialized with a valid value
          throw new FileSystemIOException( "The parent folder's full name is too long for file : " + this.FullName, null, ex );
        }
      }
    }

    #endregion

    #region protected override AbstractFolder DoRootFolder

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        // IsolatedFolder normalizes an empty name to "\", the root of the store.
        return new IsolatedFolder( String.Empty );
      }
    }

    #endregion

    #region protected override bool DoExists

    protected override bool DoExists
    {
      get
      {
        try
        {
          // This static store is shared by every isolated file and folder.
          IsolatedStorageFile isoFile = IsolatedFolder.m_domainStore;
          // Any match on the store name means the file exists. Store failures, such as a missing
          // folder on the path, are reported as not existing.
          return ( isoFile.GetFileNames( this.StoreName ).Length != 0 );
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
      // Make sure the persistent store containing the file does not exist.
      if( this.Exists )
        throw new ItemAlreadyExistsException( this );

      // Check the item's parent.
      if( !( this.ParentFolder.Exists ) )
        throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.", this );

      try
      {
        IsolatedStorageFile isoFile = IsolatedFolder.m_domainStore;

        // Create the file.
        IsolatedStorageFileStream file = new IsolatedStorageFileStream( this.StoreName, FileMode.CreateNew, isoFile );
        // The stream is closed at once so the new empty file is not left open. A new file has
        // length 0.
        file.Close();
        m_size = 0;
      }
      catch( IsolatedStorageException ex )
      {
        // Only IsolatedStorageException is wrapped; other exceptions propagate as thrown.
        throw new FileSystemException( "The physical file represented by the item could not be created.", this, ex );
      }
    }

    #endregion

    #region protected override void DoRefresh( FileSystemEventsSession session );

    /// <summary>
    /// A missing file fails here rather than having its size reset.
    /// </summary>
    protected override void DoRefresh( FileSystemEventsSession session )
    {
      // Make sure the persistent store represented by this item exists.
      if( !( this.Exists ) )
        throw new ItemDoesNotExistException( this );

      // Update the size.
      this.RefreshSize();
    }

    #endregion

    #region protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions );

    protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      // Make sure the persistent store containing the file exists.
      if( !( this.Exists ) )
        throw new ItemDoesNotExistException( this );

      try
      {
        IsolatedStorageFile isoFile = IsolatedFolder.m_domainStore;
        // share is forwarded to the store stream; fileOptions is not used.
        return new IsolatedStorageFileStream( this.StoreName, FileMode.Open, FileAccess.Read, share, isoFile );
      }
      catch( IsolatedStorageException ex )
      {
        throw new FileSystemIOException( "The file item could not be opened for reading.", this, ex );
      }
    }

    #endregion

    #region protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions );

    protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions )
    {
      // Make sure the persistent store containing the file exists.
      if( !( this.Exists ) )
        throw new ItemDoesNotExistException( this );

      try
      {
        IsolatedStorageFile isoFile = IsolatedFolder.m_domainStore;

        // Open the file for writing.
        if( overwrite )
        {
          // Create truncates the existing content to zero length.
          return new IsolatedStorageFileStream( this.StoreName, FileMode.Create, FileAccess.Write, share, isoFile );
        }
        else
        {
          // Append writes after the current end and is only valid with FileAccess.Write.
          return new IsolatedStorageFileStream( this.StoreName, FileMode.Append, FileAccess.Write, share, isoFile );
        }
      }
      catch( IsolatedStorageException ex )
      {
        throw new FileSystemIOException( "The file item could not be opened for writing.", this, ex );
      }
    }

    #endregion

    // Abstract methods (signed internal in AbstractFileSystemItem

    #region public abstract bool IsSameAs( FileSystemItem target );

    public override bool IsSameAs( FileSystemItem target )
    {
      // The target is null.
      if( target == null )
        return false;

      // The target is not an instance of IsolatedFile.
      if( !( target is IsolatedFile ) )
        return false;

      // The target is the same file if it has the same full name since two files cannot have the same full name.
      return ( this.FullName == target.FullName );
    }

    #endregion

    #region protected override bool IsPathRooted( string path )

    /// <summary>
    /// Every isolated path is relative to the store, and a leading separator means the store root,
    /// so no path counts as rooted.
    /// </summary>
    protected override bool IsPathRooted( string path )
    {
      return false;
    }

    #endregion

    #region protected internal override void DoDelete( FileSystemEventsSession session );

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      // Make sure the persistent store containing the file exists.
      if( !( this.Exists ) )
        throw new ItemDoesNotExistException( this );

      // Delete the file.
      try
      {
        IsolatedStorageFile isoFile = IsolatedFolder.m_domainStore;
        isoFile.DeleteFile( this.StoreName );
        m_size = 0;
      }
      catch( IsolatedStorageException ex )
      {
        throw new FileSystemException( "The item could not be deleted.", this, ex );
      }
    }

    #endregion

    #region private string StoreName

    // The name of the file in the store: relative to the store, without a leading separator,
    // which the isolated storage of every runtime resolves inside the store.
    private string StoreName
    {
      get
      {
        // "\docs\a.txt" becomes "docs\a.txt".
        return this.FullName.TrimStart( Path.DirectorySeparatorChar );
      }
    }

    #endregion

    #region private void RefreshSize()

    /// <summary>
    /// Any failure, such as a missing file, leaves m_size at -1.
    /// </summary>
    private void RefreshSize()
    {
      // Get the size of the item.
      try
      {
        IsolatedStorageFile isoFile = IsolatedFolder.m_domainStore;
        using( IsolatedStorageFileStream stream = new IsolatedStorageFileStream( this.StoreName, FileMode.Open, isoFile ) )
        {
          m_size = stream.Length;
        }
      }
      catch
      {
        m_size = -1;
      }
    }

    #endregion

  }
}
