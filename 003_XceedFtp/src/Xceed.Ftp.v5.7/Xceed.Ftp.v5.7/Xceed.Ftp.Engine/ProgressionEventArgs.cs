/*
 * Tracks how many bytes a transfer has moved against an optional known total and reports this as a
 * percentage. IncrementTransferred adds non-negative amounts until SetCompleted is called, and
 * after that any further increment throws. A total of zero means the size is unknown, and Percent
 * then reports 0.
 */
namespace Xceed.Ftp.Engine
{
  using System;
  using Xceed.Utils.Exceptions;

  internal class ProgressionEventArgs : EventArgs
  {
    /// <summary>
    /// The limit is 2^56-1, so for any smaller transferred value, multiplying by 100 gives at most
    /// about 7.2e18, which still fits in a long.
    /// </summary>
    const Int64 TransferredThreashold = 0x00FFFFFFFFFFFFFFL;

    internal ProgressionEventArgs( long total )
    {
      if( total < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "total", total, "The total value cannot be negative. If you don't know it, use zero." );
      }

      m_total = total;
    }

    public long Transferred
    {
      get
      {
        return m_transferred;
      }
    }

    public long Total
    {
      get
      {
        return m_total;
      }
    }

    public int Percent
    {
      get
      {
        // These checks run in order. A zero total gives 0, and a transferred count at or above the
        // total gives 100. For example, 250 bytes of 1000 gives 25000/1000 = 25, with integer
        // division rounding down.
        if( m_total == 0 )
        {
          return 0;
        }

        if( m_transferred >= m_total )
        {
          return 100;
        }

        if( m_transferred < TransferredThreashold )
        {
          return (int)( ( m_transferred * 100L ) / m_total );
        }
        else
        {
          // Above the limit both values are divided by 128 before multiplying. The total's shifted
          // value cannot be zero here, because the total is larger than a transferred count that
          // is at least 2^56-1.
          return (int)( ( ( m_transferred >> 7 ) * 100L ) / ( m_total >> 7 ) );
        }
      }
    }

    public bool Completed
    {
      get
      {
        return m_completed;
      }
    }

    internal void SetCompleted()
    {
      m_completed = true;
    }

    internal void IncrementTransferred( long value )
    {
      // Zero is allowed and leaves the count unchanged, while negative amounts throw.
      if( value < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "value", value, "You cannot decrement the transferred count." );
      }

      if( m_completed )
      {
        throw new FtpInternalException( "Cannot increment transferred count once flagged as last progression." );
      }

      m_transferred += value;
    }

    private long m_transferred;
    private long m_total;
    private bool m_completed;
  }
}
