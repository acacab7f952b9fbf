/*
 * Abstract base for commands that use a data connection: each subclass supplies its
 * FtpDataChannel, and the local endpoint to bind is kept here, copied into copies and replaceable
 * after construction.
 */
using System.Net;

namespace Xceed.Ftp.Engine
{
  internal abstract class DataFtpCommand : FtpCommand
  {
    //*******************************************************************
    private IPEndPoint m_localAddress;

    //*******************************************************************
    protected DataFtpCommand(IPEndPoint localAddress)
    {
      // Null is accepted here; no check is made.
      m_localAddress = localAddress;
    }

    //*******************************************************************
    protected DataFtpCommand(DataFtpCommand template) :
      base(template)
    {
      m_localAddress = template.m_localAddress;
    }

    //*******************************************************************
    //*******************************************************************
    public abstract FtpDataChannel DataChannel
    { get; }

    //*******************************************************************
    public IPEndPoint LocalAddress
    {
      get
      {
        return m_localAddress;
      }
      set
      {
        m_localAddress = value;
      }
    }
  }
}
