/*
 * Sends SSCN, with ON or OFF when a choice is given, and reads from the reply whether this
 * connection acts as the SSL client or server.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class SecuredClientNegotiationCommand : FtpCommand
  {
    //*******************************************************************
    private bool? m_setAsClient;
    private bool? m_isSSLClient;

    //*******************************************************************
    public SecuredClientNegotiationCommand(bool? setAsClient)
    {
      m_setAsClient = setAsClient;
    }

    //*******************************************************************
    protected SecuredClientNegotiationCommand(SecuredClientNegotiationCommand template) :
      base(template)
    {
      // A copy keeps the requested mode but not a parsed IsSSLClient.
      this.m_setAsClient = template.m_setAsClient;
    }

    //*******************************************************************
    //*******************************************************************
    public bool? IsSSLClient
    {
      get
      {
        return m_isSSLClient;
      }
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new SecuredClientNegotiationCommand(this);
    }

    //*******************************************************************
    protected override void ProcessSuccessReply(FtpCommandChannel commandChannel, FtpReply reply)
    {
      // Only the first reply line is read, upper-cased; 'SERVER' is tested first, so a line
      // holding both words gives false. The base success handling is not called.
      string firstLine = reply.Lines[0].ToUpper();
      if (firstLine.IndexOf("SERVER") >= 0)
      {
        this.m_isSSLClient = false;
      }
      else if (firstLine.IndexOf("CLIENT") >= 0)
      {
        this.m_isSSLClient = true;
      }

      if (!this.m_isSSLClient.HasValue)
      {
        // Neither word found leaves the value null and fails here.
        throw new FtpInternalException("Unexpected response format from the SSCN command");
      }
    }

    //*******************************************************************
    public override string ToString()
    {
      // Null sends the bare SSCN query without ON or OFF.
      if (!this.m_setAsClient.HasValue)
      {
        return "SSCN";
      }
      return String.Format("SSCN {0}", (this.m_setAsClient.Value) ? "ON" : "OFF");
    }
  }
}
