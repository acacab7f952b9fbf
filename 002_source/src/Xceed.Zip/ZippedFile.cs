using System;
using System.IO;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils.Storage;
using Xceed.Utils.Strings;

namespace Xceed.Zip
{
  /// <summary>
  /// Represents a file in a Zip archive.
  /// </summary>
  public class ZippedFile : AbstractFile
  {
    /// <summary>
    /// Initializes a new instance of the ZippedFile class for the specified file name within the specified AbstractFile instance.
    /// </summary>
    /// <param name="zipFile">An AbstractFile object representing a Zip file (it must be of type AnyFile, PhysicalFile or EmbeddedFile).</param>
    /// <param name="fileName">The file name.</param>
    public ZippedFile( AbstractFile zipFile, string fileName )
        : this( FileSystemEvents.Empty, null, zipFile, fileName )
    {
    }

    /// <summary>
    /// Initializes a new instance of the ZippedFile class for the specified file name within the specified AbstractFile instance and using the specified FileSystemEvents instance and user data.
    /// </summary>
    /// <param name="events">A FileSystemEvents instance to receive events when using this instance.</param>
    /// <param name="userData">A custom object that will be passed along when event handlers are invoked.</param>
    /// <param name="zipFile">An AbstractFile object representing a Zip file (it must be of type AnyFile, PhysicalFile or EmbeddedFile).</param>
    /// <param name="fileName">The file name.</param>
    public ZippedFile( FileSystemEvents events, object userData, AbstractFile zipFile, string fileName )
    {
      // License verification runs before the argument checks, so it also happens for calls with
      // invalid arguments.
      Licenser.VerifyLicense();
      
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( zipFile == null )
        throw new ArgumentNullException( "zipFile" );
      
      if( fileName == null )
        throw new ArgumentNullException( "fileName" );

      // Trailing whitespace is stripped before the empty check, so a name made only of spaces is
      // rejected. Leading whitespace is kept.
      fileName = fileName.TrimEnd();

      if( fileName.Length == 0 )
        throw new ArgumentException( "The file name is empty or contains only whitespace.", "fileName" );

      if( fileName.IndexOfAny( InvalidChars ) != -1 )
        throw new ArgumentException( "The file name contains invalid characters.", "fileName" );

      // Alternate separators are converted before the trailing-separator test, so a name ending in
      // either separator is rejected as a folder.
      fileName = fileName.Replace( System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar );

      if( fileName.EndsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
        throw new ArgumentException( "The file name represents a folder.", "fileName" );

      // Stored names always begin with the directory separator. For example, "docs/readme.txt" is
      // stored as "\docs\readme.txt" where the separator is a backslash. This means "a.txt" and
      // "\a.txt" end up naming the same item for IsSameAs.
      if( !fileName.StartsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
        fileName = System.IO.Path.DirectorySeparatorChar + fileName;

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        m_zipHandler = ZipHandler.GetZipHandler( session, zipFile );
      }
      catch( Exception e )
      {
        // m_zipHandler is not assigned yet at this point, so the overload taking zipFile is used;
        // the one-argument overload reads m_zipHandler.LastZipFile. A null result means the
        // original exception is rethrown with its stack intact.
        if( ( e = PrepareException( e, zipFile ) ) != null )
          throw e;

        throw;
      }

      // Assigned only once the handler has been obtained. If that step fails, the constructor
      // throws and m_zipHandler stays null, which the finalizer checks for.
      m_fullName = fileName;
    }


    public virtual CompressionLevel CompressionLevel
    {
      get
      {
        try
        {
          // Each read takes a fresh item token and disposes it before returning. Nothing is cached
          // on this instance, so values reflect the handler's current state.
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            return itemToken.ItemHandler.CompressionLevel;
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }

    public virtual CompressionMethod CompressionMethod
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            return itemToken.ItemHandler.CompressionMethod;
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }

    public virtual int Crc32
    {
      get
      {
        try
        {
          // The cast keeps the bits, so a checksum at or above 2^31 comes out negative; for
          // example, 0xFFFFFFFF reads as -1.
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            return ( int )itemToken.ItemHandler.Crc32;
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }

    public virtual long CompressedSize
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            return itemToken.ItemHandler.CompressedSize;
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }

    public virtual string Comment
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            return itemToken.ItemHandler.FileComment;
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
      set
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            itemToken.ItemHandler.FileComment = value;
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }

    public virtual bool Encrypted
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            return itemToken.ItemHandler.Encrypted;
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }

    public virtual EncryptionMethod EncryptionMethod
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            return itemToken.ItemHandler.EncryptionMethod;
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }

    public virtual int EncryptionStrength
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            return itemToken.ItemHandler.EncryptionStrength;
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }

    public virtual int DiskNumber
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            uint diskNumber = itemToken.ItemHandler.DiskNumber;

            // uint.MaxValue is reported as 0. Every other stored value is made one-based, so a
            // stored 0 reads as 1 and a stored 2 reads as 3.
            if( diskNumber == uint.MaxValue )
              return 0;
            else
              return ( int )( diskNumber + 1 );
          }
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }

    public ExtraHeaders ExtraHeaders
    {
      get
      {
        ExtraHeaders fileHeader = ExtraHeaders.None;


        // Headers with signatures other than the three known ones are ignored. Unlike the other
        // properties, exceptions here are not passed through PrepareException.
        using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          foreach( ExtraHeader header in itemToken.ItemHandler.ExtraHeaders )
          {
            switch( header.Signature )
            {
              case FileTimesExtraHeader.FileTimesSignature:
                fileHeader |= ExtraHeaders.FileTimes;
                break;

              case ExtendedTimeStampExtraHeader.ExtendedTimeStampSignature:
                fileHeader |= ExtraHeaders.ExtendedTimeStamp;
                break;

              case UnicodeExtraHeader.HeaderSignature:
                fileHeader |= ExtraHeaders.Unicode;
                break;
            }
          }
        }

        return fileHeader;
      }
      set
      {
        // ORing the value with every known flag leaves the known set unchanged only when the value
        // carries no other bit. For example, Unicode | FileTimes passes, while any other bit makes
        // the result differ, and the value is rejected before any header is touched.
        if( ( value | ExtraHeaders.Unicode | ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp ) != ( ExtraHeaders.Unicode | ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp ) )
          throw new ArgumentException( "Unknown extra header flag.", "DefaultExtraHeaders" );

        using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          try
          {
            ZipItemHandler item = itemToken.ItemHandler;

            // Each header is added only when absent and removed only when present. Dirty is set
            // only on an actual change, so assigning the current value again does not mark the
            // handler dirty.
            ExtraHeader header = item.ExtraHeaders.Find( UnicodeExtraHeader.HeaderSignature );
            if( ( value & ExtraHeaders.Unicode ) == ExtraHeaders.Unicode )
            {
              if( ( header == null ) )
              {
                item.ExtraHeaders.Add( new UnicodeExtraHeader() );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
            else
            {
              if( header != null )
              {
                item.ExtraHeaders.Remove( header );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }

            header = item.ExtraHeaders.Find( FileTimesExtraHeader.FileTimesSignature );
            if( ( value & ExtraHeaders.FileTimes ) == ExtraHeaders.FileTimes )
            {
              if( ( header == null ) )
              {
                item.ExtraHeaders.Add( new FileTimesExtraHeader() );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
            else
            {
              if( header != null )
              {
                item.ExtraHeaders.Remove( header );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }

            header = item.ExtraHeaders.Find( ExtendedTimeStampExtraHeader.ExtendedTimeStampSignature );
            if( ( value & ExtraHeaders.ExtendedTimeStamp ) == ExtraHeaders.ExtendedTimeStamp )
            {
              if( ( header == null ) )
              {
                item.ExtraHeaders.Add( new ExtendedTimeStampExtraHeader() );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
            else
            {
              if( header != null )
              {
                item.ExtraHeaders.Remove( header );
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
          }
          finally
          {
            // Runs even when an add or remove throws partway, so headers already changed before
            // the failure are still flagged for update.
            m_zipHandler.RequiresUpdate();
          }
        }
      }
    }

    public override AbstractFile HostFile
    {
      get
      {
        return m_zipHandler.LastZipFile;
      }
    }

    public virtual TextEncoding TextEncoding
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            return ( TextEncoding )( itemToken.ItemHandler.LanguageEncoding ? 1 : 0 );
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }

    public virtual UnicodeUsagePolicy UnicodeUsagePolicy
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
            return ( UnicodeUsagePolicy )( itemToken.ItemHandler.UnicodeOnNonASCIIOnly ? 1 : 0 );
        }
        catch( Exception e )
        {
          if( ( e = PrepareException( e ) ) != null )
            throw e;

          throw;
        }
      }
    }
    
    #region Synonym members

    public long RelativeOffset
    {
      get
      {
          try
          {
              using (ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken(m_fullName))
              {
                  long relativeStart = itemToken.ItemHandler.Item.Location.Offset;
                  return relativeStart;
              }
          }
          catch (Exception exception)
          {
              if ((exception = PrepareException(exception)) != null)
                  throw exception;

              throw;
          }
      }
    }

    public long HeaderSize
    {
      get
      {
          try
          {
              using (ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken(m_fullName))
              {
                  long HeaderSize = itemToken.ItemHandler.Item.Location.HeaderSize;
                  return HeaderSize;
              }
          }
          catch (Exception exception)
          {
              if ((exception = PrepareException(exception)) != null)
                  throw exception;

              throw;
          }
      }
    }

    /// <summary>
    /// Opens the file for reading and returns the Stream object that enables read access from the file, using FileShare.Read.
    /// </summary>
    /// <param name="decryptionPassword">The password to use to decrypt content in the case where the ZippedFile instance was created with a value of EncryptionAlgorithm.Password for its EncryptionAlgorithm property.</param>
    /// <returns>A Stream object for reading from the file.</returns>
    public Stream OpenRead( string decryptionPassword )
    {
      return this.OpenRead( FileShare.Read, decryptionPassword );
    }

    /// <summary>
    /// Opens the file for reading and returns a Stream object that enables read access from the file, using the specified file share mode.
    /// </summary>
    /// <param name="share">The FileShare mode</param>
    /// <param name="decryptionPassword">The password to use to decrypt content in the case where the ZippedFile instance was created with a value of EncryptionAlgorithm.Password for its EncryptionAlgorithm property.</param>
    /// <returns>A Stream object for reading from the file.</returns>
    public Stream OpenRead( FileShare share, string decryptionPassword )
    {
      return this.OpenRead( FileSystemEvents.Empty, null, share, decryptionPassword );
    }

    /// <summary>
    /// Opens the file for read and returns the Stream object that enables read access from the file, using FileShare.Read and the specified FileSystemEvents instance and user data.
    /// </summary>
    /// <param name="events">A FileSystemEvents instance to receive events when using this instance.</param>
    /// <param name="userData">A custom object that will be passed along when event handlers are invoked.</param>
    /// <param name="decryptionPassword">The password to use to decrypt content in the case where the ZippedFile instance was created with a value of EncryptionAlgorithm.Password for its EncryptionAlgorithm property.</param>
    /// <returns>A Stream object for reading from the file.</returns>
    public Stream OpenRead( FileSystemEvents events, object userData, string decryptionPassword )
    {
      return this.OpenRead( events, userData, FileShare.Read, decryptionPassword );
    }

    /// <summary>
    /// Opens the file for reading and returns the Stream object that enables read access from the file, using the specified file share mode and the specified FileSystemEvents instance and user data.
    /// </summary>
    /// <param name="events">A FileSystemEvents instance to receive events when using this instance.</param>
    /// <param name="userData">A custom object that will be passed along when event handlers are invoked.</param>
    /// <param name="share">The FileShare mode</param>
    /// <param name="decryptionPassword">The password to use to decrypt content in the case where the ZippedFile instance was created with a value of EncryptionAlgorithm.Password for its EncryptionAlgorithm property.</param>
    /// <returns>A Stream object for reading from the file.</returns>
    public Stream OpenRead( FileSystemEvents events, object userData, FileShare share, string decryptionPassword )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      // Reading allows only None or Read sharing. Any other mode is rejected before a session is
      // created.
      if( ( share != FileShare.None ) && ( share != FileShare.Read ) )
        throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None or FileShare.Read for reading.", this );

      FileSystemEventsSession session = events.CreateSession( this, userData );
      session.CurrentItem = this;

      return this.DoOpenRead( session, share, decryptionPassword, FileOptions.None );
    }

    /// <summary>
    /// Opens(or creates if it doesn't already exist) the file for writing with FileShare.None, specifying the compression method to use and the compression level of the compression method.
    /// </summary>
    /// <param name="overwrite">Indicates whether to overwrite the file if it already exists.</param>
    /// <param name="compressionMethod">The compression method to use.</param>
    /// <param name="compressionLevel">The compression level.</param>
    /// <param name="encryptionPassword">The encryption password.</param>
    /// <returns>A Stream object for writing to the file.</returns>
    public Stream OpenWrite( bool overwrite, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      return this.OpenWrite( overwrite, FileShare.None, compressionMethod, compressionLevel, encryptionPassword );
    }

    /// <summary>
    /// Opens(or creates if it doesn't already exist) the file for writing with FileShare.None, specifying the compression method to use and the compression level of the compression method.
    /// </summary>
    /// <param name="compressionMethod">The compression method to use.</param>
    /// <param name="compressionLevel">The compression level.</param>
    /// <param name="encryptionPassword">The encryption password.</param>
    /// <param name="encryptionMethod">The encryption method.</param>
    /// <param name="encryptionStrength">The encryption strength.</param>
    /// <returns>A Stream object for writing to the file.</returns>
    public Stream OpenWrite(CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword, EncryptionMethod encryptionMethod, int encryptionStrength)
    {
      return this.OpenWrite(FileSystemEvents.Empty, null, compressionMethod, compressionLevel, encryptionPassword, encryptionMethod, encryptionStrength);
    }

    /// <summary>
    /// Opens(or creates if it doesn't already exist) the file for writing, using the specified file share mode and specifying the compression method to use and the compression level of the compression method.
    /// </summary>
    /// <param name="overwrite">Indicates whether to overwrite the file if it already exists.</param>
    /// <param name="share">The FileShare mode.</param>
    /// <param name="compressionMethod">The compression method to use.</param>
    /// <param name="compressionLevel">The compression level.</param>
    /// <param name="encryptionPassword">The encryption password.</param>
    /// <returns>A Stream object for writing to the file.</returns>
    public Stream OpenWrite( bool overwrite, FileShare share, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      return this.OpenWrite( FileSystemEvents.Empty, null, overwrite, share, compressionMethod, compressionLevel, encryptionPassword );
    }

    /// <summary>
    /// Opens the file for writing with FileShare.None and specifies the compression method to use and the compression level of the compression method, using the specified FileSystemEvents instance and user data.
    /// </summary>
    /// <param name="events">A FileSystemEvents instance to receive events when using this instance.</param>
    /// <param name="userData">A custom object that will be passed along when event handlers are invoked.</param>
    /// <param name="overwrite">Indicates whether to overwrite the file if it already exists.</param>
    /// <param name="compressionMethod">The compression method to use.</param>
    /// <param name="compressionLevel">The compression level.</param>
    /// <param name="encryptionPassword">The encryption password.</param>
    /// <returns>A Stream object for writing to the file.</returns>
    public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      return this.OpenWrite( events, userData, overwrite, FileShare.None, compressionMethod, compressionLevel, encryptionPassword );
    }

    /// <summary>
    /// Opens the file for writing with FileShare.None and the specified encryption method and encryption strength, and specifies the compression method to use and the compression level of the compression method, using the specified FileSystemEvents instance and user data.
    /// </summary>
    /// <param name="events">A FileSystemEvents instance to receive events when using this instance.</param>
    /// <param name="userData">A custom object that will be passed along when event handlers are invoked.</param>
    /// <param name="compressionMethod">The compression method to use.</param>
    /// <param name="compressionLevel">The compression level.</param>
    /// <param name="encryptionPassword">The encryption password.</param>
    /// <param name="encryptionMethod">The encryption method.</param>
    /// <param name="encryptionStrength">The encryption strength.</param>
    /// <returns>A Stream object for writing to the file.</returns>
    public Stream OpenWrite(FileSystemEvents events, object userData, CompressionMethod compressionMethod, 
        CompressionLevel compressionLevel, string encryptionPassword, EncryptionMethod encryptionMethod, int encryptionStrength)
    {
      if ( events == null )
        throw new ArgumentNullException( "events" );

      if( ( Attributes & System.IO.FileAttributes.ReadOnly ) == System.IO.FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      FileSystemEventsSession session = events.CreateSession( this, userData );
      session.CurrentItem = this;

      // overwrite is always true and share always FileShare.None here, which is why this overload
      // takes neither argument. Existence is not checked on this path.
      return this.DoOpenWrite( session, true, FileShare.None, compressionMethod, compressionLevel, encryptionPassword,
        encryptionMethod, encryptionStrength );
    }

    /// <summary>
    /// Opens the file for writing, using the specified file share mode and specifying the compression method to use and the compression level of the compression method, using the specified FileSystemEvents instance and user data.
    /// </summary>
    /// <param name="events">A FileSystemEvents instance to receive events when using this instance.</param>
    /// <param name="userData">A custom object that will be passed along when event handlers are invoked.</param>
    /// <param name="overwrite">Indicates whether to overwrite the file if it already exists.</param>
    /// <param name="share">The FileShare mode.</param>
    /// <param name="compressionMethod">The compression method to use.</param>
    /// <param name="compressionLevel">The compression level.</param>
    /// <param name="encryptionPassword">The encryption password.</param>
    /// <returns>A Stream object for writing to the file.</returns>
    public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, FileShare share, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      // Writing an item always replaces its content, so a request not to overwrite is rejected.
      if( overwrite == false )
        throw new FileSystemNotSupportedException( this );

      if( ( Attributes & System.IO.FileAttributes.ReadOnly ) == System.IO.FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      if( share != FileShare.None )
        throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None for writing.", this );

      FileSystemEventsSession session = events.CreateSession( this, userData );
      session.CurrentItem = this;

      return this.DoOpenWrite( session, overwrite, share, compressionMethod, compressionLevel, encryptionPassword );
    }

    #endregion // Synonym members


    internal ZippedFile( ZipHandler handler, string fullName )
    {
      if ( handler == null )
        throw new ArgumentNullException( "handler" );

      if ( fullName == null )
        throw new ArgumentNullException( "fullName" );

      // The handler is obtained through GetZipHandler rather than stored as given. The finalizer
      // hands it back through RemoveZipHandler.
      m_zipHandler = ZipHandler.GetZipHandler( handler );
      m_fullName = fullName;
    }


    ~ZippedFile()
    {
      // Null when the public constructor threw before a handler was obtained; in that case there
      // is nothing to hand back.
      if ( m_zipHandler != null )
        ZipHandler.RemoveZipHandler( m_zipHandler );
    }



    #region AbstractFile members

    protected override string DoName
    {
      get
      {
        try
        {
          return StringCheck.ReplaceNull( System.IO.Path.GetFileName( m_fullName ) );
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
      }
      set
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            // The new name is appended to the parent full name with no separator added, so
            // ParentFullName must already end with one and value must be a bare name, not a path.
            string fileName = itemToken.ItemHandler.ParentFullName + value;

            itemToken.ItemHandler.RenameTo( fileName );
            // Read back from the handler rather than built locally, so m_fullName matches whatever
            // name the rename actually stored.
            m_fullName = itemToken.ItemHandler.FullName;
          }
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
      }
    }

    protected override string DoFullName
    {
      get
      {
        try
        {
          return m_fullName;
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
      }
    }

    protected override System.IO.FileAttributes DoAttributes
    {
      get
      {
        // GetItem runs before AddReference and outside the try block. If it throws, no reference
        // has been taken and none is released. Once taken, the reference is held only for this
        // access and is always released in the finally block. The other accessors below follow the
        // same order.
        ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        try
        {
          return item.FileAttributes;
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        try
        {
          item.FileAttributes = value;
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    /// <summary>
    /// Always true: zipped files report both creation and last-access times.
    /// </summary>
    protected override bool DoHasCreationDateTime
    {
      get
      {
        return true;
      }
    }

    protected override System.DateTime DoCreationDateTime
    {
      get
      {
        ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        try
        {
          return item.CreationDateTime;
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        try
        {
          item.CreationDateTime = value;
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    protected override System.DateTime DoLastWriteDateTime
    {
      get
      {
        ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        try
        {
          return item.LastModifiedDateTime;
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        try
        {
          // DateTime.MinValue is treated as no date and is ignored. The stored last-write time is
          // left unchanged and no exception is raised.
          if( value != System.DateTime.MinValue )
            item.LastModifiedDateTime = value;
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    protected override bool DoHasLastAccessDateTime
    {
      get
      {
        return true;
      }
    }
    
    protected override System.DateTime DoLastAccessDateTime
    {
      get
      {
        ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        try
        {
          return item.LastAccessDateTime;
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        try
        {
          item.LastAccessDateTime = value;
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        try
        {
          string parent = StorageItemHandler.GetParentFullName( m_fullName );

          // A single-character parent is the root separator alone. A file directly under the root
          // therefore gets the archive itself as its parent, and a deeper file gets a
          // ZippedFolder. For example, "\a.txt" gives the archive, while "\docs\a.txt" gives a
          // folder for "docs".
          if( parent.Length == 1 )
            return new ZipArchive( m_zipHandler );
          else
            return new ZippedFolder( m_zipHandler, parent );
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        try
        {
          return new ZipArchive( m_zipHandler );
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
      }
    }

    protected override bool DoExists
    {
      get
      {
        ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        try
        {
          return item.Exists;
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    protected override long DoSize
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            // Existence is checked while the token is held. A missing item throws
            // ItemDoesNotExistException rather than returning a size.
            if( !this.Exists )
              throw new ItemDoesNotExistException( this );

            return itemToken.ItemHandler.UncompressedSize;
          }
        }
        catch( Exception exception )
        {
          if( ( exception = this.PrepareException( exception ) ) != null )
            throw exception;

          throw;
        }
      }
    }

    protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      // The public OpenRead overloads call the password overload directly and do not pass through
      // this existence check. This override also substitutes the handler's default decryption
      // password.
      if( !this.Exists )
        throw new ItemDoesNotExistException( this );

      if( ( share != FileShare.None ) && ( share != FileShare.Read ) )
        throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None or FileShare.Read for reading.", this );

      return this.DoOpenRead( session, share, m_zipHandler.DefaultDecryptionPassword, fileOptions );
    }

    protected virtual Stream DoOpenRead( FileSystemEventsSession session, FileShare share, string decryptionPassword, FileOptions fileOptions )
    {
      ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

      m_zipHandler.AddReference();

      try
      {
        return item.OpenRead( session, share, decryptionPassword );
      }
      catch( Exception exception )
      {
        if( ( exception = this.PrepareException( exception ) ) != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions )
    {
      // Checks run in this order: existence, overwrite, read-only, then share mode. Writing always
      // replaces the content, so overwrite false is rejected as unsupported.
      if( !this.Exists )
        throw new ItemDoesNotExistException( this );

      if( !overwrite )
        throw new FileSystemNotSupportedException( this );

      if( ( this.Attributes & System.IO.FileAttributes.ReadOnly ) == System.IO.FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      if( share != FileShare.None )
        throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None for writing.", this );

      // Every compression and encryption setting comes from the handler's defaults.
      return this.DoOpenWrite( session, overwrite, share, m_zipHandler.DefaultCompressionMethod, m_zipHandler.DefaultCompressionLevel, 
        m_zipHandler.DefaultEncryptionPassword, m_zipHandler.DefaultEncryptionMethod, m_zipHandler.DefaultEncryptionStrength );
    }

    protected virtual Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, 
      CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

      m_zipHandler.AddReference();

      try
      {
        // The third argument is false on every OpenWrite path; only DoCreateWrite passes true. In
        // this overload, encryption method and strength come from the handler's defaults.
        return item.OpenWrite( session, share, false, compressionMethod, compressionLevel, encryptionPassword, 
                m_zipHandler.DefaultEncryptionMethod, m_zipHandler.DefaultEncryptionStrength, m_zipHandler.DefaultTextEncoding, m_zipHandler.DefaultDefaultUnicodeUsagePolicy );
      }
      catch( Exception exception )
      {
        if( ( exception = this.PrepareException( exception ) ) != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    protected virtual Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, 
        CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword,
        EncryptionMethod encryptionMethod, int encryptionStrength)
    {
      ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

      m_zipHandler.AddReference();

      try
      {
        // Same as the six-argument overload, except that encryption method and strength come from
        // the caller.
        return item.OpenWrite( session, share, false, compressionMethod, compressionLevel, encryptionPassword,
          encryptionMethod, encryptionStrength, m_zipHandler.DefaultTextEncoding, m_zipHandler.DefaultDefaultUnicodeUsagePolicy );
      }
      catch( Exception exception )
      {
        if( ( exception = this.PrepareException( exception ) ) != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    /// <summary>
    /// Unlike DoOpenWrite, this path checks neither existence nor share mode. It passes true as the
    /// third argument and takes every setting from the handler's defaults.
    /// </summary>
    protected override Stream DoCreateWrite( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

      m_zipHandler.AddReference();

      try
      {
        return item.OpenWrite( session, share, true, m_zipHandler.DefaultCompressionMethod, m_zipHandler.DefaultCompressionLevel, 
          m_zipHandler.DefaultEncryptionPassword, m_zipHandler.DefaultEncryptionMethod, m_zipHandler.DefaultEncryptionStrength, 
          m_zipHandler.DefaultTextEncoding, m_zipHandler.DefaultDefaultUnicodeUsagePolicy );
      }
      catch( Exception exception )
      {
        if( ( exception = this.PrepareException( exception ) ) != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      try
      {
        using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          // Creating over an existing item throws instead of replacing it.
          if( itemToken.ItemHandler.Exists )
            throw new ItemAlreadyExistsException( this );

          if( !this.ParentFolder.Exists )
            // NOTE: this should never happen
            throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.", this );

          itemToken.ItemHandler.Create();
        }
      }
      catch( Exception exception )
      {
        if( ( exception = this.PrepareException( exception ) ) != null )
          throw exception;

        throw;
      }
    }

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      try
      {
        using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          // Deleting a missing item throws rather than doing nothing.
          if( !itemToken.ItemHandler.Exists )
            throw new ItemDoesNotExistException( this );

          itemToken.ItemHandler.Delete();
        }
      }
      catch( Exception exception )
      {
        if( ( exception = this.PrepareException( exception ) ) != null )
          throw exception;

        throw;
      }
    }

    protected override void DoRefresh( FileSystemEventsSession session )
    {
      try
      {
        // Refreshes through the shared handler, not this item alone.
        m_zipHandler.Refresh( session );
      }
      catch( Exception exception )
      {
        if( ( exception = this.PrepareException( exception ) ) != null )
          throw exception;

        throw;
      }
    }


    protected override void EnsureDateIsValid( System.DateTime value )
    {
      // Nothing to do here. The file is necessarily on a file system
      // that supports dates.
    }

    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
        return false;

      ZippedFile targetAsZippedFile = ( target as ZippedFile );

      if( targetAsZippedFile == null )
        return false;

      // Both the handler instance and the full name must match. The name comparison is ordinal and
      // case-sensitive, so "\A.txt" and "\a.txt" are different items here.
      return ( ( m_zipHandler == targetAsZippedFile.m_zipHandler ) && ( m_fullName == targetAsZippedFile.m_fullName ) );
    }

    protected override bool IsPathRooted( string path )
    {
      // This method should never be invoked for this path.
      return false;
    }

    protected override void DoApplyPropertiesFrom( FileSystemEventsSession session, FileSystemItem sourceItem )
    {
      // Applies only when a default encryption password is set and the Compatible method is in
      // use; otherwise nothing is copied. The date is set through SetLastModifiedDateTimeCore, not
      // the LastModifiedDateTime property used by DoLastWriteDateTime, and TouchFile is cleared
      // afterwards.
      if( m_zipHandler.DefaultEncryptionPassword.Length > 0
      && m_zipHandler.DefaultEncryptionMethod == EncryptionMethod.Compatible )
      {
        if( sourceItem.HasLastWriteDateTime )
        {
          ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

          m_zipHandler.AddReference();

          try
          {
            DateTime dateTime = sourceItem.LastWriteDateTime;
            item.SetLastModifiedDateTimeCore( dateTime );
            item.TouchFile = false;
          }
          finally
          {
            m_zipHandler.ReleaseReference();
          }
        }
      }

    }

    protected override void DoGetMetadata( FileSystemEventsSession session, FileSystemItem targetItem, ref DateTime? creationDateTime, ref DateTime? lastWriteDateTime, ref DateTime? lastAccessDateTime, ref FileAttributes? attributes, ref object extraMetadata )
    {
      ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

      m_zipHandler.AddReference();

      try
      {
        string comment = null;
        item.GetMetadata( ref creationDateTime, ref lastWriteDateTime, ref lastAccessDateTime, ref attributes, ref comment );

        // The comment travels as extraMetadata only to zipped targets. For any other target,
        // extraMetadata is left as passed in.
        if( targetItem is ZippedFile || targetItem is ZippedFolder )
          extraMetadata = comment;
      }
      catch( Exception exception )
      {
        if( ( exception = this.PrepareException( exception ) ) != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    protected override void DoSetMetadata( FileSystemEventsSession session, FileSystemItem sourceItem, DateTime? creationDateTime, DateTime? lastWriteDateTime, DateTime? lastAccessDateTime, FileAttributes? attributes, object extraMetadata )
    {
      ZipItemHandler item = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );

      m_zipHandler.AddReference();

      try
      {
        string comment = null;
        // The comment is taken only from a zipped source. A non-string extraMetadata becomes null
        // through the as cast, and a null comment is passed on.
        if( sourceItem is ZippedFile || sourceItem is ZippedFolder )
        {
          if( extraMetadata != null )
            comment = extraMetadata as string;
        }

        item.SetMetadata( creationDateTime, lastWriteDateTime, lastAccessDateTime, attributes, comment );
      }
      catch( Exception exception )
      {
        if( ( exception = this.PrepareException( exception ) ) != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    #endregion // AbstractFile members

    /// <summary>
    /// Returns the exception to throw in place of the original, or null to rethrow the original
    /// unchanged.
    /// </summary>
    private Exception PrepareException(Exception exception)
    {
      return ZipHandler.PrepareException(exception, this, m_zipHandler.LastZipFile);
    }

    private Exception PrepareException( Exception exception, AbstractFile zipFile )
    {
      return ZipHandler.PrepareException( exception, this, zipFile );
    }

    /// <summary>
    /// Starts with the directory separator when set by the public constructor. The internal
    /// constructor stores fullName exactly as given.
    /// </summary>
    private string m_fullName = string.Empty;
    private ZipHandler m_zipHandler = null;
  }
}
