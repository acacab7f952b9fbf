/*
 * Sends PORT with an endpoint string taken as is, the same kind of string FxpPassiveFtpCommand
 * extracts; the string is not checked.
 */
namespace Xceed.Ftp.Engine
{
  internal class FxpPortFtpCommand : FtpCommand
  {
    //*******************************************************************
    private string m_serverEndpointString;

    //*******************************************************************
    public FxpPortFtpCommand(string serverEndpointString)
    {
      m_serverEndpointString = serverEndpointString;
    }

    //*******************************************************************
    protected FxpPortFtpCommand(FxpPortFtpCommand template) :
      base(template)
    {
      this.m_serverEndpointString = template.m_serverEndpointString;
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new FxpPortFtpCommand(this);
    }

    //*******************************************************************
    public override string ToString()
    {
      // A null string yields 'PORT ' with nothing after it.
      return "PORT " + m_serverEndpointString;
    }
  }
}
