/*
 * Uploads to a named remote file with STOR. The data source (an AbstractFile, a local path, a
 * stream, or none) is handed to BaseStoreFileFtpCommand, which performs the transfer. This class
 * adds only the remote name, which is checked for null and empty after the base constructor has
 * run. SendCommand delegates to the base, and the copy constructor keeps the remote name.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Permissions;

using Xceed.FileSystem;
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  internal class StoreFileFtpCommand : BaseStoreFileFtpCommand
  {
    private string m_remoteFilename = string.Empty;

    public StoreFileFtpCommand( AbstractFile localFile, string remoteFilename )
      : base( localFile )
    {
      if ( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if ( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
    }

    public StoreFileFtpCommand( string localFilename, string remoteFilename )
      : base( localFilename )
    {
      if ( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if ( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
    }

    public StoreFileFtpCommand( Stream source, string remoteFilename )
      : base( source )
    {
      if ( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if ( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
    }

    /// <summary>
    /// With no source, the base is built empty, but the remote name is still required.
    /// </summary>
    public StoreFileFtpCommand( string remoteFilename )
      : base()
    {
      if ( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if ( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
    }

    protected StoreFileFtpCommand( StoreFileFtpCommand template )
      : base( template )
    {
      m_remoteFilename = template.m_remoteFilename;
    }

    /// <summary>
    /// Fixed at construction, unlike STOU, where the server picks the name.
    /// </summary>
    public override string RemoteFilename
    {
      get
      {
        return m_remoteFilename;
      }
    }

    protected override void  SendCommand( FtpCommandChannel commandChannel )
    {
 	    base.SendCommand( commandChannel );
    }

    public override BaseFtpCommand GetCopy()
    {
      return new StoreFileFtpCommand( this );
    }

    public override string ToString()
    {
      // The name is sent as given, with no quoting.
      return "STOR " + m_remoteFilename;
    }
  }
}
