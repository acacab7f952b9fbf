/*
 * Supplies the lifecycle shared by FTP commands: attaching to a command channel, one lazily
 * created FtpCommandAsyncResult per command, an abort flag, timeouts, idle notifications and
 * disposal. BeginExecute runs the subclass's synchronous Execute on a background worker and
 * completes the async result from the worker's completion event, so both paths share one code
 * flow. Waits go through GlobalWaitOne, which treats a closed handle as signaled, and WaitOneIdle
 * extends a wait while UpdateIdle keeps reporting progress. Attachment, async-result creation,
 * idle time and disposal are changed under m_lock.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Xceed.Ftp.Engine
{
  using Xceed.Ftp;

  abstract class BaseFtpCommand : IDisposable
  {
    #region Public Static Properties

    /// <summary>
    /// Equals int.MaxValue milliseconds, roughly 24.86 days, the largest span that survives the int
    /// cast in GlobalWaitOne.
    /// </summary>
    public static TimeSpan MaxTimeout
    {
      [System.Diagnostics.DebuggerStepThrough()]
      get { return mg_maxTimeout; }
    }

    #endregion

    #region Public Properties

    public FtpCommandChannel CommandChannel
    {
      [System.Diagnostics.DebuggerStepThrough()]
      get { return m_commandChannel; }
    }

    /// <summary>
    /// Set from the channel by BeginExecute; while it is null, Timeout falls back to 30 seconds.
    /// </summary>
    public FtpEngine Engine
    {
      get
      {
        return m_ftpEngine;
      }
      set
      {
        m_ftpEngine = value;
      }
    }

    #endregion

    #region Constructors & Finalizer

    protected BaseFtpCommand()
    {
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns at once with the command's async result, which carries callback and state; because
    /// CreateAsyncResult reuses an existing instance, the later Attach in Execute keeps this
    /// callback. Execute then runs on the worker with the channel as its argument. If the worker
    /// cannot be started, the result is completed with the error and an FtpException is thrown.
    /// </summary>
    public virtual IAsyncResult BeginExecute( FtpCommandChannel commandChannel, AsyncCallback callback, object state )
    {
      m_ftpEngine = commandChannel.Engine;

      FtpCommandAsyncResult asyncResult = this.CreateAsyncResult( callback, state );

      try
      {
        lock( m_lock )
        {
          m_asyncExecuteBackgroundWorker = new BackgroundWorkerWrapper();
          m_asyncExecuteBackgroundWorker.DoWork += new EventHandler<DoWorkEventArgs>( this.BackgroundWorker_DoWork );
          m_asyncExecuteBackgroundWorker.RunWorkerCompleted += new EventHandler<RunWorkerCompletedEventArgs>( this.BackgroundWorker_RunWorkerCompleted );
          m_asyncExecuteBackgroundWorker.RunWorkerAsync( commandChannel );
        }
      }
      catch( Exception e )
      {
        if( asyncResult != null )
          asyncResult.Complete( e, null );

        throw new FtpException( "An exception occurred while processing a command, see inner exception for more information.", e );
      }

      return asyncResult;
    }

    #endregion

    /// <summary>
    /// The reply returned by Execute becomes the worker's result, read back in
    /// BackgroundWorker_RunWorkerCompleted.
    /// </summary>
    private void BackgroundWorker_DoWork( object sender, DoWorkEventArgs e )
    {
      FtpCommandChannel commandChannel = e.Argument as FtpCommandChannel;

      if( commandChannel == null )
        throw new FtpInternalException( "FtpCommandChannel can't be null while executing a command" );

      e.Result = this.Execute( commandChannel );
    }

    /// <summary>
    /// Completes the async result with the worker's error, or with the reply when there was none;
    /// if that Complete call throws, a second Complete reports the exception. The worker reference
    /// is dropped in every case.
    /// </summary>
    private void BackgroundWorker_RunWorkerCompleted( object sender, RunWorkerCompletedEventArgs e )
    {
      FtpCommandAsyncResult asyncResult = this.AsyncResult;

      try
      {
        Exception error = e.Error;
        FtpReply reply = null;

        if( error == null )
          reply = e.Result as FtpReply;

        if( asyncResult != null )
          asyncResult.Complete( error, reply );
      }
      catch( Exception ex )
      {
        if( asyncResult != null )
          asyncResult.Complete( ex, null );
      }
      finally
      {
        m_asyncExecuteBackgroundWorker = null;
      }
    }

    #region Public Methods

    /// <summary>
    /// Only sets the flag; FtpCommand checks it after its wait and throws FtpAbortException. The
    /// field is volatile so a flag set on another thread is seen.
    /// </summary>
    public virtual void Abort()
    {
      m_aborted = true;
    }

    #endregion

    #region Public Events

    public event EventHandler IdleUpdated;

    #endregion

    #region Protected Properties

    protected bool Aborted
    {
      get
      {
        return m_aborted;
      }
    }

    /// <summary>
    /// Created on first read without callback or state, except after disposal, when null is
    /// returned.
    /// </summary>
    protected FtpCommandAsyncResult AsyncResult
    {
      get
      {
        if( m_asyncResult == null )
        {
          if( m_disposed )
            return null;

          this.CreateAsyncResult( null, null );
        }

        return m_asyncResult;
      }
    }

    protected virtual TimeSpan Timeout
    {
      get
      {
        if( m_ftpEngine == null )
          return new TimeSpan( 0, 0, 30 );

        return m_ftpEngine.DefaultTimeout;
      }
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// The first caller's callback and state win, and later calls return the same instance, so a
    /// command has one result until disposal clears it.
    /// </summary>
    protected virtual FtpCommandAsyncResult CreateAsyncResult( AsyncCallback callback, object state )
    {
      // Create a new asynchronous result instance.
      lock( m_lock )
      {
        // Assure we don't create two asynchronous result instances.
        if( m_asyncResult != null )
          return m_asyncResult;

        m_asyncResult = new FtpCommandAsyncResult( this, callback, state );

        return m_asyncResult;
      }
    }

    /// <summary>
    /// Throws ObjectDisposedException after disposal and FtpInvalidStateException while a channel
    /// is already held; otherwise records the channel and registers this command with it.
    /// </summary>
    protected virtual void Attach( FtpCommandChannel commandChannel )
    {
      lock( m_lock )
      {
        this.CheckIfDisposed();

        if( m_commandChannel != null )
          throw new FtpInvalidStateException( "FTP command is already is progress." );

        m_commandChannel = commandChannel;
        m_commandChannel.AttachFtpCommand( this );
      }
    }

    /// <summary>
    /// The channel is attached before the result is created, so a failed attach creates no result.
    /// </summary>
    protected virtual void Attach( FtpCommandChannel commandChannel, AsyncCallback callback, object state )
    {
      this.Attach( commandChannel );
      this.CreateAsyncResult( callback, state );
    }

    /// <summary>
    /// Asks the held channel to drop this command; with no channel held nothing happens.
    /// </summary>
    protected virtual void Detach()
    {
      lock( m_lock )
      {
        FtpCommandChannel commandChannel = m_commandChannel;

        if( commandChannel != null )
          commandChannel.DetachFtpCommand( this );
      }
    }

    /// <summary>
    /// Throttled by IdleResolution: with one second, a call 0.4 seconds after the last update does
    /// nothing, while the first call one second or more after it records the time and raises
    /// IdleUpdated. Handlers run while m_lock is held.
    /// </summary>
    protected void UpdateIdle()
    {
      // Update the idle time.
      DateTime now = DateTime.Now;

      if( now.Subtract( m_lastIdle ) >= IdleResolution )
      {
        lock( m_lock )
        {
          m_lastIdle = now;

          EventHandler handler = IdleUpdated;

          if( handler != null )
            handler( this, EventArgs.Empty );
        }
      }
    }

    /// <summary>
    /// Converts to milliseconds by truncation; 30 seconds becomes 30000.
    /// </summary>
    internal static bool GlobalWaitOne( WaitHandle waitHandle, TimeSpan timeout )
    {
      return GlobalWaitOne( waitHandle, (int) timeout.TotalMilliseconds );
    }

    internal static bool GlobalWaitOne( WaitHandle waitHandle, int timeout )
    {
      // Validating if the we are waiting on a handle that has already been disposed,
      // if so we return.
      // The WaitHandle passed in should always be the wait handle of a FtpAsycnResult instance.
      // We check to see if the handle has been closed since the FtpAsycnResult class either closes
      // the handle or calls Dispose on it, and since it is a reference type that means that the
      // SafeWaitHandle passed in should already have the flags set so we can query for it.
      if( waitHandle.SafeWaitHandle.IsClosed )
        return true;

      // True when the handle is signaled within timeout milliseconds, false when the time runs
      // out.
      bool result = waitHandle.WaitOne( timeout, false );

      return result;
    }

    protected virtual bool WaitOne( WaitHandle waitHandle, TimeSpan timeout )
    {
      return GlobalWaitOne( waitHandle, timeout );
    }

    /// <summary>
    /// Waits in one-second slices and returns true as soon as the handle is signaled. After each
    /// slice it measures the time since the last idle update and keeps waiting while that is under
    /// timeout. With a 30-second timeout and no UpdateIdle calls, the loop returns false after
    /// about 30 slices; each UpdateIdle call pushes that point later.
    /// </summary>
    protected bool WaitOneIdle( WaitHandle waitHandle, TimeSpan timeout )
    {
      bool wait = true;

      // Wait on the wait handle for ever but will provide the ability to
      // update the Idle time.
      TimeSpan idleTimeoutResolution = new TimeSpan( 0, 0, 0, 0, 1000 );

      do
      {
        if( GlobalWaitOne( waitHandle, idleTimeoutResolution ) )
          return true;

        lock( m_lock )
        {
          DateTime now = DateTime.Now;
          TimeSpan idleTime = now.Subtract( m_lastIdle );

          wait = ( idleTime < timeout );
        }
      }
      while( wait );

      return false;
    }

    #region IDisposable implementation

    /// <summary>
    /// The async result is disposed only on the Dispose() path; the finalizer path just clears
    /// references. Once m_disposed is set a later call does nothing.
    /// </summary>
    protected virtual void Dispose( bool disposing )
    {
      lock( m_lock )
      {
        if( !m_disposed )
        {
          if( disposing )
          {
            // Make sure that all resources are released.
            if( m_asyncResult != null )
              m_asyncResult.Dispose();
          }

          // Releasing resources.
          m_asyncExecuteBackgroundWorker = null;
          m_commandChannel = null;
          m_asyncResult = null;
          m_disposed = true;
        }
      }
    }

    public void Dispose()
    {
      this.Dispose( true );
      GC.SuppressFinalize( this );
    }

    ~BaseFtpCommand()
    {
      this.Dispose( false );
    }

    #endregion

    #endregion

    #region Public Abstract Methods

    public abstract FtpReply Execute( FtpCommandChannel commandChannel );

    public abstract FtpReply EndExecute( IAsyncResult asyncResult );

    public abstract BaseFtpCommand GetCopy();

    #endregion

    #region Protected Methods

    /// <summary>
    /// Used by Attach so a disposed command cannot be attached to a channel.
    /// </summary>
    protected void CheckIfDisposed()
    {
      lock( m_lock )
      {

        if( m_disposed )
          throw new ObjectDisposedException( "BaseFtpCommand" );
      }
    }

    #endregion

    #region Protected Fields

    private bool m_disposed;
    private BackgroundWorkerWrapper m_asyncExecuteBackgroundWorker;

    #endregion

    #region Private Static Fields

    static TimeSpan mg_maxTimeout = new TimeSpan( 0, 0, 0, 0, int.MaxValue );
    /// <summary>
    /// Minimum gap between two IdleUpdated events.
    /// </summary>
    static readonly TimeSpan IdleResolution = new TimeSpan( 0, 0, 1 );

    #endregion

    #region Private Fields

    FtpEngine m_ftpEngine;
    FtpCommandChannel m_commandChannel;
    FtpCommandAsyncResult m_asyncResult;
    volatile bool m_aborted;

    // Fields used for synchronization.
    object m_lock = new object();
    /// <summary>
    /// Starts at construction, so WaitOneIdle counts idle time from then until the first
    /// UpdateIdle.
    /// </summary>
    DateTime m_lastIdle = DateTime.Now;

    #endregion
  }
}
