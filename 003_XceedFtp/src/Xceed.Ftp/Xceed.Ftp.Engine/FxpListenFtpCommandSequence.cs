/*
 * Builds a two-step chain, the provider's TYPE command followed by an FXP passive command, and
 * exposes the server endpoint string reported by the passive step.
 */
namespace Xceed.Ftp.Engine
{
  internal class FxpListenFtpCommandSequence : FtpCommandSequence
  {
    public FxpListenFtpCommandSequence( FtpClient client, bool setAsSSLClient )
    {
      this.AddCommand( ( (IProvideFtpCommands)client ).GetTypeCommand( false ) );

      m_passiveCommand = new FxpPassiveFtpCommand( setAsSSLClient );
      this.AddCommand( m_passiveCommand );
    }

    protected FxpListenFtpCommandSequence( FxpListenFtpCommandSequence template )
      : base( template )
    {
      // The base constructor copied the children, so the field must point at the copied passive
      // command found in the new list, not the template's. The index is still 0 here, so
      // FindCommand searches the whole list.
      m_passiveCommand = this.FindCommand( typeof( FxpPassiveFtpCommand ) ) as FxpPassiveFtpCommand;
    }


    public string ServerEndpointString
    {
      get
      {
        return m_passiveCommand.ServerEndpointString;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new FxpListenFtpCommandSequence( this );
    }


    private FxpPassiveFtpCommand m_passiveCommand;
  }
}
