/*
 * Sends PORT so the server connects back to a listening data channel that this command opens.
 * SendCommand picks the endpoint, creates the PortFtpDataChannel, and copies the channel's actual
 * local endpoint into LocalAddress. Only then does it send the command text, which is built from
 * Address and Port. A send failure or an error reply drops the data channel, and a success reply
 * requires the channel to exist.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  internal class PortFtpCommand : DataFtpCommand
  {
    private PortFtpDataChannel m_dataChannel;

    public PortFtpCommand( IPEndPoint localAddress )
      : base( localAddress )
    {
    }

    protected PortFtpCommand( PortFtpCommand template )
      : base( template )
    {
    }

    /// <summary>
    /// IPAddress.Address as a long, with the first octet in the lowest byte. Returns 0 when no
    /// local address is set.
    /// </summary>
    public long Address
    {
      get
      {
        if( this.LocalAddress == null )
          return 0;

        return this.LocalAddress.Address.Address;
      }
    }

    public int Port
    {
      get
      {
        if( this.LocalAddress == null )
          return 0;

        return this.LocalAddress.Port;
      }
    }

    public override FtpDataChannel DataChannel
    {
      get
      {
        return m_dataChannel;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new PortFtpCommand( this );
    }

    public override string ToString()
    {
      long address = this.Address;
      int port = this.Port;

      // IP and Port are delimited b/w commas and are 8 bits each... so we shift by 8
      // and mask w/ 255.
      return String.Format( CultureInfo.InvariantCulture,
                            "PORT {0},{1},{2},{3},{4},{5}",
                            address          & 0xff,
                            ( address >>  8 ) & 0xff,
                            ( address >> 16 ) & 0xff,
                            ( address >> 24 ) & 0xff,
                            ( port    >>  8 ) & 0xff,
                            ( port          ) & 0xff
                          );
    }

    protected override void SendCommand( FtpCommandChannel commandChannel )
    {
      m_dataChannel = null;

      IPEndPoint remoteAddress = this.LocalAddress;
      // With no address or the wildcard address, the channel listens on the IP the command channel
      // uses locally and keeps any requested port. Port 0 stays 0.
      if ( ( remoteAddress == null ) || ( remoteAddress.Address == IPAddress.Any ) )
        remoteAddress = new IPEndPoint( commandChannel.LocalAddress.Address, remoteAddress == null ? 0 : remoteAddress.Port );

      m_dataChannel = new PortFtpDataChannel( commandChannel, remoteAddress );

      try
      {
        // LocalAddress is replaced with the channel's bound endpoint before sending, so the PORT
        // text carries the real address and port.
        this.LocalAddress = m_dataChannel.LocalAddress;

        base.SendCommand( commandChannel );
      }
      catch
      {
        m_dataChannel = null;
        throw;
      }
    }

    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      if( m_dataChannel == null )
        throw new FtpInternalException( "The data channel should have been created by now." );

      base.ProcessSuccessReply( commandChannel, reply );
    }

    protected override void ProcessErrorReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      // Must forget any data channel we had opened, since it can't be used
      // anymore.
      m_dataChannel = null;

      base.ProcessErrorReply( commandChannel, reply );
    }
  }
}
