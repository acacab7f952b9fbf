/*
 * Sends PROT C or PROT P and, once the server accepts it, switches the command channel's
 * data-connection protection and SSL protocol to match. The constructor rejects undefined
 * protection values and protocol flags outside the bits the SslProtocols enumeration defines.
 */
using System;
using System.Security.Authentication;


namespace Xceed.Ftp.Engine
{
  internal class DataChannelProtectionFtpCommand : FtpCommand
  {
    //*******************************************************************
    private DataChannelProtection m_protection;
    private SslProtocols m_sslProtocols;

    //*******************************************************************
    public DataChannelProtectionFtpCommand(DataChannelProtection protection, SslProtocols sslProtocol)
    {
      if (!Enum.IsDefined(typeof(DataChannelProtection), protection))
        throw new ArgumentException("Invalid enumeration value.", "protection");

      if (!IsValidSslProtocols(sslProtocol))
        throw new ArgumentException("Invalid enumeration value.", "sslProtocol");

      m_protection = protection;
      m_sslProtocols = sslProtocol;
    }

    //*******************************************************************
    private static bool IsValidSslProtocols(SslProtocols value)
    {
      // Builds the union of every defined SslProtocols bit; a value passes when it sets no bit
      // outside that union, so combined flags pass and zero always passes.
      int all = 0;
      foreach (SslProtocols defined in Enum.GetValues(typeof(SslProtocols)))
        all |= (int)defined;
      return ((int)value & ~all) == 0;
    }

    //*******************************************************************
    protected DataChannelProtectionFtpCommand(DataChannelProtectionFtpCommand template) :
      base(template)
    {
      m_protection = template.m_protection;
      m_sslProtocols = template.m_sslProtocols;
    }

    //*******************************************************************
    //*******************************************************************
    public DataChannelProtection Protection
    {
      get
      {
        return m_protection;
      }
    }

    //*******************************************************************
    public SslProtocols SslProtocol
    {
      get
      {
        return m_sslProtocols;
      }
    }

    //*******************************************************************
    //*******************************************************************
    public override BaseFtpCommand GetCopy()
    {
      return new DataChannelProtectionFtpCommand(this);
    }

    //*******************************************************************
    public override string ToString()
    {
      string command = "PROT ";

      // Clear adds C and Private adds P; any other defined value leaves the text as 'PROT '.
      switch (m_protection)
      {
        case DataChannelProtection.Clear:
          command += "C";
          break;

        case DataChannelProtection.Private:
          command += "P";
          break;
      }

      return command;
    }

    //*******************************************************************
    protected override void ProcessSuccessReply(FtpCommandChannel commandChannel, FtpReply reply)
    {
      base.ProcessSuccessReply(commandChannel, reply);
      // Runs after the base success handling, so the channel changes only on the success path.
      commandChannel.ChangeDataChannelSecurityProtocol(m_protection, m_sslProtocols);
    }
  }
}
