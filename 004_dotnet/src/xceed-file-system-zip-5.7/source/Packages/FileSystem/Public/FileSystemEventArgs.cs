using System;

namespace Xceed.FileSystem
{

  #region FileSystemEventArgs

  // Summary:
  //     Base class for the data of file system events.
  public class FileSystemEventArgs : System.EventArgs
  {
    public FileSystemEventArgs()
    {
    }

    // Summary:
    //     Gets or sets the item to which the current item is copied or moved.
    public FileSystemItem TargetItem
    {
      get { return this.m_targetItem; }
      set { this.m_targetItem = value; }
    }

    // Summary:
    //     Gets or sets the file system item being processed.
    public FileSystemItem CurrentItem
    {
      get { return this.m_currentItem; }
      set { this.m_currentItem = value; }
    }

    // Summary:
    //     Gets or sets the user-defined data passed to the operation that raised
    //     the event.
    public object UserData
    {
      get { return this.m_userData; }
      set { this.m_userData = value; }
    }

    #region Protected Member Variables

    protected object m_userData;
    protected FileSystemItem m_currentItem;
    protected FileSystemItem m_targetItem;

    #endregion
  }

  // Summary:
  //     Provides byte progression information about the file currently being
  //     processed and about all files of the operation.
  public class ByteProgressionEventArgs : FileSystemEventArgs
  {
    /// <summary>
    /// Both progress objects are required, so neither getter ever returns null.
    /// </summary>
    public ByteProgressionEventArgs(
      ProgressionInfo currentFileBytes,
      ProgressionInfo allFilesBytes
      )
    {
      if( currentFileBytes == null )
      {
        throw new ArgumentNullException( "currentFileBytes" );
      }

      if( allFilesBytes == null )
      {
        throw new ArgumentNullException( "allFilesBytes" );
      }

      this.m_currentFileBytes = currentFileBytes;
      this.m_allFilesBytes = allFilesBytes;
    }

    // Summary:
    //     Indicates progression information about the current and total bytes read
    //     and written for all files being operated on.
    public ProgressionInfo AllFilesBytes
    {
      get { return this.m_allFilesBytes; }

    }

    public ProgressionInfo CurrentFileBytes
    {
      get { return this.m_currentFileBytes; }

    }

    #region Protected Member Variables

    protected ProgressionInfo m_currentFileBytes;
    protected ProgressionInfo m_allFilesBytes;

    #endregion
  }

  /// <summary>
  /// Carries an exception raised for one item. Its Action decides whether the operation retries the
  /// item, rethrows, or goes on.
  /// </summary>
  public class ItemExceptionEventArgs : FileSystemEventArgs
  {
    #region Public Methods

    public ItemExceptionEventArgs()
    {
    }

    #endregion

    #region Public Properties

    // Summary:
    //     Gets or sets the exception that is being manipulated.
    //
    // Returns:
    //     The Exception that was thrown.
    public System.Exception Exception
    {
      get
      {
        return m_exception;
      }
      set
      {
        // Null is rejected, so once assigned the property never holds null again; before the first
        // set it is null.
        if( value == null )
        {
          throw new ArgumentNullException();
        }
        m_exception = value;
      }
    }

    // Summary:
    //     Gets or sets the action to take for the exception: retry the operation,
    //     throw the exception to the caller, or another defined action.
    public ItemExceptionAction Action
    {
      get
      {
        return m_action;
      }
      set
      {
        // Values without a defined member are rejected, e.g. (ItemExceptionAction)99.
        if( !Enum.IsDefined( typeof( ItemExceptionAction ), value ) )
        {
          throw new ArgumentException( @"Unknown ItemExceptionAction value provided.", "Action" );
        }
        m_action = value;
      }
    }

    #endregion

    #region Protected Member Variables

    protected System.Exception m_exception;
    protected ItemExceptionAction m_action;

    #endregion
  }

  public class ItemProgressionEventArgs : FileSystemEventArgs
  {
    #region Public Methods

    /// <summary>
    /// The item count is required, so AllItems is never null.
    /// </summary>
    public ItemProgressionEventArgs(
      ProgressionInfo allItems
      )
    {
      if( allItems == null )
      {
        throw new ArgumentNullException( "allItems" );
      }

      m_allItems = allItems;

    }

    #endregion

    #region Public Properties

    public ProgressionInfo AllItems
    {
      get
      {
        return m_allItems;
      }
    }

    #endregion

    #region Protected Member Variables

    protected ProgressionInfo m_allItems;
    #endregion
  }

  public class PathExceptionEventArgs : ItemExceptionEventArgs
  {
    #region Attributes

    protected string PathInternal;
    protected Type FileSystemTypeInternal;

    #endregion

    #region Construction

    /// <summary>
    /// Default parameterless constructor
    /// </summary>
    public PathExceptionEventArgs()
    {
      // Path starts empty rather than null, and its setter keeps it non-null.
      PathInternal = string.Empty;
      // Assigning through the setter turns null into typeof(FileSystemItem), so FileSystemType
      // never reads as null.
      FileSystemType = null;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Path of the item which generated the exception
    /// </summary>
    public string Path
    {
      get
      {
        return PathInternal;
      }
      set
      {
        if( value == null )
        {
          throw new ArgumentNullException();
        }
        PathInternal = value;
      }
    }

    /// <summary>
    /// Type of the sub class of FileSystemItem
    /// </summary>
    public Type FileSystemType
    {
      get
      {
        return FileSystemTypeInternal;
      }
      // Only code in this assembly may set the type; the public can only read it.
      internal set
      {
        if( value == null )
        {
          value = typeof( FileSystemItem );
        }
        FileSystemTypeInternal = value;
      }
    }

    #endregion
  }

  // Summary:
  //     Provides data for the event which occurs each time a folder is scanned
  //     for available files and folders.
  public class ScanningFolderEventArgs : FileSystemEventArgs
  {
    public ScanningFolderEventArgs()
    {
    }
  }
  #endregion
}
