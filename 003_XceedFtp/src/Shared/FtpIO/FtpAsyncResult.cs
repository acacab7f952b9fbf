/*
 * Tracks one asynchronous operation. Complete stores the error and the return value, signals a
 * manual-reset event and then calls the callback, and does so only once. UserState holds one more
 * object apart from AsyncState; the command subclass keeps the command there and reads the final
 * reply from ReturnValue. Disposing closes the event; after that the wait handle throws and
 * Complete does nothing.
 */
using System;
using System.Threading;

namespace Xceed.Ftp.Engine
{
	internal class FtpAsyncResult : System.IAsyncResult, IDisposable
	{
		public FtpAsyncResult( object userState, AsyncCallback callback, object state )
		{
			m_userState = userState;
			m_callback = callback;
			m_state = state;
		}

		public FtpAsyncResult( AsyncCallback callback, object state )
			: this( null, callback, state )
		{
		}

		public object AsyncState
		{
			get
			{
				return m_state;
			}
		}

		/// <summary>
		/// The explicit and the public versions return the same event, and both throw once the
		/// object is disposed.
		/// </summary>
		WaitHandle System.IAsyncResult.AsyncWaitHandle
		{
			get
			{
				this.CheckIfDisposed();
				return m_waitEvent;
			}
		}

		public WaitHandle AsyncWaitHandle
		{
			get
			{
				this.CheckIfDisposed();
				return m_waitEvent;
			}
		}

		public bool CompletedSynchronously
		{
			get
			{
				return m_completedSynchronously;
			}
		}

		public bool IsCompleted
		{
			get
			{
				return m_completed;
			}
		}

		/// <summary>
		/// Only an explicit dispose closes the event; from the finalizer the event is just dropped,
		/// because other finalizable objects may already be gone.
		/// </summary>
		private void Dispose( bool disposing )
		{
			//make sure that two threads don't try to dispose the same resources
			lock( m_lock )
			{
				if( m_disposed == false )
				{
					if( disposing == true )
					{
						m_waitEvent.Close();
					}

					m_callback = null;
					m_waitEvent = null;
					m_disposed = true;
				}
			}
		}

		public void Dispose()
		{
			this.Dispose( true );
			System.GC.SuppressFinalize( this );
		}

		~FtpAsyncResult()
		{
			this.Dispose( false );
		}

		private void CheckIfDisposed()
		{
			lock( m_lock )
			{
				if( m_disposed == true )
					throw new ObjectDisposedException( "FtpAsyncResult" );
			}
		}

		public object UserState
		{
			get
			{
				return m_userState;
			}
		}

		private bool m_disposed; //to detect redundant calls
		private object m_userState;
		private AsyncCallback m_callback;
		private object m_state;
		private Exception m_error;
		private object m_returnValue;
		private bool m_completed;
		private bool m_completedSynchronously;
		private ManualResetEvent m_waitEvent = new ManualResetEvent( false );
		private object m_lock = new object();

		public Exception Error
		{
			get
			{
				return m_error;
			}
		}

		public object ReturnValue
		{
			get
			{
				return m_returnValue;
			}
		}

		public void Complete( Exception error, object returnValue )
		{
			this.Complete( error, returnValue, false );
		}

		public void Complete( Exception error, object returnValue, bool completedSynchronously )
		{
			AsyncCallback callback = null;

			lock( m_lock )
			{
				// The first completion wins; later calls and calls made after disposal are
				// ignored.
				if( m_completed == true )
					return;

				if( m_disposed == true )
					return;

				m_error = error;
				m_returnValue = returnValue;
				m_completed = true;
				m_completedSynchronously = completedSynchronously;
				m_waitEvent.Set();
				callback = m_callback;
			}

			// The callback runs after the lock is released, so it never runs while holding m_lock.
			if( callback != null )
				callback( this );
		}
	}

	internal class FtpCommandAsyncResult : FtpAsyncResult
	{
		public FtpCommandAsyncResult( BaseFtpCommand command, AsyncCallback callback, object state )
			: base( command, callback, state )
		{
		}

		public BaseFtpCommand Command
		{
			get
			{
				return this.UserState as BaseFtpCommand;
			}
		}

		public FtpReply FinalReply
		{
			get
			{
				return this.ReturnValue as FtpReply;
			}
		}
	}
}
