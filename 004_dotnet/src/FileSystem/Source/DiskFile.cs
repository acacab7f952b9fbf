/*
 * Represents one file on disk as a file-system item, with every disk access going through an
 * IFileInfo built by an IIOHandler: the instance's own handler or, when that is null, the static
 * default. The main constructor cleans and checks the path. When that fails it hands the exception
 * to the events session, which can supply a corrected path and ask for a retry. Attributes, times
 * and size are cached in fields, each paired with a "knows" flag. Getters read the disk only while
 * the flag is false, and setters write to disk when the file exists and update the cache in every
 * case. SetFileInfo must run whenever m_info is replaced, because it reloads that cache.
 */
using System;
using System.IO;
using Xceed.FileSystem.IO;
using Xceed.FileSystem.Util;
using Xceed.Utils.Strings;
using Xceed.Utils.Exceptions;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Represents a physical disk file.
  /// </summary>
  public class DiskFile : AbstractFile
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DiskFile"/> class.
    /// </summary>
    /// <param name="fileName">A string containing the full path of the target file.</param>

    public DiskFile( string fileName ) : this( FileSystemEvents.Empty, null, fileName )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiskFile"/> class.
    /// </summary>
    /// <param name="events">An instance of class <see cref="FileSystemEvents"/> defining the actions to perform on some <see cref="FileSystemItem"/> events.</param>
    /// <param name="userData">A <b>System.Object</b> defining the object to associate with the current item.</param>
    /// <param name="fileName">A string containing the full path of the target file.</param>

    public DiskFile( FileSystemEvents events, object userData, string fileName ) : this( events, userData, fileName, null )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiskFile"/> class.
    /// </summary>
    /// <param name="events">An instance of class <see cref="FileSystemEvents"/> defining the actions to perform on some <see cref="FileSystemItem"/> events.</param>
    /// <param name="userData">A <b>System.Object</b> defining the object to associate with the current item.</param>
    /// <param name="fileName">A string containing the full path of the target file.</param>
    /// <param name="ioHandler">The IO handler.</param>
    protected internal DiskFile( FileSystemEvents events, object userData, string fileName, IIOHandler ioHandler )
    {
      // The null check runs before the session is created, so a null name throws at once and never
      // reaches the path exception handler.
      if( fileName == null )
        throw new ArgumentNullException( "fileName" );

      // The handler must be assigned before any Path call below, because inside this class Path
      // resolves to the handler's path delegate. A null handler falls back to DefaultIOHandler on
      // every access.
      m_ioHandler = ioHandler;
      // These defaults stay until SetFileInfo finds an existing file. DoCreate treats a MinValue
      // time as "never set" and leaves the disk's own time.
      m_attributes = FileAttributes.Normal;
      m_creationTime = DateTime.MinValue;
      m_lastWriteTime = DateTime.MinValue;
      m_lastAccessTime = DateTime.MinValue;

      // The session receives every exception raised while the name is parsed below and decides
      // whether the parse is retried.
      FileSystemEventsSession session = events.CreateSession( this, userData );

      // orgFileName is the candidate path and may be rewritten by the session through the ref
      // argument, so each retry starts from it rather than from the partly cleaned fileName.
      string orgFileName = fileName;
      bool retry = false;

      do
      {
        fileName = orgFileName;
        retry = false;

        try
        {
          // Only trailing whitespace is removed: "a.txt  " becomes "a.txt", while leading spaces
          // stay part of the name.
          fileName = fileName.TrimEnd();

          if( fileName.Length == 0 )
            throw new ArgumentException( "The file name is empty or contains only whitespace.", "fileName" );

          // Invalid characters are checked before GetFullPath so the inner exception records the
          // exact offending character, which DefaultDiskItemPathExceptionHandler replaces with
          // '_'.
          int invalidCharIndex = fileName.IndexOfAny( InvalidChars );

          if( invalidCharIndex != -1 )
          {
            Exception innerException = new InvalidCharacterInPathException( fileName, invalidCharIndex, InvalidChars, this );
            ThrowException.ThrowArgumentException( "The file name contains invalid characters.", "fileName", innerException );
          }

          // Alternate separators are unified first, so with '/' as the alternate, "dir/a.txt"
          // becomes "dir" + separator + "a.txt".
          fileName = fileName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

          try
          {
            // A relative name is expanded to a full path here. Failures are wrapped in an
            // ArgumentException that keeps the original as its inner exception, which is the shape
            // the default handler inspects.
            fileName = Path.GetFullPath( fileName );
          }
          catch( Exception e )
          {
            ThrowException.ThrowArgumentException( "The filename is invalid.", "filename", e );
          }

          m_fullName = fileName;
          m_name = StringCheck.ReplaceNull( Path.GetFileName( fileName ) );

          // A path ending in a separator has an empty file name, so it is rejected as a folder.
          if( m_name.Length == 0 )
            throw new ArgumentException( "The file name represents a folder name.", "fileName" );


          try
          {
            // SetFileInfo fills the metadata cache when the file already exists. A path that is
            // too long is rewrapped, and that exception is still caught below and offered to the
            // session.
            this.SetFileInfo( this.IOHandler.NewFileInfo( m_fullName ) );
          }
          catch( PathTooLongException tooLong )
          {
            throw new FileSystemIOException( "Unable to set FileInfo for file : " + this.FullName, null, tooLong );
          }
        }
        catch( Exception exception )
        {
          // Every exception from the try block, including the wrapped ones thrown inside it, lands
          // here.
          ItemExceptionAction action = session.OnPathException( exception, this.GetType(), ref orgFileName );

          // Any action other than Retry rethrows the current exception with its stack intact.
          retry = ( action == ItemExceptionAction.Retry );

          //Throw the original error if we can't recover.
          if( retry == false )
            throw;
        }
      }
      while( retry );
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiskFile"/> class.
    /// </summary>
    /// <param name="info">The info.</param>
    /// <param name="ioHandler">The IO handler.</param>
    protected internal DiskFile( IFileInfo info, IIOHandler ioHandler )
    {
      // This constructor does no validation and opens no events session; the names are taken from
      // info as they are.
      if( info == null )
        throw new ArgumentNullException( "info" );

      m_ioHandler = ioHandler;
      m_fullName = info.FullName;
      m_name = info.Name;
      this.SetFileInfo( info );
    }

    /// <summary>
    /// Gets or sets the default FileShare value to use when opening disk file for automatic reading.
    /// </summary>
    /// <value>
    /// The default FileShare value to use when opening disk file for automatic reading.
    /// </value>
    public static FileShare DefaultAutomaticReadDiskFileShare
    {
      get
      {
        // A null backing field means the value was never set, so FileShare.Read applies. Setting
        // it changes the share used by every DiskFile through GetAutomaticReadFileShare.
        return ( mg_defaultReadFileShare ?? FileShare.Read );
      }
      set
      {
        mg_defaultReadFileShare = value;
      }
    }

    /// <summary>
    /// Gets or sets the default FileShare value to use when opening disk file for automatic writting.
    /// </summary>
    /// <value>
    /// The default FileShare value to use when opening disk file for automatic writting.
    /// </value>
    public static FileShare DefaultAutomaticWriteDiskFileShare
    {
      get
      {
        // Unset means FileShare.None, so automatic writes lock the file unless this is changed;
        // every DiskFile reads it through GetAutomaticWriteFileShare.
        return ( mg_defaultWriteFileShare ?? FileShare.None );
      }
      set
      {
        mg_defaultWriteFileShare = value;
      }
    }

    /// <summary>
    /// Read each time an instance with a null handler touches the disk, so changing it also affects
    /// items already built.
    /// </summary>
    public static IIOHandler DefaultIOHandler
    {
      get
      {
        return ( mg_defaultIOHandler ?? DotNetIOHandler.Instance );
      }

      set
      {
        mg_defaultIOHandler = value;
      }
    }


    /// <summary>
    /// The default DiskFile or DiskFolder OnPathException event handler to hook up to the DefaultFileSystemItemPathExceptionEvent.
    /// Corrects invalid drive letter usage and replaces invalid path chars with '_'.
    /// </summary>
    /// <param name="sender">The FileSystemItem throwing the event.</param>
    /// <param name="e">The event data.</param>
    public static void DefaultDiskItemPathExceptionHandler( object sender, PathExceptionEventArgs e )
    {
      // Both casts are tried because the same handler serves files and folders; any other sender
      // is left unchanged.
      DiskFile file = sender as DiskFile;
      DiskFolder folder = sender as DiskFolder;

      if( file != null || folder != null )
      {
        // Root detection uses the item's own path delegate, so it follows the same rules the item
        // used when it failed.
        IPathDelegate pathDelegate = ( ( file != null ) ? file.Path : folder.Path );

        // The incoming values are saved so that any exception during the correction restores the
        // event data as received.
        string oldPath = e.Path;
        ItemExceptionAction oldAction = e.Action;
        try
        {
          string newPath = e.Path;
          Exception exception = e.Exception;

          // Only ArgumentException wrappers are examined, and the decision rests on their inner
          // exception, which the constructor sets for GetFullPath and invalid-character failures.
          if( exception is ArgumentException )
          {
            exception = exception.InnerException;

            //If we have an 'a:filename path.
            if( exception is NotSupportedException )
            {
              bool isRooted = pathDelegate.IsPathRooted( newPath );
              if( isRooted == true )
              {
                // The root is kept so a drive colon survives. For "C:\dir\a:b.txt" the root is
                // "C:\", the full replace gives "C_\dir\a_b.txt", and root plus the text after
                // three characters gives "C:\dir\a_b.txt".
                string oldRoot = pathDelegate.GetPathRoot( newPath );
                int index = newPath.IndexOf( oldRoot );

                string path = newPath.Replace( ':', '_' );
                e.Path = oldRoot + path.Substring( oldRoot.Length );
              }
              else
              {
                // With no root to protect, every colon is replaced: "a:b.txt" becomes "a_b.txt".
                e.Path = newPath.Replace( ':', '_' );
              }

              // Retry tells the session that the item should try again with the changed path.
              e.Action = ItemExceptionAction.Retry;
            }
            else
            {
              // These inner exceptions are left uncorrected, so the action and the path stay as
              // they came in.
              if( exception is PathTooLongException || exception is ArgumentException )
              {
                //Unable to correct
              }
              else
              {
                InvalidCharacterInPathException invalidException = exception as InvalidCharacterInPathException;
                if( invalidException != null )
                {
                  // Every occurrence of the first invalid character found is replaced. For "a<b>c"
                  // where '<' is found first, the result is "a_b>c", and a later failed attempt
                  // reports '>', giving "a_b_c".
                  e.Path = newPath.Replace( invalidException.InvalidChar, '_' );
                  e.Action = ItemExceptionAction.Retry;
                }
              }
            }
          }
        }
        catch
        {
          //Just return no error correction as possible.
          e.Action = oldAction;
          e.Path = oldPath;
        }
      }
    }

    /// <summary>
    /// The handler is resolved on each access, never stored, so a null m_ioHandler tracks later
    /// changes to the default.
    /// </summary>
    protected IIOHandler IOHandler
    {
      get
      {
        return m_ioHandler ?? DefaultIOHandler;
      }
    }

    /// <summary>
    /// Inside instance members of this class, every "Path." call binds to this property and
    /// therefore to the handler's path delegate, not to System.IO.Path.
    /// </summary>
    internal IPathDelegate Path
    {
      get
      {
        return this.IOHandler.Path;
      }
    }

    /// <summary>
    /// Gets or sets the name of the current <see cref="DiskFile"/> item.
    /// </summary>
    /// <value><b>System.String</b>: A string containing the name of the current <see cref="DiskFile"/> item.</value>

    protected override string DoName
    {

      get
      {
        return m_name;
      }
      set
      {
        // An identical name is a no-op. The comparison is exact, so a change of letter case alone
        // still goes ahead.
        if( value == this.Name )
          return;

        // The parent is derived from the current full name, and a separator is appended when
        // missing so that parent + value forms a valid path.
        string parent = string.Empty;

        try
        {
          parent = StringCheck.ReplaceNull( Path.GetDirectoryName( m_fullName ) );
        }
        catch( PathTooLongException tooLong )
        {
          throw new FileSystemIOException( "The parent's full name is too long for file : " + m_fullName, null, tooLong );
        }

        if( !parent.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
          parent += Path.DirectorySeparatorChar;

        // Refresh makes Exists reflect the disk now instead of the state seen when m_info was
        // built.
        m_info.Refresh();

        //------------- name change

        if( m_info.Exists )
        {
          try
          {
            // The file is renamed on disk only if it exists; otherwise only the in-memory name
            // changes, and DoCreate later creates the file under it.
            m_info.MoveTo( parent + value );
          }
          catch( FileNotFoundException )
          {
          }
          catch( IOException )
          {
            throw new ItemAlreadyExistsException( this );
          }
        }

        // The cached names change only after the disk move succeeds, then m_info is rebuilt for
        // the new path, reloading the metadata.
        m_fullName = parent + value;
        m_name = value;

        try
        {
          this.SetFileInfo( this.IOHandler.NewFileInfo( m_fullName ) );
        }
        catch( PathTooLongException tooLong )
        {
          throw new FileSystemIOException( "Unable to set FileInfo for file : " + this.FullName, null, tooLong );
        }
      }
    }

    /// <summary>
    /// Gets the unique identifier of the item.
    /// </summary>
    /// <value>A unique string identifying the item.</value>

    protected override string DoFullName
    {
      get
      {
        return m_fullName;
      }
    }

    /// <summary>
    /// Gets or sets the item's attributes.
    /// </summary>
    /// <value>One or a combination of the flags defined in <see cref="FileAttributes"/>.</value>

    protected override FileAttributes DoAttributes
    {
      get
      {
        // The disk is read only while the value is unknown. If the file is missing, the cached
        // value (Normal, or the last value set) is returned without being marked known, so the
        // next call checks again.
        if( !m_knowsAttributes )
        {
          m_info.Refresh();

          if( m_info.Exists )
          {
            try
            {
              m_attributes = m_info.Attributes;
              m_knowsAttributes = true;
            }
            catch( FileNotFoundException )
            {
            }
          }
        }

        return m_attributes;
      }
      set
      {
        // The disk is written only when the file exists, but the cache is updated in every case,
        // so a value set on a missing file is applied later by DoCreate.
        m_info.Refresh();

        if( m_info.Exists )
        {
          try
          {
            m_info.Attributes = value;
          }
          catch( FileNotFoundException )
          {
          }
        }

        m_attributes = value;
        m_knowsAttributes = true;
      }
    }

    /// <summary>
    /// Gets or sets the item's creation time.
    /// </summary>
    /// <value><b>System.DateTime</b>: A <b>DateTime</b> object representing the creation time of the item.</value>

    protected override DateTime DoCreationDateTime
    {
      get
      {
        // Same lazy pattern as attributes; a missing file with an unknown time yields
        // DateTime.MinValue.
        if( !m_knowsCreationTime )
        {
          m_info.Refresh();

          if( m_info.Exists )
          {
            try
            {
              m_creationTime = m_info.CreationTime;
              m_knowsCreationTime = true;
            }
            catch( FileNotFoundException )
            {
            }
          }
        }

        return m_creationTime;
      }
      set
      {
        // A time set on a missing file is kept and written by DoCreate, unless it is MinValue,
        // which DoCreate skips.
        m_info.Refresh();

        if( m_info.Exists )
        {
          try
          {
            m_info.CreationTime = value;
          }
          catch( FileNotFoundException )
          {
          }
        }

        m_creationTime = value;
        m_knowsCreationTime = true;
      }
    }

    /// <summary>
    /// Gets or sets the item's last write time.
    /// </summary>
    /// <value><b>System.DateTime</b>: A <b>DateTime</b> object representing the last write time of the item.</value>

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        // Same lazy read as the creation time, with MinValue for a missing file that was never
        // given a value.
        if( !m_knowsLastWriteTime )
        {
          m_info.Refresh();

          if( m_info.Exists )
          {
            try
            {
              m_lastWriteTime = m_info.LastWriteTime;
              m_knowsLastWriteTime = true;
            }
            catch( FileNotFoundException )
            {
            }
          }
        }

        return m_lastWriteTime;
      }
      set
      {
        // Kept in the cache even when the file is missing, for DoCreate to apply.
        m_info.Refresh();

        if( m_info.Exists )
        {
          try
          {
            m_info.LastWriteTime = value;
          }
          catch( FileNotFoundException )
          {
          }
        }

        m_lastWriteTime = value;
        m_knowsLastWriteTime = true;
      }
    }

    /// <summary>
    /// Gets or sets the item's last access time.
    /// </summary>
    /// <value><b>System.DateTime</b>: A <b>DateTime</b> object representing the last access time of the item.</value>

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        // Same lazy read as the other times.
        if( !m_knowsLastAccessTime )
        {
          m_info.Refresh();

          if( m_info.Exists )
          {
            try
            {
              m_lastAccessTime = m_info.LastAccessTime;
              m_knowsLastAccessTime = true;
            }
            catch( FileNotFoundException )
            {
            }
          }
        }

        return m_lastAccessTime;
      }
      set
      {
        // Kept in the cache even when the file is missing, for DoCreate to apply.
        m_info.Refresh();

        if( m_info.Exists )
        {
          try
          {
            m_info.LastAccessTime = value;
          }
          catch( FileNotFoundException )
          {
          }
        }

        m_lastAccessTime = value;
        m_knowsLastAccessTime = true;
      }
    }

    /// <summary>
    /// Gets the current item's parent folder.
    /// </summary>
    /// <value><b>AbstractFolder:</b> An <see cref="AbstractFolder"/> object referring to the <see cref="FileSystemItem"/>'s parent or <b>null</b> if the <see cref="FileSystemItem"/> has no parent.</value>

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        // A new folder object is built on each call, using this file's own handler field, which
        // may be null.
        return this.CreateFolderInstance( m_info.Directory );
      }
    }

    /// <summary>
    /// Gets the root folder containing the current <see cref="FileSystemItem"/> item.
    /// </summary>
    /// <value><b>AbstractFolder:</b> An <see cref="AbstractFolder"/> object referring to the <see cref="FileSystemItem"/>'s root folder.</value>

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        // The root is taken from the containing directory's root and wrapped the same way as the
        // parent.
        return this.CreateFolderInstance( m_info.Directory.Root );
      }
    }

    /// <summary>
    /// Gets a value indicating whether the current <see cref="FileSystemItem"/> item exists.
    /// </summary>
    /// <value><b>System.Boolean</b>: <b>True</b> if the current <see cref="FileSystemItem"/> item exists, otherwise <b>false</b>.</value>

    protected override bool DoExists
    {
      get
      {
        // Unlike most members here, Exists is read without calling Refresh first.
        return m_info.Exists;
      }
    }

    /// <summary>
    /// Gets the size of the item.
    /// </summary>
    /// <value><b>System.Int64:</b> A <b>System.Int64</b> representing the number of bytes in the current <see cref="FileSystemItem"/> item.</value>

    protected override long DoSize
    {
      get
      {
        // Unlike the other cached values, size throws for a missing file instead of returning a
        // default. The cached length is reused until DoRefresh, a write open or a delete clears
        // the flag.
        if( !m_knowsSize )
        {
          m_info.Refresh();

          if( !m_info.Exists )
            throw new ItemDoesNotExistException( this );

          try
          {
            m_size = m_info.Length;
            m_knowsSize = true;
          }
          catch( FileNotFoundException e )
          {
            throw new ItemDoesNotExistException( this, e );
          }
        }

        return m_size;
      }
    }

    protected override IBatchUpdateable BatchUpdateable
    {
      get
      {
        return null;
      }
    }

    public ReparsePointTags ReparsePointTags
    {
      get
      { return m_info.ReparsePointTags; }
    }

    public bool IsReparseTagNameSurrogate()
    {
      // True when the name-surrogate bit is among the file's reparse tags.
      return (this.ReparsePointTags & ReparsePointTags.ReparseTagNameSurrogate) != 0;
    }

    protected override void DoRefresh( FileSystemEventsSession session )
    {
      // Only the flags are cleared and the disk is not touched; each getter reloads its value on
      // next use.
      m_knowsAttributes = false;
      m_knowsCreationTime = false;
      m_knowsLastWriteTime = false;
      m_knowsLastAccessTime = false;
      m_knowsSize = false;
    }

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      // The order is existence, then read-only, then delete: read-only files are refused rather
      // than having the attribute cleared.
      m_info.Refresh();

      if( !m_info.Exists )
        throw new ItemDoesNotExistException( this );

      if( ( m_info.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      try
      {
        m_info.Delete();
      }
      catch( Exception e )
      {
        // Every exception from Delete is wrapped in a FileSystemException, with the original kept
        // as its inner exception.
        throw new FileSystemException( "The file could not be deleted because it is currently in use.", this, e );
      }

      // After deletion, times and attributes are marked known with their empty defaults, so
      // getters return MinValue and Normal without touching the disk.
      m_creationTime = DateTime.MinValue;
      m_knowsCreationTime = true;

      m_lastAccessTime = DateTime.MinValue;
      m_knowsLastAccessTime = true;

      m_lastWriteTime = DateTime.MinValue;
      m_knowsLastWriteTime = true;

      m_attributes = FileAttributes.Normal;
      m_knowsAttributes = true;

      // Size is zeroed but flagged unknown, so DoSize checks the disk again and throws
      // ItemDoesNotExistException for the deleted file.
      m_size = 0;
      m_knowsSize = false;
    }

    protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      m_info.Refresh();

      if( !m_info.Exists )
        throw new ItemDoesNotExistException( this );

      // Streams are opened with a 64 KB buffer.
      const int bufferSize = 65536;

      try
      {
        Stream stream = m_info.Open( FileMode.Open, FileAccess.Read, share, bufferSize, fileOptions );
        return stream;
      }
      catch( IOException e )
      {
        throw new FileSystemIOException( "The file item could not be opened for reading.", this, e );
      }
    }

    protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions )
    {
      m_info.Refresh();

      if( !m_info.Exists )
        throw new ItemDoesNotExistException( this );

      // Read-only files are refused before any open is tried.
      if( ( m_info.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      const int bufferSize = 65536;

      try
      {
        // The size flag is cleared before opening because writing changes the length; the next
        // DoSize rereads it from disk.
        m_knowsSize = false;

        if( overwrite )
        {
          // Overwrite uses FileMode.Create, which truncates the existing file to zero length.
          Stream stream = m_info.Open( FileMode.Create, FileAccess.Write, share, bufferSize, fileOptions );
          return stream;
        }
        else
        {
          // Without overwrite, the existing file is opened and positioned at its end so writes
          // append. If the seek fails, that stream is closed and the file is reopened in Append
          // mode.
          Stream stream = m_info.Open( FileMode.Open, FileAccess.Write, share, bufferSize, fileOptions );

          try
          {
            stream.Seek( 0, SeekOrigin.End );
            return stream;
          }
          catch
          {
            stream.Close();
            return m_info.Open( FileMode.Append, FileAccess.Write, share );
          }
        }
      }
      catch( IOException e )
      {
        // Only IOException is wrapped; other exceptions reach the caller unchanged.
        throw new FileSystemIOException( "The file item could not be opened for writing.", this, e );
      }
    }

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      // Creating refuses an existing file instead of truncating it.
      m_info.Refresh();

      if( m_info.Exists )
        throw new ItemAlreadyExistsException( this );

      bool created = false;

      try
      {
        // The created stream is closed at once, leaving an empty unlocked file, and Refresh lets
        // the metadata writes below target it.
        m_info.Create().Close();
        created = true;
        m_info.Refresh();

        // Values set while the file did not exist, through setters or DoSetMetadata, are applied
        // now; MinValue means "never set" and keeps the time the system assigned.
        if( m_creationTime != DateTime.MinValue )
        {
          m_info.CreationTime = m_creationTime;
          m_knowsCreationTime = true;
        }

        if( m_lastWriteTime != DateTime.MinValue )
        {
          m_info.LastWriteTime = m_lastWriteTime;
          m_knowsLastWriteTime = true;
        }

        if( m_lastAccessTime != DateTime.MinValue )
        {
          m_info.LastAccessTime = m_lastAccessTime;
          m_knowsLastAccessTime = true;
        }

        try
        {
          // Attributes are always written, Normal by default. If the value is refused, the flag is
          // cleared so the getter rereads the real attributes.
          m_info.Attributes = m_attributes;
          m_knowsAttributes = true;
        }
        catch( ArgumentException )
        {
          m_knowsAttributes = false;
        }

        m_size = 0;
        m_knowsSize = true;
      }
      catch( Exception e )
      {
        // If a step fails after the file was made, the new file is deleted so the failure leaves
        // no empty file. Errors from that delete are ignored so the original error is reported.
        try
        {
          if( created )
            m_info.Delete();
        }
        catch
        {
        }

        throw new FileSystemException( "The physical file represented by the item could not be created.", this, e );
      }
    }

    /// <summary>
    /// Unlike DoCreate, this creates and opens the file in one step and does not apply pending
    /// times or attributes.
    /// </summary>
    protected override Stream DoCreateWrite( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      m_info.Refresh();

      if( m_info.Exists )
        throw new ItemAlreadyExistsException( this );

      const int bufferSize = 65536;

      try
      {
        m_knowsSize = false;
        Stream stream = m_info.Open( FileMode.Create, FileAccess.Write, share, bufferSize, fileOptions );
        return stream;
      }
      catch( IOException e )
      {
        throw new FileSystemIOException( "The file item could not be created and opened for writing.", this, e );
      }
    }

    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
        return false;

      // Matching needs a DiskFile target with an exactly equal full name, so "C:\A.txt" and
      // "c:\a.txt" do not match.
      return ( ( target is DiskFile ) && ( m_fullName == target.FullName ) );
    }

    protected override bool IsPathRooted( string path )
    {
      // A path starting with a separator, such as "\dir\a.txt", is reported as not rooted, even
      // though it has a root.
      path = path.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      if( path.StartsWith( Path.DirectorySeparatorChar.ToString() ) )
        return false;

      bool result;

      try
      {
        // Rooted means a non-empty root: "C:\dir" has root "C:\", while "dir\a.txt" has none.
        result = ( StringCheck.ReplaceNull( Path.GetPathRoot( path ) ).Length > 0 );
      }
      catch( PathTooLongException tooLong )
      {
        throw new FileSystemIOException( "The root path is too long for path : " + path, null, tooLong );
      }

      return result;
    }

    protected override void DoMoveTo( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles )
    {
      bool moved = false;
      string destinationPath = null;

      // The direct disk move is tried only for a DiskFile destination on the same root that does
      // not exist yet; every other case goes to the base implementation.
      if( destination is DiskFile )
        destinationPath = ( (DiskFile) destination ).FullName;

      if( ( destinationPath != null ) && this.RootFolder.IsSameAs( destination.RootFolder ) && !( destination.Exists ) )
      {
        // Creating the missing parent is wrapped in a sub-operation, and the finally block ensures
        // EndSubOperation runs even if Create throws.
        if( !( destination.ParentFolder.Exists ) )
        {
          session.Events.BeginSubOperation();

          try
          {
            destination.ParentFolder.Create();
          }
          finally
          {
            session.Events.EndSubOperation();
          }
        }

        try
        {
          // Progress is reported as 0 and then the whole size, because the move happens in one
          // step.
          session.OnBytesProcessed( 0 );
          // Any failure of the move is swallowed and left to the base fallback. Once MoveTo
          // succeeds, moved is already true, so a later error in Size does not trigger a second
          // move.
          m_info.MoveTo( destinationPath );
          moved = true;
          session.OnBytesProcessed( this.Size );
        }
        catch
        {
        }
      }

      // m_fullName still holds the source path, so the item keeps naming the source, and its info
      // is rebuilt for that path.
      if( moved )
        this.SetFileInfo( this.IOHandler.NewFileInfo( m_fullName ) );
      else
        base.DoMoveTo( session, destination, replaceExistingFiles );
    }

    protected override FileShare GetAutomaticReadFileShare()
    {
      // Uses the static default, which applies to all disk files.
      return DefaultAutomaticReadDiskFileShare;
    }

    protected virtual DiskFolder CreateFolderInstance( FileSystemEvents events, object userData, string folderName )
    {
      // The folder receives this file's handler field, so when it is null the folder also falls
      // back to the default.
      return new DiskFolder( events, userData, folderName, m_ioHandler );
    }

    protected virtual DiskFolder CreateFolderInstance( IDirectoryInfo directoryInfo )
    {
      return new DiskFolder( directoryInfo, m_ioHandler );
    }

    protected override FileShare GetAutomaticWriteFileShare()
    {
      // Uses the static default, FileShare.None unless it was changed.
      return DefaultAutomaticWriteDiskFileShare;
    }

    protected override void DoGetMetadata( FileSystemEventsSession session, FileSystemItem targetItem, ref DateTime? creationDateTime, ref DateTime? lastWriteDateTime, ref DateTime? lastAccessDateTime, ref FileAttributes? attributes, ref object extraMetadata )
    {
      DateTime nullDateTime = DateTime.MinValue;

      // If any of the four values is unknown, all four are reloaded together after a single
      // Refresh.
      if( ( m_knowsCreationTime == false ) || ( m_knowsLastWriteTime == false ) || ( m_knowsLastAccessTime == false ) || ( m_knowsAttributes == false ) )
      {
        bool success = false;
        m_info.Refresh();

        // The assignment inside the condition stores the existence result in success and also
        // tests it.
        if( success = m_info.Exists )
        {
          try
          {
            m_creationTime = m_info.CreationTime;
            m_lastWriteTime = m_info.LastWriteTime;
            m_lastAccessTime = m_info.LastAccessTime;
            m_attributes = m_info.Attributes;

            m_knowsCreationTime = true;
            m_knowsLastWriteTime = true;
            m_knowsLastAccessTime = true;
            m_knowsAttributes = true;
          }
          catch( FileNotFoundException )
          {
            success = false;
          }
        }

        // On failure, all four values are reset and flagged unknown, even those known before, so
        // each is returned as null.
        if( success == false )
        {
          m_creationTime = nullDateTime;
          m_lastWriteTime = nullDateTime;
          m_lastAccessTime = nullDateTime;
          m_attributes = FileAttributes.Normal;

          m_knowsCreationTime = false;
          m_knowsLastWriteTime = false;
          m_knowsLastAccessTime = false;
          m_knowsAttributes = false;
        }
      }

      // A null out-value tells the caller the value is unknown, rather than passing
      // DateTime.MinValue on.
      if( m_knowsCreationTime == true )
        creationDateTime = m_creationTime;
      else
        creationDateTime = null;

      if( m_knowsLastWriteTime == true )
        lastWriteDateTime = m_lastWriteTime;
      else
        lastWriteDateTime = null;

      if( m_knowsLastAccessTime == true )
        lastAccessDateTime = m_lastAccessTime;
      else
        lastAccessDateTime = null;

      if( m_knowsAttributes == true )
        attributes = m_attributes;
      else
        attributes = null;
    }

    protected override void DoSetMetadata( FileSystemEventsSession session, FileSystemItem sourceItem, DateTime? creationDateTime, DateTime? lastWriteDateTime, DateTime? lastAccessDateTime, FileAttributes? attributes, object extraMetadata )
    {
      DateTime nullDateTime = DateTime.MinValue;

      // An incoming MinValue is treated as null, so it never reaches the disk or the cache and
      // cannot be mistaken later for a real time.
      if( ( creationDateTime != null ) && ( creationDateTime.Equals( nullDateTime ) == true ) )
        creationDateTime = null;

      if( ( lastWriteDateTime != null ) && ( lastWriteDateTime.Equals( nullDateTime ) == true ) )
        lastWriteDateTime = null;

      if( ( lastAccessDateTime != null ) && ( lastAccessDateTime.Equals( nullDateTime ) == true ) )
        lastAccessDateTime = null;

      m_info.Refresh();

      // The disk is written only when the file exists, but the cache below is updated in every
      // case, so DoCreate can apply the values later.
      if( m_info.Exists )
      {
        try
        {
          if( creationDateTime != null )
            m_info.CreationTime = (DateTime) creationDateTime;

          if( lastWriteDateTime != null )
            m_info.LastWriteTime = (DateTime) lastWriteDateTime;

          if( lastAccessDateTime != null )
            m_info.LastAccessTime = (DateTime) lastAccessDateTime;

          if( attributes != null )
            m_info.Attributes = (FileAttributes) attributes;
        }
        catch( FileNotFoundException )
        {
        }
      }

      if( creationDateTime != null )
      {
        m_creationTime = (DateTime) creationDateTime;
        m_knowsCreationTime = true;
      }

      if( lastWriteDateTime != null )
      {
        m_lastWriteTime = (DateTime) lastWriteDateTime;
        m_knowsLastWriteTime = true;
      }

      if( lastAccessDateTime != null )
      {
        m_lastAccessTime = (DateTime) lastAccessDateTime;
        m_knowsLastAccessTime = true;
      }

      if( attributes != null )
      {
        m_attributes = (FileAttributes) attributes;
        m_knowsAttributes = true;
      }
    }

    /// <summary>
    /// Sets the file info.
    /// </summary>
    /// <param name="info">File info</param>
    private void SetFileInfo( IFileInfo info )
    {
      // Every replacement of m_info goes through here. For a missing file, the flags are cleared
      // but the field values are kept, so values set earlier stay pending for DoCreate.
      m_info = info;

      if( m_info.Exists )
      {
        m_attributes = m_info.Attributes;
        m_knowsAttributes = true;

        m_creationTime = m_info.CreationTime;
        m_knowsCreationTime = true;

        m_lastAccessTime = m_info.LastAccessTime;
        m_knowsLastAccessTime = true;

        m_lastWriteTime = m_info.LastWriteTime;
        m_knowsLastWriteTime = true;

        m_size = m_info.Length;
        m_knowsSize = true;
      }
      else
      {
        m_knowsAttributes = false;
        m_knowsCreationTime = false;
        m_knowsLastAccessTime = false;
        m_knowsLastWriteTime = false;
        m_knowsSize = false;
      }
    }

    private string m_name;
    private string m_fullName;

    private FileAttributes m_attributes;
    private bool m_knowsAttributes;

    private DateTime m_creationTime;
    private bool m_knowsCreationTime;

    private DateTime m_lastWriteTime;
    private bool m_knowsLastWriteTime;

    private DateTime m_lastAccessTime;
    private bool m_knowsLastAccessTime;

    private long m_size;
    private bool m_knowsSize;

    private IFileInfo m_info;
    private IIOHandler m_ioHandler;

    /// <summary>
    /// Static fields shared by every instance, where null means the built-in default applies.
    /// </summary>
    private static FileShare? mg_defaultReadFileShare;
    private static FileShare? mg_defaultWriteFileShare;
    private static IIOHandler mg_defaultIOHandler;
  }
}
