/*
 * Asynchronous Begin/End operations for an FTP client, plus a static FXP copy that moves a file
 * directly between two servers. Most public Begin methods follow the same pattern: validate
 * arguments, call SetAsyncState to switch the client state and get the command channel, build a
 * command or command sequence, and start it with the caller's callback wrapped in
 * SynchronizingCallback. The matching End method casts the IAsyncResult back, recovers the command
 * from it, calls EndExecute, and then calls ResetState and Dispose in a finally block. The FXP
 * copy is a chain of phases run through FxpCopyContext, where each phase starts work on both
 * servers at once and waits for both before the next phase begins. The download and upload stream
 * methods obtain the data stream on a thread-pool thread and hand it out wrapped in a
 * NotifyStream.
 */
using System;
using System.ComponentModel;
using Xceed.Ftp.Engine;
using Xceed.FileSystem;
using Xceed.Utils.Exceptions;
using System.Net;
using Xceed.Utils.Streams;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Security.Authentication;

namespace Xceed.Ftp
{
	/// <summary>
	/// Most operations here come as a Begin/End pair. The End method is where ResetState runs and
	/// the command is disposed, so a Begin call whose End is never made leaves both undone.
	/// ClearCommandChannel and ChangeDataChannelProtection are exceptions: their Begin methods also
	/// reset the state.
	/// </summary>
	public class AsyncFtpClient : FtpClient
	{
		private object m_lock = new object();

		public AsyncFtpClient()
		{
			// Make sure the license is valid.
			Licenser.VerifyLicense( FeatureID.Async );
		}

		#region Static Methods

		#region BeginFxpCopy overloads and helpers

		/// <summary>
		/// The passive side comes from ValidateFxpPassiveServer before the copy starts, so any
		/// exception it raises is thrown directly from this call rather than reported through
		/// EndFxpCopy.
		/// </summary>
		public static IAsyncResult BeginFxpCopy(
			AsyncFtpClient sourceClient,
			string sourceFileName,
			AsyncFtpClient targetClient,
			string targetFileName,
			ISynchronizeInvoke synchronizingObject,
			AsyncCallback callback,
			object state )
		{
			return BeginFxpCopy(
				sourceClient,
				sourceFileName,
				targetClient,
				targetFileName,
				ValidateFxpPassiveServer( sourceClient, targetClient ),
				synchronizingObject,
				callback,
				state );
		}

		/// <summary>
		/// Passes FxpSecureClientNegotiation.Default as the negotiation mode. FxpCopyPart2 and
		/// ComputeSSNCConfiguration decide later what that mode means for the SSCN commands.
		/// </summary>
		public static IAsyncResult BeginFxpCopy(
			AsyncFtpClient sourceClient,
			string sourceFileName,
			AsyncFtpClient targetClient,
			string targetFileName,
			FxpServer passiveServer,
			ISynchronizeInvoke synchronizingObject,
			AsyncCallback callback,
			object state )
		{
			return BeginFxpCopy(
				sourceClient,
				sourceFileName,
				targetClient,
				targetFileName,
				passiveServer,
				FxpSecureClientNegotiation.Default,
				synchronizingObject,
				callback,
				state );
		}

		/// <summary>
		/// Arguments are validated before any context exists, so invalid arguments throw here. The
		/// copy then runs as phases Part1 to Part8. Each phase's completion delegate starts the
		/// next phase, and only after both servers have finished the current one. The returned
		/// result completes with the error of the first phase that fails, or with no error after
		/// Part8.
		/// </summary>
		public static IAsyncResult BeginFxpCopy(
			AsyncFtpClient sourceClient,
			string sourceFileName,
			AsyncFtpClient targetClient,
			string targetFileName,
			FxpServer passiveServer,
			FxpSecureClientNegotiation sslClientNegotiation,
			ISynchronizeInvoke synchronizingObject,
			AsyncCallback callback,
			object state )
		{
			ValidateFxpCopyContext( sourceClient, sourceFileName, targetClient, targetFileName );

			// When callback is null the wrapper exposes a null AsyncCallback, so the result
			// signals only through its wait handle.
			SynchronizingCallback syncCallback = new SynchronizingCallback( synchronizingObject, callback );
			FxpCopyContext context = new FxpCopyContext(
				sourceClient,
				sourceFileName,
				targetClient,
				targetFileName,
				passiveServer,
				sslClientNegotiation,
				syncCallback,
				state );

			// Phase 1 reads the source file size so the target can pre-allocate storage.
			// FxpCopyPart2 runs once both sides of phase 1 are done and picks the protection path.
			context.ExecuteParallelTasks( FxpCopyPart1_Start, FxpCopyPart1_Callback, FxpCopyPart2 );
			return context.AsyncResult;
		}

		/// <summary>
		/// Phase 1 start. Only the source side can do work, and only when the target client has
		/// PreAllocateStorage set. Returning false marks that side as finished at once, with no
		/// async call. When the phase is skipped, SourceFileSize stays 0, and BeginFxpReceiveFile
		/// then sends no allocation command.
		/// </summary>
		private static bool FxpCopyPart1_Start( FxpServerCopyContext serverContext, AsyncCallback callback, object state )
		{
			FxpCopyContext context = serverContext.Context;
			if( serverContext.Server == FxpServer.Target )
				return false;

			if( !context.Target.Client.PreAllocateStorage )
				return false;

			serverContext.Client.BeginFxpGetFileSize( serverContext.FileName, callback, state );
			return true;
		}

		/// <summary>
		/// Runs on whatever thread completes the listing. The value is read in phase 6, which the
		/// phase barrier guarantees starts after this store.
		/// </summary>
		private static void FxpCopyPart1_Callback( FxpServerCopyContext serverContext, IAsyncResult asyncResult )
		{
			serverContext.Context.SourceFileSize = serverContext.Client.EndFxpGetFileSize( asyncResult );
		}

		/// <summary>
		/// Runs after phase 1 on the thread that finished it. Only the source client's
		/// DataChannelProtection is checked. When data is private and the mode is UseCPSVOnly, the
		/// passive server is made SSL client through its listen sequence alone and SSCN is never
		/// queried. Any other mode queries both servers (phase 2) and then sets SSCN (phase 3).
		/// With unprotected data, the chain goes straight to phase 4.
		/// </summary>
		private static void FxpCopyPart2( FxpCopyContext context )
		{
			AsyncFtpClient source = context.Source.Client;
			FxpSecureClientNegotiation sslClientNegotiation = context.SecureClientNegotiation;

			if( source.DataChannelProtection == DataChannelProtection.Private ) // "PROT P"
			{
				if( sslClientNegotiation == FxpSecureClientNegotiation.UseCPSVOnly )
				{
					// The SSCN command may not be supported, but the PASV and PORT commands have
					// always been specified as being able to determine SSL client vs SSL server
					// behavior on their own.
					context.SetPassiveServerAsSslClient = true;
				}
				else
				{
					// The return is required. In this branch phase 4 is reached through
					// FxpCopyPart3. Falling through to FxpCopyPart4 would try to start a second
					// phase while this one is running, and ExecuteParallelTasks throws "Unexpected
					// task execution" in that case.
					context.ExecuteParallelTasks( FxpCopyPart2_Start, FxpCopyPart2_Callback, FxpCopyPart3 );
					return;
				}
			}

			FxpCopyPart4( context );
		}

		/// <summary>
		/// Phase 2 start. Both servers are queried, so neither side returns false. A server whose
		/// FEAT list lacks SSCN answers null instead of true or false.
		/// </summary>
		private static bool FxpCopyPart2_Start( FxpServerCopyContext serverContext, AsyncCallback callback, object state )
		{
			serverContext.Client.BeginFxpGetSecureClientNegotiation( callback, state );
			return true;
		}

		/// <summary>
		/// Stores the queried state (true, false, or null when unsupported) on that server's own
		/// context, so the two callbacks never write the same field.
		/// </summary>
		private static void FxpCopyPart2_Callback( FxpServerCopyContext serverContext, IAsyncResult asyncResult )
		{
			serverContext.CurrentSSCN = serverContext.Client.EndFxpGetSecureClientNegotiation( asyncResult );
		}

		/// <summary>
		/// Combines the requested mode with both queried states. Each server gets a SetSSCN value,
		/// where null means no SSCN command is sent, and the context gets the flag telling the
		/// passive server whether to act as SSL client. The out targets are fields because phases
		/// 3, 4 and 7 read them later.
		/// </summary>
		private static void FxpCopyPart3( FxpCopyContext context )
		{
			ComputeSSNCConfiguration(
				context.SecureClientNegotiation,
				context.Source.CurrentSSCN,
				context.Target.CurrentSSCN,
				out context.Source.SetSSCN,
				out context.Target.SetSSCN,
				out context.SetPassiveServerAsSslClient );

			context.ExecuteParallelTasks( FxpCopyPart3_Start, FxpCopyPart3_Callback, FxpCopyPart4 );
		}

		/// <summary>
		/// Phase 3 start. Only servers with a SetSSCN value send an SSCN set command. If both are
		/// null the phase finishes synchronously and phase 4 starts inside this call chain.
		/// </summary>
		private static bool FxpCopyPart3_Start( FxpServerCopyContext serverContext, AsyncCallback callback, object state )
		{
			if( !serverContext.SetSSCN.HasValue )
				return false;

			serverContext.Client.BeginSetSecuredClientNegotiation( serverContext.SetSSCN.Value, callback, state );
			return true;
		}

		private static void FxpCopyPart3_Callback( FxpServerCopyContext serverContext, IAsyncResult asyncResult )
		{
			serverContext.Client.EndSetSecuredClientNegotiation( asyncResult );
		}

		/// <summary>
		/// Phase 4 opens the listening side first, because the active side cannot send its port
		/// command until the passive endpoint is known.
		/// </summary>
		private static void FxpCopyPart4( FxpCopyContext context )
		{
			context.ExecuteParallelTasks( FxpCopyPart4_Start, FxpCopyPart4_Callback, FxpCopyPart5 );
		}

		/// <summary>
		/// Only the passive server does work in this phase. The active side returns false and
		/// counts as finished immediately.
		/// </summary>
		private static bool FxpCopyPart4_Start( FxpServerCopyContext serverContext, AsyncCallback callback, object state )
		{
			if( !serverContext.IsPassive )
				return false;

			// The flag decided in FxpCopyPart2 or FxpCopyPart3 goes into the listen sequence. It
			// stays false when data protection is not private.
			serverContext.Client.BeginFxpSetupPassiveDataChannel( serverContext.Context.SetPassiveServerAsSslClient, callback, state );
			return true;
		}

		private static void FxpCopyPart4_Callback( FxpServerCopyContext serverContext, IAsyncResult asyncResult )
		{
			// The endpoint string returned by the passive server is kept on the shared context for
			// phase 5.
			serverContext.Context.PassiveServerEndpointString = serverContext.Client.EndFxpSetupPassiveDataChannel( asyncResult );
		}

		/// <summary>
		/// Phase 5 must follow phase 4: its start reads PassiveServerEndpointString, which the
		/// passive side's phase 4 callback writes.
		/// </summary>
		private static void FxpCopyPart5( FxpCopyContext context )
		{
			context.ExecuteParallelTasks( FxpCopyPart5_Start, FxpCopyPart5_Callback, FxpCopyPart6 );
		}

		/// <summary>
		/// Only the active server works here. It sends a type command followed by a port command
		/// that carries the passive endpoint.
		/// </summary>
		private static bool FxpCopyPart5_Start( FxpServerCopyContext serverContext, AsyncCallback callback, object state )
		{
			if( !serverContext.IsActive )
				return false;

			serverContext.Client.BeginFxpSetupActiveDataChannel( serverContext.Context.PassiveServerEndpointString, callback, state );
			return true;
		}

		private static void FxpCopyPart5_Callback( FxpServerCopyContext serverContext, IAsyncResult asyncResult )
		{
			serverContext.Client.EndFxpSetupActiveDataChannel( asyncResult );
		}

		/// <summary>
		/// Phase 6 runs the transfer itself. Both servers start together because the data channel
		/// set up in phases 4 and 5 joins them.
		/// </summary>
		private static void FxpCopyPart6( FxpCopyContext context )
		{
			context.ExecuteParallelTasks( FxpCopyPart6_Start, FxpCopyPart6_Callback, FxpCopyPart7 );
		}

		/// <summary>
		/// The source side starts a retrieve and the target side starts a store. Both sides start
		/// work in this phase, so the phase finishes only when both transfers report completion.
		/// </summary>
		private static bool FxpCopyPart6_Start( FxpServerCopyContext serverContext, AsyncCallback callback, object state )
		{
			if( serverContext.Server == FxpServer.Source )
				serverContext.Client.BeginFxpSendFile( serverContext.FileName, callback, state );
			else
				serverContext.Client.BeginFxpReceiveFile( serverContext.FileName, serverContext.Context.SourceFileSize, callback, state );

			return true;
		}

		/// <summary>
		/// Each side ends the same kind of command it began in FxpCopyPart6_Start, chosen by the
		/// same Server test.
		/// </summary>
		private static void FxpCopyPart6_Callback( FxpServerCopyContext serverContext, IAsyncResult asyncResult )
		{
			if( serverContext.Server == FxpServer.Source )
				serverContext.Client.EndFxpSendFile( asyncResult );
			else
				serverContext.Client.EndFxpReceiveFile( asyncResult );
		}

		/// <summary>
		/// Phase 7 undoes the SSCN changes from phase 3. It runs only when every earlier phase
		/// succeeded, because a failing phase completes the result with its error instead of
		/// calling the next phase.
		/// </summary>
		private static void FxpCopyPart7( FxpCopyContext context )
		{
			context.ExecuteParallelTasks( FxpCopyPart7_Start, FxpCopyPart7_Callback, FxpCopyPart8 );
		}

		/// <summary>
		/// Servers that got no SSCN set in phase 3 are skipped.
		/// </summary>
		private static bool FxpCopyPart7_Start( FxpServerCopyContext serverContext, AsyncCallback callback, object state )
		{
			if( serverContext.SetSSCN == null )
				return false;

			// Sends the opposite of the value set in phase 3. For example, SetSSCN true in phase 3
			// gives false here.
			serverContext.Client.BeginSetSecuredClientNegotiation( !serverContext.SetSSCN.Value, callback, state );
			return true;
		}

		private static void FxpCopyPart7_Callback( FxpServerCopyContext serverContext, IAsyncResult asyncResult )
		{
			serverContext.Client.EndSetSecuredClientNegotiation( asyncResult );
		}

		/// <summary>
		/// The final phase. It completes the shared result with no error and no return value, which
		/// releases anyone waiting in EndFxpCopy.
		/// </summary>
		private static void FxpCopyPart8( FxpCopyContext context )
		{
			context.AsyncResult.Complete( null, null );
		}

		/// <summary>
		/// Returns true when an async call was started and its callback will arrive later. Returns
		/// false when that server has nothing to do in this phase.
		/// </summary>
		private delegate bool FxpAsyncServerTaskStart( FxpServerCopyContext serverContext, AsyncCallback callback, object state );
		/// <summary>
		/// Receives the completed async result for one server. Any exception it throws is recorded
		/// against the phase.
		/// </summary>
		private delegate void FxpAsyncServerTaskCallback( FxpServerCopyContext serverContext, IAsyncResult asyncResult );
		/// <summary>
		/// Called once per phase, after both servers have finished without error. It normally
		/// starts the next phase.
		/// </summary>
		private delegate void FxpAsyncTaskCompleted( FxpCopyContext serverContext );

		/// <summary>
		/// Shared state for one FXP copy. It holds the two per-server contexts, the values handed
		/// from one phase to the next, and the bookkeeping that waits for both servers before the
		/// chain moves on. The result's UserState is this object, which is how EndFxpCopy
		/// recognises the result.
		/// </summary>
		private class FxpCopyContext
		{
			/// <summary>
			/// The current phase's delegates. ExecuteParallelTasks sets them and TryCompleteTasks
			/// clears them.
			/// </summary>
			private FxpAsyncServerTaskStart m_startTask;
			private FxpAsyncServerTaskCallback m_taskCallback;
			private FxpAsyncTaskCompleted m_completedCallback;

			/// <summary>
			/// These flags are true while a side's task for the current phase is still running. The
			/// phase ends when both are false.
			/// </summary>
			private bool m_sourceExecuting;
			private bool m_targetExecuting;
			/// <summary>
			/// Errors collected from either side during the current phase. They are reported and
			/// cleared together once both sides finish.
			/// </summary>
			private List<Exception> m_exceptions = new List<Exception>();
			private object m_lock = new object();

			public FxpCopyContext(
				AsyncFtpClient sourceClient,
				string sourceFileName,
				AsyncFtpClient targetClient,
				string targetFileName,
				FxpServer passiveServer,
				FxpSecureClientNegotiation secureClientNegotiation,
				SynchronizingCallback syncCallback,
				object state )
			{
				this.Source = new FxpServerCopyContext( this, FxpServer.Source, sourceClient, sourceFileName );
				this.Target = new FxpServerCopyContext( this, FxpServer.Target, targetClient, targetFileName );

				this.PassiveServer = passiveServer;
				this.SecureClientNegotiation = secureClientNegotiation;

				// Passing this as the first argument makes the context the result's UserState,
				// which EndFxpCopy casts back to FxpCopyContext.
				this.AsyncResult = new FtpAsyncResult( this, syncCallback.AsyncCallback, state );
			}

			public readonly FxpServerCopyContext Source;
			public readonly FxpServerCopyContext Target;
			public readonly FxpServer PassiveServer;
			public readonly FxpSecureClientNegotiation SecureClientNegotiation;
			public readonly FtpAsyncResult AsyncResult;

			/// <summary>
			/// These values are written by one phase's callback and read by a later phase. They are
			/// not locked because phases never overlap.
			/// </summary>
			public string PassiveServerEndpointString;
			public long SourceFileSize;
			public bool SetPassiveServerAsSslClient;

			/// <summary>
			/// Starts one phase on both servers. The phase ends in TryCompleteTasks, which calls
			/// completedCallback only after both sides have ended and none has failed.
			/// </summary>
			public void ExecuteParallelTasks(
				FxpAsyncServerTaskStart startTask,
				FxpAsyncServerTaskCallback taskCallback,
				FxpAsyncTaskCompleted completedCallback )
			{
				if( startTask == null )
					throw new ArgumentNullException( "startTask" );

				if( taskCallback == null )
					throw new ArgumentNullException( "taskCallback" );

				if( completedCallback == null )
					throw new ArgumentNullException( "completedCallback" );

				lock( m_lock )
				{
					// Make sure all tasks have completed before proceeding to the next set
					// of parallel async operation.
					if( m_sourceExecuting || m_targetExecuting || m_exceptions.Count > 0 )
						throw new FtpInternalException( "Unexpected task execution" );

					// Both flags are set before either task starts. Otherwise a side that finished
					// quickly could see the other flag false and end the phase early.
					m_sourceExecuting = true;
					m_targetExecuting = true;

					m_startTask = startTask;
					m_taskCallback = taskCallback;
					m_completedCallback = completedCallback;

					// Both starts run while holding m_lock. A callback arriving on another thread
					// waits in EndAsyncTasks until both starts have returned. A side that finishes
					// synchronously re-enters m_lock on the same thread, which Monitor allows. If
					// both sides skip, the next phase's ExecuteParallelTasks runs nested inside
					// this call.
					StartTask( this.Source );
					StartTask( this.Target );
				}
			}

			/// <summary>
			/// Starts one side. The server context is passed as the async state so
			/// AsyncTaskCallback can tell which side finished.
			/// </summary>
			private void StartTask( FxpServerCopyContext serverContext )
			{
				Exception exception = null;
				bool asyncTaskStarted = false;
				try
				{
					asyncTaskStarted = m_startTask( serverContext, AsyncTaskCallback, serverContext );
				}
				catch( Exception ex )
				{
					exception = ex;
				}

				// A start that returned false, or threw, has no callback coming. This side is
				// marked finished here instead, with the exception if there was one.
				if( !asyncTaskStarted )
				{
					TryCompleteTasks( serverContext, exception );
				}
			}

			/// <summary>
			/// Completion for a side whose start returned true. The End call inside m_taskCallback
			/// may throw; that error is recorded rather than propagated.
			/// </summary>
			private void AsyncTaskCallback( IAsyncResult asyncResult )
			{
				Exception exception = null;
				FxpServerCopyContext serverContext = (FxpServerCopyContext)asyncResult.AsyncState;
				try
				{
					m_taskCallback( serverContext, asyncResult );
				}
				catch( Exception ex )
				{
					exception = ex;
				}

				TryCompleteTasks( serverContext, exception );
			}

			/// <summary>
			/// Called once per side per phase. Only the call that ends the second side gets past
			/// EndAsyncTasks. That call clears the delegates before running completedCallback, so
			/// the next phase can install its own.
			/// </summary>
			private void TryCompleteTasks( FxpServerCopyContext serverContext, Exception ex )
			{
				if( !this.EndAsyncTasks( serverContext, ex ) )
					return;

				FxpAsyncTaskCompleted completedCallback = m_completedCallback;
				m_startTask = null;
				m_taskCallback = null;
				m_completedCallback = null;

				if( m_exceptions.Count > 0 && !this.AsyncResult.IsCompleted )
				{
					// A single error is passed through as it is. Several errors are combined: if
					// both transfers fail in phase 6, the result completes with an
					// AggregateException holding both.
					Exception exception = ( m_exceptions.Count == 1 ? m_exceptions[ 0 ] : new AggregateException( m_exceptions.ToArray() ) );
					m_exceptions.Clear();
					this.AsyncResult.Complete( exception, null );

					return;
				}

				try
				{
					// The completion delegate usually starts the next phase. An exception it
					// throws synchronously ends the whole copy with that exception, unless the
					// result has already completed.
					completedCallback( this );
				}
				catch( Exception ex2 )
				{
					if( !this.AsyncResult.IsCompleted )
						this.AsyncResult.Complete( ex2, null );
				}
			}

			/// <summary>
			/// Records the error and clears the finishing side's flag under the lock. It returns
			/// true only for the caller that leaves both flags false.
			/// </summary>
			private bool EndAsyncTasks( FxpServerCopyContext serverContext, Exception exception )
			{
				lock( m_lock )
				{
					if( exception != null )
						m_exceptions.Add( exception );

					// Sides are told apart by reference against Source. Any other context counts
					// as the target.
					if( object.ReferenceEquals( serverContext, this.Source ) )
						m_sourceExecuting = false;
					else
						m_targetExecuting = false;

					return ( !m_targetExecuting && !m_sourceExecuting );
				}
			}
		}

		/// <summary>
		/// Per-server state for one FXP copy: the client and file name it acts on, its role, and
		/// its SSCN values.
		/// </summary>
		private class FxpServerCopyContext
		{
			public readonly FxpCopyContext Context;
			public readonly FxpServer Server;
			public readonly AsyncFtpClient Client;
			public readonly string FileName;

			/// <summary>
			/// CurrentSSCN is the queried state, which stays null when the server lacks SSCN or
			/// phase 2 never ran. SetSSCN is the value phase 3 sends and phase 7 reverses, where
			/// null means neither phase sends anything.
			/// </summary>
			public bool? CurrentSSCN;
			public bool? SetSSCN;

			public FxpServerCopyContext(
				FxpCopyContext context,
				FxpServer server,
				AsyncFtpClient client,
				string fileName )
			{
				this.Context = context;
				this.Server = server;
				this.Client = client;
				this.FileName = fileName;
			}

			/// <summary>
			/// True for the side named by the context's PassiveServer. IsActive is its negation, so
			/// when PassiveServer names one of the two sides, exactly one context is passive.
			/// </summary>
			public bool IsPassive
			{
				get
				{
					return ( this.Context.PassiveServer == this.Server );
				}
			}

			public bool IsActive
			{
				get
				{
					return !( this.Context.PassiveServer == this.Server );
				}
			}
		}

		/// <summary>
		/// Waits for the copy to finish and rethrows its stored error. The result must come from
		/// BeginFxpCopy, which the UserState check enforces.
		/// </summary>
		public static void EndFxpCopy( IAsyncResult asyncResult )
		{
			FtpAsyncResult opAsyncResult = ( asyncResult as FtpAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			FxpCopyContext context = opAsyncResult.UserState as FxpCopyContext;
			if( context == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			if( !context.AsyncResult.IsCompleted )
				context.AsyncResult.AsyncWaitHandle.WaitOne();

			if( context.AsyncResult.Error != null )
				throw context.AsyncResult.Error;
		}

		#region FXP copy helpers

		/// <summary>
		/// Gets the size from a listing that uses the file name as the mask. EndFxpGetFileSize
		/// therefore expects exactly one entry back.
		/// </summary>
		private IAsyncResult BeginFxpGetFileSize( string fileName, AsyncCallback callback, object state )
		{
			return this.BeginGetFolderContents( fileName, callback, state );
		}

		private long EndFxpGetFileSize( IAsyncResult asyncResult )
		{
			FtpItemInfoList itemInfo = this.EndGetFolderContents( asyncResult );
			// No entry means the source file does not exist. More than one entry means the name
			// matched several items, which is treated as an internal error.
			if( itemInfo.Count == 0 )
				throw new FtpException( "Source file not found" );

			if( itemInfo.Count > 1 )
				throw new FtpInternalException( "Unexpected GetFolderContent request result. Only one file is expected" );

			return itemInfo[ 0 ].Size;
		}

		/// <summary>
		/// Builds its own result object, because the answer may come either from a second server
		/// command or directly from the cached FEAT list.
		/// </summary>
		private IAsyncResult BeginFxpGetSecureClientNegotiation( AsyncCallback callback, object state )
		{
			FtpAsyncResult asyncResult = new FtpAsyncResult( callback, state );
			this.BeginGetRawExtendedFeaturesCache( this.FxpGetSecureClientNegotiationPart1, asyncResult );

			return asyncResult;
		}

		/// <summary>
		/// Reads the FEAT lines, from the cache when available. An SSCN entry leads to a query
		/// command. If there is none, the result completes with a null return value, which callers
		/// read as "not supported".
		/// </summary>
		private void FxpGetSecureClientNegotiationPart1( IAsyncResult asyncResult )
		{
			FtpAsyncResult results = (FtpAsyncResult)asyncResult.AsyncState;
			StringList features = this.EndGetRawExtendedFeaturesCache( asyncResult );

			// Does the server support Secure Client Negotiation (SSCN)?
			if( FeaturesFtpCommand.ExtractFeatureInfo( features, "SSCN" ) != null )
			{
				this.BeginGetSecuredClientNegotiation( FxpGetSecureClientNegotiationPart2, results );
			}
			else
			{
				// The server does not support SSCN and will use the traditional method
				// of determining its client vs server role from the PASV and PORT commands.
				results.Complete( null, null, asyncResult.CompletedSynchronously );
			}
		}

		/// <summary>
		/// Any failure ending the query is stored on the result, so
		/// EndFxpGetSecureClientNegotiation rethrows it instead of the callback thread.
		/// </summary>
		private void FxpGetSecureClientNegotiationPart2( IAsyncResult asyncResult )
		{
			FtpAsyncResult results = (FtpAsyncResult)asyncResult.AsyncState;

			try
			{
				bool isSslClient = this.EndGetSecuredClientNegotiation( asyncResult );
				results.Complete( null, isSslClient );
			}
			catch( Exception ex )
			{
				results.Complete( ex, null );
			}
		}

		/// <summary>
		/// Returns true or false from the query, or null when the server does not advertise SSCN.
		/// </summary>
		private bool? EndFxpGetSecureClientNegotiation( IAsyncResult asyncResult )
		{
			FtpAsyncResult results = (FtpAsyncResult)asyncResult;
			if( results.Error != null )
				throw results.Error;

			return (bool?)results.ReturnValue;
		}

		/// <summary>
		/// Sends the listen sequence that makes this server the passive side. The flag tells the
		/// sequence whether the server should take the SSL client role.
		/// </summary>
		private IAsyncResult BeginFxpSetupPassiveDataChannel( bool setAsSSLClient, AsyncCallback callback, object state )
		{
			FxpListenFtpCommandSequence fxpListenSequence = new FxpListenFtpCommandSequence( this, setAsSSLClient );
			return this.BeginExecuteCommand( fxpListenSequence, FtpClientState.InitializingFxpConnection, callback, state );
		}

		/// <summary>
		/// The endpoint string from the listen reply is what the active server sends in phase 5.
		/// </summary>
		private string EndFxpSetupPassiveDataChannel( IAsyncResult asyncResult )
		{
			FxpListenFtpCommandSequence fxpListenSequence = this.EndExecuteCommand<FxpListenFtpCommandSequence>( asyncResult, FtpClientState.InitializingFxpConnection );
			return fxpListenSequence.ServerEndpointString;
		}

		/// <summary>
		/// Sends a type command followed by a port command that points this server at the passive
		/// server's endpoint. Both go as one sequence under InitializingFxpConnection.
		/// </summary>
		private IAsyncResult BeginFxpSetupActiveDataChannel( string serverEndpointString, AsyncCallback callback, object state )
		{
			TypeFtpCommand typeCommand = ( (IProvideFtpCommands)this ).GetTypeCommand( false );
			FxpPortFtpCommand clientPortCommand = new FxpPortFtpCommand( serverEndpointString );

			FtpCommandSequence fxpActiveSequence = new FtpCommandSequence( typeCommand, clientPortCommand );
			return this.BeginExecuteCommand( fxpActiveSequence, FtpClientState.InitializingFxpConnection, callback, state );
		}

		private void EndFxpSetupActiveDataChannel( IAsyncResult asyncResult )
		{
			this.EndExecuteCommand<FtpCommandSequence>( asyncResult, FtpClientState.InitializingFxpConnection );
		}

		/// <summary>
		/// The file name goes through LocalToServer before the retrieve command is built.
		/// </summary>
		private IAsyncResult BeginFxpSendFile( string fileName, AsyncCallback callback, object state )
		{
			fileName = this.LocalToServer( fileName );
			FxpRetrieveFileFtpCommand retrieveCommand = new FxpRetrieveFileFtpCommand( fileName );
			return this.BeginExecuteCommand( retrieveCommand, FtpClientState.FxpSendingFile, callback, state );
		}

		private void EndFxpSendFile( IAsyncResult asyncResult )
		{
			this.EndExecuteCommand<FxpRetrieveFileFtpCommand>( asyncResult, FtpClientState.FxpSendingFile );
		}

		/// <summary>
		/// Builds a store command. When PreAllocateStorage is on and a positive size is known, an
		/// allocation command is sent first. For example, a fileSize of 1048576 becomes a sequence
		/// of allocate 1048576 followed by the store. A fileSize of 0 sends the store alone.
		/// </summary>
		private IAsyncResult BeginFxpReceiveFile( string fileName, long fileSize, AsyncCallback callback, object state )
		{
			fileName = this.LocalToServer( fileName );
			BaseFtpCommand storeCommand = new FxpStoreFileFtpCommand( fileName );
			if( this.PreAllocateStorage && fileSize > 0 )
				storeCommand = new FtpCommandSequence( new AllocateFtpCommand( fileSize ), storeCommand );

			return this.BeginExecuteCommand( storeCommand, FtpClientState.FxpReceivingFile, callback, state );
		}

		private void EndFxpReceiveFile( IAsyncResult asyncResult )
		{
			this.EndExecuteCommand<BaseFtpCommand>( asyncResult, FtpClientState.FxpReceivingFile );
		}

		#endregion FXP copy helpers

		#endregion BeginFxpCopy overloads and helpers

		#endregion Static Methods

		#region BeginChangeListingMethod overloads and helpers

		/// <summary>
		/// Changes the listing method. Automatic and MachineFormat may need server commands. Any
		/// other valid value completes at once. The requested method travels in the result's
		/// UserState and is applied only by EndChangeListingMethod.
		/// </summary>
		public IAsyncResult BeginChangeListingMethod( ListingMethod listingMethod, AsyncCallback callback, object state )
		{
			if( !Enum.IsDefined( typeof( ListingMethod ), listingMethod ) )
				throw new ArgumentException( "Invalid listing method provided", "listingMethod" );

			FtpAsyncResult asyncResult;
			// Asking for the method already in use completes synchronously without contacting the
			// server. The raw callback is used, not the synchronizing wrapper.
			if( this.ListingMethod == listingMethod )
			{
				asyncResult = new FtpAsyncResult( listingMethod, callback, state );
				asyncResult.Complete( null, null, true );

				return asyncResult;
			}

			// Both of these depend on the server's MLST support, so the FEAT list is fetched first
			// and ChangeToMachineListingPart1 continues from there.
			if( listingMethod == ListingMethod.Automatic || listingMethod == ListingMethod.MachineFormat )
			{
				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
				asyncResult = new FtpAsyncResult( listingMethod, syncCallback.AsyncCallback, state );
				this.BeginGetRawExtendedFeatures( this.ChangeToMachineListingPart1, asyncResult );
			}
			else
			{
				asyncResult = new FtpAsyncResult( listingMethod, callback, state );
				asyncResult.Complete( null, null, true );
			}

			return asyncResult;
		}

		/// <summary>
		/// Resolves Automatic from the MLST feature line and, for machine format, may send the
		/// listing-facts command. Any failure completes the result with that error instead of
		/// throwing on the callback thread.
		/// </summary>
		private void ChangeToMachineListingPart1( IAsyncResult asyncResult )
		{
			FtpAsyncResult results = (FtpAsyncResult)asyncResult.AsyncState;
			ListingMethod listingMethod = (ListingMethod)results.UserState;

			try
			{
				StringList features = null;
				string mlstFeature = null;

				try
				{
					// A FEAT failure is ignored here. features stays null, mlstFeature stays null,
					// and that null goes to ShouldUseMachineListing and
					// ShouldConfigureMachineListingFacts.
					features = this.EndGetRawExtendedFeatures( asyncResult );
				}
				catch
				{
					// Note: Previous implementation wasn't aborting for those exceptions
				}

				if( features != null )
					mlstFeature = FeaturesFtpCommand.ExtractFeatureInfo( features, "MLST" );

				// If the automatic option was specified, read the 'MLST' feature to check if it is supported by the server
				if( listingMethod == ListingMethod.Automatic )
					listingMethod = ( this.ShouldUseMachineListing( mlstFeature ) ? ListingMethod.MachineFormat : ListingMethod.Standard );

				// When the machine listing is used, configure the listing facts if needed
				if( listingMethod == ListingMethod.MachineFormat && this.ShouldConfigureMachineListingFacts( mlstFeature ) )
					this.BeginSetMachineListingOptions( this.ChangeToMachineListingPart2, results );
				else
					results.Complete( null, null );
			}
			catch( Exception ex )
			{
				results.Complete( ex, null );
			}
		}

		private void ChangeToMachineListingPart2( IAsyncResult asyncResult )
		{
			FtpAsyncResult results = (FtpAsyncResult)asyncResult.AsyncState;
			
			try
			{
				// Ends the listing-facts command. Either outcome completes the outer result, so a
				// waiting EndChangeListingMethod wakes up.
				this.EndSetMachineListingOptions( asyncResult );
				results.Complete( null, null );
			}
			catch( Exception ex )
			{
				results.Complete( ex, null );
			}
		}

		/// <summary>
		/// Waits if needed and rethrows any stored error. Otherwise it assigns ListingMethod from
		/// UserState, which holds the value given to BeginChangeListingMethod, so Automatic is
		/// stored as Automatic.
		/// </summary>
		public void EndChangeListingMethod( IAsyncResult asyncResult )
		{
			FtpAsyncResult results = (FtpAsyncResult)asyncResult;
			if( !results.IsCompleted )
				results.AsyncWaitHandle.WaitOne();

			if( results.Error != null )
				throw results.Error;

			ListingMethod listingMethod = (ListingMethod)results.UserState;
			this.ListingMethod = listingMethod;
		}

		#region Helpers

		/// <summary>
		/// Sends the listing-facts command through BeginExecuteCommand, which switches to
		/// SetMachineListingFacts itself.
		/// </summary>
		private IAsyncResult BeginSetMachineListingOptions( AsyncCallback callback, object state )
		{
			SetMachineListingFactsCommand command = new SetMachineListingFactsCommand();
			return this.BeginExecuteCommand( command, FtpClientState.SetMachineListingFacts, callback, state );
		}

		private void EndSetMachineListingOptions( IAsyncResult asyncResult )
		{
			this.EndExecuteCommand<SetMachineListingFactsCommand>( asyncResult, FtpClientState.SetMachineListingFacts );
		}

		#endregion Helpers

		#endregion BeginChangeListingMethod overloads and helpers

		#region SecuredClientNegotiation helpers

		/// <summary>
		/// One command serves both uses. A null argument queries the current role, and true or
		/// false sets it.
		/// </summary>
		private IAsyncResult BeginSecuredClientNegotiation( bool? setAsClient, AsyncCallback callback, object state )
		{
			SecuredClientNegotiationCommand command = new SecuredClientNegotiationCommand( setAsClient );
			return this.BeginExecuteCommand( command, FtpClientState.GettingSecuredClientNegotiation, callback, state );
		}

		/// <summary>
		/// Returns the role reported after the command. The command has already been disposed by
		/// EndExecuteCommand when IsSSLClient is read.
		/// </summary>
		private bool EndSecuredClientNegotiation( IAsyncResult asyncResult )
		{
			SecuredClientNegotiationCommand command = this.EndExecuteCommand<SecuredClientNegotiationCommand>( asyncResult, FtpClientState.GettingSecuredClientNegotiation );
			return command.IsSSLClient.Value;
		}

		internal IAsyncResult BeginGetSecuredClientNegotiation( AsyncCallback callback, object state )
		{
			return this.BeginSecuredClientNegotiation( null, callback, state );
		}

		internal bool EndGetSecuredClientNegotiation( IAsyncResult asyncResult )
		{
			return this.EndSecuredClientNegotiation( asyncResult );
		}

		internal IAsyncResult BeginSetSecuredClientNegotiation( bool setAsClient, AsyncCallback callback, object state )
		{
			return this.BeginSecuredClientNegotiation( setAsClient, callback, state );
		}

		internal void EndSetSecuredClientNegotiation( IAsyncResult asyncResult )
		{
			this.EndSecuredClientNegotiation( asyncResult );
		}

		#endregion SecuredClientNegotiation helpers

		#region BeginAbort overloads and helpers

		/// <summary>
		/// Abort starts its command directly. Unlike most operations, no SetAsyncState call
		/// precedes it.
		/// </summary>
		private IAsyncResult BeginAbort( FtpCommandChannel commandChannel, AbortFtpCommand command, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		/// <summary>
		/// Without a command channel there is nothing to abort. An already-completed plain
		/// FtpAsyncResult is returned, and EndAbort recognises that type.
		/// </summary>
		public IAsyncResult BeginAbort( AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.CommandChannel;
			if( commandChannel == null )
			{
				FtpAsyncResult immediateResult = new FtpAsyncResult( callback, state );
				immediateResult.Complete( null, null, true );

				return immediateResult;
			}

			AbortFtpCommand command = null;
			try
			{
				// The telnet-interrupt setting is read when the command is built, so later changes
				// to SendTelnetInterruptSignal do not affect an abort already started.
				command = new AbortFtpCommand( this.SendTelnetInterruptSignal );

				return this.BeginAbort( commandChannel, command, callback, state );
			}
			catch
			{
				if( command != null )
					command.Dispose();

				throw;
			}
		}

		/// <summary>
		/// The abort command is disposed whether EndExecute succeeds or throws.
		/// </summary>
		public void EndAbort( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			// A plain FtpAsyncResult that is not a command result can only come from the
			// no-channel path of BeginAbort.
			if( opAsyncResult == null && asyncResult is FtpAsyncResult )
				return; // No command channel existed, so nothing was sent.

			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			AbortFtpCommand opCommand = ( opAsyncResult.Command as AbortFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
			}
			finally
			{
				opCommand.Dispose();
			}
		}

		#endregion BeginAbort overloads and helpers

		#region BeginConnect overloads and helpers

		/// <summary>
		/// Starts a connect command with the callback marshaled through SynchronizingObject when
		/// one is set.
		/// </summary>
		private IAsyncResult BeginConnect( FtpCommandChannel commandChannel, ConnectFtpCommand command, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		/// <summary>
		/// The client switches to Connecting before the command is built. Any failure while
		/// starting forces NotConnected instead of restoring the earlier state.
		/// </summary>
		public IAsyncResult BeginConnect( string hostName, AsyncCallback callback, object state )
		{
			if( hostName == null )
				throw new ArgumentNullException( "hostName" );

			if( hostName.Length == 0 )
				throw new ArgumentException( "The hostName cannot be empty.", "hostName" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.Connecting );
			ConnectFtpCommand command = null;

			try
			{
				// The connect command variant depends on whether a Proxy is set. Both variants
				// bind to the engine's LocalAddress.
				command = ( this.Proxy == null ? new ConnectFtpCommand( this.Engine.LocalAddress, hostName ) : new ConnectProxyFtpCommand( this.Engine.LocalAddress, hostName, this.Proxy ) );

				return this.BeginConnect( commandChannel, command, callback, state );
			}
			catch( Exception )
			{
				if( command != null )
					command.Dispose();

				this.ForceState( commandChannel, FtpClientState.NotConnected );
				throw;
			}
		}

		/// <summary>
		/// Connects and, unless authenticationMethod is None, negotiates SSL or TLS during the
		/// connect itself through the secure command variants.
		/// </summary>
		public IAsyncResult BeginConnect( string hostName, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, AsyncCallback callback, object state )
		{
			if( hostName == null )
				throw new ArgumentNullException( "hostName" );

			if( hostName.Length == 0 )
				throw new ArgumentException( "The hostName cannot be empty.", "hostName" );

			if( !Enum.IsDefined( typeof( AuthenticationMethod ), authenticationMethod ) )
				throw new ArgumentException( "Invalid enumeration value.", "authenticationMethod" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.Connecting );
			ConnectFtpCommand command = null;

			try
			{
				if( authenticationMethod == AuthenticationMethod.None )
				{
					command = ( this.Proxy == null ? new ConnectFtpCommand( this.Engine.LocalAddress, hostName ) : new ConnectProxyFtpCommand( this.Engine.LocalAddress, hostName, this.Proxy ) );
				}
				else
				{
					// By using an SSL/TLS connect command, the Secured Connection option will be enabled
					command = ( this.Proxy == null ? new ConnectSslFtpCommand( this.Engine.LocalAddress, hostName, authenticationMethod, verificationFlags, clientCertificate ) : new ConnectSslProxyFtpCommand( this.Engine.LocalAddress, hostName, authenticationMethod, verificationFlags, clientCertificate, this.Proxy ) );
				}

				return this.BeginConnect( commandChannel, command, callback, state );
			}
			catch( Exception )
			{
				if( command != null )
					command.Dispose();

				this.ForceState( commandChannel, FtpClientState.NotConnected );
				throw;
			}
		}

		public IAsyncResult BeginConnect( string hostName, int port, AsyncCallback callback, object state )
		{
			if( hostName == null )
				throw new ArgumentNullException( "hostName" );

			if( hostName.Length == 0 )
				throw new ArgumentException( "The hostName cannot be empty.", "hostName" );

			// Ports 0 to 65535 are accepted. 0 is passed on to the command unchanged.
			if( ( port < 0 ) || ( port > UInt16.MaxValue ) )
				ThrowException.ThrowArgumentOutOfRangeException( "port", port, "The port is out of range." );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.Connecting );
			ConnectFtpCommand command = null;

			try
			{
				command = ( this.Proxy == null ? new ConnectFtpCommand( this.Engine.LocalAddress, hostName, port ) : new ConnectProxyFtpCommand( this.Engine.LocalAddress, hostName, port, this.Proxy ) );

				return this.BeginConnect( commandChannel, command, callback, state );
			}
			catch( Exception )
			{
				if( command != null )
					command.Dispose();

				this.ForceState( commandChannel, FtpClientState.NotConnected );
				throw;
			}
		}

		public IAsyncResult BeginConnect( string hostName, int port, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, AsyncCallback callback, object state )
		{
			if( hostName == null )
				throw new ArgumentNullException( "hostName" );

			if( hostName.Length == 0 )
				throw new ArgumentException( "The hostName cannot be empty.", "hostName" );

			if( ( port < 0 ) || ( port > UInt16.MaxValue ) )
				ThrowException.ThrowArgumentOutOfRangeException( "port", port, "The port is out of range." );

			if( !Enum.IsDefined( typeof( AuthenticationMethod ), authenticationMethod ) )
				throw new ArgumentException( "Invalid enumeration value.", "authenticationMethod" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.Connecting );
			ConnectFtpCommand command = null;

			try
			{
				if( authenticationMethod == AuthenticationMethod.None )
				{
					command = ( this.Proxy == null ? new ConnectFtpCommand( this.Engine.LocalAddress, hostName, port ) : new ConnectProxyFtpCommand( this.Engine.LocalAddress, hostName, port, this.Proxy ) );
				}
				else
				{
					// By using an SSL/TLS connect command, the Secured Connection option will be enabled
					command = ( this.Proxy == null ? new ConnectSslFtpCommand( this.Engine.LocalAddress, hostName, port, authenticationMethod, verificationFlags, clientCertificate ) : new ConnectSslProxyFtpCommand( this.Engine.LocalAddress, hostName, port, authenticationMethod, verificationFlags, clientCertificate, this.Proxy ) );
				}

				return this.BeginConnect( commandChannel, command, callback, state );
			}
			catch( Exception )
			{
				if( command != null )
					command.Dispose();

				this.ForceState( commandChannel, FtpClientState.NotConnected );
				throw;
			}
		}

		/// <summary>
		/// Connects to an explicit endpoint. A port of 0 is replaced with 21 in the caller's
		/// IPEndPoint object itself. For example, an endpoint passed with Port 0 has Port 21 after
		/// this call.
		/// </summary>
		public IAsyncResult BeginConnect( IPEndPoint serverAddress, AsyncCallback callback, object state )
		{
			if( serverAddress == null )
				throw new ArgumentNullException( "serverAddress" );

			if( serverAddress.Port == 0 )
				serverAddress.Port = 21; // standard FTP port

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.Connecting );
			ConnectFtpCommand command = null;

			try
			{
				command = ( this.Proxy == null ? new ConnectFtpCommand( this.Engine.LocalAddress, serverAddress ) : new ConnectProxyFtpCommand( this.Engine.LocalAddress, serverAddress, this.Proxy ) );

				return this.BeginConnect( commandChannel, command, callback, state );
			}
			catch( Exception )
			{
				if( command != null )
					command.Dispose();

				this.ForceState( commandChannel, FtpClientState.NotConnected );
				throw;
			}
		}

		/// <summary>
		/// Finishes a connect. A secure channel also gets a protection buffer size command and
		/// private data protection before this returns. Any failure forces NotConnected.
		/// </summary>
		public void EndConnect( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			ConnectFtpCommand opCommand = ( opAsyncResult.Command as ConnectFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
				// The state is reset only after EndExecute succeeds, so the synchronous protection
				// commands below run with the client out of the Connecting state.
				this.ResetState( opCommand.CommandChannel, FtpClientState.Connecting );

				// the following will only occur when the command captured and negotiated a secure connection
				if( this.CommandChannel.CommandChannelSecurityProtocol != SslProtocols.None )
				{
					this.ChangeProtectedBufferSize( new ProtectedBufferSizeFtpCommand() );

					// Set to private by default
					this.ChangeDataChannelProtection( Xceed.Ftp.DataChannelProtection.Private, this.CommandChannel.CommandChannelSecurityProtocol );
				}
			}
			catch
			{
				// Errors from EndExecute and from the protection commands both end here, leaving
				// the client NotConnected.
				this.ForceState( opCommand.CommandChannel, FtpClientState.NotConnected );
				throw;
			}
			finally
			{
				opCommand.Dispose();
			}
		}

		#endregion BeginConnect overloads and helpers

		#region BeginAuthenticate overloads and helpers

		/// <summary>
		/// Chains authentication, protection buffer size and data channel protection into one
		/// sequence, in that order. If starting fails, the sequence is disposed before the
		/// exception propagates.
		/// </summary>
		private IAsyncResult BeginAuthenticate( FtpCommandChannel commandChannel, AuthenticationFtpCommand authCommand, DataChannelProtectionFtpCommand protCommand, AsyncCallback callback, object state )
		{
			SslAuthenticationFtpCommandSequence sequence = new SslAuthenticationFtpCommandSequence( authCommand, new ProtectedBufferSizeFtpCommand(), protCommand );

			try
			{
				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
				return sequence.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
			}
			catch
			{
				sequence.Dispose();
				throw;
			}
		}

		public IAsyncResult BeginAuthenticate( AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataProtection, AsyncCallback callback, object state )
		{
			// Only Ssl and Tls are accepted. Every other value, including None, throws
			// ArgumentException.
			switch( authenticationMethod )
			{
				case AuthenticationMethod.Ssl: // SSL active
				case AuthenticationMethod.Tls: // TLS active
				{
					if( !Enum.IsDefined( typeof( DataChannelProtection ), dataProtection ) )
						throw new ArgumentException( "Invalid enumeration value.", "dataProtection" );

					FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.Authenticating );
					try
					{
						AuthenticationFtpCommand authCommand = new AuthenticationFtpCommand( this.HostName, authenticationMethod, verificationFlags, clientCertificate );
						// The authentication method is cast to SslProtocols by numeric value, so
						// the two enums' values for SSL and TLS must match.
						DataChannelProtectionFtpCommand protCommand = new DataChannelProtectionFtpCommand( dataProtection, (SslProtocols)authenticationMethod );

						return this.BeginAuthenticate( commandChannel, authCommand, protCommand, callback, state );
					}
					catch
					{
						// Failure here restores the earlier state with ResetState. The connection
						// is kept, unlike the connect failure path.
						this.ResetState( commandChannel, FtpClientState.Authenticating );
						throw;
					}
				}
				default:
				{
					throw new ArgumentException( "Invalid authentication method value.", "authenticationMethod" );
				}
			}
		}

		public IAsyncResult BeginAuthenticate( AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, AsyncCallback callback, object state )
		{
			// Without a protection argument, data channel protection is set to Clear.
			return BeginAuthenticate( authenticationMethod, verificationFlags, clientCertificate, Xceed.Ftp.DataChannelProtection.Clear, callback, state );
		}

		/// <summary>
		/// The state is reset and the sequence disposed even when authentication fails, so the
		/// client stays usable on the plain channel.
		/// </summary>
		public void EndAuthenticate( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			SslAuthenticationFtpCommandSequence opCommand = ( opAsyncResult.Command as SslAuthenticationFtpCommandSequence );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.Authenticating );
				opCommand.Dispose();
			}
		}

		#endregion BeginAuthenticate overloads and helpers

		#region BeginLogin overloads and helpers

		/// <summary>
		/// Runs user, password and optional account commands as one sequence. A null accountCommand
		/// means no account step is sent.
		/// </summary>
		private IAsyncResult BeginLogin( FtpCommandChannel commandChannel, UserFtpCommand userCommand, PasswordFtpCommand passwordCommand, AccountFtpCommand accountCommand, AsyncCallback callback, object state )
		{
			LoginFtpCommandSequence opSequence = new LoginFtpCommandSequence( userCommand, passwordCommand, accountCommand );
			try
			{
				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
				return opSequence.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
			}
			catch
			{
				opSequence.Dispose();
				throw;
			}
		}

		public IAsyncResult BeginLogin( AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.LoggingIn );
			try
			{
				// Uses default-constructed user and password commands; those classes decide what
				// is sent.
				return this.BeginLogin( commandChannel, new UserFtpCommand(), new PasswordFtpCommand(), null, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.LoggingIn );
				throw;
			}
		}

		/// <summary>
		/// Both credentials must be non-null. Empty strings are passed through.
		/// </summary>
		public IAsyncResult BeginLogin( string userName, string password, AsyncCallback callback, object state )
		{
			if( userName == null )
				throw new ArgumentNullException( "userName" );

			if( password == null )
				throw new ArgumentNullException( "password" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.LoggingIn );
			try
			{
				return this.BeginLogin( commandChannel, new UserFtpCommand( userName ), new PasswordFtpCommand( password ), null, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.LoggingIn );
				throw;
			}
		}

		/// <summary>
		/// The account name is required in this overload and is sent as a third login step.
		/// </summary>
		public IAsyncResult BeginLogin( string userName, string password, string accountName, AsyncCallback callback, object state )
		{
			if( userName == null )
				throw new ArgumentNullException( "userName" );

			if( password == null )
				throw new ArgumentNullException( "password" );

			if( accountName == null )
				throw new ArgumentNullException( "accountName" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.LoggingIn );
			try
			{
				return this.BeginLogin( commandChannel, new UserFtpCommand( userName ), new PasswordFtpCommand( password ), new AccountFtpCommand( accountName ), callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.LoggingIn );
				throw;
			}
		}

		public void EndLogin( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			LoginFtpCommandSequence opSequenceCommand = ( opAsyncResult.Command as LoginFtpCommandSequence );
			if( opSequenceCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opSequenceCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opSequenceCommand.CommandChannel, FtpClientState.LoggingIn );
				opSequenceCommand.Dispose();
			}
		}

		#endregion BeginLogin overloads and helpers

		#region BeginChangeUser overloads and helpers

		/// <summary>
		/// Runs reinitialize, then user, password and optional account, all as one sequence on the
		/// existing connection.
		/// </summary>
		private IAsyncResult BeginChangeUser( FtpCommandChannel commandChannel, ReinitFtpCommand reinitCommand, UserFtpCommand userCommand, PasswordFtpCommand passwordCommand, AccountFtpCommand accountCommand, AsyncCallback callback, object state )
		{
			ChangeUserFtpCommandSequence opSequence = new ChangeUserFtpCommandSequence( reinitCommand, userCommand, passwordCommand, accountCommand );
			try
			{
				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
				return opSequence.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
			}
			catch
			{
				opSequence.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Uses default-constructed user and password commands after the reinitialize step.
		/// </summary>
		public IAsyncResult BeginChangeUser( AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ChangingUser );
			try
			{
				return this.BeginChangeUser( commandChannel, new ReinitFtpCommand(), new UserFtpCommand(), new PasswordFtpCommand(), null, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.ChangingUser );
				throw;
			}
		}

		public IAsyncResult BeginChangeUser( string userName, string password, AsyncCallback callback, object state )
		{
			if( userName == null )
				throw new ArgumentNullException( "userName" );

			if( password == null )
				throw new ArgumentNullException( "password" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ChangingUser );
			try
			{
				return this.BeginChangeUser( commandChannel, new ReinitFtpCommand(), new UserFtpCommand( userName ), new PasswordFtpCommand( password ), null, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.ChangingUser );
				throw;
			}
		}

		public IAsyncResult BeginChangeUser( string userName, string password, string accountName, AsyncCallback callback, object state )
		{
			if( userName == null )
				throw new ArgumentNullException( "userName" );

			if( password == null )
				throw new ArgumentNullException( "password" );

			if( accountName == null )
				throw new ArgumentNullException( "accountName" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ChangingUser );
			try
			{
				return this.BeginChangeUser( commandChannel, new ReinitFtpCommand(), new UserFtpCommand( userName ), new PasswordFtpCommand( password ), new AccountFtpCommand( accountName ), callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.ChangingUser );
				throw;
			}
		}

		/// <summary>
		/// The state is reset and the sequence disposed whether or not the new login succeeded.
		/// </summary>
		public void EndChangeUser( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			ChangeUserFtpCommandSequence opSequenceCommand = ( opAsyncResult.Command as ChangeUserFtpCommandSequence );
			if( opSequenceCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opSequenceCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opSequenceCommand.CommandChannel, FtpClientState.ChangingUser );
				opSequenceCommand.Dispose();
			}
		}

		#endregion BeginChangeUser overloads and helpers

		#region BeginDisconnect overloads and helpers

		/// <summary>
		/// The callback given here is QuitCompleted, not the caller's. It is still marshaled
		/// through SynchronizingObject when one is set.
		/// </summary>
		private IAsyncResult DoBeginDisconnect( FtpCommandChannel commandChannel, QuitFtpCommand command, AsyncCallback callback, object state )
		{
			// Create a special AsyncCallback for cross-threaded operations.
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		/// <summary>
		/// Sends quit but does not wait for its reply. The channel is closed right away and an
		/// already-completed result is returned. The caller's callback is fired by that completion,
		/// not by the quit command.
		/// </summary>
		public IAsyncResult BeginDisconnect( AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.Disconnecting );
			try
			{
				QuitFtpCommand opCommand = new QuitFtpCommand( this.SendTelnetInterruptSignal );
				try
				{
					// The quit command goes as its own async state so QuitCompleted can end and
					// observe it after the connection is gone.
					this.DoBeginDisconnect( commandChannel, opCommand, this.QuitCompleted, opCommand );
				}
				catch( FtpIOException ) // a read issue is always possible when the server drops the connection
				{
					opCommand.Dispose();
				}
				catch
				{
					// Errors other than FtpIOException are rethrown after disposal. The finally
					// block still disconnects the channel first.
					opCommand.Dispose();
					throw;
				}
			}
			finally
			{
				// Runs on every path, including a failed quit, so BeginDisconnect leaves the
				// channel disconnected even when it throws.
				commandChannel.Disconnect();
			}

			// The connection is closed right away, so the returned result is already completed.
			FtpAsyncResult opResult = new FtpAsyncResult( callback, state );
			// true marks the completion as synchronous, since no network wait happened for this
			// result.
			opResult.Complete( null, null, true );

			return opResult;
		}

		/// <summary>
		/// Ends the quit command after the channel has been closed. Whatever it throws is
		/// swallowed.
		/// </summary>
		private void QuitCompleted( IAsyncResult asyncResult )
		{
			try
			{
				QuitFtpCommand command = ( asyncResult.AsyncState as QuitFtpCommand );
				if( command != null )
					command.EndExecute( asyncResult );
			}
			catch // Error are ignored since we manually closed the connection
			{
			}
		}

		/// <summary>
		/// Waits on the result with the engine's DefaultTimeout. Because Begin returns an
		/// already-completed result, the wait returns at once. The result is disposed afterwards.
		/// </summary>
		public void EndDisconnect( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpAsyncResult opAsyncResult = ( asyncResult as FtpAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				if( !BaseFtpCommand.GlobalWaitOne( opAsyncResult.AsyncWaitHandle, this.Engine.DefaultTimeout ) )
					throw new FtpInternalException( "Disconnection timed-out, which should never happen.", new FtpTimeoutException( "The FTP command execution timed-out." ) );
			}
			finally
			{
				opAsyncResult.Dispose();
			}
		}

		#endregion BeginDisconnect overloads and helpers

		#region BeginGetCurrentFolder overloads and helpers

		private IAsyncResult BeginGetCurrentFolder( FtpCommandChannel commandChannel, CurrentFolderFtpCommand command, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		/// <summary>
		/// The reply path is converted in EndGetCurrentFolder. The command itself takes no path.
		/// </summary>
		public IAsyncResult BeginGetCurrentFolder( AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.GettingCurrentFolder );
			CurrentFolderFtpCommand command = null;

			try
			{
				command = new CurrentFolderFtpCommand();

				return this.BeginGetCurrentFolder( commandChannel, command, callback, state );
			}
			catch
			{
				if( command != null )
					command.Dispose();

				this.ResetState( commandChannel, FtpClientState.GettingCurrentFolder );
				throw;
			}
		}

		public string EndGetCurrentFolder( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			CurrentFolderFtpCommand opCommand = ( opAsyncResult.Command as CurrentFolderFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );

				// After conversion by ServerToLocal, the result will be a path
				// compatible with the one acceptable by LocalToServer.
				return this.ServerToLocal( opCommand.CurrentFolder );
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.GettingCurrentFolder );
				opCommand.Dispose();
			}
		}

		#endregion BeginGetCurrentFolder overloads and helpers

		#region BeginChangeCurrentFolder overloads and helpers

		private IAsyncResult BeginChangeCurrentFolder( FtpCommandChannel commandChannel, ChangeFolderFtpCommand command, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		/// <summary>
		/// The folder path is converted with LocalToServer before the command is built. An empty
		/// folder is not rejected here.
		/// </summary>
		public IAsyncResult BeginChangeCurrentFolder( string folder, AsyncCallback callback, object state )
		{
			if( folder == null )
				throw new ArgumentNullException( "folder" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ChangingCurrentFolder );
			ChangeFolderFtpCommand command = null;

			try
			{
				command = new ChangeFolderFtpCommand( this.LocalToServer( folder ) );

				return this.BeginChangeCurrentFolder( commandChannel, command, callback, state );
			}
			catch
			{
				if( command != null )
					command.Dispose();

				this.ResetState( commandChannel, FtpClientState.ChangingCurrentFolder );
				throw;
			}
		}

		public void EndChangeCurrentFolder( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			ChangeFolderFtpCommand opCommand = ( opAsyncResult.Command as ChangeFolderFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.ChangingCurrentFolder );
				opCommand.Dispose();
			}
		}

		#endregion BeginChangeCurrentFolder overloads and helpers

		#region BeginClearCommandChannel overloads and helpers

		/// <summary>
		/// The caller's callback goes unwrapped, with no SynchronizingObject marshaling. The
		/// finally block resets the state as soon as the command has started, and
		/// EndClearCommandChannel resets it again.
		/// </summary>
		public IAsyncResult BeginClearCommandChannel( AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ClearingCommandChannel );

			ClearCommandChannelFtpCommand command = null;
			try
			{
				command = new ClearCommandChannelFtpCommand();
				IAsyncResult commandResult = command.BeginExecute( commandChannel, callback, state );

				return commandResult;
			}
			catch
			{
				if( command != null )
					command.Dispose();

				throw;
			}
			finally
			{
				this.ResetState( commandChannel, FtpClientState.ClearingCommandChannel );
			}
		}

		public void EndClearCommandChannel( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			ClearCommandChannelFtpCommand opCommand = ( opAsyncResult.Command as ClearCommandChannelFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.ClearingCommandChannel );
				opCommand.Dispose();
			}
		}

		#endregion BeginClearCommandChannel overloads and helpers

		#region BeginChangeDataChannelProtection overloads and helpers

		/// <summary>
		/// Same pattern as BeginClearCommandChannel. The state is reset right after the command
		/// starts, and the callback is not marshaled. The arguments are passed to the command
		/// without enum checks.
		/// </summary>
		public IAsyncResult BeginChangeDataChannelProtection( DataChannelProtection dataChannelProtection, SslProtocols sslProtocol, AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ChangingDataChannelProtection );
			DataChannelProtectionFtpCommand command = null;
			try
			{
				command = new DataChannelProtectionFtpCommand( dataChannelProtection, sslProtocol );
				IAsyncResult commandResult = command.BeginExecute( commandChannel, callback, state );

				return commandResult;
			}
			catch
			{
				if( command != null )
					command.Dispose();

				throw;
			}
			finally
			{
				this.ResetState( commandChannel, FtpClientState.ChangingDataChannelProtection );
			}
		}

		public void EndChangeDataChannelProtection( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			DataChannelProtectionFtpCommand opCommand = ( opAsyncResult.Command as DataChannelProtectionFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.ChangingDataChannelProtection );
				opCommand.Dispose();
			}
		}

		#endregion BeginChangeDataChannelProtection overloads and helpers

		#region BeginChangeToParentFolder overloads and helpers

		private IAsyncResult BeginChangeToParentFolder( FtpCommandChannel commandChannel, ChangeToParentFolderFtpCommand command, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		/// <summary>
		/// Takes no path, so only the state switch and the command start can fail here.
		/// </summary>
		public IAsyncResult BeginChangeToParentFolder( AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ChangingToParentFolder );
			ChangeToParentFolderFtpCommand command = null;

			try
			{
				command = new ChangeToParentFolderFtpCommand();

				return this.BeginChangeToParentFolder( commandChannel, command, callback, state );
			}
			catch
			{
				if( command != null )
					command.Dispose();

				this.ResetState( commandChannel, FtpClientState.ChangingToParentFolder );
				throw;
			}
		}

		public void EndChangeToParentFolder( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			ChangeToParentFolderFtpCommand opCommand = ( opAsyncResult.Command as ChangeToParentFolderFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.ChangingToParentFolder );
				opCommand.Dispose();
			}
		}

		#endregion BeginChangeToParentFolder overloads and helpers

		#region BeginCreateFolder overloads and helpers

		private IAsyncResult BeginCreateFolder( FtpCommandChannel commandChannel, CreateFolderFtpCommand command, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		/// <summary>
		/// Empty names are rejected before the state changes. The path goes through LocalToServer.
		/// </summary>
		public IAsyncResult BeginCreateFolder( string folder, AsyncCallback callback, object state )
		{
			if( folder == null )
				throw new ArgumentNullException( "folder" );

			if( folder.Length == 0 )
				throw new ArgumentException( "The folder name cannot be empty.", "folder" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.CreatingFolder );
			CreateFolderFtpCommand command = null;

			try
			{
				command = new CreateFolderFtpCommand( this.LocalToServer( folder ) );

				return this.BeginCreateFolder( commandChannel, command, callback, state );
			}
			catch
			{
				if( command != null )
					command.Dispose();

				this.ResetState( commandChannel, FtpClientState.CreatingFolder );
				throw;
			}
		}

		public void EndCreateFolder( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			CreateFolderFtpCommand opCommand = ( opAsyncResult.Command as CreateFolderFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.CreatingFolder );
				opCommand.Dispose();
			}
		}

		#endregion BeginCreateFolder overloads and helpers

		#region BeginDeleteFolder overloads and helpers

		private IAsyncResult BeginDeleteFolder( FtpCommandChannel commandChannel, RemoveFolderFtpCommand command, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		/// <summary>
		/// Recursive delete runs as a sequence that lists the folder with ListingParsers. The
		/// folder must already be in server form.
		/// </summary>
		private IAsyncResult BeginDeleteFolderRecursive( FtpCommandChannel commandChannel, string folder, AsyncCallback callback, object state )
		{
			DeleteFolderFtpCommandSequence command = new DeleteFolderFtpCommandSequence( folder, this, this.ListingParsers );
			try
			{
				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
				return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
			}
			catch
			{
				command.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Non-recursive delete, with the path converted inside the command constructor.
		/// </summary>
		public IAsyncResult BeginDeleteFolder( string folder, AsyncCallback callback, object state )
		{
			if( folder == null )
				throw new ArgumentNullException( "folder" );

			if( folder.Length == 0 )
				throw new ArgumentException( "The folder name cannot be empty.", "folder" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.DeletingFolder );
			RemoveFolderFtpCommand command = null;

			try
			{
				command = new RemoveFolderFtpCommand( this.LocalToServer( folder ) );

				return this.BeginDeleteFolder( commandChannel, command, callback, state );
			}
			catch
			{
				if( command != null )
					command.Dispose();

				this.ResetState( commandChannel, FtpClientState.DeletingFolder );
				throw;
			}
		}

		public IAsyncResult BeginDeleteFolder( string folder, bool recursive, AsyncCallback callback, object state )
		{
			if( folder == null )
				throw new ArgumentNullException( "folder" );

			if( folder.Length == 0 )
				throw new ArgumentException( "The folder name cannot be empty.", "folder" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.DeletingFolder );
			RemoveFolderFtpCommand command = null;

			try
			{
				// Converted once here, so both branches receive the server form.
				folder = this.LocalToServer( folder );

				if( recursive )
				{
					return this.BeginDeleteFolderRecursive( commandChannel, folder, callback, state );
				}
				else
				{
					command = new RemoveFolderFtpCommand( folder );

					return this.BeginDeleteFolder( commandChannel, command, callback, state );
				}
			}
			catch
			{
				if( command != null )
					command.Dispose();

				this.ResetState( commandChannel, FtpClientState.DeletingFolder );
				throw;
			}
		}

		/// <summary>
		/// Works for results from either delete overload. The recursive sequence is checked first,
		/// and anything else must be a single remove command.
		/// </summary>
		public void EndDeleteFolder( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			// Check if we're dealing with a recursive operation.
			DeleteFolderFtpCommandSequence deleteSequence = ( opAsyncResult.Command as DeleteFolderFtpCommandSequence );
			if( deleteSequence != null )
			{
				try
				{
					deleteSequence.EndExecute( asyncResult );
				}
				finally
				{
					this.ResetState( deleteSequence.CommandChannel, FtpClientState.DeletingFolder );
					deleteSequence.Dispose();
				}
			}
			else // ... not a recursive operation
			{
				RemoveFolderFtpCommand opCommand = ( opAsyncResult.Command as RemoveFolderFtpCommand );
				if( opCommand == null )
					throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

				try
				{
					opCommand.EndExecute( asyncResult );
				}
				finally
				{
					this.ResetState( opCommand.CommandChannel, FtpClientState.DeletingFolder );
					opCommand.Dispose();
				}
			}
		}

		#endregion BeginDeleteFolder overloads and helpers

		#region BeginDeleteFile overloads and helpers

		private IAsyncResult BeginDeleteFile( FtpCommandChannel commandChannel, DeleteFileFtpCommand command, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		public IAsyncResult BeginDeleteFile( string file, AsyncCallback callback, object state )
		{
			if( file == null )
				throw new ArgumentNullException( "file" );

			if( file.Length == 0 )
				throw new ArgumentException( "The file cannot be empty.", "file" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.DeletingFile );
			DeleteFileFtpCommand command = null;

			try
			{
				command = new DeleteFileFtpCommand( this.LocalToServer( file ) );

				return this.BeginDeleteFile( commandChannel, command, callback, state );
			}
			catch
			{
				if( command != null )
					command.Dispose();

				this.ResetState( commandChannel, FtpClientState.DeletingFile );
				throw;
			}
		}

		public void EndDeleteFile( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			DeleteFileFtpCommand opCommand = ( opAsyncResult.Command as DeleteFileFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.DeletingFile );
				opCommand.Dispose();
			}
		}

		#endregion BeginDeleteFile overloads and helpers

		#region BeginRenameFile overloads and helpers

		/// <summary>
		/// Sends rename-from and rename-to as one sequence, so the two steps stay paired on the
		/// channel.
		/// </summary>
		private IAsyncResult BeginRenameFile( FtpCommandChannel commandChannel, RenameFromFtpCommand fromCommand, RenameToFtpCommand toCommand, AsyncCallback callback, object state )
		{
			RenameFileFtpCommandSequence command = new RenameFileFtpCommandSequence( fromCommand, toCommand );

			try
			{
				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
				return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
			}
			catch
			{
				command.Dispose();
				throw;
			}
		}

		public IAsyncResult BeginRenameFile( string currentFilename, string newFilename, AsyncCallback callback, object state )
		{
			if( currentFilename == null )
				throw new ArgumentNullException( "currentFilename" );

			if( newFilename == null )
				throw new ArgumentNullException( "newFilename" );

			if( currentFilename.Length == 0 )
				throw new ArgumentException( "The currentFilename cannot be empty.", "currentFilename" );

			if( newFilename.Length == 0 )
				throw new ArgumentException( "The newFilename cannot be empty.", "newFilename" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.RenamingFile );
			RenameFromFtpCommand fromCommand = null;
			RenameToFtpCommand toCommand = null;

			try
			{
				fromCommand = new RenameFromFtpCommand( this.LocalToServer( currentFilename ) );
				toCommand = new RenameToFtpCommand( this.LocalToServer( newFilename ) );

				return this.BeginRenameFile( commandChannel, fromCommand, toCommand, callback, state );
			}
			catch
			{
				// Either command may still be null if LocalToServer or a constructor threw part
				// way through.
				if( fromCommand != null )
					fromCommand.Dispose();

				if( toCommand != null )
					toCommand.Dispose();

				this.ResetState( commandChannel, FtpClientState.RenamingFile );
				throw;
			}
		}

		public void EndRenameFile( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			RenameFileFtpCommandSequence opCommand = ( opAsyncResult.Command as RenameFileFtpCommandSequence );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.RenamingFile );
				opCommand.Dispose();
			}
		}

		#endregion BeginRenameFile overloads and helpers

		#region FTP Extended Features

		#region BeginGetRawExtendedFeatures overloads and helpers

		/// <summary>
		/// Starts the FEAT command with the callback marshaled to SynchronizingObject when
		/// required.
		/// </summary>
		private IAsyncResult BeginGetRawExtendedFeatures( FtpCommandChannel commandChannel, FeaturesFtpCommand featuresFtpCommand, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return featuresFtpCommand.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		public IAsyncResult BeginGetRawExtendedFeatures( AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.GettingExtendedFeatures );

			FeaturesFtpCommand featuresCommand = null;
			try
			{
				featuresCommand = new FeaturesFtpCommand();
				return this.BeginGetRawExtendedFeatures( commandChannel, featuresCommand, callback, state );
			}
			catch
			{
				if( featuresCommand != null )
					featuresCommand.Dispose();

				this.ResetState( commandChannel, FtpClientState.GettingExtendedFeatures );
				throw;
			}
		}

		/// <summary>
		/// Ends FEAT and stores its lines in m_rawExtendedFeatureCache, which later cache lookups
		/// return without sending FEAT again.
		/// </summary>
		public StringList EndGetRawExtendedFeatures( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			FeaturesFtpCommand opCommand = ( opAsyncResult.Command as FeaturesFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
				this.m_rawExtendedFeatureCache = opCommand.Lines;

				return this.m_rawExtendedFeatureCache;
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.GettingExtendedFeatures );
				opCommand.Dispose();
			}
		}

		/// <summary>
		/// If a cached list exists, returns an already-completed result carrying the list as its
		/// return value. Otherwise it runs a real FEAT through BeginGetRawExtendedFeatures.
		/// </summary>
		private IAsyncResult BeginGetRawExtendedFeaturesCache( AsyncCallback callback, object state )
		{
			if( this.m_rawExtendedFeatureCache != null )
			{
				FtpAsyncResult opResult = new FtpAsyncResult( callback, state );
				opResult.Complete( null, this.m_rawExtendedFeatureCache, true );

				return opResult;
			}
			else
			{
				return this.BeginGetRawExtendedFeatures( callback, state );
			}
		}

		/// <summary>
		/// Accepts either kind of result from BeginGetRawExtendedFeaturesCache. The command result
		/// is tested first, and the plain result must carry a StringList return value.
		/// </summary>
		private StringList EndGetRawExtendedFeaturesCache( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpAsyncResult opAsyncResult = ( asyncResult as FtpAsyncResult );
			FtpCommandAsyncResult opCommandAsyncResult = ( opAsyncResult as FtpCommandAsyncResult );

			if( opCommandAsyncResult != null )
			{
				try
				{
					this.EndGetRawExtendedFeatures( asyncResult );
				}
				catch
				{
					// A failed FEAT is cached as an empty list and the error is swallowed. Callers
					// then see no features, and later cache lookups on this client do not retry
					// FEAT.
					this.m_rawExtendedFeatureCache = new StringList();
				}

				return this.m_rawExtendedFeatureCache;
			}
			else if( opAsyncResult != null )
			{
				StringList rawLines = opAsyncResult.ReturnValue as StringList;
				if( rawLines != null )
					return rawLines;
			}

			throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );
		}

		#endregion BeginGetRawExtendedFeatures overloads and helpers

		#endregion FTP Extended Features

		#region BeginGetFolderContents overloads and helpers

		/// <summary>
		/// parsed chooses the constructor that takes ListingParsers, producing Items. The raw form
		/// produces only Lines. A null mask is passed through for listing the current folder.
		/// </summary>
		private IAsyncResult BeginGetFolderContents( FtpCommandChannel commandChannel, string remoteFileMask, bool namesOnly, bool parsed, AsyncCallback callback, object state )
		{
			ListFtpCommandSequence command = ( parsed ?
				new ListFtpCommandSequence( remoteFileMask, namesOnly, this, this.ListingParsers ) :
				new ListFtpCommandSequence( remoteFileMask, namesOnly, this ) );

			try
			{
				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
				return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
			}
			catch
			{
				command.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Parsed listing of the converted mask. The mask must be non-null but may be empty.
		/// </summary>
		public IAsyncResult BeginGetFolderContents( string remoteFileMask, AsyncCallback callback, object state )
		{
			if( remoteFileMask == null )
				throw new ArgumentNullException( "remoteFileMask" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.GettingFolderContents );
			try
			{
				return this.BeginGetFolderContents( commandChannel, this.LocalToServer( remoteFileMask ), false, true, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.GettingFolderContents );
				throw;
			}
		}

		/// <summary>
		/// Parsed listing with a null mask.
		/// </summary>
		public IAsyncResult BeginGetFolderContents( AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.GettingFolderContents );
			try
			{
				return this.BeginGetFolderContents( commandChannel, null, false, true, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.GettingFolderContents );
				throw;
			}
		}

		/// <summary>
		/// Returns the parsed Items. A result from a raw listing also passes the type check, since
		/// both use ListFtpCommandSequence.
		/// </summary>
		public FtpItemInfoList EndGetFolderContents( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			ListFtpCommandSequence opSequence = ( opAsyncResult.Command as ListFtpCommandSequence );
			if( opSequence == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opSequence.EndExecute( asyncResult );
				return opSequence.Items;
			}
			finally
			{
				this.ResetState( opSequence.CommandChannel, FtpClientState.GettingFolderContents );
				opSequence.Dispose();
			}
		}

		/// <summary>
		/// Raw listing. namesOnly is passed to the sequence, and ListingParsers are not used.
		/// </summary>
		public IAsyncResult BeginGetRawFolderContents( string remoteFileMask, bool namesOnly, AsyncCallback callback, object state )
		{
			if( remoteFileMask == null )
				throw new ArgumentNullException( "remoteFileMask" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.GettingFolderContents );
			try
			{
				return this.BeginGetFolderContents( commandChannel, this.LocalToServer( remoteFileMask ), namesOnly, false, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.GettingFolderContents );
				throw;
			}
		}

		public IAsyncResult BeginGetRawFolderContents( string remoteFileMask, AsyncCallback callback, object state )
		{
			if( remoteFileMask == null )
				throw new ArgumentNullException( "remoteFileMask" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.GettingFolderContents );
			try
			{
				return this.BeginGetFolderContents( commandChannel, this.LocalToServer( remoteFileMask ), false, false, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.GettingFolderContents );
				throw;
			}
		}

		public IAsyncResult BeginGetRawFolderContents( bool namesOnly, AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.GettingFolderContents );
			try
			{
				return this.BeginGetFolderContents( commandChannel, null, namesOnly, false, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.GettingFolderContents );
				throw;
			}
		}

		public IAsyncResult BeginGetRawFolderContents( AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.GettingFolderContents );
			try
			{
				return this.BeginGetFolderContents( commandChannel, null, false, false, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.GettingFolderContents );
				throw;
			}
		}

		/// <summary>
		/// Returns the unparsed reply Lines of the listing.
		/// </summary>
		public StringList EndGetRawFolderContents( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			ListFtpCommandSequence opSequence = ( opAsyncResult.Command as ListFtpCommandSequence );
			if( opSequence == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opSequence.EndExecute( asyncResult );
				return opSequence.Lines;
			}
			finally
			{
				this.ResetState( opSequence.CommandChannel, FtpClientState.GettingFolderContents );
				opSequence.Dispose();
			}
		}

		#endregion BeginGetFolderContents overloads and helpers

		#region BeginReceiveFile overloads and helpers

		/// <summary>
		/// Builds a type command, a data-channel command, an optional restart and the retrieve into
		/// one sequence. Progress events are forwarded to this client until EndReceiveFile unhooks
		/// them. On a failed start they are unhooked here.
		/// </summary>
		private IAsyncResult BeginReceiveFile( FtpCommandChannel commandChannel, RestartFtpCommand restartCommand, RetrieveFileFtpCommand retrieveCommand, AsyncCallback callback, object state )
		{
			TypeFtpCommand typeCommand = ( this as IProvideFtpCommands ).GetTypeCommand( false );
			DataFtpCommand dataCommand = ( this as IProvideFtpCommands ).GetDataCommand();

			ReceiveFileFtpCommandSequence receiveSequence = new ReceiveFileFtpCommandSequence( typeCommand, dataCommand, restartCommand, retrieveCommand );
			try
			{
				receiveSequence.FileTransferStatus += new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				receiveSequence.ReceivingFile += new TransferringFileEventHandler( this.OnSequenceReceivingFile );

				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );

				return receiveSequence.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
			}
			catch
			{
				receiveSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				receiveSequence.ReceivingFile -= new TransferringFileEventHandler( this.OnSequenceReceivingFile );

				receiveSequence.Dispose();
				throw;
			}
		}

		public IAsyncResult BeginReceiveFile( string remoteFilename, string localFilename, AsyncCallback callback, object state )
		{
			// Delegates with append false, so the local file is not appended to.
			return BeginReceiveFile( remoteFilename, localFilename, false, callback, state );
		}

		public IAsyncResult BeginReceiveFile( string remoteFilename, string localFilename, bool append, AsyncCallback callback, object state )
		{
			if( remoteFilename == null )
				throw new ArgumentNullException( "remoteFilename" );

			if( localFilename == null )
				throw new ArgumentNullException( "localFilename" );

			if( remoteFilename.Length == 0 )
				throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

			if( localFilename.Length == 0 )
				throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ReceivingFile );
			try
			{
				// Prepare the retrieveCommand
				return this.BeginReceiveFile( commandChannel, null, new RetrieveFileFtpCommand( this.LocalToServer( remoteFilename ), localFilename, !append ), callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.ReceivingFile );
				throw;
			}
		}

		public IAsyncResult BeginReceiveFile( string remoteFilename, long offset, string localFilename, AsyncCallback callback, object state )
		{
			return BeginReceiveFile( remoteFilename, offset, localFilename, false, callback, state );
		}

		public IAsyncResult BeginReceiveFile( string remoteFilename, long offset, string localFilename, bool append, AsyncCallback callback, object state )
		{
			if( remoteFilename == null )
				throw new ArgumentNullException( "remoteFilename" );

			if( localFilename == null )
				throw new ArgumentNullException( "localFilename" );

			if( remoteFilename.Length == 0 )
				throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

			if( offset < 0 )
				ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The restart offset cannot be less than zero." );

			if( localFilename.Length == 0 )
				throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ReceivingFile );
			try
			{
				// Prepare the retrieveCommand and restartCommand
				return this.BeginReceiveFile( commandChannel, ( offset == 0 ? null : new RestartFtpCommand( offset ) ), new RetrieveFileFtpCommand( this.LocalToServer( remoteFilename ), localFilename, !append ), callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.ReceivingFile );
				throw;
			}
		}

		/// <summary>
		/// Receives into a caller-supplied stream, which must be writable. The retrieve command
		/// does not get the append argument used by the file overloads.
		/// </summary>
		public IAsyncResult BeginReceiveFile( string remoteFilename, Stream destination, AsyncCallback callback, object state )
		{
			if( remoteFilename == null )
				throw new ArgumentNullException( "remoteFilename" );

			if( destination == null )
				throw new ArgumentNullException( "destination" );

			if( remoteFilename.Length == 0 )
				throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

			if( !( destination.CanWrite ) )
				throw new ArgumentException( "The destination stream must be writable.", "destination" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ReceivingFile );
			try
			{
				// Prepare the retrieveCommand
				return this.BeginReceiveFile( commandChannel, null, new RetrieveFileFtpCommand( this.LocalToServer( remoteFilename ), destination ), callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.ReceivingFile );
				throw;
			}
		}

		public IAsyncResult BeginReceiveFile( string remoteFilename, long offset, Stream destination, AsyncCallback callback, object state )
		{
			if( remoteFilename == null )
				throw new ArgumentNullException( "remoteFilename" );

			if( destination == null )
				throw new ArgumentNullException( "destination" );

			if( remoteFilename.Length == 0 )
				throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

			if( offset < 0 )
				ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The restart offset cannot be less than zero." );

			if( !( destination.CanWrite ) )
				throw new ArgumentException( "The destination stream must be writable.", "destination" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ReceivingFile );
			try
			{
				// Prepare the retrieveCommand and restartCommand
				return this.BeginReceiveFile( commandChannel, ( offset == 0 ? null : new RestartFtpCommand( offset ) ), new RetrieveFileFtpCommand( this.LocalToServer( remoteFilename ), destination ), callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.ReceivingFile );
				throw;
			}
		}

		/// <summary>
		/// The event handlers are unhooked, the state reset and the sequence disposed whether the
		/// transfer succeeded or failed.
		/// </summary>
		public void EndReceiveFile( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			ReceiveFileFtpCommandSequence opSequence = ( opAsyncResult.Command as ReceiveFileFtpCommandSequence );
			if( opSequence == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opSequence.EndExecute( asyncResult );
			}
			finally
			{
				opSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				opSequence.ReceivingFile -= new TransferringFileEventHandler( this.OnSequenceReceivingFile );

				this.ResetState( opSequence.CommandChannel, FtpClientState.ReceivingFile );
				opSequence.Dispose();
			}
		}

		#endregion BeginReceiveFile overloads and helpers

		#region BeginReceiveMultipleFiles overloads and helpers

		/// <summary>
		/// Also forwards the per-file error event, unlike the single-file receive. All three
		/// handlers are removed if the start fails.
		/// </summary>
		private IAsyncResult BeginReceiveMultipleFiles( FtpCommandChannel commandChannel, ReceiveMultipleFilesFtpCommandSequence receiveSequence, AsyncCallback callback, object state )
		{
			try
			{
				receiveSequence.FileTransferStatus += new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				receiveSequence.ReceivingFile += new TransferringFileEventHandler( this.OnSequenceReceivingFile );
				receiveSequence.MultipleFileTransferError += new MultipleFileTransferErrorEventHandler( this.OnSequenceError );

				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );

				return receiveSequence.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
			}
			catch
			{
				receiveSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				receiveSequence.ReceivingFile -= new TransferringFileEventHandler( this.OnSequenceReceivingFile );
				receiveSequence.MultipleFileTransferError -= new MultipleFileTransferErrorEventHandler( this.OnSequenceError );

				receiveSequence.Dispose();
				throw;
			}
		}

		public IAsyncResult BeginReceiveMultipleFiles( string remoteFileMask, string localFolder, bool recursive, bool recreateFolderStructure, AsyncCallback callback, object state )
		{
			if( remoteFileMask == null )
				throw new ArgumentNullException( "remoteFileMask" );

			if( localFolder == null )
				throw new ArgumentNullException( "localFolder" );

			if( localFolder.Length == 0 )
				throw new ArgumentException( "The localFolder cannot be empty.", "localFolder" );

			// An empty mask leaves both parts empty. Otherwise the converted mask is split with
			// Path. For example, "*.txt" gives an empty folder and the file mask "*.txt".
			string remoteFolder = string.Empty;
			string fileMask = string.Empty;

			if( remoteFileMask.Length > 0 )
			{
				remoteFileMask = this.LocalToServer( remoteFileMask );

				try
				{
					remoteFolder = Path.GetDirectoryName( remoteFileMask );
				}
				catch( PathTooLongException excPath )
				{
					throw new FileSystemIOException( "The parent's full name is too long for remote file mask : " + remoteFileMask, null, excPath );
				}

				fileMask = Path.GetFileName( remoteFileMask );
			}

			AbstractFolder destination = null;

			try
			{
				// The local folder is validated before the state changes, so an invalid folder
				// throws without any ResetState.
				destination = new DiskFolder( localFolder );
			}
			catch( FileSystemException fSysExc )
			{
				ThrowException.ThrowArgumentException( "The localFolder does not contain a valid folder name.", "localFolder", fSysExc );
			}

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ReceivingMultipleFiles );
			try
			{
				ReceiveMultipleFilesFtpCommandSequence receiveSequence = new ReceiveMultipleFilesFtpCommandSequence( remoteFolder, fileMask, destination, recursive, recreateFolderStructure, this, this.ListingParsers );
				return this.BeginReceiveMultipleFiles( commandChannel, receiveSequence, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.ReceivingMultipleFiles );
				throw;
			}
		}

		/// <summary>
		/// Unhooks the three handlers, resets the state and disposes the sequence on every path.
		/// </summary>
		public void EndReceiveMultipleFiles( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			ReceiveMultipleFilesFtpCommandSequence opSequence = ( opAsyncResult.Command as ReceiveMultipleFilesFtpCommandSequence );
			if( opSequence == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opSequence.EndExecute( asyncResult );
			}
			finally
			{
				opSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				opSequence.ReceivingFile -= new TransferringFileEventHandler( this.OnSequenceReceivingFile );
				opSequence.MultipleFileTransferError -= new MultipleFileTransferErrorEventHandler( this.OnSequenceError );

				this.ResetState( opSequence.CommandChannel, FtpClientState.ReceivingMultipleFiles );
				opSequence.Dispose();
			}
		}

		#endregion BeginReceiveMultipleFiles overloads and helpers

		#region BeginSendFile overloads and helpers

		/// <summary>
		/// Builds a type command, a data-channel command, an optional allocation and the store into
		/// one sequence. Allocation is added only with PreAllocateStorage and a positive
		/// LocalFileSize: 2048 bytes adds allocate 2048, and 0 adds nothing.
		/// </summary>
		private IAsyncResult BeginSendFile( FtpCommandChannel commandChannel, BaseStoreFileFtpCommand storeCommand, AsyncCallback callback, object state )
		{
			TypeFtpCommand typeCommand = ( this as IProvideFtpCommands ).GetTypeCommand( false );
			DataFtpCommand dataCommand = ( this as IProvideFtpCommands ).GetDataCommand();
			AllocateFtpCommand allocateCommand = null;

			if( this.PreAllocateStorage && ( storeCommand.LocalFileSize > 0 ) )
				allocateCommand = new AllocateFtpCommand( storeCommand.LocalFileSize );

			SendFileFtpCommandSequence sendSequence = new SendFileFtpCommandSequence( typeCommand, dataCommand, allocateCommand, storeCommand );
			try
			{
				sendSequence.FileTransferStatus += new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				sendSequence.SendingFile += new TransferringFileEventHandler( this.OnSequenceSendingFile );

				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );

				return sendSequence.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
			}
			catch
			{
				sendSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				sendSequence.SendingFile -= new TransferringFileEventHandler( this.OnSequenceSendingFile );

				sendSequence.Dispose();
				throw;
			}
		}

		public IAsyncResult BeginSendFile( string localFilename, AsyncCallback callback, object state )
		{
			if( localFilename == null )
				throw new ArgumentNullException( "localFilename" );

			if( localFilename.Length == 0 )
				throw new ArgumentException( "The local filename cannot be empty.", "localFilename" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.SendingFile );
			try
			{
				// The remote name is the local file name without folders. For example,
				// "data/report.csv" gives "report.csv". This name does not go through
				// LocalToServer.
				string filename = Path.GetFileName( localFilename );
				BaseStoreFileFtpCommand storeCommand = new StoreFileFtpCommand( localFilename, filename );

				return this.BeginSendFile( commandChannel, storeCommand, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.SendingFile );
				throw;
			}
		}

		public IAsyncResult BeginSendFile( string localFilename, bool append, AsyncCallback callback, object state )
		{
			if( localFilename == null )
				throw new ArgumentNullException( "localFilename" );

			if( localFilename.Length == 0 )
				throw new ArgumentException( "The local filename cannot be empty.", "localFilename" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.SendingFile );
			try
			{
				string filename = Path.GetFileName( localFilename );
				BaseStoreFileFtpCommand storeCommand;
				// The append flag picks the store command for replacing or the one for appending.
				// Both give the same sequence shape.
				if( !append ) // Replacing file
					storeCommand = new StoreFileFtpCommand( localFilename, filename );
				else // Appending data to file
					storeCommand = new AppendFileFtpCommand( localFilename, filename );

				return this.BeginSendFile( commandChannel, storeCommand, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.SendingFile );
				throw;
			}
		}

		public IAsyncResult BeginSendFile( string localFilename, string remoteFilename, AsyncCallback callback, object state )
		{
			if( localFilename == null )
				throw new ArgumentNullException( "localFilename" );

			if( remoteFilename == null )
				throw new ArgumentNullException( "remoteFilename" );

			if( localFilename.Length == 0 )
				throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );

			if( remoteFilename.Length == 0 )
				throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.SendingFile );
			try
			{
				// The remote name is converted with LocalToServer, unlike the overloads that
				// derive it from the local path.
				StoreFileFtpCommand storeCommand = new StoreFileFtpCommand( localFilename, this.LocalToServer( remoteFilename ) );

				return this.BeginSendFile( commandChannel, storeCommand, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.SendingFile );
				throw;
			}
		}

		public IAsyncResult BeginSendFile( string localFilename, string remoteFilename, bool append, AsyncCallback callback, object state )
		{
			if( localFilename == null )
				throw new ArgumentNullException( "localFilename" );

			if( remoteFilename == null )
				throw new ArgumentNullException( "remoteFilename" );

			if( localFilename.Length == 0 )
				throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );

			if( remoteFilename.Length == 0 )
				throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.SendingFile );
			try
			{
				remoteFilename = this.LocalToServer( remoteFilename );

				BaseStoreFileFtpCommand storeCommand;
				if( !append ) // Replacing file
					storeCommand = new StoreFileFtpCommand( localFilename, remoteFilename );
				else // Appending data to file
					storeCommand = new AppendFileFtpCommand( localFilename, remoteFilename );

				return this.BeginSendFile( commandChannel, storeCommand, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.SendingFile );
				throw;
			}
		}

		/// <summary>
		/// Uploads from a readable caller stream. append picks replace or append, as in the file
		/// overloads.
		/// </summary>
		public IAsyncResult BeginSendFile( Stream source, string remoteFilename, bool append, AsyncCallback callback, object state )
		{
			if( source == null )
				throw new ArgumentNullException( "source" );

			if( remoteFilename == null )
				throw new ArgumentNullException( "remoteFilename" );

			if( remoteFilename.Length == 0 )
				throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

			if( !( source.CanRead ) )
				throw new ArgumentException( "The source stream must be readable.", "source" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.SendingFile );
			try
			{
				remoteFilename = this.LocalToServer( remoteFilename );
				
				BaseStoreFileFtpCommand storeCommand;
				
				if( !append ) // Replacing file
					storeCommand = new StoreFileFtpCommand( source, remoteFilename );
				else // Appending data to file
					storeCommand = new AppendFileFtpCommand( source, remoteFilename );

				return this.BeginSendFile( commandChannel, storeCommand, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.SendingFile );
				throw;
			}
		}

		public IAsyncResult BeginSendFile( Stream source, string remoteFilename, AsyncCallback callback, object state )
		{
			return BeginSendFile( source, remoteFilename, false, callback, state );
		}

		/// <summary>
		/// Accepts results of any single-file send, including unique-name sends, because all of
		/// them use SendFileFtpCommandSequence.
		/// </summary>
		public void EndSendFile( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			SendFileFtpCommandSequence opSequence = ( opAsyncResult.Command as SendFileFtpCommandSequence );
			if( opSequence == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opSequence.EndExecute( asyncResult );
			}
			finally
			{
				opSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				opSequence.SendingFile -= new TransferringFileEventHandler( this.OnSequenceSendingFile );

				this.ResetState( opSequence.CommandChannel, FtpClientState.SendingFile );
				opSequence.Dispose();
			}
		}

		/// <summary>
		/// The unique-store command takes no remote name. The name is read back in
		/// EndSendFileToUniqueName.
		/// </summary>
		public IAsyncResult BeginSendFileToUniqueName( string localFilename, AsyncCallback callback, object state )
		{
			if( localFilename == null )
				throw new ArgumentNullException( "localFilename" );

			if( localFilename.Length == 0 )
				throw new ArgumentException( "The local filename cannot be empty.", "localFilename" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.SendingFile );
			try
			{
				BaseStoreFileFtpCommand storeCommand = new StoreUniqueFileFtpCommand( localFilename );
				return this.BeginSendFile( commandChannel, storeCommand, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.SendingFile );
				throw;
			}
		}

		public IAsyncResult BeginSendFileToUniqueName( Stream source, AsyncCallback callback, object state )
		{
			if( source == null )
				throw new ArgumentNullException( "source" );

			if( !( source.CanRead ) )
				throw new ArgumentException( "The source stream must be readable.", "source" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.SendingFile );
			try
			{
				BaseStoreFileFtpCommand storeCommand = new StoreUniqueFileFtpCommand( source );
				return this.BeginSendFile( commandChannel, storeCommand, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.SendingFile );
				throw;
			}
		}

		/// <summary>
		/// Returns the remote name reported by the unique-store command. The store command's type
		/// is checked before EndExecute, so a result from an ordinary send throws here without
		/// ending its sequence.
		/// </summary>
		public string EndSendFileToUniqueName( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			SendFileFtpCommandSequence opSequence = ( opAsyncResult.Command as SendFileFtpCommandSequence );
			if( opSequence == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			StoreUniqueFileFtpCommand storeCommand = ( opSequence.StoreCommand as StoreUniqueFileFtpCommand );
			if( storeCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opSequence.EndExecute( asyncResult );
				return storeCommand.RemoteFilename;
			}
			finally
			{
				opSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				opSequence.SendingFile -= new TransferringFileEventHandler( this.OnSequenceSendingFile );

				this.ResetState( opSequence.CommandChannel, FtpClientState.SendingFile );
				opSequence.Dispose();
			}
		}

		#endregion BeginSendFile overloads and helpers

		#region BeginSendMultipleFiles overloads and helpers

		/// <summary>
		/// Same hook-and-start pattern as BeginReceiveMultipleFiles, with the sending event in
		/// place of the receiving one.
		/// </summary>
		private IAsyncResult BeginSendMultipleFiles( FtpCommandChannel commandChannel, SendMultipleFilesFtpCommandSequence sendSequence, AsyncCallback callback, object state )
		{
			try
			{
				sendSequence.FileTransferStatus += new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				sendSequence.SendingFile += new TransferringFileEventHandler( this.OnSequenceSendingFile );
				sendSequence.MultipleFileTransferError += new MultipleFileTransferErrorEventHandler( this.OnSequenceError );

				SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );

				return sendSequence.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
			}
			catch
			{
				sendSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				sendSequence.SendingFile -= new TransferringFileEventHandler( this.OnSequenceSendingFile );
				sendSequence.MultipleFileTransferError -= new MultipleFileTransferErrorEventHandler( this.OnSequenceError );

				sendSequence.Dispose();
				throw;
			}
		}

		/// <summary>
		/// The mask, recursion, folder recreation and PreAllocateStorage are all handed to the
		/// sequence, which expands the local files itself.
		/// </summary>
		public IAsyncResult BeginSendMultipleFiles( string localFileMask, bool recursive, bool recreateFolderStructure, AsyncCallback callback, object state )
		{
			if( localFileMask == null )
				throw new ArgumentNullException( "localFileMask" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.SendingMultipleFiles );
			try
			{
				SendMultipleFilesFtpCommandSequence sendSequence = new SendMultipleFilesFtpCommandSequence( localFileMask, recursive, recreateFolderStructure, this.PreAllocateStorage, this );
				return this.BeginSendMultipleFiles( commandChannel, sendSequence, callback, state );
			}
			catch
			{
				this.ResetState( commandChannel, FtpClientState.SendingMultipleFiles );
				throw;
			}
		}

		public void EndSendMultipleFiles( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			SendMultipleFilesFtpCommandSequence opSequence = ( opAsyncResult.Command as SendMultipleFilesFtpCommandSequence );
			if( opSequence == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opSequence.EndExecute( asyncResult );
			}
			finally
			{
				opSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				opSequence.SendingFile -= new TransferringFileEventHandler( this.OnSequenceSendingFile );
				opSequence.MultipleFileTransferError -= new MultipleFileTransferErrorEventHandler( this.OnSequenceError );

				this.ResetState( opSequence.CommandChannel, FtpClientState.SendingMultipleFiles );
				opSequence.Dispose();
			}
		}

		#endregion BeginSendMultipleFiles overloads and helpers

		#region BeginSendCustomCommand overloads and helpers

		private IAsyncResult BeginSendCustomCommand( FtpCommandChannel commandChannel, CustomFtpCommand customCommand, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return customCommand.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		/// <summary>
		/// Sends the text as given, without path conversion. Only null and empty text are rejected.
		/// </summary>
		public IAsyncResult BeginSendCustomCommand( string command, AsyncCallback callback, object state )
		{
			if( command == null )
				throw new ArgumentNullException( "command" );

			if( command.Length == 0 )
				throw new ArgumentException( "The command cannot be empty.", "command" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.SendingCustomCommand );
			CustomFtpCommand customCommand = null;

			try
			{
				customCommand = new CustomFtpCommand( command );

				return this.BeginSendCustomCommand( commandChannel, customCommand, callback, state );
			}
			catch
			{
				if( customCommand != null )
					customCommand.Dispose();

				this.ResetState( commandChannel, FtpClientState.SendingCustomCommand );
				throw;
			}
		}

		/// <summary>
		/// Returns the server's reply message from the custom command.
		/// </summary>
		public string EndSendCustomCommand( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			CustomFtpCommand opCommand = ( opAsyncResult.Command as CustomFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
				return opCommand.ReplyMessage;
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.SendingCustomCommand );
				opCommand.Dispose();
			}
		}

		#endregion BeginSendCustomCommand overloads and helpers

		#region BeginGetDownloadStreams overloads and helpers

		/// <summary>
		/// Delegates with offset 0, so no restart command is sent.
		/// </summary>
		public IAsyncResult BeginGetDownloadStream( string remoteFilename, AsyncCallback callback, object state )
		{
			return BeginGetDownloadStream( remoteFilename, 0, callback, state );
		}

		/// <summary>
		/// Starts a receive sequence with no local target and returns a separate result. That
		/// result completes once a thread-pool item has obtained the data stream. The sequence
		/// result is stored as its UserState so QueuedAcquireDownloadStream can find the sequence.
		/// </summary>
		public IAsyncResult BeginGetDownloadStream( string remoteFilename, long offset, AsyncCallback callback, object state )
		{
			if( remoteFilename == null )
				throw new ArgumentNullException( "remoteFilename" );

			if( remoteFilename.Length == 0 )
				throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

			if( offset < 0 )
				ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The restart offset cannot be less than zero." );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ReceivingFile );
			ReceiveFileFtpCommandSequence receiveSequence = null;
			bool sequenceEventRegistered = false;

			try
			{
				TypeFtpCommand typeCommand = ( this as IProvideFtpCommands ).GetTypeCommand( false );
				DataFtpCommand dataCommand = ( this as IProvideFtpCommands ).GetDataCommand();
				RestartFtpCommand restartCommand = ( offset == 0 ? null : new RestartFtpCommand( offset ) );
				RetrieveFileFtpCommand retrieveCommand = new RetrieveFileFtpCommand( this.LocalToServer( remoteFilename ) );

				receiveSequence = new ReceiveFileFtpCommandSequence( typeCommand, dataCommand, restartCommand, retrieveCommand );

				receiveSequence.FileTransferStatus += new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				receiveSequence.ReceivingFile += new TransferringFileEventHandler( this.OnSequenceReceivingFile );
				sequenceEventRegistered = true;

				// Do not call the callback (i.e. pass null) since we want to perform the following
				// operations in this object's thread pool.
				IAsyncResult sequenceResult = receiveSequence.BeginExecute( commandChannel, null, receiveSequence );

				// The caller's callback goes here unwrapped, so it fires on the thread that
				// completes the result rather than on SynchronizingObject.
				FtpAsyncResult flowcontrolResult = new FtpAsyncResult( sequenceResult, callback, state );

				// The data stream is awaited off the caller's thread, so BeginGetDownloadStream
				// returns without blocking.
				ThreadPool.QueueUserWorkItem( this.QueuedAcquireDownloadStream, flowcontrolResult );
				return flowcontrolResult;
			}
			catch
			{
				if( receiveSequence != null )
				{
					if( sequenceEventRegistered )
					{
						receiveSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
						receiveSequence.ReceivingFile -= new TransferringFileEventHandler( this.OnSequenceReceivingFile );
					}

					receiveSequence.Dispose();
				}

				this.ResetState( commandChannel, FtpClientState.ReceivingFile );
				throw;
			}
		}

		/// <summary>
		/// Waits for the stream, then disposes the result, so it cannot be passed to End again. The
		/// sequence stays open until the returned stream is closed.
		/// </summary>
		public Stream EndGetDownloadStream( IAsyncResult asyncResult )
		{
			FtpAsyncResult flowcontrolResult = ( asyncResult as FtpAsyncResult );
			if( flowcontrolResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				flowcontrolResult.AsyncWaitHandle.WaitOne();

				if( flowcontrolResult.Error != null )
					throw flowcontrolResult.Error;

				return flowcontrolResult.ReturnValue as Stream;
			}
			finally
			{
				flowcontrolResult.Dispose();
			}
		}

		/// <summary>
		/// Waits up to Timeout for the data stream. It either hands the caller a read-only
		/// NotifyStream or completes with the error. No stream together with no error raises an
		/// internal error.
		/// </summary>
		private void QueuedAcquireDownloadStream( object state )
		{
			FtpAsyncResult flowcontrolResult = ( state as FtpAsyncResult );

			IAsyncResult sequenceResult = flowcontrolResult.UserState as IAsyncResult;
			ReceiveFileFtpCommandSequence receiveSequence = sequenceResult.AsyncState as ReceiveFileFtpCommandSequence;
			NotifyStream notificationStream = null;

			try
			{
				Stream dataStream = receiveSequence.RetrieveCommand.AcquireDataStream( this.Timeout );
				if( dataStream == null )
				{
					// No data stream was found, but the operation may still have ended with an error.
					receiveSequence.EndExecute( sequenceResult ); // Will throw exception if any.

					throw new FtpInternalException( "File transfer completed without any error nor data stream." );
				}

				// Wrap the stream so the file transfer command sequence can notify us when
				// the stream will be closed... which will actually mean "terminate the
				// operation by calling EndExecute".
				notificationStream = new NotifyStream( dataStream, sequenceResult );
				notificationStream.ClosingStream += new ClosingStreamEventHandler( this.OnDownloadDataStreamClosed );

				// Needed to be able to raise events on data reads
				notificationStream.ReadingFromStream += new ReadingFromStreamEventHandler( this.OnDownloadReadingFromStream );

				notificationStream.Transient = true;

				// The stream is read-only
				notificationStream.PreventWrite();

				flowcontrolResult.Complete( null, notificationStream );
			}
			catch( Exception ex )
			{
				// On failure no stream reaches the caller, so the state is reset and the sequence
				// disposed here. On success that cleanup waits for the stream's closing handler.
				if( receiveSequence != null )
				{
					this.ResetState( receiveSequence.CommandChannel, FtpClientState.ReceivingFile );
					receiveSequence.Dispose();
				}

				flowcontrolResult.Complete( ex, null );
			}
		}

		public IAsyncResult BeginGetUploadStream( string remoteFilename, AsyncCallback callback, object state )
		{
			return BeginGetUploadStream( remoteFilename, false, callback, state );
		}

		/// <summary>
		/// Mirrors BeginGetDownloadStream for uploads. append picks the store command or the append
		/// command, and the name goes through LocalToServer.
		/// </summary>
		public IAsyncResult BeginGetUploadStream( string remoteFilename, bool append, AsyncCallback callback, object state )
		{
			if( remoteFilename == null )
				throw new ArgumentNullException( "remoteFilename" );

			if( remoteFilename.Length == 0 )
				throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.SendingFile );
			SendFileFtpCommandSequence sendSequence = null;
			bool sequenceEventRegistered = false;

			try
			{
				TypeFtpCommand typeCommand = ( this as IProvideFtpCommands ).GetTypeCommand( false );
				DataFtpCommand dataCommand = ( this as IProvideFtpCommands ).GetDataCommand();
				BaseStoreFileFtpCommand storeCommand;

				if( !append ) // Replacing file
					storeCommand = new StoreFileFtpCommand( this.LocalToServer( remoteFilename ) );
				else // Appending data to file
					storeCommand = new AppendFileFtpCommand( this.LocalToServer( remoteFilename ) );

				// No allocation command is passed: nothing gives the size here, since the caller
				// writes the data later.
				sendSequence = new SendFileFtpCommandSequence( typeCommand, dataCommand, null, storeCommand );

				sendSequence.FileTransferStatus += new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
				sendSequence.SendingFile += new TransferringFileEventHandler( this.OnSequenceSendingFile );
				sequenceEventRegistered = true;

				// Do not call the callback (i.e. pass null) since we want to perform the following
				// operations in this object's thread pool.
				IAsyncResult sequenceResult = sendSequence.BeginExecute( commandChannel, null, sendSequence );

				FtpAsyncResult flowcontrolResult = new FtpAsyncResult( sequenceResult, callback, state );

				ThreadPool.QueueUserWorkItem( this.QueuedAcquireUploadStream, flowcontrolResult );
				return flowcontrolResult;
			}
			catch
			{
				if( sendSequence != null )
				{
					if( sequenceEventRegistered )
					{
						sendSequence.FileTransferStatus -= new FileTransferStatusEventHandler( this.OnSequenceFileTransferStatus );
						sendSequence.SendingFile -= new TransferringFileEventHandler( this.OnSequenceSendingFile );
					}

					sendSequence.Dispose();
				}

				this.ResetState( commandChannel, FtpClientState.SendingFile );
				throw;
			}
		}

		/// <summary>
		/// Same as EndGetDownloadStream, but the stream returned is write-only.
		/// </summary>
		public Stream EndGetUploadStream( IAsyncResult asyncResult )
		{
			FtpAsyncResult flowcontrolResult = ( asyncResult as FtpAsyncResult );
			if( flowcontrolResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				flowcontrolResult.AsyncWaitHandle.WaitOne();

				if( flowcontrolResult.Error != null )
					throw flowcontrolResult.Error;

				return flowcontrolResult.ReturnValue as Stream;
			}
			finally
			{
				flowcontrolResult.Dispose();
			}
		}

		/// <summary>
		/// Waits up to Timeout for the upload data stream and wraps it with write notifications and
		/// reads blocked. Failure resets the state and disposes the sequence, and the error goes to
		/// the result.
		/// </summary>
		private void QueuedAcquireUploadStream( object state )
		{
			FtpAsyncResult flowcontrolResult = ( state as FtpAsyncResult );

			IAsyncResult sequenceResult = flowcontrolResult.UserState as IAsyncResult;
			SendFileFtpCommandSequence sendSequence = sequenceResult.AsyncState as SendFileFtpCommandSequence;
			NotifyStream notificationStream = null;

			try
			{
				Stream dataStream = sendSequence.StoreCommand.AcquireDataStream( this.Timeout );
				if( dataStream == null )
				{
					// No data stream was found, but the file transfer operation may still have ended with an error.
					sendSequence.EndExecute( sequenceResult ); // Will throw exception if any.

					throw new FtpInternalException( "File transfer completed without any error nor data stream." );
				}

				// Wrap the stream so the file transfer command sequence can notify us when
				// the stream will be closed... which will actually mean "terminate the
				// operation by calling EndExecute".
				notificationStream = new NotifyStream( dataStream, sequenceResult );
				notificationStream.ClosingStream += new ClosingStreamEventHandler( this.OnUploadDataStreamClosed );

				// Needed to be able to raise events on data writes
				notificationStream.WritingToStream += new WritingToStreamEventHandler( this.OnUploadWritingToStream );

				// The stream is write-only
				notificationStream.PreventRead();

				flowcontrolResult.Complete( null, notificationStream );
			}
			catch( Exception ex )
			{
				if( sendSequence != null )
				{
					this.ResetState( sendSequence.CommandChannel, FtpClientState.SendingFile );
					sendSequence.Dispose();
				}

				flowcontrolResult.Complete( ex, null );
			}
		}

		#endregion BeginGetDownloadStreams overloads and helpers

		#region BeginChangeTransferMode overloads and helpers

		/// <summary>
		/// Starts the mode command with the callback marshaled through SynchronizingObject when
		/// required.
		/// </summary>
		private IAsyncResult BeginChangeTransferMode( FtpCommandChannel commandChannel, TransferModeFtpCommand command, AsyncCallback callback, object state )
		{
			SynchronizingCallback syncCallback = new SynchronizingCallback( this.SynchronizingObject, callback );
			return command.BeginExecute( commandChannel, syncCallback.AsyncCallback, state );
		}

		public IAsyncResult BeginChangeTransferMode( TransferMode transferMode, AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( FtpClientState.ChangingTransferMode );
			TransferModeFtpCommand command = null;

			try
			{
				command = new TransferModeFtpCommand( transferMode );

				return this.BeginChangeTransferMode( commandChannel, command, callback, state );
			}
			catch
			{
				if( command != null )
					command.Dispose();

				this.ResetState( commandChannel, FtpClientState.ChangingTransferMode );
				throw;
			}
		}

		/// <summary>
		/// m_transferMode changes only after EndExecute succeeds. A failed mode change keeps the
		/// previous value.
		/// </summary>
		public void EndChangeTransferMode( IAsyncResult asyncResult )
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			TransferModeFtpCommand opCommand = ( opAsyncResult.Command as TransferModeFtpCommand );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
				this.m_transferMode = opCommand.Mode;
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, FtpClientState.ChangingTransferMode );
				opCommand.Dispose();
			}
		}

		#endregion BeginChangeTransferMode overloads and helpers

		#region Helpers

		/// <summary>
		/// Every Begin here uses this method to get the command channel. It simply forwards to
		/// SetState.
		/// </summary>
		internal FtpCommandChannel SetAsyncState( FtpClientState newState )
		{
			return this.SetState( newState );
		}

		/// <summary>
		/// Switches state itself and starts the command with the callback unwrapped. If the start
		/// fails, it disposes the command and resets the state before rethrowing. The FXP helpers
		/// and the listing-facts command use it.
		/// </summary>
		private IAsyncResult BeginExecuteCommand( BaseFtpCommand command, FtpClientState clientState, AsyncCallback callback, object state )
		{
			FtpCommandChannel commandChannel = this.SetAsyncState( clientState );
			try
			{
				return command.BeginExecute( commandChannel, callback, state );
			}
			catch
			{
				if( command != null )
					command.Dispose();

				this.ResetState( commandChannel, clientState );
				throw;
			}
		}

		/// <summary>
		/// Ends a command of type T and resets clientState in finally. The command it returns has
		/// already been disposed, and callers only read result properties such as
		/// ServerEndpointString or IsSSLClient from it.
		/// </summary>
		private T EndExecuteCommand<T>( IAsyncResult asyncResult, FtpClientState clientState ) where T : BaseFtpCommand
		{
			if( asyncResult == null )
				throw new ArgumentNullException( "asyncResult" );

			FtpCommandAsyncResult opAsyncResult = ( asyncResult as FtpCommandAsyncResult );
			if( opAsyncResult == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			T opCommand = ( opAsyncResult.Command as T );
			if( opCommand == null )
				throw new ArgumentException( "An invalid IAsyncResult was provided.", "asyncResult" );

			try
			{
				opCommand.EndExecute( asyncResult );
			}
			finally
			{
				this.ResetState( opCommand.CommandChannel, clientState );
				opCommand.Dispose();
			}

			return opCommand;
		}

		#region Xceed.Ftp.AsyncFtpClient.SynchronizingCallback

		/// <summary>
		/// Adapts an AsyncCallback so it runs on the ISynchronizeInvoke object's thread when that
		/// object needs invoking.
		/// </summary>
		private class SynchronizingCallback
		{
			public SynchronizingCallback( ISynchronizeInvoke syncObject, AsyncCallback callback )
			{
				m_synchronizingObject = syncObject;

				m_originalCallback = callback;
				// With a null callback no wrapper is made, and AsyncCallback returns null, so the
				// command gets no callback at all.
				if( callback != null )
					m_newCallback = new AsyncCallback( this.OnCompletion );
			}

			public AsyncCallback AsyncCallback
			{
				get
				{
					return m_newCallback;
				}
			}

			public void OnCompletion( IAsyncResult asyncResult )
			{
				// The callback is called directly when there is no sync object or InvokeRequired
				// is false. Otherwise Invoke runs it on the sync object's thread and blocks the
				// completing thread until it returns.
				if( ( m_synchronizingObject == null ) || !( m_synchronizingObject.InvokeRequired ) )
					m_originalCallback( asyncResult );
				else
					m_synchronizingObject.Invoke( m_originalCallback, new object[] { asyncResult } );
			}

			private ISynchronizeInvoke m_synchronizingObject;
			private AsyncCallback m_newCallback;
			private AsyncCallback m_originalCallback;
		}

		#endregion Xceed.Ftp.AsyncFtpClient.SynchronizingCallback

		#endregion Helpers
	}
}
