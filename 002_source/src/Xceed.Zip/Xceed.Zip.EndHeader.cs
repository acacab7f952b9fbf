using System;
using System.IO;
using System.Text;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
	/// <summary>
	/// Holds the end of central directory record and, for large archives, its Zip64 record and
	/// locator. DiskNumber starts at 0xFFFFFFFF, so Zip64Format is true until a disk number is set
	/// or read.
	/// </summary>
	internal sealed class EndHeader
	{
#region Constants
		public const uint Zip64Signature = 0x06064b50; // should always be 0x06064b50 in a Zip64EndHeader structure
		public const uint Zip64LocatorSignature = 0x07064b50; // should always be 0x07064b50 in a Zip64EndLocator structure
		public const uint Signature = 0x06054b50; // should always be 0x06054b50 in an EndHeader structure
#endregion Constants

#region Members
		private long m_currentOffset;
		private uint m_currentDiskNumber = 0xFFFFFFFF;
		private uint m_centralDiskNumber;
		private ulong m_nbCentralOnCurrDisk;
		private ulong m_nbCentralHeaders;
		private ulong m_centralDirSize;
		private long m_centralDirOffset;
		private string m_zipComment = String.Empty;
		private ushort m_zipCommentLength;

		private uint m_zip64EndHeaderDisk;
		private long m_zip64EndHeaderOffset;
#endregion Members

		public EndHeader()
		{
		}

		/// <summary>
		/// Only the archive comment is carried over. Disk numbers, counts and offsets start fresh.
		/// </summary>
		public EndHeader( EndHeader original )
		{
			if( original != null )
			{
				ZipComment = original.ZipComment;
			}
		}

		public EndHeader( BinaryReader reader )
		{
			ReadFromStream( reader );
		}


#region Public Properties

		public uint DiskNumber
		{
			get
			{
				return m_currentDiskNumber;
			}
			set
			{
				m_currentDiskNumber = value;
			}
		}

		public long Offset
		{
			get
			{
				return m_currentOffset;
			}
			set
			{
				m_currentOffset = value;
			}
		}

		public uint CentralDiskNumber
		{
			get
			{
				return m_centralDiskNumber;
			}
			set
			{
				m_centralDiskNumber = value;
			}
		}

		public ulong CentralHeadersCurrentDisk
		{
			get
			{
				return m_nbCentralOnCurrDisk;
			}
			set
			{
				m_nbCentralOnCurrDisk = value;
			}
		}

		public ulong CentralHeadersTotal
		{
			get
			{
				return m_nbCentralHeaders;
			}
			set
			{
				m_nbCentralHeaders = value;
			}
		}

		public ulong CentralDirectorySize
		{
			get
			{
				return m_centralDirSize;
			}
			set
			{
				m_centralDirSize = value;
			}
		}

		public long CentralDirectoryOffset
		{
			get
			{
				return m_centralDirOffset;
			}
			set
			{
				m_centralDirOffset = value;
			}
		}

		public string ZipComment
		{
			get
			{
				return m_zipComment;
			}
			set
			{
				if( value.Length > 65535 ) //0xFFFF
					throw new ArgumentException( "The zip comment can not exceed 65535 characters." );

				// The character check above does not bound the encoded size. A multi-byte Default
				// encoding past 65535 bytes throws OverflowException here.
				m_zipCommentLength = checked((ushort)Encoding.Default.GetByteCount( value ));
				m_zipComment = value;
			}
		}

		public bool Zip64Format
		{
			get
			{
				// Any field at or above its 16-bit or 32-bit limit forces the Zip64 locator and
				// record.
				return ( m_currentDiskNumber >= 0xFFFF || m_centralDiskNumber >= 0xFFFF
					|| m_nbCentralOnCurrDisk >= 0xFFFF || m_nbCentralHeaders >= 0xFFFF
					|| m_centralDirSize >= 0xFFFFFFFF || m_centralDirOffset >= 0xFFFFFFFF );
			}
		}

		public uint Zip64EndHeaderDiskNumber
		{
			get
			{
				return m_zip64EndHeaderDisk;
			}
			set
			{
				m_zip64EndHeaderDisk = value;
			}
		}

		public long Zip64EndHeaderOffset
		{
			get
			{
				return m_zip64EndHeaderOffset;
			}
			set
			{
				m_zip64EndHeaderOffset = value;
			}
		}

#endregion Public Properties

#region ReadFromStream Methods

		/// <summary>
		/// The signature is not read here, so the reader must already be past it. Offset records
		/// the position of the first field.
		/// </summary>
		public void ReadFromStream( BinaryReader reader )
		{
			if( reader == null )
				throw new ArgumentNullException( "reader" );

			m_currentOffset = reader.BaseStream.Position;

			m_currentDiskNumber = reader.ReadUInt16();
			m_centralDiskNumber = reader.ReadUInt16();
			m_nbCentralOnCurrDisk = reader.ReadUInt16();
			m_nbCentralHeaders = reader.ReadUInt16();
			m_centralDirSize = reader.ReadUInt32();
			m_centralDirOffset = reader.ReadUInt32();
			m_zipCommentLength = reader.ReadUInt16();

			// It is possible to have a 0 zip comment length
			if( m_zipCommentLength > 0 )
			{
				byte[] zipcomment = reader.ReadBytes( m_zipCommentLength );

				// ReadBytes returns fewer bytes at end of stream instead of throwing, so the count
				// is checked explicitly.
				if( zipcomment.Length != m_zipCommentLength )
					throw new EndOfStreamException( "Unexpected end of stream while reading an ending header from a zip file." );

				// Zip files are supposed to be compatible with ASCII.
				// Since a new Encoding class was added to .NET, ASCII
				// was left out and never added to this day (2005)
				// which means that ASCII can NOT be set as the default encoding.
				// To correct this problem, I have to use the system's defaut encoding.
				m_zipComment = Encoding.Default.GetString( zipcomment, 0, zipcomment.Length );
			}
		}

		public void ReadZip64EndHeader( BinaryReader reader )
		{
			if( reader == null )
				throw new ArgumentNullException( "reader" );

			m_currentOffset = reader.BaseStream.Position;

			reader.ReadUInt64(); // size of record
			reader.ReadUInt16(); // version made by
			reader.ReadUInt16(); // version needed to extract
			m_currentDiskNumber = reader.ReadUInt32();
			m_centralDiskNumber = reader.ReadUInt32();
			m_nbCentralOnCurrDisk = reader.ReadUInt64();
			m_nbCentralHeaders = reader.ReadUInt64();
			m_centralDirSize = reader.ReadUInt64();
			// An offset above long.MaxValue throws OverflowException rather than wrapping
			// negative.
			m_centralDirOffset = checked((long)reader.ReadUInt64());
		}

		public void ReadZip64EndLocator( BinaryReader reader )
		{
			if( reader == null )
				throw new ArgumentNullException( "reader" );

			m_zip64EndHeaderDisk = reader.ReadUInt32();
			m_zip64EndHeaderOffset = checked((long)reader.ReadUInt64());
			// The locator stores a disk count, which is turned into a zero-based index: 3 -> 2. A
			// count of 0 stays 0 instead of underflowing.
			m_currentDiskNumber = reader.ReadUInt32();

			if( m_currentDiskNumber > 0 )
				m_currentDiskNumber = checked(m_currentDiskNumber - 1);
		}
#endregion ReadFromStream Methods

#region Write / WriteToStream Methods

		public byte[] WriteToStream()
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter( ms );

			try
			{
				if( Zip64Format )
				{
					// In Zip64 form the locator is written before the end record in the same
					// buffer.
					bw.Write( Zip64LocatorSignature );
					bw.Write( Zip64EndHeaderDiskNumber );
					bw.Write( checked((ulong)Zip64EndHeaderOffset) );
					// Stores the index back as a count, mirroring the -1 applied in
					// ReadZip64EndLocator.
					bw.Write( checked(DiskNumber + 1) );
				}

				bw.Write( Signature ); // should always be 0x06054b50 for an EndHeader )

				bw.Write( ItemHeader.SafeUInt16( m_currentDiskNumber ) );
				bw.Write( ItemHeader.SafeUInt16( m_centralDiskNumber ) );
				bw.Write( ItemHeader.SafeUInt16( m_nbCentralOnCurrDisk ) );
				bw.Write( ItemHeader.SafeUInt16( m_nbCentralHeaders ) );
				bw.Write( ItemHeader.SafeUInt32( m_centralDirSize ) );
				bw.Write( ItemHeader.SafeUInt32( m_centralDirOffset ) );
				bw.Write( m_zipCommentLength );

				if( m_zipCommentLength > 0 )
				{
					// Zip files are supposed to be compatible with ASCII.
					// Since a new Encoding class was added to .NET, ASCII
					// was left out and never added to this day (2005)
					// which means that ASCII can NOT be set as the default encoding.
					// To correct this problem, I have to use the system's defaut encoding.
					bw.Write( Encoding.Default.GetBytes( m_zipComment ) );
				}
			}
			finally
			{
				bw.Close();
			}

			// Closing the writer also closes the MemoryStream. ToArray still works on a closed
			// MemoryStream.
			byte[] bytes = ms.ToArray();

			return bytes;
		}

		public void WriteToStream( Stream stream )
		{
			ISpannedStream spannedStream = PassThroughStream.Find<ISpannedStream>( stream );
			if( spannedStream == null )
				throw new ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

			byte[] buffer = WriteToStream();
			// The record is handed to the spanned stream as one buffer in a single WriteNoBreak
			// call.
			spannedStream.WriteNoBreak( stream, buffer, 0, buffer.Length );
		}

		public byte[] WriteZip64EndHeader()
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter( ms );

			try
			{
				bw.Write( Zip64Signature ); // should always be 0x06064b50 for an Zip64EndHeader
				// 44 = 2 + 2 (versions) + 4 + 4 (disks) + 8 + 8 (counts) + 8 (size) + 8 (offset).
				// The signature and this 8-byte size field are not counted.
				bw.Write( (UInt64)44 ); // size of EndHeader64 not counting the Signature (8 bytes + DataSize: should always be 44)
				bw.Write( (UInt16)45 ); // does not have anything to do verion needed to read for archive
				bw.Write( (UInt16)45 ); // does not have anything to do verion needed to read for archive
				bw.Write( DiskNumber );
				bw.Write( CentralDiskNumber );
				bw.Write( CentralHeadersCurrentDisk );
				bw.Write( CentralHeadersTotal );
				bw.Write( CentralDirectorySize );
				bw.Write( checked((UInt64)CentralDirectoryOffset) );
			}
			finally
			{
				bw.Close();
			}

			byte[] bytes = ms.ToArray();

			return bytes;

		}

		public void WriteZip64EndHeader( Stream stream )
		{
			ISpannedStream spannedStream = PassThroughStream.Find<ISpannedStream>( stream );
			if( spannedStream == null )
				throw new ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

			byte[] buffer = WriteZip64EndHeader();
			spannedStream.WriteNoBreak( stream, buffer, 0, buffer.Length );
		}
#endregion
	}
}
