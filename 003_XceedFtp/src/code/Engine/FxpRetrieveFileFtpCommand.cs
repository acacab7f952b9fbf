/*
 * Sends RETR for a remote file as an Fxp transfer command; name validation, the infinite timeout
 * and keep-alive handling come from FxpTransferFileFtpCommandBase.
 */
namespace Xceed.Ftp.Engine
{
  internal class FxpRetrieveFileFtpCommand : FxpTransferFileFtpCommandBase
  {
    //*******************************************************************
    public FxpRetrieveFileFtpCommand(string remoteFilename) :
      base(remoteFilename)
    {
    }

    //*******************************************************************
    protected FxpRetrieveFileFtpCommand(FxpRetrieveFileFtpCommand template) :
      base(template)
    {
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new FxpRetrieveFileFtpCommand(this);
    }

    //*******************************************************************
    public override string ToString()
    {
      return "RETR " + this.RemoteFilename;
    }
  }
}
