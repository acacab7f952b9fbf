/*
 * Builds the ABOR command, optionally preceded by raw Telnet bytes, and after sending it tells the
 * command channel to abort its other commands. It acts as its own reply arbiter, so the channel
 * asks it which of the pending replies it claims. Its own Abort does nothing, so the abort request
 * itself is never cancelled.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class AbortFtpCommand : FtpCommand, FtpCommandChannel.IReceiveReplyArbiter
  {
    public AbortFtpCommand( bool sendTelnetInterruptSignal )
    {
      m_sendTelnetInterruptSignal = sendTelnetInterruptSignal;
    }

    protected AbortFtpCommand( AbortFtpCommand template ) : base( template )
    {
      m_sendTelnetInterruptSignal = template.SendTelnetInterruptSignal;
    }

    #region Public properties

    public bool SendTelnetInterruptSignal
    {
      get
      {
        return m_sendTelnetInterruptSignal;
      }
      set
      {
        m_sendTelnetInterruptSignal = value;
      }
    }

    #endregion Public properties

    #region Public methods

    public override void Abort()
    {
      // do not abort the ABOR command
    }

    public override BaseFtpCommand GetCopy()
    {
      return new AbortFtpCommand( this );
    }

    public override string ToString()
    {
      return "ABOR";
    }
    #endregion Public methods

    #region Protected methods

    protected override void SendCommand( FtpCommandChannel commandChannel )
    {
      if( commandChannel == null )
        throw new ArgumentNullException( "commandChannel" );

      if( m_sendTelnetInterruptSignal )
      {
        // The two byte pairs are written raw before the command text, and only when
        // SendTelnetInterruptSignal is true.
        commandChannel.SendBytes( new byte[] { 0xFF, 0xF4 } );
        commandChannel.SendBytes( new byte[] { 0xFF, 0xF2 } );
      }

      base.SendCommand( commandChannel );
      // Other commands are aborted only after ABOR has been written to the channel.
      commandChannel.AbortFtpCommands();
    }
    protected override FtpCommandChannel.IReceiveReplyArbiter GetReceiveReplyArbiter()
    {
      return this;
    }
    #endregion Protected methods

    #region Private methods

    /// <summary>
    /// Returns the index of the claimed reply, or -1 for none. For example, with clientCount 2 and
    /// two replies it takes index 1; with one reply and clientIndex 0 it takes index 0.
    /// </summary>
    int FtpCommandChannel.IReceiveReplyArbiter.ClaimReply( System.Collections.Generic.IList<FtpReply> replies, int clientIndex, int clientCount, FtpCommandChannel commandChannel )
    {
      int ret = -1;
      if( replies.Count >= clientCount ) // received enough
      {
        ret = clientCount - 1;
      }
      else if( clientIndex == 0 ) // this reply arbiter always takes the first reply
      {
        ret = 0;
      }

      return ret;
    }
    #endregion Private methods

    private bool m_sendTelnetInterruptSignal;
  }
}
