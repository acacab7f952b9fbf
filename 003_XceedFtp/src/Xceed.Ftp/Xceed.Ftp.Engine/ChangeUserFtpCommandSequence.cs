/*
 * Changes the login on an open connection by running REIN, then USER, then optional PASS and ACCT.
 * It stops as soon as one of the login steps gets a positive completion reply.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class ChangeUserFtpCommandSequence : FtpCommandSequence
  {
    public ChangeUserFtpCommandSequence( ReinitFtpCommand reinitCommand,
      UserFtpCommand userCommand, PasswordFtpCommand passwordCommand,
      AccountFtpCommand accountCommand )
      : base( reinitCommand, userCommand, passwordCommand, accountCommand )
    {
      // The base constructor already drops null entries, so a missing password or account just
      // shortens the chain; only the reinit and user commands are required.
      if( reinitCommand == null )
        throw new ArgumentNullException( "reinitCommand" );

      if( userCommand == null )
        throw new ArgumentNullException( "userCommand" );
    }



    protected ChangeUserFtpCommandSequence( ChangeUserFtpCommandSequence template )
      : base( template )
    {
    }



    public override BaseFtpCommand GetCopy()
    {
      return new ChangeUserFtpCommandSequence( this );
    }


    protected override bool OnCommandCompleted( BaseFtpCommand command, FtpReply reply )
    {
      // A positive completion of REIN only resets the session, so the chain must go on to USER.
      // The same reply to USER, PASS or ACCT means the login is done, and the remaining commands
      // are skipped.
      if( ( reply.Type == FtpReplyType.PositiveCompletion ) &&
        ( !( command is ReinitFtpCommand ) ) )
        return false;

      return base.OnCommandCompleted( command, reply );
    }
  }
}
