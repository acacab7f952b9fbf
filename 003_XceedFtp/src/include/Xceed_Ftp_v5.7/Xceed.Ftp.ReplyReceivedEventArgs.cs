/*
 * Hands a received FtpReply to event handlers; null replies are rejected, so Reply never returns
 * null.
 */
using System;

namespace Xceed.Ftp
{
  public class ReplyReceivedEventArgs : EventArgs
  {
    internal ReplyReceivedEventArgs( FtpReply reply )
    {
      if( reply == null )
        throw new ArgumentNullException( "reply" );

      m_reply = reply;
    }

    public FtpReply Reply
    {
      get
      {
        return m_reply;
      }
    }

    private FtpReply m_reply;
  }
}
