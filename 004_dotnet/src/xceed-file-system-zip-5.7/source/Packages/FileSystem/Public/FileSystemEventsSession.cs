using System;
using System.Collections.Generic;
using System.Reflection;

namespace Xceed.FileSystem
{
  /// <summary>
  /// The state of one file system operation: the queue of item pairs (source and target) it
  /// processes, the progression of its items and bytes, and the reporting of its events to
  /// the FileSystemEvents that created it.
  /// </summary>
  /// <remarks>
  /// BuildList fills the queue with OnNewItemToProcess; the List* methods drain it with
  /// GetNextItemPair, which reports each item as it starts, then call OnItemCompleted.
  /// A session created during a sub-operation reports nothing: exceptions are then thrown to
  /// the operation that began the sub-operation.
  /// </remarks>
  public class FileSystemEventsSession
  {
    #region Constructors

    protected internal FileSystemEventsSession( FileSystemEvents events, object sender, object userData )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      m_events = events;
      m_sender = sender;
      m_userData = userData;
      m_isSubOperation = events.IsInSubOperation;

      m_currentFileBytes = new ProgressionInfo();
      m_allFilesBytes = new ProgressionInfo();
      m_allItems = new ProgressionInfo();

      m_byteProgressionArgs = new ByteProgressionEventArgs( m_currentFileBytes, m_allFilesBytes );
      m_itemProgressionArgs = new ItemProgressionEventArgs( m_allItems );
    }

    #endregion

    #region Public Properties

    public FileSystemEvents Events
    {
      get
      {
        return m_events;
      }
    }

    public object UserData
    {
      get
      {
        return m_userData;
      }
      set
      {
        m_userData = value;
      }
    }

    /// <summary>
    /// Gets or sets the item being processed.
    /// </summary>
    public FileSystemItem CurrentItem
    {
      get
      {
        return m_currentItem;
      }
      set
      {
        m_currentItem = value;
      }
    }

    /// <summary>
    /// Indicates that no item pair is left to process.
    /// </summary>
    public bool IsEmpty
    {
      get
      {
        foreach( ItemPair pair in m_items )
        {
          if( ( pair != null ) && ( pair.current != null ) )
            return false;
        }

        return true;
      }
    }

    #endregion

    #region Item Queue

    /// <summary>
    /// Queues an item to process, with the item it is copied or moved to, if any. The item counts
    /// in the total of items. A pair without a current item only counts in the total: the item
    /// is processed by the caller itself (OnProcessingNewItem).
    /// </summary>
    public void OnNewItemToProcess( FileSystemItem currentItem, FileSystemItem targetItem )
    {
      m_items.Enqueue( new ItemPair( currentItem, targetItem ) );
      m_allItems.Total += 1;

      AbstractFile file = currentItem as AbstractFile;

      if( ( file != null ) && this.ReportsBytes )
        m_allFilesBytes.Total += this.GetFileSize( file );
    }

    /// <summary>
    /// Takes the next item pair to process and reports it as the current item.
    /// Returns null when no item is left.
    /// </summary>
    /// <param name="countBytes">True when the bytes of the item are processed (copy, move):
    /// the size of a file becomes the total of the current file bytes.</param>
    public ItemPair GetNextItemPair( bool countBytes )
    {
      while( m_items.Count > 0 )
      {
        ItemPair pair = m_items.Dequeue();

        if( ( pair == null ) || ( pair.current == null ) )
          continue;

        this.OnProcessingNewItem( pair.current, pair.target, countBytes );
        return pair;
      }

      return null;
    }

    /// <summary>
    /// Reports that an item starts being processed.
    /// </summary>
    public void OnProcessingNewItem( FileSystemItem currentItem, FileSystemItem targetItem, bool countBytes )
    {
      m_currentItem = currentItem;
      m_targetItem = targetItem;

      m_currentFileBytes.Processed = 0;
      m_currentFileBytes.Total = 0;

      AbstractFile file = currentItem as AbstractFile;

      if( countBytes && ( file != null ) && this.ReportsBytes )
        m_currentFileBytes.Total = this.GetFileSize( file );

      if( this.IsReporting && m_events.WantsItemProgression && ( currentItem != null ) )
      {
        m_itemProgressionArgs.CurrentItem = currentItem;
        m_itemProgressionArgs.TargetItem = targetItem;
        m_itemProgressionArgs.UserData = m_userData;

        this.Raise( delegate { m_events.OnItemProgression( m_sender, m_itemProgressionArgs ); } );

        m_userData = m_itemProgressionArgs.UserData;
      }
    }

    /// <summary>
    /// Reports that the current item is done.
    /// </summary>
    public void OnItemCompleted()
    {
      if( m_allItems.Processed < m_allItems.Total )
        m_allItems.Processed += 1;
    }

    /// <summary>
    /// Reports that the operation is done: every counted item is processed.
    /// </summary>
    public void OnCompletion()
    {
      m_allItems.Processed = m_allItems.Total;
      m_currentItem = null;
      m_targetItem = null;
    }

    #endregion

    #region Byte Progression

    /// <summary>
    /// Reports bytes of the current file processed.
    /// </summary>
    public void OnBytesProcessed( long count )
    {
      m_currentFileBytes.Processed += count;
      m_allFilesBytes.Processed += count;

      if( this.IsReporting && m_events.WantsByteProgression )
      {
        m_byteProgressionArgs.CurrentItem = m_currentItem;
        m_byteProgressionArgs.TargetItem = m_targetItem;
        m_byteProgressionArgs.UserData = m_userData;

        this.Raise( delegate { m_events.OnByteProgression( m_sender, m_byteProgressionArgs ); } );

        m_userData = m_byteProgressionArgs.UserData;
      }
    }

    /// <summary>
    /// Reports the bytes of the current file not reported yet: the file is done.
    /// </summary>
    public void OnBytesCompleted()
    {
      long remaining = m_currentFileBytes.Total - m_currentFileBytes.Processed;

      if( remaining > 0 )
        this.OnBytesProcessed( remaining );
    }

    /// <summary>
    /// Takes back the bytes reported for the current file, which is processed again or skipped.
    /// </summary>
    public void OnUndoBytesProcessed()
    {
      m_allFilesBytes.Processed -= m_currentFileBytes.Processed;
      m_currentFileBytes.Processed = 0;
    }

    #endregion

    #region Other Events

    /// <summary>
    /// Reports that a folder is scanned for its items.
    /// </summary>
    public void OnScanningFolder( AbstractFolder folder )
    {
      if( this.IsReporting && m_events.WantsScanningFolder )
      {
        ScanningFolderEventArgs args = new ScanningFolderEventArgs();
        args.CurrentItem = folder;
        args.UserData = m_userData;

        this.Raise( delegate { m_events.OnScanningFolder( m_sender, args ); } );

        m_userData = args.UserData;
      }
    }

    /// <summary>
    /// Reports an exception met while processing the current item and returns the action
    /// chosen by the handler. Without a handler, the exception is thrown.
    /// </summary>
    public ItemExceptionAction OnException( Exception exception )
    {
      if( exception == null )
        throw new ArgumentNullException( "exception" );

      if( !this.IsReporting || !m_events.WantsItemException )
        return ItemExceptionAction.Throw;

      ItemExceptionEventArgs args = new ItemExceptionEventArgs();
      args.CurrentItem = m_currentItem;
      args.TargetItem = m_targetItem;
      args.UserData = m_userData;
      args.Exception = exception;
      args.Action = ItemExceptionAction.Throw;

      this.Raise( delegate { m_events.OnItemException( m_sender, args ); } );

      m_userData = args.UserData;
      return args.Action;
    }

    /// <summary>
    /// Reports an invalid path given to an item of the specified type. The handler may correct
    /// the path and ask for a retry. Without a handler, the exception is thrown.
    /// </summary>
    public ItemExceptionAction OnPathException( Exception exception, Type fileSystemType, ref string path )
    {
      if( exception == null )
        throw new ArgumentNullException( "exception" );

      if( !this.IsReporting || !m_events.WantsPathException )
        return ItemExceptionAction.Throw;

      PathExceptionEventArgs args = new PathExceptionEventArgs();
      args.CurrentItem = m_currentItem;
      args.TargetItem = m_targetItem;
      args.UserData = m_userData;
      args.Exception = exception;
      args.Action = ItemExceptionAction.Throw;
      args.Path = ( path == null ) ? string.Empty : path;
      args.FileSystemType = fileSystemType;

      this.Raise( delegate { m_events.OnPathException( m_sender, args ); } );

      m_userData = args.UserData;
      path = args.Path;
      return args.Action;
    }

    #endregion

    #region Protected Members

    /// <summary>
    /// Indicates whether the session reports its events: not in a sub-operation.
    /// </summary>
    protected bool IsReporting
    {
      get
      {
        return !m_isSubOperation;
      }
    }

    #endregion

    #region Private Methods

    private bool ReportsBytes
    {
      get
      {
        return ( this.IsReporting && m_events.WantsByteProgression );
      }
    }

    private long GetFileSize( AbstractFile file )
    {
      // The size of a file that cannot be read yet (a target, a file being created) counts as 0.
      try
      {
        long size = file.Size;
        return ( size > 0 ) ? size : 0;
      }
      catch( FileSystemException )
      {
        return 0;
      }
    }

    private void Raise( RaiseHandler raise )
    {
      // An exception thrown by a handler is told apart from the exceptions of the operation.
      try
      {
        raise();
      }
      catch( Exception innerException )
      {
        throw new TargetInvocationException( innerException );
      }
    }

    private delegate void RaiseHandler();

    #endregion

    #region Protected Fields

    protected object m_sender;
    protected object m_userData;
    protected FileSystemItem m_currentItem;
    protected FileSystemItem m_targetItem;

    #endregion

    #region Private Fields

    private readonly FileSystemEvents m_events;
    private readonly ProgressionInfo m_currentFileBytes;
    private readonly ProgressionInfo m_allFilesBytes;
    private readonly ProgressionInfo m_allItems;
    private readonly ByteProgressionEventArgs m_byteProgressionArgs;
    private readonly ItemProgressionEventArgs m_itemProgressionArgs;
    private readonly Queue<ItemPair> m_items = new Queue<ItemPair>();
    private readonly bool m_isSubOperation;

    #endregion
  }
}
