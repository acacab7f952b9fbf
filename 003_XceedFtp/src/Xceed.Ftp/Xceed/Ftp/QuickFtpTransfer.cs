/*
 * Wraps an FTP connection so that path lists can be turned into FileSystemItem lists by the base
 * quick-action helper, starting from an FtpFolder rooted at the platform's directory separator.
 * While folder contents are gathered, only FTP files become action items. Disposing closes the
 * connection's connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xceed.FileSystem;
using Xceed.FileSystem.Quick;

namespace Xceed.Ftp
{
  internal class QuickFtpTransfer : AbstractQuickAction, IDisposable
  {
    private FtpConnection m_ftpConnection;
    public QuickFtpTransfer( FtpConnection ftpConnection )
    {
      if (ftpConnection == null)
      {
        throw new ArgumentNullException( "ftpConnection" );
      }

      m_ftpConnection = ftpConnection;
    }

    public List<FileSystemItem> CreateItemListFromPath( bool isFromDiskPath, string[] filePaths, bool recursive  )
    {
      // The root is named by the local platform's separator, for example "\" on Windows, not
      // necessarily "/".
      FtpFolder fsRoot = new FtpFolder( m_ftpConnection, Path.DirectorySeparatorChar.ToString() );

      return CreateItemListFromPaths(fsRoot, isFromDiskPath, filePaths, recursive, null);
    }
    #region IDisposable Members

    void IDisposable.Dispose()
    {
      m_ftpConnection.CloseConnections();
    }

    #endregion

    #region Overriden Methods

    /// <summary>
    /// Returns null for folders and for anything else that is not an FtpFile.
    /// </summary>
    protected override AbstractQuickActionItem OnGetFolderContentItemFound( FileSystemItem aFileSystemItem )
    {
      AbstractQuickActionItem actionItem = null;

      // Only files are added
      if( aFileSystemItem is FtpFile )
      {
        actionItem = new QuickFtpItem( ( FtpFile )aFileSystemItem );
      }

      return actionItem;

    }

    #endregion Overriden Methods
  }
}
