/*
 * Keeps a copy of a self-extractor module's bytes in an in-memory file so they can be written in
 * front of an archive later. The public setter and CreatePrefixStorage copy a source stream into a
 * new MemoryFile. SetInternalSourceModule then swaps that file in and raises Changed, and
 * WriteSfxPrefix streams the stored bytes out. CreateSfxPrefix returns an XceedSfxPrefix when that
 * subclass accepts the stored bytes, and otherwise a plain SfxPrefix over the same storage.
 */
using System;
using System.IO;

using Xceed.FileSystem;
using Xceed.Utils.Streams;
using Xceed.Utils.Exceptions;
using Xceed.Zip;

namespace Xceed.Zip.Sfx
{
  public class SfxPrefix : INotifyChanges
  {
    /// <summary>
    /// The event is implemented explicitly, so handlers can only be attached through the
    /// INotifyChanges interface; they are kept in ChangedStorage.
    /// </summary>
    event ChangedEventHandler INotifyChanges.Changed { add { this.ChangedStorage += value; } remove { this.ChangedStorage -= value; } }
    private ChangedEventHandler ChangedStorage;

    public SfxPrefix()
    {
      Licenser.VerifyLicense( FeatureID.Sfx );

      // The empty MemoryFile is not created here, so SourceModuleSize reports 0 until a module is
      // set.
      m_sourceModule = new MemoryFile();
    }

    public SfxPrefix( AbstractFile sfxModule )
    {
      Licenser.VerifyLicense( FeatureID.Sfx );

      this.SetSourceModule( sfxModule );
    }


    /// <summary>
    /// The int argument only tells this constructor apart from the public one; the given storage
    /// file is used as is, without another copy.
    /// </summary>
    internal SfxPrefix( MemoryFile storageFile, int dummy )
    {
      Licenser.VerifyLicense( FeatureID.Sfx );

      this.SetInternalSourceModule( storageFile );
    }

    public long SourceModuleSize
    {
      get
      {
        // A MemoryFile that was never created does not exist, so this returns 0 instead of reading
        // its size.
        if( m_sourceModule.Exists )
          return m_sourceModule.Size;

        return 0;
      }
    }


    public void SetSourceModule( AbstractFile sfxModule )
    {
      if( sfxModule == null )
        throw new ArgumentNullException( "sfxModule", "The SFX module cannot be null. To remove any ZIP file SFX, set the ZipArchive's SfxPrefix property to null." );

      // The whole module (size -1) is copied into fresh memory storage, so later changes to the
      // source file do not affect this prefix.
      using( Stream sourceStream = sfxModule.OpenRead( FileShare.Read ) )
      {
        this.SetInternalSourceModule( SfxPrefix.CreatePrefixStorage( sourceStream, -1 ) );
      }
    }

    protected virtual void SetInternalSourceModule( MemoryFile storageFile )
    {
      if( storageFile == null )
        throw new ArgumentNullException( "storageFile", "The storage file cannot be null." );

      m_sourceModule = storageFile;
      // During construction no handler can be attached yet, so nothing is raised from the
      // constructors.
      this.OnChanged();
    }

    protected internal virtual void WriteSfxPrefix( Stream stream )
    {
      if( stream == null )
        throw new ArgumentNullException( "stream", "You must provide the stream to write the prefix to." );

      if( !stream.CanWrite )
        throw new ArgumentException( "The stream must be writable.", "stream" );

      // Copies every stored byte (-1) starting at the target stream's current position.
      using( Stream prefixStream = m_sourceModule.OpenRead() )
      {
        StreamCopy.Copy( prefixStream, stream, -1 );
      }
    }

    internal static MemoryFile CreatePrefixStorage( Stream prefixSource, long prefixSize )
    {
      if( prefixSource == null )
        throw new ArgumentNullException( "prefixSource" );

      // For example, -1 copies up to the end of the source and 512 copies 512 bytes, while 0 and
      // -2 are rejected.
      if( prefixSize < -1 || prefixSize == 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "prefixSize", prefixSize, "The module size can be -1 for up to end-of-file, or a value greater than 0." );

      MemoryFile storageFile = new MemoryFile();

      if( !storageFile.Exists )
        storageFile.Create();

      using( Stream storageFileStream = storageFile.OpenWrite( true ) )
      {
        StreamCopy.Copy( prefixSource, storageFileStream, prefixSize );
      }

      return storageFile;
    }

    internal static SfxPrefix CreateSfxPrefix( Stream prefixSource, long prefixSize )
    {
      MemoryFile sfxModuleStorage = SfxPrefix.CreatePrefixStorage( prefixSource, prefixSize );

      // If building the specialised prefix throws either exception caught below, the same storage
      // is wrapped in a plain SfxPrefix, so the copied bytes are kept in both cases.
      try
      {
        XceedSfxPrefix xceedSfxPrefix = new XceedSfxPrefix( sfxModuleStorage, 0 );
        return xceedSfxPrefix;
      }
      catch( InvalidSfxModuleException )
      { }
      catch( System.ComponentModel.LicenseException )
      { }

      return new SfxPrefix( sfxModuleStorage, 0 );
    }

    protected virtual void OnChanged()
    {
      if( ChangedStorage != null )
        ChangedStorage( this, new EventArgs() );
    }

    /// <summary>
    /// The constructors and setters never leave this null, but because it is internal, other code
    /// in the assembly can reassign it without Changed being raised.
    /// </summary>
    internal MemoryFile m_sourceModule;
  }
}
