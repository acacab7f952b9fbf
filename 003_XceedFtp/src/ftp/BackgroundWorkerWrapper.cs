/*
 * Runs DoWork handlers on a newly created named thread and reports the outcome through
 * RunWorkerCompleted, raised on that same worker thread rather than the caller's. RunWorkerAsync
 * stores the arguments and starts the thread under m_lock. The thread then copies the arguments,
 * marks itself busy, raises DoWork, and in every case raises RunWorkerCompleted with the result,
 * the caught exception or the cancel flag before clearing the busy flag and the thread reference.
 * m_lock guards the state shared between the caller and the worker thread.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Xceed.Ftp
{
	/// <exclude/>
	internal class BackgroundWorkerWrapper : IDisposable
	{
		#region DECLARATIONS

		// Define the delegate type for threading
		private delegate void ThreadStartDelegate();

		#region Events

		private EventHandler<DoWorkEventArgs> m_doWork;
		public event EventHandler<DoWorkEventArgs> DoWork
		{
			add
			{
				// Lock-free subscribe: build the combined delegate from a snapshot, then publish
				// it only if the field still holds that snapshot.
				EventHandler<DoWorkEventArgs> originalValue = m_doWork;
				EventHandler<DoWorkEventArgs> expectedValue;

				do
				{
					expectedValue = originalValue;
					var newValue = ( EventHandler<DoWorkEventArgs> ) Delegate.Combine( expectedValue, value );
					// CompareExchange returns the value it found; if another thread changed the
					// field since the snapshot, the loop retries with that newer value, so no
					// concurrent subscription is lost.
					originalValue = Interlocked.CompareExchange( ref m_doWork, newValue, expectedValue );
				}
				while( originalValue != expectedValue );
			}

			remove
			{
				EventHandler<DoWorkEventArgs> originalValue = m_doWork;
				EventHandler<DoWorkEventArgs> expectedValue;

				do
				{
					expectedValue = originalValue;
					// Same retry pattern as add, using Delegate.Remove, which leaves the list
					// unchanged when the handler was not subscribed.
					var newValue = ( EventHandler<DoWorkEventArgs> ) Delegate.Remove( expectedValue, value );
					originalValue = Interlocked.CompareExchange( ref m_doWork, newValue, expectedValue );
				}
				while( originalValue != expectedValue );
			}
		}

		private EventHandler<RunWorkerCompletedEventArgs> m_runWorkerCompleted;
		public event EventHandler<RunWorkerCompletedEventArgs> RunWorkerCompleted
		{
			add
			{
				EventHandler<RunWorkerCompletedEventArgs> originalValue = m_runWorkerCompleted;
				EventHandler<RunWorkerCompletedEventArgs> expectedValue;

				do
				{
					expectedValue = originalValue;
					var newValue = ( EventHandler<RunWorkerCompletedEventArgs> ) Delegate.Combine( expectedValue, value );
					originalValue = Interlocked.CompareExchange( ref m_runWorkerCompleted, newValue, expectedValue );
				}
				while( originalValue != expectedValue );
			}

			remove
			{
				EventHandler<RunWorkerCompletedEventArgs> originalValue = m_runWorkerCompleted;
				EventHandler<RunWorkerCompletedEventArgs> expectedValue;

				do
				{
					expectedValue = originalValue;
					var newValue = ( EventHandler<RunWorkerCompletedEventArgs> ) Delegate.Remove( expectedValue, value );
					originalValue = Interlocked.CompareExchange( ref m_runWorkerCompleted, newValue, expectedValue );
				}
				while( originalValue != expectedValue );
			}
		}

		#endregion

		#endregion

		#region PROPERTIES

		private object m_lock = new object();

		private bool m_disposed;

		private bool m_isBusy;
		public bool IsBusy
		{
			get
			{
				lock( m_lock )
				{
					return m_isBusy;
				}
			}
		}

		public string ThreadName { get; set; }

		private object m_arguments;

		private Thread m_thread;

		private bool m_cancelled;

		public Engine.BaseFtpCommand Command { get; set; }

		#endregion

		#region CONSTRUCTORS

		public BackgroundWorkerWrapper()
		{
			// Starts as an empty string rather than null, so ToString and the thread name always
			// get a string.
			this.ThreadName = String.Empty;
		}

		#endregion

		#region PUBLIC METHODS

		public void CancelWorkerAsync()
		{
			lock( m_lock )
			{
				// If the thread doesn't exist, won't cancel.

				try
				{
					// Set before Abort so that, if DoWork is interrupted, the completion event
					// still reports Cancelled as true.
					m_cancelled = true;
					m_thread.Abort();
				}
				catch( Exception )
				{
				}
			}
		}

		public void RunWorkerAsync()
		{
			this.RunWorkerAsync( null );
		}

		public void RunWorkerAsync( object parameters )
		{
			lock( m_lock )
			{
				m_arguments = parameters;
				m_cancelled = false;

				// Each call starts a fresh thread and replaces m_thread; m_isBusy becomes true
				// only once that thread enters DoWorkThreadStart, so IsBusy can still read false
				// right after this returns.
				m_thread = new Thread( new ThreadStart( this.DoWorkThreadStart ) );
				m_thread.Name = this.ThreadName;
				m_thread.Start();
			}
		}

		public override string ToString()
		{
			return this.ThreadName;
		}

		#endregion

		#region PRIVATE & INTERNAL METHODS

		#region Event handlers

		private void OnDoWork( DoWorkEventArgs eventArgs )
		{
			// Copying the delegate to a local means a handler removed on another thread after the
			// null check cannot leave a null to invoke.
			EventHandler<DoWorkEventArgs> handler = m_doWork;
			if( handler != null )
				handler( this, eventArgs );
		}

		private void OnRunWorkerCompleted( RunWorkerCompletedEventArgs eventArgs )
		{
			EventHandler<RunWorkerCompletedEventArgs> handler = m_runWorkerCompleted;
			if( handler != null )
				handler( this, eventArgs );
		}

		#endregion

		private void DoWorkThreadStart()
		{
			object arguments = null; // Needs to be assigned because we have to be sure the 'finally' assigns it.
			object result = null; // Needs to be assigned because we have to be sure the 'finally' assigns it.
			Exception exceptionError = null;

			try
			{

				lock( m_lock )
				{
					arguments = m_arguments;
					m_isBusy = true;
				}

				// probably no need to lock it since DoWork should be allowed to operate on its own anyway
				DoWorkEventArgs doWorkEventArgs = new DoWorkEventArgs( arguments );
				this.OnDoWork( doWorkEventArgs );

				// When a handler sets Cancel, Result is not read and the completion reports a null
				// result.
				if( doWorkEventArgs.Cancel )
				{
					m_cancelled = true;
				}
				else
				{
					result = doWorkEventArgs.Result;
				}
			}
			catch( Exception exception )
			{
				// Any exception thrown by a DoWork handler is caught here and passed on in the
				// completion arguments instead of escaping the thread.
				exceptionError = exception;
			}
			finally
			{
				// Raised before m_isBusy is cleared, so IsBusy still reads true inside
				// RunWorkerCompleted handlers.
				this.OnRunWorkerCompleted( new RunWorkerCompletedEventArgs( result, exceptionError, m_cancelled ) );

				lock( m_lock )
				{
					m_isBusy = false;
					m_thread = null;
				}
			}
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			lock( m_lock )
			{
				//We will not dispose the thread object, we will only not hold any reference anymore.
				if( !m_disposed )
				{
					// Only drops the reference; m_disposed makes repeated calls do nothing.
					m_thread = null;
					m_disposed = true;
				}
			}
		}

		#endregion
	}
}
