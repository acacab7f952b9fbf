/*
 * Sends RNTO with the new name, completing a rename begun by RNFR. Null or empty names are
 * rejected, and replies go through the base handlers.
 */
using System;
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  internal class RenameToFtpCommand : FtpCommand
  {
    private string m_newFilename = string.Empty;

    public RenameToFtpCommand( string newFilename )
      : base()
    {
      if( newFilename == null )
        throw new ArgumentNullException( "newFilename" );

      if( newFilename.Length == 0 )
        throw new ArgumentException( "The new filename cannot be empty.", "newFilename" );

      m_newFilename = newFilename;
    }

    protected RenameToFtpCommand( RenameToFtpCommand template )
      : base( template )
    {
      m_newFilename = template.m_newFilename;
    }

    public string NewFilename
    {
      get
      {
        return m_newFilename;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new RenameToFtpCommand( this );
    }

    public override string ToString()
    {
      // The name is sent exactly as given.
      return "RNTO " + m_newFilename;
    }
  }
}
