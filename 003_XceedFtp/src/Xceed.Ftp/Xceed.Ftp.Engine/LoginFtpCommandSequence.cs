/*
 * Sends USER, then optional PASS and ACCT, and stops at the first positive completion reply, so a
 * server that accepts USER alone never receives the password.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class LoginFtpCommandSequence : FtpCommandSequence
  {
    public LoginFtpCommandSequence( UserFtpCommand userCommand,
      PasswordFtpCommand passwordCommand,
      AccountFtpCommand accountCommand )
      : base( userCommand, passwordCommand, accountCommand )
    {
      // The base constructor drops nulls among the three, so only the user command is required.
      if( userCommand == null )
        throw new ArgumentNullException( "userCommand" );
    }



    protected LoginFtpCommandSequence( LoginFtpCommandSequence template )
      : base( template )
    {
    }



    public override BaseFtpCommand GetCopy()
    {
      return new LoginFtpCommandSequence( this );
    }


    protected override bool OnCommandCompleted( BaseFtpCommand command, FtpReply reply )
    {
      if( reply.Type == FtpReplyType.PositiveCompletion )
        return false;

      return base.OnCommandCompleted( command, reply );
    }
  }
}
