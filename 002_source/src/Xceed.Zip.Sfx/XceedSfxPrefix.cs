/*
 * Reads and writes the configuration block that a self-extractor stub carries after its own code,
 * and exposes that configuration as editable properties and collections. SetInternalSourceModule
 * checks a loaded module for a signature and a version, parses any trailing configuration through
 * ReadConfiguration, keeps those raw bytes in m_configuration and cuts the module back to the
 * stub. WriteSfxPrefix emits the stub, with a patched icon when one is set, then either copies the
 * kept bytes verbatim or re-encodes the settings in a fixed order. Each encoded value is scrambled
 * with a rolling 16-bit key that advances after every item, so the reader and the writer must
 * visit fields in identical order. Most property setters and every collection change reach
 * OnChanged, which drops the kept bytes unless a load is in progress.
 */
using System;
using System.IO;

using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils.Streams;
using System.Drawing;
using System.Text;

namespace Xceed.Zip.Sfx {
  /// <summary>
  /// Relies on the base class field m_sourceModule for the stub bytes, and swaps it briefly for a
  /// patched copy while an icon is being written.
  /// </summary>
  public class XceedSfxPrefix : SfxPrefix {
    #region Private static fields

    /// <summary>
    /// IsXceedSfx searches for this sequence to recognise a stub, and SetInternalSourceModule then
    /// reads the four version bytes from the same stream right after that search.
    /// </summary>
    private static readonly byte[] SfxSignature = { 0x14, 0xC9, 0x2B, 0x70, 0x5C, 0x45 };
    /// <summary>
    /// Six-byte marker that opens a configuration whose strings use Encoding.Default; it is written
    /// when WriteConfigurationStringsAsUnicode is false.
    /// </summary>
    private static readonly byte[] ConfigSignature = { 0x9A, 0xAF, 0xB1, 0x8A, 0xAF, 0xAE };
    /// <summary>
    /// Eight-byte marker that opens a configuration whose strings are UTF-16; ReadConfigSignature
    /// accepts either marker and reports which one matched.
    /// </summary>
    private static readonly byte[] ConfigSignatureV2 =
      { 0x9A, 0xAF, 0xB1, 0x9F, 0xFB, 0x8A, 0xAF, 0xAE };

    #endregion

    #region Private constants

    /// <summary>
    /// Only the middle two bytes of the version survive VersionMask, and both bounds hold the same
    /// value, so exactly one masked version is accepted.
    /// </summary>
    private const int MinimumVersion = 0x00010300;
    private const int MaximumVersion = 0x00010300;

    private const int VersionMask = 0x00ffff00;
    private const int UnicodeVersion = 0x00010300;

    /// <summary>
    /// Upper limits, counted in encoded bytes, that ReadEncodedString enforces per field. Writing
    /// applies none of them, so a value longer than its limit is written but then rejected when the
    /// module is loaded again.
    /// </summary>
    private const int MaximumPasswordSize = 80;
    private const int MaximumFileNameSize = 255;
    private const int MaximumCaptionSize = 30;
    private const int MaximumStringSize = 256;
    private const int MaximumMessageSize = 2000;
    private const int MaximumLicenseSize = 8000;
    private const int MaximumTitleSize = 100;


    // because SFX code is in C and int.ToString(LocWlanguage) doesn't
    // work in .NET, this is harcoded
    private const string ShareNameDialogString = "%s on '%c'";
    private const string NetworkDialogString = "Entire Network";

    private const string TrialTitle =
      "Xceed Zip Self-Extractor - Trial Version";
    private const string TrialMessage =
      "This self-extracting zip file was created with the free trial " +
      "version of Xceed Zip for .NET.  You cannot distribute files " +
      "created with the free trial version of Xceed Zip for .NET.  " +
      "Registering your copy of Xceed Zip for .NET will remove this " +
      "screen." + "\n\nwww.vendor.example";

    private const string InvalidSfxConfigMessage =
      "Invalid SFX configuration.";

    #endregion

    #region Private fields

    /// <summary>
    /// Raw configuration bytes captured from a loaded module. While this is non-null,
    /// WriteSfxPrefix copies them unchanged instead of re-encoding the properties; OnChanged resets
    /// it to null.
    /// </summary>
    private MemoryFile m_configuration = null;
    /// <summary>
    /// True only during SetInternalSourceModule, so that the collection edits made by
    /// ReadConfiguration do not discard the bytes it has just captured.
    /// </summary>
    private bool m_keepConfig = false;
    /// <summary>
    /// Masked version of the loaded stub, set by SetInternalSourceModule.
    /// </summary>
    private int m_configVersion = 0;

    private string m_defaultPassword = String.Empty;
    private string m_defaultDestinationFolder = String.Empty;

    private ExistingFileBehavior m_existingFileBehavior;

    /// <summary>
    /// Each entry is written as its own CRLF-separated line in the combined action string, after
    /// the copy, DLL and registry entries.
    /// </summary>
    private StringList m_executeAfter = new StringList();

    private ExtensionAssociationList m_extensionsToAssociate =
      new ExtensionAssociationList();

    private FileCopyList m_filesToCopy = new FileCopyList();

    private StringList m_dllsToRegister = new StringList();

    private Icon m_icon = null;

    private bool m_deleteUnzippedFiles = false;

    private string m_trialTitle = String.Empty;
    private string m_trialMessage = String.Empty;

    /// <summary>
    /// Created with an empty title; ReadConfiguration clears its items and replaces its title on
    /// load.
    /// </summary>
    private ProgramGroup m_programGroup = new ProgramGroup("");

    private RegistryKeyList m_registryKeys = new RegistryKeyList();

    private ButtonCaptionList m_buttonCaptions = new ButtonCaptionList();

    private DialogMessageList m_dialogMessages = new DialogMessageList();

    private DialogStringList m_dialogStrings = new DialogStringList();

    /// <summary>
    /// Chooses both which configuration marker is written and whether strings are encoded with
    /// Encoding.Default or UTF-16. ReadConfiguration sets it from the marker it finds.
    /// </summary>
    private bool m_writeUnicodeStrings = false;

    #endregion

    #region Constructors

    /// <summary>
    /// Both constructors pass their arguments to the base class and then subscribe to member change
    /// events through Init.
    /// </summary>
    public XceedSfxPrefix( AbstractFile sourceModule )
      : base( sourceModule )
    {
      this.Init();
    }

    /// <summary>
    /// The second argument is only passed on to the base constructor.
    /// </summary>
    internal XceedSfxPrefix( MemoryFile storageFile, int dummy )
      : base(storageFile, dummy)
    {
      this.Init();
    }

    #endregion

    #region Destructor

    /// <summary>
    /// Detaches the MemberChanged handler that Init attached to each of the nine observable
    /// members.
    /// </summary>
    ~XceedSfxPrefix()
    {
      ( (INotifyChanges)this.m_executeAfter ).Changed -=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_extensionsToAssociate ).Changed -=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_filesToCopy ).Changed -=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_dllsToRegister ).Changed -=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_registryKeys ).Changed -=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_buttonCaptions ).Changed -=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_dialogMessages ).Changed -=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_dialogStrings ).Changed -=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_programGroup ).Changed -=
        new ChangedEventHandler( this.MemberChanged );
    }

    #endregion

    /// <summary>
    /// Subscribes MemberChanged to the Changed event of each collection and of the program group.
    /// Editing any of them then reaches OnChanged and discards a kept configuration, just as a
    /// property setter does.
    /// </summary>
    private void Init()
    {
      ( (INotifyChanges)this.m_executeAfter ).Changed +=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_extensionsToAssociate ).Changed +=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_filesToCopy ).Changed +=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_dllsToRegister ).Changed +=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_registryKeys ).Changed +=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_buttonCaptions ).Changed +=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_dialogMessages ).Changed +=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_dialogStrings ).Changed +=
        new ChangedEventHandler( this.MemberChanged );
      ( (INotifyChanges)this.m_programGroup ).Changed +=
        new ChangedEventHandler( this.MemberChanged );
    }

    #region Public properties

    public string DefaultPassword
    {
      get
      {
        return this.m_defaultPassword;
      }
      set
      {
        this.m_defaultPassword = value;
        // Setters of this kind call OnChanged, which drops the kept configuration so that the next
        // WriteSfxPrefix re-encodes from the properties.
        this.OnChanged();
      }
    }

    public string DefaultDestinationFolder
    {
      get
      {
        return this.m_defaultDestinationFolder;
      }
      set
      {
        this.m_defaultDestinationFolder = value;
        this.OnChanged();
      }
    }

    /// <summary>
    /// The list object itself is exposed and cannot be replaced; edits made through it are observed
    /// through the handler attached in Init.
    /// </summary>
    public StringList ExecuteAfter
    {
      get
      {
        return this.m_executeAfter;
      }
    }

    public ExistingFileBehavior ExistingFileBehavior
    {
      get
      {
        return this.m_existingFileBehavior;
      }
      set
      {
        // Rejects values that are not named members of the enumeration. On load, ReadConfiguration
        // accepts the raw values 0 through 3.
        if( !Enum.IsDefined( typeof( ExistingFileBehavior ), value ) )
        {
          throw new ArgumentException( "Unknown enumeration value.", "value" );
        }

        this.m_existingFileBehavior = value;
        this.OnChanged();
      }
    }

    public ExtensionAssociationList ExtensionsToAssociate
    {
      get
      {
        return this.m_extensionsToAssociate;
      }
    }

    public FileCopyList FilesToCopy
    {
      get
      {
        return this.m_filesToCopy;
      }
    }

    public StringList DllsToRegister
    {
      get
      {
        return this.m_dllsToRegister;
      }
    }

    public Icon Icon
    {
      get
      {
        return m_icon;
      }

      set
      {
        // The previous icon is disposed before the new value is validated. A wrongly sized value
        // therefore throws after the old icon is already gone and m_icon is null, and OnChanged is
        // not reached.
        if( m_icon != null )
        {
          m_icon.Dispose();
          m_icon = null;
        }

        if( value == null )
        {
          m_icon = null;
        }
        else
        {
          // Only 32 by 32 icons are accepted. WriteSfxPrefix patches the stub only when such an
          // icon saves to exactly 766 bytes.
          if( value.Width != 32 || value.Height != 32 )
            throw new ArgumentException( "The icon size must be 32 by 32.", "Icon" );

          // The icon is round-tripped through a memory stream, so m_icon is a new Icon instance
          // built from the saved bytes rather than the caller's object.
          MemoryStream stream = new MemoryStream( 1024 );

          value.Save( stream );

          stream.Seek( 0, SeekOrigin.Begin );

          m_icon = new Icon( stream );

          stream.Close();
        }

        this.OnChanged();
      }
    }

    public bool DeleteUnzippedFiles
    {
      get
      {
        return this.m_deleteUnzippedFiles;
      }
      set
      {
        this.m_deleteUnzippedFiles = value;
        this.OnChanged();
      }
    }

    public ProgramGroup ProgramGroup
    {
      get
      {
        return this.m_programGroup;
      }
    }

    public RegistryKeyList RegistryKeys
    {
      get
      {
        return this.m_registryKeys;
      }
    }

    public ButtonCaptionList ButtonCaptions
    {
      get
      {
        return this.m_buttonCaptions;
      }
    }

    public DialogMessageList DialogMessages
    {
      get
      {
        return this.m_dialogMessages;
      }
    }

    public DialogStringList DialogStrings
    {
      get
      {
        return this.m_dialogStrings;
      }
    }

    /// <summary>
    /// The setter does not call OnChanged. Changing this value alone leaves a kept configuration in
    /// place, and WriteSfxPrefix keeps copying it in its original encoding.
    /// </summary>
    public bool WriteConfigurationStringsAsUnicode
    {
      get
      {
        return this.m_writeUnicodeStrings;
      }
      set
      {
        this.m_writeUnicodeStrings = value;
      }
    }

    #endregion

    #region SfxPrefix implementation

    /// <summary>
    /// Validates a loaded module, splits it into stub and configuration, and hands the truncated
    /// stub to the base class. Throws InvalidSfxModuleException when the signature is missing, the
    /// top version byte is unknown or the masked version is out of range.
    /// </summary>
    protected override void SetInternalSourceModule(
      MemoryFile sourceModule )
    {
      try
      {
        long positionAfterStub;

        using( Stream sourceStream = sourceModule.OpenRead() )
        {
          // The signature search is bounded by the module size.
          if( !IsXceedSfx( sourceStream, sourceModule.Size ) )
          {
            throw new InvalidSfxModuleException(
              "This module is not recognized as an Xceed Sfx Module." );
          }

          int version = GetXceedSfxVersion( sourceStream );

          // The top byte of the version must be 0x10 or 0x20. Example: bytes 10 01 03 00 give
          // 0x10010300, whose top byte passes and whose masked value is 0x00010300.
          if( ( ( version & unchecked( (int)0xff000000 ) ) != 0x10000000 ) &&
              ( ( version & unchecked( (int)0xff000000 ) ) != 0x20000000 ) )
          {
            throw new InvalidSfxModuleException(
              "This module is not recognized as an Xceed Sfx Module." );
          }

          // Masking with 0x00ffff00 discards both the top byte and the low byte, so 0x20010307
          // also reduces to 0x00010300 and is accepted.
          version &= XceedSfxPrefix.VersionMask;

          if( version < XceedSfxPrefix.MinimumVersion ||
            version > XceedSfxPrefix.MaximumVersion )
          {
            throw new InvalidSfxModuleException(
              "The version of this Xceed Sfx Module is not supported." );
          }

          this.m_configVersion = version;

          // Everything up to here, signature and version included, counts as stub; any bytes after
          // it are configuration.
          positionAfterStub = sourceStream.Position;

          if( positionAfterStub < sourceModule.Size )
          {
            // Set before parsing so that the collection changes inside ReadConfiguration do not
            // null the configuration it stores. The finally block clears it even when parsing
            // throws.
            this.m_keepConfig = true;

            this.ReadConfiguration(
              sourceStream, sourceModule.Size - positionAfterStub );
          }

        }

        // The stream read cannot be written to: the configuration is cut off with another.
        using( Stream stubStream = sourceModule.OpenWrite( false ) )
        {
          // When no configuration followed the stub, this length equals the module size and
          // nothing is removed.
          stubStream.SetLength( positionAfterStub );
        }

        // The base class receives the module only after truncation, so it holds the stub alone.
        base.SetInternalSourceModule( sourceModule );
      }
      finally
      {
        this.m_keepConfig = false;
      }
    }

    /// <summary>
    /// Writes the stub through the base class and then appends the configuration, either the kept
    /// bytes or a fresh encoding of the current properties. Because the key changes after each
    /// field, this field order must match ReadConfiguration exactly.
    /// </summary>
    protected internal override void WriteSfxPrefix( Stream stream )
    {
      #region Setup pre-stuff

      MemoryFile originalSourceModule = null;

      // With a custom icon, the stub is patched in a temporary copy so that the stored source
      // module is not modified. The copy is deleted and the original is restored after the base
      // write.
      if( this.m_icon != null )
      {
        originalSourceModule = this.m_sourceModule;

        this.m_sourceModule = new MemoryFile();

        originalSourceModule.CopyTo( this.m_sourceModule, true );

        MemoryStream iconStream = new MemoryStream();

        try
        {
          m_icon.Save( iconStream );
        }
        finally
        {
          iconStream.Close();
        }

        // MemoryStream.ToArray still returns the data after the stream has been closed.
        byte[] iconBytes = iconStream.ToArray();

        // Any other saved size skips patching, and the stub is written with its own icon.
        if( iconBytes.Length == 766 )
        {
          iconBytes[42] = 0x80;

          byte[] delimiter = new byte[24];

          // The 24 bytes at offset 22 of the saved icon serve as a search pattern inside the stub
          // copy.
          Array.Copy( iconBytes, 18 + 4, delimiter, 0, delimiter.Length );

          // Stays -1 when the pattern is not found, in which case the copy is written unpatched.
          long resouceOffset = -1;

          using( Stream iconResouceStream = m_sourceModule.OpenRead() )
          {
            StreamSearcher searcher = new StreamSearcher( iconResouceStream );

            if( searcher.Find( delimiter ) )
            {
              resouceOffset = iconResouceStream.Position;
            }
          }

          if( resouceOffset != -1 )
          {
            using( Stream writeStream = m_sourceModule.OpenWrite( false ) )
            {
              writeStream.Seek( resouceOffset, SeekOrigin.Begin );

              // Writes the rest of the saved icon, starting right after the 24 pattern bytes, at
              // the position the search reported. Example: 766 - 22 - 24 = 720 bytes are written.
              writeStream.Write( iconBytes, 18 + 4 + delimiter.Length, iconBytes.Length - 18 - 4 - delimiter.Length );
            }
          }
        }
      }

      #endregion

      // The base class writes the stub from m_sourceModule, which at this point may be the patched
      // copy.
      base.WriteSfxPrefix( stream );

      #region Post-cleanup

      if( originalSourceModule != null )
      {
        this.m_sourceModule.Delete();
        this.m_sourceModule = originalSourceModule;
      }

      #endregion

      #region Write configuration

      // m_configuration is non-null only when a loaded configuration has not changed since
      // loading; otherwise every field is encoded from the properties.
      if( this.m_configuration == null )
      {
        // Note: The BinaryWriter CANNOT be closed without closing the
        // underlying stream.

        BinaryWriter writer = new BinaryWriter(
          new TransientStream( stream ) );

        try
        {
          // The marker is written unencoded and does not advance the key.
          XceedSfxPrefix.WriteConfigSignature( writer,
            this.m_writeUnicodeStrings );

          // Every encoded field below both uses and advances this key, mirroring the same seed in
          // ReadConfiguration. Example: a true boolean with key 15510 (0x3C96) is XORed to 0x3C97,
          // rotated left by 5 to 0x92E7 and written; the key then rotates left by 3 to 0xE4B1.
          ushort key = 15510;

          // Eight flags that tell whether each of these dialog messages has text. The reader
          // consumes them in the same order.
          XceedSfxPrefix.WriteEncodedBoolean(
            writer, ( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.DestinationFolder].Length > 0 ), ref key );
          XceedSfxPrefix.WriteEncodedBoolean(
            writer, ( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Progress].Length > 0 ), ref key );
          XceedSfxPrefix.WriteEncodedBoolean(
            writer, ( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Password].Length > 0 ), ref key );
          XceedSfxPrefix.WriteEncodedBoolean(
            writer, ( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.CreateFolder].Length > 0 ), ref key );
          XceedSfxPrefix.WriteEncodedBoolean(
            writer, ( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Success].Length > 0 ), ref key );
          XceedSfxPrefix.WriteEncodedBoolean(
            writer, ( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Error].Length > 0 ), ref key );
          XceedSfxPrefix.WriteEncodedBoolean(
            writer, ( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.ErrorCreatingFolder].Length > 0 ), ref key );
          XceedSfxPrefix.WriteEncodedBoolean(
            writer, ( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Introduction].Length > 0 ), ref key );

          // Eleven captions, for Buttons values 0 through 10. The Agree and Refuse captions are
          // written separately near the end.
          for( int i = 0; i <= 10; i++ )
          {
            XceedSfxPrefix.WriteEncodedString( writer,
              this.m_buttonCaptions[( (Buttons)i )], this.m_writeUnicodeStrings, ref key );
          }

          XceedSfxPrefix.WriteEncodedString(
             writer, this.m_defaultPassword, this.m_writeUnicodeStrings, ref key );
          // The enumeration is stored as its raw numeric value, and ReadConfiguration rejects
          // anything above 3.
          XceedSfxPrefix.WriteEncodedWord(
            writer, (ushort)this.m_existingFileBehavior, ref key );
          XceedSfxPrefix.WriteEncodedString(
            writer, XceedSfxPrefix.ReplaceNewVariables(
            this.m_defaultDestinationFolder ), this.m_writeUnicodeStrings, ref key );
          // An always-empty string. ReadConfiguration reads this slot with a 255-byte limit and
          // moves any non-empty text into ExecuteAfter.
          XceedSfxPrefix.WriteEncodedString( writer, string.Empty, this.m_writeUnicodeStrings, ref key );

          // Builds one CRLF-separated text of post-extraction actions. Lines starting "#C" copy a
          // file as source|destination, "#R" register a DLL, "#K" write a registry value as
          // key|value name|data, and ExecuteAfter entries follow without a prefix.
          string filesToCopy = String.Empty;

          foreach( FileCopy fileToCopy in this.m_filesToCopy )
          {
            if( filesToCopy.Length > 0 )
              filesToCopy += "\r\n";

            filesToCopy += "#C" + fileToCopy.SourceFileName + "|" +
              fileToCopy.DestinationFileName;
          }

          foreach( string dllToRegister in this.m_dllsToRegister )
          {
            if( filesToCopy.Length > 0 )
              filesToCopy += "\r\n";

            filesToCopy += "#R" + dllToRegister;
          }

          foreach( RegistryKey registryKey in this.m_registryKeys )
          {
            if( filesToCopy.Length > 0 )
              filesToCopy += "\r\n";

            string value = "#K" + registryKey.KeyName + "|" + registryKey.ValueName + "|";

            // Data is written in one of three forms the reader tells apart: an int as plain
            // decimal, a byte array as X"..." and anything else as its ToString text in double
            // quotes. Example: int 42 gives "#Kkey|name|42".
            if( registryKey.Value is int )
            {
              value += ( (int)registryKey.Value ).ToString();
            }
            else if( registryKey.Value is byte[] )
            {
              value += "X\"";

              foreach( byte val in ( (byte[])registryKey.Value ) )
              {
                // Each byte becomes \x followed by three hex digits, five characters per byte,
                // which is exactly the group size ReadConfiguration splits on. Example: byte 0x1F
                // becomes \x01F.
                value += "\\x" + val.ToString( "X3" );
              }

              value += "\"";
            }
            else
            {
              value += "\"" + registryKey.Value.ToString() + "\"";
            }

            filesToCopy += value;
          }

          foreach( string exe in this.m_executeAfter )
          {
            if( filesToCopy.Length > 0 )
              filesToCopy += "\r\n";

            filesToCopy += exe;
          }

          // The whole action text is a single string, so ReadConfiguration caps it at 2000 bytes
          // in total.
          XceedSfxPrefix.WriteEncodedString(
            writer, XceedSfxPrefix.ReplaceNewVariables( filesToCopy ), this.m_writeUnicodeStrings, ref key );

          // Dialog texts pass through ReplaceNewVariables, which turns <Name> placeholders into
          // two-character % codes; ReadConfiguration applies the inverse mapping on load.
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables(
            this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.DestinationFolder] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Password] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.InsertLastDisk] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.InsertDisk] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.AbortUnzip] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.CreateFolder] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Overwrite] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Progress] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.ProgressBar] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.Title] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.CurrentFolder] ), this.m_writeUnicodeStrings, ref key );
          // Two fixed strings that ReadConfiguration reads and skips.
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ShareNameDialogString, this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.NetworkDialogString, this.m_writeUnicodeStrings, ref key );

          // The trial title slot is always written, empty outside trial mode, so later fields keep
          // their positions.
          if( Licenser.IsTrial )
          {
            XceedSfxPrefix.WriteEncodedString( writer,
              XceedSfxPrefix.TrialTitle, this.m_writeUnicodeStrings, ref key );
          }
          else
          {
            XceedSfxPrefix.WriteEncodedString( writer, "", this.m_writeUnicodeStrings, ref key );
          }

          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Success] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Error] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.ErrorCreatingFolder] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Introduction] ), this.m_writeUnicodeStrings, ref key );

          // The trial message slot works the same way: it is written as an empty string outside
          // trial mode so that the field count does not change.
          if( Licenser.IsTrial )
          {
            XceedSfxPrefix.WriteEncodedString( writer,
              XceedSfxPrefix.TrialMessage, this.m_writeUnicodeStrings, ref key );
          }
          else
          {
            XceedSfxPrefix.WriteEncodedString( writer, "", this.m_writeUnicodeStrings, ref key );
          }

          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( this.m_programGroup.Title ), this.m_writeUnicodeStrings, ref key );

          string itemsToAdd = string.Empty;

          // Each program group item becomes "FileToOpen|Description" on its own line;
          // ReadConfiguration rejects lines that do not split into exactly two parts.
          foreach( ProgramGroupItem item in this.m_programGroup.Items )
          {
            if( itemsToAdd.Length > 0 )
              itemsToAdd += "\r\n";

            itemsToAdd += item.FileToOpen + "|" + item.Description;
          }

          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( itemsToAdd ), this.m_writeUnicodeStrings, ref key );

          itemsToAdd = string.Empty;

          // Each association becomes three |-separated parts on one line, so a part that itself
          // contains | makes the line fail to load.
          foreach( ExtensionAssociation item in this.m_extensionsToAssociate )
          {
            if( itemsToAdd.Length > 0 )
              itemsToAdd += "\r\n";

            itemsToAdd += item.Extension + "|" + item.Application + "|" + item.Description;
          }

          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables( itemsToAdd ), this.m_writeUnicodeStrings, ref key );

          XceedSfxPrefix.WriteEncodedBoolean(
            writer,
            this.m_deleteUnzippedFiles, ref key );
          // The license text comes first, followed by a flag derived from its length.
          XceedSfxPrefix.WriteEncodedString( writer,
            XceedSfxPrefix.ReplaceNewVariables(
            this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.License] ), this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedBoolean( writer,
            ( this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.License].Length > 0 ), ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            this.m_buttonCaptions[Buttons.Agree], this.m_writeUnicodeStrings, ref key );
          XceedSfxPrefix.WriteEncodedString( writer,
            this.m_buttonCaptions[Buttons.Refuse], this.m_writeUnicodeStrings, ref key );
          // Four zero words and a false flag close the configuration; ReadConfiguration consumes
          // the same five fields.
          XceedSfxPrefix.WriteEncodedWord( writer, 0, ref key );
          XceedSfxPrefix.WriteEncodedWord( writer, 0, ref key );
          XceedSfxPrefix.WriteEncodedWord( writer, 0, ref key );
          XceedSfxPrefix.WriteEncodedWord( writer, 0, ref key );
          XceedSfxPrefix.WriteEncodedBoolean( writer, false, ref key );
        }
        finally
        {
          writer.Close();
        }
      }
      else
      {
        // Kept bytes are copied verbatim, including their original marker and string encoding, so
        // no key or field-order logic runs here.
        Stream configurationStream = this.m_configuration.OpenRead();

        try
        {
          StreamCopy.Copy( configurationStream, stream,
            this.m_configuration.Size );
        }
        finally
        {
          if( configurationStream != null )
            ( (IDisposable)configurationStream ).Dispose();
        }
      }

      #endregion
    }

    #endregion

    /// <summary>
    /// Discards kept configuration bytes unless a load is in progress, then lets the base class
    /// raise its own notification.
    /// </summary>
    protected override void OnChanged()
    {
      if( !this.m_keepConfig )
      {
        this.m_configuration = null;
      }

      base.OnChanged();
    }

    #region Internal and private functions

    /// <summary>
    /// Looks for SfxSignature only inside a window of maxSize bytes starting at offset 0 and
    /// returns whether it was found. SetInternalSourceModule reads the version from the same stream
    /// right after this call.
    /// </summary>
    internal static bool IsXceedSfx( Stream prefix, long maxSize )
    {
      using( Stream stream = new WindowStream(
        new TransientStream( prefix ), 0, maxSize ) )
      {
        StreamSearcher searcher = new StreamSearcher( stream );

        return searcher.Find( XceedSfxPrefix.SfxSignature );
      }
    }

    /// <summary>
    /// Reads exactly four bytes, looping because Read may return fewer than requested, and combines
    /// them big-endian. Example: 10 01 03 00 yields 0x10010300.
    /// </summary>
    internal static int GetXceedSfxVersion( Stream prefix )
    {
      byte[] version = new byte[4];

      int read = 0;

      while( read < 4 )
      {
        int count = prefix.Read( version, read, version.Length - read );

        if( count == 0 )
        {
          // A stream that ends before four bytes are read raises EndOfStreamException instead of
          // producing a short value.
          throw new EndOfStreamException( "Premature end of stream reached." );
        }

        read += count;
      }

      return version[3] + ( version[2] << 8 ) + ( version[1] << 16 ) +
        ( version[0] << 24 );
    }

    /// <summary>
    /// Copies the remaining size bytes of the module into a new MemoryFile, keeps that copy as
    /// m_configuration, and then parses it to fill the properties. Fields are read in exactly the
    /// order WriteSfxPrefix writes them.
    /// </summary>
    private void ReadConfiguration( Stream moduleStream, long size )
    {
      // Sizes above int.MaxValue throw OverflowException before anything is copied.
      if( size > int.MaxValue )
      {
        throw new OverflowException(
          "Cannot handle configurations bigger than 2 gigs." );
      }

      MemoryFile configuration = new MemoryFile();

      if( !configuration.Exists )
      {
        configuration.Create();
      }

      using( Stream configurationStream = configuration.OpenWrite( true ) )
      {
        StreamCopy.Copy( moduleStream, configurationStream, size );
      }

      // Stored before parsing, so m_configuration already holds the bytes if parsing later throws.
      this.m_configuration = configuration;

      #region Read configuration

      BinaryReader reader = new BinaryReader(
        this.m_configuration.OpenRead() );

      try
      {
        bool readUnicodeStrings;

        // The marker that is present decides the string encoding of every later field.
        XceedSfxPrefix.ReadConfigSignature( reader, out readUnicodeStrings );

        this.m_writeUnicodeStrings = readUnicodeStrings;

        // Same seed as WriteSfxPrefix, and each read below advances the key exactly as the
        // matching write did.
        ushort key = 15510;

        // The eight message-presence flags are consumed only to keep the stream and the key
        // aligned.
        XceedSfxPrefix.ReadEncodedBoolean( reader, ref key );
        XceedSfxPrefix.ReadEncodedBoolean( reader, ref key );
        XceedSfxPrefix.ReadEncodedBoolean( reader, ref key );
        XceedSfxPrefix.ReadEncodedBoolean( reader, ref key );
        XceedSfxPrefix.ReadEncodedBoolean( reader, ref key );
        XceedSfxPrefix.ReadEncodedBoolean( reader, ref key );
        XceedSfxPrefix.ReadEncodedBoolean( reader, ref key );
        XceedSfxPrefix.ReadEncodedBoolean( reader, ref key );

        // Reads 11 captions, each limited to 30 bytes.
        for( int i = 0; i <= 10; i++ )
        {
          this.m_buttonCaptions[( (Buttons)i )] =
            XceedSfxPrefix.ReadEncodedString( reader,
            XceedSfxPrefix.MaximumCaptionSize, readUnicodeStrings, ref key );
        }

        XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumPasswordSize, readUnicodeStrings, ref key );
        ushort existingFileBehavior = XceedSfxPrefix.ReadEncodedWord( reader, ref key );

        // The value is unsigned, so only values above 3 fail this check.
        if( existingFileBehavior < 0 || existingFileBehavior > 3 )
        {
          throw new InvalidSfxModuleException(
            XceedSfxPrefix.InvalidSfxConfigMessage );
        }

        this.m_existingFileBehavior =
          (ExistingFileBehavior)existingFileBehavior;

        string defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString(
          reader, XceedSfxPrefix.MaximumFileNameSize, readUnicodeStrings, ref key );
        this.m_defaultDestinationFolder = XceedSfxPrefix.ReplaceOldVariables(
          defaultDestinationFolder, false );

        // These four collections are rebuilt from the action strings below. Their Changed events
        // reach OnChanged, but m_keepConfig keeps the captured bytes.
        this.m_executeAfter.Clear();
        this.m_filesToCopy.Clear();
        this.m_dllsToRegister.Clear();
        this.m_registryKeys.Clear();

        string filesToCopy = XceedSfxPrefix.ReadEncodedString(
          reader, XceedSfxPrefix.MaximumFileNameSize, readUnicodeStrings, ref key );
        // This is the slot WriteSfxPrefix writes empty; any non-empty text found here goes to
        // ExecuteAfter as a single entry.
        if( filesToCopy.Length > 0 )
        {
          this.m_executeAfter.Add(
            XceedSfxPrefix.ReplaceOldVariables( filesToCopy, false ) );
        }

        filesToCopy = XceedSfxPrefix.ReadEncodedString(
          reader, XceedSfxPrefix.MaximumMessageSize, readUnicodeStrings, ref key );

        // Placeholders are restored before the entries are processed, so each entry already uses
        // the <Name> forms.
        StringList concatFilesToCopy = new StringList( XceedSfxPrefix.ReplaceOldVariables( filesToCopy, false ) );
        foreach( string fileToCopyString in concatFilesToCopy )
        {
          if( fileToCopyString.Length > 0 )
          {
            bool shouldFileBeAddedToExecuteAfter = true;

            // An entry needs '#' plus a code letter, and the letter is matched without regard to
            // case. Anything not matched by a case below, or with nothing after the code, stays in
            // ExecuteAfter unchanged.
            if( fileToCopyString[0] == '#' && fileToCopyString.Length > 1 )
            {
              string fileToCopySubString = fileToCopyString.Substring( 2, fileToCopyString.Length - 2 );

              if( ( fileToCopySubString != null )
                  && ( fileToCopySubString.Length > 0 ) )
              {
                char codePrefix = fileToCopyString[1];

                switch( codePrefix )
                {
                  case 'C':
                  case 'c':
                    // Copy file
                    string[] fileParts = fileToCopySubString.Split( '|' );

                    // A copy entry must split on '|' into exactly a source and a destination, so
                    // names containing '|' are rejected.
                    if( fileParts.Length != 2 )
                    {
                      throw new InvalidSfxModuleException( XceedSfxPrefix.InvalidSfxConfigMessage );
                    }

                    this.m_filesToCopy.Add( fileParts[0], fileParts[1] );

                    shouldFileBeAddedToExecuteAfter = false;

                    break;
                  case 'R':
                  case 'r':
                    // Register Dll
                    this.m_dllsToRegister.Add( fileToCopySubString );

                    shouldFileBeAddedToExecuteAfter = false;

                    break;
                  case 'K':
                  case 'k':

                    // Register key
                    string[] registryKeyParts = fileToCopySubString.Split( '|' );
                    
                    object registryKeyValue = null;

                    // The parts must be exactly key, value name and data, so a data part
                    // containing '|' fails here.
                    if( registryKeyParts.Length != 3 )
                    {
                      throw new InvalidSfxModuleException( XceedSfxPrefix.InvalidSfxConfigMessage );
                    }

                    // Quoted text becomes a string value with the quotes removed; for example,
                    // "abc" in quotes gives abc. An empty data part also enters this branch, fails
                    // the closing-quote test and throws.
                    if( ( registryKeyParts[2].Length == 0 ) || ( registryKeyParts[2].StartsWith( "\"" ) ) )
                    {
                      if( !registryKeyParts[2].EndsWith( "\"" ) )
                      {
                        throw new InvalidSfxModuleException( XceedSfxPrefix.InvalidSfxConfigMessage );
                      }

                      registryKeyValue = registryKeyParts[2].Substring( 1, registryKeyParts[2].Length - 2 );
                    }
                    else if( registryKeyParts[2].StartsWith( "X\"" ) )
                    {
                      // X"" is the shortest accepted form and yields an empty byte array; a bare
                      // X" is rejected.
                      if( ( registryKeyParts[2].Length < 3 ) || !registryKeyParts[2].EndsWith( "\"" ) )
                      {
                        throw new InvalidSfxModuleException( XceedSfxPrefix.InvalidSfxConfigMessage );
                      }

                      string hexValue = registryKeyParts[2].Substring( 2, registryKeyParts[2].Length - 3 );

                      // Each byte takes five characters, \x plus three hex digits, matching the
                      // writer's "X3" format.
                      if( ( hexValue.Length % 5 ) != 0 )
                      {
                        throw new InvalidSfxModuleException( XceedSfxPrefix.InvalidSfxConfigMessage );
                      }

                      byte[] binaryValue = new byte[hexValue.Length / 5];

                      try
                      {
                        for( int hexIndex = 0; hexIndex < binaryValue.Length; hexIndex++ )
                        {
                          if( hexValue.Substring( hexIndex * 5, 2 ) != "\\x" )
                          {
                            throw new FormatException();
                          }

                          // Three hex digits allow values up to 0xFFF. Anything above 0xFF
                          // overflows Convert.ToByte and, like a missing \x, is turned into
                          // InvalidSfxModuleException by the catch below. Example: \x0FF gives
                          // 255.
                          binaryValue[hexIndex] = Convert.ToByte( hexValue.Substring( hexIndex * 5 + 2, 3 ), 16 );
                        }
                      }
                      catch
                      {
                        throw new InvalidSfxModuleException( XceedSfxPrefix.InvalidSfxConfigMessage );
                      }

                      registryKeyValue = binaryValue;
                    }
                    else
                    {
                      try
                      {
                        // Data without a leading quote or X" must parse as an int; the writer
                        // emits int values in this form.
                        registryKeyValue = int.Parse( registryKeyParts[2] );
                      }
                      catch
                      {
                        throw new InvalidSfxModuleException( XceedSfxPrefix.InvalidSfxConfigMessage );
                      }
                    }

                    m_registryKeys.Add( registryKeyParts[0], registryKeyParts[1], registryKeyValue );

                    shouldFileBeAddedToExecuteAfter = false;

                    break;

                  default:
                    // Just leave the string in the execute after collection
                    break;
                }
              }
            }

            // Entries with no recognised code, including lines without '#', go to ExecuteAfter;
            // empty lines are dropped.
            if( shouldFileBeAddedToExecuteAfter )
              this.m_executeAfter.Add( fileToCopyString );
          }
        }

        defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString(
          reader, XceedSfxPrefix.MaximumStringSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.DestinationFolder] =
          XceedSfxPrefix.ReplaceOldVariables( defaultDestinationFolder, false );

        string passwordMessage = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumStringSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Password] =
          XceedSfxPrefix.ReplaceOldVariables( passwordMessage, false );

        defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumStringSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.InsertLastDisk] =
          XceedSfxPrefix.ReplaceOldVariables( defaultDestinationFolder, false );

        defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumStringSize, readUnicodeStrings, ref key );
        // Only this insert-disk message and the error message below are restored with allowNumbers
        // set, so only they turn %n and %e into <DiskNumber> and <ErrorNumber>.
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.InsertDisk] =
          XceedSfxPrefix.ReplaceOldVariables( defaultDestinationFolder, true );

        defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumStringSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.AbortUnzip] =
          XceedSfxPrefix.ReplaceOldVariables( defaultDestinationFolder, false );

        defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumStringSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.CreateFolder] =
          XceedSfxPrefix.ReplaceOldVariables( defaultDestinationFolder, false );

        defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumStringSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Overwrite] =
          XceedSfxPrefix.ReplaceOldVariables( defaultDestinationFolder, false );

        defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumStringSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Progress] =
          XceedSfxPrefix.ReplaceOldVariables( defaultDestinationFolder, false );

        defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumStringSize, readUnicodeStrings, ref key );
        this.m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.ProgressBar] =
          XceedSfxPrefix.ReplaceOldVariables( defaultDestinationFolder, false );

        defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumTitleSize, readUnicodeStrings, ref key );
        this.m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.Title] =
          XceedSfxPrefix.ReplaceOldVariables( defaultDestinationFolder, false );

        defaultDestinationFolder = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumStringSize, readUnicodeStrings, ref key );
        this.m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.CurrentFolder] =
          XceedSfxPrefix.ReplaceOldVariables( defaultDestinationFolder, false );

        //don't have to be read in
        XceedSfxPrefix.ReadEncodedString( reader, XceedSfxPrefix.MaximumStringSize,
          readUnicodeStrings, ref key );
        XceedSfxPrefix.ReadEncodedString( reader, XceedSfxPrefix.MaximumStringSize,
          readUnicodeStrings, ref key );

        // The trial title and message are read into their own fields, not into the dialog
        // collections.
        this.m_trialTitle = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumTitleSize, readUnicodeStrings, ref key );

        string successMessage = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumMessageSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Success] =
          XceedSfxPrefix.ReplaceOldVariables( successMessage, false );

        string errorMessage = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumMessageSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Error] =
          XceedSfxPrefix.ReplaceOldVariables( errorMessage, true );

        string errorCreatingFolderMessage = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumMessageSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.ErrorCreatingFolder] =
          XceedSfxPrefix.ReplaceOldVariables( errorCreatingFolderMessage, false );

        string introductionMessage = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumMessageSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Introduction] =
          XceedSfxPrefix.ReplaceOldVariables( introductionMessage, false );

        this.m_trialMessage = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumMessageSize, readUnicodeStrings, ref key );

        // Items are cleared before the title is read. A malformed items string therefore leaves
        // the group with the new title and only the items added before the failing line.
        this.m_programGroup.Items.Clear();

        string programGroupTitle = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumTitleSize, readUnicodeStrings, ref key );
        m_programGroup.Title = XceedSfxPrefix.ReplaceOldVariables(
            programGroupTitle, false );

        string programGroupItems = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumMessageSize, readUnicodeStrings, ref key );

        StringList concatProgramGroupItems = new StringList(
          XceedSfxPrefix.ReplaceOldVariables(
          programGroupItems, false ) );

        foreach( string programGroupItem in concatProgramGroupItems )
        {
          string[] itemParts = programGroupItem.Split( '|' );

          if( ( itemParts == null ) || ( itemParts.Length != 2 ) )
          {
            throw new InvalidSfxModuleException(
              XceedSfxPrefix.InvalidSfxConfigMessage );
          }

          // The two parts are passed to Add in the reverse of their written order: the description
          // first, then the file to open.
          this.m_programGroup.Items.Add( itemParts[1], itemParts[0] );
        }

        this.m_extensionsToAssociate.Clear();

        string extensionsToAssociate = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumMessageSize, readUnicodeStrings, ref key );
        StringList concatExtensionsToAssociate = new StringList(
          XceedSfxPrefix.ReplaceOldVariables(
          extensionsToAssociate, false ) );

        foreach( string extensionToAssociate in concatExtensionsToAssociate )
        {
          string[] itemParts = extensionToAssociate.Split( '|' );

          if( ( itemParts == null ) || ( itemParts.Length != 3 ) )
          {
            throw new InvalidSfxModuleException(
              XceedSfxPrefix.InvalidSfxConfigMessage );
          }

          this.m_extensionsToAssociate.Add( itemParts[0], itemParts[1], itemParts[2] );
        }

        // A non-zero word reads as true.
        this.m_deleteUnzippedFiles = XceedSfxPrefix.ReadEncodedBoolean(
          reader, ref key );

        string license = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumLicenseSize, readUnicodeStrings, ref key );
        this.m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.License] =
          XceedSfxPrefix.ReplaceOldVariables( license, false );

        // The flag written after the license text is consumed to keep the key aligned; only the
        // license text itself is kept.
        XceedSfxPrefix.ReadEncodedBoolean( reader, ref key );
        this.m_buttonCaptions[Buttons.Agree] = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumCaptionSize, readUnicodeStrings, ref key );
        this.m_buttonCaptions[Buttons.Refuse] = XceedSfxPrefix.ReadEncodedString( reader,
          XceedSfxPrefix.MaximumCaptionSize, readUnicodeStrings, ref key );

        // These four words and the final flag match the fixed zeros and the false that
        // WriteSfxPrefix writes. Any bytes after them are not parsed but remain in
        // m_configuration.
        XceedSfxPrefix.ReadEncodedWord( reader, ref key );
        XceedSfxPrefix.ReadEncodedWord( reader, ref key );
        XceedSfxPrefix.ReadEncodedWord( reader, ref key );
        XceedSfxPrefix.ReadEncodedWord( reader, ref key );

        XceedSfxPrefix.ReadEncodedBoolean( reader, ref key );
      }
      finally
      {
        reader.Close();
      }

      #endregion
    }

    #endregion

    #region Event handling

    /// <summary>
    /// Forwards Changed events from the collections and the program group to OnChanged.
    /// </summary>
    private void MemberChanged( object sender, EventArgs e )
    {
      this.OnChanged();
    }

    #endregion

    #region Signatures

    /// <summary>
    /// Reads the marker byte by byte, checking it against both markers at once, and reports whether
    /// the longer UTF-16 marker matched. Throws InvalidSfxModuleException as soon as neither marker
    /// can still match.
    /// </summary>
    private static void ReadConfigSignature(
      BinaryReader reader, out bool readUnicodeStrings )
    {
      bool isV1 = true;
      bool isV2 = true;

      int indexMax = XceedSfxPrefix.ConfigSignature.Length;

      int count = XceedSfxPrefix.ConfigSignatureV2.Length;

      for( int i = 0; i < count; i++ )
      {
        // After six bytes, a full match of the shorter marker that has already failed the longer
        // one stops reading. A short marker thus consumes six bytes and a long one eight.
        if( i == indexMax )
        {
          if( isV1 && !isV2 )
          {
            break;
          }
        }

        byte value = reader.ReadByte();

        if( value != XceedSfxPrefix.ConfigSignatureV2[i] )
        {
          isV2 = false;
        }

        if( i < indexMax )
        {
          if( value != XceedSfxPrefix.ConfigSignature[i] )
          {
            isV1 = false;
          }
        }

        // Both flags start true, so this throws on the first byte that matches neither marker.
        if( !isV1 && !isV2 )
        {
          throw new InvalidSfxModuleException(
            XceedSfxPrefix.InvalidSfxConfigMessage );
        }
      }

      // isV2 stays true only when all eight bytes matched, so only that case selects UTF-16
      // strings.
      readUnicodeStrings = isV2;
    }

    /// <summary>
    /// Writes the marker unencoded; the choice decides how many bytes ReadConfigSignature will
    /// consume.
    /// </summary>
    private static void WriteConfigSignature(
      BinaryWriter writer, bool writeUnicodeStrings )
    {
      byte[] signature;

      if( !writeUnicodeStrings )
      {
        signature = XceedSfxPrefix.ConfigSignature;
      }
      else
      {
        signature = XceedSfxPrefix.ConfigSignatureV2;
      }

      writer.Write( signature, 0, signature.Length );
    }

    #endregion

    #region Strings, encoding, shifting, misc.

    /// <summary>
    /// Reads an encoded length word, rejects lengths over maxLength, then reads the text as encoded
    /// 16-bit words and decodes only length bytes. The key advances by a 1-bit rotation after the
    /// length and by a 2-bit rotation after every word, as in WriteEncodedString.
    /// </summary>
    private static string ReadEncodedString(
      BinaryReader reader, int maxLength, bool readAsUnicode, ref ushort key )
    {
      ushort length = reader.ReadUInt16();

      // Rotating left by 11 undoes the writer's XOR-then-rotate-by-5 because the two rotations add
      // up to 16. The word returns to its XORed form, and XOR with the same key restores the
      // length.
      length = XceedSfxPrefix.ShiftAndEncode( length, 11, key );

      key = XceedSfxPrefix.ShiftAndEncode( key, 1, 0 );

      // maxLength counts bytes, not characters: a UTF-16 caption limit of 30 allows 15 characters.
      if( length > maxLength )
      {
        throw new InvalidSfxModuleException(
          XceedSfxPrefix.InvalidSfxConfigMessage );
      }

      // The length is rounded up to whole words. Example: length 5 reads 3 words, or 6 bytes, and
      // the padding byte is not decoded.
      int byteLength = ( ( (int)length + 1 ) / 2 ) * 2;

      byte[] characters = new byte[byteLength];

      for( int index = 0; index < byteLength; index += 2 )
      {
        ushort value = reader.ReadUInt16();
        value = XceedSfxPrefix.ShiftAndEncode( value, 9, key );
        // Each word yields its low byte first and then its high byte, matching how
        // WriteEncodedString packs them.
        characters[index] = (byte)( value & 0xFF );
        characters[index + 1] = (byte)( value >> 8 );
        key = XceedSfxPrefix.ShiftAndEncode( key, 2, 0 );
      }

      if( !readAsUnicode )
      {
        return ( Encoding.Default.GetString( characters, 0, length ) );
      }
      else
      {
        return ( Encoding.Unicode.GetString( characters, 0, length ) );
      }
    }

    /// <summary>
    /// Writes the byte length as one encoded word, then the bytes in pairs as encoded words,
    /// advancing the key by the same rotations ReadEncodedString expects.
    /// </summary>
    private static void WriteEncodedString(
      BinaryWriter writer, string value, bool writeAsUnicode, ref ushort key )
    {
      byte[] valueBytes;
      ushort valueLength;

      if( !writeAsUnicode )
      {
        valueLength = (ushort)Encoding.Default.GetByteCount( value );
      }
      else
      {
        // UTF-16 uses two bytes per char, so this is the byte count that Encoding.Unicode.GetBytes
        // produces below.
        valueLength = (ushort)( value.Length * 2 );
      }

      writer.Write( XceedSfxPrefix.EncodeAndShift( valueLength, 5, key ) );
      key = XceedSfxPrefix.ShiftAndEncode( key, 1, 0 );


      if( !writeAsUnicode )
      {
        valueBytes = Encoding.Default.GetBytes( value );
      }
      else
      {
        valueBytes = Encoding.Unicode.GetBytes( value );
      }

      for( int index = 0; index < valueLength; index += 2 )
      {
        // For an odd byte count, the last word carries only the low byte and has zero as its high
        // byte. Example: three bytes produce two words.
        ushort wordValue = valueBytes[index];

        if( index + 1 < valueLength )
        {
          wordValue |= (ushort)( valueBytes[index + 1] << 8 );
        }

        // XOR with the key, then rotate left by 7; the reader rotates by 9 to undo it.
        writer.Write( XceedSfxPrefix.EncodeAndShift( wordValue, 7, key ) );
        key = XceedSfxPrefix.ShiftAndEncode( key, 2, 0 );
      }
    }

    /// <summary>
    /// Reads one word, undoes the writer's rotate-by-5 with a rotate-by-11 followed by the XOR with
    /// the key, then advances the key by a 3-bit rotation.
    /// </summary>
    private static ushort ReadEncodedWord(
      BinaryReader reader, ref ushort key )
    {
      ushort value =
        XceedSfxPrefix.ShiftAndEncode( reader.ReadUInt16(), 11, key );

      key = XceedSfxPrefix.ShiftAndEncode( key, 3, 0 );

      return value;
    }

    /// <summary>
    /// Mirrors ReadEncodedWord: XOR with the key, rotate left by 5, then rotate the key left by 3.
    /// </summary>
    private static void WriteEncodedWord(
      BinaryWriter writer, ushort value, ref ushort key )
    {
      writer.Write( XceedSfxPrefix.EncodeAndShift( value, 5, key ) );
      key = XceedSfxPrefix.ShiftAndEncode( key, 3, 0 );
    }

    /// <summary>
    /// Any non-zero decoded word counts as true.
    /// </summary>
    private static bool ReadEncodedBoolean(
      BinaryReader reader, ref ushort key )
    {
      ushort value = XceedSfxPrefix.ReadEncodedWord( reader, ref key );
      return ( value != 0 );
    }

    /// <summary>
    /// Stored as the word 1 or 0.
    /// </summary>
    private static void WriteEncodedBoolean(
      BinaryWriter writer, bool value, ref ushort key )
    {
      XceedSfxPrefix.WriteEncodedWord( writer, (ushort)( value ? 1 : 0 ), ref key );
    }

    /// <summary>
    /// Rotates the 16-bit value left by leftShift and then XORs it with key. With key 0 this is a
    /// pure rotation, which is how every key update here is done. Example: 0x3C96 rotated by 3
    /// gives 0xE4B1.
    /// </summary>
    private static ushort ShiftAndEncode( ushort value, int leftShift,
      ushort key )
    {
      uint temp = (uint)value;

      // Bits shifted out at the top re-enter at the bottom, and the mask drops everything above 16
      // bits; callers pass shifts from 1 to 11.
      temp = ( ( temp << leftShift ) |
        ( temp >> ( 16 - leftShift ) ) ) & 0xFFFF;

      temp ^= key;

      return (ushort)temp;
    }

    /// <summary>
    /// Uses the reverse order of ShiftAndEncode: XOR first, then rotate. Pairing it with
    /// ShiftAndEncode at rotation 16 - n and the same key restores the original value.
    /// </summary>
    private static ushort EncodeAndShift( ushort value, int leftShift,
      ushort key )
    {
      uint temp = value;

      temp ^= key;

      temp = ( ( temp << leftShift ) |
        ( temp >> ( 16 - leftShift ) ) ) & 0xFFFF;

      return (ushort)temp;
    }

    /// <summary>
    /// Turns the two-character % codes read from a configuration into &lt;Name&gt; placeholders.
    /// Replacements run in sequence, so with allowNumbers set, %e has already become
    /// &lt;ErrorNumber&gt; before the later %e rule runs. Example: "Disk %n" becomes "Disk
    /// &lt;DiskNumber&gt;" with allowNumbers and stays "Disk %n" without it.
    /// </summary>
    private static string ReplaceOldVariables(
      string oldString, bool allowNumbers )
    {
      if( allowNumbers )
      {
        oldString = oldString.Replace( "%e", "<ErrorNumber>" );
        oldString = oldString.Replace( "%n", "<DiskNumber>" );
      }
      oldString = oldString.Replace( "%f", "<DestinationFile>" );
      oldString = oldString.Replace( "%d", "<DestinationFolder>" );
      oldString = oldString.Replace( "%p", "<ProgramFilesFolder>" );
      oldString = oldString.Replace( "%r", "<RandomFolder>" );
      oldString = oldString.Replace( "%e", "<SfxFolder>" );
      oldString = oldString.Replace( "%v", "<SystemDrive>" );
      oldString = oldString.Replace( "%s", "<SystemFolder>" );
      oldString = oldString.Replace( "%t", "<TempFolder>" );
      oldString = oldString.Replace( "%w", "<WindowsFolder>" );

      return oldString;
    }

    /// <summary>
    /// Inverse of ReplaceOldVariables, used for writing. &lt;ErrorNumber&gt; and &lt;SfxFolder&gt;
    /// both become %e, so what a %e reads back as depends only on the allowNumbers flag used for
    /// that field.
    /// </summary>
    private static string ReplaceNewVariables( string oldString )
    {
      oldString = oldString.Replace( "<ErrorNumber>", "%e" );
      oldString = oldString.Replace( "<DiskNumber>", "%n" );
      oldString = oldString.Replace( "<DestinationFile>", "%f" );
      oldString = oldString.Replace( "<DestinationFolder>", "%d" );
      oldString = oldString.Replace( "<ProgramFilesFolder>", "%p" );
      oldString = oldString.Replace( "<RandomFolder>", "%r" );
      oldString = oldString.Replace( "<SfxFolder>", "%e" );
      oldString = oldString.Replace( "<SystemDrive>", "%v" );
      oldString = oldString.Replace( "<SystemFolder>", "%s" );
      oldString = oldString.Replace( "<TempFolder>", "%t" );
      oldString = oldString.Replace( "<WindowsFolder>", "%w" );

      return oldString;
    }

    #endregion
  }
}
