/*
 * Sends OPTS MLST naming four listing facts, taken from FtpMachineListingParser, for the server to
 * include in machine listings.
 */
using System;
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  // RFC3659 support.
  internal class SetMachineListingFactsCommand : FtpCommand
  {
    public SetMachineListingFactsCommand()
      : base()
    {
    }

    protected SetMachineListingFactsCommand( SetMachineListingFactsCommand template )
      : base( template )
    {
    }

    public override BaseFtpCommand GetCopy()
    {
      return new SetMachineListingFactsCommand( this );
    }
    
    public override string ToString()
    {
      // The facts are separated by ';' with no trailing separator.
      return string.Format( "OPTS MLST {0};{1};{2};{3}", FtpMachineListingParser.Type, FtpMachineListingParser.Size,
                            FtpMachineListingParser.Modify, FtpMachineListingParser.Create );
    }
  }
}
