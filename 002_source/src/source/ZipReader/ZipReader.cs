/*
 * Reads a zip archive sequentially from a stream, one item at a time. ReadItemLocalHeader parses
 * the next local header, and InitializeZipReader builds a per-item chain of raw window, optional
 * decryption, decompression and CRC streams. ReadItemData drains that chain; when it reaches the
 * end, it checks the AES authentication code or CRC and locates the next record. ReadEndHeader
 * then walks the central directory and end records. All bytes come through one
 * SlidingWindowStream, whose relative position markers let the reader look ahead for signatures
 * and seek back, while m_zipReaderState carries the parse position between calls, so headers and
 * data must be read in archive order. Wrong passwords go through the InvalidPassword event, and
 * ByteProgression reports decompressed bytes.
 */
using System;
using System.IO;
using Xceed.Utils;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Streams;
using Xceed.Utils.Encryption;
using Xceed.Compression;
using Xceed.Compression.LZMA;
using System.Text;

namespace Xceed.Zip.ReaderWriter
{
  /// <summary>
  /// Owns the sliding window and the per-item streams. Disposing it closes them, and also closes
  /// the caller's stream when AllowInputStreamClosure is true.
  /// </summary>
  public class ZipReader : IDisposable
  {
    #region events

    /// <summary>
    /// Raised after each non-empty read of item data and once more when the item's data ends; see
    /// OnByteProgression for the values it carries.
    /// </summary>
    public event EventHandler<ZipReaderByteProgressionEventArgs> ByteProgression;
    /// <summary>
    /// Raised from InitializeZipReader when an encrypted item has no password or its password
    /// fails; handlers answer through NewPassword and Abort on the arguments.
    /// </summary>
    public event EventHandler<ZipReaderInvalidPasswordEventArgs> InvalidPassword;

    #endregion

    #region private fields

    /// <summary>
    /// The caller's stream, kept unwrapped so InputStream can return it and Dispose can close it.
    /// </summary>
    private Stream                              m_originalInputStream     = null;
    /// <summary>
    /// Header returned by the last ReadItemLocalHeader call; its IsFolder decides whether the next
    /// call must read a signature first.
    /// </summary>
    private ZipItemLocalHeader                  m_currentZipItemLocalHeader = null;
    /// <summary>
    /// Parsed local header fields of the current item, replaced on each ReadItemLocalHeader and
    /// completed by the data descriptor when one follows.
    /// </summary>
    private ReaderWriterItemInfo                m_currentItemInfo         = null;
    /// <summary>
    /// Top of the per-item chain that ReadItemData reads: the CRC stream, or for WinZip AES items
    /// the decompressor or empty window directly; set to null once the item's data ends.
    /// </summary>
    private Stream                              m_readerStream            = null;
    private CompressedStream                    m_compressedStream        = null;
    /// <summary>
    /// CRC32 over the decompressed bytes; null for WinZip AES items, which are checked with the
    /// authentication code instead.
    /// </summary>
    private ChecksumStream                      m_checksumStream          = null;
    /// <summary>
    /// The only stream that reads the input; every per-item chain is built on top of it.
    /// </summary>
    private SlidingWindowStream                 m_slidingWindowStream     = null;
    private AesEncryptionStream                 m_aesEncryptionStream     = null;
    /// <summary>
    /// Hash keyed with the AES authentication key and fed through the window's DiscardedDataStream;
    /// its first 10 bytes must match the code stored after the item data.
    /// </summary>
    private SHA1Stream                          m_sha1Stream              = null;
    private BinaryReader                        m_binaryReader            = null;
    /// <summary>
    /// Parse position shared by all public methods; ReadNextHeaderInLastReadBuffer and the
    /// signature switches move it between header, data and end-record states.
    /// </summary>
    private ZipReaderState                      m_zipReaderState          = ZipReaderState.INTIALIZE_ZIP_READER;
    private string                              m_encryptionPassword      = null;
    /// <summary>
    /// Marker taken at the input's start; relative positions against it give absolute offsets for
    /// LocalHeaderOffset, the end records and signature searches.
    /// </summary>
    private object                              m_innerStreamPosition     = null;
    /// <summary>
    /// Marker at the first data byte after any encryption header, set in InitializeZipReader and
    /// removed when ReadItemData finishes the item.
    /// </summary>
    private object                              m_startOfDataPosition     = null;
    /// <summary>
    /// Decompressed bytes read so far for the current item, reset to 0 after each item ends.
    /// </summary>
    private long                                m_uncompressedSize        = 0;
    private IAesAlgorithmManager              m_aesAlgorithmManager       = null;
    private bool                                m_closeInputStream        = false;
    private Rfc2898DeriveBytesManager           m_rfc2898DeriveBytesManager;

    #endregion

    #region constructors / destructors

    public ZipReader( Stream inputStream )
      : this( inputStream, false, string.Empty )
    {
    }

    public ZipReader( Stream inputStream, string decryptionPassword )
      : this( inputStream, false, decryptionPassword )
    {
    }

    public ZipReader( Stream inputStream, bool allowInputStreamClosure )
      : this( inputStream, allowInputStreamClosure, string.Empty )
    {
    }

    /// <summary>
    /// The three shorter constructors forward here, with no closure of the input and an empty
    /// password by default.
    /// </summary>
    public ZipReader( Stream inputStream, bool allowInputStreamClosure, string decryptionPassword )
    {
      if( inputStream == null )
        throw new ArgumentNullException( "inputStream" );

      Licenser.VerifyLicense();

      bool isTransient = true;
      m_originalInputStream = inputStream;
      m_closeInputStream = allowInputStreamClosure;

      // A non-seekable input is wrapped in a PositionedStream before the window is built; the
      // window is then not marked transient, while a seekable input leaves it transient.
      if( !inputStream.CanSeek )
      {
        inputStream = new PositionedStream( inputStream ) { Transient = true };
        isTransient = false;
      }

      m_slidingWindowStream = new SlidingWindowStream( inputStream );
      m_slidingWindowStream.Transient = isTransient;
      // Taken before anything is read, so later GetRelativePosition calls against it yield offsets
      // from the start of the input.
      m_innerStreamPosition = m_slidingWindowStream.AddRelativePosition( 0 );
      m_binaryReader = new BinaryReader( m_slidingWindowStream );

      m_zipReaderState = ZipReaderState.INTIALIZE_ZIP_READER;
      // An empty password counts as none: InitializeZipReader tests it with IsNullOrEmpty and
      // falls back to the InvalidPassword event.
      m_encryptionPassword = decryptionPassword;
      m_rfc2898DeriveBytesManager = new Rfc2898DeriveBytesManager();
    }

    ~ZipReader()
    {
      Dispose( false );
    }

    #endregion

    #region IDisposable implementation

    public void Dispose()
    {
      this.Dispose( true );
      GC.SuppressFinalize( this );
    }

    /// <summary>
    /// Streams are closed only on the explicit path; the finalizer path just drops references. Each
    /// Close sits in its own try so one failure does not leave the rest open. A null
    /// m_slidingWindowStream marks a disposed reader, so a second call does nothing.
    /// </summary>
    protected virtual void Dispose( bool explicitDispose )
    {
      if( m_slidingWindowStream != null )
      {
        if( explicitDispose )
        {
          try
          {
            if( m_readerStream != null )
              m_readerStream.Close();
          }
          catch
          {
          }

          try
          {
            if( m_checksumStream != null )
              m_checksumStream.Close();
          }
          catch
          {
          }

          try
          {
            if( m_compressedStream != null )
              m_compressedStream.Close();
          }
          catch
          {
          }

          try
          {
            if( m_slidingWindowStream != null )
              m_slidingWindowStream.Close();
          }
          catch
          {
          }

          if( m_closeInputStream )
          {
            try
            {
              m_originalInputStream.Close();
            }
            catch
            {
            }
          }
        }

        m_readerStream = null;
        m_checksumStream = null;
        m_compressedStream = null;
        m_encryptionPassword = null;
        m_currentZipItemLocalHeader = null;
        m_currentItemInfo = null;
        m_slidingWindowStream = null;
      }
    }

    #endregion

    #region public properties

    public Stream InputStream
    {
      get
      {
        return m_originalInputStream;
      }
    }

    public bool AllowInputStreamClosure
    {
      get
      {
        return m_closeInputStream;
      }
      set
      {
        m_closeInputStream = value;
      }
    }

    public string EncryptionPassword
    {
      get
      {
        return m_encryptionPassword;
      }
      set
      {
        m_encryptionPassword = value;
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

    #endregion

    #region public methods

    public ZipItemLocalHeader ReadItemLocalHeader()
    {
      return this.ReadItemLocalHeader( null );
    }

    /// <summary>
    /// Returns the next file's local header, or null once a central header, Zip64 end record, Zip64
    /// locator or end record is reached. A header passed in is refilled through Initialize instead
    /// of allocating a new one. Folder items never reach the caller: the loop runs again after each
    /// folder.
    /// </summary>
    public ZipItemLocalHeader ReadItemLocalHeader( ZipItemLocalHeader itemLocalHeader )
    {
      ZipSignatureType signature;

      do
      {
        // A signature must be read here at the start, after a folder, or after a file with a data
        // descriptor, since ReadItemData resets the state after reading one. After a file without
        // a descriptor, the look-ahead has already consumed the next signature and set the state.
        if( m_zipReaderState == ZipReaderState.INTIALIZE_ZIP_READER ||
          m_currentZipItemLocalHeader.IsFolder )
        {
          signature = this.ReadSignature();

          switch( signature )
          {
            case ZipSignatureType.CentralHeader:
              m_zipReaderState = ZipReaderState.READ_CENTRAL_HEADER;
              this.CentralHeaderReached();
              return null;
            case ZipSignatureType.Zip64EndHeader:
              m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER;
              return null;
            case ZipSignatureType.Zip64EndHeaderLocator:
              m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR;
              return null;
            case ZipSignatureType.EndHeader:
              m_zipReaderState = ZipReaderState.READ_ENDHEADER;
              return null;
            case ZipSignatureType.LocalHeader:
              m_zipReaderState = ZipReaderState.READ_LOCAL_HEADER;
              break;
            default:
              // A data descriptor signature in this position also ends in this exception.
              throw new InvalidZipStructureException( "Unable to find file LocalHeader or CentralDirectory signature of zip file." );
          }
        }
        else
        {
          // The look-ahead after the last file found a central directory or end record; its
          // signature is already consumed, so the state alone decides.
          if( m_zipReaderState == ZipReaderState.READ_CENTRAL_HEADER
            || m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER
            || m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR
            || m_zipReaderState == ZipReaderState.READ_ENDHEADER )
          {
            this.CentralHeaderReached();
            return null;
          }
        }

        ExtraHeaderList availableExtraHeaders = null;
        m_currentItemInfo = new ReaderWriterItemInfo( availableExtraHeaders );

        this.DoReadItemLocalHeader( m_currentItemInfo );

        if( itemLocalHeader == null )
        {
          itemLocalHeader = new ZipItemLocalHeader( m_currentItemInfo );
        }
        else
        {
          itemLocalHeader.Initialize( m_currentItemInfo );
        }

        m_currentZipItemLocalHeader = itemLocalHeader;
        m_currentZipItemLocalHeader.EncryptionPassword = m_encryptionPassword;

        // The stream chain is built while the window sits right after the local header, before the
        // state allows ReadItemData to read.
        this.InitializeZipReader( m_currentItemInfo );
        m_zipReaderState = ZipReaderState.READING_DATA;

        // If folder then DataDescriptor header may follow local header so check for it.
        if( m_currentZipItemLocalHeader.IsFolder )
        {
          // The saved marker lets the window seek back when the next four bytes are not a
          // descriptor signature, so the next loop pass reads them again as a signature.
          object savedPosition = m_slidingWindowStream.AddRelativePosition();
          ZipSignatureType sig;

          if( this.ReadSignature( out sig ) && sig == ZipSignatureType.DataDescriptor )
          {
            m_zipReaderState = ZipReaderState.READ_DATA_DESCRIPTOR;
            this.ReadItemDataDescriptorHeader( m_currentItemInfo );
            // Resetting to the initial state makes the next pass read a fresh signature after the
            // descriptor.
            m_zipReaderState = ZipReaderState.INTIALIZE_ZIP_READER;
          }
          else
          {
            m_slidingWindowStream.SeekFromCurrentPosition( savedPosition );
          }

          m_slidingWindowStream.RemoveRelativePosition( savedPosition );
        }

      } while( m_currentZipItemLocalHeader.IsFolder );

      return m_currentZipItemLocalHeader;
    }

    /// <summary>
    /// Returns a Stream view of the current item's data built on this reader, so its reads follow
    /// the same state rules as ReadItemData.
    /// </summary>
    public Stream GetItemDataStream()
    {
      ItemDataStreamReader itemDataStreamReader = new ItemDataStreamReader( this );
      return itemDataStreamReader;
    }

    public long ReadItemData( Stream stream )
    {
      // Uses a 64 KB buffer.
      return this.ReadItemData( stream, 65536 );
    }

    public long ReadItemData( Stream stream, int bufferSize )
    {
      // A bufferSize of 0 makes every read return 0 at once, so the copy ends after writing
      // nothing and the item's end-of-data checks never run.
      byte[] buffer = new byte[ bufferSize ];
      return this.ReadItemData( stream, buffer, 0, buffer.Length );
    }

    public long ReadItemData( Stream stream, byte[] buffer )
    {
      return this.ReadItemData( stream, buffer, 0, buffer.Length );
    }

    /// <summary>
    /// Copies the item's remaining data into stream until ReadItemData returns 0, which also runs
    /// the end-of-item checks. The checked sum throws OverflowException instead of wrapping past
    /// long.MaxValue.
    /// </summary>
    public long ReadItemData( Stream stream, byte[] buffer, int offset, int count )
    {
      int readSize;
      long totalWrittenSize = 0;

      while( (readSize = this.ReadItemData( buffer, offset, count )) > 0 )
      {
        stream.Write( buffer, offset, readSize );
        totalWrittenSize = checked( totalWrittenSize + readSize );
      }

      return totalWrittenSize;
    }

    public int ReadItemData( byte[] buffer )
    {
      return this.ReadItemData( buffer, 0, buffer.Length );
    }

    /// <summary>
    /// Returns 0 when count is 0 or the state is not READING_DATA, so callers cannot tell these
    /// cases from the end of data. The read that returns 0 at the end finishes the item: a last
    /// progression event, realigning the window after the compressed data, the AES check, the data
    /// descriptor and the CRC check, after which the state moves on and further calls return 0.
    /// </summary>
    public int ReadItemData( byte[] buffer, int offset, int count )
    {
      int readSize = 0;

      if( count == 0 )
        return readSize;

      if( m_zipReaderState == ZipReaderState.READING_DATA )
      {
        readSize = m_readerStream.Read( buffer, offset, count );
        m_uncompressedSize = checked( m_uncompressedSize + readSize );

        if( readSize == 0 ) //end of data
        {
          this.OnByteProgression();

          try
          {
            if( m_compressedStream != null )
            {
              try
              {
                // The decompressor may have read beyond the compressed data; RemainingOffset is
                // applied as a seek from the current position so the window stands right after the
                // data. If the window no longer holds those bytes, the seek fails and is reported
                // as a window that is too small.
                int remainingOffset = m_compressedStream.RemainingOffset;
                m_slidingWindowStream.SeekFromCurrentPosition( remainingOffset );
              }
              catch( System.ArgumentOutOfRangeException )
              {
                throw new ZipReaderException( "The sliding window is too small to reposition the stream after the compressed data." );
              }
            }

            if( m_aesEncryptionStream != null )
            {
              // Flushing from the start-of-data marker pushes the encrypted bytes still buffered
              // into the hash stream, so the hash covers all the item's data before it is
              // finalized. The hash is then detached so later header bytes are not hashed.
              m_slidingWindowStream.FlushWindowToDiscardedDataStream( m_startOfDataPosition );

              byte[] finalHash = m_sha1Stream.ComputeFinalHash();
              m_slidingWindowStream.DiscardedDataStream = null;
              m_sha1Stream.Close();
              m_sha1Stream = null;

              // The 10-byte authentication code is read straight from the window, and only the
              // first 10 bytes of the computed hash are compared with it.
              byte[] authValueFromZip = new byte[ 10 ];

              int loc_bytesRead = m_slidingWindowStream.Read( authValueFromZip, 0, authValueFromZip.Length );

              if( loc_bytesRead < authValueFromZip.Length )
              {
                string strException = string.Format( "'{0}': Could not read the AES authentication code.", m_currentItemInfo.FileName );
                throw new ZipReaderException( strException );
              }

              for( int i = 0; i < authValueFromZip.Length; i++ )
              {
                if( finalHash[ i ] != authValueFromZip[ i ] )
                {
                  string strException = string.Format( "'{0}': The calculated AES authentication value does not match the value read from the zip file.", m_currentItemInfo.FileName );
                  throw new ZipReaderException( strException );
                }
              }
            }
          }
          catch( Xceed.Zip.ReaderWriter.ZipIOException exception )
          {
            throw new ZipReaderException( exception.Message + " Item " + m_currentItemInfo.FileName + "." );
          }
          finally
          {
            // Runs even when a check throws, so the per-item streams are released and the
            // start-of-data marker is removed before any exception leaves.
            m_readerStream.Close(); //close window stream or unzipper stream
            m_readerStream = null;    //make his childs discharge their branch
            m_aesEncryptionStream = null;
            m_compressedStream = null;

            m_slidingWindowStream.RemoveRelativePosition( m_startOfDataPosition );
            m_startOfDataPosition = null;
          }

          // The state is set before the search, and ReadNextHeaderInLastReadBuffer overwrites it
          // with whatever record it finds. An item that declares a descriptor but is followed by
          // another record therefore fails the check below.
          m_zipReaderState = ZipReaderState.READ_DATA_DESCRIPTOR;
          this.ReadNextHeaderInLastReadBuffer( m_currentItemInfo ); //to guess next header format and find the DataDescriptorHeader if necessary
          if( m_currentItemInfo.HasDescriptorHeader )
          {
            if( m_zipReaderState != ZipReaderState.READ_DATA_DESCRIPTOR )
            {
              throw new InvalidZipStructureException( "DataDescriptorHeader signature was expected but not found." );
            }
            this.ReadItemDataDescriptorHeader( m_currentItemInfo );
            m_zipReaderState = ZipReaderState.INTIALIZE_ZIP_READER;
          }

          // Every item except WinZip AES ones gets the CRC check. The cast is unchecked because
          // the running checksum is a signed int: a stored 0xFFFFFFFF becomes -1 and compares
          // equal.
          if( !m_currentItemInfo.Encrypted
            || ( m_currentItemInfo.Encrypted
            && m_currentItemInfo.EncryptionMethod != EncryptionMethod.WinZipAes ) )
          {
            if( m_checksumStream.Checksum != unchecked( ( int )m_currentItemInfo.Crc32 ) )
            {
              string strException = string.Format(
                  "'{0}': The calculated CRC does not match the CRC written in the {1} header.",
                  m_currentItemInfo.FileName,
                  m_currentItemInfo.HasDescriptorHeader ? "data descriptor" : "local" );
              throw new ZipReaderException( strException );
            }

            m_checksumStream = null;
          }

          // Resets the count so the next item's progression starts from zero.
          m_uncompressedSize = 0;
        }
        else
        {
          this.OnByteProgression();
        }
      }

      return readSize;
    }

    /// <summary>
    /// Walks the records after the last item, starting from the state ReadItemLocalHeader left when
    /// it returned null. Central headers are parsed into a scratch item info and dropped, while
    /// Zip64 end record, Zip64 locator and end record fields go into the returned ZipEndHeader. It
    /// throws if item headers or data have not all been read yet.
    /// </summary>
    public ZipEndHeader ReadEndHeader()
    {
      if( m_zipReaderState == ZipReaderState.UNITIALIZED )
        return null;

      ZipSignatureType signature = ZipSignatureType.CentralHeader;
      ZipEndHeader endHeader = new ZipEndHeader();
      ExtraHeaderList availableExtraHeader = null;
      ReaderWriterItemInfo itemInfo = new ReaderWriterItemInfo( availableExtraHeader );

      while( m_zipReaderState != ZipReaderState.UNITIALIZED )
      {
        if( m_zipReaderState == ZipReaderState.READ_CENTRAL_HEADER )
        {
          // Each central header is read only to move past it, and the signature after it selects
          // the next record.
          itemInfo.ReadCentralHeader( m_binaryReader, ReaderWriterItemInfo.AvailableExtraHeaders );
          signature = this.ReadSignature();
        }
        else if( m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER )
        {
          this.ReadZip64EndHeader( endHeader );
          signature = this.ReadSignature();
        }
        else if( m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR )
        {
          this.ReadZip64EndHeaderLocator( endHeader );
          signature = this.ReadSignature();
        }
        else if( m_zipReaderState == ZipReaderState.READ_ENDHEADER )
        {
          this.ReadEndHeader( endHeader );
          this.EndHeaderReached();
          m_zipReaderState = ZipReaderState.IDLE;
        }
        else
        {
          throw new ZipReaderException( "ReadEndHeader() cannot read the ending header because the stream has not reached the ending header part of the zip archive yet." );
        }

        // The signature read after each record selects the next state; a central header signature
        // leaves the state as it is.
        if( m_zipReaderState != ZipReaderState.UNITIALIZED )
        {
          switch( signature )
          {
            case ZipSignatureType.CentralHeader:
              break;
            case ZipSignatureType.Zip64EndHeader:
              {
                m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER;
                break;
              }
            case ZipSignatureType.Zip64EndHeaderLocator:
              {
                m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR;
                break;
              }
            case ZipSignatureType.EndHeader:
              {
                m_zipReaderState = ZipReaderState.READ_ENDHEADER;
                break;
              }
            default:
              throw new InvalidZipStructureException( "A signature that violates the Zip file format was found." );
          }
        }
      }

      return endHeader;
    }

    #endregion

    #region internal methods

    /// <summary>
    /// Builds the read chain for the item whose local header was just read. The chain is the raw
    /// window, bounded by the compressed size when known, then optional decryption, then a
    /// decompressor or a zero-length window for empty items, then a CRC32 stream for non-AES items.
    /// The top of the chain becomes m_readerStream.
    /// </summary>
    internal void InitializeZipReader( ReaderWriterItemInfo itemInfo )
    {
      // Emptiness is tested once here, before any encryption header is consumed, and again after
      // it with the AES offset.
      bool isEmptyFile = this.IsEmptyFile( itemInfo, 0 );
      Xceed.Compression.CompressionMethod compressionMethod = Xceed.Compression.CompressionMethod.Deflated;

      switch( itemInfo.CompressionMethod )
      {
        case ZipCompressionMethod.BWT:
          compressionMethod = Xceed.Compression.CompressionMethod.BWT;
          break;
        case ZipCompressionMethod.BZip2:
          compressionMethod = Xceed.Compression.CompressionMethod.BZip2;
          break;
        case ZipCompressionMethod.Deflated:
          compressionMethod = Xceed.Compression.CompressionMethod.Deflated;
          break;
        case ZipCompressionMethod.Deflated64:
          compressionMethod = Xceed.Compression.CompressionMethod.Deflated64;
          break;
        case ZipCompressionMethod.LZMA:
          compressionMethod = Xceed.Compression.CompressionMethod.LZMA;
          break;
        case ZipCompressionMethod.Stored:
          // A Stored file whose sizes exist only in a trailing descriptor gives GetUnzipStream no
          // length to bound the raw window. Such a file is therefore refused unless it is a folder
          // or detected as empty.
          bool isFolder = itemInfo.FileName.EndsWith( Path.DirectorySeparatorChar.ToString() );
          if( !isFolder
            && itemInfo.HasDescriptorHeader
            && itemInfo.CompressedSize == 0
            && !isEmptyFile )
          {
            throw new ZipReaderException( "Compression method Stored is not supported by " + this.GetType().ToString()
              + " when LocalHeader does not contains CompressedSize field (item " + itemInfo.FileName + ")" );
          }
          compressionMethod = Xceed.Compression.CompressionMethod.Stored;
          break;
        case ZipCompressionMethod.PPMd:
          compressionMethod = Xceed.Compression.CompressionMethod.PPMd;
          break;
        default:
          string compressionMethodStr = null;
          // Looks up the zip method value in the library's CompressionMethod enum for the message,
          // and falls back to the value's own ToString when no member matches.
          compressionMethodStr = Enum.GetName( typeof( Xceed.Compression.CompressionMethod ), itemInfo.CompressionMethod );
          string message2 = string.Format( "Compression method '{0}' is not supported by '{1}'", compressionMethodStr != null ? compressionMethodStr : itemInfo.CompressionMethod.ToString(), this.GetType() );
          throw new ZipReaderException( message2 );
      }

      Stream unzipperStream = this.GetUnzipStream( itemInfo ); //can only seek in top level stream
      m_aesEncryptionStream = null;

      // Taken before any encryption header bytes are consumed; each retry seeks back by the
      // distance read since this marker and builds a fresh raw stream.
      object positionBeforeEncryptionHandler = m_slidingWindowStream.AddRelativePosition();

      if( itemInfo.Encrypted )
      {
        bool invalidPassword = false;
        string decryptionPassword = null;

        if( string.IsNullOrEmpty( decryptionPassword ) )
          decryptionPassword = m_encryptionPassword;

        // Repeats until a decryptor is built. Each failure asks the InvalidPassword handlers, and
        // an empty reply or Abort ends with ZipReaderException; a password accepted this way is
        // kept for later items.
        do
        {
          invalidPassword = string.IsNullOrEmpty( decryptionPassword );

          if( !invalidPassword )
          {
            switch( itemInfo.EncryptionMethod )
            {
              //All currently supported encryption METHODS show proof of
              //decryption failure on initialisation. So, just call InvalidPassword
              //on decryption failure if the last data byte read in
              //and handle it with no worry.
              case EncryptionMethod.Compatible:
                long encryptionKey;
                if( itemInfo.HasDescriptorHeader )
                {
                  //if CRC isn't available use the time code, high word only
                  encryptionKey = itemInfo.OriginalEncryptionKey;
                }
                else
                {
                  // Without a descriptor, the high 16 bits of the CRC are used as the key; for
                  // example, a CRC of 0x1234ABCD gives 0x1234.
                  encryptionKey = itemInfo.Crc32 >> 16;
                }

                try
                {
                  unzipperStream = new ZCryptStream( unzipperStream, decryptionPassword, encryptionKey, false );
                }
                catch( Xceed.Utils.Exceptions.ZCryptException )
                {
                  try
                  {
                    // The first attempt throws ZCryptException when its check fails, so a second
                    // attempt uses EncryptionKey after rewinding the window. Only when both fail
                    // is the password treated as wrong.
                    encryptionKey = itemInfo.EncryptionKey;
                    unzipperStream.Close();
                    unzipperStream = null;
                    //rewind to item data
                    System.Int64 seekBack2 = m_slidingWindowStream.GetRelativePosition( positionBeforeEncryptionHandler );
                    m_slidingWindowStream.SeekFromCurrentPosition( -seekBack2 );
                    unzipperStream = this.GetUnzipStream( itemInfo );
                    //Try with time code instead of CRC if not already tryed
                    unzipperStream = new ZCryptStream( unzipperStream, decryptionPassword, encryptionKey, false );
                  }
                  catch( Xceed.Utils.Exceptions.ZCryptException )
                  {
                    invalidPassword = true;
                  }
                }
                break;
              case EncryptionMethod.WinZipAes:
                try
                {
                  unzipperStream = m_aesEncryptionStream = new AesEncryptionStream( unzipperStream, m_aesAlgorithmManager, m_rfc2898DeriveBytesManager,
                    decryptionPassword, itemInfo.EncryptionStrength, false, false );
                  // The hash is keyed with the authentication key derived from this password and
                  // attached to the window, so bytes leaving the window are hashed until
                  // ReadItemData finishes the item.
                  m_sha1Stream = new SHA1Stream( null, m_aesEncryptionStream.AuthenticationKey );
                  m_slidingWindowStream.DiscardedDataStream = m_sha1Stream;
                }
                catch( InvalidDecryptionPasswordException )
                {
                  invalidPassword = true;
                }
                break;
              default:
                string encryptionMethodStr = null;
                encryptionMethodStr = Enum.GetName( typeof( EncryptionMethod ), itemInfo.EncryptionMethod );
                string message2 = string.Format( "Encryption method '{0}' is not supported by '{1}'", encryptionMethodStr != null ? encryptionMethodStr : itemInfo.EncryptionMethod.ToString(), this.GetType() );
                throw new ZipReaderException( message2 );
            }
          }

          if( invalidPassword )
          {
            // With no handler attached, newPassword stays empty, so an encrypted item without a
            // working password always throws below.
            string newPassword = String.Empty;
            bool abort = false;

            this.OnInvalidPassword( ref newPassword, ref abort );

            if( abort || string.IsNullOrEmpty( newPassword ) )
              throw new ZipReaderException( "Password exception for item " + itemInfo.FileName + ". ZipReader process aborted." );

            decryptionPassword = newPassword;
            //keep new password for next item apply to
            m_encryptionPassword = newPassword;
            m_currentZipItemLocalHeader.EncryptionPassword = newPassword;
            unzipperStream.Close();
            unzipperStream = null;
            m_aesEncryptionStream = null;
            //rewind to item data
            System.Int64 seekBack = m_slidingWindowStream.GetRelativePosition( positionBeforeEncryptionHandler );
            m_slidingWindowStream.SeekFromCurrentPosition( -seekBack );
            unzipperStream = this.GetUnzipStream( itemInfo );
          }
        } while( invalidPassword );
      }

      m_slidingWindowStream.RemoveRelativePosition( positionBeforeEncryptionHandler );

      //initialize the remaining offset.
      m_startOfDataPosition = m_slidingWindowStream.AddRelativePosition();

      // WinZip AES data is followed by a 10-byte authentication code, so the second emptiness test
      // looks 10 bytes further on for the next signature.
      int subHeaderOffset;
      if( itemInfo.Encrypted && itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes )
      {
        subHeaderOffset = 10;
      }
      else
      {
        subHeaderOffset = 0;
      }

      isEmptyFile = isEmptyFile || this.IsEmptyFile( itemInfo, subHeaderOffset );

      Stream tmp;

      if( isEmptyFile )
      {
        // An empty item reads through a zero-length WindowStream, so the first Read returns 0 and
        // the normal end-of-item checks run; a non-seekable stream is first wrapped in
        // PositionedStream.
        if( !unzipperStream.CanSeek )
          unzipperStream = new PositionedStream( unzipperStream );

        unzipperStream = new WindowStream( unzipperStream, 0 );
        tmp = unzipperStream;
        m_compressedStream = null;
      }
      else
      {
        if( compressionMethod == Xceed.Compression.CompressionMethod.LZMA )
        {
          long compressedSize;
          long uncompressedSize;

          // With sizes only in a descriptor, an LZMA item must carry its end-of-stream marker or
          // it is refused. Then, as for AES items that use the marker, -1 is passed for both
          // sizes; otherwise the header sizes are passed.
          if( itemInfo.HasDescriptorHeader )
          {
            if( !itemInfo.UsesLZMAEndOfStreamMarker )
              throw new ZipReaderException( "Item: '" + itemInfo.FileName + "' has no LZMA end of data marker and an unknown compressed size. The operation cannot continue." );

            compressedSize = -1;
            uncompressedSize = -1;
          }
          else if( itemInfo.UsesLZMAEndOfStreamMarker && itemInfo.Encrypted
            && ( itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes ) )
          {
            compressedSize = -1;
            uncompressedSize = -1;
          }
          else
          {
            compressedSize = itemInfo.CompressedSize;
            uncompressedSize = itemInfo.UncompressedSize;
          }

          m_compressedStream = new CompressedStream( unzipperStream, DecompressorFactory.CreateLzmaDecompressor( compressedSize, uncompressedSize, LZMAHeaderType.Headerless ) );
        }
        else
        {
          m_compressedStream = new CompressedStream( unzipperStream, compressionMethod, itemInfo.CompressionLevel );
        }

        m_compressedStream.Transient = false;
        tmp = m_compressedStream;
      }

      // AES items take the decompressed stream directly; all others are read through a CRC32
      // stream that ReadItemData checks at the end.
      if( itemInfo.Encrypted && itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes )
      {
        m_checksumStream = null;
        m_readerStream = tmp;
      }
      else
      {
        m_checksumStream = new ChecksumStream( tmp, ChecksumType.CRC32 );
        m_readerStream = m_checksumStream;
      }
    }

    /// <summary>
    /// First decides from header fields: no descriptor and compressed size 0, or a WinZip AES item
    /// with vendor version 1 and CRC 0. Only for items that are not Stored does it then peek at the
    /// four bytes after extraOffset, where a declared descriptor expects a descriptor signature and
    /// an item without one expects a central header signature. The window always seeks back, so the
    /// call consumes nothing.
    /// </summary>
    internal bool IsEmptyFile( ReaderWriterItemInfo itemInfo, int extraOffset )
    {
      bool isEmptyFile = !itemInfo.HasDescriptorHeader && itemInfo.CompressedSize == 0;
      isEmptyFile |= itemInfo.Crc32 == 0 && 
        ( itemInfo.Encrypted && itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes ) &&
        ( itemInfo.EncryptionVendorVersion == 1 );

      if( !isEmptyFile )
      {
        ZipSignatureType nextSignature = ZipSignatureType.EndHeader;

        if( (ushort)itemInfo.CompressionMethod != 0 )
        {
          object savedPosition = m_slidingWindowStream.AddRelativePosition();

          m_slidingWindowStream.SeekFromCurrentPosition( extraOffset );

          // When the bytes match no known signature, the test leaves the item counted as not
          // empty.
          if( this.ReadSignature( out nextSignature ) )
          {
            if( itemInfo.HasDescriptorHeader )
            {
              isEmptyFile = nextSignature == ZipSignatureType.DataDescriptor;
            }
            else
            {
              isEmptyFile = nextSignature == 0 || nextSignature == ZipSignatureType.CentralHeader;
            }
          }

          m_slidingWindowStream.SeekFromCurrentPosition( savedPosition );
          m_slidingWindowStream.RemoveRelativePosition( savedPosition );
        }
      }

      return isEmptyFile;
    }

    /// <summary>
    /// Copies the handlers' NewPassword and Abort back through the ref parameters; with no handler
    /// both keep the caller's values.
    /// </summary>
    internal void OnInvalidPassword( ref string newPassword, ref bool abort )
    {
      EventHandler<ZipReaderInvalidPasswordEventArgs> eh = this.InvalidPassword;
      ZipReaderInvalidPasswordEventArgs e = new ZipReaderInvalidPasswordEventArgs( m_currentZipItemLocalHeader );

      e.NewPassword = newPassword;
      e.Abort = abort;

      if( eh != null )
      {
        eh( this, e );
        newPassword = e.NewPassword;
        abort = e.Abort;
      }
    }

    /// <summary>
    /// Reads four bytes through the window and maps the value to a record type. An unknown value
    /// returns false and leaves signatureType as LocalHeader.
    /// </summary>
    internal bool ReadSignature( out ZipSignatureType signatureType )
    {
      bool signatureFound = true;
      byte[] buffer = new byte[ 4 ];
      this.Read( buffer, 0, 4 );
      UInt32 signature = BitConverter.ToUInt32( buffer, 0 );
      signatureType = ZipSignatureType.LocalHeader; //unnecessary

      switch( signature )
      {
        case 0x02014b50:
          signatureType = ZipSignatureType.CentralHeader;
          break;
        case 0x08074b50:
          signatureType = ZipSignatureType.DataDescriptor;
          break;
        case 0x04034b50:
          signatureType = ZipSignatureType.LocalHeader;
          break;
        case 0x06064b50:
          signatureType = ZipSignatureType.Zip64EndHeader;
          break;
        case 0x07064b50:
          signatureType = ZipSignatureType.Zip64EndHeaderLocator;
          break;
        case 0x06054B50:
          signatureType = ZipSignatureType.EndHeader;
          break;
        default:
          signatureFound = false;
          break;
      }

      return signatureFound;
    }

    /// <summary>
    /// Same as the overload above, but an unknown signature throws InvalidZipStructureException.
    /// </summary>
    internal ZipSignatureType ReadSignature()
    {
      ZipSignatureType sig;

      if( !this.ReadSignature( out sig ) )
        throw new InvalidZipStructureException( "No zip header signature found." );

      return sig;
    }

    internal void DoReadItemLocalHeader( ReaderWriterItemInfo itemInfo )
    {
      //for the first file only, LocalHeaderOffset may be 0, or negative
      if( itemInfo.LocalHeaderOffset == 0 )
      {
        long position = m_slidingWindowStream.GetRelativePosition( m_innerStreamPosition );
        // A positive offset from the input's start means the signature before this header has
        // already been read, so the header starts 4 bytes back; after reading 1,200 bytes the
        // offset becomes 1,196.
        if( position > 0 ) //this is next item
        {
          //LocData is already read, LocalHeaderOffset needs to point to the signature.
          position -= 4;
          itemInfo.LocalHeaderOffset = position;
        }
      }

      itemInfo.ReadLocalHeader( m_binaryReader, ReaderWriterItemInfo.AvailableExtraHeaders );
    }

    internal void ReadItemDataDescriptorHeader( ReaderWriterItemInfo itemInfo )
    {
      // The local header's size is captured here because reading the descriptor overwrites it.
      long originalCompressedSize = itemInfo.CompressedSize;

      itemInfo.ReadDescriptorHeader( m_binaryReader );

      //Some packers (ASIT) indicate the wrong compressed size in the local headers
      //when compression method is STORED, so some verification is needed here:
      if( (ushort)itemInfo.CompressionMethod == 0 )
      {
        if( ( originalCompressedSize != 0 ) &&
          ( originalCompressedSize != itemInfo.CompressedSize ) )
        {
          string message = string.Format( "Compressed size mismatch on uncompressed item {0}. Local header stated {1} bytes while descriptor header states {2} bytes", itemInfo.FileName, originalCompressedSize, itemInfo.CompressedSize );
          throw new InvalidZipStructureException( message );
        }
      }
    }

    /// <summary>
    /// Called with the signature already consumed, so m_currentOffset is the offset just past it.
    /// The record size and version fields are read only to advance. The checked cast throws
    /// OverflowException for an offset above long.MaxValue.
    /// </summary>
    internal void ReadZip64EndHeader( ZipEndHeader endHeader )
    {
      endHeader.m_currentOffset = this.m_slidingWindowStream.GetRelativePosition( m_innerStreamPosition );

      ulong endHeaderBlockSize = this.ReadUInt64();
      UInt16 versionMadeBy = this.ReadUInt16();
      UInt16 versioNeeded = this.ReadUInt16();
      UInt32 currentDisk = this.ReadUInt32();
      UInt32 centralDisk = this.ReadUInt32();
      UInt64 centralOnCurrDisk = this.ReadUInt64();
      UInt64 centralHeaders = this.ReadUInt64();
      UInt64 centralSize = this.ReadUInt64();
      UInt64 centralOffset = this.ReadUInt64();   //can't be bigger than 64-bit singed

      endHeader.m_currentDiskNumber = currentDisk;
      endHeader.m_centralDiskNumber = centralDisk;
      endHeader.m_nbCentralOnCurrDisk = centralOnCurrDisk;
      endHeader.m_nbCentralHeaders = centralHeaders;
      endHeader.m_centralDirSize = centralSize;
      endHeader.m_centralDirOffset = checked( ( System.Int64 )centralOffset );
    }

    /// <summary>
    /// Stores the disk that holds the Zip64 end record, that record's offset, and the total disk
    /// count minus one as the current disk number. A total of 3 gives disk 2, and 0 stays 0.
    /// </summary>
    internal void ReadZip64EndHeaderLocator( ZipEndHeader endHeader )
    {
      UInt32 currentDisk = this.ReadUInt32();
      UInt64 centralOffset = this.ReadUInt64();   //can't be bigger than 64-bit singed
      UInt32 disksCount = this.ReadUInt32();

      endHeader.m_zip64EndHeaderDisk = currentDisk;
      endHeader.m_zip64EndHeaderOffset = checked( ( System.Int64 )centralOffset );
      endHeader.m_currentDiskNumber = disksCount;

      if( endHeader.m_currentDiskNumber > 0 )
        endHeader.m_currentDiskNumber = checked( endHeader.m_currentDiskNumber - 1 );
    }

    /// <summary>
    /// Like ReadZip64EndHeader, but with 16-bit and 32-bit fields widened into the header, followed
    /// by a comment of the stated length.
    /// </summary>
    internal void ReadEndHeader( ZipEndHeader endHeader )
    {
      endHeader.m_currentOffset = this.m_slidingWindowStream.GetRelativePosition( m_innerStreamPosition );

      UInt16 currentDisk = this.ReadUInt16();
      UInt16 centralDisk = this.ReadUInt16();
      UInt16 centralOnCurrDisk = this.ReadUInt16();
      UInt16 centralHeaders = this.ReadUInt16();
      UInt32 centralSize = this.ReadUInt32();
      UInt32 centralOffset = this.ReadUInt32();
      UInt16 length = this.ReadUInt16();

      endHeader.m_currentDiskNumber = currentDisk;
      endHeader.m_centralDiskNumber = centralDisk;
      endHeader.m_nbCentralOnCurrDisk = centralOnCurrDisk;
      endHeader.m_nbCentralHeaders = centralHeaders;
      endHeader.m_centralDirSize = centralSize;
      endHeader.m_centralDirOffset = centralOffset;
      endHeader.m_zipCommentLength = length;

      if( length > 0 )
      {
        // ReadBytes returns fewer bytes at the end of the stream, so a truncated comment shows up
        // as a short array and is reported as EndOfStreamException.
        byte[] bytes = this.ReadBytes( length );
        if( bytes.Length != length )
          throw new EndOfStreamException( "Unexpected end of stream while reading an ending header from a zip file." );

        //IMPORTANT:  Encoding.Default is not the current DOS encoding
        //But we cannot use Encoding.GetEncoding(437) here because
        //pclZip puts UTF-8 or others encoding in the comment. This
        //is fine with Encoding.Default.
        Encoding defaultEncoding = Encoding.Default;
        endHeader.m_zipComment = defaultEncoding.GetString( bytes, 0, bytes.Length );
      }
    }

    /// <summary>
    /// Reports decompressed bytes so far for the current item. The expected total is included only
    /// when the header's uncompressed size is not 0; otherwise the event args get the count alone.
    /// </summary>
    internal void OnByteProgression()
    {
      if( this.ByteProgression != null )
      {
        ZipReaderByteProgressionEventArgs eh = null;
        if( m_currentItemInfo.UncompressedSize != 0 )
          eh = new ZipReaderByteProgressionEventArgs( m_currentZipItemLocalHeader, m_uncompressedSize, m_currentItemInfo.UncompressedSize );
        else
          eh = new ZipReaderByteProgressionEventArgs( m_currentZipItemLocalHeader, m_uncompressedSize );

        this.ByteProgression( this, eh );
        eh = null;
      }
    }

    internal int Read( byte[] buffer, int offset, int count )
    {
      int read = 0;
      read = m_slidingWindowStream.Read( buffer, offset, count );
      return read;
    }

    internal void CentralHeaderReached()
    {
    }

    internal void EndHeaderReached()
    {
    }

    /// <summary>
    /// Searches from the current position for searchedSignature, then in turn for the central
    /// header, Zip64 end record, Zip64 locator and end record signatures, restarting each attempt
    /// from the same baseline. The ref argument tells the caller which one matched. It returns the
    /// offset from the input's start where the window stands after the match, or -1 with the window
    /// rewound to the baseline.
    /// </summary>
    internal long FindSignatureInBuffer( ref uint searchedSignature )
    {
      long position = -1;

      object baseLine = m_slidingWindowStream.AddRelativePosition();
      StreamSearcher searcher = new StreamSearcher( m_slidingWindowStream );

      if( ( position = this.FindSignatureInBuffer( searchedSignature, baseLine, searcher ) ) <= -1 )
      {
        searchedSignature = 0x02014b50;
        if( ( position = this.FindSignatureInBuffer( searchedSignature, baseLine, searcher ) ) <= -1 )
        {
          searchedSignature = 0x06064b50;
          if( ( position = this.FindSignatureInBuffer( searchedSignature, baseLine, searcher ) ) <= -1 )
          {
            searchedSignature = 0x07064b50;
            if( ( position = this.FindSignatureInBuffer( searchedSignature, baseLine, searcher ) ) <= -1 )
            {
              searchedSignature = 0x06054b50;
              position = this.FindSignatureInBuffer( searchedSignature, baseLine, searcher );
            }
          }
        }
      }

      if( position < 0 )
      {
        System.Int64 seekBack = m_slidingWindowStream.GetRelativePosition( baseLine );
        m_slidingWindowStream.SeekFromCurrentPosition( -seekBack );
      }

      m_slidingWindowStream.RemoveRelativePosition( baseLine );
      return position;
    }

    /// <summary>
    /// Rewinds to startingPosition and runs one search with the window locked; on a match the
    /// window stays where the searcher stopped.
    /// </summary>
    private long FindSignatureInBuffer( uint signature, object startingPosition, StreamSearcher searcher )
    {
      long sigPosition;

      System.Int64 seekBack = m_slidingWindowStream.GetRelativePosition( startingPosition );
      m_slidingWindowStream.SeekFromCurrentPosition( -seekBack );

      m_slidingWindowStream.LockWindow();

      if( searcher.Find( signature ) )
        sigPosition = m_slidingWindowStream.GetRelativePosition( m_innerStreamPosition );
      else
        sigPosition = -1;

      m_slidingWindowStream.UnlockWindow();

      return sigPosition;
    }

    /// <summary>
    /// Called after an item's data ends, from the byte after the data. It looks for a data
    /// descriptor when the item declares one and a local header otherwise, falling back to the
    /// end-of-archive records. It sets m_zipReaderState from the record found and throws when
    /// nothing matches.
    /// </summary>
    internal long ReadNextHeaderInLastReadBuffer( ReaderWriterItemInfo itemInfo )
    {
      bool headerFound = false;
      Int64 position = 0;
      UInt32 signature = 0;

      if( itemInfo.HasDescriptorHeader )
        signature = 0x08074b50;
      else
        signature = 0x04034b50;

      //Search from current pos to end of buffer
      position = this.FindSignatureInBuffer( ref signature );
      if( position > -1 )
        headerFound = true;

      if( !headerFound )
      {
        throw new InvalidZipStructureException( "Unable to find Zip header: " + signature.ToString( "X" ) + " (after item " + m_currentItemInfo.FileName + ")" );
      }

      // The search may have matched a fallback, so the state follows the signature actually found,
      // not the one first requested.
      switch( signature )
      {
        case 0x02014b50:  //central
          {
            m_zipReaderState = ZipReaderState.READ_CENTRAL_HEADER;
            break;
          }
        case 0x06064b50:  //end of all zip
          {
            m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER;
            break;
          }
        case 0x07064b50:  //end of all zip
          {
            m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR;
            break;
          }
        case 0x06054b50:  //end of all zip
          {
            m_zipReaderState = ZipReaderState.READ_ENDHEADER;
            break;
          }
        case 0x08074b50:  //data descriptor
          {
            m_zipReaderState = ZipReaderState.READ_DATA_DESCRIPTOR;
            break;
          }
        case 0x04034B50:  //Local other item
          {
            m_zipReaderState = ZipReaderState.READ_LOCAL_HEADER;
            break;
          }
        default:
          throw new ZipReaderException( "Unexpected ZipReader state." );
      }

      return position;
    }

    /// <summary>
    /// Each per-item chain starts from a new TransientStream around the shared window, not from the
    /// window itself.
    /// </summary>
    internal Stream GetRawInnerStream()
    {
      Stream innerStream = m_slidingWindowStream;
      innerStream = new TransientStream( innerStream );
      return innerStream;
    }

    /// <summary>
    /// Bounds the raw stream with a WindowStream of the compressed size when the local header
    /// supplies it: no descriptor, or a Stored item with a non-zero size. Otherwise the window is
    /// returned unbounded. For WinZip AES, the trailing 10-byte code is excluded: a compressed size
    /// of 1,034 gives a 1,024-byte window, and anything under 10 throws.
    /// </summary>
    internal Stream GetUnzipStream( ReaderWriterItemInfo itemInfo )
    {
      Stream unzipStream = this.GetRawInnerStream();
      long compressedSize = itemInfo.CompressedSize;
      bool darkCaseNoDataDescriptor = !itemInfo.HasDescriptorHeader
        || ( (ushort)itemInfo.CompressionMethod == 0 && compressedSize != 0 );

      if( darkCaseNoDataDescriptor )
      {
        if( itemInfo.Encrypted && itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes )
        {
          if( compressedSize < 10 )
            throw new ZipReaderException( "Compressed size of " + compressedSize.ToString() + "is invalid for item " + itemInfo.FileName + "." );
          compressedSize = checked( compressedSize - 10 );
        }

        unzipStream = new WindowStream( unzipStream, compressedSize );
      }
      return unzipStream;
    }

    /// <summary>
    /// The fixed-width readers below go through m_binaryReader, which reads from the sliding window
    /// in little-endian order.
    /// </summary>
    internal UInt16 ReadUInt16()
    {
      return m_binaryReader.ReadUInt16();
    }

    internal UInt32 ReadUInt32()
    {
      return m_binaryReader.ReadUInt32();
    }

    internal UInt64 ReadUInt64()
    {
      return m_binaryReader.ReadUInt64();
    }

    internal byte[] ReadBytes( int byteCount )
    {
      return m_binaryReader.ReadBytes( byteCount );
    }
    #endregion
  }
}
