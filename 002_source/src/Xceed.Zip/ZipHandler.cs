/*
 * Keeps one handler per zip file, shared and reference-counted. GetZipHandler matches files with
 * IsSameAs, reads a new handler before listing it and counts each registration, while
 * RemoveZipHandler uncounts one and unlists the handler at zero. CreateItemHandler copies the
 * handler's text settings onto each new item header. Changes to the comment or the self-extractor
 * prefix mark the handler dirty and request a storage update, inside an
 * AddReference/ReleaseReference pair. Two static extra header lists hold the recognized fields and
 * a default set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Storage;
using Xceed.Zip.Sfx;

namespace Xceed.Zip
{
  // Manages one zip file: its items, the settings applied to new items and the
  // archive-wide values (comment, self-extractor prefix, split settings). The
  // ZipArchive, ZippedFolder and ZippedFile objects that refer to the same zip
  // file share the same ZipHandler, kept in a static list.
  internal class ZipHandler : StorageHandler
  {
    #region Constructors

    /// <summary>
    /// Private, so handlers are created only through GetZipHandler, with no registration yet.
    /// </summary>
    private ZipHandler( AbstractFile zipFile )
      : base( zipFile )
    {
      m_lastZipFile = zipFile;
    }

    #endregion Constructors

    #region Handler list

    /// <summary>
    /// Returns a registered handler that has been read, and each call must be balanced by
    /// RemoveZipHandler. An already listed handler is counted under the lock and refreshed outside
    /// it.
    /// </summary>
    public static ZipHandler GetZipHandler( FileSystemEventsSession session, AbstractFile zipFile )
    {
      if( zipFile == null )
        throw new ArgumentNullException( "zipFile" );

      ZipHandler handler = null;

      lock( mg_zipHandlers )
      {
        foreach( ZipHandler existing in mg_zipHandlers )
        {
          // Matching uses IsSameAs, so two AbstractFile objects for the same file share one
          // handler.
          if( existing.MainFile.IsSameAs( zipFile ) )
          {
            handler = existing;
            handler.m_registrations++;
            break;
          }
        }
      }

      if( handler != null )
      {
        try
        {
          // Refresh runs outside the lock, so other lookups are not blocked while an archive is
          // read.
          handler.Refresh( session );
        }
        catch
        {
          // The registration taken above is released before the failure propagates.
          ZipHandler.RemoveZipHandler( handler );
          throw;
        }

        return handler;
      }

      // A new handler is read before it is listed, so a Refresh failure leaves the list untouched.
      handler = new ZipHandler( zipFile );

      // Reading the archive reports a file that is not a zip file.
      handler.Refresh( session );

      lock( mg_zipHandlers )
      {
        // Another caller may have listed a handler for the same file while this one was being
        // read. That handler wins, is counted, and the new one is dropped.
        foreach( ZipHandler existing in mg_zipHandlers )
        {
          if( existing.MainFile.IsSameAs( zipFile ) )
          {
            existing.m_registrations++;
            return existing;
          }
        }

        // Items read may already have registered.
        handler.m_registrations++;
        mg_zipHandlers.Add( handler );
      }

      return handler;
    }

    /// <summary>
    /// Adds a registration to a handler the caller already holds. It too must be matched by
    /// RemoveZipHandler.
    /// </summary>
    public static ZipHandler GetZipHandler( ZipHandler handler )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );

      lock( mg_zipHandlers )
      {
        handler.m_registrations++;
      }

      return handler;
    }

    public static void RemoveZipHandler( ZipHandler handler )
    {
      if( handler == null )
        return;

      lock( mg_zipHandlers )
      {
        // The count never drops below zero, and a handler at zero is removed from the list whether
        // or not it was listed.
        if( handler.m_registrations > 0 )
          handler.m_registrations--;

        if( handler.m_registrations == 0 )
          mg_zipHandlers.Remove( handler );
      }
    }

    /// <summary>
    /// Only empties the list and leaves counts alone, so later lookups build fresh handlers.
    /// </summary>
    public static void ClearZipHandlers()
    {
      lock( mg_zipHandlers )
      {
        mg_zipHandlers.Clear();
      }
    }

    #endregion Handler list

    #region Exceptions

    // Returns the exception to throw in place of the one caught, or null when
    // the caught exception can be rethrown as is.
    public static Exception PrepareException( Exception exception, FileSystemItem item, AbstractFile zipFile )
    {
      if( exception == null )
        return null;

      ZipException zipException = exception as ZipException;

      // Zip and file system exceptions get the missing item and zip file filled in, then return
      // null so the caller rethrows them unchanged.
      if( zipException != null )
      {
        if( zipException.ZipFile == null )
          zipException.ZipFile = zipFile;

        if( zipException.Item == null )
          zipException.Item = item;

        return null;
      }

      FileSystemException fileSystemException = exception as FileSystemException;

      if( fileSystemException != null )
      {
        if( fileSystemException.Item == null )
          fileSystemException.Item = item;

        return null;
      }

      // An IOException is wrapped in a ZipIOException naming the zip file, with the original kept
      // as the inner exception.
      if( exception is IOException )
        return new ZipIOException( exception.Message, zipFile, exception );

      if( ExceptionFilter.IsPublicException( exception ) )
        return null;

      // Any other non-public exception is wrapped as an internal file system error for the item.
      return new FileSystemInternalException( item, exception );
    }

    #endregion Exceptions

    #region Items

    public ZipItemHandlerToken GetItemToken( string fullName )
    {
      // The cast holds because every item handler of this class is built by the CreateItemHandler
      // overloads as a ZipItemHandler.
      return new ZipItemHandlerToken( ( ZipItemHandler )this.GetItem( fullName, false ) );
    }

    // Keeps the archive open while a sequence of items is read or written.
    public void AddRefStream( FileSystemEventsSession session )
    {
      this.BeginUpdate( session );
    }

    /// <summary>
    /// EndUpdate runs even when closing the stream throws, so the BeginUpdate from AddRefStream is
    /// always balanced.
    /// </summary>
    public void ReleaseStream( FileSystemEventsSession session, Stream stream )
    {
      try
      {
        if( stream != null )
          stream.Close();
      }
      finally
      {
        this.EndUpdate( session );
      }
    }

    #endregion Items

    #region Settings

    public string DefaultDecryptionPassword
    {
      get
      {
        return m_defaultDecryptionPassword;
      }
      set
      {
        // Null is rejected, while an empty string is allowed and is the initial value.
        if( value == null )
          throw new ArgumentNullException( "DefaultDecryptionPassword" );

        m_defaultDecryptionPassword = value;
      }
    }

    public string DefaultEncryptionPassword
    {
      get
      {
        return m_defaultEncryptionPassword;
      }
      set
      {
        if( value == null )
          throw new ArgumentNullException( "DefaultEncryptionPassword" );

        m_defaultEncryptionPassword = value;
      }
    }

    public EncryptionMethod DefaultEncryptionMethod
    {
      get
      {
        return m_defaultEncryptionMethod;
      }
      set
      {
        if( !Enum.IsDefined( typeof( EncryptionMethod ), value ) )
          throw new ArgumentException( "Unknown encryption method.", "DefaultEncryptionMethod" );

        // For WinZipAes the license is checked first, so a failed check leaves the previous method
        // in place.
        if( value == EncryptionMethod.WinZipAes )
          Licenser.VerifyLicense( FeatureID.WinZipAes );

        m_defaultEncryptionMethod = value;
      }
    }

    public int DefaultEncryptionStrength
    {
      get
      {
        return m_defaultEncryptionStrength;
      }
      set
      {
        // Only the three AES key sizes in bits are accepted.
        if( value != 128 && value != 192 && value != 256 )
          throw new ArgumentOutOfRangeException( "DefaultEncryptionStrength", value, "The encryption strength must be 128, 192 or 256." );

        m_defaultEncryptionStrength = value;
      }
    }

    public CompressionMethod DefaultCompressionMethod
    {
      get
      {
        return m_defaultCompressionMethod;
      }
      set
      {
        // IsDefined rejects integers cast to the enum that match no member.
        if( !Enum.IsDefined( typeof( CompressionMethod ), value ) )
          throw new ArgumentException( "Unknown compression method.", "DefaultCompressionMethod" );

        m_defaultCompressionMethod = value;
      }
    }

    public CompressionLevel DefaultCompressionLevel
    {
      get
      {
        return m_defaultCompressionLevel;
      }
      set
      {
        m_defaultCompressionLevel = value;
      }
    }

    public TextEncoding DefaultTextEncoding
    {
      get
      {
        return m_defaultTextEncoding;
      }
      set
      {
        m_defaultTextEncoding = value;
      }
    }

    public UnicodeUsagePolicy DefaultDefaultUnicodeUsagePolicy
    {
      get
      {
        return m_defaultUnicodeUsagePolicy;
      }
      set
      {
        m_defaultUnicodeUsagePolicy = value;
      }
    }

    public FolderPersistence DefaultFolderPersistence
    {
      get
      {
        return m_defaultFolderPersistence;
      }
      set
      {
        m_defaultFolderPersistence = value;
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

    #endregion Settings

    #region Archive values

    public string ZipComment
    {
      get
      {
        return m_zipComment;
      }
      set
      {
        if( value == null )
          value = string.Empty;

        // Null becomes empty, and more than 65535 characters is rejected before anything changes.
        if( value.Length > 65535 )
          throw new ArgumentException( "The zip comment can not exceed 65535 characters." );

        // Assigning the current comment returns early, so the archive is not marked dirty.
        if( value == m_zipComment )
          return;

        // The reference is held while the value changes, the handler is marked dirty and an update
        // is requested, then released even on failure.
        this.AddReference();

        try
        {
          m_zipComment = value;
          this.Dirty = Dirtiness.Dirty;
          this.RequiresUpdate();
        }
        finally
        {
          this.ReleaseReference();
        }
      }
    }

    public SfxPrefix SfxPrefix
    {
      get
      {
        return m_sfxPrefix;
      }
      set
      {
        // Assigning the current prefix returns early without marking the archive dirty.
        if( value == m_sfxPrefix )
          return;

        this.AddReference();

        try
        {
          Storage storage = this.MainStorage;

          // The prefix item, if any, is discarded and a new one written first.
          if( m_sfxPrefixItem != null && m_sfxPrefixItem.Location.Storage != null )
          {
            m_sfxPrefixItem.State = StorageItemState.Discarded;
            m_sfxPrefixItem.Location.Storage.RequiresUpdate( m_sfxPrefixItem );
          }

          // Null removes the prefix: the old item is discarded and no new one is created.
          m_sfxPrefixItem = null;
          m_sfxPrefix = value;

          if( value != null )
          {
            m_sfxPrefixItem = new SfxPrefixStorageItem( this );
            m_sfxPrefixItem.State = StorageItemState.NeedUpdate;

            // An archive with no items yet gets the prefix item queued directly on the main
            // storage.
            if( storage.FirstItem == null )
            {
              storage.RequiresUpdate( m_sfxPrefixItem );
            }
            else
            {
              // The prefix goes in front of the items already stored: it is kept in
              // a prefix storage, moved first when the archive is written again.
              storage.FindSlaveStorage( m_sfxPrefixItem ).RequiresUpdate( m_sfxPrefixItem );
              storage.RequiresUpdate( m_sfxPrefixItem, false );
            }
          }

          this.Dirty = Dirtiness.Dirty;
          this.RequiresUpdate();
        }
        finally
        {
          this.ReleaseReference();
        }
      }
    }

    // Used while the archive is read: the prefix found in front of its items.
    internal void SetSfxPrefix( SfxPrefix prefix, SfxPrefixStorageItem prefixItem )
    {
      // Called while reading, so it neither marks the handler dirty nor requests an update.
      m_sfxPrefix = prefix;
      m_sfxPrefixItem = prefixItem;
    }

    // Used while the archive is read: the comment of its ending header.
    internal void SetZipComment( string comment )
    {
      // Null is turned into an empty string as in the setter, with no length check and no dirty
      // flag.
      m_zipComment = ( comment == null ) ? string.Empty : comment;
    }

    public Dirtiness Dirty
    {
      get
      {
        return m_dirty;
      }
      set
      {
        m_dirty = value;
      }
    }

    public AbstractFile LastZipFile
    {
      get
      {
        return m_lastZipFile;
      }
    }

    public DisposableResourceManager DisposableResourceManager
    {
      get
      {
        return m_disposableResourceManager;
      }
    }

    #endregion Archive values

    #region Split and spanned archives

    public SplitNameFormat SplitNameFormat
    {
      get
      {
        return m_splitNameFormat;
      }
      set
      {
        if( !Enum.IsDefined( typeof( SplitNameFormat ), value ) )
          throw new ArgumentException( "Unknown split name format.", "SplitNameFormat" );

        m_splitNameFormat = value;
      }
    }

    public override ulong SplitSize
    {
      get
      {
        return m_splitSize;
      }
      set
      {
        // The license is checked only for a non-zero size. Zero turns splitting off and clears
        // IsSplittingOrSpanning.
        if( value > 0 )
          Licenser.VerifyLicense( FeatureID.Spanning );

        m_splitSize = value;
        m_isSplittingOrSpanning = ( value > 0 );
      }
    }

    public override bool AllowSpanning
    {
      get
      {
        return m_allowSpanning;
      }
      set
      {
        // Only enabling spanning needs the license.
        if( value )
          Licenser.VerifyLicense( FeatureID.Spanning );

        m_allowSpanning = value;
      }
    }

    public override bool IsSplittingOrSpanning
    {
      get
      {
        return m_isSplittingOrSpanning;
      }
      set
      {
        m_isSplittingOrSpanning = value;
      }
    }

    /// <summary>
    /// Cleared by ResetContents, while IsSplittingOrSpanning keeps the value derived from
    /// SplitSize.
    /// </summary>
    public override bool IsSplitOrSpanned
    {
      get
      {
        return m_isSplitOrSpanned;
      }
      set
      {
        m_isSplitOrSpanned = value;
      }
    }

    public override uint LastDiskNumber
    {
      get
      {
        return m_lastDiskNumber;
      }
    }

    internal void SetLastDiskNumber( uint diskNumber )
    {
      m_lastDiskNumber = diskNumber;
    }

    public override bool CanSplit
    {
      get
      {
        return true;
      }
    }

    #endregion Split and spanned archives

    #region StorageHandler overrides

    public override Stream CreateNewStorageStream( FileSystemEventsSession session, ISpannedStorage storage, Stream innerStream, bool writing )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      Storage zipStorage = storage as Storage;

      // Slave storages always get a ContiguousStorageStream. The main storage gets a StorageStream
      // when reading, or when writing while split or spanned. For example, writing an unsplit
      // archive with SplitSize 0 gets a ContiguousStorageStream.
      if( zipStorage == null || !zipStorage.Slave )
      {
        // Whether an archive read is split is known only once its ending header is read.
        if( !writing || this.IsSplittingOrSpanning || this.IsSplitOrSpanned )
          return new StorageStream( session, storage, innerStream, writing );
      }

      return new ContiguousStorageStream( innerStream );
    }

    public override CommitFile CreateNewCommitFile( FileSystemEventsSession session, ISpannedStorage storage, uint diskNumber, AbstractFolder alternateWorkingFolder )
    {
      return new SpannedCommitFile( session, storage, diskNumber, alternateWorkingFolder );
    }

    protected override Storage CreateStorage( AbstractFile file )
    {
      return new ZipStorage( this, file );
    }

    protected override StorageItemHandler CreateItemHandler( StorageItem item )
    {
      return new ZipItemHandler( this, ( ItemHeader )item );
    }

    protected override StorageItemHandler CreateItemHandler( string fullName, bool exists )
    {
      // New items take the handler's text settings. For example, TextEncoding.Unicode sets
      // LanguageEncoding, and the NonASCIIOnly policy sets UnicodeOnNonASCIIOnly.
      ZipItemHandler itemHandler = new ZipItemHandler( this, fullName, exists );
      ItemHeader header = ( ItemHeader )itemHandler.Item;

      header.UseLocalMachineOEMCodePageForFilenames = m_useLocalMachineOEMCodePageForFilenames;
      header.UnknownCharacterFallbackConversion = m_unknownCharacterFallbackConversion;
      header.LanguageEncoding = ( m_defaultTextEncoding == TextEncoding.Unicode );
      header.UnicodeOnNonASCIIOnly = ( m_defaultUnicodeUsagePolicy == UnicodeUsagePolicy.NonASCIIOnly );

      return itemHandler;
    }

    protected override StorageItemHandler CreateRootItemHandler()
    {
      return new ZipItemHandler( this, System.IO.Path.DirectorySeparatorChar.ToString() );
    }

    protected override void ResetContents()
    {
      // Clears the values read from the archive but keeps the default settings and the SplitSize,
      // AllowSpanning and SplitNameFormat settings.
      base.ResetContents();

      m_zipComment = string.Empty;
      m_sfxPrefix = null;
      m_sfxPrefixItem = null;
      m_isSplitOrSpanned = false;
      m_lastDiskNumber = 0;
      m_dirty = Dirtiness.Clean;
    }

    protected override void Rebuild( FileSystemEventsSession session )
    {
      base.Rebuild( session );

      // Once the archive is rebuilt, its contents match the file, so the handler is clean again.
      m_dirty = Dirtiness.Clean;
    }

    protected override void OnFinalRelease( FileSystemEventsSession session )
    {
      // Held resources are reset before the base class finishes the final release.
      m_disposableResourceManager.Reset();

      base.OnFinalRelease( session );
    }

    #endregion StorageHandler overrides

    #region Static settings

    public static ExtraHeaderCollection DefaultExtraHeaders
    {
      get
      {
        return mg_defaultExtraHeaders;
      }
    }

    public static ExtraHeaderList AvailableExtraHeaders
    {
      get
      {
        return mg_availableExtraHeaders;
      }
    }

    public static IZipHeaderManager ZipHeaderManager
    {
      get
      {
        return mg_zipHeaderManager;
      }
    }

    // The provider of the AES algorithm used by the WinZip AES encryption. When
    // null, the encryption uses the framework's own implementation.
    public static IAesAlgorithmManager AesAlgorithmManager
    {
      get
      {
        return mg_aesAlgorithmManager;
      }
      set
      {
        mg_aesAlgorithmManager = value;
      }
    }

    /// <summary>
    /// The default set holds the two timestamp headers.
    /// </summary>
    private static ExtraHeaderCollection CreateDefaultExtraHeaders()
    {
      ExtraHeaderCollection extraHeaders = new ExtraHeaderCollection();

      extraHeaders.Add( new FileTimesExtraHeader() );
      extraHeaders.Add( new ExtendedTimeStampExtraHeader() );

      return extraHeaders;
    }

    /// <summary>
    /// Holds one instance of each recognized field type, shared by all items. That sharing works
    /// because the CreateInstance of these types returns the instance itself.
    /// </summary>
    private static ExtraHeaderList CreateAvailableExtraHeaders()
    {
      ExtraHeaderList extraHeaders = new ExtraHeaderList();

      extraHeaders.Add( new Zip64ExtraHeader() );
      extraHeaders.Add( new AesExtraHeader() );
      extraHeaders.Add( new FileTimesExtraHeader() );
      extraHeaders.Add( new ExtendedTimeStampExtraHeader() );
      extraHeaders.Add( new UnicodeExtraHeader() );
      extraHeaders.Add( new UTF8FilenameExtraHeader() );
      extraHeaders.Add( new UTF8CommentExtraHeader() );

      return extraHeaders;
    }

    #endregion Static settings

    #region Fields

    /// <summary>
    /// Every access locks on this list, and the registration counts below change only under that
    /// lock.
    /// </summary>
    private static List<ZipHandler> mg_zipHandlers = new List<ZipHandler>();
    private static ExtraHeaderCollection mg_defaultExtraHeaders = ZipHandler.CreateDefaultExtraHeaders();
    private static ExtraHeaderList mg_availableExtraHeaders = ZipHandler.CreateAvailableExtraHeaders();
    private static IZipHeaderManager mg_zipHeaderManager = new ZipHeaderManager();
    private static IAesAlgorithmManager mg_aesAlgorithmManager;

    /// <summary>
    /// Starts at zero, and the handler is unlisted when this count returns to zero.
    /// </summary>
    private int m_registrations;

    private string m_defaultDecryptionPassword = string.Empty;
    private string m_defaultEncryptionPassword = string.Empty;
    private EncryptionMethod m_defaultEncryptionMethod = EncryptionMethod.Compatible;
    /// <summary>
    /// Starts at 128, one of the three values the setter accepts.
    /// </summary>
    private int m_defaultEncryptionStrength = 128;
    private CompressionMethod m_defaultCompressionMethod = CompressionMethod.Deflated;
    private CompressionLevel m_defaultCompressionLevel = CompressionLevel.Normal;
    private TextEncoding m_defaultTextEncoding = TextEncoding.Standard;
    private UnicodeUsagePolicy m_defaultUnicodeUsagePolicy = UnicodeUsagePolicy.NonASCIIOnly;
    private FolderPersistence m_defaultFolderPersistence = FolderPersistence.Persisted;
    private bool m_useLocalMachineOEMCodePageForFilenames = true;
    private byte m_unknownCharacterFallbackConversion = 0x3F;

    private string m_zipComment = string.Empty;
    private SfxPrefix m_sfxPrefix;
    private SfxPrefixStorageItem m_sfxPrefixItem;
    private Dirtiness m_dirty = Dirtiness.Clean;
    /// <summary>
    /// Set only by the constructor, so it names the file the handler was created for.
    /// </summary>
    private AbstractFile m_lastZipFile;
    private DisposableResourceManager m_disposableResourceManager = new DisposableResourceManager();

    private SplitNameFormat m_splitNameFormat = SplitNameFormat.None;
    private ulong m_splitSize;
    private bool m_allowSpanning;
    private bool m_isSplittingOrSpanning;
    private bool m_isSplitOrSpanned;
    private uint m_lastDiskNumber;

    #endregion Fields
  }
}
