/*
 * Runs an ordered list of child FTP commands as one command on a command channel and lets
 * subclasses react to each result. Execute walks the list by index while hooks insert commands to
 * run next or append commands to run last, so the list can grow during execution. Between
 * children, the data channel produced by a DataFtpCommand is handed to the next
 * FtpDataConsumerCommand. Each child's IdleUpdated event is relayed to this sequence, and an abort
 * stops the loop. Copies are deep: every child is copied through its own GetCopy.
 */
using System;
using System.Collections;
using System.Threading;

namespace Xceed.Ftp.Engine
{
  internal class FtpCommandSequence : BaseFtpCommand
  {
    public FtpCommandSequence( params BaseFtpCommand[] commands )
    {
      if( commands == null )
        throw new ArgumentNullException( "commands" );

      // Null entries are dropped silently; the exception below fires only when every entry was
      // null or the array was empty.
      foreach( BaseFtpCommand command in commands )
      {
        if( command != null )
          m_commands.Add( command );
      }

      if( m_commands.Count == 0 )
        throw new ArgumentException( "You must provide at least one valid command.", "commands" );
    }

    /// <summary>
    /// Leaves the list empty. A subclass using this constructor must call AddCommand before
    /// Execute, which throws on an empty list.
    /// </summary>
    public FtpCommandSequence()
    {
    }

    protected FtpCommandSequence( FtpCommandSequence template )
    {
      // Children are copied with GetCopy so the copy never shares child objects with the template,
      // whose children may be disposed once they have run.
      foreach( BaseFtpCommand command in template.m_commands )
      {
        if( command != null )
          m_commands.Add( command.GetCopy() );
      }
    }



    public override FtpReply Execute( FtpCommandChannel commandChannel )
    {
      FtpReply ReturnReply = null;

      this.Attach( commandChannel );

      try
      {
        if( ( m_commands == null ) || ( m_commands.Count == 0 ) )
          throw new FtpInternalException( "No commands to execute in sequence." );

        // Keep in mind the commands could be modified during the
        // execution of the chain.

        m_commandIndex = 0;

        // The count is read again on each pass because hooks add commands while the loop runs.
        while( m_commandIndex < m_commands.Count )
        {
          if( this.Aborted )
            break;

          BaseFtpCommand command = m_commands[ m_commandIndex ] as BaseFtpCommand;
          // The index moves past the command before it executes. An InsertCommand from a hook
          // therefore lands right after it, and LastCommand already tells whether anything
          // follows.
          m_commandIndex++;

          command.IdleUpdated += new EventHandler( CommandIdleUpdated );

          try
          {
            // When OnCommandStarting returns false, the command is skipped without being executed,
            // and the loop moves on.
            if( this.OnCommandStarting( command ) )
            {
              try
              {
                ReturnReply = command.Execute( this.CommandChannel );

                // A false return from the reply hook ends the loop early and returns this reply;
                // LoginFtpCommandSequence does this after a successful login.
                if( !this.OnCommandCompleted( command, ReturnReply ) )
                  break;
              }
              catch( Exception x )
              {
                // The exception hook decides what happens: true rethrows, while false swallows the
                // failure and continues. In that case ReturnReply keeps the previous command's
                // reply.
                if( this.OnCommandCompleted( command, x ) )
                  throw;
              }
            }
          }
          finally
          {
            // Disposal runs in finally so a child is released whether it succeeded, failed or was
            // skipped.
            if( this.DisposeChildCommandsRightAfterExecution )
            {
              this.OnDisposing( command );
              command.Dispose();
            }
          }
          // This is checked after every child, so an abort raised during a child throws here. The
          // check at the top of the loop only catches an abort set before the first child.
          if( this.Aborted )
            throw new FtpAbortException();
        }

        return ReturnReply;
      }
      catch
      {
        // On any failure the sequence detaches from the channel before rethrowing.
        this.Detach();
        throw;
      }
    }


    public override FtpReply EndExecute( IAsyncResult asyncResult )
    {
      if( asyncResult == null )
        throw new ArgumentNullException( "asyncResult" );

      // Verify that this is an asyncresult belonging to this object.
      FtpCommandAsyncResult result = asyncResult as FtpCommandAsyncResult;

      // If this is not a correct IAsyncResult type
      if( result == null )
        throw new ArgumentException( "An invalid IAsyncResult object was provided." );

      // If this is not the correct IAsyncResult object
      if( result != this.AsyncResult )
        throw new ArgumentException( "A different IAsyncResult object was provided." );

      // WaitOne is overridden below to use WaitOneIdle, and child IdleUpdated events feed
      // UpdateIdle through CommandIdleUpdated.
      try
      {
        // Wait for the operation to complete
        if( !this.WaitOne( result.AsyncWaitHandle, this.Timeout ) )
        {
          // Operation timed-out
          if( this.Aborted )
            result.Complete( new FtpAbortException(), null );

          result.Complete( new FtpTimeoutException( "The FTP command execution timed-out." ), null );
        }

        // An abort takes priority over any recorded error, which becomes its inner exception.
        if( this.Aborted )
          throw new FtpAbortException( result.Error );

        if( result.Error != null )
          throw new FtpException( "An error occurred during the execution of a command sequence. See the InnerException property for details.", result.Error );

        return result.FinalReply;
      }
      finally
      {
        // Detach runs in finally so the channel is released on success, timeout and error alike.
        base.Detach();
      }
    }


    public override BaseFtpCommand GetCopy()
    {
      return new FtpCommandSequence( this );
    }


    /// <summary>
    /// True once the index has moved past the last entry, meaning the command just executed, or the
    /// one being handled in a hook, was the final one queued.
    /// </summary>
    protected bool LastCommand
    {
      get
      {
        return ( m_commandIndex >= m_commands.Count );
      }
    }

    /// <summary>
    /// Appends at the end, so the command runs after everything already queued and after any
    /// command inserted afterwards.
    /// </summary>
    protected void AddCommand( BaseFtpCommand command )
    {
      if( command == null )
        throw new ArgumentNullException( "command" );

      m_commands.Add( command );
    }

    /// <summary>
    /// Inserts at the current index, right after the command that is running or has just finished.
    /// Several inserts in one hook run in reverse order of insertion.
    /// </summary>
    protected void InsertCommand( BaseFtpCommand command )
    {
      if( command == null )
        throw new ArgumentNullException( "command" );

      m_commands.Insert( m_commandIndex, command );
    }

    /// <summary>
    /// Searches only commands not yet executed, from the current index on, and returns the first
    /// one whose exact type matches; subclasses of commandType are not matched.
    /// </summary>
    protected BaseFtpCommand FindCommand( Type commandType )
    {
      if( commandType == null )
        throw new ArgumentNullException( "commandType" );

      // Throws rather than returning null when nothing remains to run.
      if( m_commandIndex >= m_commands.Count )
        throw new FtpInternalException( "Unexpected empty list of FTP commands." );

      for( int i = m_commandIndex; i < m_commands.Count; i++ )
      {
        BaseFtpCommand command = m_commands[ i ] as BaseFtpCommand;
        if( ( command != null ) && ( command.GetType() == commandType ) )
          return command;
      }
      return null;
    }

    /// <summary>
    /// Removes the command that would run next. When commandType is given, that command must match
    /// it exactly, and the check happens after the removal.
    /// </summary>
    protected BaseFtpCommand RemoveNextCommand( Type commandType )
    {
      if( m_commandIndex >= m_commands.Count )
        throw new FtpInternalException( "Unexpected empty list of FTP commands." );

      BaseFtpCommand removedCommand = m_commands[ m_commandIndex ] as BaseFtpCommand;

      m_commands.RemoveAt( m_commandIndex );

      if( commandType != null )
      {
        if( ( removedCommand == null ) || ( removedCommand.GetType() != commandType ) )
          throw new FtpInternalException( "Unexpected FTP command in chain." );
      }
      return removedCommand;
    }

    /// <summary>
    /// Each data channel is used once: it is given to the next consumer and then cleared, so a
    /// consumer without a preceding DataFtpCommand throws.
    /// </summary>
    protected virtual bool OnCommandStarting( BaseFtpCommand command )
    {
      // Is it a command that uses a data channel?
      FtpDataConsumerCommand dataCommand = command as FtpDataConsumerCommand;

      // If so, set the one that was made from the PrepareData()
      // command.
      if( dataCommand != null )
      {
        lock( m_lock )
        {
          if( m_dataChannel == null )
            throw new FtpInvalidStateException( "No data channel was created prior to executing a command that requires a data channel." );

          dataCommand.SetDataChannel( m_dataChannel );
          m_dataChannel = null;
        }
      }

      return true;
    }

    /// <summary>
    /// The channel is kept only until the next FtpDataConsumerCommand starts; a second
    /// DataFtpCommand before then replaces it.
    /// </summary>
    protected virtual bool OnCommandCompleted( BaseFtpCommand command, FtpReply reply )
    {
      // Is it a command that provides a data channel?
      DataFtpCommand dataCommand = command as DataFtpCommand;

      // If so, save it to be set in the next FtpDataConsumerCommand
      // we'll encounter.
      if( dataCommand != null )
      {
        lock( m_lock )
        {
          m_dataChannel = dataCommand.DataChannel;
          if( m_dataChannel == null )
            throw new FtpInternalException( "A DataFtpCommand failed to provide an FtpDataChannel." );
        }
      }

      return true;
    }

    /// <summary>
    /// By default every child failure is rethrown.
    /// </summary>
    protected virtual bool OnCommandCompleted( BaseFtpCommand command, Exception except )
    {
      return true;
    }

    /// <summary>
    /// Removes the handler subscribed in Execute. Removing with a new delegate works because
    /// delegates compare by target and method.
    /// </summary>
    protected virtual void OnDisposing( BaseFtpCommand command )
    {
      command.IdleUpdated -= new EventHandler( CommandIdleUpdated );
    }

    protected void CommandIdleUpdated( object sender, EventArgs e )
    {
      this.UpdateIdle();
    }

    protected override bool WaitOne( WaitHandle waitHandle, TimeSpan timeout )
    {
      return this.WaitOneIdle( waitHandle, timeout );
    }

    /// <summary>
    /// When children are disposed as they run, only the unexecuted ones from the current index on
    /// remain. Otherwise the index is reset so that every child gets disposed.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( !m_disposed )
      {
        try
        {
          if( disposing )
          {
            if( !this.DisposeChildCommandsRightAfterExecution )
              m_commandIndex = 0;

            for( int i = m_commandIndex; i < m_commands.Count; i++ )
            {
              BaseFtpCommand command = m_commands[ i ] as BaseFtpCommand;
              if( command != null )
              {
                this.OnDisposing( command );
                command.Dispose();
              }
            }
          }
          // The list is dropped even on a finalizer call, and m_disposed turns later calls into
          // no-ops.
          m_commands = null;
          m_disposed = true;
        }
        finally
        {
          base.Dispose( disposing );
        }
      }
    }

    /// <summary>
    /// Returning false keeps executed children alive until the sequence itself is disposed.
    /// </summary>
    protected virtual bool DisposeChildCommandsRightAfterExecution
    {
      get
      {
        return true;
      }
    }



    private bool m_disposed = false;
    /// <summary>
    /// Holds BaseFtpCommand objects in execution order; ArrayList is untyped, hence the casts.
    /// </summary>
    private ArrayList m_commands = new ArrayList();
    /// <summary>
    /// Index of the next command to run; hooks see it already advanced past the current command.
    /// </summary>
    private int m_commandIndex = 0;

    /// <summary>
    /// Data channel waiting to be handed over, guarded by m_lock.
    /// </summary>
    private FtpDataChannel m_dataChannel;
    private object m_lock = new object();
  }
}
