using System;
using System.Net.Sockets;
using System.IO;
using Xceed.Utils.Streams;

namespace Xceed.Ftp.Engine
{
	/// <summary>
	/// Treats two socket error codes on read as end of data. Disposing shuts down the send side and
	/// drains the receive side before closing.
	/// </summary>
	internal class FtpDataChannelStream : System.IO.Stream, IPassThroughStream
	{
		public FtpDataChannelStream( FtpEngine ftpEngine, FtpDataChannel dataChannel, NetworkStream networkStream, Socket socket )
		{
			if( networkStream == null )
				throw new ArgumentNullException( "networkStream" );

			m_ftpEngine = ftpEngine;
			m_dataChannel = dataChannel;
			m_innerStream = networkStream;
			m_socket = socket;
		}

		protected override void Dispose( bool disposing )
		{
			if( m_disposed == false )
			{
				//the dispose(bool) method can only gracefully shutdown the
				//channel when disposing == true since we need to read from
				//which calls Stream members that will throw once the 
				//object gets disposed by the finalizer (the finalizer calls
				//Dispose(false).
				if( disposing == true )
				{
					//we must shutdown the connection before disposing the inner stream,
					//otherwise it will just cease to exist (the socket gets closed) leaving
					//the control channel with the only "half-closed" winsock connection and
					//waiting for the transfer response.
					m_socket.Shutdown( SocketShutdown.Send );

					if( m_dataChannel.Aborted == false ) //don't hang on abort
					{
						try
						{
							//we have to make sure that the other side of the connection is fully shutdown
							//before proceeding.
							byte[] buffer = new byte[ 100 ];

							//read all incoming traffic because we can't just shutdown the rec on a non-graceful connection
							//since it will close it right away instead of just shutting down the flow.
							while( m_socket.Receive( buffer, SocketFlags.None ) > 0 )
							{
							}
						}
						catch( Exception )
						{
						}
					}

					// The inner stream is closed only after shutdown and draining.
					m_innerStream.Close();
				}

				// Even on the finalizer path the stream is marked disposed, so a later
				// Dispose(true) does nothing.
				m_innerStream = null;
				m_disposed = true;
			}
		}

		public Stream InnerStream
		{
			get
			{
				return m_innerStream;
			}
		}

		public override bool CanRead
		{
			get
			{
				return m_innerStream.CanRead;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return m_innerStream.CanSeek;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return m_innerStream.CanWrite;
			}
		}

		public override long Length
		{
			get 
			{
				return m_innerStream.Length;
			}
		}

		public override long Position
		{
			get
			{
				return m_innerStream.Position;
			}
			set
			{
				m_innerStream.Position = value;
			}
		}

		public override void Flush()
		{
			m_innerStream.Flush();
		}

		public override long Seek( long offset, SeekOrigin origin )
		{
			return m_innerStream.Seek( offset, origin );
		}

		public override void SetLength( long value )
		{
			m_innerStream.SetLength( value );
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			int readBytes = 0;

			NetworkStream innerNetworkStream = m_innerStream;
			try
			{ 
				readBytes = innerNetworkStream.Read( buffer, offset, count ); 
			}
			catch( IOException ex ) 
			{
				var sockException = ex.InnerException as SocketException;
				// Only these two socket error codes end the read with 0 bytes. Any other
				// exception, or an IOException without a SocketException inside, propagates.
				if( sockException == null || ( sockException.ErrorCode != 10060 && sockException.ErrorCode != 10054 ) )
				{
					throw ex;
				}

				readBytes = 0;
			}

			return readBytes;
		}

		public override void Write( byte[] buffer, int offset, int count )
		{
			m_innerStream.Write( buffer, offset, count );
		}

		public override int ReadByte()
		{
			return m_innerStream.ReadByte();
		}

		public override void WriteByte( byte value )
		{
			m_innerStream.WriteByte( value );
		}

		private FtpEngine m_ftpEngine;
		private FtpDataChannel m_dataChannel;
		private System.Net.Sockets.NetworkStream m_innerStream;
		private bool m_disposed;
		private Socket m_socket;
	}
}
