/*
 * Sends REIN with no argument and leaves all reply handling to the base command.
 */
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  internal class ReinitFtpCommand : FtpCommand
  {
    public ReinitFtpCommand()
      : base()
    {
    }

    protected ReinitFtpCommand( ReinitFtpCommand template )
      : base( template )
    {
    }

    public override BaseFtpCommand GetCopy()
    {
      return new ReinitFtpCommand( this );
    }
    
    /// <summary>
    /// The command text takes no parameters.
    /// </summary>
    public override string ToString()
    {
      return "REIN";
    }
  }
}
