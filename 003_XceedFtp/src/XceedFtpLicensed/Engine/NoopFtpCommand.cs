/*
 * Sends the FTP NOOP command and can run silently. When it is created with silent set, success and
 * error replies are not passed to the base handlers. The command is also its own reply arbiter for
 * the command channel.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;

using Xceed.FileSystem;
using Xceed.Ftp;
using Xceed.Utils.Streams;
using Xceed.Compression;
using Xceed.Compression.Formats;

using Xceed.Utils.Text;

namespace Xceed.Ftp.Engine
{
  internal class NoopFtpCommand : FtpCommand, FtpCommandChannel.IReceiveReplyArbiter
  {
    /// <summary>
    /// True when replies must not reach the base reply handlers. The copy constructor copies it,
    /// and the parameterless constructor sets it to false.
    /// </summary>
    private bool m_silent;

    public NoopFtpCommand( bool silent )
      : base()
    {
      m_silent = silent;
    }

    public NoopFtpCommand()
      : this( false )
    {
    }

    protected NoopFtpCommand( NoopFtpCommand template )
      : base( template )
    {
      m_silent = template.m_silent;
    }

    public override BaseFtpCommand GetCopy()
    {
      return new NoopFtpCommand( this );
    }

    public override string ToString()
    {
      return "NOOP";
    }

    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      if ( !m_silent )
        base.ProcessSuccessReply( commandChannel, reply );
    }

    protected override void ProcessErrorReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      if ( !m_silent )
        base.ProcessErrorReply( commandChannel, reply );
    }

    protected override FtpCommandChannel.IReceiveReplyArbiter GetReceiveReplyArbiter()
    {
      return this;
    }

    /// <summary>
    /// Returns 0 on every call and reads none of its arguments.
    /// </summary>
    int FtpCommandChannel.IReceiveReplyArbiter.ClaimReply( IList<FtpReply> replies, int clientIndex, int clientCount,
                                                           FtpCommandChannel commandChannel )
    {
      int index = 0;

      return index;
    }

  }
}
