/*
 * Represents the CCC command: once the server accepts it, the command channel's security protocol
 * is switched to SslProtocols.None.
 */
using System.Security.Authentication;

namespace Xceed.Ftp.Engine
{
  internal class ClearCommandChannelFtpCommand : FtpCommand
  {
    public override BaseFtpCommand GetCopy()
    {
      return new ClearCommandChannelFtpCommand();
    }

    public override string ToString()
    {
      return "CCC";
    }

    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      base.ProcessSuccessReply( commandChannel, reply );
      // This runs only after the base success handling, so the protocol changes only on a success
      // reply.
      commandChannel.ChangeCommandChannelSecurityProtocol( SslProtocols.None );
    }
  }
}
