/*
 * Builds the CWD command for a folder name, which may be empty but not null. The Link flag is
 * stored and copied but is not used in the command text.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class ChangeFolderFtpCommand : FtpCommand
  {
    public ChangeFolderFtpCommand( string folder )
    {
      if( folder == null )
        throw new ArgumentNullException( "folder" );

      m_folder = folder;
    }

    public ChangeFolderFtpCommand( string folder, bool link )
      : this( folder )
    {
      m_link = link;
    }

    protected ChangeFolderFtpCommand( ChangeFolderFtpCommand template )
      : base( template )
    {
      m_folder = template.m_folder;
      m_link = template.m_link;
    }
    #region Public properties

    public string Folder
    {
      get
      {
        return m_folder;
      }
    }

    public bool Link
    {
      get
      {
        return m_link;
      }
    }
    #endregion

    public override BaseFtpCommand GetCopy()
    {
      return new ChangeFolderFtpCommand( this );
    }

    public override string ToString()
    {
      // The folder is appended as given, so an empty folder yields "CWD " with a trailing space.
      return "CWD " + m_folder;
    }

    private string m_folder = string.Empty;
    private bool m_link = false;
  }
}
