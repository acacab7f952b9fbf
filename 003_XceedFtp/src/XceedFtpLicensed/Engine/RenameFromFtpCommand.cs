/*
 * Sends RNFR with the current name, the first half of a rename. Null or empty names are rejected
 * at construction, and error replies go to the base handling.
 */
using System;
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  internal class RenameFromFtpCommand : FtpCommand
  {
    private string m_currentFilename = string.Empty;

    public RenameFromFtpCommand( string currentFilename )
      : base()
    {
      if( currentFilename == null )
        throw new ArgumentNullException( "currentFilename" );

      if( currentFilename.Length == 0 )
        throw new ArgumentException( "The current filename cannot be empty.", "currentFilename" );

      m_currentFilename = currentFilename;
    }

    protected RenameFromFtpCommand( RenameFromFtpCommand template )
      : base( template )
    {
      m_currentFilename = template.m_currentFilename;
    }

    public string CurrentFilename
    {
      get
      {
        return m_currentFilename;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new RenameFromFtpCommand( this );
    }

    public override string ToString()
    {
      return "RNFR " + m_currentFilename;
    }

    /// <summary>
    /// Only a positive intermediate (3xx) reply is accepted. A completion reply that reaches here
    /// throws FtpReplyException, and the base success handling never runs.
    /// </summary>
    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      // RFC requires 350, we accept it only.
      if( reply.Type != FtpReplyType.PositiveIntermediate )
      {
        throw new FtpReplyException( reply );
      }
    }
  }
}
