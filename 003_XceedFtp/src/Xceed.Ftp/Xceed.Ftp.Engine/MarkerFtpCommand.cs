/*
 * Placeholder command that carries an integer ID; executing it synchronously, or starting or
 * ending it asynchronously, always throws FtpInternalException. OpenMarkerFtpCommand and
 * CloseMarkerFtpCommand add only their own types on top of it.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class MarkerFtpCommand : BaseFtpCommand
  {
    public MarkerFtpCommand( int uniqueID )
    {
      m_uniqueID = uniqueID;
    }

    /// <summary>
    /// The copy flips bit 30 of the ID. For example, 5 becomes 0x40000005, and copying that copy
    /// gives 5 again.
    /// </summary>
    protected MarkerFtpCommand( MarkerFtpCommand template )
    {
      // try to create a different ID than any of the original one
      m_uniqueID = template.m_uniqueID ^ 0x40000000;
    }


    /// <summary>
    /// The copy constructor alters this value, so a copy never reports its template's ID.
    /// </summary>
    public int UniqueID
    {
      get
      {
        return m_uniqueID;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new MarkerFtpCommand( this );
    }


    public override FtpReply Execute( FtpCommandChannel commandChannel )
    {
      throw new FtpInternalException( "This special command cannot be executed." );
    }

    public override IAsyncResult BeginExecute( FtpCommandChannel commandChannel,
      AsyncCallback callback, object state )
    {
      throw new FtpInternalException( "This special command cannot be executed." );
    }

    public override FtpReply EndExecute( IAsyncResult asyncResult )
    {
      throw new FtpInternalException( "This special command cannot be executed." );
    }


    private int m_uniqueID;
  }
}
