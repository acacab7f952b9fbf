/*
 * Passes the local and remote file names of a transfer to event handlers. A null name becomes an
 * empty string, so handlers never see null.
 */
using System;

namespace Xceed.Ftp
{
  public class TransferringFileEventArgs : EventArgs
  {
    internal TransferringFileEventArgs( string localFilename, string remoteFilename )
    {
      m_localFilename = ( localFilename == null ) ? string.Empty : localFilename;
      m_remoteFilename = ( remoteFilename == null ) ? string.Empty : remoteFilename;
    }

    public string LocalFilename
    {
      get
      {
        return m_localFilename;
      }
    }

    public string RemoteFilename
    {
      get
      {
        return m_remoteFilename;
      }
    }

    private string m_localFilename = string.Empty;
    private string m_remoteFilename = string.Empty;
  }
}
