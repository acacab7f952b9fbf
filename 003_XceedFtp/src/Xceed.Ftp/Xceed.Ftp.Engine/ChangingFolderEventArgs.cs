/*
 * Carries the remote folder name given to ChangingFolder handlers; null is rejected, but an empty
 * string is accepted.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class ChangingFolderEventArgs : EventArgs
  {
    public ChangingFolderEventArgs( string folder )
    {
      if( folder == null )
        throw new ArgumentNullException( "folder" );

      m_folder = folder;
    }

    public string Folder
    {
      get
      {
        return m_folder;
      }
    }


    private string m_folder = string.Empty;
  }
}
