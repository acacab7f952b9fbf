/*
 * Sends PBSZ with a buffer size. After the base success handling, it reads back a size from a
 * "PBSZ=" token in the reply, so BufferSize reflects any value the server states.
 */
using System;
using System.Globalization;

namespace Xceed.Ftp.Engine
{
	internal class ProtectedBufferSizeFtpCommand : FtpCommand
	{
    /// <summary>
    /// 0 when the parameterless constructor is used.
    /// </summary>
    private int m_size;

    public ProtectedBufferSizeFtpCommand()
      : base()
    {
    }

    public ProtectedBufferSizeFtpCommand( int size )
      : this()
    {
      m_size = size;
    }

    protected ProtectedBufferSizeFtpCommand( ProtectedBufferSizeFtpCommand template )
      : base( template )
    {
      m_size = template.m_size;
    }

    public int BufferSize
    {
      get
      {
        return m_size;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new ProtectedBufferSizeFtpCommand( this );
    }

    public override string ToString()
    {
      return "PBSZ " + m_size.ToString( CultureInfo.InvariantCulture );
    }

    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      base.ProcessSuccessReply( commandChannel, reply );

      string message = reply.Message;

      // Only the digits directly after "PBSZ=" are read; "200 PBSZ=0" gives 0. If no digits
      // follow, m_size is unchanged.
      int index = message.IndexOf( "PBSZ=" );
      if ( index != -1 )
      {
        index += 5;
        int endIndex = index;

        // Let's try to get the buffer size.
        // max reply is 4294967295
        while ( ( endIndex < message.Length ) && ( Char.IsDigit( message [ endIndex ] ) ) )
        {
          endIndex++;
        }

        if ( endIndex > index )
        {
          // A number above int.MaxValue throws during parsing, and the empty catch keeps the
          // previous size.
          try
          {
            int bufferSize = int.Parse( message.Substring( index, endIndex - index ) );

            m_size = bufferSize;
          }
          catch
          {
          }
        }
      }
    }
	}
}
