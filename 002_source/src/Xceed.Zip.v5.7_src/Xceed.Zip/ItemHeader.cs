/*
 * Models one ZIP entry and converts it to and from three records: the central directory record,
 * the local header before the entry data, and the optional data descriptor after it. Reads fill
 * the item from a BinaryReader already positioned past the record signature. Writes encode into a
 * memory buffer, then pass the bytes to the ISpannedStream in the destination stack so each record
 * stays on one disk. Name and comment encodings are chosen per call from the general bit flags and
 * the packed m_flags word. The StorageItem overrides drive these records through the header, data
 * and footer phases.
 */
using System;
using System.IO;
using System.Text;
using Xceed.Compression;
using Xceed.Utils.Dates;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;
using Xceed.Utils.Text;

namespace Xceed.Zip
{
  /// <summary>
  /// Storage item for a ZIP entry. Most scalar state lives in fields, and boolean options are bits
  /// of m_flags or of the general bit flags. KnowsHeaderSize must be cleared whenever a change
  /// could alter the encoded local header length.
  /// </summary>
  internal class ItemHeader : StorageItem
  {
    /// <summary>
    /// With an empty name, the default extra headers are not added and IsFolder stays false.
    /// </summary>
    public ItemHeader()
      : this( string.Empty )
    {
    }

    public ItemHeader( string filename )
      : this( filename, null )
    {
    }

    /// <summary>
    /// filename must not be null, because EndsWith is called on it. A caller-supplied extraHeaders
    /// list is used directly. When the name is non-empty, it receives one new instance of each
    /// ZipHandler.DefaultExtraHeaders entry.
    /// </summary>
    public ItemHeader( string filename, ExtraHeaderList extraHeaders )
    {
      if( extraHeaders == null )
      {
        extraHeaders = new ExtraHeaderList();
      }

      m_extraHeaders = extraHeaders;

      m_fileName = filename;

      // A trailing directory separator marks the entry as a folder by setting the Directory DOS
      // attribute.
      this.IsFolder = ( filename.EndsWith( Path.DirectorySeparatorChar.ToString() ) );

      // A new item has no original DOS time, so Compatible encryption writes the time derived from
      // LastModifiedDateTime.
      m_originalLastModFileTime = null;

      if( !string.IsNullOrEmpty( filename ) )
      {
        foreach( ExtraHeader availableExtraHeader in ZipHandler.DefaultExtraHeaders )
        {
          m_extraHeaders.Add( availableExtraHeader.CreateInstance( this ) );
        }
      }

      // Sets the dates-changeable and local-OEM-code-page bits, and puts 0x3F in the low byte that
      // holds the unknown-character fallback. Every other m_flags bit starts clear, including
      // KnowsHeaderSize.
      m_flags = MaskCanChangeDates | MaskUseLocalMachineOEMCodePageForFilenames | 0x3F;
    }

    /// <summary>
    /// Once KnowsHeaderSize is set, the cached Location.HeaderSize is returned. Otherwise the size
    /// is measured by actually encoding a local header.
    /// </summary>
    public override long CurrentHeaderSize
    {
      get
      {
        if( this.KnowsHeaderSize )
        {
          return this.Location.HeaderSize;
        }

        IZipHeaderManager headerManager = ZipHandler.ZipHeaderManager;

        // Both objects come from pools and are returned in the finally block, even when encoding
        // throws.
        ZipHeaderBinaryWriterCache ZipHeaderBinaryWriterCache = headerManager.ZipHeaderBinaryWriterCache;
        TransientDataCache transientDataCache = headerManager.TransientDataCache;

        BinaryWriter writer = ZipHeaderBinaryWriterCache.AcquireObject();
        TransientData transientData = transientDataCache.AcquireObject();

        try
        {
          // WriteLocalHeader changes GeneralBitFlags, VersionNeeded, VersionMadeBy and
          // LanguageEncoding, so this throwaway encoding runs on a clone and leaves the item
          // untouched. The clone is shallow and shares ExtraHeaders and the strings with this
          // item.
          ItemHeader clonedItemHeader = this.Clone();

          Stream stream = writer.BaseStream;
          // The pooled writer's stream may not start at position 0, so the size is the distance
          // moved rather than the final position.
          long startPosition = stream.Position;

          clonedItemHeader.WriteLocalHeader( writer, transientData, ZipHandler.AvailableExtraHeaders );

          return (int)( stream.Position - startPosition );
        }
        finally
        {
          transientDataCache.ReleaseObject( transientData );
          ZipHeaderBinaryWriterCache.ReleaseObject( writer );
        }
      }
    }

    /// <summary>
    /// Bytes of the data descriptor after the entry data. It is 0 without the DescriptorHeader
    /// flag, 16 with 32-bit sizes, and 24 once the Zip64 flag switches to 64-bit sizes.
    /// </summary>
    public override long CurrentFooterSize
    {
      get
      {
        if( !this.HasDescriptorHeader )
          return 0;

        if( !this.HasZip64ExtraHeader )
          return ItemHeader.DescriptorHeaderSize;

        return ItemHeader.Zip64DescriptorHeaderSize;
      }
    }

    public override string FullName
    {
      get
      {
        return this.FileName;
      }
      set
      {
        this.FileName = value;
      }
    }

    /// <summary>
    /// Central records embed LocalHeaderDisk and LocalHeaderOffset, and both depend on where the
    /// item sits.
    /// </summary>
    public override bool RequiresUpdateOnMove
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Storage-layer read step. It consumes one central directory record from the session's reader,
    /// whose signature has already been read, and points Location.Offset at the item's local
    /// header. The item is then marked UpToDate, and the constant 4 is returned.
    /// </summary>
    public override long ReadHeader( Utils.Storage.ReadItemsSession readItemsSession, Stream source )
    {
      // The session must be a ZipReadItemsSession. For any other type the as-cast yields null, and
      // the next line throws NullReferenceException.
      ZipReadItemsSession zipReadSession = readItemsSession as ZipReadItemsSession;
      BinaryReader reader = zipReadSession.BinaryReader;

      this.ReadCentralHeader( reader );

      this.Location.Offset = m_localHeaderOffset;

      long localHeaderSize = 4;

      this.State = StorageItemState.UpToDate;

      return localHeaderSize;
    }

    /// <summary>
    /// Disk on which the local header begins; the same field backs LocalHeaderDisk.
    /// </summary>
    public override uint DiskNumber()
    {
      return m_diskNumberStart;
    }

    /// <summary>
    /// Reports how many bytes of entry data follow the header, without touching the stream.
    /// </summary>
    public override long SkipData( Utils.Storage.ReadItemsSession readItemsSession, Stream source )
    {
      return this.CompressedSize;
    }

    /// <summary>
    /// Writes the local header at the current storage position, then records where it actually
    /// landed.
    /// </summary>
    public override long WriteHeader( Stream dest )
    {
      // These are set before encoding, so the values seen by WriteLocalHeader and its extra
      // headers match Location.
      this.LocalHeaderDisk = this.Location.DiskNumber;
      this.LocalHeaderOffset = this.Location.Offset;

      int localHeaderSize;

      long headerOffset = this.WriteLocalHeader( dest, out localHeaderSize );

      // A local header that does not fit at the end of a disk begins the next one.
      if( headerOffset != this.LocalHeaderOffset )
      {
        // The spanned stream's current disk is the one the header moved to. Both the item and
        // Location are updated, so the central record written later by WriteCentralHeader points
        // at it.
        this.LocalHeaderDisk = this.Location.DiskNumber = PassThroughStream.Find<Xceed.Utils.Storage.ISpannedStream>( dest ).DiskNumber;
        this.LocalHeaderOffset = this.Location.Offset = headerOffset;
      }

      // Without a descriptor, the item is complete once its header is written. Otherwise
      // WriteFooter sets UpToDate after writing the descriptor.
      long currentFooterSize = this.CurrentFooterSize;
      if( currentFooterSize == 0 )
      {
        this.State = StorageItemState.UpToDate;
      }
      this.Location.FooterSize = currentFooterSize;

      // Makes CurrentHeaderSize return Location.HeaderSize instead of re-encoding.
      this.KnowsHeaderSize = true;

      return localHeaderSize;
    }

    /// <summary>
    /// Emits the data descriptor only when the DescriptorHeader flag is set. Otherwise it returns 0
    /// bytes and leaves State unchanged.
    /// </summary>
    public override long WriteFooter( Stream dest )
    {
      int footerSize = 0;

      if( this.HasDescriptorHeader )
      {
        this.WriteDescriptorHeader( dest, out footerSize );

        this.State = StorageItemState.UpToDate;
      }

      return footerSize;
    }

    /// <summary>
    /// Shallow copy: reference fields such as ExtraHeaders and the strings are shared with the
    /// original.
    /// </summary>
    public ItemHeader Clone()
    {
      ItemHeader clone = (ItemHeader)this.MemberwiseClone();

      return clone;
    }

    public ZipVersionField VersionMadeBy
    {
      get
      {
        return m_versionMadeBy;
      }
      set
      {
        m_versionMadeBy = value;
      }
    }

    public ZipVersionField VersionNeeded
    {
      get
      {
        return m_versionNeeded;
      }
      set
      {
        m_versionNeeded = value;
      }
    }

    public ZipGeneralBitFlags GeneralBitFlags
    {
      get
      {
        return m_generalBitFlags;
      }
      set
      {
        m_generalBitFlags = value;
      }
    }

    public ZipCompressionMethod CompressionMethod
    {
      get
      {
        return m_compressionMethod;
      }
      set
      {
        m_compressionMethod = value;
      }
    }

    public CompressionLevel CompressionLevel
    {
      get
      {
        return m_compressionLevel;
      }
      set
      {
        m_compressionLevel = value;
      }
    }

    public ZipInternalFlags InternalFileAttribs
    {
      get
      {
        return m_internalFileAttribs;
      }
      set
      {
        m_internalFileAttribs = value;
      }
    }

    public ZipDOSAttributes ExternalFileAttribs
    {
      get
      {
        return m_externalFileAttribs;
      }
      set
      {
        m_externalFileAttribs = value;
      }
    }

    /// <summary>
    /// Like the other two date setters, an assignment is silently ignored while CanChangeDates is
    /// false.
    /// </summary>
    public DateTime LastModifiedDateTime
    {
      get
      {
        return m_lastModifiedDateTime;
      }
      set
      {
        if( this.CanChangeDates )
        {
          m_lastModifiedDateTime = value;
        }
      }
    }

    public DateTime LastAccessedDateTime
    {
      get
      {
        return m_lastAccessedDateTime;
      }
      set
      {
        if( this.CanChangeDates )
        {
          m_lastAccessedDateTime = value;
        }
      }
    }

    public DateTime CreationDateTime
    {
      get
      {
        return m_creationDateTime;
      }
      set
      {
        if( this.CanChangeDates )
        {
          m_creationDateTime = value;
        }
      }
    }

    /// <summary>
    /// Bit MaskCanChangeDates of m_flags. It gates the three date setters, and ReadExtraHeaders
    /// forces it on.
    /// </summary>
    public bool CanChangeDates
    {
      get
      {
        return ( ( m_flags & MaskCanChangeDates ) != 0 );
      }
      set
      {
        if( value )
        {
          m_flags |= MaskCanChangeDates;
        }
        else
        {
          m_flags &= ~MaskCanChangeDates;
        }
      }
    }

    public bool Streaming
    {
      get
      {
        return ( ( m_flags & MaskStreaming ) != 0 );
      }
      set
      {
        if( value )
        {
          m_flags |= MaskStreaming;
        }
        else
        {
          m_flags &= ~MaskStreaming;
        }
      }
    }

    /// <summary>
    /// Also forces the header size to be recomputed. The flag switches the descriptor to 64-bit
    /// sizes and makes WriteLocalHeader raise VersionNeeded to VerZip64.
    /// </summary>
    public bool HasZip64ExtraHeader
    {
      get
      {
        return ( ( m_flags & MaskHasZip64ExtraHeader ) != 0 );
      }
      set
      {
        if( value )
        {
          m_flags |= MaskHasZip64ExtraHeader;
        }
        else
        {
          m_flags &= ~MaskHasZip64ExtraHeader;
        }

        this.KnowsHeaderSize = false;
      }
    }

    public uint Crc32
    {
      get
      {
        return m_crc32;
      }
      set
      {
        m_crc32 = value;
      }
    }

    /// <summary>
    /// Held as 64 bits. Headers clamp it with SafeUInt32 when it does not fit a 32-bit field.
    /// </summary>
    public long CompressedSize
    {
      get
      {
        return m_compressedSize;
      }
      set
      {
        m_compressedSize = value;
      }
    }

    public long UncompressedSize
    {
      get
      {
        return m_uncompressedSize;
      }
      set
      {
        m_uncompressedSize = value;
      }
    }

    public uint LocalHeaderDisk
    {
      get
      {
        return m_diskNumberStart;
      }
      set
      {
        m_diskNumberStart = value;
      }
    }

    public long LocalHeaderOffset
    {
      get
      {
        return m_localHeaderOffset;
      }
      set
      {
        m_localHeaderOffset = value;
      }
    }

    /// <summary>
    /// Names read from headers are stored in the form produced by FixFilename, with a leading
    /// directory separator, and writers convert them back with UnfixFilename. A change invalidates
    /// the known header size, because the name is part of the local header.
    /// </summary>
    public string FileName
    {
      get
      {
        return m_fileName;
      }
      set
      {
        m_fileName = value;
        this.KnowsHeaderSize = false;
      }
    }

    public ExtraHeaderList ExtraHeaders
    {
      get
      {
        return m_extraHeaders;
      }
    }

    /// <summary>
    /// The comment is written only in the central record, yet changing it still clears
    /// KnowsHeaderSize.
    /// </summary>
    public string FileComment
    {
      get
      {
        return m_fileComment;
      }
      set
      {
        m_fileComment = value;
        this.KnowsHeaderSize = false;
      }
    }

    /// <summary>
    /// Bit of the general bit flags. When it is set and the method is WinZipAes, headers write the
    /// WinZipAES method code in place of CompressionMethod.
    /// </summary>
    public bool Encrypted
    {
      get
      {
        return( ( ( m_generalBitFlags & ZipGeneralBitFlags.Encrypted ) != 0 ) );
      }
      set
      {
        if( value )
        {
          m_generalBitFlags |= ZipGeneralBitFlags.Encrypted;
        }
        else
        {
          m_generalBitFlags &= ~ZipGeneralBitFlags.Encrypted;
        }
      }
    }

    /// <summary>
    /// When set, the CRC and sizes follow the entry data in a descriptor, local-header copies of
    /// them are not compared on read, and CurrentFooterSize is non-zero. New items start with this
    /// flag on.
    /// </summary>
    public bool HasDescriptorHeader
    {
      get
      {
        return( ( ( m_generalBitFlags & ZipGeneralBitFlags.DescriptorHeader ) != 0 ) );
      }
      set
      {
        if( value )
        {
          m_generalBitFlags |= ZipGeneralBitFlags.DescriptorHeader;
        }
        else
        {
          m_generalBitFlags &= ~ZipGeneralBitFlags.DescriptorHeader;
        }
      }
    }

    /// <summary>
    /// The EFS bit tested by GetEffectiveTextEncoding. Header writers clear it when the chosen
    /// encoding is not UTF-8.
    /// </summary>
    public bool LanguageEncoding
    {
      get
      {
        return ( ( m_generalBitFlags & ZipGeneralBitFlags.LanguageEncoding ) != 0 );
      }
      set
      {
        if( value )
        {
          m_generalBitFlags |= ZipGeneralBitFlags.LanguageEncoding;
        }
        else
        {
          m_generalBitFlags &= ~ZipGeneralBitFlags.LanguageEncoding;
        }
      }
    }

    public bool IsTextFile
    {
      get
      {
        return ( ( m_internalFileAttribs & ZipInternalFlags.TextFile ) != 0 );
      }
      set
      {
        if( value )
        {
          m_internalFileAttribs |= ZipInternalFlags.TextFile;
        }
        else
        {
          m_internalFileAttribs &= ~ZipInternalFlags.TextFile;
        }
      }
    }

    /// <summary>
    /// Directory bit of the DOS attributes in ExternalFileAttribs.
    /// </summary>
    public bool IsFolder
    {
      get
      {
        return ( ( m_externalFileAttribs & ZipDOSAttributes.Directory ) != 0 );
      }
      set
      {
        if( value )
        {
          m_externalFileAttribs |= ZipDOSAttributes.Directory;
        }
        else
        {
          m_externalFileAttribs &= ~ZipDOSAttributes.Directory;
        }
      }
    }

    /// <summary>
    /// Maps between the DOS bits in the low word of ExternalFileAttribs and
    /// System.IO.FileAttributes. Only ReadOnly, Hidden, System, Directory, Archive and Compressed
    /// are covered; any other flag is dropped in either direction.
    /// </summary>
    public System.IO.FileAttributes FileAttributes
    {
      get
      {
        FileAttributes attributes = (FileAttributes)0;

        if( ( m_externalFileAttribs & ZipDOSAttributes.ReadOnly ) != 0 )
          attributes |= FileAttributes.ReadOnly;
        if( ( m_externalFileAttribs & ZipDOSAttributes.Hidden ) != 0 )
          attributes |= FileAttributes.Hidden;
        if( ( m_externalFileAttribs & ZipDOSAttributes.System ) != 0 )
          attributes |= FileAttributes.System;
        if( ( m_externalFileAttribs & ZipDOSAttributes.Directory ) != 0 )
          attributes |= FileAttributes.Directory;
        if( ( m_externalFileAttribs & ZipDOSAttributes.Archive ) != 0 )
          attributes |= FileAttributes.Archive;
        if( ( m_externalFileAttribs & ZipDOSAttributes.Compressed ) != 0 )
          attributes |= FileAttributes.Compressed;

        // When no mapped bit is set, the result is FileAttributes.Normal. This happens for a raw
        // value of 0 or one holding only unmapped bits.
        if( attributes == 0 )
          return FileAttributes.Normal;

        return attributes;
      }
      set
      {
        ZipDOSAttributes attributes = ZipDOSAttributes.Normal;

        if( ( value & FileAttributes.ReadOnly ) != 0 )
          attributes |= ZipDOSAttributes.ReadOnly;
        if( ( value & FileAttributes.Hidden ) != 0 )
          attributes |= ZipDOSAttributes.Hidden;
        if( ( value & FileAttributes.System ) != 0 )
          attributes |= ZipDOSAttributes.System;
        if( ( value & FileAttributes.Directory ) != 0 )
          attributes |= ZipDOSAttributes.Directory;
        if( ( value & FileAttributes.Archive ) != 0 )
          attributes |= ZipDOSAttributes.Archive;
        if( ( value & FileAttributes.Compressed ) != 0 )
          attributes |= ZipDOSAttributes.Compressed;

        // preserve non-dos part of the file attributes
        m_externalFileAttribs &= ~(ZipDOSAttributes)0x0000FFFF;
        // Only the low 16 bits are replaced, so the high word of the previous value survives
        // unchanged.
        m_externalFileAttribs |= attributes;
      }
    }

    public ushort EncryptionKey
    {
      get
      {
        ushort modificationTime = 0;
        ushort modificationDate = 0;
        Xceed.Utils.Dates.Dates.ToDosDateTime( m_lastModifiedDateTime, out modificationTime, out modificationDate );

        return modificationDate;
      }
    }

    /// <summary>
    /// Returns the cached raw DOS value when one is known, set either by ReadCentralHeader or by
    /// the setter. Otherwise it derives a value from LastModifiedDateTime and caches it. If that
    /// conversion throws, it returns 0 and caches nothing.
    /// </summary>
    public ushort OriginalEncryptionKey
    {
      get
      {
        if( m_originalLastModFileTime.HasValue )
          return m_originalLastModFileTime.Value;

        try
        {
          ushort modificationTime = 0;
          ushort modificationDate = 0;
          Xceed.Utils.Dates.Dates.ToDosDateTime( this.LastModifiedDateTime, out modificationDate, out modificationTime );

          m_originalLastModFileTime = modificationTime;

          return modificationTime;
        }
        catch( Exception )
        {
          return 0;
        }
      }
      set
      {
        m_originalLastModFileTime = value;
      }
    }

    public EncryptionMethod EncryptionMethod
    {
      get
      {
        return m_encryptionMethod;
      }
      set
      {
        m_encryptionMethod = value;
      }
    }

    public int EncryptionStrength
    {
      get
      {
        return m_encryptionStrength;
      }
      set
      {
        m_encryptionStrength = value;
      }
    }

    public short EncryptionVendorVersion
    {
      get
      {
        return m_encryptionVendorVersion;
      }
      set
      {
        m_encryptionVendorVersion = value;
      }
    }

    /// <summary>
    /// When on, header writers scan the name and comment for characters at or above 128.
    /// GetEffectiveTextEncoding then picks UTF-8 only if such a character is found.
    /// </summary>
    public bool UnicodeOnNonASCIIOnly
    {
      get
      {
        return ( ( m_flags & MaskUnicodeOnNonASCIIOnly ) != 0 );
      }
      set
      {
        if( value )
        {
          m_flags |= MaskUnicodeOnNonASCIIOnly;
        }
        else
        {
          m_flags &= ~MaskUnicodeOnNonASCIIOnly;
        }
      }
    }

    /// <summary>
    /// The setter clears every CompLevelMask bit first, so deflate level bits are dropped whatever
    /// value is assigned. The getter tests only EndOfStreamMarker.
    /// </summary>
    public bool UsesLZMAEndOfStreamMarker
    {
      get
      {
        return ( ( m_generalBitFlags & ZipGeneralBitFlags.EndOfStreamMarker ) != 0 );
      }
      set
      {
        m_generalBitFlags &= ~ZipGeneralBitFlags.CompLevelMask;

        if( value )
        {
          m_generalBitFlags |= ZipGeneralBitFlags.EndOfStreamMarker;
        }
      }
    }

    public bool UseLocalMachineOEMCodePageForFilenames
    {
      get
      {
        return ( ( m_flags & MaskUseLocalMachineOEMCodePageForFilenames ) != 0 );
      }
      set
      {
        if( value )
        {
          m_flags |= MaskUseLocalMachineOEMCodePageForFilenames;
        }
        else
        {
          m_flags &= ~MaskUseLocalMachineOEMCodePageForFilenames;
        }
      }
    }

    /// <summary>
    /// Low byte of m_flags, handed to OEM437Encoding by GetEffectiveTextEncoding. The setter clears
    /// those eight bits and ORs in the byte, which can reach no higher bit, so the option bits are
    /// unaffected.
    /// </summary>
    public byte UnknownCharacterFallbackConversion
    {
      get
      {
        return (byte)( m_flags & MaskUnknownCharacterFallback );
      }
      set
      {
        m_flags &= ~MaskUnknownCharacterFallback;
        m_flags |= value;
      }
    }

    /// <summary>
    /// Cleared by the FileName, FileComment and HasZip64ExtraHeader setters, and set by WriteHeader
    /// after a real write.
    /// </summary>
    public bool KnowsHeaderSize
    {
      get
      {
        return ( ( m_flags & MaskKnowsHeaderSize ) != 0 );
      }
      set
      {
        if( value )
        {
          m_flags |= MaskKnowsHeaderSize;
        }
        else
        {
          m_flags &= ~MaskKnowsHeaderSize;
        }
      }
    }

    /// <summary>
    /// Layout of m_flags: bit 13 marks a known header size, 12 changeable dates, 11 streaming, 10
    /// Zip64, 9 Unicode only for non-ASCII text, 8 the local OEM code page, and bits 0 to 7 hold
    /// the fallback byte.
    /// </summary>
    const uint MaskKnowsHeaderSize = 0x00002000; //0x0000 0000 0000 0000 0010 0000 0000 0000     
    const uint MaskCanChangeDates = 0x00001000; //0x0000 0000 0000 0000 0001 0000 0000 0000     
    const uint MaskStreaming = 0x00000800; //0x0000 0000 0000 0000 0000 1000 0000 0000     
    const uint MaskHasZip64ExtraHeader = 0x00000400; //0x0000 0000 0000 0000 0000 0100 0000 0000
    const uint MaskUnicodeOnNonASCIIOnly = 0x00000200; //0x0000 0000 0000 0000 0000 0010 0000 0000     
    const uint MaskUseLocalMachineOEMCodePageForFilenames = 0x00000100; //0x0000 0000 0000 0000 0000 0001 0000 0000     
    const uint MaskUnknownCharacterFallback = 0x000000FF; //0x0000 0000 0000 0000 0000 0000 1111 1111     

    static readonly string DirectorySeparatorString = Path.DirectorySeparatorChar.ToString();

    /// <summary>
    /// Signatures written before the central, local and descriptor records. The read methods in
    /// this class start after the signature.
    /// </summary>
    public const uint CentralSignature = 0x02014b50;
    public const uint LocalSignature = 0x04034b50;
    public const uint DescriptorSignature = 0x08074b50;

    /// <summary>
    /// A 4-byte signature, the 4-byte CRC and two sizes give 4+4+4+4 = 16 bytes with 32-bit sizes,
    /// or 4+4+8+8 = 24 bytes with 64-bit sizes.
    /// </summary>
    public const uint DescriptorHeaderSize = 16;
    public const uint Zip64DescriptorHeaderSize = 24;

    /// <summary>
    /// Defaults for a new item. WriteLocalHeader recomputes VersionNeeded and may change
    /// VersionMadeBy.
    /// </summary>
    ZipVersionField m_versionMadeBy = ZipVersionField.VerZip64;
    ZipVersionField m_versionNeeded = ZipVersionField.VerRecent;
    ZipGeneralBitFlags m_generalBitFlags = ZipGeneralBitFlags.DescriptorHeader;
    ZipCompressionMethod m_compressionMethod;
    CompressionLevel m_compressionLevel = CompressionLevel.Normal;
    uint m_crc32;
    long m_compressedSize;
    long m_uncompressedSize;
    ZipInternalFlags m_internalFileAttribs;
    ZipDOSAttributes m_externalFileAttribs;
    DateTime m_lastModifiedDateTime = DateTime.MinValue;
    DateTime m_lastAccessedDateTime = DateTime.MinValue;
    DateTime m_creationDateTime = DateTime.MinValue;
    uint m_diskNumberStart;
    long m_localHeaderOffset;
    string m_fileName = string.Empty;
    string m_fileComment = string.Empty;
    /// <summary>
    /// Raw DOS time from the central record, reused by Compatible encryption. It stays null for
    /// items built in memory until OriginalEncryptionKey fills it.
    /// </summary>
    Nullable<ushort> m_originalLastModFileTime;
    ExtraHeaderList m_extraHeaders;
    EncryptionMethod m_encryptionMethod = Xceed.Zip.EncryptionMethod.Compatible;
    int m_encryptionStrength = 256;
    short m_encryptionVendorVersion = 2;
    uint m_flags;

    /// <summary>
    /// Converts a stored name to the internal form: forward slashes become the platform separator,
    /// and one separator is prefixed. With a backslash separator, "a/b" becomes "\a\b", and "/a"
    /// becomes "\.\a", so an existing leading separator is kept behind a dot segment.
    /// </summary>
    public static string FixFilename( string filename )
    {
      filename = filename.Replace( '/', Path.DirectorySeparatorChar );
      if( filename.StartsWith( ItemHeader.DirectorySeparatorString ) )
      {
        return ItemHeader.DirectorySeparatorString + "." + filename;
      }

      return ItemHeader.DirectorySeparatorString + filename;
    }

    /// <summary>
    /// Reverse direction: drops one leading separator and turns separators into forward slashes. So
    /// "\a\b" gives "a/b", and "\.\a" gives "./a".
    /// </summary>
    public static string UnfixFilename( string filename )
    {
      if( filename.StartsWith( ItemHeader.DirectorySeparatorString ) )
      {
        return filename.Substring( 1 ).Replace( Path.DirectorySeparatorChar, '/' );
      }

      return filename.Replace( Path.DirectorySeparatorChar, '/' );
    }

    /// <summary>
    /// Clamps to the 32-bit field range, so anything larger is written as uint.MaxValue. For
    /// example, 5,000,000,000 becomes 4,294,967,295.
    /// </summary>
    public static uint SafeUInt32( long value )
    {
      return ( value <= uint.MaxValue ) ? (uint)value : uint.MaxValue;
    }

    public static uint SafeUInt32( ulong value )
    {
      return ( value <= uint.MaxValue ) ? (uint)value : uint.MaxValue;
    }

    /// <summary>
    /// Same clamping for 16-bit fields; for example, 70,000 becomes 65,535.
    /// </summary>
    public static ushort SafeUInt16( long value )
    {
      return ( value <= ushort.MaxValue ) ? (ushort)value : ushort.MaxValue;
    }

    public static ushort SafeUInt16( ulong value )
    {
      return ( value <= ushort.MaxValue ) ? (ushort)value : ushort.MaxValue;
    }

    public static ushort SafeUInt16( uint value )
    {
      return ( value <= ushort.MaxValue ) ? (ushort)value : ushort.MaxValue;
    }

    /// <summary>
    /// Recovers a CompressionLevel from the level bits of the general flags. Stored always gives
    /// None. For Deflated and Deflated64, the lowest and low bits both give Lowest, maximum gives
    /// Highest, and anything else gives Normal. Every other method gives Normal.
    /// </summary>
    public static CompressionLevel ToCompressionLevel( ZipCompressionMethod compressionMethod, ZipGeneralBitFlags generalBitFlags )
    {
      if( compressionMethod == ZipCompressionMethod.Stored )
      {
        return CompressionLevel.None;
      }
      else if( compressionMethod == ZipCompressionMethod.Deflated || compressionMethod == ZipCompressionMethod.Deflated64 )
      {
        switch( generalBitFlags & ZipGeneralBitFlags.CompLevelMask )
        {
          case ZipGeneralBitFlags.LowestCompLevel:
            {
              return CompressionLevel.Lowest;
            }
          case ZipGeneralBitFlags.LowCompLevel:
            {
              return CompressionLevel.Lowest;
            }
          case ZipGeneralBitFlags.MaxCompLevel:
            {
              return CompressionLevel.Highest;
            }
          case ZipGeneralBitFlags.NormalCompLevel:
          default:
            {
              return CompressionLevel.Normal;
            }
        }
      }

      return CompressionLevel.Normal;
    }

    /// <summary>
    /// For Deflated and Deflated64, the result holds only the level bits chosen from
    /// compressionLevel, with the input's other bits discarded. For any other method, the input
    /// comes back unchanged. A level above Lowest but below Normal yields LowCompLevel; Lowest or
    /// less yields LowestCompLevel.
    /// </summary>
    public static ZipGeneralBitFlags ToZipGeneralBitFlags( ZipGeneralBitFlags generalBitFlags, CompressionLevel compressionLevel, ZipCompressionMethod compressionMethod )
    {
      if( compressionMethod == ZipCompressionMethod.Deflated || compressionMethod == ZipCompressionMethod.Deflated64 )
      {
        generalBitFlags &= ~ZipGeneralBitFlags.CompLevelMask;

        if( compressionLevel >= CompressionLevel.Highest )
        {
          generalBitFlags = ZipGeneralBitFlags.MaxCompLevel;
        }
        else if( compressionLevel < CompressionLevel.Highest && compressionLevel >= CompressionLevel.Normal )
        {
          generalBitFlags = ZipGeneralBitFlags.NormalCompLevel;
        }
        else if( compressionLevel < CompressionLevel.Normal && compressionLevel > CompressionLevel.Lowest )
        {
          generalBitFlags = ZipGeneralBitFlags.LowCompLevel;
        }
        else
        {
          generalBitFlags = ZipGeneralBitFlags.LowestCompLevel;
        }
      }

      return generalBitFlags;
    }

    /// <summary>
    /// Uses the library-wide ZipHandler.AvailableExtraHeaders as the extra-field catalog.
    /// </summary>
    public long ReadCentralHeader( BinaryReader reader )
    {
      return this.ReadCentralHeader( reader, ZipHandler.AvailableExtraHeaders );
    }

    /// <summary>
    /// Parses one central directory record, starting after its signature, into this item. It
    /// returns 42 plus the name and extra-field lengths; the comment bytes are read but not
    /// counted. Throws EndOfStreamException when a variable-length part is cut short.
    /// </summary>
    public long ReadCentralHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders )
    {
      if( reader == null )
      {
        throw new ArgumentNullException( "reader" );
      }

      // Fixed part after the signature: version, flags, method, time and date (12 bytes), CRC and
      // two sizes (12), three lengths (6), disk and internal attributes (4), external attributes
      // and offset (8), for 42 in total.
      int headerSize = 42;

      //signature -- already done.

      this.VersionMadeBy = (ZipVersionField)reader.ReadUInt16();

      this.VersionNeeded = (ZipVersionField)reader.ReadUInt16();

      this.GeneralBitFlags = (ZipGeneralBitFlags)reader.ReadUInt16();

      this.CompressionMethod = (ZipCompressionMethod)reader.ReadUInt16();
      // Must follow the flag and method reads, because the level is derived from both.
      this.CompressionLevel = ToCompressionLevel( m_compressionMethod, m_generalBitFlags );

      //-------------------------------
      ushort lastModifiedTime = reader.ReadUInt16();
      ushort lastModifiedDate = reader.ReadUInt16();
      // An invalid DOS date or time is ignored, and LastModifiedDateTime keeps its previous value.
      try{ this.LastModifiedDateTime = Xceed.Utils.Dates.Dates.FromDosDateTime( lastModifiedDate, lastModifiedTime ); } catch{}
      //-------------------------------

      this.Crc32 = reader.ReadUInt32();

      this.CompressedSize = reader.ReadUInt32();
      this.UncompressedSize = reader.ReadUInt32();

      ushort filenameLength = reader.ReadUInt16();
      ushort extraFieldLength = reader.ReadUInt16();
      ushort fileCommentLength = reader.ReadUInt16();

      headerSize += ( filenameLength + extraFieldLength );

      this.LocalHeaderDisk = (uint)reader.ReadUInt16();
      this.InternalFileAttribs = (ZipInternalFlags)reader.ReadUInt16();
      this.ExternalFileAttribs = (ZipDOSAttributes)reader.ReadUInt32();
      this.LocalHeaderOffset = reader.ReadUInt32();

      TransientData transientData = new TransientData();

      // Passing containsNonASCII as true means the EFS bit alone decides: set gives UTF-8, clear
      // gives the local machine's OEM code page. OEM 437 is never chosen when reading, because
      // useLocalMachineOEMCodePage is true.
      Encoding encoding = this.GetEffectiveTextEncoding( true, true, 0x3F );

      // read filename, read extra field, read file comment
      if( filenameLength == 0 )
      {
        this.FileName = string.Empty;
      }
      else
      {
        byte[] bytes = reader.ReadBytes( filenameLength );
        transientData.RawFileName = bytes;

        if( bytes.Length != filenameLength )
        {
          throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );
        }

        // Slashes become the platform separator here, then FixFilename adds the leading separator.
        string filename = encoding.GetString( bytes, 0, bytes.Length ).Replace( '/', Path.DirectorySeparatorChar );

        filename = ItemHeader.FixFilename( filename );

        // A name ending in a separator marks a folder. A name without one does not clear a
        // Directory bit already read from the attributes.
        if( filename.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
        {
          this.IsFolder = true;
        }

        this.FileName = filename;
      }

      // Cleared before the extra fields are parsed, so a non-empty comment afterwards can only
      // have been set during extra-header reading.
      this.FileComment = string.Empty;

      // Drops headers added at construction, so the list reflects only this record's retained
      // extra fields.
      this.ExtraHeaders.Clear();

      if( extraFieldLength > 0 )
      {
        byte[] bytes = reader.ReadBytes( extraFieldLength );
        if( bytes.Length != extraFieldLength )
        {
          throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );
        }

        this.ReadExtraHeaders( availableExtraHeaders, bytes,
          true, // central header
          transientData );
      }

      if( fileCommentLength != 0 )
      {
        byte[] bytes = reader.ReadBytes( fileCommentLength );
        transientData.RawFileComment = bytes;

        if( bytes.Length != fileCommentLength )
        {
          throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );
        }

        // If no extra field supplied a comment, the raw bytes are decoded. Otherwise the
        // extra-field comment is kept, unless a non-zero FileCommentCrc32 was supplied and the raw
        // bytes do not match it; then the raw bytes win.
        if( string.IsNullOrEmpty( this.FileComment ) )
        {
          this.FileComment = encoding.GetString( bytes, 0, bytes.Length );
        }
        else if( transientData.FileCommentCrc32 != 0 )
        {
          uint crc32 = (uint)Xceed.Utils.Streams.ChecksumStream.CalculateCrc32( transientData.RawFileComment, 0, transientData.RawFileComment.Length, 0 );

          if( crc32 != transientData.FileCommentCrc32 )
          {
            this.FileComment = encoding.GetString( bytes, 0, bytes.Length );
          }
        }
      }

      // Kept so that Compatible encryption can write back the exact original time, even after
      // LastModifiedDateTime changes.
      m_originalLastModFileTime = new Nullable<ushort>( lastModifiedTime );

      return headerSize;
    }

    /// <summary>
    /// Encodes the central record into a pooled memory buffer, then writes it in one piece with
    /// WriteNoBreak on the ISpannedStream found in the stack. size receives the record length, and
    /// the return value is the stream position where the record begins.
    /// </summary>
    public long WriteCentralHeader( Stream stream, out int size )
    {
      Xceed.Utils.Storage.ISpannedStream spannedStream = PassThroughStream.Find<Xceed.Utils.Storage.ISpannedStream>( stream );
      if( spannedStream == null )
        throw new ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

      IZipHeaderManager headerManager = ZipHandler.ZipHeaderManager;

      ZipHeaderBinaryWriterCache ZipHeaderBinaryWriterCache = headerManager.ZipHeaderBinaryWriterCache;
      TransientDataCache transientDataCache = headerManager.TransientDataCache;

      BinaryWriter writer = ZipHeaderBinaryWriterCache.AcquireObject();
      TransientData transientData = transientDataCache.AcquireObject();

      try
      {
        // The pooled writer's base stream must be a MemoryStream; GetBuffer exposes its bytes
        // without copying.
        MemoryStream stream2 = (MemoryStream)writer.BaseStream;
        long startPosition = stream2.Position;

        this.WriteCentralHeader( writer, transientData, ZipHandler.AvailableExtraHeaders );

        byte[] buffer = stream2.GetBuffer();
        size = (int)( stream2.Position - startPosition );

        spannedStream.WriteNoBreak( stream, buffer, 0, size );
      }
      finally
      {
        transientDataCache.ReleaseObject( transientData );
        ZipHeaderBinaryWriterCache.ReleaseObject( writer );
      }

      // The position after the write minus size is where the record starts, which reflects any
      // move to a new disk.
      return ( stream.Position - size );
    }

    /// <summary>
    /// Uses a fresh TransientData instead of a pooled one. Like the overload it calls, it always
    /// returns null.
    /// </summary>
    public byte[] WriteCentralHeader( BinaryWriter writer, ExtraHeaderList availableExtraHeaders )
    {
      TransientData transientData = new TransientData();

      return this.WriteCentralHeader( writer, transientData, availableExtraHeaders );
    }

    /// <summary>
    /// Serializes the central record: signature, fixed fields, name, extra fields, then comment.
    /// The extra-field length is unknown until the extras are written, so a zero placeholder is
    /// patched afterwards; the writer's stream must therefore be seekable. Always returns null.
    /// </summary>
    public byte[] WriteCentralHeader( BinaryWriter writer, TransientData textData, ExtraHeaderList availableExtraHeaders )
    {
      textData.Filename = ItemHeader.UnfixFilename( this.FileName );
      textData.FileNameArray = textData.Filename.ToCharArray();
      textData.FileCommentArray = this.FileComment.ToCharArray();

      // Without this option, both non-ASCII flags stay false, and the EFS bit alone drives the
      // encoding choice.
      if( this.UnicodeOnNonASCIIOnly )
      {
        // Detect filenames with non-ASCII characters.
        if( Array.Exists<char>( textData.FileNameArray, delegate( char c ) { return c >= 128; } ) )
        {
          textData.FileNameContainsNonASCII = true;
        }
        // Detect file comments with non-ASCII characters.
        if( Array.Exists<char>( textData.FileCommentArray, delegate( char c ) { return c >= 128; } ) )
        {
          textData.FileCommentContainsNonASCII = true;
        }
      }

      bool nonStandardEncodingUsed;
      Encoding encoding = this.GetEffectiveTextEncoding( textData.ContainsNonASCII(), out nonStandardEncodingUsed );
      byte[] rawFilename = encoding.GetBytes( textData.FileNameArray );
      textData.RawFileName = rawFilename;

      // The comment is encoded with the local OEM code page option and a 0x3F fallback, whatever
      // the item's settings. The nonStandardEncodingUsed value from this second call is the one
      // tested next.
      encoding = this.GetEffectiveTextEncoding( textData.ContainsNonASCII(), true, 0x3F, out nonStandardEncodingUsed );
      byte[] rawFileComment = encoding.GetBytes( textData.FileCommentArray );
      textData.RawFileComment = rawFileComment;

      // Only UTF-8 sets nonStandardEncodingUsed. For example, with EFS and UnicodeOnNonASCIIOnly
      // on and a name and comment of plain ASCII, the OEM page is chosen and the bit is cleared.
      // This happens before the flags are written below.
      if( !nonStandardEncodingUsed )
      {
        this.LanguageEncoding = false;
      }

      writer.Write( ItemHeader.CentralSignature );

      writer.Write( (ushort)this.VersionMadeBy );

      writer.Write( (ushort)this.VersionNeeded );

      writer.Write( (ushort)this.GeneralBitFlags );

      // For WinZipAes encryption, the record declares the WinZipAES method code instead of
      // CompressionMethod.
      if( this.Encrypted && this.EncryptionMethod == Xceed.Zip.EncryptionMethod.WinZipAes )
      {
        writer.Write( (ushort)ZipCompressionMethod.WinZipAES );
      }
      else
      {
        writer.Write( (ushort)this.CompressionMethod );
      }

      //--------------------------------------

      ushort modificationTime = 0;
      ushort modificationDate = 0;
      Xceed.Utils.Dates.Dates.ToDosDateTime( this.LastModifiedDateTime, out modificationDate, out modificationTime );

      // Compatible encryption uses the original timestamp in its central header
      // If we don't have the original timestamp available, we default to writing the LastModifiedDateTime timestamp we have
      // which will at least cause the entry to fail on password verification if the header/content is touched
      if( this.Encrypted &&
          this.EncryptionMethod == Xceed.Zip.EncryptionMethod.Compatible &&
          m_originalLastModFileTime.HasValue )
      {
        modificationTime = m_originalLastModFileTime.Value;
      }

      writer.Write( modificationTime );
      writer.Write( modificationDate );

      //--------------------------------------

      uint compressedSize = ItemHeader.SafeUInt32( this.CompressedSize );
      uint uncompressedSize = ItemHeader.SafeUInt32( this.UncompressedSize );

      Stream baseStream = writer.BaseStream;

      writer.Write( this.Crc32 );
      writer.Write( compressedSize );
      writer.Write( uncompressedSize );

      // Write will check for the length.
      writer.Write( checked( (ushort)rawFilename.Length ) );

      // remember this position so we can update (ushort)extraFieldLength
      long extraFieldLengthPosition = baseStream.Position;
      // Zero placeholder for the extra-field length, patched once WriteExtraHeaders has run.
      writer.Write( (ushort)0 );

      // Write will check for the length.
      writer.Write( checked( (ushort)rawFileComment.Length ) );

      // Disk numbers above 65,535 and offsets above uint.MaxValue are clamped to the field
      // maximum.
      writer.Write( ItemHeader.SafeUInt16( this.LocalHeaderDisk ) );
      writer.Write( (ushort)this.InternalFileAttribs );
      writer.Write( (uint)this.ExternalFileAttribs );
      writer.Write( ItemHeader.SafeUInt32( this.LocalHeaderOffset ) );


      if( rawFilename.Length > 0 )
      {
        writer.Write( rawFilename );
      }

      long startPosition = baseStream.Position;
      this.WriteExtraHeaders( writer, availableExtraHeaders,
        true, // central header
        textData );

      // The checked casts here and in the patch below throw OverflowException when the extras
      // exceed 65,535 bytes, instead of writing a truncated length.
      int extraFieldLength = checked( (int)( baseStream.Position - startPosition ) );

      if( rawFileComment.Length > 0 )
      {
        writer.Write( rawFileComment );
      }

      // update extraFieldLength
      startPosition = baseStream.Position;
      baseStream.Position = extraFieldLengthPosition;
      {
        // Write will check for the length.
        writer.Write( checked( (ushort)extraFieldLength ) );
      }
      // Restores the end position, so later writes append after the comment.
      baseStream.Position = startPosition;

      return null;
    }

    /// <summary>
    /// This overload and the next two differ only in using ZipHandler.AvailableExtraHeaders or
    /// discarding headerSize.
    /// </summary>
    public bool ReadLocalHeader( BinaryReader reader )
    {
      int headerSize;
      bool streaming = ReadLocalHeader( reader, ZipHandler.AvailableExtraHeaders, out headerSize );
      return streaming;
    }

    public bool ReadLocalHeader( BinaryReader reader, out int headerSize )
    {
      bool streaming = ReadLocalHeader( reader, ZipHandler.AvailableExtraHeaders, out headerSize );
      return streaming;
    }

    public bool ReadLocalHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders )
    {
      int headerSize;
      return ReadLocalHeader( reader, availableExtraHeaders, out headerSize );
    }

    /// <summary>
    /// Reads a local header, starting after its signature, in one of two modes chosen by Streaming.
    /// When streaming, the local values populate this item and the method returns true. Otherwise
    /// the item already holds central-record values, and the local header is checked against them,
    /// with false returned on a mismatch. headerSize receives 26 plus the name and extra-field
    /// lengths.
    /// </summary>
    public bool ReadLocalHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders, out int headerSize )
    {
      if( reader == null )
      {
        throw new ArgumentNullException( "reader" );
      }

      bool streaming = this.Streaming;

      // Fixed part after the signature: version, flags, method, time and date (2 bytes each), CRC
      // and two sizes (4 each), and two lengths (2 each): 10 + 12 + 4 = 26.
      headerSize = 26;

      //signature -- already done.

      ZipVersionField versionNeeded = (ZipVersionField)reader.ReadUInt16();

      ZipGeneralBitFlags generalBitFlags = (ZipGeneralBitFlags)reader.ReadUInt16();

      ZipCompressionMethod compressionMethod = (ZipCompressionMethod)reader.ReadUInt16();

      //-------------------------------
      ushort lastModifiedTime = reader.ReadUInt16();
      ushort lastModifiedDate = reader.ReadUInt16();
      DateTime lastModifiedDateTime = DateTime.MinValue;
      // A bad DOS timestamp leaves MinValue, which streaming mode then assigns to
      // LastModifiedDateTime if CanChangeDates is on.
      try{ lastModifiedDateTime = Xceed.Utils.Dates.Dates.FromDosDateTime( lastModifiedDate, lastModifiedTime ); } catch{}
      //-------------------------------

      uint crc32 = reader.ReadUInt32();

      long compressedSize = reader.ReadUInt32();
      long uncompressedSize = reader.ReadUInt32();

      ushort filenameLength = reader.ReadUInt16();
      ushort extraFieldLength = reader.ReadUInt16();

      headerSize += ( filenameLength + extraFieldLength );

      if( streaming )
      {
        // In streaming mode, the local values become the item's state.
        this.VersionNeeded = versionNeeded;
        this.GeneralBitFlags = generalBitFlags;
        this.CompressionMethod = compressionMethod;
        this.CompressionLevel = ToCompressionLevel( compressionMethod, generalBitFlags );

        //-------------------------------

        this.LastModifiedDateTime = lastModifiedDateTime;

        //-------------------------------

        this.Crc32 = crc32;
        this.CompressedSize = compressedSize;
        this.UncompressedSize = uncompressedSize;
      }

      TransientData transientData = new TransientData();

      // read filename, read extra field

      if( filenameLength > 0 )
      {
        byte[] bytes = reader.ReadBytes( filenameLength );
        if( bytes.Length != filenameLength )
        {
          throw new EndOfStreamException( "Unexpected end of stream while reading a local header from a zip file." );
        }

        transientData.RawFileName = bytes;

        // As in ReadCentralHeader, the EFS bit alone picks UTF-8 or the local OEM code page. It
        // reads the item's current flags, which streaming mode has just replaced with the local
        // ones.
        Encoding encoding = this.GetEffectiveTextEncoding( true, true, 0x3F );

        string filename = encoding.GetString( bytes, 0, bytes.Length ).Replace( '/', Path.DirectorySeparatorChar );

        // Outside streaming mode the decoded name is discarded, and the central record's name is
        // kept.
        if( streaming )
        {
          filename = ItemHeader.FixFilename( filename );

          if( filename.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
          {
            this.IsFolder = true;
          }

          this.FileName = filename;
        }
      }

      if( extraFieldLength > 0 )
      {
        byte[] bytes = reader.ReadBytes( extraFieldLength );
        if( bytes.Length != extraFieldLength )
        {
          throw new EndOfStreamException( "Unexpected end of stream while reading a local header from a zip file." );
        }

        // Passing false lets instances already in ExtraHeaders read the data in place.
        this.ReadExtraHeaders(availableExtraHeaders, bytes,
          false, // local header
          transientData );
      }

      if( !streaming )
      {
        // Only the low 13 bits of the two flag words are compared. On a mismatch, the item adopts
        // the local flags before reporting false.
        if( ( (ushort)generalBitFlags & 0x1FFF ) != ( (ushort)this.GeneralBitFlags & 0x1FFF ) )
        {
          // The general bit flags are not the same.
          this.GeneralBitFlags = generalBitFlags;

          return false;
        }

        if( versionNeeded != this.VersionNeeded )
        {
          return false;
        }

        // A local method of Unknown is accepted as a match.
        if( compressionMethod != ZipCompressionMethod.Unknown && compressionMethod != this.CompressionMethod )
        {
          return false;
        }

        if( this.HasDescriptorHeader )
        {
          // don't check crc32, compressedSize, uncompressedSize
        }
        else
        {
          // A local size equal to uint.MaxValue is accepted without comparison, but the CRC must
          // match exactly. For example, a central CompressedSize of 5,000,000,000 with a local
          // 0xFFFFFFFF passes.
          if( crc32 != this.Crc32 || ( compressedSize != uint.MaxValue && compressedSize != this.CompressedSize ) || ( uncompressedSize != uint.MaxValue && uncompressedSize != this.UncompressedSize ) )
          {
            return false;
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Same pooled-buffer and WriteNoBreak path as the central overload. WriteHeader compares the
    /// returned offset with LocalHeaderOffset to detect a move to the next disk.
    /// </summary>
    public long WriteLocalHeader( Stream stream, out int size )
    {
      Xceed.Utils.Storage.ISpannedStream spannedStream = PassThroughStream.Find<Xceed.Utils.Storage.ISpannedStream>( stream );
      if( spannedStream == null )
        throw new ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

      IZipHeaderManager headerManager = ZipHandler.ZipHeaderManager;

      ZipHeaderBinaryWriterCache ZipHeaderBinaryWriterCache = headerManager.ZipHeaderBinaryWriterCache;
      TransientDataCache transientDataCache = headerManager.TransientDataCache;

      BinaryWriter writer = ZipHeaderBinaryWriterCache.AcquireObject();
      TransientData transientData = transientDataCache.AcquireObject();

      try
      {
        MemoryStream stream2 = (MemoryStream)writer.BaseStream;
        long startPosition = stream2.Position;

        this.WriteLocalHeader( writer, transientData, ZipHandler.AvailableExtraHeaders );

        byte[] buffer = stream2.GetBuffer();
        size = (int)( stream2.Position - startPosition );

        spannedStream.WriteNoBreak( stream, buffer, 0, size );
      }
      finally
      {
        transientDataCache.ReleaseObject( transientData );
        ZipHeaderBinaryWriterCache.ReleaseObject( writer );
      }

      return ( stream.Position - size );
    }

    public byte[] WriteLocalHeader( BinaryWriter writer, ExtraHeaderList availableExtraHeaders )
    {
      TransientData transientData = new TransientData();

      return this.WriteLocalHeader( writer, transientData, availableExtraHeaders );
    }

    /// <summary>
    /// Serializes the local header. As a side effect it updates this item's GeneralBitFlags,
    /// LanguageEncoding, VersionNeeded and possibly VersionMadeBy, which is why CurrentHeaderSize
    /// encodes a clone. Only the filename encoding decides whether the EFS bit survives. Always
    /// returns null.
    /// </summary>
    public byte[] WriteLocalHeader( BinaryWriter writer, TransientData textData, ExtraHeaderList availableExtraHeaders )
    {
      textData.Filename = ItemHeader.UnfixFilename( this.FileName );
      textData.FileNameArray = textData.Filename.ToCharArray();
      textData.FileCommentArray = this.FileComment.ToCharArray();

      if( this.UnicodeOnNonASCIIOnly )
      {
        // Detect filenames with non-ASCII characters.
        if( Array.Exists<char>( textData.FileNameArray, delegate( char c ) { return c >= 128; } ) )
        {
          textData.FileNameContainsNonASCII = true;
        }
        // Detect file comments with non-ASCII characters.
        if( Array.Exists<char>( textData.FileCommentArray, delegate( char c ) { return c >= 128; } ) )
        {
          textData.FileCommentContainsNonASCII = true;
        }
      }

      bool nonStandardEncodingUsed;
      Encoding encoding = this.GetEffectiveTextEncoding( textData.ContainsNonASCII(), out nonStandardEncodingUsed );
      byte[] rawFilename = encoding.GetBytes( textData.FileNameArray );
      textData.RawFileName = rawFilename;

      // The helper returns only the level bits for deflate methods, so ORing them in keeps the
      // item's other flags. For other methods it ORs the flags with themselves.
      this.GeneralBitFlags |= ItemHeader.ToZipGeneralBitFlags( this.GeneralBitFlags, this.CompressionLevel, this.CompressionMethod );

      if( !nonStandardEncodingUsed )
      {
        this.LanguageEncoding = false;
      }

      // VersionNeeded is rebuilt from scratch, and later checks override earlier ones. A BZip2
      // entry over 4 GiB ends with VerBZip2, not VerZip64, because the BZip2 branch runs after the
      // Zip64 check.
      this.VersionNeeded = ZipVersionField.VerRecent;

      if( this.CompressionMethod == ZipCompressionMethod.Deflated64 )
      {
        this.VersionNeeded = ZipVersionField.VerDeflate64;
      }

      // A size of exactly uint.MaxValue also counts, since SafeUInt32 writes that same value for
      // larger sizes.
      if( this.CompressedSize >= uint.MaxValue || this.UncompressedSize >= uint.MaxValue || this.HasZip64ExtraHeader )
      {
        this.VersionNeeded = ZipVersionField.VerZip64;
      }

      if( this.CompressionMethod == ZipCompressionMethod.BZip2 )
      {
        this.VersionNeeded = ZipVersionField.VerBZip2;
        this.VersionMadeBy = ZipVersionField.VerBZip2;
      }
      else if( this.CompressionMethod == ZipCompressionMethod.BWT )
      {
        this.VersionNeeded = ZipVersionField.VerRecent;
        this.VersionMadeBy = ZipVersionField.VerDeflate64;
      }

      if( this.CompressionMethod == ZipCompressionMethod.LZMA )
      {
        this.VersionNeeded = ZipVersionField.VerLanguageEncoding;
        this.VersionMadeBy = ZipVersionField.VerLanguageEncoding;
      }

      writer.Write( ItemHeader.LocalSignature );

      writer.Write( (ushort)this.VersionNeeded );

      writer.Write( (ushort)this.GeneralBitFlags );

      if( this.Encrypted && this.EncryptionMethod == Xceed.Zip.EncryptionMethod.WinZipAes )
      {
        writer.Write( (ushort)ZipCompressionMethod.WinZipAES );
      }
      else
      {
        writer.Write( (ushort)this.CompressionMethod );
      }

      //--------------------------------------

      ushort modificationTime = 0;
      ushort modificationDate = 0;
      // An unset LastModifiedDateTime writes zero time and date, and the original encryption time
      // is not substituted in that case.
      if( this.LastModifiedDateTime != DateTime.MinValue )
      {
        Xceed.Utils.Dates.Dates.ToDosDateTime( this.LastModifiedDateTime, out modificationDate, out modificationTime );

        // Compatible encryption uses the original timestamp in the local header (before any update)
        // If we don't have the original timestamp available, we default to writing the LastModifiedDateTime timestamp we have
        // which will at least cause the entry to fail on password verification if the header/content is touched
        if( this.Encrypted &&
            this.EncryptionMethod == Xceed.Zip.EncryptionMethod.Compatible &&
            m_originalLastModFileTime.HasValue )
        {
          modificationTime = m_originalLastModFileTime.Value;
        }
      }

      writer.Write( modificationTime );
      writer.Write( modificationDate );

      //--------------------------------------

      // Any CRC32, CompressedSize, UncompressedSize values will be ignored if the item has a descriptor header.
      uint compressedSize = ItemHeader.SafeUInt32( this.CompressedSize );
      uint uncompressedSize = ItemHeader.SafeUInt32( this.UncompressedSize );

      Stream baseStream = writer.BaseStream;

      writer.Write( this.Crc32 );
      writer.Write( compressedSize );
      writer.Write( uncompressedSize );

      //--------------------------------------

      // Write will check for the length.
      writer.Write( checked( (ushort)rawFilename.Length ) );

      // remember this position so we can update (ushort)extraFieldLength
      long extraFieldLengthPosition = baseStream.Position;
      // Placeholder for the extra-field length, patched after WriteExtraHeaders. The local header
      // has no comment length, so the name follows directly.
      writer.Write( (ushort)0 );

      if( rawFilename.Length > 0 )
      {
        writer.Write( rawFilename );
      }

      long startPosition = baseStream.Position;
      this.WriteExtraHeaders( writer, availableExtraHeaders,
        false, // local header
        textData );

      // The checked ushort cast in the patch throws OverflowException past 65,535 bytes of extras.
      long extraFieldLength = ( baseStream.Position - startPosition );

      // update extraFieldLength
      startPosition = baseStream.Position;
      baseStream.Position = extraFieldLengthPosition;
      {
        // Write will check for the length.
        writer.Write( checked( (ushort)extraFieldLength ) );
      }
      baseStream.Position = startPosition;

      return null;
    }

    /// <summary>
    /// Reads a data descriptor, starting at its CRC; no signature is consumed here. The size width
    /// must match the writer's: 64-bit when either size already reaches uint.MaxValue or the Zip64
    /// flag is set. Returns true when all three values match. On a mismatch it adopts the
    /// descriptor's values and returns Streaming.
    /// </summary>
    public bool ReadDescriptorHeader( BinaryReader reader )
    {
      if( reader == null )
      {
        throw new ArgumentNullException( "reader" );
      }

      uint crc32 = reader.ReadUInt32();

      long compressedSize;
      long uncompressedSize;
      if( this.CompressedSize >= uint.MaxValue || this.UncompressedSize >= uint.MaxValue || this.HasZip64ExtraHeader )
      {
        compressedSize = (long)reader.ReadUInt64();
        uncompressedSize = (long)reader.ReadUInt64();
      }
      else
      {
        compressedSize = reader.ReadUInt32();
        uncompressedSize = reader.ReadUInt32();
      }

      if( crc32 != this.Crc32 || compressedSize != this.CompressedSize || uncompressedSize != this.UncompressedSize )
      {
        // A non-streaming item whose descriptor CRC differs returns false. A streaming item takes
        // the descriptor values and returns true.
        bool streaming;

        // Is this a streaming archive?
        if( !this.Streaming )
        {
          streaming = false;
        }
        else
        {
          streaming = true;
        }

        this.Crc32 = crc32;
        this.CompressedSize = compressedSize;
        this.UncompressedSize = uncompressedSize;

        return streaming;
      }

      return true;
    }

    /// <summary>
    /// Writes the whole descriptor with WriteNoBreak, so it is not split across disks, and returns
    /// its starting position.
    /// </summary>
    public long WriteDescriptorHeader( Stream stream, out int size )
    {
      Xceed.Utils.Storage.ISpannedStream spannedStream = PassThroughStream.Find<Xceed.Utils.Storage.ISpannedStream>( stream );
      if( spannedStream == null )
        throw new ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

      byte[] rawDescriptor = this.WriteDescriptorHeader();
      size = rawDescriptor.Length;
      spannedStream.WriteNoBreak( stream, rawDescriptor, 0, rawDescriptor.Length );

      return ( stream.Position - size );
    }

    /// <summary>
    /// Builds the descriptor in a fresh MemoryStream: signature and CRC, then two sizes. The sizes
    /// are 64-bit, giving 24 bytes, under the same condition ReadDescriptorHeader uses; otherwise
    /// they are 32-bit, giving 16 bytes. The checked casts throw OverflowException for negative
    /// sizes.
    /// </summary>
    public byte[] WriteDescriptorHeader()
    {
      MemoryStream stream = new MemoryStream();
      BinaryWriter writer = new BinaryWriter( stream );

      try
      {
        writer.Write( ItemHeader.DescriptorSignature );
        writer.Write( this.Crc32 );

        if( this.CompressedSize >= uint.MaxValue || this.UncompressedSize >= uint.MaxValue || this.HasZip64ExtraHeader )
        {
          writer.Write( checked((ulong)this.CompressedSize) );
          writer.Write( checked((ulong)this.UncompressedSize) );
        }
        else
        {
          writer.Write( checked((uint)this.CompressedSize) );
          writer.Write( checked((uint)this.UncompressedSize) );
        }
      }
      finally
      {
        writer.Close();
      }

      // ToArray still returns the bytes after the writer has closed the MemoryStream.
      byte[] descriptorHeader = stream.ToArray();

      return descriptorHeader;
    }

    /// <summary>
    /// Parses the concatenated extra fields. Each is a 2-byte id and a 2-byte data size, read with
    /// BitConverter, followed by the data. Truncated trailing bytes stop parsing silently, as does
    /// a header that throws InvalidZipStructureException; headers parsed before that point stay.
    /// </summary>
    private void ReadExtraHeaders( ExtraHeaderList availableExtraHeaders, byte[] extraField, bool fromCentralHeader, TransientData textData )
    {
      if( extraField == null )
      {
        throw new ArgumentNullException( "extraField" );
      }

      int position = 0;
      int length = extraField.Length;
      try
      {
        // Date setters ignore values while CanChangeDates is off, so it is turned on for extra
        // headers that carry timestamps. It is left on afterwards as well.
        this.CanChangeDates = true;

        while( position < length )
        {
          // With 3 bytes left, there is no room for an id and size, so they are skipped.
          if( length - position < 4 )
          {
            // ignore remaining bytes
            break;
          }

          short id = BitConverter.ToInt16( extraField, position );

          ushort fieldSize = BitConverter.ToUInt16( extraField, position + 2 );

          position += 4;  // go past the extra field header.

          // A 9-byte field holding an id and size 5 passes (9 - 4 = 5), reads bytes 4 to 8 and
          // ends. With size 6 the record is dropped.
          if( length - position < fieldSize )
          {
            // ignore remaining bytes (i.e. it's corrupted).
            break;
          }

          //here call factory, read extra fields
          bool keepExtraHeader = false;
          ExtraHeader extraHeader = null;

          // EDO header that have already been created should not be re-created (i.e. it's the case for 
          // updated archives) BUT can be created for streaming archives if required by a second jump to
          // the local header (but shouldn't be added to the extra headers).
          if( !fromCentralHeader )
          {
            // For a local header, an instance already in ExtraHeaders reads the data in place.
            // keepExtraHeader stays false, so outside streaming it is not added again.
            extraHeader = this.ExtraHeaders.Find( id );
          }

          if( extraHeader == null )
          {
            extraHeader = availableExtraHeaders.Find( id );
            if( extraHeader != null )
            {
              extraHeader = extraHeader.CreateInstance( this );
              // Volatile headers are parsed but not retained from this path; WriteExtraHeaders
              // recreates them on every write.
              keepExtraHeader = !extraHeader.Volatile;
            }
          }

          if( extraHeader == null )
          {
            // Unrecognized ids are kept as UnknownExtraHeader.
            extraHeader = new UnknownExtraHeader( id );
            keepExtraHeader = true;
          }

          try
          {
            extraHeader.Read( this, textData, extraField, position, fieldSize, fromCentralHeader );
          }
          catch( InvalidZipStructureException )
          {
            break;
          }

          position += fieldSize;

          // Retained only from the central record, except that when Streaming is on, every parsed
          // header is added, from either record.
          if( ( keepExtraHeader && fromCentralHeader ) || this.Streaming )
          {
            this.ExtraHeaders.Add( extraHeader );
          }
        }
      }
      finally
      {
        this.CanChangeDates = true;
      }
    }

    /// <summary>
    /// Emits each retained header, then a fresh instance of every volatile header in the catalog.
    /// Non-volatile catalog entries are written only if present in ExtraHeaders. Each header is
    /// told whether it is writing a central or a local record. Always returns null.
    /// </summary>
    private byte[] WriteExtraHeaders( BinaryWriter writer, ExtraHeaderList availableExtraHeaders, bool forCentralHeader, TransientData textData )
    {
      foreach( ExtraHeader extraHeader in this.ExtraHeaders )
      {
        extraHeader.Write( this, textData, writer, forCentralHeader );
      }

      ExtraHeader volatileExtraHeader;
      foreach( ExtraHeader extraHeader in availableExtraHeaders )
      {
        if( extraHeader.Volatile )
        {
          volatileExtraHeader = extraHeader.CreateInstance( this );
          volatileExtraHeader.Write( this, textData, writer, forCentralHeader );
        }
      }

      return null;
    }

    /// <summary>
    /// These short overloads fill unspecified arguments from the item: its general bit flags and
    /// UnicodeOnNonASCIIOnly, plus UseLocalMachineOEMCodePageForFilenames and
    /// UnknownCharacterFallbackConversion where those are omitted.
    /// </summary>
    public Encoding GetEffectiveTextEncoding( bool containsNonASCII )
    {
      bool nonStandardEncodingUsed;
      return this.GetEffectiveTextEncoding( this.m_generalBitFlags, this.UnicodeOnNonASCIIOnly, containsNonASCII,
                                            this.UseLocalMachineOEMCodePageForFilenames, this.UnknownCharacterFallbackConversion,
                                            out nonStandardEncodingUsed );
    }

    public Encoding GetEffectiveTextEncoding( bool containsNonASCII, bool useLocalMachineOEMCodePage, byte unknownCharacterFallbackConversion )
    {
      bool nonStandardEncodingUsed;
      return this.GetEffectiveTextEncoding( m_generalBitFlags, this.UnicodeOnNonASCIIOnly, containsNonASCII,
                                            useLocalMachineOEMCodePage, unknownCharacterFallbackConversion,
                                            out nonStandardEncodingUsed );
    }

    public Encoding GetEffectiveTextEncoding( bool containsNonASCII, out bool nonStandardEncodingUsed )
    {
      return this.GetEffectiveTextEncoding( this.m_generalBitFlags, this.UnicodeOnNonASCIIOnly, containsNonASCII,
                                            this.UseLocalMachineOEMCodePageForFilenames, this.UnknownCharacterFallbackConversion,
                                            out nonStandardEncodingUsed );
    }

    public Encoding GetEffectiveTextEncoding( bool containsNonASCII, bool useLocalMachineOEMCodePage, byte unknownCharacterFallbackConversion, out bool nonStandardEncodingUsed )
    {
      return this.GetEffectiveTextEncoding( m_generalBitFlags, this.UnicodeOnNonASCIIOnly, containsNonASCII,
                                            useLocalMachineOEMCodePage, unknownCharacterFallbackConversion,
                                            out nonStandardEncodingUsed );
    }

    public Encoding GetEffectiveTextEncoding( ZipGeneralBitFlags generalBitFlags, bool unicodeOnNonASCIIOnly, bool containsNonASCII, bool useLocalMachineOEMCodePage, byte unknownCharacterFallbackConversion )
    {
      bool nonStandardEncodingUsed;
      return this.GetEffectiveTextEncoding( generalBitFlags, unicodeOnNonASCIIOnly, containsNonASCII, useLocalMachineOEMCodePage,
                                            unknownCharacterFallbackConversion, out nonStandardEncodingUsed );
    }

    /// <summary>
    /// Chooses the encoding for names and comments. With the EFS bit clear, it uses the local
    /// machine's OEM encoding or OEM 437. With the bit set, it uses UTF-8, unless
    /// unicodeOnNonASCIIOnly is on and the text has no non-ASCII characters; then the local OEM
    /// encoding is used. Only UTF-8 sets nonStandardEncodingUsed.
    /// </summary>
    public Encoding GetEffectiveTextEncoding( ZipGeneralBitFlags generalBitFlags, bool unicodeOnNonASCIIOnly, bool containsNonASCII, bool useLocalMachineOEMCodePage, byte unknownCharacterFallbackConversion, out bool nonStandardEncodingUsed )
    {
      Encoding encoding;

      // if the "Language encoding flag (EFS)" bit is not set, we must use an OEM code page
      if( ( generalBitFlags & ZipGeneralBitFlags.LanguageEncoding ) == 0 )
      {
        if( useLocalMachineOEMCodePage )
        {
          encoding = Xceed.Utils.Strings.Encoding.OEMEncoding;
        }
        else
        {
          // This is the official 'Extended ASCII OEM CP 437' encoding as defined by standard WinZip ZIP
          // specifications when the "Language encoding flag (EFS)" bit is not set.
          encoding = OEM437Encoding.OEM437;
        }

        nonStandardEncodingUsed = false;
      }
      else
      {
        // The condition is true exactly when unicodeOnNonASCIIOnly is on and containsNonASCII is
        // false. With EFS set and the option on, "readme" gets the OEM encoding, while a name
        // containing "é" gets UTF-8.
        if( unicodeOnNonASCIIOnly && ( !unicodeOnNonASCIIOnly || containsNonASCII == false ) )
        {
          // since unicodeOnNonASCIIOnly is set and there are no non-ASCII items, 
          // use the local machine's OEM code page.
          encoding = Xceed.Utils.Strings.Encoding.OEMEncoding;

          nonStandardEncodingUsed = false;
        }
        else
        {
          encoding = Encoding.UTF8;

          nonStandardEncodingUsed = true;
        }
      }

      // The fallback byte is applied only when the chosen encoding is an OEM437Encoding instance.
      // Other encodings are returned as they are.
      OEM437Encoding oem437Encoding = ( encoding as OEM437Encoding );
      if( oem437Encoding != null )
      {
        oem437Encoding.UnknownCharacterFallbackConversion = unknownCharacterFallbackConversion;
      }

      return encoding;
    }

    /// <summary>
    /// Scratch state for encoding or decoding one record. The write methods fill in the name and
    /// comment forms, and extra headers receive it on read and write. ReadCentralHeader compares
    /// FileCommentCrc32 only when it is non-zero. Stream overloads take it from TransientDataCache
    /// and return it afterwards.
    /// </summary>
    public class TransientData
    {
      public string Filename;
      public byte[] RawFileName;
      public byte[] RawFileComment;
      public bool FileNameContainsNonASCII;
      public bool FileCommentContainsNonASCII;
      public char[] FileNameArray;
      public char[] FileCommentArray;
      public uint FileCommentCrc32;

      /// <summary>
      /// True when either text contains a character at or above 128. Both flags stay false unless
      /// UnicodeOnNonASCIIOnly triggered the scan.
      /// </summary>
      public bool ContainsNonASCII()
      {
        return ( this.FileNameContainsNonASCII || this.FileCommentContainsNonASCII );
      }
    }
  }
}
