/*
 * Sends RMD for one folder name and rejects null or empty names at construction, so the command
 * always carries an argument. Replies are handled by the base command.
 */
using System;
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  internal class RemoveFolderFtpCommand : FtpCommand
  {
    private string m_folder = string.Empty;

    public RemoveFolderFtpCommand( string folder )
      : base()
    {
      if( folder == null )
        throw new ArgumentNullException( "folder" );

      if( folder.Length == 0 )
        throw new ArgumentException( "The folder name cannot be empty.", "folder" );

      m_folder = folder;
    }

    protected RemoveFolderFtpCommand( RemoveFolderFtpCommand template )
      : base( template )
    {
      m_folder = template.m_folder;
    }

    public string Folder
    {
      get
      {
        return m_folder;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new RemoveFolderFtpCommand( this );
    }

    public override string ToString()
    {
      // The name is appended as given, with no quoting or escaping.
      return "RMD " + m_folder;
    }
  }
}
