using System;
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  /// <summary>
  /// QUIT always ends the session: pending commands are aborted after sending, and the channel is
  /// disconnected after the reply.
  /// </summary>
  internal class QuitFtpCommand : FtpCommand
  {
    private bool m_sendTelnetInterruptSignal;

    public QuitFtpCommand( bool sendTelnetInterruptSignal )
      : base()
    {
      m_sendTelnetInterruptSignal = sendTelnetInterruptSignal;
    }

    protected QuitFtpCommand( QuitFtpCommand template )
      : base( template )
    {
      m_sendTelnetInterruptSignal = template.SendTelnetInterruptSignal;
    }

    public override void Abort()
    {
      // Can't abort a QUIT command.
    }

    public override FtpReply Execute( FtpCommandChannel commandChannel )
    {
      FtpReply reply = null;

      try
      {
        // Any failure is swallowed. The result is null when no reply was obtained.
        reply = base.Execute( commandChannel );
      }
      catch( Exception )
      {
        // We don't care about any exception here, since the QUIT command
        // does not really have any effective result anyway.
      }

      return reply;
    }

    public override BaseFtpCommand GetCopy()
    {
      return new QuitFtpCommand( this );
    }

    public override string ToString()
    {
      return "QUIT";
    }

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

    protected override void SendCommand( FtpCommandChannel commandChannel )
    {
      if( commandChannel == null )
        throw new ArgumentNullException( "commandChannel" );

      // The finally aborts pending commands even if the interrupt or the QUIT text fails to send.
      try
      {
        if( m_sendTelnetInterruptSignal )
        {
          // Telnet Interrupt Process (IAC IP), followed by the Telnet Data Mark (242).
          byte [] iac = new byte[2] { 0xFF, 0xF4 };
          // The interrupt and the mark go out as two separate writes, both ahead of the QUIT text.
          commandChannel.SendBytes( iac );
          byte [] urgent = new byte[1] { 0xF2 };
          commandChannel.SendBytes( urgent );
        }

        base.SendCommand( commandChannel );
      }
      finally
      {
        // Aborts any pending command on the command channel.
        commandChannel.AbortFtpCommands();
      }
    }

    protected override bool ProcessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      try
      {
        return base.ProcessReply( commandChannel, reply );
      }
      finally
      {
        // Disconnects even when reply processing throws.
        commandChannel.Disconnect();
      }
    }
  }
}
