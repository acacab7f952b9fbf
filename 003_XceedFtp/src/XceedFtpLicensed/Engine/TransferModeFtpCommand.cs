/*
 * Sends MODE S or MODE Z. After the base success handling returns, it copies the mode into the
 * command channel's data format, so the channel switches mode only once the server accepts. ZLib
 * mode requires a license check both on construction and on copying.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class TransferModeFtpCommand : FtpCommand
  {
    private TransferMode m_mode;

    public TransferModeFtpCommand( TransferMode mode )
      : base()
    {
      // ZLib mode needs the ModeZ license. Values not defined in TransferMode are rejected after
      // that check.
      if ( mode == TransferMode.ZLibCompressed )
      {
        Licenser.VerifyLicense( FeatureID.ModeZ );
      }

      if ( !Enum.IsDefined( typeof( TransferMode ), mode ) )
        throw new ArgumentException( "Invalid transfer mode.", "mode" );

      m_mode = mode;
    }

    protected TransferModeFtpCommand( TransferModeFtpCommand template )
      : base( template )
    {
      if ( template.m_mode == TransferMode.ZLibCompressed )
      {
        Licenser.VerifyLicense( FeatureID.ModeZ );
      }

      m_mode = template.m_mode;
    }

    public TransferMode Mode
    {
      get
      {
        return m_mode;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new TransferModeFtpCommand( this );
    }

    public override string ToString()
    {
      string command = "MODE ";

      switch ( m_mode )
      {
        case TransferMode.Stream:
          command += "S";
          break;
        case TransferMode.ZLibCompressed:
          command += "Z";
          break;
        // Any other value throws FtpInternalException when the command text is built.
        default:
          throw new FtpInternalException( "Invalid transfer mode." );
      }

      return command;
    }

    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      base.ProcessSuccessReply( commandChannel, reply );

      // This line is reached only if the base handler returns, so a throwing base leaves the data
      // format unchanged.
      commandChannel.DataFormat.TransferMode = m_mode;
    }
  }
}
