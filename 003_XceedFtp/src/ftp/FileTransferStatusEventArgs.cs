using System;

namespace Xceed.Ftp
{
  /// <summary>
  /// This structures holds information about the current
  /// file-transfer operation(s).  One structure instance 
  /// is passed to all <see cref="FtpClient.TransferStatus"/>-event
  /// event-handlers.
  /// </summary>
  public class FileTransferStatusEventArgs : EventArgs
  {
    #region Private members

    /// <summary>
    /// These are the largest counts that can be multiplied by 100 without overflowing long or int:
    /// 2^56-1 and 2^24-1. Above them, both operands are first shifted right by 7.
    /// </summary>
    private const long BytesCeiling = ( 1L << ( 63 - 7 ) ) - 1;
    private const int FilesCeiling = ( 1 << ( 31 - 7 ) ) - 1;

    private long m_bytesTransferred;
    private long m_bytesSkipped;
    private long m_bytesTotal;
    private bool m_bytesCompleted;

    private long m_allBytesTransferred;
    private long m_allBytesSkipped;
    private long m_allBytesTotal;

    private int m_filesTransferred;
    private int m_filesSkipped;
    private int m_filesTotal;
    private short m_filesPercent;

    private System.String m_localFilename = String.Empty;
    private System.String m_remoteFilename = String.Empty;

    /// <summary>
    /// -1 marks a percentage as stale. The setters reset it so the getters recompute lazily and
    /// cache the result.
    /// </summary>
    private short m_bytesPercent = -1;
    private short m_allBytesPercent = -1;
    /// <summary>
    /// MinValue means timing has not started, and the rate getters return 0 until it does.
    /// </summary>
    private DateTime m_bytesStart = DateTime.MinValue;
    private DateTime m_allBytesStart = DateTime.MinValue;

    #endregion

    internal FileTransferStatusEventArgs()
    {
    }

    #region LocalFilename Property

    /// <summary>
    /// The full local path and filename of the file currently being transferred.
    /// </summary>
    public System.String LocalFilename
    {

      get
      {
        return this.m_localFilename;
      }
    }

    internal void SetLocalFilename( System.String filename )
    {
      if ( filename.EndsWith( "_stream_file_" ) || filename.EndsWith( "_stream_file_" ) )
      {
        m_localFilename = String.Empty;
      }
      else
      {
        m_localFilename = filename;
      }
    }

    #endregion

    #region RemoteFilename Property

    /// <summary>
    /// The full remote path and filename of the file currently being transferred.
    /// </summary>
    public System.String RemoteFilename
    {
      get
      {
        return this.m_remoteFilename;
      }
    }

    internal void SetRemoteFilename( System.String filename )
    {
      this.m_remoteFilename = filename;
    }

    #endregion

    #region BytesTransferred Property

    /// <summary>
    /// The number of bytes transferred since the 1st event raised while transfering that file.
    /// </summary>
    public long BytesTransferred
    {
      get
      {
        return this.m_bytesTransferred;
      }
    }

    /// <summary>
    /// Setting transferred bytes clears skipped bytes and marks both percentages stale.
    /// </summary>
    internal void SetBytesTransferred( long bytesTransferred )
    {
      this.m_bytesTransferred = bytesTransferred;
      this.m_bytesSkipped = 0;
      this.m_bytesPercent = -1;
      this.m_allBytesPercent = -1;
    }

    #endregion

    #region BytesSkipped Property

    /// <summary>
    /// The number of bytes skipped for the file currently being transferred.
    /// </summary>
    public long BytesSkipped
    {
      get
      {
        return this.m_bytesSkipped;
      }
    }

    internal void SetBytesSkipped( long bytesSkipped )
    {
      this.m_bytesSkipped = bytesSkipped;
      this.m_bytesPercent = -1;
      this.m_allBytesPercent = -1;
    }

    #endregion

    #region BytesTotal Property

    /// <summary>
    /// Called when a file ends. The per-file counters are folded into the totals before they are
    /// zeroed for the next file, so this order must stay.
    /// </summary>
    internal void ApplyBytes()
    {
      this.m_allBytesTransferred += this.m_bytesTransferred;
      this.m_allBytesSkipped += this.m_bytesSkipped;

      this.m_bytesTransferred = 0;
      this.m_bytesSkipped = 0;
      this.m_bytesPercent = -1;
      this.m_allBytesPercent = -1;

      this.m_bytesTotal = 0;
      this.m_bytesStart = DateTime.MinValue;
      this.m_bytesCompleted = false;
    }

    /// <summary>
    /// The size of the file currently being transferred.
    /// </summary>
    public long BytesTotal
    {
      get
      {
        return this.m_bytesTotal;
      }
    }

    /// <summary>
    /// Starting a new file size clears skipped bytes. The overall total changes only through
    /// AddAllBytesTotal.
    /// </summary>
    internal void SetBytesTotal( long bytesTotal )
    {
      this.m_bytesTotal = bytesTotal;
      this.m_bytesSkipped = 0;
      this.m_bytesPercent = -1;
    }

    /// <summary>
    /// The percentage of bytes transfered from this file.
    /// </summary>
    public short BytesPercent
    {
      get
      {
        // A zero total gives 0. 100 is given only after the file was counted as transferred or
        // skipped, and up to then the value is capped at 99. For example, 512 of 2048 gives 25.
        if ( this.m_bytesPercent == -1 )
        {
          long temp = this.BytesTransferred + this.BytesSkipped;

          if ( this.BytesTotal <= 0 )
          {
            this.m_bytesPercent = 0;
          }
          else if ( this.m_bytesCompleted )
          {
            this.m_bytesPercent = 100;
          }
          else if ( temp >= this.BytesTotal )
          {
            this.m_bytesPercent = 99;
          }
          else if ( temp < BytesCeiling )   // Avoids overflow
          {
            this.m_bytesPercent = ( short )( ( temp * 100 ) / this.BytesTotal );
          }
          else
          {
            this.m_bytesPercent = ( short )( ( ( temp >> 7 ) * 100 ) / ( this.BytesTotal >> 7 ) );
          }
        }

        return this.m_bytesPercent;
      }
    }

    /// <summary>
    /// The transfer rate, in bytes, for the current file being transfered.
    /// </summary>
    public long BytesPerSecond
    {
      get
      {
        if ( this.m_bytesStart == DateTime.MinValue )
          return 0;

        // The rate counts transferred bytes only, not skipped ones, over wall-clock time since
        // SetStart.
        TimeSpan timeSpan = DateTime.Now.Subtract( this.m_bytesStart );
        if ( timeSpan.TotalSeconds <= 0 )
          return 0;

        double elapsedTime = timeSpan.TotalSeconds;
        return ( long )( ( double )this.BytesTransferred / elapsedTime );
      }
    }

    /// <summary>
    /// The first call also starts the overall clock. Later calls restart only the per-file clock.
    /// </summary>
    internal void SetStart()
    {
      this.m_bytesStart = DateTime.Now;

      if ( this.m_allBytesStart == DateTime.MinValue )
        this.m_allBytesStart = this.m_bytesStart;
    }

    #endregion

    #region AllBytesTransferred Property

    /// <summary>
    /// The total number of bytes transferred for this transfer operation (files + folders).
    /// </summary>
    public long AllBytesTransferred
    {
      get
      {
        // Includes the in-progress file's bytes, which ApplyBytes has not folded in yet.
        return this.m_allBytesTransferred + this.m_bytesTransferred;
      }
    }

    #endregion

    #region AllBytesSkipped Property

    /// <summary>
    /// The total number of bytes skipped for this transfer operation (files + folders).
    /// </summary>
    public long AllBytesSkipped
    {
      get
      {
        return this.m_allBytesSkipped + this.m_bytesSkipped;
      }
    }

    #endregion

    #region AllBytesTotal Property

    /// <summary>
    /// The current size of the transfer operation.
    /// </summary>
    public long AllBytesTotal
    {
      get
      {
        return this.m_allBytesTotal;
      }
    }

    internal void AddAllBytesTotal( long bytes )
    {
      this.m_allBytesTotal += bytes;

      this.m_allBytesPercent = -1;
    }

    /// <summary>
    /// The percentage of bytes transfered for the full transfer operation.
    /// </summary>
    public short AllBytesPercent
    {
      get
      {
        if ( this.m_allBytesPercent == -1 )
        {
          long temp = this.AllBytesTransferred + this.AllBytesSkipped;

          if ( this.AllBytesTotal <= 0 )
          {
            this.m_allBytesPercent = 0;
          }
          else if ( temp >= this.AllBytesTotal )
          {
            // 100 needs both the totals reached and the current file marked complete. Otherwise
            // the value stays at 99.
            if ( this.m_bytesCompleted )
            {
              this.m_allBytesPercent = 100;
            }
            else
            {
              this.m_allBytesPercent = 99;
            }
          }
          else if ( temp < BytesCeiling )   // Avoids overflow
          {
            this.m_allBytesPercent = ( short )( ( temp * 100 ) / this.AllBytesTotal );
          }
          else
          {
            this.m_allBytesPercent = ( short )( ( ( temp >> 7 ) / 100 ) * ( this.AllBytesTotal >> 7 ) );
          }
        }

        return this.m_allBytesPercent;
      }
    }

    /// <summary>
    /// The transfer rate, in bytes, for the entire transfer operation.
    /// </summary>
    public long AllBytesPerSecond
    {
      get
      {
        if ( this.m_allBytesStart == DateTime.MinValue )
          return 0;

        TimeSpan timeSpan = DateTime.Now.Subtract( this.m_allBytesStart );
        if ( timeSpan.TotalSeconds <= 0 )
          return 0;

        double elapsedTime = timeSpan.TotalSeconds;
        return ( long )( ( double )this.AllBytesTransferred / elapsedTime );
      }
    }

    #endregion

    #region FilesTransferred Property

    /// <summary>
    /// The total number of files transferred for this transfer operation.
    /// </summary>
    public int FilesTransferred
    {
      get
      {
        return this.m_filesTransferred;
      }
    }

    /// <summary>
    /// Marks the current file complete so the byte percentages may report 100. ApplyBytes clears
    /// the flag.
    /// </summary>
    internal void IncrementFilesTransferred()
    {
      this.m_filesTransferred += 1;
      this.m_filesPercent = -1;
      this.m_bytesCompleted = true;
    }

    #endregion

    #region FilesSkipped Property

    /// <summary>
    /// The total number of files skipped for this transfer operation.
    /// </summary>
    public int FilesSkipped
    {
      get
      {
        return this.m_filesSkipped;
      }
    }

    internal void IncrementFilesSkipped()
    {
      this.m_filesSkipped += 1;
      this.m_filesPercent = -1;
      this.m_bytesCompleted = true;
    }

    #endregion

    #region FilesTotal Property

    /// <summary>
    /// The total number of files in this transfer operation.
    /// </summary>
    public int FilesTotal
    {
      get
      {
        return this.m_filesTotal;
      }
    }

    internal void IncrementFilesTotal()
    {
      this.m_filesTotal += 1;
      this.m_filesPercent = -1;
    }

    #endregion

    #region FilesPercent Property

    /// <summary>
    /// The percentage of files transfered for the full transfer operation.
    /// </summary>
    public short FilesPercent
    {
      get
      {
        if ( this.m_filesPercent == -1 )
        {
          int temp = this.FilesTransferred + this.FilesSkipped;

          if ( this.FilesTotal <= 0 )
          {
            this.m_filesPercent = 0;
          }
          else if ( temp >= this.FilesTotal )
          {
            this.m_filesPercent = 100;
          }
          else if ( temp < FilesCeiling )   // Avoids overflow
          {
            this.m_filesPercent = ( short )( ( temp * 100 ) / this.FilesTotal );
          }
          else
          {
            this.m_filesPercent = ( short )( ( ( temp >> 7 ) / 100 ) * ( this.FilesTotal >> 7 ) );
          }
        }

        return this.m_filesPercent;
      }
    }

    #endregion
  }
}
