/*
 * Sends PWD and takes the current folder from the quoted path in the server's success reply.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class CurrentFolderFtpCommand : FtpCommand
  {
    //*******************************************************************
    private string m_currentFolder = string.Empty;

    //*******************************************************************
    public CurrentFolderFtpCommand()
    {
    }

    //*******************************************************************
    protected CurrentFolderFtpCommand(CurrentFolderFtpCommand template) :
      base(template)
    {
    }

    //*******************************************************************
    //*******************************************************************
    public string CurrentFolder
    {
      get
      {
        return m_currentFolder;
      }
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      // The copy does not carry a parsed folder; it stays empty until the copy's own reply is
      // processed.
      return new CurrentFolderFtpCommand(this);
    }

    //*******************************************************************
    public override string ToString()
    {
      return "PWD";
    }

    //********************************************************************
    protected override void ProcessSuccessReply(FtpCommandChannel commandChannel, FtpReply reply)
    {
      // The base handling runs first; parsing happens only after it returns.
      base.ProcessSuccessReply(commandChannel, reply);

      string replyMessage = reply.Message;
      // Text between the first and last quote is kept and doubled quotes collapse to one: a
      // message holding "/a ""b""" yields /a "b". Fewer than two quotes throws FtpReplyException.
      int openQuote = replyMessage.IndexOf('\"');
      int closeQuote = replyMessage.LastIndexOf('\"');

      if ((openQuote != -1) && (closeQuote > openQuote))
      {
        m_currentFolder = replyMessage.Substring(openQuote + 1, closeQuote - openQuote - 1);
        m_currentFolder = m_currentFolder.Replace("\"\"", "\"");
      }
      else
        throw new FtpReplyException(reply, "Invalid reply format to PWD command.");
    }
  }
}
