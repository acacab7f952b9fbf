/*
 * Forwards every Stream member to a wrapped stream, so subclasses override only what they change,
 * and exposes that stream as InnerStream. Disposing closes the inner stream unless Transient is
 * set, then drops the reference.
 */
namespace Xceed.Utils.Streams {

	using System;
	using System.IO;

	internal class GenericPassThroughStream : Stream, ITransientStream, IPassThroughStream {

		public GenericPassThroughStream( Stream innerStream ) {
			if( innerStream == null ) {
				throw new ArgumentNullException( "innerStream" );
			}

			m_innerStream = innerStream;
		}

		#region Stream overrides

		public override bool CanRead {
			get {
				return m_innerStream.CanRead;
			}
		}

		public override bool CanSeek {
			get {
				return m_innerStream.CanSeek;
			}
		}

		public override bool CanWrite {
			get {
				return m_innerStream.CanWrite;
			}
		}

		public override long Length {
			get {
				return m_innerStream.Length;
			}
		}

		public override long Position {
			get {
				return m_innerStream.Position;
			}

			set {
				m_innerStream.Position = value;
			}
		}

		public override void Flush() {
			m_innerStream.Flush();
		}

		public override long Seek( long offset, SeekOrigin origin ) {
			return m_innerStream.Seek( offset, origin );
		}

		public override void SetLength( long value ) {
			m_innerStream.SetLength( value );
		}

		public override int Read( byte[] buffer, int offset, int count ) {
			return m_innerStream.Read( buffer, offset, count );
		}

		public override void Write( byte[] buffer, int offset, int count ) {
			m_innerStream.Write( buffer, offset, count );
		}
		#endregion

		#region IPassThroughStream implementation

		public Stream InnerStream {
			get {
				return m_innerStream;
			}
		}

		#endregion

		#region ITransientStream member

		/// <summary>
		/// When true, disposing leaves the inner stream open so its owner can keep using it.
		/// </summary>
		public bool Transient {
			get {
				return m_transient;
			}
			set {
				m_transient = value;
			}
		}
		#endregion

		protected override void Dispose( bool disposing ) {
			if( this.m_innerStream != null ) {
				// With disposing false, only the reference is dropped.
				if( disposing && !m_transient ) {
					m_innerStream.Close();
				}

				// Nulling the field makes a second Dispose do nothing.
				m_innerStream = null;
			}
		}

		private Stream m_innerStream;
		private bool m_transient;
	}
}
