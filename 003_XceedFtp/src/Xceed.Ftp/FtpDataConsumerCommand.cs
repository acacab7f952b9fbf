using System;
using System.IO;
using System.Security.Permissions;
using System.Threading;
using Xceed.FileSystem;
using Xceed.Utils.Streams;
using Xceed.Utils.Threading;

namespace Xceed.Ftp.Engine
{
  /// <summary>
  /// Base for commands that move data over a data channel. The data stream passes from the connect
  /// step to ProcessData, and to at most one caller of AcquireDataStream. m_lock guards the shared
  /// fields.
  /// </summary>
  internal abstract class FtpDataConsumerCommand : FtpCommand
  {
    #region Construction/Destruction

    protected FtpDataConsumerCommand()
      : base()
    { }

    protected FtpDataConsumerCommand( FtpDataConsumerCommand template )
      : base( template )
    { }

    /// <summary>
    /// The events are closed only on an explicit dispose, but the references are dropped either
    /// way. base.Dispose runs even if cleanup throws.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( !m_disposed )
      {
        try
        {
          bool lockWasTaken = false;

          try
          {
            Monitor.Enter( m_lock, ref lockWasTaken );

            if( disposing )
            {
              if( m_dataStream != null )
              {
                m_dataStream.Dispose();
                m_dataStream = null;
              }

              m_dataStreamAvailable.Close();
              m_transferComplete.Close();
            }

            m_acquiredDataStream = null;
            m_dataStream = null;
            m_socketResult = null;
          }
          finally
          {
            if( lockWasTaken)
              Monitor.Exit( m_lock );
          }

          m_disposed = true;
        }
        finally
        {
          base.Dispose( disposing );
        }
      }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// timeout is in seconds: 30 gives a 30-second wait. This may succeed only once per command.
    /// When no stream was produced, null is returned and the once-only check does not trip on a
    /// later call.
    /// </summary>
    public Stream AcquireDataStream( int timeout )
    {
      bool lockWasTaken = false;

      try
      {
        // The lock is released before the wait so ProcessPreliminaryReply can take it to publish
        // the stream and set the event.
        Monitor.Enter( m_lock, ref lockWasTaken );

        if( m_acquiredDataStream != null )
          throw new FtpInternalException( "AcquireDataStream cannot be called more than once." );
      }
      finally
      {
        if( lockWasTaken )
          Monitor.Exit( m_lock );
      }

      //wait till the data stream is available
      //we can't use base.WaitOne here, because we don't want the wait
      //to throw an "abort" exception, but an exception containing the ErrorReply that caused the abort.
      //the AsyncResult error will be checked after the WaitOne returns.
      //the timeout of a command is registered when the FTPCommand() operation callback is called.
      //We need to disable it to avoid a timeout in the thread waiting for the data.
      WaitOne( m_dataStreamAvailable, new TimeSpan( 0, 0, timeout ) );

      lockWasTaken = false;

      try
      {
        Monitor.Enter( m_lock, ref lockWasTaken );

        // ProcessErrorReply also sets the event, so an error reply surfaces here as the stored
        // error, not as a timeout.
        if( AsyncResult != null && AsyncResult.Error != null )
          throw AsyncResult.Error;

        UnregisterCommandTimeout();

        m_acquiredDataStream = m_dataStream;
        if( m_acquiredDataStream != null )
        {
          // The wrapper resets the idle time on every read and write, so a slow caller is not
          // treated as idle.
          m_acquiredDataStream = new NotifyStream( m_acquiredDataStream, this.AsyncResult );
          ( (NotifyStream)m_acquiredDataStream ).ReadingFromStream += new ReadingFromStreamEventHandler( this.OnNotifyDataStreamAccess );
          ( (NotifyStream)m_acquiredDataStream ).WritingToStream += new WritingToStreamEventHandler( this.OnNotifyDataStreamAccess );
        }

        // The caller now owns the stream. Clearing it here keeps Dispose from closing it under the
        // caller.
        m_dataStream = null;

        return m_acquiredDataStream;
      }
      finally
      {
        if( lockWasTaken )
          Monitor.Exit( m_lock );
      }
    }

    /// <summary>
    /// dataStream must be the exact object AcquireDataStream returned (the wrapper), not the stream
    /// inside it.
    /// </summary>
    public void ReleaseDataStream( Stream dataStream )
    {
      //the data channel will be disconnected and all the data sent will be transferred when this method is called.

      try
      {
        bool lockWasTaken = false;
        try
        {
          Monitor.Enter( m_lock, ref lockWasTaken );

          // The handlers are detached before the identity check, so they are removed even when the
          // call throws.
          if( m_acquiredDataStream is NotifyStream )
          {
            ( (NotifyStream)m_acquiredDataStream ).ReadingFromStream -= new ReadingFromStreamEventHandler( this.OnNotifyDataStreamAccess );
            ( (NotifyStream)m_acquiredDataStream ).WritingToStream -= new WritingToStreamEventHandler( this.OnNotifyDataStreamAccess );
          }

          if( m_acquiredDataStream != dataStream )
            throw new FtpInternalException( "ReleaseDataStream was called with a different data stream.", new ArgumentException( "Invalid data stream", "dataStream" ) );

          m_acquiredDataStream = null;
        }
        finally
        {
          if( lockWasTaken )
            Monitor.Exit( m_lock );
        }
      }
      finally
      {
        // consider the transfer done when this method returns so that the ABOR command may proceed
        this.TransferEnd();
      }
    }

    /// <summary>
    /// The channel may be set only once and must not be null. SendCommand refuses to run without
    /// it.
    /// </summary>
    public virtual void SetDataChannel( FtpDataChannel dataChannel )
    {
      if( dataChannel == null )
        throw new ArgumentNullException( "dataChannel" );

      if( m_dataChannel != null )
        throw new FtpInvalidStateException( "A command's data channel cannot be set more than once." );

      m_dataChannel = dataChannel;
    }

    public override void Abort()
    {
      bool lockWasTaken = false;

      try
      {
        Monitor.Enter( m_lock, ref lockWasTaken );

        // The data channel is aborted first, so a transfer blocked on it is released before the
        // base abort runs.
        if( m_dataChannel != null )
          m_dataChannel.Abort();
      }
      finally
      {
        if( lockWasTaken )
          Monitor.Exit( m_lock );
      }

      base.Abort();
    }

    #endregion

    #region Events

    public event ProgressionEventHandler Progression;
    protected void OnProgression( ProgressionEventArgs e )
    {
      ProgressionEventHandler progression = Progression;
      if( progression != null )
        progression( this, e );
    }

    #endregion

    #region Protected methods

    protected void ConnectDataChannel()
    {
      bool lockWasTaken = false;

      try
      {
        Monitor.Enter( m_lock, ref lockWasTaken );

        m_socketResult = m_dataChannel.BeginConnect( null, null );
      }
      finally
      {
        if( lockWasTaken )
          Monitor.Exit( m_lock );
      }
    }

    protected override void SendCommand( FtpCommandChannel commandChannel )
    {
      CheckDataChannel();

      // The data connection is started only after the command line is written.
      // ProcessPreliminaryReply completes it.
      base.SendCommand( commandChannel );

      ConnectDataChannel();
    }

    /// <summary>
    /// This runs on the command channel receiving thread, so the data is handed to
    /// BeginProcessData, not processed inline.
    /// </summary>
    protected override void ProcessPreliminaryReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      Stream acquiredDataStream;
      bool lockWasTaken;

      try
      {
        if( commandChannel == null )
          throw new FtpInternalException( "The command channel is null." );

        acquiredDataStream = null;

        lockWasTaken = false;

        try
        {
          Monitor.Enter( m_lock, ref lockWasTaken );

          acquiredDataStream = m_dataStream;
        }
        finally
        {
          if( lockWasTaken )
            Monitor.Exit( m_lock );
        }

        // EndConnect blocks until the connection started in SendCommand is complete.
        if( acquiredDataStream == null )
        {
          // the data channel should have been connected in SendCommand()
          m_dataStream = m_dataChannel.EndConnect( m_socketResult );

          lockWasTaken = false;

          try
          {
            Monitor.Enter( m_lock, ref lockWasTaken );

            acquiredDataStream = m_dataStream;
          }
          finally
          {
            if( lockWasTaken )
              Monitor.Exit( m_lock );
          }
        }

        if( acquiredDataStream == null )
          throw new FtpInternalException( "No data stream was acquired." );

        m_processDataOperation = this.BeginProcessData( acquiredDataStream, null, null );

      }
      catch( Exception )
      {
        throw;
      }
      finally
      {
        //release the waiting call to AcquireDataStream
        try
        {
          // Set runs even on failure so a waiting AcquireDataStream wakes. A Set failure, for
          // example on an event closed by Dispose, is ignored.
          m_dataStreamAvailable.Set();
        }
        catch
        {
          //just ignore
        }
      }
    }

    protected override FtpReply ProcessPreliminaryCompletionReply( FtpCommandChannel commandChannel )
    {
      // no need to increment the command's timeout at this point because we are still inside the 
      // command channel receiving thread
      System.IAsyncResult result = this.BeginReceiveReply();

      // unregister the command timeout so that the completion reply is always received before 
      // an ABOR is sent in case of a timeout so that it is NOT possible that the data 
      // stream (data channel) gets closed before the completion reply is received.
      UnregisterCommandTimeout();

      try
      {
        // empty the data stream buffer waiting for the remote party to close.
        this.EndProcessData( m_processDataOperation );
      }
      catch( Exception )
      {
        throw;
      }


      FtpReply completionReply = this.EndReceiveReply( result );

      // the completion message has been received, transfer end has occured
      m_dataChannel.CompletionReplyReceived = true;

      return completionReply;
    }

    /// <summary>
    /// The cleanup sits in finally so it runs even when the base handler throws.
    /// </summary>
    protected override void ProcessErrorReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      //the customer can cause thread concurrency issue with his command using the "Aborted" flag 
      //and the Abort() method if we do not use a lock here.
      //If the connecting operation has completed
      //when ProcessErrorReply is called, FtpCommand.AsyncResult Abort() method will not be called.
      //If we don't synchronize this code, both the command thread and the connecting thread can setup
      //an error in an AsyncResult, this can cause double data channel disposing.

      System.IAsyncResult result;
      bool lockWasTaken;
      try
      {
        base.ProcessErrorReply( commandChannel, reply );
      }
      finally
      {
        result = null;
        lockWasTaken = false;

        try
        {
          Monitor.Enter( m_lock, ref lockWasTaken );

          // The pending connect is taken and cleared under the lock, so only one path cancels and
          // ends it.
          result = m_socketResult;
          m_socketResult = null;

          try
          {
            try
            {
              // Cancel and end failures are ignored; Disconnect below still runs.
              m_dataChannel.CancelConnection( result, new FtpReplyException( reply ) );

              Stream dataStream = m_dataChannel.EndConnect( result );
              if( dataStream != null )
                dataStream.Close();
            }
            catch
            {
              //nothing can be done here
            }
          }
          finally
          {
            if( m_dataChannel != null )
              m_dataChannel.Disconnect();
          }
        }
        finally
        {
          if( lockWasTaken )
            Monitor.Exit( m_lock );
        }

        //release the waiting call to AcquireDataStream
        m_dataStreamAvailable.Set();
      }
    }

    //this method allows sync and async operation (if overridden) for data processing
    //that option allows both BeginStore/BeginRetrieve methods.
    //the default implementation just executes a sync ProcessData in a ThreadPool thread.
    //the data processing must never block on the command channel receiving thread.
    protected virtual IAsyncResult BeginProcessData( Stream dataStream, AsyncCallback callback, Object asyncState )
    {
      // Created with a wait handle so EndProcessData can block on it.
      ProcessDataOperation operation = new ProcessDataOperation();
      operation.Callback = callback;
      operation.State = asyncState;

      ThreadPool.QueueUserWorkItem(
        delegate( object state )
        {
          try
          {
            operation.Result = this.ProcessData( dataStream );
          }
          catch( Exception e )
          {
            // The exception is stored and rethrown by EndProcessData. Letting it escape on a
            // thread-pool thread would end the process.
            operation.Exception = e;
          }
          finally
          {
            try
            {
              operation.OperationCompleted();
            }
            catch
            {
              //just ignore
            }
          }
        }
      );

      return operation;
    }

    /// <summary>
    /// The operation is disposed on both the result and the exception path, so each IAsyncResult
    /// can be ended only once.
    /// </summary>
    protected virtual bool EndProcessData( IAsyncResult asyncResult )
    {
      ProcessDataOperation dataProcessOperation = asyncResult as ProcessDataOperation;
      if( dataProcessOperation == null )
        throw new ArgumentException( "Invalid IAsyncResult object provided." );

      if( !dataProcessOperation.IsCompleted )
      {
        //this method must never abort and throw an exception, because this interface must be
        //implementable internally.
        dataProcessOperation.AsyncWaitHandle.WaitOne();
      }

      if( dataProcessOperation.Exception != null )
      {
        Exception exception = dataProcessOperation.Exception;
        dataProcessOperation.Dispose();

        throw exception;
      }

      bool ret = dataProcessOperation.Result;
      dataProcessOperation.Dispose();

      return ret;
    }

    /// <summary>
    /// Both streams are closed when this returns or throws. The caller must not reuse them.
    /// </summary>
    protected void CopyStream( Stream source, Stream destination, ProgressionEventArgs progression )
    {
      if( source == null )
        throw new ArgumentNullException( "source" );

      if( destination == null )
        throw new ArgumentNullException( "destination" );

      try
      {
        // DO NOT disconnect the data channel here:
        // we are still inside the command channel's reveiving thread

        // disable the command timeout while there is still data to read or write
        UnregisterCommandTimeout();

        int readLength = 0;

        // this buffer size cannot be less than 8bytes for the ssl stream!!
        byte[] buffer = new byte[ FtpClient.DataTransferBufferSize ];
        // Aborted is checked before each read, so an abort takes effect only between chunks.
        while( !Aborted && ( readLength = source.Read( buffer, 0, buffer.Length ) ) > 0 )
        {
          // update progression
          if( progression != null )
          {
            progression.IncrementTransferred( readLength );

            this.OnProgression( progression );
          }

          // write buffer to destination
          destination.Write( buffer, 0, readLength );

          UpdateIdle();

          //keep alive
          this.KeepAlive();
        }

        if( progression != null )
        {
          progression.SetCompleted();
          this.OnProgression( progression );
        }
      }
      catch( FtpException )
      {
        // Only FtpException passes through unchanged. IOException becomes FtpIOException and
        // anything else becomes FtpInternalException.
        throw;
      }
      catch( System.IO.IOException e )
      {
        throw new FtpIOException( "An error occurred while reading from or writing to the data channel.", e );
      }
      catch( System.Exception e )
      {
        throw new FtpInternalException( "An unexpected error occurred while processing the data.", e );
      }
      finally
      {
        try
        {
          source.Close();
        }
        catch( System.Exception )
        {
          //ignore. nothing can be done here.
        }

        try
        {
          destination.Close();
        }
        catch( System.Exception )
        {
          //ignore. nothing can be done here.
        }
      }
    }

    protected void CheckDataChannel()
    {
      bool lockWasTaken = false;
      try
      {
        Monitor.Enter( m_lock, ref lockWasTaken );

        if( m_dataChannel == null )
          throw new FtpInvalidStateException( "The data channel was not set prior to executing the command." );
      }
      finally
      {
        if( lockWasTaken )
          Monitor.Exit( m_lock );
      }
    }

    /// <summary>
    /// Only a successful command waits, with no timeout, until TransferEnd has run. A failed one
    /// completes at once.
    /// </summary>
    protected override void OnCompleting( bool success )
    {
      if( success )
      {
        // wait till all data has been transferred before terminating the connection
        this.WaitTransfer( false );
      }
    }

    /// <summary>
    /// Every wait of this command goes through the idle-aware wait.
    /// </summary>
    protected override bool WaitOne( WaitHandle waitHandle, TimeSpan timeout )
    {
      return WaitOneIdle( waitHandle, timeout );
    }

    /// <summary>
    /// This may run more than once, as ProcessData calls it from both catch and finally. The event
    /// stays set after the first call.
    /// </summary>
    protected void TransferEnd()
    {
      // for the SSL data channel, Disconnect() should be called so that all the data 
      // has been sent before the ABOR is sent
      try
      {
        bool lockWasTaken = false;
        try
        {
          Monitor.Enter( m_lock, ref lockWasTaken );
          if( m_dataChannel != null )
            m_dataChannel.Disconnect();
        }
        finally
        {
          if( lockWasTaken )
            Monitor.Exit( m_lock );
        }
      }
      catch
      {
        // ignore
      }
      finally
      {
        // This is set even if Disconnect throws, so OnCompleting never waits forever on a failed
        // disconnect.
        m_transferComplete.Set();
      }
    }

    #endregion Protected methods

    #region Private methods

    // waits until data is sent or the timeout expires, the default value is 
    // respectively 0x7fffffff ms (INFINITE) or the engine's default timeout
    private bool WaitTransfer( bool timeout )
    {
      if( timeout )
      {
        double timeoutMilliseconds = this.CommandChannel.Engine.DefaultTimeout.TotalMilliseconds;

        // The timeout is clamped to an int. A DefaultTimeout of 30 days is 2,592,000,000 ms, above
        // int.MaxValue (2,147,483,647), so int.MaxValue is used.
        int timeoutToUse = ( timeoutMilliseconds <= int.MaxValue ) ?
          (int)timeoutMilliseconds : int.MaxValue;

        return BaseFtpCommand.GlobalWaitOne( m_transferComplete, timeoutToUse );
      }
      else
      {
        return m_transferComplete.WaitOne();
      }
    }

    /// <summary>
    /// Sends at most one keep-alive per KeepAliveInterval. A zero interval disables it. The first
    /// one can go out one interval after construction.
    /// </summary>
    private void KeepAlive()
    {
      FtpCommandChannel commandChannel = this.CommandChannel;

      if( commandChannel != null )
      {
        DateTime now = DateTime.Now;

        if( commandChannel.Engine.KeepAliveInterval != TimeSpan.Zero &&
          now.Subtract( m_lastKeepAlive ) >= commandChannel.Engine.KeepAliveInterval )
        {
          m_lastKeepAlive = now;
          commandChannel.KeepAlive();
        }
      }

    }

    #endregion

    //methods defined for the DataNotifyStream (to reset idle)
    internal void OnNotifyDataStreamAccess( object sender, Xceed.Utils.Streams.DataNotifyStreamArgs args )
    {
      this.UpdateIdle();
    }

    #region Related classes
    /// <summary>
    /// Starts not completed and creates its wait handle up front.
    /// </summary>
    private class ProcessDataOperation : EventAsyncOperation
    {
      public ProcessDataOperation()
        : base( false, true )
      {
      }

      public Exception Exception = null;
      public bool Result = false;
    }
    #endregion

    protected abstract bool ProcessData( Stream dataStream );

    private bool m_disposed;
    private FtpDataChannel m_dataChannel = null;
    private ManualResetEvent m_dataStreamAvailable = new ManualResetEvent( false );
    private IAsyncResult m_socketResult = null;
    private Stream m_dataStream = null;
    private Stream m_acquiredDataStream = null;
    private ManualResetEvent m_transferComplete = new ManualResetEvent( false );
    private object m_lock = new object();
    private IAsyncResult m_processDataOperation = null;
    private DateTime m_lastKeepAlive = DateTime.Now;
  }
}
