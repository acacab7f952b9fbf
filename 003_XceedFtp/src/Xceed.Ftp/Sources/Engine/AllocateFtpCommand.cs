/*
 * Builds the ALLO command from a file size and an optional record size, where -1 means no record
 * size is sent. Both values are checked at construction and formatted with the invariant culture,
 * so the digits never depend on the current locale.
 */
using System;
using System.Globalization;

namespace Xceed.Ftp.Engine
{
  internal class AllocateFtpCommand : FtpCommand
  {
    public AllocateFtpCommand( long maxFileSize, long maxRecordSize )
    {
      if( maxFileSize < 0 )
        throw new ArgumentException( "The maximum file size cannot be negative.", "maxFileSize" );

      // -1 is allowed as the no-record-size marker. Anything lower is rejected, and zero and above
      // are accepted.
      if( maxRecordSize < -1 )
        throw new ArgumentException( "The maximum record size cannot be less than -1.", "maxRecordSize" );

      m_maxFileSize = maxFileSize;
      m_maxRecordSize = maxRecordSize;
    }

    public AllocateFtpCommand( long maxFileSize )
      : this( maxFileSize, -1 )
    {
    }

    protected AllocateFtpCommand( AllocateFtpCommand template )
      : base( template )
    {
      m_maxFileSize = template.m_maxFileSize;
      m_maxRecordSize = template.m_maxRecordSize;
    }

    #region Public properties
    public long MaxFileSize
    {
      get
      {
        return m_maxFileSize;
      }
    }

    public long MaxRecordSize
    {
      get
      {
        return m_maxRecordSize;
      }
    }
    #endregion

    public override BaseFtpCommand GetCopy()
    {
      return new AllocateFtpCommand( this );
    }

    public override string ToString()
    {
      string command = "ALLO " + m_maxFileSize.ToString( CultureInfo.InvariantCulture );

      // For example, sizes 1000 and 512 give "ALLO 1000 R 512", while 1000 with -1 gives "ALLO
      // 1000".
      if( m_maxRecordSize != -1 )
        command += " R " + m_maxRecordSize.ToString( CultureInfo.InvariantCulture );

      return command;
    }

    private long m_maxFileSize;
    private long m_maxRecordSize = -1;
  }
}
