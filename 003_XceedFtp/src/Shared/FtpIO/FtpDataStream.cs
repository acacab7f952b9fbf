/*
 * Abstract base for streams layered over another stream. Every member first throws
 * ObjectDisposedException once the stream is disposed and then forwards to the inner stream, so
 * subclasses override only what they change. Disposal flushes and closes the inner stream a single
 * time, whether it comes from Dispose or from the finalizer.
 */
using System;
using System.IO;

namespace Xceed.Ftp.Engine
{
	internal abstract class FtpDataStream : System.IO.Stream
	{
		public FtpDataStream( System.IO.Stream innerStream )
		{
			if( innerStream == null )
				throw new ArgumentNullException( "innerStream" );

			m_innerStream = innerStream;
		}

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
				return m_innerStream.Position;
			}
			set 
			{
				this.CheckIfDisposed();
				m_innerStream.Position = value;
			}
		}

		public override void Flush()
		{
			this.CheckIfDisposed();
			m_innerStream.Flush();
		}

		public override long Seek( long offset, System.IO.SeekOrigin origin )
		{
			this.CheckIfDisposed();
			return m_innerStream.Seek( offset, origin );
		}

		public override void SetLength( long value )
		{
			this.CheckIfDisposed();
			m_innerStream.SetLength( value );
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			this.CheckIfDisposed();
			return m_innerStream.Read( buffer, offset, count );
		}

		public override void Write( byte[] buffer, int offset, int count )
		{
			this.CheckIfDisposed();
			m_innerStream.Write( buffer, offset, count );
		}

		public override int ReadByte()
		{
			this.CheckIfDisposed();
			return m_innerStream.ReadByte();
		}

		public override void WriteByte( byte value )
		{
			this.CheckIfDisposed();
			m_innerStream.WriteByte( value );
		}

		protected override void Dispose( bool disposing )
		{
			// Flushing goes through the virtual Flush so a subclass can push out pending data
			// first. A flush error is rethrown on explicit disposal but swallowed during
			// finalization, where throwing would escape the finalizer.
			if( m_disposed == false )
			{
				// Since base.Dispose() doesn't allow being overridden,
				// we must flush our data in the Dispose() method.
				try
				{
					this.Flush();
				}
				catch
				{
					if( disposing == true )
						throw;
				}
				finally
				{
					// The inner stream is closed only on explicit disposal; during finalization it
					// may already have been finalized itself.
					if( disposing == true )
					{
						m_innerStream.Close();
					}

					m_innerStream = null;
					m_disposed = true;
				}
			}
		}

		private void CheckIfDisposed()
		{
			if( m_disposed == true )
				throw new ObjectDisposedException( "TransientStream", "Cannot access a stream once it has been closed." );
		}

		/// <summary>
		/// Private, so no subclass can be built without an inner stream.
		/// </summary>
		private FtpDataStream()
		{
		}


		/// <summary>
		/// An undisposed stream still marks itself disposed; the inner stream is left alone on this
		/// path.
		/// </summary>
		~FtpDataStream()
		{
			this.Dispose( false );
		}

		private bool m_disposed;
		private System.IO.Stream m_innerStream;
	}
}
