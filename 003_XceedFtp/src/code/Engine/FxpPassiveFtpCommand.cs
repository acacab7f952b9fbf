/*
 * Sends PASV, or CPSV when asked to act as the SSL client, and keeps the text between the last
 * pair of parentheses in the success reply as the server endpoint string.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class FxpPassiveFtpCommand : FtpCommand
  {
    //*******************************************************************
    private string m_serverEndpointString;
    private bool m_setAsSSLClient; 

    //*******************************************************************
    public FxpPassiveFtpCommand(bool setAsSSLClient)
    {
      m_setAsSSLClient = setAsSSLClient;
    }

    //*******************************************************************
    protected FxpPassiveFtpCommand(FxpPassiveFtpCommand template) :
      base(template)
    {
      // A copy carries any endpoint string already parsed.
      m_serverEndpointString = template.m_serverEndpointString;
      m_setAsSSLClient = template.m_setAsSSLClient;
    }

    //*******************************************************************
    //*******************************************************************
    public string ServerEndpointString
    {
      get
      {
        return m_serverEndpointString;
      }
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new FxpPassiveFtpCommand(this);
    }

    //*******************************************************************
    public override string ToString()
    {
      return m_setAsSSLClient ? "CPSV" : "PASV";
    }

    //*******************************************************************
    protected override void ProcessSuccessReply(FtpCommandChannel commandChannel, FtpReply reply)
    {
      base.ProcessSuccessReply(commandChannel, reply);

      string replyMessage = reply.Message;
      // Both searches take the last parenthesis, so '... (a,b,c,d,e,f)' yields 'a,b,c,d,e,f' and
      // any earlier pair is ignored; a missing or reversed pair throws FtpReplyException.
      int openParenthesis = replyMessage.LastIndexOf('(');
      int closeParenthesis = replyMessage.LastIndexOf(')');

      if ((openParenthesis != -1) && (closeParenthesis != -1) && (closeParenthesis > openParenthesis))
        m_serverEndpointString = replyMessage.Substring(openParenthesis + 1, closeParenthesis - openParenthesis - 1);
      else
        throw new FtpReplyException(reply, "Invalid reply format to PASV command");
    }
  }
}
