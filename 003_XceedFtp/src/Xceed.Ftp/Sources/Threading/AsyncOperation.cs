/*
 * Provides a minimal IAsyncResult whose completion is a pair of volatile flags plus an optional
 * callback. OperationCompleted marks it done and invokes Callback, and Reset clears both flags for
 * reuse. Disposal forces the completed state and drops the callback and state. The base
 * AsyncWaitHandle is null, so blocking waits need a subclass such as EventAsyncOperation.
 */
using System;
using System.Threading;

namespace Xceed.Utils.Threading
{
  internal class AsyncOperation : IAsyncResult, IDisposable
  {
    public AsyncOperation() : this( false )
    {
    }

    public AsyncOperation( bool completed )
    {
      m_completed = completed;
    }

    ~AsyncOperation()
    {
      Dispose( false );
    }

    #region IAsyncResult members

    public virtual System.Threading.WaitHandle AsyncWaitHandle
    {
      get
      {
        if( m_disposed )
          throw new ObjectDisposedException( this.GetType().FullName );

        // Returns null after the disposed check; derived classes call this getter only for that
        // check.
        return null;
      }
    }

    public object AsyncState
    {
      get
      {
        return State;
      }
    }

    public virtual bool CompletedSynchronously
    {
      get
      {
        return m_completedSynchronously;
      }
      set
      {
        if( m_completedSynchronously != value )
        {
          m_completedSynchronously = value;
          // Setting it to true also completes the operation and runs the callback. Setting it to
          // false, or to the same value again, does nothing more.
          if( value == true )
          {
            this.OperationCompleted();
          }
        }
      }
    }

    public bool IsCompleted
    {
      get
      {
        return m_completed;
      }
      set
      {
        m_completed = value;
      }
    }

    #endregion

    #region Methods

    public virtual void OperationCompleted()
    {
      m_completed = true;
      // The callback runs on the thread that completes the operation.
      if( Callback != null )
        Callback( this );
    }

    public virtual void Reset()
    {
      if( m_disposed )
        throw new ObjectDisposedException( this.GetType().FullName );

      m_completed = false;
      m_completedSynchronously = false;
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      Dispose( true );
      GC.SuppressFinalize( this );
    }

    #endregion

    protected virtual void Dispose( bool manualDispose )
    {
      if( !m_disposed )
      {
        this.Callback = null;
        this.State = null;
        m_completed = true;
        m_completedSynchronously = true;
        m_disposed = true;
      }
    }

    public AsyncCallback Callback;
    public object State;

    protected volatile bool m_completed;
    protected volatile bool m_completedSynchronously;
    protected bool m_disposed;
  }
}
