/*
 * Sends STOR for a remote file as an Fxp transfer command; name validation, the infinite timeout
 * and keep-alive handling come from FxpTransferFileFtpCommandBase.
 */
namespace Xceed.Ftp.Engine
{
  internal class FxpStoreFileFtpCommand : FxpTransferFileFtpCommandBase
  {
    //*******************************************************************
    public FxpStoreFileFtpCommand(string remoteFilename) :
      base(remoteFilename)
    {
    }

    //*******************************************************************
    protected FxpStoreFileFtpCommand(FxpStoreFileFtpCommand template) :
      base(template)
    {
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new FxpStoreFileFtpCommand(this);
    }

    //*******************************************************************
    public override string ToString()
    {
      return "STOR " + this.RemoteFilename;
    }
  }
}
