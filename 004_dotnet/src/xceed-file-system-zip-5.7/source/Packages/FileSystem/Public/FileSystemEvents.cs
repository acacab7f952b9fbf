using System;
using System.Threading;

namespace Xceed.FileSystem
{
  /// <summary>
  /// The set of callbacks a file system operation reports to. An instance is handed to an
  /// operation, which creates a session (CreateSession) to report the progression of its items
  /// and bytes, the folders it scans and the exceptions it meets.
  /// </summary>
  /// <remarks>
  /// An operation that performs other operations with the same events brackets them with
  /// BeginSubOperation and EndSubOperation: the sessions created meanwhile report nothing, so the
  /// caller sees the progression of its own operation only.
  /// </remarks>
  public class FileSystemEvents
  {
    #region Constructors

    public FileSystemEvents()
    {
    }

    #endregion

    #region Public Events

    /// <summary>
    /// Occurs as the bytes of a file are processed.
    /// </summary>
    public event ByteProgressionEventHandler ByteProgression;

    /// <summary>
    /// Occurs when an item starts being processed.
    /// </summary>
    public event ItemProgressionEventHandler ItemProgression;

    /// <summary>
    /// Occurs when an exception is met while processing an item. The handler chooses the action.
    /// </summary>
    public event ItemExceptionEventHandler ItemException;

    /// <summary>
    /// Occurs when a path given to an item is invalid. The handler may correct it and retry.
    /// </summary>
    public event PathExceptionEventHandler PathException;

    /// <summary>
    /// Occurs when a folder is scanned for its files and folders.
    /// </summary>
    public event ScanningFolderEventHandler ScanningFolder;

    #endregion

    #region Public Properties

    /// <summary>
    /// An instance with no handler, for the operations called without events.
    /// </summary>
    public static FileSystemEvents Empty
    {
      get
      {
        return mg_empty;
      }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Creates the session through which one operation reports its progression.
    /// </summary>
    /// <param name="sender">The object performing the operation.</param>
    /// <param name="userData">The user data handed to the operation.</param>
    public virtual FileSystemEventsSession CreateSession( object sender, object userData )
    {
      return new FileSystemEventsSession( this, sender, userData );
    }

    /// <summary>
    /// Marks the beginning of an operation performed on behalf of another one.
    /// </summary>
    public void BeginSubOperation()
    {
      Interlocked.Increment( ref m_subOperationLevel );
    }

    /// <summary>
    /// Marks the end of an operation begun with BeginSubOperation.
    /// </summary>
    public void EndSubOperation()
    {
      if( Interlocked.Decrement( ref m_subOperationLevel ) < 0 )
      {
        Interlocked.Increment( ref m_subOperationLevel );
        throw new InvalidOperationException( "EndSubOperation was called without a matching BeginSubOperation." );
      }
    }

    #endregion

    #region Internal Properties

    internal bool IsInSubOperation
    {
      get
      {
        return ( m_subOperationLevel > 0 );
      }
    }

    #endregion

    #region Protected Members

    protected internal virtual bool WantsByteProgression
    {
      get
      {
        return ( this.ByteProgression != null );
      }
    }

    protected internal virtual bool WantsItemProgression
    {
      get
      {
        return ( this.ItemProgression != null );
      }
    }

    protected internal virtual bool WantsItemException
    {
      get
      {
        return ( this.ItemException != null );
      }
    }

    protected internal virtual bool WantsPathException
    {
      get
      {
        return ( this.PathException != null );
      }
    }

    protected internal virtual bool WantsScanningFolder
    {
      get
      {
        return ( this.ScanningFolder != null );
      }
    }

    protected internal virtual void OnByteProgression( object sender, ByteProgressionEventArgs e )
    {
      this.ValidateParams( sender, e );

      if( this.ByteProgression != null )
        this.ByteProgression( sender, e );
    }

    protected internal virtual void OnItemProgression( object sender, ItemProgressionEventArgs e )
    {
      this.ValidateParams( sender, e );

      if( this.ItemProgression != null )
        this.ItemProgression( sender, e );
    }

    protected internal virtual void OnItemException( object sender, ItemExceptionEventArgs e )
    {
      this.ValidateParams( sender, e );

      if( this.ItemException != null )
        this.ItemException( sender, e );
    }

    protected internal virtual void OnPathException( object sender, PathExceptionEventArgs e )
    {
      this.ValidateParams( sender, e );

      if( this.PathException != null )
        this.PathException( sender, e );
    }

    protected internal virtual void OnScanningFolder( object sender, ScanningFolderEventArgs e )
    {
      this.ValidateParams( sender, e );

      if( this.ScanningFolder != null )
        this.ScanningFolder( sender, e );
    }

    /// <summary>
    /// Checks the parameters handed to an event raiser.
    /// </summary>
    protected void ValidateParams( object sender, EventArgs e )
    {
      if( e == null )
        throw new ArgumentNullException( "e" );
    }

    #endregion

    #region Private Fields

    private int m_subOperationLevel;

    private static readonly FileSystemEvents mg_empty = new FileSystemEvents();

    #endregion
  }
}
