using System;
using System.Collections.Generic;
using System.IO;

using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
  /// <summary>
  /// Reads through an inner stream while keeping the most recently read bytes in a fixed-size
  /// window, so a reader can seek back over data it has already consumed. Bytes shifted out of the
  /// window go to DiscardedDataStream.
  /// </summary>
  internal class SlidingWindowStream : Stream
  {
    public SlidingWindowStream( Stream inner )
      : this( inner, SlidingWindowStream.DEFAULT_BUFFER_SIZE )
    {
    }

    /// <summary>
    /// bufferSize is the window capacity and also the chunk size used when skipping forward. The
    /// window array itself is only allocated by the first non-empty Read.
    /// </summary>
    public SlidingWindowStream( Stream inner, int bufferSize )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      if( bufferSize <= 0 )
        throw new ArgumentException( "The buffer size must be larger than zero", "bufferSize" );

      m_innerStream = inner;

      m_bufferSize = bufferSize;
      m_slidingWindowLength = bufferSize;
      m_discardedDataStream = Stream.Null;
      m_lockedWindowIndex = -1;
    }

    #region IDisposable implementation

    protected override void Dispose( bool explicitDispose )
    {
      // If InnerStream is null, then this stream
      // has already been closed.
      if( m_innerStream != null )
      {
        // A transient wrapper leaves the inner stream open for its owner, and only an explicit
        // Dispose closes it.
        if( explicitDispose && ! m_transient )
          m_innerStream.Close();

        // Dereferencing streams, buffers and data structures helps
        // garbage collection.

        m_discardedDataStream = null;
        m_innerStream = null;
        m_slidingWindow = null;
        m_discardedDataStream = null;

        if( m_relativePositions != null )
          m_relativePositions.Clear();

        m_relativePositions = null;
      }
    }

    private void CheckIfDisposed()
    {
      if( m_innerStream == null )
        throw new ObjectDisposedException( this.GetType().Name , "Cannot access a stream once it has been closed." );
    }

    #endregion IDisposable implementation

    public bool Transient
    {
      get
      {
        return m_transient;
      }

      set
      {
        m_transient = value;
      }
    }

    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    public Stream DiscardedDataStream
    {
      get
      {
        return m_discardedDataStream;
      }

      set
      {
        if( value == null )
          value = Stream.Null;

        m_discardedDataStream = value;
        // Only window bytes at or after the current index when this stream is assigned are later
        // written to it. Earlier window content is excluded.
        m_discardedDataStartingIndex = m_slidingWindowCurrentIndex;
      }
    }

    public int DiscardedDataStreamSlidingWindowIndex
    {
      get
      {
        return m_discardedDataStartingIndex;
      }
    }

    public int SlidingWindowSize
    {
      get
      {
        return m_slidingWindowLength;
      }
    }

    public int SlidingWindowCurrentIndex
    {
      get
      {
        return m_slidingWindowCurrentIndex;
      }
    }

    public int SlidingWindowFillCount
    {
      get
      {
        return m_slidingWindowFillCount;
      }
    }

    public bool IsWindowLocked
    {
      get
      {
        return m_lockedWindowIndex >= 0;
      }
    }

    public int WindowLockIndex
    {
      get
      {
        return m_lockedWindowIndex;
      }
    }

    public int FlushWindowToDiscardedDataStream()
    {
      return FlushWindowToDiscardedDataStream( null, m_discardedDataStream );
    }

    public int FlushWindowToDiscardedDataStream( object startingPosition )
    {
      return FlushWindowToDiscardedDataStream( startingPosition, m_discardedDataStream );
    }

    /// <summary>
    /// Writes the window bytes from the handle's position up to the current index, clamped to the
    /// window start. With no handle it writes everything before the current index. Example: index
    /// 100 and handle value 30 write bytes 70..99 and return 30. A handle value above 100 writes
    /// from 0, and a negative value writes nothing.
    /// </summary>
    public int FlushWindowToDiscardedDataStream( object startingPosition, Stream discardedDataStream )
    {
      if( discardedDataStream == null )
        discardedDataStream = Stream.Null;

      int startingWindowIndex;

      if( startingPosition == null )
      {
        startingWindowIndex = 0;
      }
      else
      {
        long relativePosition = this.GetRelativePosition( startingPosition );
        long relativeStartingWindowIndex = m_slidingWindowCurrentIndex - relativePosition;

        if( relativeStartingWindowIndex < 0 )
        {
          startingWindowIndex = 0;
        }
        else if( relativeStartingWindowIndex >= m_slidingWindowCurrentIndex )
        {
          startingWindowIndex = m_slidingWindowCurrentIndex;
        }
        else
        {
          startingWindowIndex = (int) relativeStartingWindowIndex;
        }
      }

      int bytesToWrite = m_slidingWindowCurrentIndex - startingWindowIndex;
      discardedDataStream.Write( m_slidingWindow, startingWindowIndex, bytesToWrite );

      return bytesToWrite;
    }

    /// <summary>
    /// Handles are the LinkedListNode&lt;long&gt; objects returned by AddRelativePosition. Any
    /// other object throws ArgumentException, and a removed handle throws
    /// InvalidOperationException.
    /// </summary>
    public long GetRelativePosition( object relativePosition )
    {
      LinkedListNode<long> position = relativePosition as LinkedListNode<long>;

      if( position == null )
        throw new ArgumentException( "The handle is invalid.", "relativePosition" );

      if( position.List == null )
        throw new InvalidOperationException( "The handle has been removed from the relative position list." );

      return position.Value;
    }

    public long SetRelativePosition( object relativePosition, long value )
    {
      LinkedListNode<long> position = relativePosition as LinkedListNode<long>;

      if( position == null )
        throw new ArgumentException( "The handle is invalid.", "relativePosition" );

      if( position.List == null )
        throw new InvalidOperationException( "The handle has been removed from the relative position list." );

      long oldValue = position.Value;
      position.Value = value;

      return oldValue;
    }

    public object AddRelativePosition()
    {
      return this.AddRelativePosition( 0 );
    }

    /// <summary>
    /// A handle counts the bytes moved since its initial value. UpdateStreamPositions adds every
    /// Read's returned count and every in-window seek offset to all handles.
    /// </summary>
    public object AddRelativePosition( long initialValue )
    {
      LinkedListNode<long> newPosition = new LinkedListNode<long>( initialValue );

      if( m_relativePositions == null )
        m_relativePositions = new LinkedList<long>();

      m_relativePositions.AddLast( newPosition );

      return newPosition;
    }

    /// <summary>
    /// Throws when no handle has ever been added.
    /// </summary>
    public long RemoveRelativePosition( object relativePosition )
    {
      LinkedListNode<long> position = relativePosition as LinkedListNode<long>;

      if( position == null )
        throw new ArgumentException( "The handle is invalid.", "relativePosition" );

      if( m_relativePositions == null )
        throw new InvalidOperationException( "No relative positions have been created yet. You need to call AddRelativePosition() to create a relative position object." );

      long oldValue = position.Value;
      m_relativePositions.Remove( position );

      return oldValue;
    }

    /// <summary>
    /// Moves back by the handle's value, returning to where the handle read zero. Example: a value
    /// of 40 seeks by -40.
    /// </summary>
    public void SeekFromCurrentPosition( object relativePosition )
    {
      long relativeOffset = this.GetRelativePosition( relativePosition );

      this.SeekFromCurrentPosition( -relativeOffset );
    }

    /// <summary>
    /// Positions before the window start throw. Positions inside the filled part of the window only
    /// move the index and never touch the inner stream.
    /// </summary>
    public void SeekFromCurrentPosition( long offset )
    {
      if( offset == 0 )
        return;

      long newPosition = m_slidingWindowCurrentIndex + offset;

      if( newPosition < 0 )
        throw new ArgumentOutOfRangeException( "offset" );

      if( newPosition < m_slidingWindowFillCount )
      {
        int newWindowCurrentIndex = (int) newPosition;

        // All reading must be done relatively to
        // the sliding window.
        m_slidingWindowCurrentIndex = newWindowCurrentIndex;
        this.UpdateStreamPositions( offset );
        return;
      }

      // The new position lies beyond the data held in the window,
      // so the bytes up to it are read and dropped.
      long numBytesToRead = offset;
      // Here offset is positive, because the target lies at or past the fill count, which is never
      // below the current index. The skip goes through Read in chunks of at most bufferSize so
      // that the window, the discarded stream and the handles all update, and it stops early at
      // the end of the inner stream.
      byte[] buffer = new byte[ (int) Math.Min( numBytesToRead, m_bufferSize ) ];

      while( numBytesToRead > 0 )
      {
        int bytesRead = Read( buffer, 0, (int) Math.Min( numBytesToRead, buffer.Length ) );

        if( bytesRead == 0 )
          break;

        numBytesToRead -= bytesRead;
      }
    }

    /// <summary>
    /// From the current index onward, Read keeps the bytes in the window. The lock index is lowered
    /// as older bytes slide out so that it still points at the same data.
    /// </summary>
    public void LockWindow()
    {
      m_lockedWindowIndex = m_slidingWindowCurrentIndex;
    }

    public void UnlockWindow()
    {
      m_lockedWindowIndex = -1;
    }

    #region Stream implementation

    public override bool CanRead
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanRead;
      }
    }

    public override bool CanSeek
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanSeek;
      }
    }

    public override bool CanWrite
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanWrite;
      }
    }

    public override long Length
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.Length;
      }
    }

    public override long Position
    {
      get
      {
        this.CheckIfDisposed();

        // Subtracts the bytes read ahead into the window but not yet returned. Example: inner at
        // 1000, fill 500, index 450 gives 950.
        int readableFillCount = ( m_slidingWindowFillCount - m_slidingWindowCurrentIndex );
        long windowAdjustedPosition = m_innerStream.Position - readableFillCount;

        return windowAdjustedPosition;
      }

      set
      {
        throw new NotSupportedException();
      }
    }

    // Although we are using the Dispose( bool ) convention, we are not overriding the Close()
    // method as suggested in http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/frlrfsystemiostreamclassclosetopic.asp,
    // because the Stream class does not explicitly describe the Close() method in its help file:
    // you are only expected to override the Dispose( bool ) method.

    public override void Flush()
    {
      this.CheckIfDisposed();

      m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();

      if( origin == System.IO.SeekOrigin.Current )
      {
        // Since the SlidingWindowStream operates on an array we will use
        // a special routine to seek relative to the window
        this.SeekFromCurrentPosition( offset );
        return this.Position;
      }

      // A Begin or End seek moves the inner stream, so the window is cut back to the current
      // index. Bytes buffered past it belong to the old position and must not be returned.
      long newPosition = m_innerStream.Seek( offset, origin );
      m_slidingWindowFillCount = m_slidingWindowCurrentIndex;
      return newPosition;
    }

    public override void SetLength( long value )
    {
      this.CheckIfDisposed();

      m_innerStream.SetLength( value );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( ! this.CanRead )
      {
        throw new NotSupportedException( "The inner stream does not support reading." );
      }

      // A zero-count read passes straight through and does not allocate the window.
      if( count == 0 )
        return m_innerStream.Read( buffer, offset, count );

      if( m_slidingWindow == null )
        m_slidingWindow = new byte[ m_bufferSize ];

      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset must be greater than or equal to zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "Count must be greater than or equal to zero." );

      if( count > ( buffer.Length - offset ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "Count must be less than the buffer's remaining length after the specified offset." );

      int bytesExported = 0;
      // Buffered bytes that have not been returned are served first. The returned count is what is
      // still left to read from the inner stream.
      int bytesToRead = this.CopyFromSlidingWindow( buffer, ref offset, ref count, ref bytesExported );

      // Adjust the locked window index to account for the fact that
      // the data that will be read in the next loop would cause a first in/first
      // out reaction that would discard locked data. The data will appear to be
      // in the correct locked position at the end of the Read(), but will have been
      // discarded once the window fills up. We will need to reset the locked window
      // index to the appropriate position that will match the right data after the
      // window fills up.
      if( m_lockedWindowIndex >= 0
          && ( ( m_slidingWindowFillCount + bytesToRead ) > m_slidingWindowLength ) )
      {
        // Example: length 100, fill 100, lock 30, bytesToRead 50 gives an updated lock of -20. So
        // only 30 bytes are read, which shifts out exactly the bytes before the lock, and the lock
        // becomes 0. With a full window locked at 0, bytesToRead becomes zero and no new bytes are
        // read.
        int lockedWindowFreeSpace = bytesToRead - ( m_slidingWindowLength - m_slidingWindowFillCount );
        lockedWindowFreeSpace = Math.Min( lockedWindowFreeSpace, m_slidingWindowFillCount );

        int updatedLockedWindowIndex = m_lockedWindowIndex - lockedWindowFreeSpace;

        if( updatedLockedWindowIndex < 0 )
        {
          // This means we have to read the rest of the new data in increments
          // smaller than the window size, because some of its content will have to be
          // discarded just to match the locked window portion of the window.

          // The window size is the same has the amount of data stored in it, because
          // we reached this code only after the window was full.
          bytesToRead = m_slidingWindowLength - m_slidingWindowFillCount;

          // This next prep will also guarantee that we'll come back to this code the
          // next time we are about to overwrite the window.
          bytesToRead += m_lockedWindowIndex;

          // We will be reading bytesToRead bytes from input, the content of the window
          // won't have anything to discard before the locked window and we can simply
          // read starting at the beginning of the window.
          updatedLockedWindowIndex = 0;
        }

        m_lockedWindowIndex = updatedLockedWindowIndex;
      }

      if( bytesToRead > 0 )
      {
        // The inner stream reads straight into the caller's buffer. FillSlidingWindow then copies
        // those same bytes into the window.
        int bytesRead = m_innerStream.Read( buffer, offset, bytesToRead );
        bytesExported += bytesRead;

        this.FillSlidingWindow( bytesRead, buffer, offset );
      }

      // Handles advance by every byte returned, whether it came from the window or from the inner
      // stream.
      this.UpdateStreamPositions( bytesExported );

      return bytesExported;
    }

    private int CopyFromSlidingWindow( byte[] buffer, ref int offset, ref int count, ref int bytesExported )
    {
      if( m_slidingWindowCurrentIndex < m_slidingWindowFillCount )
      {
        int bytesAvailable = m_slidingWindowFillCount - m_slidingWindowCurrentIndex;
        int bytesToCopy = Math.Min( bytesAvailable, count );

        Buffer.BlockCopy( m_slidingWindow, m_slidingWindowCurrentIndex,
                          buffer, offset, bytesToCopy );

        offset += bytesToCopy;
        count -= bytesToCopy;

        bytesExported += bytesToCopy;

        m_slidingWindowCurrentIndex += bytesToCopy;
      }

      // Since the window grows as the fill count does, we will
      // ALWAYS attempt to fill the window during a Read() operation
      int bytesToFillWindow = count;

      return bytesToFillWindow;
    }

    /// <summary>
    /// Appends newly read bytes to the window. When they do not fit, the oldest bytes are shifted
    /// out and only the last window-length bytes are kept. Either way the index ends at the fill
    /// count.
    /// </summary>
    private void FillSlidingWindow( int bytesRead, byte[] buffer, int offset )
    {
      // Fill the window as much as we can.
      int bytesToFillWindow = bytesRead;

      int newWindowFillCount;

      if( ( newWindowFillCount = m_slidingWindowFillCount + bytesToFillWindow )
          <= m_slidingWindowLength )
      {
        Buffer.BlockCopy( buffer, offset,
                          m_slidingWindow, m_slidingWindowFillCount, bytesToFillWindow );

        m_slidingWindowFillCount = newWindowFillCount;
        m_slidingWindowCurrentIndex = m_slidingWindowFillCount;

        return;
      }

      // Example: length 100, fill 80, 50 new bytes means 30 old bytes leave. The 50 remaining old
      // bytes move to 0..49 and the new bytes fill 50..99. With 250 new bytes, all 80 old bytes
      // leave, the first 150 new bytes go straight to the discarded stream, and the last 100 fill
      // the window.
      int slidingWindowFreeSpace = bytesToFillWindow - ( m_slidingWindowLength - m_slidingWindowFillCount );
      slidingWindowFreeSpace = Math.Min( slidingWindowFreeSpace, m_slidingWindowFillCount );

      int numBytesAlmostFullyRead = Math.Max( bytesToFillWindow - m_slidingWindowLength, 0 );

      // Write to the discarded data stream the part of the window that
      // is about to be shifted out.
      int discardedDataStartingIndex = m_discardedDataStartingIndex;
      // Only shifted-out bytes at or after the discarded starting index are written. That index
      // moves down by the shift but never below zero.
      int discardedDataCount = Math.Max( slidingWindowFreeSpace - discardedDataStartingIndex, 0 );

      m_discardedDataStartingIndex = Math.Max( m_discardedDataStartingIndex - slidingWindowFreeSpace, 0 );

      m_discardedDataStream.Write( m_slidingWindow, discardedDataStartingIndex, discardedDataCount );

      // Just write to the destination stream what will not
      // make it into the sliding window at all.
      m_discardedDataStream.Write( buffer, offset, numBytesAlmostFullyRead );

      // Shift the characters so we can make room for the new additions
      // at the end of the window.
      if( slidingWindowFreeSpace > 0 )
      {
        // The shift must happen before the copy below, which overwrites the tail of the window.
        Buffer.BlockCopy(
          m_slidingWindow, slidingWindowFreeSpace,
          m_slidingWindow, 0, m_slidingWindowLength - slidingWindowFreeSpace );
      }

      // Continue filling the window where we left off.
      int blockCopyDestinationIndex = m_slidingWindowFillCount - slidingWindowFreeSpace;

      bytesToFillWindow = Math.Min( bytesToFillWindow, m_slidingWindowLength );

      // Copies the last bytesToFillWindow bytes of what was just read.
      Buffer.BlockCopy( buffer, offset + bytesRead - bytesToFillWindow,
                        m_slidingWindow, blockCopyDestinationIndex, bytesToFillWindow );

      m_slidingWindowFillCount = m_slidingWindowLength;
      m_slidingWindowCurrentIndex = m_slidingWindowFillCount;
    }

    public override void  Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      m_innerStream.Write( buffer, offset, count );
    }

    #endregion Stream implementation

    /// <summary>
    /// numBytes is negative for backward seeks, which moves every handle back.
    /// </summary>
    protected void UpdateStreamPositions( long numBytes )
    {
      if( m_relativePositions != null )
      {
        for( LinkedListNode<long> currentPosition = m_relativePositions.First; currentPosition != null; currentPosition = currentPosition.Next )
        {
          currentPosition.Value += numBytes;
        }
      }
    }

    private Stream m_innerStream;
    private bool m_transient = false;

    private LinkedList<long> m_relativePositions;

    private Stream m_discardedDataStream;

    private int m_bufferSize;

    private byte[] m_slidingWindow;
    private int m_slidingWindowLength;
    private int m_slidingWindowFillCount;
    private int m_slidingWindowCurrentIndex;

    private int m_discardedDataStartingIndex;

    private int m_lockedWindowIndex;

    private const int DEFAULT_BUFFER_SIZE = 9 * 1024 * 8;
  }
}
