/*
 * Uploads with STOU, letting the server choose the remote name, which is read from the preliminary
 * reply. Source handling belongs to BaseStoreFileFtpCommand. RemoteFilename is empty until a
 * preliminary reply is parsed, and a copy starts empty again because the unique name is not
 * copied.
 */
using System;
using System.IO;

using Xceed.FileSystem;
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  internal class StoreUniqueFileFtpCommand : BaseStoreFileFtpCommand
  {
    private string m_uniqueFilename = string.Empty;

    public StoreUniqueFileFtpCommand( AbstractFile localFile )
      : base( localFile )
    {
    }

    public StoreUniqueFileFtpCommand( string localFilename )
      : base( localFilename )
    {
    }

    public StoreUniqueFileFtpCommand( Stream source )
      : base( source )
    {
    }

    public StoreUniqueFileFtpCommand()
      : base()
    {
    }

    protected StoreUniqueFileFtpCommand( StoreUniqueFileFtpCommand template )
      : base( template )
    {
    }

    public override string RemoteFilename
    {
      get
      {
        return m_uniqueFilename;
      }
    }

    public override FtpReply Execute( FtpCommandChannel commandChannel )
    {
 	    return base.Execute( commandChannel );
    }

    public override BaseFtpCommand GetCopy()
    {
      return new StoreUniqueFileFtpCommand( this );
    }

    public override string ToString()
    {
      return "STOU";
    }

    protected override void ProcessPreliminaryReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      // 125 FILE: temp18.txt
      // 150 FILE: temp18.txt

      RetrieveUniqueFilename( reply.Message );

      base.ProcessPreliminaryReply( commandChannel, reply );
    }

    /// <summary>
    /// Tries three patterns in order: the text after the last " for ", the text after the last
    /// space, and the text after the last colon. If none is found, the name stays empty.
    /// </summary>
    private void RetrieveUniqueFilename( string message )
    {
      m_uniqueFilename = string.Empty;

      int index = message.LastIndexOf( " for " );
      if ( index == -1 )
      {
        index = message.LastIndexOf( ' ' );
        if ( index == -1 )
        {
          index = message.LastIndexOf( ':' );
          if ( index != -1 )
          {
            m_uniqueFilename = message.Substring( index + 1 );
          }
        }
        else
        {
          // For "150 FILE: temp18.txt", the last space gives "temp18.txt".
          m_uniqueFilename = message.Substring( index + 1 );
        }
      }
      else
      {
        // 150 FILE: temp49.txt for temp49.txt.
        if ( message.EndsWith( "." ) )
        {
          // index + 5 skips " for ", and the length drops the final period, so "... for
          // temp49.txt." yields "temp49.txt".
          m_uniqueFilename = message.Substring( index + 5, message.Length - index - 6 );
        }
        else
        {
          // 150 FILE: temp49.txt for temp49.txt
          m_uniqueFilename = message.Substring( index + 5, message.Length - index - 5 );
        }
      }
    }
  }
}
