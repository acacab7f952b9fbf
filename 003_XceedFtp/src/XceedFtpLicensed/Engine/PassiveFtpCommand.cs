/*
 * Sends PASV and turns the server's reply into the remote data endpoint. After the base success
 * handling runs, the reply text is scanned backwards for six comma-separated numbers. The first
 * four form the IPv4 address and the last two the port. A PassiveFtpDataChannel is then built from
 * that endpoint and the command's local address. SendCommand clears the previous channel first, so
 * DataChannel stays null until a reply has been parsed.
 */
using System;
using System.Globalization;
using System.Net;

using Xceed.Ftp;
using Xceed.Utils.Text;

namespace Xceed.Ftp.Engine
{
  internal class PassiveFtpCommand : DataFtpCommand
  {
    /// <summary>
    /// Set only when a reply is parsed successfully; null before that.
    /// </summary>
    private IPEndPoint         m_remoteAddress;
    private PassiveFtpDataChannel m_dataChannel;

    public PassiveFtpCommand( IPEndPoint localAddress )
      : base( localAddress )
    {
    }

    protected PassiveFtpCommand( PassiveFtpCommand template )
      : base( template )
    {
    }

    public IPEndPoint RemoteAddress
    {
      get
      {
        return m_remoteAddress;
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
      return new PassiveFtpCommand( this );
    }

    public override string ToString()
    {
      return "PASV";
    }

    protected override void SendCommand( FtpCommandChannel commandChannel )
    {
      // Clearing the channel before sending means a failed or unparsable reply leaves DataChannel
      // null, instead of pointing at an earlier endpoint.
      m_dataChannel = null;

      base.SendCommand( commandChannel );
    }

    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      base.ProcessSuccessReply( commandChannel, reply );

      string message = reply.Message;
      int startIndex = 0;
      int endIndex = message.Length;

      // Sometimes, the reply contains more than simply the IP and port address.
      // Remove any trailing text after the last digit.
      while( ( endIndex > 0 ) && ( !Char.IsDigit( message[ endIndex - 1 ] ) ) )
        endIndex--;

      // Find the IP address and port number within the server reply.
      // They will be encoded between parentheses.
      // e.g. 227 Entering Passive Mode (111,222,333,444,555,666) 
      int removedEndIndex = endIndex;
      int originalEndIndex;
      // Walks back over five commas, starting from the last digit. If endIndex is already 0,
      // LastIndexOf gets a start index of -1 and throws. The catch reports that the same way as a
      // missing comma.
      while( startIndex < 5 )
      {
        try
        {
          originalEndIndex = message.LastIndexOf( ',', endIndex - 1 );

          if( originalEndIndex == -1 )
          {
            throw new FtpReplyException( reply, "Invalid reply format to PASV command." );
          }

          endIndex = originalEndIndex;
          startIndex++;
        }
        catch
        {
          throw new FtpReplyException( reply, "Invalid reply format to PASV command." );
        }
      }

      // endIndex now sits on the comma after the first number, so step back over its digits to
      // reach its start. For "227 Entering Passive Mode (192,168,1,2,19,137)." the substring is
      // "192,168,1,2,19,137".
      while ( ( endIndex > 0 ) && ( Char.IsDigit( message[ endIndex - 1 ] ) ) )
        endIndex--;

      string [] coordinateTokens = message.Substring( endIndex, removedEndIndex - endIndex ).Split( new Char[]{ ',' } );
      long finalAddress = 0;
      int finalPort = 0;

      // NumberStyles.None rejects signs and spaces, and an empty token such as the middle one in
      // "1,,2" fails to parse. Both are reported as FtpReplyException. The first token goes into
      // the lowest byte, the order in which IPAddress(long) reads octets, so 192,168,1,2 gives
      // 192.168.1.2.
      for( int i = 0; i < 4; i ++ )
      {
        try
        {
          long value = long.Parse( coordinateTokens [ i ], NumberStyles.None, CultureInfo.InvariantCulture );

          // Verify the value.
          if ( ( value < 0 ) || ( value > 255 ) )
          {
            throw new FtpReplyException( reply, "Invalid reply format to PASV command." );
          }

          finalAddress += value << ( i * 8 );
        }
        catch
        {
          throw new FtpReplyException( reply, "Invalid reply format to PASV command." );
        }
      }

      // The port is the high byte followed by the low byte: 19 and 137 give 19*256+137 = 5001.
      for( int i = 4; i < 6; i++ )
      {
        try
        {
          int value = int.Parse( coordinateTokens [ i ], NumberStyles.None, CultureInfo.InvariantCulture );

          // Verify the value.
          if ( ( value < 0 ) || ( value > 255 ) )
          {
            throw new FtpReplyException( reply, "Invalid reply format to PASV command." );
          }

          finalPort = ( finalPort << 8 ) + value;
        }
        catch
        {
          throw new FtpReplyException( reply, "Invalid reply format to PASV command." );
        }
      }

      m_remoteAddress = new IPEndPoint( finalAddress, finalPort );
      m_dataChannel = new PassiveFtpDataChannel( commandChannel, this.LocalAddress, m_remoteAddress );
    }
  }
}
