/*
 * Uploads data to a remote file with APPE, taking the source as an AbstractFile, a local path, a
 * stream or nothing at all. Each constructor passes the source to BaseStoreFileFtpCommand, which
 * later opens it and copies it into the data channel; the constructor then rejects a null or empty
 * remote name. Copies made through GetCopy keep the same source and remote name.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class AppendFileFtpCommand : BaseStoreFileFtpCommand
  {
    #region Construction/Destruction

    public AppendFileFtpCommand( Xceed.FileSystem.AbstractFile localFile, string remoteFilename )
      : base( localFile )
    {
      if( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
    }

    public AppendFileFtpCommand( string localFilename, string remoteFilename )
      : base( localFilename )
    {
      if( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
    }

    public AppendFileFtpCommand( System.IO.Stream source, string remoteFilename )
      : base( source )
    {
      if( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
    }

    /// <summary>
    /// No local source is given here, so the base ProcessData returns false without sending data.
    /// </summary>
    public AppendFileFtpCommand( string remoteFilename )
    {
      if( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
    }

    protected AppendFileFtpCommand( AppendFileFtpCommand template )
      : base( template )
    {
      m_remoteFilename = template.m_remoteFilename;
    }

    #endregion

    #region Public properties

    /// <summary>
    /// Overrides the base property, which returns an empty string, so callers see the name used in
    /// the APPE line.
    /// </summary>
    public override string RemoteFilename
    {
      get
      {
        return m_remoteFilename;
      }
    }
    #endregion

    public override BaseFtpCommand GetCopy()
    {
      return new AppendFileFtpCommand( this );
    }

    public override string ToString()
    {
      // The name is sent as given, with no quoting.
      return "APPE " + m_remoteFilename;
    }

    private string m_remoteFilename = string.Empty;
  }
}
