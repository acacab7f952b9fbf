/*
 * Sends REST with a byte offset, formatted with invariant culture so it has no digit grouping.
 * Negative offsets are rejected; zero is allowed.
 */
using System;
using System.Globalization;
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  internal class RestartFtpCommand : FtpCommand
  {
    private long m_offset   = 0;

    public RestartFtpCommand( long offset )
      : base()
    {
      if( offset < 0 )
        throw new ArgumentException( "The offset cannot be negative.", "offset" );

      m_offset = offset;
    }

    protected RestartFtpCommand( RestartFtpCommand template )
      : base( template )
    {
      m_offset = template.m_offset;
    }

    public long Offset
    {
      get
      {
        return m_offset;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new RestartFtpCommand( this );
    }

    public override string ToString()
    {
      return "REST " + m_offset.ToString( CultureInfo.InvariantCulture );
    }

    /// <summary>
    /// The base success handling is not called, so a success reply is accepted without further
    /// processing.
    /// </summary>
    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {

    }
  }
}
