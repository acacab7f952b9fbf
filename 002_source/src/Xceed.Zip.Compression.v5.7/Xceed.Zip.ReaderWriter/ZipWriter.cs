using System;
using System.IO;
using System.Collections.Generic;
using Xceed.Compression;
using Xceed.Utils.Dates;
using Xceed.Utils.Streams;
using Xceed.Utils.Encryption;

namespace Xceed.Zip.ReaderWriter
{
	/// <summary>
	/// A class that creates a zip archive.
	/// </summary>
	public class ZipWriter : IDisposable
	{
		#region Constants

		/// <summary>
		/// 32-bit limit for sizes and offsets; a value at or above it cannot be written without
		/// Zip64.
		/// </summary>
		private const long ZIP64_END_OF_CENTRAL_DIRECTORY_MAX    = 0xFFFFFFFF;
		private const uint ZIP64_END_OF_CENTRAL_DIRECTORY_SIGNATURE = 0x06064b50;
		private const int RAW_ZIP64_END_OF_CENTRAL_DIRECTORY_SIZE = 44;
		/// <summary>
		/// 45 is version 4.5 in the ZIP version encoding, the level tied to Zip64 records.
		/// </summary>
		private const ushort ZIP64_EXTRA_VERSION_MADE_BY = 45;
		private const ushort ZIP64_EXTRA_VERSION_NEEDED_TO_EXTRACT = 45;

		private const uint ZIP64_END_OF_CENTRAL_DIRECTORY_LOCATOR_SIGNATURE = 0x07064b50;
		private const uint ZIP64_END_OF_CENTRAL_DIRECTORY_LOCATOR_DISK_WHERE_START       = 0x00000000;
		private const uint ZIP64_END_OF_CENTRAL_DIRECTORY_LOCATOR_TOTAL_NUMBER_OF_DISKS = 0x00000001;

		private const uint END_OF_CENTRAL_DIRECTORY_SIGNATURE            = 0x06054b50;
		
		private const uint  END_OF_CENTRAL_DIRECTORY_DISK_NUMBER          = 0x00000000;
		private const uint  END_OF_CENTRAL_DIRECTORY_DISK_NUMBER_OF_START = 0x00000000;

		#endregion

		#region Member variables

		private EventHandler<ZipWriterByteProgressionEventArgs> m_ByteProgression;

		private ZipWriterState  m_zipWriterState;
		private Stream   m_originalOutputStream;
		private Stream   m_innerStream;
		private bool     m_closeOutputStream;
		
		private string   m_encryptionPassword;

		private long     m_uncompressedSize;
		private long     m_compressedSize;
		private long     m_streamPositionBeforeCompression;

		private CompressedStream     m_compressedStream;
		private ChecksumStream       m_checksumStream;

		private Stream               m_zipWriterStream;
		private List<ReaderWriterItemInfo> m_itemInfoList;

		//Used when saving a Zip
		private long                     m_centralDirectoryOffset;
		private long                     m_centralDirectorySize;

		private ZipItemLocalHeader	     m_currentZipItemLocalHeader;
		private ReaderWriterItemInfo             m_currentItemInfo;
		
		private bool                     m_zipFileClosed;
		private bool                     m_allowZip64;
		private bool                     m_allowUncompressedData;
		private TextEncoding             m_textEncoding;

		private IAesAlgorithmManager     m_aesAlgorithmManager;
		private Rfc2898DeriveBytesManager m_rfc2898DeriveBytesManager;

		private bool                     m_useLocalMachineOEMCodePageForFilenames;
		private byte                     m_unknownCharacterFallbackConversion;

		#endregion
        
		#region Events

		/// <summary>
		/// An event raised as bytes are progressing while writing an item's data.
		/// </summary>
		public event EventHandler<ZipWriterByteProgressionEventArgs> ByteProgression
		{
			// Lock-free subscribe: if another thread changes the delegate between the read and the
			// exchange, the exchange fails and the combine is retried on the new value.
			add
			{
				System.Delegate eventDelegate, oldEvent;
				do
				{
					oldEvent = m_ByteProgression;
					eventDelegate = System.Delegate.Combine( oldEvent, value );
				}
				while( System.Threading.Interlocked.CompareExchange<EventHandler<ZipWriterByteProgressionEventArgs>>
						( ref m_ByteProgression, (EventHandler<ZipWriterByteProgressionEventArgs>)eventDelegate, (EventHandler<ZipWriterByteProgressionEventArgs>)oldEvent ) != oldEvent );
			}
			// Same retry loop as add, so a concurrent add or remove is never lost.
			remove
			{
				System.Delegate eventDelegate, oldEvent;
				do
				{
					oldEvent = m_ByteProgression;
					eventDelegate = System.Delegate.Remove( oldEvent, value );
				}
				while( System.Threading.Interlocked.CompareExchange<EventHandler<ZipWriterByteProgressionEventArgs>>
						( ref m_ByteProgression, (EventHandler<ZipWriterByteProgressionEventArgs>)eventDelegate, (EventHandler<ZipWriterByteProgressionEventArgs>)oldEvent ) != oldEvent );

			}
		}

		#endregion

		#region Constructors / Destructor / Dispose()

		/// <summary>
		/// Constructs an instance of the <see cref="ZipWriter"/> class.
		/// </summary>
		/// <param name="outputStream">The stream output where to write the created archive.</param>
		public ZipWriter( Stream outputStream ): this( outputStream, false, false )
		{
		}

		/// <summary>
		/// Constructs an instance of the <see cref="ZipWriter"/> class.
		/// </summary>
		/// <param name="outputStream">
		/// A writable stream of the created archive.
		/// </param>
		/// <param name="allowZip64Extensions">Allows the zip to have the zip64 extensions.</param>
		public ZipWriter( Stream outputStream, bool allowZip64Extensions ):
			this(  outputStream, allowZip64Extensions, false )
		{
		}

		/// <summary>
		/// Constructs an instance of the <see cref="ZipWriter"/> class.
		/// </summary>
		/// <param name="outputStream">The stream where to write the created archive.</param>
		/// <param name="allowZip64Extensions">Allows the zip to have the Zip64 extensions.</param>
		/// <param name="allowOutputStreamClosure">Allows the outputStream to be closed when the ZipWriter is closed or dispose.</param>
		public ZipWriter( Stream outputStream, bool allowZip64Extensions, bool allowOutputStreamClosure )
		{
			if( outputStream == null )
				throw new ArgumentNullException( "innerStream" );

			Licenser.VerifyLicense();

			m_originalOutputStream = outputStream;

			// Offsets for local headers and the central directory are read from Position later, so
			// a stream that cannot seek, or Stream.Null, is wrapped before any byte is written.
			if( !outputStream.CanSeek || outputStream.Equals( Stream.Null ) )
				outputStream = new Xceed.Utils.Streams.PositionedStream( outputStream );

			m_innerStream = outputStream;
			m_itemInfoList = new List<ReaderWriterItemInfo>();
			
         m_uncompressedSize       = 0;
         m_centralDirectorySize   = 0;

			m_zipWriterState = ZipWriterState.ACQUIRE_LOCAL_HEADER;
			m_allowZip64 = allowZip64Extensions;
			m_closeOutputStream = allowOutputStreamClosure;
			
			m_rfc2898DeriveBytesManager = new Rfc2898DeriveBytesManager();
			
			m_textData = new ItemHeader.TransientData();

			// Headers are built in this fixed 64 KB buffer and copied out. The MemoryStream is
			// marked publicly visible so GetBuffer works, and it cannot grow, so a single header
			// over 65536 bytes throws NotSupportedException.
			byte[] temporaryBuffer = new byte[ 4096 * 16 ];
			MemoryStream memoryStream = new MemoryStream( temporaryBuffer, 0, temporaryBuffer.Length, true, true );
			m_headerWriter = new BinaryWriter( memoryStream, System.Text.Encoding.UTF8 );
		}

		/// <summary>
		/// Destructor for the ZipWriter class.
		/// </summary>
		~ZipWriter()
		{
			Dispose( false );
		}

		/// <summary>
		/// Disposes of all resources (other than memory) used by the
		/// <see cref="Xceed.Zip.ReaderWriter.ZipWriter"/>.
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
			System.GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Finalizes this zip file by writing the central directory and end sections.
		/// </summary>
		/// <param name="explicitDispose">Method called explicitly or by the GC.</param>
		protected virtual void Dispose( Boolean explicitDispose )
		{
			// A null item list marks the writer as disposed, so a second Dispose does nothing.
			if( m_itemInfoList != null )
			{
				// Only an explicit dispose completes the archive and may close the output; the
				// finalizer path just drops references, leaving the archive unfinished.
				if( explicitDispose )
				{
					try
					{
						// A no-op if CloseZipFile already ran.
						this.CloseZipFile();
					}
					// Since this is an explicit dispose, we should catch all exceptions
                    catch
					{
					}

					if( m_closeOutputStream )
					{
						try
						{
							if( m_innerStream != null )
								m_innerStream.Close();

                        }
						// Since this is an explicit dispose, we should catch all exceptions
                        catch
						{
						}
					}
				}

				m_zipWriterStream = null;
				m_compressedStream = null;
				m_checksumStream = null;
				m_currentZipItemLocalHeader = null;
				m_currentItemInfo = null;
				m_encryptionPassword = null;

				m_itemInfoList = null;
			}
		}

		#endregion

		#region Public Properties

		public Stream OutputStream
		{
			get
			{
				return m_originalOutputStream;
			}
		}

		public bool AllowOutputStreamClosure
		{
			get
			{
				return m_closeOutputStream;
			}
			set
			{
				m_closeOutputStream = value;
			}
		}

		/// <summary>
		/// Gets a value that indicates whether writing Zip64 extensions are allowed.
		/// </summary>
		public bool AllowZip64Extensions
		{
			get
			{
				return m_allowZip64;
			}
		}

		public IAesAlgorithmManager AesAlgorithmManager
		{
			get
			{
				return m_aesAlgorithmManager;
			}
			set
			{
				m_aesAlgorithmManager = value;
			}

		}

		/// <summary>
		/// Gets or sets a value that indicates whether uncompressed or unencrypted item data is allowed.
		/// </summary>
		public bool AllowUncompressedData
		{
			get
			{
				return m_allowUncompressedData;
			}
			set
			{
				m_allowUncompressedData = value;
			}
		}
        
		public TextEncoding TextEncoding
		{
			get
			{
				return m_textEncoding;
			}
			set
			{
				m_textEncoding = value;
			}
		}

		public bool UseLocalMachineOEMCodePageForFilenames
		{
			get
			{
				return m_useLocalMachineOEMCodePageForFilenames;
			}
			set
			{
				m_useLocalMachineOEMCodePageForFilenames = value;
			}
		}

		public byte UnknownCharacterFallbackConversion
		{
			get
			{
				return m_unknownCharacterFallbackConversion;
			}
			set
			{
				m_unknownCharacterFallbackConversion = value;
			}
		}

		#endregion

		#region ZipWriter Public Methods

		/// <summary>
		/// Provides a novel way to write item headers and data in the created zip file.
		/// </summary>
		/// <param name="zipItemLocalHeader">
		/// A <see cref="Xceed.Zip.ReaderWriter.ZipItemLocalHeader"/> instance used to write an item.
		/// </param>
		public void WriteItemLocalHeader( ZipItemLocalHeader zipItemLocalHeader )
		{
			// A header was accepted but no data was written, because zero-length or null data
			// never leaves this state. The item is emitted as an empty stored entry with zero
			// sizes and CRC, at the current position.
			if( m_zipWriterState == ZipWriterState.WRITE_LOCAL_HEADER )
			{
				m_currentItemInfo.Streaming                              = false;
				m_currentItemInfo.HasZip64ExtraHeader                    = false;
				m_currentItemInfo.Encrypted                              = false;
				m_currentItemInfo.HasDescriptorHeader                    = false;
				m_currentItemInfo.CompressionMethod                      = ZipCompressionMethod.Stored;
				m_currentItemInfo.CompressionLevel                       = CompressionLevel.Normal;
				m_currentItemInfo.Crc32                                  = 0;
				m_currentItemInfo.CompressedSize                         = 0;
                m_currentItemInfo.UncompressedSize                       = 0;
				m_currentItemInfo.LocalHeaderOffset                      = m_innerStream.Position;
            
				try
				{
				
					MemoryStream memoryStream = (MemoryStream)m_headerWriter.BaseStream;
					long currentPosition = memoryStream.Position;
					m_currentItemInfo.WriteLocalHeader( m_headerWriter, m_textData, ReaderWriterItemInfo.AvailableExtraHeaders );
					
					byte[] buffer = memoryStream.GetBuffer();
					int length = checked( (int)( memoryStream.Position - currentPosition ) );
					m_innerStream.Write( buffer, 0, length );
				}
				finally
				{
					Stream stream = (Stream)m_headerWriter.BaseStream;
					stream.Position = 0;
				}
				AddItem( m_currentItemInfo );
				m_zipWriterState = ZipWriterState.ACQUIRE_LOCAL_HEADER;
			}

			else if( m_zipWriterState == ZipWriterState.WRITE_DATA )
			{
				m_zipWriterState = ZipWriterState.WRITE_DATA_DESCRIPTOR;
				this.WriteItemDataDescriptor( m_currentItemInfo );
				m_zipWriterState = ZipWriterState.ACQUIRE_LOCAL_HEADER;
			}

			//if parameter was null, we're done.
			if( zipItemLocalHeader == null )
				return;

			// Checked after the pending item is flushed, so a call after CloseZipFile still throws
			// here.
			if( m_zipWriterState == ZipWriterState.WRITE_CENTRAL_DIRECTORY )
				throw new InvalidOperationException( "The Zip file has been completed. No new items can be added." ); 

			m_compressionMethod = zipItemLocalHeader.CompressionMethod;
			m_compressionLevel  = zipItemLocalHeader.CompressionLevel;
			m_encryptionMethod  = zipItemLocalHeader.EncryptionMethod;
			m_encryptionPassword = zipItemLocalHeader.EncryptionPassword;
			
			// WillUseCompression may adjust method and level through the refs. When it reports no
			// compression and raw data is not allowed, data still goes through a Deflate stream at
			// level None.
			if( !CompressedStream.WillUseCompression( ref m_compressionMethod, ref m_compressionLevel ) && !m_allowUncompressedData )
			{
				m_compressionMethod = CompressionMethod.Deflated;
				m_compressionLevel = CompressionLevel.None;
			}

			if( string.IsNullOrEmpty( zipItemLocalHeader.FileName ) )
				throw new ArgumentNullException( "FileName can't be null or empty." );

			m_currentZipItemLocalHeader = zipItemLocalHeader;
			m_currentItemInfo = new ReaderWriterItemInfo( zipItemLocalHeader );
			
			// Every item gets the Zip64 extra header whenever Zip64 is allowed, whatever its size.
			m_currentItemInfo.HasZip64ExtraHeader = m_allowZip64;
			// These settings are copied per item when its header is taken, so changing the
			// properties affects only later items.
			m_currentItemInfo.LanguageEncoding = ( m_textEncoding == TextEncoding.Unicode );
			m_currentItemInfo.FileComment = zipItemLocalHeader.Comment;
			m_currentItemInfo.IsFolder = zipItemLocalHeader.IsFolder;
			m_currentItemInfo.LastModifiedDateTime = zipItemLocalHeader.LastWriteDateTime;

			m_currentItemInfo.UseLocalMachineOEMCodePageForFilenames = m_useLocalMachineOEMCodePageForFilenames;
			m_currentItemInfo.UnknownCharacterFallbackConversion = m_unknownCharacterFallbackConversion;
			
			// Stored data keeps its length, so both sizes are preset from the header; a null size
			// gives 0.
			if( m_compressionMethod == CompressionMethod.Stored )
			{
				System.Nullable<long> uncompressedSize = zipItemLocalHeader.UncompressedSize;
				m_currentItemInfo.CompressedSize = m_currentItemInfo.UncompressedSize = uncompressedSize.GetValueOrDefault();
				zipItemLocalHeader.UncompressedSize = null;
			}

			m_compressedSize = 0;
			m_uncompressedSize = 0;
            m_currentItemInfo.CompressionLevel = m_compressionLevel;

			if( !string.IsNullOrEmpty( m_encryptionPassword ) )
			{
				m_currentItemInfo.Encrypted = true;
			}

			m_currentItemInfo.EncryptionMethod = m_encryptionMethod;

			switch( m_compressionMethod )
			{
				case CompressionMethod.BWT:
				{
					m_currentItemInfo.CompressionMethod = ZipCompressionMethod.BWT;
					break;
				}
				case CompressionMethod.BZip2:
				{
					m_currentItemInfo.CompressionMethod = ZipCompressionMethod.BZip2;
					break;
				}
				case CompressionMethod.PPMd:
				{
					m_currentItemInfo.CompressionMethod = ZipCompressionMethod.PPMd;
					break;
				}
				case CompressionMethod.Deflated:
				{
					m_currentItemInfo.CompressionMethod = ZipCompressionMethod.Deflated;
					break;
				}
				case CompressionMethod.Deflated64:
				{
					m_currentItemInfo.CompressionMethod = ZipCompressionMethod.Deflated64;
					break;
				}
				case CompressionMethod.Stored:
				{
					m_currentItemInfo.CompressionMethod = ZipCompressionMethod.Stored;
					break;
				}
				case CompressionMethod.LZMA:
				{
					m_currentItemInfo.CompressionMethod = ZipCompressionMethod.LZMA;
					// Matches the EndMarker header type used for the LZMA compressor in
					// InitializeZipWriter.
					m_currentItemInfo.UsesLZMAEndOfStreamMarker = true;
					break;
				}
				default:
				{
					// Enum.GetName returns null for an undefined value, so the message falls back
					// to the numeric text.
					string value = null;
					value = Enum.GetName( typeof( CompressionMethod ), m_compressionMethod );
					string msg = string.Format( "Compression method '{0}' is not supported by '{1}'", ( value ?? m_compressionMethod.ToString() ), this.GetType() );
					throw new ZipWriterException( msg );
				}
			}

			// The local header is not written yet; it goes out with the first data bytes, or as an
			// empty entry on the next header or close.
			m_zipWriterState = ZipWriterState.WRITE_LOCAL_HEADER;
		}

		public Stream GetItemDataStream()
		{
			ItemDataStreamWriter result = new ItemDataStreamWriter( this );
			return result;
		}
		/// <summary>
		/// Provides a novel way to write item headers and data in the created zip file.
		/// </summary>
		/// <param name="itemData">A stream that contain data to write to a zip item.</param>
		/// <returns>The total number of bytes that were written.</returns>
		public long WriteItemData( Stream itemData )
		{
			return this.WriteItemData( itemData, 8192 );
		}

		/// <summary>
		/// Provides a novel way to write item headers and data in the created zip file.
		/// </summary>
		/// <param name="itemData">A stream that contain data to write to a zip item.</param>
		/// <param name="bufferSize">Specifies the size of the buffer to be used.</param>
		/// <returns>The total number of bytes that were written.</returns>
		public long WriteItemData( Stream itemData, int bufferSize )
		{
			// A zero size makes every Read return 0, so nothing is written; a negative size throws
			// when the array is allocated.
			byte[] buffer = new byte[ bufferSize ];

			return this.WriteItemData( itemData, buffer, 0, buffer.Length );
		}

		/// <summary>
		/// Provides a novel way to write item headers and data in the created zip file.
		/// </summary>
		/// <param name="itemData">A stream that contain data to write to a zip item.</param>
		/// <param name="buffer">
		/// Specifies a buffer in which data is copied from <paramref name="itemData"/>.
		/// </param>
		/// <returns>The total number of bytes that were written.</returns>
		public long WriteItemData( Stream itemData, byte[] buffer )
		{
			// A null buffer falls back to a new 8192-byte buffer.
			if( buffer != null )
				return this.WriteItemData( itemData, buffer, 0, buffer.Length );
			else
				return this.WriteItemData( itemData );
		}

		/// <summary>
		/// Provides a novel way to write item headers and data in the created zip file.
		/// </summary>
		/// <param name="itemData">A stream that contain data to write to a zip item.</param>
		/// <param name="buffer">
		/// Specifies a buffer in which data is copied from <paramref name="itemData"/>.
		/// </param>
		/// <param name="offset">
		/// The byte offset in <paramref name="buffer"/> at which to begin writing.
		/// </param>
		/// <param name="count">The size of the buffer.</param>
		/// <returns>The total number of bytes that were written.</returns>
		public long WriteItemData( Stream itemData, byte[] buffer, int offset, int count )
		{
			int iRead;
			long totalWritten = 0;

			// Reads until the source reports end of stream; each chunk goes through the byte
			// overload, so progress is raised per chunk.
			while( ( iRead = itemData.Read( buffer, offset, count ) ) > 0 )
			{
				this.WriteItemData( buffer, offset, iRead );
				totalWritten = checked( totalWritten + (long)iRead );
			}

			return totalWritten;
		}

		/// <summary>
		/// Convenience implementation that writes all the data.
		/// </summary>
		/// <param name="itemData">All the data available.</param>
		public void WriteItemData( byte[] itemData )
		{
			WriteItemData( itemData, 0, itemData.Length );
		}

		/// <summary>
		/// Provides a novel way to write item headers and data in the created zip file.
		/// </summary>
		/// <param name="buffer">The block of data to write.</param>
		/// <param name="offset">
		/// The byte offset in <paramref name="buffer"/> at which to begin writing.
		/// </param>
		/// <param name="count">The size of the buffer.</param>
		public void WriteItemData( byte[] buffer, int offset, int count )
		{
			// Empty input returns before the local header is written, so an item that only ever
			// receives empty writes stays in WRITE_LOCAL_HEADER.
			if( ( buffer == null ) || ( count <= 0 ) )
				return;

			if( m_currentItemInfo.IsFolder )
				throw new ZipWriterException( "A folder item cannot have any data." );
			
			if( m_zipWriterState == ZipWriterState.WRITE_LOCAL_HEADER )
			{
				// Flushed first so Position reflects every byte already handed to the output.
				m_innerStream.Flush();
				
				m_currentItemInfo.LocalHeaderOffset = m_innerStream.Position;
				try
				{
				
					MemoryStream memoryStream = (MemoryStream)m_headerWriter.BaseStream;
					long currentPosition = memoryStream.Position;
				
					m_currentItemInfo.WriteLocalHeader( m_headerWriter, m_textData, ReaderWriterItemInfo.AvailableExtraHeaders );
					
					byte[] bufferHeader = memoryStream.GetBuffer();
					int length = checked( (int)( memoryStream.Position - currentPosition ) );
					m_innerStream.Write( bufferHeader, 0, length );
				}
				finally
				{
					Stream stream = (Stream)m_headerWriter.BaseStream;
					stream.Position = 0;
				}
				AddItem( m_currentItemInfo );
				// Everything written from here until the data streams are closed counts as
				// compressed size, including any encryption header.
				m_streamPositionBeforeCompression = m_innerStream.Position;
				InitializeZipWriter( m_currentItemInfo );

				m_zipWriterState = ZipWriterState.WRITE_DATA;
			}

			if( m_zipWriterState != ZipWriterState.WRITE_DATA )
				throw new InvalidOperationException( "You must call WriteItemLocalHeader() before calling WriteItemData()." );

			// count is positive here, so the uint cast keeps its value; the checked sum throws
			// OverflowException instead of wrapping.
			m_uncompressedSize = checked( m_uncompressedSize + unchecked( (long)( uint )count ) );

			m_zipWriterStream.Write( buffer, offset, count );

			// The event receives the running uncompressed total for the current item, not the size
			// of this chunk.
			this.OnByteProgression( m_uncompressedSize );
		}

		/// <summary>
		/// Finalizes <see cref="Xceed.Zip.ReaderWriter.ZipWriter"/> once output is complete.
		/// </summary>
		public void CloseZipFile()
		{
			this.CloseZipFile( null );
		}

		/// <summary>
		/// Finalizes <see cref="Xceed.Zip.ReaderWriter.ZipWriter"/> once output is complete.
		/// </summary>
		/// <param name="endHeader">
		/// A <see cref="Xceed.Zip.ReaderWriter.ZipEndHeader"/> instance member.
		/// </param>
		public void CloseZipFile( ZipEndHeader endHeader )
		{
			if( m_zipFileClosed )
				return;

			if( endHeader == null )
				endHeader = new ZipEndHeader();

			// Finishes the pending item before the state switch, so no further headers are
			// accepted.
			this.WriteItemLocalHeader( null );
			m_zipWriterState = ZipWriterState.WRITE_CENTRAL_DIRECTORY;
			this.WriteCentralHeader();

			// Order matters: the Zip64 record comes first, the locator needs that record's offset,
			// and the classic end record must be last in the file.
			if( m_allowZip64 )
			{
				//Write the Zip64 end of central directory
				ulong zip64EndHeaderOffset = this.WriteZip64EndHeader();

				//Write the Zip64 end of central directory locator
				this.WriteZip64EndHeaderLocator( zip64EndHeaderOffset );
			}

			//Write the regular end of central directory
			this.WriteZipEndHeader( endHeader );

			this.CloseInnerStreams();

			// Cleared only after the end records, which take their entry counts from this list.
			m_itemInfoList.Clear();
			m_zipFileClosed = true;
		}

		#endregion

		#region Helper methods

		internal void CloseInnerStreams()
		{
			// Closes only the item data chain; the output stream is flushed here and closed only
			// by Dispose when AllowOutputStreamClosure is set.
			try
			{
				if( m_zipWriterStream != null )
					m_zipWriterStream.Close();

            }
			// We expect to find already closed streams here. Just go on closing inner streams
            catch
			{
			}

			m_zipWriterStream = null;
			m_compressedStream = null;
			m_checksumStream = null;
			
			try
			{
				if( m_innerStream != null )
					m_innerStream.Flush();
			}
			// This stream could be already disposed. No need to flush in this case.
            catch
			{
			}
		}

		internal void InitializeZipWriter( ReaderWriterItemInfo itemInfo )
		{
			// The chain built below is writer, CRC, compressor, optional encryption, then output,
			// so encryption is applied to compressed bytes and the CRC covers uncompressed bytes.
			Stream innerStream = new TransientStream( m_innerStream );

			// Same condition that set Encrypted in WriteItemLocalHeader, so the flag and the
			// actual encryption agree.
			if( !string.IsNullOrEmpty( m_encryptionPassword ) )
			{
				switch( itemInfo.EncryptionMethod )
				{
					case EncryptionMethod.Compatible:
					{
						ushort dosDate = 0;
						ushort dosTime = 0;
						Dates.ToDosDateTime( itemInfo.LastModifiedDateTime, out dosDate, out dosTime );

						innerStream = new ZCryptStream( innerStream, m_encryptionPassword, dosTime, true, true );
						break;
					}
					case EncryptionMethod.WinZipAes:
					{
						innerStream = new AesEncryptionStream( innerStream, m_aesAlgorithmManager, m_rfc2898DeriveBytesManager, m_encryptionPassword, itemInfo.EncryptionStrength, true );
						break;
					}
					default:
					{
						string value = null;
						value = Enum.GetName( typeof( EncryptionMethod ), itemInfo.EncryptionMethod );
						string msg = string.Format( "Encryption method '{0}' is not supported by '{1}'", ( value ?? itemInfo.EncryptionMethod.ToString() ), this.GetType() );
						throw new ZipWriterException( msg );
					}
				}
			}

			if( m_compressionMethod == CompressionMethod.LZMA )
			{
				m_compressedStream = new CompressedStream( innerStream, CompressorFactory.CreateLzmaCompressor( m_compressionLevel, Xceed.Compression.LZMA.LZMAHeaderType.EndMarker ) );
			}
			else
			{
				m_compressedStream = new CompressedStream( innerStream, m_compressionMethod, m_compressionLevel );
			}

			// WinZip AES gets no CRC stream, so WriteItemDataDescriptor leaves Crc32 as it is for
			// those items.
			if( itemInfo.Encrypted && ( itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes ) )
			{
				m_checksumStream = null;
				m_zipWriterStream = m_compressedStream;
			}
			else
			{
				m_checksumStream   = new ChecksumStream( m_compressedStream, ChecksumType.CRC32 );
				m_zipWriterStream  = m_checksumStream;
			}
		}

		internal void WriteItemDataDescriptor( ReaderWriterItemInfo itemInfo )
		{
			//End compression
			m_zipWriterStream.Close();
			m_zipWriterStream = null;

			//And get compressed sizte
			m_compressedSize = checked( m_innerStream.Position - m_streamPositionBeforeCompression );

			itemInfo.CompressedSize = m_compressedSize;
			itemInfo.UncompressedSize = m_uncompressedSize;

			if( m_checksumStream != null )
				itemInfo.Crc32 = (uint)m_checksumStream.Checksum;

			m_zipWriterState = ZipWriterState.WRITE_DATA_DESCRIPTOR;
			if( !m_allowZip64 )
			{
				// 0xFFFFFFFF cannot appear as a real 32-bit size or offset, so a value equal to it
				// also needs Zip64. This check runs after the item data has already been written.
				if( ( itemInfo.CompressedSize >= ZIP64_END_OF_CENTRAL_DIRECTORY_MAX ) ||
					( itemInfo.UncompressedSize >= ZIP64_END_OF_CENTRAL_DIRECTORY_MAX ) ||
					( itemInfo.LocalHeaderOffset >= ZIP64_END_OF_CENTRAL_DIRECTORY_MAX ) )
				{
					string msg =
						string.Format( "The current item requires the Zip64 format extensions but they have been disabled. C:{0, 0:X8}, " +
						"U:{1, 0:X8}, O:{2, 0:X8}", itemInfo.CompressedSize, itemInfo.UncompressedSize,
						itemInfo.LocalHeaderOffset );

					throw new ZipWriterException( msg );
				}
			}
            
			byte[] buffer = itemInfo.WriteDescriptorHeader();
			m_innerStream.Write( buffer, 0, buffer.Length );
		}

		internal void WriteCentralHeader()
		{
			//Save position for latter use.
			m_centralDirectoryOffset = m_innerStream.Position;
			m_centralDirectorySize = 0;
			
			if( !m_allowZip64 )
			{
				// The offset is checked before writing and the size after, since the size is known
				// only once every header is written.
				if( m_centralDirectoryOffset >= ZIP64_END_OF_CENTRAL_DIRECTORY_MAX )
				{
					string msg =
						string.Format( "The archive's central directory location requires the Zip64 format extensions but they have been disabled. O:{0, 0:X8}", m_centralDirectoryOffset );

					throw new ZipWriterException( msg );
				}
			}

			foreach( ReaderWriterItemInfo item in m_itemInfoList )
			{
				try
				{
					MemoryStream memoryStream = (MemoryStream)m_headerWriter.BaseStream;
					long currentPosition = memoryStream.Position;
					
					item.WriteCentralHeader( m_headerWriter, m_textData, ReaderWriterItemInfo.AvailableExtraHeaders );
					
					byte[] buffer = memoryStream.GetBuffer();
					int length = checked( (int)( memoryStream.Position - currentPosition ) );
					m_innerStream.Write( buffer, 0, length );
					// Accumulated per header so the end records can state the directory size.
					m_centralDirectorySize = checked( m_centralDirectorySize + length );
				}
				catch( Exception exc )
				{
					// Any failure, including an oversized header or an int overflow, is reported
					// as a ZipWriterException with the cause attached.
					throw new ZipWriterException( "Error while writing central header.", exc );
				}
				finally
				{
					Stream stream = (Stream)m_headerWriter.BaseStream;
					stream.Position = 0;
				}
			}

			if( !m_allowZip64 )
			{
				if( m_centralDirectorySize >= ZIP64_END_OF_CENTRAL_DIRECTORY_MAX )
				{
					string msg =
						string.Format( "The archive's central directory size requires the Zip64 format extensions but they have been disabled. S:{0, 0:X8}", m_centralDirectorySize );

					throw new ZipWriterException( msg );
				}
			}
		}
		internal void WriteZip64EndHeaderLocator( ulong zip64EndHeaderOffset )
		{
			byte[] buffer = null;

			using( var memoryStream = new System.IO.MemoryStream() )
			{
				var zip64EndCentralDirectoryLocatorWriter = new System.IO.BinaryWriter( memoryStream );

				try
				{
					//Write the signature;
					zip64EndCentralDirectoryLocatorWriter.Write( ZIP64_END_OF_CENTRAL_DIRECTORY_LOCATOR_SIGNATURE );

					//Write the disk number where the zip64 "end of central dir" starts;
					zip64EndCentralDirectoryLocatorWriter.Write( ZIP64_END_OF_CENTRAL_DIRECTORY_LOCATOR_DISK_WHERE_START );

					//Write the offset where the zip64 "end of central dir" starts;
					zip64EndCentralDirectoryLocatorWriter.Write( zip64EndHeaderOffset );

					//Write the total number of disks
					zip64EndCentralDirectoryLocatorWriter.Write( ZIP64_END_OF_CENTRAL_DIRECTORY_LOCATOR_TOTAL_NUMBER_OF_DISKS );
				}
				finally
				{
					zip64EndCentralDirectoryLocatorWriter.Close();
				}

				buffer = memoryStream.ToArray();
			}
			m_innerStream.Write( buffer, 0, buffer.Length );
		}

		internal ulong WriteZip64EndHeader()
		{
			byte[] buffer = null;
			ulong result = 0;

			using( var memoryStream = new System.IO.MemoryStream() )
			{
				var zip64EndCentralDirectoryWriter = new System.IO.BinaryWriter( memoryStream );

				try
				{
					// Captured before writing so it is this record's own offset, which the locator
					// needs.
					result = checked( (ulong)m_innerStream.Position );

					//Write the signature;
					zip64EndCentralDirectoryWriter.Write( ZIP64_END_OF_CENTRAL_DIRECTORY_SIGNATURE );

					//Write the size of this header;
					//Size of remaining record (8 bytes)
					zip64EndCentralDirectoryWriter.Write( (ulong)RAW_ZIP64_END_OF_CENTRAL_DIRECTORY_SIZE );

					//Write the version made by;
					zip64EndCentralDirectoryWriter.Write( ZIP64_EXTRA_VERSION_MADE_BY );

					//Write the version needed to extract
					zip64EndCentralDirectoryWriter.Write( ZIP64_EXTRA_VERSION_NEEDED_TO_EXTRACT );

					//Write the disk that contains the current zip
					zip64EndCentralDirectoryWriter.Write( END_OF_CENTRAL_DIRECTORY_DISK_NUMBER );

					//Write the disk number that contains the begining of the zip
					zip64EndCentralDirectoryWriter.Write( END_OF_CENTRAL_DIRECTORY_DISK_NUMBER_OF_START );

					//Write the total number of disks entries on this disk
					zip64EndCentralDirectoryWriter.Write( checked( (ulong)m_itemInfoList.Count ) );

					//Write the total number of disks entries in the zip
					zip64EndCentralDirectoryWriter.Write( checked( (ulong)m_itemInfoList.Count ) );

					//Write the central directory size
					zip64EndCentralDirectoryWriter.Write( checked( (ulong)m_centralDirectorySize ) );

					//Write the offset of the central directory
					zip64EndCentralDirectoryWriter.Write( checked( (ulong)m_centralDirectoryOffset ) );
				}
				finally
				{
					zip64EndCentralDirectoryWriter.Close();
				}

				buffer = memoryStream.ToArray();
			}
			m_innerStream.Write( buffer, 0, buffer.Length );
			return result;
		}

		internal void WriteZipEndHeader( ZipEndHeader endHeader )
		{
			byte[] buffer = null;
			
			using( var memoryStream = new System.IO.MemoryStream() )
			{
				var endCentralDirectoryWriter = new System.IO.BinaryWriter( memoryStream );

				try
				{
					//Write the signature;
					endCentralDirectoryWriter.Write( END_OF_CENTRAL_DIRECTORY_SIGNATURE );
					
					//Write the disk number;
					endCentralDirectoryWriter.Write( (ushort)END_OF_CENTRAL_DIRECTORY_DISK_NUMBER );
					
					//Write the disk number of start;
					endCentralDirectoryWriter.Write( (ushort)END_OF_CENTRAL_DIRECTORY_DISK_NUMBER_OF_START );
					
					//Write the number of elements in the central directory
					endCentralDirectoryWriter.Write( ItemHeader.SafeUInt16( m_itemInfoList.Count ) );
					
					//Write the number of elements in the by this disk
					endCentralDirectoryWriter.Write( ItemHeader.SafeUInt16( m_itemInfoList.Count ) );
					
					//Write the central directory size
					endCentralDirectoryWriter.Write( ItemHeader.SafeUInt32( m_centralDirectorySize ) );

					//Write the offset of the central directory
					endCentralDirectoryWriter.Write( ItemHeader.SafeUInt32( m_centralDirectoryOffset ) );

					//Write the ZipComment Length
					endCentralDirectoryWriter.Write( endHeader.m_zipCommentLength );

					if( endHeader.m_zipCommentLength > 0 )
					{
						System.Text.Encoding enc =  System.Text.Encoding.Default;
						endCentralDirectoryWriter.Write( enc.GetBytes(endHeader.m_zipComment) );
					}
				}
				finally
				{
					endCentralDirectoryWriter.Close();
				}

				buffer = memoryStream.ToArray();
			}
			m_innerStream.Write( buffer, 0, buffer.Length );

			m_currentItemInfo = null;
		}

		internal void OnByteProgression( long totalProcessed )
		{
			if( m_ByteProgression != null )
			{
				ZipWriterByteProgressionEventArgs eventArg = new ZipWriterByteProgressionEventArgs( m_currentZipItemLocalHeader, totalProcessed );
				m_ByteProgression( this, eventArg );
				eventArg = null;
			}
		}

		private void AddItem( ReaderWriterItemInfo item )
		{
			m_itemInfoList.Add( item );
			
			// 0xFFFF is reserved in the 16-bit entry count, so 65535 entries already need Zip64.
			if( !m_allowZip64 && ( m_itemInfoList.Count >= UInt16.MaxValue ) )
			{
				string msg =
					string.Format( "The number of items in the archive requires the Zip64 format extensions but they have been disabled. C:{0, 0:X8}",
					              m_itemInfoList.Count );

				throw new ZipWriterException( msg );
			}
		}
		#endregion
		#region Private Vars
		private CompressionMethod m_compressionMethod = CompressionMethod.Deflated64;
		private CompressionLevel m_compressionLevel = CompressionLevel.Normal;
		private EncryptionMethod m_encryptionMethod = EncryptionMethod.Compatible;
		private ItemHeader.TransientData m_textData;
		private BinaryWriter m_headerWriter;
		#endregion
	}

	/// <summary>
	/// A class used in event handling defining a
	/// <see cref="Xceed.Zip.ReaderWriter.ZipWriter"/> byte progression event (
	/// <see cref="Xceed.Zip.ReaderWriter.ZipWriter.ByteProgression ByteProgression"/>).
	/// </summary>
	public class ZipWriterByteProgressionEventArgs : EventArgs
	{
		#region Member variables

		private long   m_bytesProcessed;
		private ZipItemLocalHeader m_zipItemLocalHeader;

		#endregion

		#region Constructors

		/// <summary>
		/// Constructs an instance of the 
		/// <see cref="Xceed.Zip.ReaderWriter.ZipWriterByteProgressionEventArgs"/> class.
		/// </summary>
		/// <param name="zipItemLocalHeader">
		/// A <see cref="Xceed.Zip.ReaderWriter.ZipItemLocalHeader"/> instance that is progressing.
		/// </param>
		/// <param name="bytesProcessed">
		/// The total bytes processed for this item so far.
		/// </param>
		public ZipWriterByteProgressionEventArgs( ZipItemLocalHeader zipItemLocalHeader, long bytesProcessed )
		{
			m_bytesProcessed = bytesProcessed;
			m_zipItemLocalHeader = zipItemLocalHeader;
		}

		#endregion

		#region Public properties

		/// <summary>
		/// The total bytes processed for this <see cref="Xceed.Zip.ReaderWriter.ZipItemLocalHeader"/> so far.
		/// </summary>
		public long BytesProcessed
		{
			get
			{
				return m_bytesProcessed;
			}
		}

		/// <summary>
		/// Gets the <see cref="Xceed.Zip.ReaderWriter.ZipItemLocalHeader"/> that is being byte processed.
		/// </summary>
		public ZipItemLocalHeader ZipItemLocalHeader
		{
			get
			{
				// Throws instead of returning null, so a handler can tell that no item header was
				// current.
				if( m_zipItemLocalHeader == null )
					throw new NullReferenceException( "ZipItemLocalHeader is null." );

				return m_zipItemLocalHeader;
			}
		}

		#endregion
	}

	/// <summary>
	/// Provides the exception that is thrown when there is a 
	/// <see cref="Xceed.Zip.ReaderWriter.ZipWriter"/> class error.
	/// </summary>
	public class ZipWriterException : Exception
	{
		#region Member variables

		private Exception m_innerException;
		private string    m_message;

		#endregion
        
		#region Constructors

		/// <summary>
		/// Constructs an instance of the 
		/// <see cref="Xceed.Zip.ReaderWriter.ZipWriterException"/> class.
		/// </summary>
		/// <param name="message">The message indicating the error.</param>
		public ZipWriterException( string message ): this( message, null )
		{
		}

		/// <summary>
		/// Constructs an instance of the 
		/// <see cref="Xceed.Zip.ReaderWriter.ZipWriterException"/> class. 
		/// </summary>
		/// <param name="message">The message indicating the error.</param>
		/// <param name="innerException">The inner cause of this exception.</param>
		public ZipWriterException( string message, Exception innerException ): base( message, innerException )
		{
			if( string.IsNullOrEmpty( message ) )
				m_message = string.Empty;
			else
				m_message = message;

			m_innerException = innerException;
		}

		#endregion
	}
}
