using System;
using System.IO;

using Xceed.FileSystem;

using Xceed.Utils.Streams;
using Xceed.Zip;

namespace Xceed.Utils.Storage
{
  // The stream of a split or spanned storage: the disks of the storage one
  // after the other.
  //
  // Written, a disk is filled up to the split size of the storage, then the
  // storage is asked for the next disk and the writing goes on there. What is
  // written with WriteNoBreak, or while a Lock is held, is never cut in two:
  // when it does not fit in what is left of the disk, it starts the next one.
  // A storage that allows spanning also goes on to the next disk when the
  // current one is full.
  //
  // Read, the end of a disk that is not the last goes on with the next disk.
  // Positions are those of the current disk; the disks crossed while reading
  // add their length to them, so that a read that goes on over the end of a
  // disk keeps a position that follows on.
  internal class StorageStream : Stream, ISpannedStream
  {
    public StorageStream( FileSystemEventsSession session, ISpannedStorage storage, Stream innerStream, bool writing )
    {
      if( storage == null )
        throw new ArgumentNullException( "storage" );

      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      m_session = session;
      m_storage = storage;
      m_innerStream = innerStream;
      m_writing = writing;
    }

    #region ISpannedStream implementation

    public FileSystemEventsSession Session
    {
      get
      {
        return m_session;
      }
    }

    public ISpannedStorage Storage
    {
      get
      {
        return m_storage;
      }
    }

    public bool AllowBreak
    {
      get
      {
        return m_allowBreak;
      }
      set
      {
        m_allowBreak = value;
      }
    }

    // The disk the storage is on, which is the disk this stream is on.
    public uint DiskNumber
    {
      get
      {
        return m_storage.HaveCurrentDiskNumber ? m_storage.CurrentDiskNumber : 0;
      }
    }

    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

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

    // Writes the bytes through the stream given, which passes them on to this
    // one, all on the same disk.
    public void WriteNoBreak( Stream outerStream, byte[] buffer, int offset, int count )
    {
      if( outerStream == null )
        throw new ArgumentNullException( "outerStream" );

      this.CheckIfDisposed();

      if( m_writing && m_allowBreak && !this.Fits( count ) )
        this.ChangeDisk( checked( this.DiskNumber + 1 ), DiskRequiredReason.SplitSizeReached );

      bool allowBreak = m_allowBreak;
      m_allowBreak = false;

      try
      {
        outerStream.Write( buffer, offset, count );
      }
      finally
      {
        m_allowBreak = allowBreak;
      }
    }

    // The next bytes written, up to lockCount, go on the same disk.
    public void Lock( long lockCount )
    {
      if( lockCount < 0 )
        throw new ArgumentOutOfRangeException( "lockCount", lockCount, "The lock count cannot be negative." );

      this.CheckIfDisposed();

      if( m_writing && m_allowBreak && lockCount > 0 && !this.Fits( lockCount ) )
        this.ChangeDisk( checked( this.DiskNumber + 1 ), DiskRequiredReason.SplitSizeReached );

      m_lockCount = lockCount;
    }

    public void ChangeDisk( uint diskNumber, DiskRequiredReason reason )
    {
      this.CheckIfDisposed();

      Stream previous = m_innerStream;
      m_innerStream = null;

      if( m_writing )
        previous.Flush();

      previous.Close();

      m_storage.ChangeDisk( m_session, diskNumber, reason );

      m_innerStream = m_writing ? m_storage.OpenStorageFileForWriting() : m_storage.OpenStorageFileForReading();
      m_positionOffset = 0;
    }

    #endregion

    #region Stream overrides

    public override bool CanRead
    {
      get
      {
        return ( m_innerStream != null ) && !m_writing && m_innerStream.CanRead;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return ( m_innerStream != null ) && m_innerStream.CanSeek;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return ( m_innerStream != null ) && m_writing && m_innerStream.CanWrite;
      }
    }

    public override long Length
    {
      get
      {
        this.CheckIfDisposed();
        return checked( m_positionOffset + m_innerStream.Length );
      }
    }

    public override long Position
    {
      get
      {
        this.CheckIfDisposed();
        return checked( m_positionOffset + m_innerStream.Position );
      }
      set
      {
        this.Seek( value, SeekOrigin.Begin );
      }
    }

    public override void Flush()
    {
      this.CheckIfDisposed();
      m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();

      if( origin == SeekOrigin.Begin )
        offset = checked( offset - m_positionOffset );

      if( origin == SeekOrigin.Begin && offset < 0 )
        throw new IOException( "Cannot seek back into a disk that was left." );

      return checked( m_positionOffset + m_innerStream.Seek( offset, origin ) );
    }

    public override void SetLength( long value )
    {
      this.CheckIfDisposed();
      m_innerStream.SetLength( checked( value - m_positionOffset ) );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      int bytesRead = m_innerStream.Read( buffer, offset, count );

      while( bytesRead == 0 && count > 0 && m_allowBreak && this.HasNextDisk )
      {
        long diskLength = m_innerStream.Position;
        long positionOffset = checked( m_positionOffset + diskLength );

        this.ChangeDisk( checked( this.DiskNumber + 1 ), DiskRequiredReason.Reading );

        m_positionOffset = positionOffset;
        bytesRead = m_innerStream.Read( buffer, offset, count );
      }

      return bytesRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 || count < 0 || count > buffer.Length - offset )
        throw new ArgumentOutOfRangeException( "count" );

      while( count > 0 )
      {
        int chunk = count;
        bool canBreak = m_allowBreak && ( m_lockCount == 0 );
        ulong splitSize = m_storage.SplitSize;

        if( canBreak && splitSize > 0 )
        {
          long position = m_innerStream.Position;
          long left = ( ( ulong )position >= splitSize ) ? 0 : checked( ( long )( splitSize - ( ulong )position ) );

          if( left == 0 )
          {
            this.ChangeDisk( checked( this.DiskNumber + 1 ), DiskRequiredReason.SplitSizeReached );
            continue;
          }

          if( chunk > left )
            chunk = ( int )left;
        }

        long start = m_innerStream.CanSeek ? m_innerStream.Position : -1;

        try
        {
          m_innerStream.Write( buffer, offset, chunk );
        }
        catch( IOException )
        {
          if( !canBreak || !m_storage.AllowSpanning || start < 0 )
            throw;

          // The disk is full: what it took stays, the rest goes on the next disk.
          int written = ( int )Math.Min( chunk, Math.Max( 0, m_innerStream.Position - start ) );

          m_innerStream.SetLength( start + written );
          this.ChangeDisk( checked( this.DiskNumber + 1 ), DiskRequiredReason.DiskFull );

          chunk = written;
        }

        if( m_lockCount > 0 )
          m_lockCount = Math.Max( 0, m_lockCount - chunk );

        offset += chunk;
        count -= chunk;
      }
    }

    protected override void Dispose( bool disposing )
    {
      try
      {
        if( disposing && m_innerStream != null && !m_transient )
          m_innerStream.Close();
      }
      finally
      {
        m_innerStream = null;
        base.Dispose( disposing );
      }
    }

    #endregion

    private bool HasNextDisk
    {
      get
      {
        if( m_writing || !m_storage.HaveLastDiskNumber )
          return false;

        return ( this.DiskNumber < m_storage.LastDiskNumber );
      }
    }

    // Whether the bytes still fit on the current disk.
    private bool Fits( long count )
    {
      ulong splitSize = m_storage.SplitSize;

      if( splitSize == 0 )
        return true;

      long position = m_innerStream.Position;

      // What is larger than a whole disk cannot be helped by a new one.
      if( position == 0 )
        return true;

      return ( ( ulong )position + ( ulong )count <= splitSize );
    }

    private void CheckIfDisposed()
    {
      if( m_innerStream == null )
        throw new ObjectDisposedException( "StorageStream", "Cannot access a stream once it has been closed." );
    }

    private FileSystemEventsSession m_session;
    private ISpannedStorage m_storage;
    private Stream m_innerStream;
    private bool m_writing;
    private bool m_allowBreak = true;
    private bool m_transient;
    private long m_lockCount;
    private long m_positionOffset;
  }
}
