using System;
using System.IO;
using System.Collections.Generic;

namespace Xceed.Utils.Streams
{
	/// <summary>
	/// Read wrapper that keeps the most recent bytes read from the inner stream in a fixed-size
	/// window, so callers can seek backward within it. Bytes pushed out of the window go to
	/// DiscardedDataStream. Every byte returned or skipped advances each relative position handle.
	/// </summary>
	internal class SlidingWindowStream : Stream
	{
		/// <summary>
		/// The default window holds 73728 bytes.
		/// </summary>
		public SlidingWindowStream( Stream inner )
			: this( inner, 73728 )
		{
		}

		public SlidingWindowStream( Stream inner, int bufferSize )
		{
			if( inner == null )
			{
				throw new ArgumentNullException( "inner" );
			}

			if( bufferSize <= 0 )
			{
				throw new ArgumentException( "The buffer size must be larger than zero", "bufferSize" );
			}

			m_innerStream = inner;
			m_bufferSize = bufferSize;
			//initialize the sliding window to the buffer size
			m_slidingWindowLength = bufferSize;
			//initialize the discarded data stream to a null stream
			m_discardedDataStream = Stream.Null;
			m_lockedWindowIndex = -1;
		}

		/// <summary>
		/// The inner stream is closed only on an explicit dispose when Transient is false. Nulling
		/// m_innerStream is what CheckIfDisposed tests, so it must stay the disposed marker.
		/// </summary>
		protected override void Dispose( bool explicitDispose )
		{
			if( m_innerStream != null )
			{
				if( explicitDispose && !m_transient )
					m_innerStream.Close();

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
			{
				throw new ObjectDisposedException( this.GetType().Name, "Cannot access a stream once it has been closed." );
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
				{
					value = Stream.Null;
				}
				m_discardedDataStream = value;
				// Recording the current window index means overflow only sends bytes at or after
				// this point to the new stream.
				m_discardedDataStartingIndex = m_slidingWindowCurrentIndex;
			}
		}

		//used to know to where to start when flusing the sliding window to the discarded output stream
		public Int32 DiscardedDataStreamSlidingWindowIndex
		{
			get
			{
				return m_discardedDataStartingIndex;
			}
		}

		public Int32 SlidingWindowSize
		{
			get
			{
				return m_slidingWindowLength;
			}
		}

		public Int32 SlidingWindowCurrentIndex
		{
			get
			{
				return m_slidingWindowCurrentIndex;
			}
		}

		public Int32 SlidingWindowFillCount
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
				return ( m_lockedWindowIndex >= 0 );
			}
		}

		public Int32 WindowLockIndex
		{
			get
			{
				return m_lockedWindowIndex;
			}
		}

		public Int32 FlushWindowToDiscardedDataStream()
		{
			return FlushWindowToDiscardedDataStream( null, m_discardedDataStream );
		}

		public Int32 FlushWindowToDiscardedDataStream( Object startingPosition )
		{
			return FlushWindowToDiscardedDataStream( startingPosition, m_discardedDataStream );
		}

		/// <summary>
		/// Writes the window from the handle's starting point up to the current index and returns
		/// the byte count. A handle's value counts the bytes consumed since it was set, so the
		/// start is the current index minus that value, clamped to [0, current]. For example, index
		/// 100 with handle value 30 writes bytes 70..99 and returns 30. A null handle writes from
		/// index 0.
		/// </summary>
		public Int32 FlushWindowToDiscardedDataStream( Object startingPosition, Stream discardedDataStream )
		{
			//check if the discarded data output stream was set to null, if so, changes the value to the Stream.Null
			if( discardedDataStream == null )
			{
				discardedDataStream = Stream.Null;
			}

			Int32 startingIndex;

			if( startingPosition == null )
			{
				startingIndex = 0;
			}
			else
			{
				Int64 relativePosition = this.GetRelativePosition( startingPosition );

				checked
				{
					Int64 requestedIndex = m_slidingWindowCurrentIndex - relativePosition;
					if( requestedIndex < 0 )
					{
						startingIndex = 0;
					}
					else if( requestedIndex >= m_slidingWindowCurrentIndex )
					{
						startingIndex = m_slidingWindowCurrentIndex;
					}
					else
					{
						startingIndex = (int)requestedIndex;
					}
				}
			}

			checked
			{
				int lengthToWrite = (int)( m_slidingWindowCurrentIndex - startingIndex );
				discardedDataStream.Write( m_slidingWindow, startingIndex, lengthToWrite );
				return lengthToWrite;
			}
		}

		/// <summary>
		/// Handles are the LinkedListNode&lt;Int64&gt; objects made by AddRelativePosition. A node
		/// already removed from the list has no List and is rejected.
		/// </summary>
		public Int64 GetRelativePosition( Object relativePosition )
		{
			//check if the position given is valid
			System.Collections.Generic.LinkedListNode<Int64> positionHandle = relativePosition as System.Collections.Generic.LinkedListNode<Int64>;
			if( positionHandle == null )
			{
				throw new ArgumentException( "The handle is invalid.", "relativePosition" );
			}

			// Ensure it hasn't been removed from the list already
			if( positionHandle.List == null )
			{
				throw new InvalidOperationException( "The handle has been removed from the relative position list." );
			}

			//return the position of the given position object
			return positionHandle.Value;
		}

		public Int64 SetRelativePosition( Object relativePosition, Int64 value )
		{
			//check if the position given is valid
			LinkedListNode<Int64> positionHandle = relativePosition as LinkedListNode<Int64>;
			if( positionHandle == null )
			{
				throw new ArgumentException( "The handle is invalid.", "relativePosition" );
			}

			// Ensure it hasn't been removed from the list already
			if( positionHandle.List == null )
			{
				throw new InvalidOperationException( "The handle has been removed from the relative position list." );
			}

			//get the value of the position object and change it for the new one given
			Int64 oldValue = positionHandle.Value;
			positionHandle.Value = value;

			//return the old value
			return oldValue;
		}

		public Object AddRelativePosition()
		{
			return this.AddRelativePosition( 0 );
		}

		/// <summary>
		/// The handle starts at initialValue and then grows with every byte read or seeked forward,
		/// and shrinks on backward seeks.
		/// </summary>
		public Object AddRelativePosition( Int64 initialValue )
		{
			//create a new position object with the given initial value
			LinkedListNode<Int64> newPosition = new LinkedListNode<Int64>( initialValue );

			// Implement lazy instantiation if the linked list has never been created before
			if( m_relativePositions == null )
				m_relativePositions = new LinkedList<long>();

			m_relativePositions.AddLast( newPosition );

			//return the new position object
			return newPosition;
		}

		/// <summary>
		/// Returns the handle's last value. After removal, Get/SetRelativePosition reject the
		/// handle.
		/// </summary>
		public Int64 RemoveRelativePosition( Object relativePosition )
		{
			//check if the position objetc given is valid
			LinkedListNode<Int64> positionHandle = relativePosition as LinkedListNode<Int64>;
			if( positionHandle == null )
			{
				throw new ArgumentException( "The handle is invalid.", "relativePosition" );
			}

			if( m_relativePositions == null )
				throw new InvalidOperationException( "No relative positions have been created yet. You need to call AddRelativePosition() to create a relative position object." );

			//extract the value in the position object
			Int64 oldPosition = positionHandle.Value;

			//remove the position object from the list
			m_relativePositions.Remove( positionHandle );

			//return the value
			return oldPosition;
		}

		/// <summary>
		/// Seeks back by the handle's value, to where the handle read zero. For example, a value of
		/// 12 becomes an offset of -12.
		/// </summary>
		public void SeekFromCurrentPosition( Object relativePosition )
		{
			//get the old position of the relative position object
			Int64 oldRelativePosition = GetRelativePosition( relativePosition );
			SeekFromCurrentPosition( checked( 0 - oldRelativePosition ) );
		}

		/// <summary>
		/// Offsets that stay inside the filled window only move the index. Offsets past the fill
		/// count are met by reading and dropping bytes through Read, which also updates the window
		/// and handles. A result before the window start throws.
		/// </summary>
		public void SeekFromCurrentPosition( Int64 offset )
		{
			//no changes to the position of the stream
			if( offset == 0 )
				return;

			//compute the new index
			Int64 newIndex = checked( m_slidingWindowCurrentIndex + offset );

			if( newIndex < 0 )
				throw new ArgumentOutOfRangeException( "offset" );

			//check if the new index is still whitin the buffer
			if( newIndex < m_slidingWindowFillCount )
			{
				int newIndex32 = checked( (Int32)newIndex );
				//update the buffer
				m_slidingWindowCurrentIndex = newIndex32;

				//update the position of the relative positions objects
				UpdateStreamPositions( offset );
				return;
			}
			else
			{
				//newIndex is greater than the size of the buffer, meaning that the seek position is outside the buffer range
				int bytesToRead = checked( (Int32)offset );
				// The checked cast throws OverflowException for offsets beyond Int32. The loop
				// stops early if the inner stream ends.
				byte[] returnBuffer = new byte[ bytesToRead ];
				//force-read the bytes to go to the seek position
				int totalRead = 0;
				int bytesRead;
				while( totalRead < bytesToRead && ( bytesRead = this.Read( returnBuffer, totalRead, bytesToRead - totalRead ) ) > 0 )
					totalRead += bytesRead;
			}
		}

		/// <summary>
		/// While locked, Read limits how much it pulls from the inner stream so the bytes from the
		/// lock index onward stay in the window.
		/// </summary>
		public void LockWindow()
		{
			m_lockedWindowIndex = m_slidingWindowCurrentIndex;
		}

		public void UnlockWindow()
		{
			m_lockedWindowIndex = -1;
		}

		#region Stream Methods and Properties

		public override bool CanRead
		{
			get
			{
				CheckIfDisposed();
				return m_innerStream.CanRead;
			}
		}

		public override bool CanSeek
		{
			get
			{
				CheckIfDisposed();
				return m_innerStream.CanSeek;
			}
		}

		public override bool CanWrite
		{
			get
			{
				CheckIfDisposed();
				return m_innerStream.CanWrite;
			}
		}

		public override long Length
		{
			get
			{
				CheckIfDisposed();
				return m_innerStream.Length;
			}
		}

		public override long Position
		{
			get
			{
				CheckIfDisposed();

				// The position to return must take into account the number 
				// of bytes still in the window buffer.
				checked
				{
					// The bytes between the current index and the fill count were read from the
					// inner stream but not yet returned. For example, inner position 5000, fill
					// 4096 and index 4000 give 4904.
					Int32 difference = m_slidingWindowFillCount - m_slidingWindowCurrentIndex;
					Int64 returnValue = m_innerStream.Position - difference;
					return returnValue;
				}
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override void Flush()
		{
			CheckIfDisposed();
			m_innerStream.Flush();
		}

		public override Int64 Seek( Int64 offset, SeekOrigin origin )
		{
			CheckIfDisposed();

			//if the position mode is relative, then try doing all that inside the buffer first
			if( origin == SeekOrigin.Current )
			{
				this.SeekFromCurrentPosition( offset );
				return this.Position;
			}

			//if the position mode is absolute, go right ahead and use the real file position
			Int64 newPosition = m_innerStream.Seek( offset, origin );
			// Bytes after the current index belonged to the old position. Dropping them makes the
			// next Read go to the inner stream at its new position.
			m_slidingWindowFillCount = m_slidingWindowCurrentIndex;
			return newPosition;
		}

		public override void SetLength( Int64 value )
		{
			CheckIfDisposed();
			m_innerStream.SetLength( value );
		}

		public override Int32 Read( byte[] buffer, Int32 offset, Int32 count )
		{
			CheckIfDisposed();

			if( !this.CanRead )
			{
				throw new NotSupportedException( "The inner stream does not support reading." );
			}

			// Allow explicit zero-length reads
			if( count == 0 )
				return m_innerStream.Read( buffer, offset, count );

			// Check if the sliding window buffer is created
			// NOTE: This is done as late as possible to avoid
			// creating the buffer for non-compressed streams
			if( m_slidingWindow == null )
				m_slidingWindow = new byte[ m_bufferSize ];

			// Sanity check to prevent us from doing something very bad.
			if( buffer == null )
				throw new ArgumentNullException( "buffer" );

			if( offset < 0 )
				Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset must be greater than or equal to zero." );

			if( count < 0 )
				Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException( "count", count, "Count must be greater than or equal to zero." );

			checked
			{
				if( count > ( buffer.Length - offset ) )
					Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException( "count", count, "Count must be less than the buffer's remaining length after the specified offset." );

				int bytesExported = 0;
				// Bytes already buffered past the current index are served first. offset and count
				// come back advanced past them, and the return value is what remains to read.
				int countFromStreams = this.CopyFromSlidingWindow( buffer, ref offset, ref count, ref bytesExported );

				// When the window is locked and the data from the inner stream
				// would overflow the window, move the lock index back and, if needed,
				// limit the amount read so the locked data is kept
				if( m_lockedWindowIndex >= 0 && countFromStreams + m_slidingWindowFillCount > m_slidingWindowLength )
				{
					// The amount of overflowing data
					int overflowCount = countFromStreams - ( m_slidingWindowLength - m_slidingWindowFillCount );
					// Don't bother re-writing the whole sliding window
					overflowCount = Math.Min( overflowCount, m_slidingWindowFillCount );
					// Figure out how far in the sliding window buffer we overwrote
					int windowPointerOldIndex = m_lockedWindowIndex - overflowCount;

					if( windowPointerOldIndex < 0 )
					{
						countFromStreams = m_slidingWindowLength - m_slidingWindowFillCount;
						countFromStreams += m_lockedWindowIndex;
						// Start at the begining
						windowPointerOldIndex = 0;
					}

					m_lockedWindowIndex = windowPointerOldIndex;
				}

				if( countFromStreams > 0 )
				{
					Int32 bytesRead = m_innerStream.Read( buffer, offset, countFromStreams );
					bytesExported += bytesRead;

					// The new bytes sit in the caller's buffer at offset, which is already past
					// the bytes copied from the window.
					FillSlidingWindow( bytesRead, buffer, offset );
				}

				// Handles advance by everything returned, including the bytes served from the
				// window.
				UpdateStreamPositions( bytesExported );

				return bytesExported;
			}
		}

		private int CopyFromSlidingWindow( byte[] buffer, ref int offset, ref int count, ref int bytesExported )
		{
			checked
			{
				//copy the data from the sliding window
				if( m_slidingWindowCurrentIndex < m_slidingWindowFillCount )
				{
					int bytesToCopyFromSlidingWindow = m_slidingWindowFillCount - m_slidingWindowCurrentIndex;
					if( bytesToCopyFromSlidingWindow > count )
						bytesToCopyFromSlidingWindow = count;

					System.Buffer.BlockCopy( m_slidingWindow, m_slidingWindowCurrentIndex, buffer, offset, bytesToCopyFromSlidingWindow );
					offset += bytesToCopyFromSlidingWindow;
					count -= bytesToCopyFromSlidingWindow;
					bytesExported += bytesToCopyFromSlidingWindow;
					m_slidingWindowCurrentIndex += bytesToCopyFromSlidingWindow;
				}

				int countFromStream = count;

				return countFromStream;
			}
		}

		/// <summary>
		/// Appends the new bytes if they fit. Otherwise the oldest overflowCount bytes are shifted
		/// out and the window ends full, with the current index at its end. For example, length
		/// 100, fill 90 and 30 new bytes: overflow 20, a shift left by 20, and the new bytes copied
		/// to index 70.
		/// </summary>
		private void FillSlidingWindow( int bytesRead, byte[] buffer, int offset )
		{
			int bytesReadRest = bytesRead;
			checked
			{
				int newFillCount;

				if( ( newFillCount = m_slidingWindowFillCount + bytesReadRest ) <= m_slidingWindowLength )
				{
					System.Buffer.BlockCopy( buffer, offset, m_slidingWindow, m_slidingWindowFillCount, bytesReadRest );
					m_slidingWindowFillCount = newFillCount;
					m_slidingWindowCurrentIndex = m_slidingWindowFillCount; // Update current buffer index to be at the end of the sliding window buffer
				}
				else
				{
					// The buffer is full. 
					int overflowCount = bytesReadRest - ( m_slidingWindowLength - m_slidingWindowFillCount ); // The amount of overflowing data
					overflowCount = Math.Min( overflowCount, m_slidingWindowFillCount ); // Don't bother shifting the whole sliding window  
					// When more bytes were read than the window holds, their head never enters the
					// window and goes straight to the discarded stream. For example, window 100
					// and 250 bytes read: 150 bytes are discarded directly and the last 100 fill
					// the window.
					int fillCountFromBuffer = Math.Max( bytesRead - m_slidingWindowLength, 0 ); // Some or most or none of the data could have been transferred

					//write the stuff we're going to lost
					int discardedDataIndex = m_discardedDataStartingIndex;
					// Only shifted-out bytes at or after the discarded starting index are written,
					// and that index moves down with the shift, never below 0. For example, start
					// 5 and overflow 20 write bytes 5..19, and the start becomes 0.
					int discardedDataIndexCount = Math.Max( overflowCount - discardedDataIndex, 0 );
					m_discardedDataStartingIndex = Math.Max( m_discardedDataStartingIndex - overflowCount, 0 );
					m_discardedDataStream.Write( m_slidingWindow, discardedDataIndex, discardedDataIndexCount );
					m_discardedDataStream.Write( buffer, offset, fillCountFromBuffer );

					// Move the old data up
					if( overflowCount > 0 )
					{
						System.Buffer.BlockCopy( m_slidingWindow, overflowCount, m_slidingWindow, 0, m_slidingWindowLength - overflowCount );
					}

					// Copy new data
					int destinationIndex = m_slidingWindowFillCount - overflowCount;
					bytesReadRest = Math.Min( bytesReadRest, m_slidingWindowLength );
					System.Buffer.BlockCopy( buffer, offset + bytesRead - bytesReadRest, m_slidingWindow, destinationIndex, bytesReadRest );
					m_slidingWindowFillCount = m_slidingWindowLength;
					m_slidingWindowCurrentIndex = m_slidingWindowFillCount; // Update current buffer index to be at the end of the sliding window buffer
				}
			}
		}

		/// <summary>
		/// Writes go straight to the inner stream and do not touch the window or the handles.
		/// </summary>
		public override void Write( Byte[] buffer, Int32 offset, Int32 count )
		{
			CheckIfDisposed();

			m_innerStream.Write( buffer, offset, count );
		}

		/// <summary>
		/// Adds numBytes to every handle. Overflow throws because of the checked add.
		/// </summary>
		protected void UpdateStreamPositions( Int64 numBytes )
		{
			if( m_relativePositions != null )
			{
				for( LinkedListNode<Int64> positionNode = m_relativePositions.First; positionNode != null; positionNode = positionNode.Next )
				{
					positionNode.Value = checked( positionNode.Value + numBytes );
				}
			}
		}

		#endregion

		#region Private Internal Variables

		private Stream m_innerStream;
		private bool m_transient;
		private LinkedList<Int64> m_relativePositions; // A collection of all active relative position handles        
		private Stream m_discardedDataStream; // A stream that can be used to track data that falls out of the sliding-window buffer     
		private Int32 m_bufferSize;
		private byte[] m_slidingWindow; // Implements a sliding window of data from the beginning of the stream        
		private Int32 m_slidingWindowLength = 0;
		private Int32 m_slidingWindowFillCount;
		private Int32 m_slidingWindowCurrentIndex; // Current position within the sliding-window buffer. This should remain at the end of the buffer unless seeking is used.      
		private Int32 m_discardedDataStartingIndex;
		private Int32 m_lockedWindowIndex; // Index at which the window was locked, or -1 when it is not locked

		#endregion
	}
}
