/*
 * Abstract base for an FTP data connection, tied to a command channel and a local endpoint that
 * may be null. Subclasses provide the connect, cancel and disconnect steps. Connect runs the
 * asynchronous pair in one call, and Abort only sets a flag that subclasses and streams can check.
 */
using System;
using System.Net;
using System.IO;

namespace Xceed.Ftp.Engine
{
	internal abstract class FtpDataChannel
	{
		public FtpDataChannel( FtpCommandChannel commandChannel, IPEndPoint localAddress )
		{
			if( commandChannel == null )
				throw new ArgumentNullException( "commandChannel" );

			m_commandChannel = commandChannel;
			m_localAddress = localAddress;
		}

		public FtpCommandChannel CommandChannel
		{
			[System.Diagnostics.DebuggerStepThrough]
			get
			{
				return m_commandChannel;
			}
		}

		public virtual IPEndPoint LocalAddress
		{
			[System.Diagnostics.DebuggerStepThrough]
			get
			{
				return m_localAddress;
			}
		}

		public bool CompletionReplyReceived
		{
			get
			{
				return m_completionReplyReceived;
			}
			set
			{
				m_completionReplyReceived = value;
			}
		}

		public bool Aborted
		{
			get
			{
				return m_aborted;
			}
		}

		public abstract IAsyncResult BeginConnect( AsyncCallback callback, object state );

		public abstract Stream EndConnect( IAsyncResult asyncResult );

		public abstract void CancelConnection( IAsyncResult asyncResult, Exception innerException );


		/// <summary>
		/// Passes the result of BeginConnect straight to EndConnect, with no callback or state.
		/// </summary>
		public virtual Stream Connect()
		{
			IAsyncResult result = this.BeginConnect( null, null );
			return this.EndConnect( result );
		}

		public virtual void Abort()
		{
			m_aborted = true;
		}

		public abstract void Disconnect();

		private FtpCommandChannel m_commandChannel;
		private IPEndPoint m_localAddress;
		private bool m_completionReplyReceived;
		/// <summary>
		/// Volatile, so an abort set on one thread is seen by another thread that reads Aborted.
		/// </summary>
		private volatile bool m_aborted;
	}
}
