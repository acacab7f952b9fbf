/*
 * Adds a ManualResetEvent to AsyncOperation so callers can block until completion. The event is
 * created at construction or on first access to AsyncWaitHandle, starting in the current completed
 * state. OperationCompleted sets it and Reset resets it.
 */
using System;
using System.Threading;

namespace Xceed.Utils.Threading
{
  internal class EventAsyncOperation : AsyncOperation
  {
    public EventAsyncOperation() : this( false, false )
    {
    }

    public EventAsyncOperation( bool completed ) : this( completed, false )
    {
    }

    public EventAsyncOperation( bool completed, bool createAsyncWaitHandle )
      : base( completed )
    {
      if( createAsyncWaitHandle )
      {
        m_event = new ManualResetEvent( m_completed );
      }
    }

    #region IAsyncResult members

    public override System.Threading.WaitHandle AsyncWaitHandle
    {
      get
      {
        //the base method might throw an ObjectDisposedException 
        //if the operation was disposed. just throw it.
        WaitHandle disposedCheck = base.AsyncWaitHandle;

        if( m_event == null )
        {
          m_event = new ManualResetEvent( m_completed );
          if( m_completed )
            m_event.Set();
        }

        return m_event;
      }
    }

    #endregion

    #region Methods

    public override void OperationCompleted()
    {
      base.OperationCompleted();
      // The event is set after the callback has run, so waiters wake after it.
      if( m_event != null )
        m_event.Set();
    }

    public override void Reset()
    {
      base.Reset();
      if( m_event != null )
        m_event.Reset();
    }

    #endregion

    protected override void Dispose( bool manualDispose )
    {
      if( !m_disposed )
      {
        // The event is closed only on an explicit Dispose, not from the finalizer.
        if( manualDispose && m_event != null )
        {
          m_event.Close();
          m_event = null;
        }
      }
    }

    protected volatile ManualResetEvent m_event;
  }
}
