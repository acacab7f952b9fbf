/*
 * Represents one entry of a zip archive for the storage layer, holding its ItemHeader and building
 * the streams that read and write its data. On read, the base stream is wrapped in decryption
 * (Compatible or WinZip AES), then decompression, then a CRC32 check unless AES is used. On write,
 * OpenWrite resets the header's method, encryption and counters, and OnPreparingWriteStream stacks
 * compression over encryption. OnWritingToStream then accumulates CRC32 and uncompressed size as
 * data passes, and OnClosingWriteStream restores TouchFile. Metadata setters change the shared
 * header and call RequiresUpdate, and any change on a folder also makes it persistent.
 */
using System;
using System.IO;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils;
using Xceed.Utils.Encryption;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  internal sealed class ZipItemHandler : StorageItemHandler
  {
    private ZipHandler m_zipHandler = null;
    /// <summary>
    /// Passed to, or stored as, the base item; every property below reads or writes this header
    /// directly.
    /// </summary>
    private ItemHeader m_header = null;
    private bool m_isRootFolder = false;
    /// <summary>
    /// Only folders use this: IsPersistent keeps a folder only while it exists and this is true.
    /// </summary>
    private bool m_folderPersistent = true;
    private string m_copyTemplate = string.Empty;
    /// <summary>
    /// When true and Compatible encryption is used, the next write stamps the current time; it is
    /// reset to true when a write stream closes.
    /// </summary>
    private bool m_touchFile = true;
    /// <summary>
    /// Set by OpenWrite; an empty value means the data is written unencrypted.
    /// </summary>
    private string m_encryptionPassword = string.Empty;

    public ZipItemHandler( ZipHandler zipHandler, ItemHeader header )
      : base( zipHandler, header )
    {
      if( zipHandler == null )
        throw new ArgumentNullException( "zipHandler" );
      if( header == null )
        throw new ArgumentNullException( "header" );

      m_zipHandler = zipHandler;
      m_header = header;
    }

    /// <summary>
    /// A one-character name is the root folder, which is treated as existing.
    /// </summary>
    public ZipItemHandler( ZipHandler zipHandler, string fullName )
      : this( zipHandler, fullName, fullName.Length == 1 )
    {
    }

    public ZipItemHandler( ZipHandler zipHandler, string fullName, bool exists )
      : base( zipHandler, exists )
    {
      if( zipHandler == null )
        throw new ArgumentNullException( "zipHandler" );
      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      m_zipHandler = zipHandler;
      m_item = m_header = new ItemHeader( fullName );
      m_isRootFolder = ( fullName.Length == 1 );
      // Names ending in the directory separator are folders and take their persistence from the
      // handler default; files keep the initial true.
      if( fullName.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
        m_folderPersistent = ( zipHandler.DefaultFolderPersistence != FolderPersistence.NotPersisted );
    }

    public override bool IsRootFolder
    {
      get
      {
        return m_isRootFolder;
      }
    }

    //  Not used in ZipHandler.
    protected override bool FullNameTooLong( string path, string name )
    {
      // Every name is accepted here regardless of its length.
      return false;
    }

    protected override Stream OnPreparingReadStream( FileSystemEventsSession session, FileShare share, Stream innerStream, object context )
    {
      // The context carries the decryption password; an encrypted item with an empty password is
      // rejected before any decryption layer is built.
      string decryptionPassword = (string)context;

      // Layers are added outward from the base stream: decryption first, then decompression, then
      // the CRC check, so each one reads the output of the layer below.
      innerStream = base.OnPreparingReadStream( session, share, innerStream, context );

      try
      {
        bool doesCrc = true;

        if( this.Encrypted )
        {
          if( decryptionPassword.Length == 0 )
          {
            throw new InvalidDecryptionPasswordException( "The decryption password is empty.", m_zipHandler.LastZipFile );
          }

          switch( m_header.EncryptionMethod )
          {
            case Xceed.Zip.EncryptionMethod.Compatible:
              // With a descriptor header the salt is the key saved at write time; otherwise it is
              // the top 16 bits of the CRC, e.g. a CRC of 0x12345678 gives 0x1234.
              long salt = ( m_header.HasDescriptorHeader ) ? m_header.OriginalEncryptionKey : this.Crc32 >> 16;

              try
              {
                innerStream = new ZCryptStream( innerStream, decryptionPassword, salt, false );
              }
              catch( ZCryptException )
              {
                // A ZCryptException while opening means the password failed the check, so it
                // surfaces as a password error.
                throw new InvalidDecryptionPasswordException( "The decryption password is invalid." );
              }

              break;

            case Xceed.Zip.EncryptionMethod.WinZipAes:
              // Reading AES data needs the WinZipAes feature license.
              Licenser.VerifyLicense( FeatureID.WinZipAes );

              DisposableResourceManager manager = this.ZipHandler.DisposableResourceManager;
              // Key derivation and the AES algorithm come from managers shared through the
              // ZipHandler, not built per stream.
              Rfc2898DeriveBytesManager deriveBytesManager = manager.ObtainResource<Rfc2898DeriveBytesManager>( 1 );

              innerStream = new AesEncryptionStream( innerStream, ZipHandler.AesAlgorithmManager, deriveBytesManager, decryptionPassword, m_header.EncryptionStrength, false );
              // AES items skip the CRC32 check here, matching OnWritingToStream, which leaves
              // their CRC untouched.
              doesCrc = false;
              break;

            default:
              throw new FileSystemNotSupportedException( "Unsupported encryption method '" + m_header.EncryptionMethod.ToString() + "'." );
          }
        }

        try
        {
          // LZMA is the one method that needs a decompressor built with the stored sizes and the
          // Zip 5.7 LZMA header type; every other method goes through the generic
          // CompressedStream.
          if( this.CompressionMethod != Xceed.Compression.CompressionMethod.LZMA )
          {
            innerStream = new CompressedStream( innerStream, this.CompressionMethod, this.CompressionLevel );
          }
          else
          {
            long compressedSize = this.CompressedSize;
            long uncompressedSize = this.UncompressedSize;

            if( m_header.UsesLZMAEndOfStreamMarker &&
                this.Encrypted &&
                m_header.EncryptionMethod == Xceed.Zip.EncryptionMethod.WinZipAes )
            {
              // For AES items whose LZMA data ends with an end marker, both sizes are passed as
              // -1, so the decompressor is not given the stored sizes.
              compressedSize = -1;
              uncompressedSize = -1;
            }

            Decompressor decompressor =
              DecompressorFactory.CreateLzmaDecompressor( compressedSize,
                                                          uncompressedSize,
                                                          Xceed.Compression.LZMA.LZMAHeaderType.Zip5_7 );

            innerStream = new CompressedStream( innerStream, decompressor );
          }
        }
        catch( ArgumentException exception )
        {
          // An ArgumentException from building the decompression layer is reported as an unknown
          // compression method in the archive.
          throw new InvalidZipStructureException( "The file is compressed with an unknown compression method.",
                                                  m_zipHandler.LastZipFile, exception );
        }

        if( doesCrc )
        {
          // The ChecksumStream is given the stored CRC32, cast to int, as the value the
          // decompressed data is checked against.
          return new ChecksumStream( innerStream, ChecksumType.CRC32, (int)this.Crc32 );
        }

        return innerStream;
      }
      catch
      {
        throw;
      }
    }

    protected override Stream OnPreparingWriteStream( FileSystemEventsSession session, Stream stream )
    {
      // Base preparation runs first; the local header work, license checks, encryption and
      // compression are then layered on its result.
      stream = base.OnPreparingWriteStream( session, stream );

      // Only Compatible encryption with TouchFile set stamps fresh modified and accessed times,
      // and it does so before the header work.
      if( this.TouchFile && EncryptionPassword.Length > 0 &&
          m_header.EncryptionMethod == Xceed.Zip.EncryptionMethod.Compatible )
      {
        m_header.LastModifiedDateTime = DateTime.Now;
        m_header.LastAccessedDateTime = m_header.LastModifiedDateTime;
      }

      // WriteLocalHeader settles the descriptor-header flag and drops unavailable extra headers
      // before any data layer exists.
      this.WriteLocalHeader( session, stream );

      // Deflate64, BWT/BZip2 and PPMd each need their own feature license, checked before encoding
      // starts.
      if( m_header.CompressionMethod == Xceed.Zip.ZipCompressionMethod.Deflated64 )
      {
        Licenser.VerifyLicense( FeatureID.Deflate64 );
      }
      else if( m_header.CompressionMethod == Xceed.Zip.ZipCompressionMethod.BWT ||
               m_header.CompressionMethod == Xceed.Zip.ZipCompressionMethod.BZip2 )
      {
        Licenser.VerifyLicense( FeatureID.BZip2_BWT );
      }
      else if( m_header.CompressionMethod == Xceed.Zip.ZipCompressionMethod.PPMd )
      {
        Licenser.VerifyLicense( FeatureID.PPMd );
      }

      CompressedStream compressedStream = null;
      Stream preparedStream = stream;

      try
      {
        if( EncryptionPassword.Length > 0 )
        {
          switch( m_header.EncryptionMethod )
          {
            case Xceed.Zip.EncryptionMethod.Compatible:
              // The header's EncryptionKey is the salt here; OnPreparingReadStream reads the same
              // value back through OriginalEncryptionKey when a descriptor header exists.
              preparedStream = new ZCryptStream( stream, this.EncryptionPassword, (long)m_header.EncryptionKey, true );

              // The headers keep the time the check byte comes from, and their size is known anew.
              m_header.OriginalEncryptionKey = m_header.EncryptionKey;
              m_header.KnowsHeaderSize = false;
              break;

            case Xceed.Zip.EncryptionMethod.WinZipAes:
              Licenser.VerifyLicense( FeatureID.WinZipAes );

              DisposableResourceManager manager = this.ZipHandler.DisposableResourceManager;
              Rfc2898DeriveBytesManager deriveBytesManager = manager.ObtainResource<Rfc2898DeriveBytesManager>( 1 );

              preparedStream = new AesEncryptionStream( stream, ZipHandler.AesAlgorithmManager, deriveBytesManager, this.EncryptionPassword, m_header.EncryptionStrength, true );
              break;

            default:
              throw new FileSystemNotSupportedException( "Unsupported encryption method '" + m_header.EncryptionMethod.ToString() + "'." );
          }
        }

        if( m_header.CompressionMethod == ZipCompressionMethod.LZMA )
        {
          // LZMA data is always written with an end marker, and the read side checks this flag
          // when it chooses the sizes for the decompressor.
          m_header.UsesLZMAEndOfStreamMarker = true;

          compressedStream =
            new CompressedStream( preparedStream,
                                  CompressorFactory.CreateLzmaCompressor( m_header.CompressionLevel, Xceed.Compression.LZMA.LZMAHeaderType.Zip5_7 ) );
        }
        else
        {
          // Compression sits over the encryption layer, so data is compressed first and the
          // compressed bytes are then encrypted.
          compressedStream = new CompressedStream( preparedStream, this.CompressionMethod, m_header.CompressionLevel );
        }
      }
      catch( Exception exception )
      {
        // On failure, the compression layer is closed if it was built, or else the incoming
        // stream; the error is then rethrown.
        if( compressedStream != null )
        {
          compressedStream.Close();
        }
        else if( stream != null )
        {
          stream.Close();
        }

        // Compression engine errors become ZipIOException; anything else propagates unchanged.
        if( exception is CompressionException )
          throw new ZipIOException( "An exception occurred in the compression engine.", m_zipHandler.LastZipFile, exception );

        throw;
      }

      //  Remove invalid/incompatible extra headers.

      for( int i = m_header.ExtraHeaders.Count - 1; i >= 0; i-- )
      {
        // Same pruning as WriteLocalHeader, repeated after the layers are built: unknown extra
        // headers stay, and known ones missing from AvailableExtraHeaders are removed.
        ExtraHeader extraHeader = m_header.ExtraHeaders[ i ];

        if( !( extraHeader is UnknownExtraHeader ) && ZipHandler.AvailableExtraHeaders.Find( extraHeader.Signature ) == null )
        {
          m_header.ExtraHeaders.RemoveAt( i );
        }
      }

      // The caller receives the compression layer, which is the outermost stream.
      return compressedStream;
    }

    public ZipHandler ZipHandler
    {
      get
      {
        return m_zipHandler;
      }
    }

    public override bool IsFolder
    {
      get
      {
        return m_header.IsFolder;
      }
    }


    public FileAttributes FileAttributes
    {
      get
      {
        return m_header.FileAttributes;
      }
      set
      {
        // A value whose Directory flag disagrees with the item kind throws before anything
        // changes.
        this.ValidateFileAttributes( value );

        if( this.FileAttributes != value )
        {
          m_header.FileAttributes = value;
          // A real change on a folder makes it persistent so IsPersistent keeps it; every metadata
          // setter follows the same rule.
          if( this.IsFolder )
            this.FolderPersistent = true;
          this.RequiresUpdate();
        }
      }
    }

    public DateTime CreationDateTime
    {
      get
      {
        return m_header.CreationDateTime;
      }
      set
      {
        if( m_header.CreationDateTime != value )
        {
          m_header.CreationDateTime = value;
          if( this.IsFolder )
            this.FolderPersistent = true;
          this.RequiresUpdate();
        }
      }
    }

    public DateTime LastModifiedDateTime
    {
      get
      {
        return m_header.LastModifiedDateTime;
      }
      set
      {
        // this is effectively a no-op if can't set last-write dt
        if( this.CannotSetLastModifiedDateTime() )
          return;
        this.SetLastModifiedDateTimeCore( value );
      }
    }

    public void ValidateFileAttributes( FileAttributes attributes )
    {
      // The Directory flag must match IsFolder in both directions; other flags are not checked.
      if( ( attributes & FileAttributes.Directory ) == 0 && this.IsFolder )
      {
        throw new ArgumentException( "A folder can't be turned into a file." );
      }
      if( ( attributes & FileAttributes.Directory ) != 0 && !this.IsFolder )
      {
        throw new ArgumentException( "A file can't be turned into a folder." );
      }
    }
    public bool CannotSetLastModifiedDateTime()
    {
      // Only files with Compatible encryption and a descriptor header are frozen; SetMetadata and
      // the LastModifiedDateTime setter both skip the change silently for them.
      return ( !IsFolder && Encrypted && this.EncryptionMethod == EncryptionMethod.Compatible && m_header.HasDescriptorHeader );
    }
    public void SetLastModifiedDateTimeCore( DateTime value )
    {
      // An equal value leaves the item untouched, so no update is requested.
      if( m_header.LastModifiedDateTime != value )
      {
        m_header.LastModifiedDateTime = value;
        if( this.IsFolder )
          this.FolderPersistent = true;
        this.RequiresUpdate();
      }
    }

    public void GetMetadata( ref DateTime? creationDateTime, ref DateTime? lastWriteDateTime, ref DateTime? lastAccessDateTime, ref FileAttributes? attributes, ref string comment )
    {
      // Every output is filled from the header, whatever the caller passed in.
      creationDateTime = m_header.CreationDateTime;
      lastWriteDateTime = m_header.LastModifiedDateTime;
      lastAccessDateTime = m_header.LastAccessedDateTime;
      attributes = m_header.FileAttributes;
      comment = m_header.FileComment;
    }

    public void SetMetadata( DateTime? creationDateTime, DateTime? lastWriteDateTime, DateTime? lastAccessDateTime, FileAttributes? attributes, string comment )
    {
      // A null argument leaves that value unchanged; dirty gathers the changes so folder
      // persistence and RequiresUpdate happen once at the end.
      bool dirty = false;

      if( creationDateTime.HasValue )
      {
        if( !m_header.CreationDateTime.Equals( creationDateTime.Value ) )
        {
          m_header.CreationDateTime = creationDateTime.Value;
          dirty = true;
        }
      }

      if( lastWriteDateTime.HasValue )
      {
        // A blocked last-write time is ignored without error, while the other values still apply.
        if( !m_header.LastModifiedDateTime.Equals( lastWriteDateTime.Value ) && !this.CannotSetLastModifiedDateTime() )
        {
          m_header.LastModifiedDateTime = lastWriteDateTime.Value;
          dirty = true;
        }
      }

      if( lastAccessDateTime.HasValue )
      {
        if( !m_header.LastAccessedDateTime.Equals( lastAccessDateTime.Value ) )
        {
          m_header.LastAccessedDateTime = lastAccessDateTime.Value;
          dirty = true;
        }
      }

      if( comment != null )
      {
        if( !m_header.FileComment.Equals( comment ) )
        {
          m_header.FileComment = comment;
          dirty = true;
        }
      }

      // Attributes are validated only when they differ, so passing the current value never throws.
      if( attributes != null && m_header.FileAttributes != (FileAttributes)attributes )
      {
        this.ValidateFileAttributes( (FileAttributes)attributes );
        m_header.FileAttributes = (FileAttributes)attributes;
        dirty = true;
      }

      if( dirty )
      {
        if( this.IsFolder )
          this.FolderPersistent = true;
        this.RequiresUpdate();
      }
    }

    /// <summary>
    /// Read by OnPreparingWriteStream and set back to true by OnClosingWriteStream, so clearing it
    /// affects a single write.
    /// </summary>
    public bool TouchFile
    {
      get
      {
        return m_touchFile;
      }
      set
      {
        m_touchFile = value;
      }
    }

    public DateTime LastAccessDateTime
    {
      get
      {
        return m_header.LastAccessedDateTime;
      }
      set
      {
        if( m_header.LastAccessedDateTime != value )
        {
          m_header.LastAccessedDateTime = value;
          if( this.IsFolder )
            this.FolderPersistent = true;
          this.RequiresUpdate();
        }
      }
    }

    public CompressionLevel CompressionLevel
    {
      get
      {
        return m_header.CompressionLevel;
      }
      set
      {
        // Changes only the header used by the next write stream; unlike the metadata setters, it
        // requests no update.
        m_header.CompressionLevel = value;
      }
    }

    public Xceed.Compression.CompressionMethod CompressionMethod
    {
      get
      {
        // The cast relies on ZipCompressionMethod and the compression library's enum sharing their
        // numeric values.
        return ( Xceed.Compression.CompressionMethod )m_header.CompressionMethod;
      }
    }

    /// <summary>
    /// Zeroed by OpenWrite and accumulated by OnWritingToStream during a write.
    /// </summary>
    public uint Crc32
    {
      get
      {
        return m_header.Crc32;
      }
      set
      {
        m_header.Crc32 = value;
      }
    }

    public long CompressedSize
    {
      get
      {
        return m_header.CompressedSize;
      }
      set
      {
        m_header.CompressedSize = value;
      }
    }

    /// <summary>
    /// Zeroed by OpenWrite and increased by OnWritingToStream for every block written.
    /// </summary>
    public long UncompressedSize
    {
      get
      {
        return m_header.UncompressedSize;
      }
      set
      {
        m_header.UncompressedSize = value;
      }
    }

    public string FileComment
    {
      get
      {
        return m_header.FileComment;
      }
      set
      {
        if( m_header.FileComment != value )
        {
          m_header.FileComment = value;
          if( this.IsFolder )
            this.FolderPersistent = true;
          this.RequiresUpdate();
        }
      }
    }

    public bool Encrypted
    {
      get
      {
        return m_header.Encrypted;
      }
    }

    public Xceed.Zip.EncryptionMethod EncryptionMethod
    {
      get
      {
        return m_header.EncryptionMethod;
      }
    }

    public int EncryptionStrength
    {
      get
      {
        return m_header.EncryptionStrength;
      }
    }

    /// <summary>
    /// Set by OpenWrite; a non-empty value turns on encryption in OnPreparingWriteStream.
    /// </summary>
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

    public bool FolderPersistent
    {
      get
      {
        return m_folderPersistent;
      }
      set
      {
        // Only a real change requests an update.
        if( m_folderPersistent != value )
        {
          m_folderPersistent = value;
          this.RequiresUpdate();
        }
      }
    }

    public uint DiskNumber
    {
      get
      {
        // The disk that holds this item's local header.
        return m_header.LocalHeaderDisk;
      }
    }

    public ExtraHeaderList ExtraHeaders
    {
      get
      {
        return m_header.ExtraHeaders;
      }
    }

    public bool LanguageEncoding
    {
      get
      {
        return m_header.LanguageEncoding;
      }
      set
      {
        m_header.LanguageEncoding = value;
      }
    }

    public bool UnicodeOnNonASCIIOnly
    {
      get
      {
        return m_header.UnicodeOnNonASCIIOnly;
      }
      set
      {
        m_header.UnicodeOnNonASCIIOnly = value;
      }
    }

    public Stream OpenRead( FileSystemEventsSession session, FileShare share, string decryptionPassword )
    {
      try
      {
        // Compression engine errors and I/O errors are rethrown as ZipIOException; only the first
        // keeps the archive file.
        return base.OpenRead( session, share, decryptionPassword );
      }
      catch( CompressionException exception )
      {
        throw new ZipIOException( "An exception occurred in the compression engine.", m_zipHandler.LastZipFile, exception );
      }
      catch( IOException exception )
      {
        throw new ZipIOException( ( AbstractFile )null, exception );
      }
    }

    public Stream OpenWrite( FileSystemEventsSession session, FileShare share, bool createWrite,
      Xceed.Compression.CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword,
      Xceed.Zip.EncryptionMethod encryptionMethod, int encryptionStrength, TextEncoding textEncoding, UnicodeUsagePolicy unicodeUsagePolicy )
    {
      // A null password throws, while an empty one means no encryption.
      if( encryptionPassword == null )
        throw new ArgumentNullException( "encryptionPassword" );

      // The data, its checksum and sizes are written anew.
      m_header.CompressionMethod = ( ZipCompressionMethod )compressionMethod;
      m_header.CompressionLevel = compressionLevel;
      m_header.Encrypted = ( encryptionPassword.Length > 0 );
      m_header.EncryptionMethod = encryptionMethod;

      // Strength is stored only for WinZip AES; for other methods the header keeps its previous
      // value.
      if( encryptionMethod == Xceed.Zip.EncryptionMethod.WinZipAes )
        m_header.EncryptionStrength = encryptionStrength;

      // An existing item keeps the encoding of its name.
      if( createWrite )
      {
        m_header.LanguageEncoding = ( textEncoding == TextEncoding.Unicode );
        m_header.UnicodeOnNonASCIIOnly = ( unicodeUsagePolicy == UnicodeUsagePolicy.NonASCIIOnly );
      }

      // The write starts with a descriptor header and zeroed CRC and sizes; WriteLocalHeader may
      // clear the descriptor, and OnWritingToStream rebuilds the totals.
      m_header.HasDescriptorHeader = true;
      m_header.Crc32 = 0;
      m_header.CompressedSize = 0;
      m_header.UncompressedSize = 0;

      m_encryptionPassword = encryptionPassword;

      return this.OpenWrite( session, createWrite );
    }

    public void WriteCentralHeader( ISpannedStorage storage, Stream stream, EndHeader endHeader )
    {
      // checked makes any overflow in the counters or sizes throw OverflowException instead of
      // wrapping.
      checked
      {
        if( stream == null )
          throw new ArgumentNullException( "stream" );
        if( endHeader == null )
          throw new ArgumentNullException( "endHeader" );

        int headerSize;
        // The disk number is captured before writing, so a later difference shows that the header
        // crossed onto a new disk.
        uint centralDiskNumber = storage.CurrentDiskNumber;

        long endOfCentralDirOffset = m_header.WriteCentralHeader( stream, out headerSize );

        if( endHeader.CentralHeadersTotal == 0 )
        {
          // The first central header fixes where the central directory starts and on which disk,
          // using the offset returned by ItemHeader.WriteCentralHeader.
          endHeader.CentralDirectoryOffset = endOfCentralDirOffset;
          endHeader.CentralDiskNumber = storage.CurrentDiskNumber;
        }
        else if( storage.CurrentDiskNumber != centralDiskNumber )
        {
          // Reset to 0 and incremented below: 3 headers on disk 0 followed by a 4th that ends on
          // disk 1 leave 1 on the current disk and 4 in total.
          endHeader.CentralHeadersCurrentDisk = 0;
        }

        endHeader.CentralDirectorySize += (ulong)headerSize;
        endHeader.CentralHeadersCurrentDisk++;
        endHeader.CentralHeadersTotal++;
      }
    }

    public void WriteLocalHeader( FileSystemEventsSession session, Stream stream )
    {
      try
      {
        // The descriptor header survives only for files with Compatible encryption; folders and
        // all other files lose it.
        if( this.IsFolder )
        {
          m_header.HasDescriptorHeader = false;
        }
        else if( !this.Encrypted || this.EncryptionMethod != Xceed.Zip.EncryptionMethod.Compatible )
        {
          m_header.HasDescriptorHeader = false;
        }

        // Walks backwards so RemoveAt does not shift unvisited entries; unknown extra headers
        // stay, and known ones not registered in AvailableExtraHeaders are removed.
        for( int i = m_header.ExtraHeaders.Count - 1; i >= 0; i-- )
        {
          ExtraHeader extraHeader = m_header.ExtraHeaders[ i ];

          if( !( extraHeader is UnknownExtraHeader ) && ZipHandler.AvailableExtraHeaders.Find( extraHeader.Signature ) == null )
          {
            m_header.ExtraHeaders.RemoveAt( i );
          }
        }
      }
      catch( FileSystemIOException exception )
      {
        // Both storage errors and plain I/O errors are reported against the last archive file.
        throw new ZipIOException( m_zipHandler.LastZipFile, exception );
      }
      catch( IOException exception )
      {
        throw new ZipIOException( m_zipHandler.LastZipFile, exception );
      }
    }

    protected override void OnCreated( bool createdForImmediateWrite )
    {
      // A MinValue modified time means none was set, so all three times get the same current
      // instant.
      if( this.LastModifiedDateTime == DateTime.MinValue )
      {
        DateTime now = DateTime.Now;

        m_header.LastModifiedDateTime = now;
        m_header.CreationDateTime = now;
        m_header.LastAccessedDateTime = now;
      }

      // Items not created for an immediate write get no descriptor header.
      if( !createdForImmediateWrite )
      {
        m_header.HasDescriptorHeader = false;
      }

      base.OnCreated( createdForImmediateWrite );
    }

    protected override void OnDeleted()
    {
      base.OnDeleted();
    }

    protected override bool IsPersistent()
    {
      // Files defer to the base rule; folders must exist and be marked persistent.
      if( !this.IsFolder )
        return base.IsPersistent();

      return this.Exists && this.FolderPersistent;
    }

    private void OnReadingFromStreamEvent( object sender, DataNotifyStreamArgs args )
    {
    }

    protected override void OnWritingToStream( NotifyStream stream, DataNotifyStreamArgs args )
    {
      ItemHeader header = m_header;

      // The CRC is folded in block by block, starting from the value OpenWrite zeroed, except for
      // WinZip AES items.
      if( !header.Encrypted || header.EncryptionMethod != Xceed.Zip.EncryptionMethod.WinZipAes )
      {
        header.Crc32 =
          ChecksumStream.CalculateCrc32( args.Buffer, args.Offset, args.Count, header.Crc32 );
      }

      // Counts the bytes handed to the write stream, e.g. writes of 100 then 50 bytes give 150.
      header.UncompressedSize += args.Count;
    }

    protected override void OnClosingWriteStream( NotifyStream stream, Stream storageStream )
    {
      // Restores the default so a cleared TouchFile affects only one write.
      this.TouchFile = true;
    }
  }
}
