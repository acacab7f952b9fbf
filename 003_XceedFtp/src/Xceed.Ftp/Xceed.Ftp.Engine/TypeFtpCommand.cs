/*
 * Builds the FTP TYPE command for ASCII or binary transfers. Once the server accepts it, the
 * chosen format and option are recorded on the command channel's DataFormat.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class TypeFtpCommand : FtpCommand
  {
    public TypeFtpCommand( RepresentationType format, RepresentationTypeOption option )
    {
      // Enum.IsDefined rejects values cast from integers that match no named member.
      if( ! Enum.IsDefined( typeof( RepresentationType ), format ) )
        throw new ArgumentException( "Invalid encoding format.", "format" );

      if( ! Enum.IsDefined( typeof( RepresentationTypeOption ), option ) )
        throw new ArgumentException( "Invalid encoding format option.", "option" );

      m_format = format;
      m_option = option;
    }

    public TypeFtpCommand( RepresentationType format )
      : this( format, RepresentationTypeOption.Default )
    {
    }

    protected TypeFtpCommand( TypeFtpCommand template )
      : base( template )
    {
      m_format = template.m_format;
      m_option = template.m_option;
    }

    public RepresentationType Format
    {
      get
      {
        return m_format;
      }
    }

    public RepresentationTypeOption Option
    {
      get
      {
        return m_option;
      }
    }


    public override BaseFtpCommand GetCopy()
    {
      return new TypeFtpCommand( this );
    }

    public override string ToString()
    {
      string s = "TYPE ";

      // ASCII takes an optional format effector and binary takes none. For example, Ascii with
      // NonPrint gives "TYPE A N", Ascii with Default gives "TYPE A", and Binary with any option
      // gives "TYPE I".
      switch( m_format )
      {
        case RepresentationType.Ascii:
          s += ( m_format == RepresentationType.Ascii ) ? "A" : "E";

          switch( m_option )
          {
            case RepresentationTypeOption.Default:
              break;

            case RepresentationTypeOption.NonPrint:
              s += " N";
              break;

            case RepresentationTypeOption.TelnetFormatEffectors:
              s += " T";
              break;

            case RepresentationTypeOption.CarriageControl:
              s += " C";
              break;

            default:
              throw new FtpInternalException( "Invalid property values" );
          }
          break;

        case RepresentationType.Binary:
          s += "I";
          break;

        // A format other than Ascii or Binary passes the constructor check but throws here when
        // the command text is built.
        default:
          throw new FtpInternalException( "Invalid property values" );
      }


      return s;
    }


    /// <summary>
    /// The channel's format changes only after a success reply, so a rejected TYPE leaves the
    /// previous setting in place.
    /// </summary>
    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      base.ProcessSuccessReply( commandChannel, reply );

      commandChannel.DataFormat.RepresentationType = m_format;
      commandChannel.DataFormat.RepresentationTypeOption = m_option;
    }

    /// <summary>
    /// Every constructor overwrites these defaults.
    /// </summary>
    private RepresentationType m_format = RepresentationType.Ascii;
    private RepresentationTypeOption m_option = RepresentationTypeOption.Default;
  }
}
