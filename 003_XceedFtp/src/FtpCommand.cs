/*
 * Runs one FTP command over a command channel and turns the server's reply into a returned reply
 * or an exception. Execute attaches the command, starts a reply read, sends the command text and
 * hands the reply to ProcessReply, whose virtual hooks subclasses override for preliminary,
 * success and error replies. Each reply read arms a thread-pool timeout on the command's
 * FtpCommandAsyncResult wait handle; EndReceiveReply disarms it, and OnCommandTimeout completes
 * the result with a timeout error if it fires. EndExecute collects the outcome of a run started by
 * BeginExecute, and both paths disarm the timeout and detach the command when they finish.
 */
using System;
using System.Security.Authentication;
using System.Threading;

namespace Xceed.Ftp.Engine
{
  using Xceed.Ftp;

  abstract class FtpCommand : BaseFtpCommand
  {
    protected FtpCommand()
    {
    }

    protected FtpCommand( FtpCommand template )
    {
    }

    #region Public Methods

    /// <summary>
    /// Synchronous path, which BeginExecute in the base class also runs on a worker thread. Attach
    /// throws if the command is disposed or already holds a channel. Because CreateAsyncResult
    /// returns any existing instance, the null callback passed here does not replace one supplied
    /// earlier by BeginExecute.
    /// </summary>
    public override FtpReply Execute( FtpCommandChannel commandChannel )
    {
      if( commandChannel == null )
        throw new ArgumentNullException( "commandChannel" );

      // No callback is needed here, so we pass null as arguments in the Attach call.
      Attach( commandChannel, null, null );

      IAsyncResult asyncResult = null;

      try
      {
        // We do async command execution internally to unify the code flow.
        asyncResult = this.BeginReceiveReply();
        // Read after BeginReceiveReply so it is the same result whose wait handle the timeout was
        // registered on.
        FtpCommandAsyncResult ftpCommandAsyncResult = this.AsyncResult;

        // Because we are using the same code for both async/sync operation,
        // we have to enable the user to start command even before the control
        // socket has been initialized, this is mainly to allow the use of SetActiveMode().
        FtpReply reply = null;

        // When CheckReceiveReplyError reports true for the pending read, that reply is collected
        // before the command is sent; otherwise the command goes out first and the same read is
        // finished below. Either way this read yields exactly one reply.
        if( CommandChannel.CheckReceiveReplyError( asyncResult ) == true )
          // We wait for the initial reply to come.
          reply = this.EndReceiveReply( asyncResult );

        // Send the command to an intialized control socket.
        SendCommand( commandChannel );

        if( reply == null )
          reply = this.EndReceiveReply( asyncResult );

        // Will return true if we got reply for a single-reply command.
        if( this.ProcessReply( commandChannel, reply ) )
        {
          // ProcessReply returns true only when no handler threw, so OnCompleting is told of
          // success and the result is completed with the reply, which becomes the return value.
          this.OnCompleting( true );

          if( ftpCommandAsyncResult != null )
            ftpCommandAsyncResult.Complete( null, reply );
        }

        // Wait for the command to complete, if it has not been completed yet.
        if( ftpCommandAsyncResult.IsCompleted == false )

          // Wait for the command to complete.
          if( WaitOne( ftpCommandAsyncResult.AsyncWaitHandle, this.Timeout ) == false )
            ftpCommandAsyncResult.Complete( new FtpTimeoutException( "The FTP command execution timed-out." ), null );

        // If the wait expired, the result now carries an FtpTimeoutException; an abort takes
        // precedence and wraps whatever error was recorded.
        if( this.Aborted )
          throw new FtpAbortException( ftpCommandAsyncResult.Error );

        // The stored error is rethrown as it is, whereas EndExecute wraps it in an FtpException.
        if( ftpCommandAsyncResult.Error != null )
          throw ftpCommandAsyncResult.Error;

        return ftpCommandAsyncResult.ReturnValue as FtpReply;
      }
      catch
      {
        base.Detach();
        throw;
      }
      finally
      {
        // Disarms any timeout still registered from the last reply read, then releases the
        // channel.
        this.UnregisterCommandTimeout();
        base.Detach();
      }
    }

    /// <summary>
    /// Accepts only the result object this command produced; any other IAsyncResult throws
    /// ArgumentException. Waits up to Timeout, recording a timeout error if it elapses, then
    /// reports an abort, an error wrapped in FtpException, or the reply.
    /// </summary>
    public override FtpReply EndExecute( IAsyncResult asyncResult )
    {
      if( asyncResult == null )
        throw new ArgumentNullException( "asyncResult" );

      FtpCommandAsyncResult ftpCommandAsyncResult = asyncResult as FtpCommandAsyncResult;

      if( ftpCommandAsyncResult == null )
        throw new ArgumentException( "An invalid IAsyncResult object was provided.", "asyncResult" );

      if( ftpCommandAsyncResult != this.AsyncResult ||
        ftpCommandAsyncResult.Command != this )
        throw new ArgumentException( "An invalid IAsyncResult object was provided.", "asyncResult" );

      try
      {
        // Wait for the command to complete.
        if( WaitOne( ftpCommandAsyncResult.AsyncWaitHandle, this.Timeout ) == false )
          ftpCommandAsyncResult.Complete( new FtpTimeoutException( "The FTP command execution timed-out." ), null );

        if( this.Aborted )
          throw new FtpAbortException( ftpCommandAsyncResult.Error );

        if( ftpCommandAsyncResult.Error != null )
          throw new FtpException( "An error occurred during the execution of a command. See the InnerException property for details.", ftpCommandAsyncResult.Error );

        return ftpCommandAsyncResult.ReturnValue as FtpReply;
      }
      finally
      {
        // Detach the command from the command channel.
        base.Detach();
        this.UnregisterCommandTimeout();
      }
    }
    #endregion

    #region Protected Methods

    /// <summary>
    /// The wire text comes from ToString, so a subclass defines its command line by overriding
    /// ToString or this method.
    /// </summary>
    protected virtual void SendCommand( FtpCommandChannel commandChannel )
    {
      if( commandChannel == null )
        throw new ArgumentNullException( "commandChannel" );

      // Send the string representing the command.
      commandChannel.SendString( this.ToString() );
    }

    /// <summary>
    /// Starts reading the next reply through the channel with the arbiter from
    /// GetReceiveReplyArbiter, then arms the command timeout on the AsyncResult wait handle with
    /// that result as state. If either step throws, any armed timeout is removed before the
    /// exception propagates.
    /// </summary>
    protected virtual IAsyncResult BeginReceiveReply()
    {
      try
      {

        FtpCommandChannel.IReceiveReplyArbiter arbiter = this.GetReceiveReplyArbiter();
        IAsyncResult asyncresult = CommandChannel.BeginReceiveReply( arbiter );

        IAsyncResult result = AsyncResult;
        this.RegisterCommandTimeout( result.AsyncWaitHandle, result );
        return asyncresult;
      }
      catch( Exception )
      {
        this.UnregisterCommandTimeout();
        throw;
      }
    }

    /// <summary>
    /// Blocks until the channel delivers the reply for asyncResult; the finally disarms the timeout
    /// whether the read succeeds or throws, so each reply read gets its own timeout window.
    /// </summary>
    protected virtual FtpReply EndReceiveReply( IAsyncResult asyncResult )
    {
      try
      {
        FtpReply reply = this.CommandChannel.EndReceiveReply( asyncResult );

        return reply;

      }
      catch( Exception )
      {
        throw;
      }
      finally
      {
        this.UnregisterCommandTimeout();
      }

    }

    /// <summary>
    /// Returns false only for a null reply, leaving the command uncompleted; otherwise it returns
    /// true or throws from a handler. A preliminary reply goes to ProcessPreliminaryReply and is
    /// replaced by the next reply from the server, which is then classed as success or error.
    /// </summary>
    protected virtual bool ProcessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      if( commandChannel == null )
        throw new ArgumentNullException( "commandChannel" );

      if( reply == null )
        return false;


      // Evaluate the reply if a reply was received. It can be preliminary or complete.
      if( reply.Type == FtpReplyType.PositivePreliminary )
      {
        ProcessPreliminaryReply( commandChannel, reply );
        // Reads the follow-up reply with a fresh receive, which arms a new timeout.
        reply = ProcessPreliminaryCompletionReply( commandChannel );
      }

      if( reply.Type == FtpReplyType.PositiveCompletion ||
        reply.Type == FtpReplyType.PositiveIntermediate )
      {
        // The base ProcessSuccessReply throws for an intermediate reply, so only a completion
        // reply passes unless a subclass overrides it.
        ProcessSuccessReply( commandChannel, reply );
      }
      else
      {
        // Every other type, Invalid included, lands here, and the base handler always throws.
        ProcessErrorReply( commandChannel, reply );
      }

      return true;
    }

    /// <summary>
    /// Hook given the preliminary reply before the follow-up is read; empty by default.
    /// </summary>
    protected virtual void ProcessPreliminaryReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
    }

    protected virtual FtpReply ProcessPreliminaryCompletionReply( FtpCommandChannel commandChannel )
    {
      IAsyncResult asyncResult = this.BeginReceiveReply();
      return this.EndReceiveReply( asyncResult );
    }

    protected virtual void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      if( reply.Type != FtpReplyType.PositiveCompletion )
        throw new FtpReplyException( reply );

    }

    /// <summary>
    /// Invalid replies get a fixed message; all other types throw FtpReplyException built from the
    /// reply alone.
    /// </summary>
    protected virtual void ProcessErrorReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      if( reply.Type == FtpReplyType.Invalid )
        throw new FtpReplyException( reply, "Invalid reply message received from FTP server." );

      throw new FtpReplyException( reply );
    }

    /// <summary>
    /// Hook called by Execute with true just before a processed reply completes the result; empty
    /// by default.
    /// </summary>
    protected virtual void OnCompleting( bool success )
    {
    }

    /// <summary>
    /// Works under m_lock and removes a leftover registration first, so at most one timeout is
    /// armed. The wait runs once: OnCommandTimeout is called when asyncWaitHandle is signaled or
    /// after the engine's DefaultTimeout, whichever comes first.
    /// </summary>
    protected void RegisterCommandTimeout( WaitHandle asyncWaitHandle, object state )
    {
      lock( m_lock )
      {
        // Check for some leftover wait handle from a previous command.
        if( m_commandReplyTimeoutWaitHandle != null )
          UnregisterCommandTimeout();

        m_commandReplyTimeoutWaitHandle = ThreadPool.RegisterWaitForSingleObject( asyncWaitHandle, OnCommandTimeout, state, this.CommandChannel.Engine.DefaultTimeout, true );
      }
    }

    /// <summary>
    /// Returns what RegisteredWaitHandle.Unregister reports, or false when nothing was armed; the
    /// field is cleared, so a second call returns false.
    /// </summary>
    protected bool UnregisterCommandTimeout()
    {
      lock( m_lock )
      {
        bool result = false;

        if( m_commandReplyTimeoutWaitHandle != null )
        {
          result = m_commandReplyTimeoutWaitHandle.Unregister( null );
          m_commandReplyTimeoutWaitHandle = null;
        }

        return result;
      }
    }


    /// <summary>
    /// Called by the thread pool; timedOut is false when the wait handle was signaled first, and
    /// then nothing is done. On a real timeout the command's result is completed with
    /// FtpTimeoutException, which wakes any waiter in Execute or EndExecute.
    /// </summary>
    protected virtual void OnCommandTimeout( object state, bool timedOut )
    {
      if( !timedOut )
        return;

      FtpAsyncResult asyncResult = state as FtpAsyncResult;

      if( asyncResult == null )
        throw new FtpInternalException( "Invalid IAsyncResult." );

      if( this.AsyncResult != null )
        this.AsyncResult.Complete( new FtpTimeoutException( "The FTP command execution timed-out." ), null );
    }


    /// <summary>
    /// The default null is passed to the channel's BeginReceiveReply; subclasses override this to
    /// supply an arbiter.
    /// </summary>
    protected virtual FtpCommandChannel.IReceiveReplyArbiter GetReceiveReplyArbiter()
    {
      return null;
    }

    #region IDisposable implementation

    /// <summary>
    /// Errors while disarming the timeout are swallowed so that base.Dispose in the finally still
    /// runs; once m_disposed is set a later call does nothing.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( !m_disposed )
      {
        try
        {
          if( disposing )
          {
            // Dispose managed resources here.
            try
            {
              this.UnregisterCommandTimeout();
            }
            catch( Exception )
            { }
          }
          m_disposed = true;
        }
        finally
        {
          // Call Dispose on the base class now.
          base.Dispose( disposing );
        }
      }
    }
    #endregion

    #endregion

    #region Private Fields

    /// <summary>
    /// Guards registration and removal of m_commandReplyTimeoutWaitHandle.
    /// </summary>
    object m_lock = new object();
    bool m_disposed;
    /// <summary>
    /// The armed timeout registration, or null when none is armed.
    /// </summary>
    RegisteredWaitHandle m_commandReplyTimeoutWaitHandle;

    #endregion
  }
}
