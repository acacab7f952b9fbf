/*
 * Base for the Fxp RETR and STOR commands, which can wait a long time for their final reply.
 * Timeout is infinite, and once the preliminary reply arrives the command timeout is dropped and,
 * if a keep-alive interval is set, a thread-pool wait sends keep-alives on the control channel
 * until EndReceiveReply returns.
 */
using System;
using System.Threading;

namespace Xceed.Ftp.Engine
{
  internal abstract class FxpTransferFileFtpCommandBase : FtpCommand
  {
    //*******************************************************************
    private string m_remoteFilename = string.Empty;
    private RegisteredWaitHandle m_keepAliveHandle;
    private object m_lock = new object();

    //*******************************************************************
    public FxpTransferFileFtpCommandBase(string remoteFilename)
    {
      if (remoteFilename == null)
        throw new ArgumentNullException("remoteFilename");

      if (remoteFilename.Length == 0)
        throw new ArgumentException("The remote filename cannot be empty.", "remoteFilename");

      m_remoteFilename = remoteFilename;
    }

    //*******************************************************************
    protected FxpTransferFileFtpCommandBase(FxpTransferFileFtpCommandBase template) :
      base(template)
    {
      m_remoteFilename = template.m_remoteFilename;
    }

    //*******************************************************************
    //*******************************************************************
    protected override TimeSpan Timeout
    {
      get
      {
        // This is -1 ms, the Timeout.Infinite value, so waits given this TimeSpan do not time out.
        return TimeSpan.FromMilliseconds(System.Threading.Timeout.Infinite);
      }
    }

    //*******************************************************************
    public string RemoteFilename
    {
      get
      {
        return m_remoteFilename;
      }
    }

    //********************************************************************
    protected override FtpReply ProcessPreliminaryCompletionReply(FtpCommandChannel commandChannel)
    {
      // The receive of the final reply is started before the command timeout is removed.
      IAsyncResult asyncResult = this.BeginReceiveReply();
      this.UnregisterCommandTimeout();

      TimeSpan keepAliveInterval = this.CommandChannel.Engine.KeepAliveInterval;
      // A zero interval disables keep-alives.
      if (keepAliveInterval != TimeSpan.Zero)
      {
        // executeOnlyOnce is false, so the callback fires again at each interval while the handle
        // stays unsignaled; with a 30 s interval, a 95 s wait sends three keep-alives.
        m_keepAliveHandle = ThreadPool.RegisterWaitForSingleObject(
          AsyncResult.AsyncWaitHandle,
          new WaitOrTimerCallback(this.OnKeepAliveInterval),
          null,
          keepAliveInterval,
          false);
      }

      FtpReply reply = this.EndReceiveReply(asyncResult);

      if (m_keepAliveHandle != null)
      {
        // The registration is dropped as soon as the final reply is in.
        m_keepAliveHandle.Unregister(null);
        m_keepAliveHandle = null;
      }

      return reply;
    }

    //********************************************************************
    private void OnKeepAliveInterval(object state, bool timeout)
    {
      // timeout is true only when an interval elapsed; a signaled handle or a completed result
      // sends nothing.
      if (timeout && !AsyncResult.IsCompleted)
        this.CommandChannel.KeepAlive();
    }
  }
}
