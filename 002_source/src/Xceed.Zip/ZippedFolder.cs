/*
 * Exposes one folder inside a zip archive through the AbstractFolder API, working on a ZipHandler
 * that it shares with the ZippedFile, ZippedFolder and ZipArchive objects it creates. The folder
 * is identified only by a full name that, after the public constructor normalizes it, starts and
 * ends with the directory separator; a name of exactly one separator is the root. Most members
 * reach the item either through a disposable ZipItemHandlerToken or through GetItem bracketed by
 * AddReference and ReleaseReference. Their catch blocks pass the exception to PrepareException,
 * throw its replacement if one is returned, and otherwise rethrow the original with `throw;` so
 * the stack trace is kept. The finalizer removes the handler registration that each constructor
 * obtained.
 */
using System;
using Xceed.Compression;
using Xceed.Compression.Formats;
using Xceed.FileSystem;
using Xceed.Utils.Debug;

namespace Xceed.Zip
{
  /// <summary>
  /// Each instance pairs one handler registration with one path, so several instances can point at
  /// the same archive entry at once.
  /// </summary>
  public class ZippedFolder : AbstractFolder
  {
    /// <summary>
    /// Obtained through ZipHandler.GetZipHandler in both constructors and removed in the finalizer.
    /// Child items, the parent and the root are built on this same handler, so changes made through
    /// any of them go through one shared archive state.
    /// </summary>
    internal ZipHandler m_zipHandler;

    /// <summary>
    /// Uses FileSystemEvents.Empty and null user data, so no events reach a caller-supplied
    /// handler.
    /// </summary>
    public ZippedFolder( AbstractFile zipFile, string folderName ) :
      this( FileSystemEvents.Empty, null, zipFile, folderName )
    {
    }

    /// <summary>
    /// Stays empty only if the public constructor throws before its final assignments. Otherwise it
    /// holds the normalized path, for example "\docs\a\" where the separator is '\', which every
    /// item lookup, rename and child path uses as its key.
    /// </summary>
    internal string m_fullName = "";

    /// <summary>
    /// Validates the arguments, normalizes the folder name, and only then opens the shared handler.
    /// The name is stored after the handler has been obtained.
    /// </summary>
    public ZippedFolder(FileSystemEvents events, object userData, AbstractFile zipFile, string folderName)
    {
      // The license check runs before any argument is examined, so a license failure is reported
      // even when the arguments are also invalid.
      Licenser.VerifyLicense();

      if( events == null )
        throw new ArgumentNullException( "events" );

      if( zipFile == null )
        throw new ArgumentNullException( "zipFile" );

      if (folderName == null)
        throw new ArgumentNullException("folderName");

      // Only trailing whitespace is removed. "   " becomes empty and is rejected below, but
      // leading spaces remain part of the name.
      folderName = folderName.TrimEnd();

      if (folderName.Length == 0)
        throw new ArgumentException("The folder name is empty or contains only whitespace.", "folderName");

      // The invalid-character test runs on the trimmed name before separators are rewritten, so
      // both separator forms are still present at this point.
      if (folderName.IndexOfAny(InvalidChars) != -1)
        throw new ArgumentException("The folder name contains invalid characters.", "folderName");

      // Converting alternate separators lets the StartsWith and EndsWith checks, and later
      // lookups, compare against one character. For example "docs/a" becomes "docs\a" and then
      // "\docs\a\" where the separator is '\'.
      folderName = folderName.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);

      if (!folderName.StartsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
        folderName = System.IO.Path.DirectorySeparatorChar + folderName;

      if (!folderName.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
        folderName += System.IO.Path.DirectorySeparatorChar.ToString();

      // m_zipHandler is not assigned yet inside this block, so failures use the PrepareException
      // overload that takes zipFile explicitly instead of reading LastZipFile from the handler.
      try
      {
        FileSystemEventsSession session = events.CreateSession(this, userData);

        m_zipHandler = ZipHandler.GetZipHandler(session, zipFile);
      }
      catch (Exception ex)
      {
        Exception exptoThrow = PrepareException(ex, zipFile);
        if (exptoThrow != null)
          throw exptoThrow;
        else
          throw;
      }

      m_fullName = folderName;
      // "/" normalizes to the single separator and so becomes the root. Any named folder has a
      // length of at least 3.
      m_isRoot = folderName.Length == 1;
    }

    /// <summary>
    /// Reads LastZipFile from the handler, so it can only be used after m_zipHandler is set. A null
    /// result tells the caller to rethrow the original exception.
    /// </summary>
    private Exception PrepareException(Exception exception)
    {
      return ZipHandler.PrepareException(exception, this, m_zipHandler.LastZipFile);
    }
    private Exception PrepareException(Exception exception, AbstractFile zipFile)
    {
      return ZipHandler.PrepareException(exception, this, zipFile);
    }

    /// <summary>
    /// For the root this reads and writes the archive-wide comment; for any other folder it uses
    /// the entry's own file comment. The token is disposed as soon as the value is read or written.
    /// </summary>
    public virtual string Comment
    {
      get
      {
        try
        {
          if (m_isRoot)
          {
            return m_zipHandler.ZipComment;
          }
          else
          {
            using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
            {
              return token.ItemHandler.FileComment;
            }
          }
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
      set
      {
        try
        {
          if (m_isRoot)
          {
            m_zipHandler.ZipComment = value;
          }
          else
          {
            using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
            {
              token.ItemHandler.FileComment = value;
            }
          }
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// Converts the handler's zero-based disk index to a one-based number. A stored 0 gives 1 and a
    /// stored 2 gives 3, while uint.MaxValue is returned as 0. The root reports the archive's last
    /// disk; other folders report the disk of their own entry.
    /// </summary>
    public virtual int DiskNumber
    {
      get
      {
        try
        {
          if (m_isRoot)
          {
            uint diskNumber = m_zipHandler.LastDiskNumber;

            if (diskNumber == uint.MaxValue)
              return 0;

            return (int)diskNumber + 1;
          }
          else
          {
            using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
            {
              uint diskNumber = token.ItemHandler.DiskNumber;

              if (diskNumber == uint.MaxValue)
                return 0;

              return (int)diskNumber + 1;
            }
          }
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// The getter ORs in one flag for each extra header whose signature matches one of the three
    /// cases, so duplicates add nothing and unrecognized signatures are ignored. An entry with no
    /// matching header yields ExtraHeaders.None.
    /// </summary>
    public ExtraHeaders ExtraHeaders
    {
      get
      {
        ExtraHeaders extraHeaders = ExtraHeaders.None;

        using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
        {
          foreach (ExtraHeader extraHeader in token.ItemHandler.ExtraHeaders)
          {
            switch (extraHeader.Signature)
            {
              case 0x554E:
                extraHeaders |= ExtraHeaders.Unicode;
                break;
              case 0x000A:
                extraHeaders |= ExtraHeaders.FileTimes;
                break;
              case 0x5455:
                extraHeaders |= ExtraHeaders.ExtendedTimeStamp;
                break;
            }
          }
        }

        return extraHeaders;
      }
      set
      {

        // Any bit outside the three supported flags is rejected before the item is touched, so an
        // invalid value changes nothing.
        if ((value & ~(ExtraHeaders.Unicode | ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp)) != 0)
          throw new ArgumentException("Unknown extra header flag.", "DefaultExtraHeaders");

        using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
        {
          try
          {
            ZipItemHandler handler = token.ItemHandler;

            // Each of the three headers follows the same rule: it is added when its flag is set
            // and it is absent, and removed when its flag is clear and it is present. Dirty is set
            // only when the list actually changes, so assigning the current value again leaves the
            // archive clean.
            ExtraHeader extraHeader = handler.ExtraHeaders.Find(0x554E);

            if ((value & ExtraHeaders.Unicode) == ExtraHeaders.Unicode)
            {
              if (extraHeader == null)
              {
                handler.ExtraHeaders.Add(new UnicodeExtraHeader());
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
            else
            {
              if (extraHeader != null)
              {
                handler.ExtraHeaders.Remove(extraHeader);
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }

            extraHeader = handler.ExtraHeaders.Find(0x000A);

            if ((value & ExtraHeaders.FileTimes) == ExtraHeaders.FileTimes)
            {
              if (extraHeader == null)
              {
                handler.ExtraHeaders.Add(new FileTimesExtraHeader());
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
            else
            {
              if (extraHeader != null)
              {
                handler.ExtraHeaders.Remove(extraHeader);
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }


            extraHeader = handler.ExtraHeaders.Find(0x5455);

            if ((value & ExtraHeaders.ExtendedTimeStamp) == ExtraHeaders.ExtendedTimeStamp)
            {
              if (extraHeader == null)
              {
                handler.ExtraHeaders.Add(new ExtendedTimeStampExtraHeader());
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
            else
            {
              if (extraHeader != null)
              {
                handler.ExtraHeaders.Remove(extraHeader);
                m_zipHandler.Dirty = Dirtiness.Dirty;
              }
            }
          }
          finally
          {
            // Runs in finally, so it also runs when an add or remove throws part-way, after any
            // earlier header changes have already been applied.
            m_zipHandler.RequiresUpdate();
          }
        }
      }
    }

    /// <summary>
    /// Returns the zip file the shared handler last worked with, not necessarily the file passed to
    /// the constructor.
    /// </summary>
    public override AbstractFile HostFile
    {
      get
      {
        return m_zipHandler.LastZipFile; ;
      }
    }

    /// <summary>
    /// Maps the entry's boolean flag onto the enum by number: true becomes value 1 and false
    /// becomes value 0. This depends on the enum's underlying values.
    /// </summary>
    public virtual TextEncoding TextEncoding
    {
      get
      {
        try
        {
          using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
          {
            return (TextEncoding)(token.ItemHandler.LanguageEncoding ? 1 : 0);
          }
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// Uses the same numeric mapping as TextEncoding: UnicodeOnNonASCIIOnly true gives value 1 and
    /// false gives value 0.
    /// </summary>
    public virtual UnicodeUsagePolicy UnicodeUsagePolicy
    {
      get
      {
        try
        {
          using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
          {
            return (UnicodeUsagePolicy)(token.ItemHandler.UnicodeOnNonASCIIOnly ? 1 : 0);
          }
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// The getter casts the flag to 1 or 0. The setter stores false only for NotPersisted; any
    /// other value, including an unnamed numeric one, stores true.
    /// </summary>
    public virtual FolderPersistence Persistent
    {
      get
      {
        try
        {
          using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
          {
            FolderPersistence persistence = (FolderPersistence)(token.ItemHandler.FolderPersistent ? 1 : 0);
            return persistence;
          }
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
      set
      {
        try
        {
          using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
          {
            ZipItemHandler itemHandler = token.ItemHandler;

            itemHandler.FolderPersistent = value != FolderPersistence.NotPersisted;
          }
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// Reads the position recorded in the entry's location data, as held by the handler's item.
    /// </summary>
    public long RelativeOffset
    {
      get
      {
        try
        {
          using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
          {
            long offset = token.ItemHandler.Item.Location.Offset;
            return offset;
          }
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// Reads the header size recorded in the same location data as RelativeOffset.
    /// </summary>
    public long HeaderSize
    {
      get
      {
        try
        {
          using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
          {
            long size = token.ItemHandler.Item.Location.HeaderSize;
            return size;
          }
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// Used for objects derived from an existing handler. It skips the license check and all
    /// normalization, so the caller must pass a name already in the "\...\" form, such as the child
    /// names from the handler or the names built by DoGetFolder.
    /// </summary>
    internal ZippedFolder(ZipHandler handler, string fullName)
    {
      if (handler == null)
        throw new ArgumentNullException("handler");

      if (fullName == null)
        throw new ArgumentNullException("fullName");

      // Gives this object its own registration on the shared handler; the finalizer removes that
      // registration.
      m_zipHandler = ZipHandler.GetZipHandler(handler);

      m_fullName = fullName;

      m_isRoot = fullName.Length == 1;
    }

    /// <summary>
    /// The null check covers a public constructor that threw before m_zipHandler was assigned.
    /// </summary>
    ~ZippedFolder()
    {
      if (m_zipHandler != null)
        ZipHandler.RemoveZipHandler(m_zipHandler);
    }

    #region AbstractFileSystemItem members

    /// <summary>
    /// Strips the trailing separator and keeps the last segment. "\docs\a\" becomes "\docs\a" and
    /// then "a", while the root "\" becomes "" before ReplaceNull is applied.
    /// </summary>
    protected override string DoName
    {
      get
      {
        try
        {
          return Xceed.Utils.Strings.StringCheck.ReplaceNull(System.IO.Path.GetFileName(m_fullName.TrimEnd(System.IO.Path.DirectorySeparatorChar)));
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
      // Builds the new path from the parent's full name, the new name and a trailing separator.
      // m_fullName changes only after RenameTo returns, so a failed rename leaves this object on
      // its old path.
      set
      {
        try
        {
          using (ZipItemHandlerToken token = m_zipHandler.GetItemToken(m_fullName))
          {
            string newFullName = token.ItemHandler.ParentFullName +
                                 value +
                                 System.IO.Path.DirectorySeparatorChar;

            token.ItemHandler.RenameTo(newFullName);

            m_fullName = newFullName;
          }
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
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
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// GetItem runs before AddReference, and the matching ReleaseReference sits in finally so the
    /// count is balanced on both success and failure. The date, Exists and metadata members use the
    /// same bracket.
    /// </summary>
    protected override System.IO.FileAttributes DoAttributes
    {
      get
      {
        ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

        m_zipHandler.AddReference();

        try
        {
          return handler.FileAttributes;
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

        m_zipHandler.AddReference();

        try
        {
          handler.FileAttributes = value;
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    /// <summary>
    /// The root has no entry of its own, so it reports no creation time; every other folder reports
    /// one.
    /// </summary>
    protected override bool DoHasCreationDateTime
    {
      get
      {
        if (this.DoIsRoot)
          return false;

        return true;
      }
    }
    protected override DateTime DoCreationDateTime
    {
      get
      {
        ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

        m_zipHandler.AddReference();

        try
        {
          return handler.CreationDateTime;
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

        m_zipHandler.AddReference();

        try
        {
          handler.CreationDateTime = value;
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

        m_zipHandler.AddReference();

        try
        {
          return handler.LastModifiedDateTime;
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

        m_zipHandler.AddReference();

        try
        {
          // DateTime.MinValue is ignored and the stored time is left unchanged; any other value is
          // written through.
          if (value != DateTime.MinValue)
            handler.LastModifiedDateTime = value;
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    /// <summary>
    /// As with the creation time, only the root reports no last-access time.
    /// </summary>
    protected override bool DoHasLastAccessDateTime
    {
      get
      {
        if (this.DoIsRoot)
          return false;

        return true;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

        m_zipHandler.AddReference();

        try
        {
          return handler.LastAccessDateTime;
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

        m_zipHandler.AddReference();

        try
        {
          handler.LastAccessDateTime = value;
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    /// <summary>
    /// The root has no parent. When the parent path is the single separator, the parent is returned
    /// as a ZipArchive rather than a ZippedFolder, so a top-level folder such as "\docs\" gets the
    /// archive itself as its parent.
    /// </summary>
    protected override AbstractFolder DoParentFolder
    {
      get
      {
        try
        {
          if (this.IsRoot)
            return null;

          string parentFullName = Xceed.Utils.Storage.StorageItemHandler.GetParentFullName(m_fullName);

          if (parentFullName.Length == 1)
            return new ZipArchive(m_zipHandler);

          return new ZippedFolder(m_zipHandler, parentFullName);
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
    }

    /// <summary>
    /// Each call builds a new ZipArchive on the same handler, so repeated calls return separate
    /// objects for the same root.
    /// </summary>
    protected override AbstractFolder DoRootFolder
    {
      get
      {
        try
        {
          ZipArchive rootfolder = new ZipArchive(m_zipHandler);
          return rootfolder;
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
      }
    }

    protected override bool DoExists
    {
      get
      {
        ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

        m_zipHandler.AddReference();

        try
        {
          return handler.Exists;
        }
        catch (Exception ex)
        {
          Exception exptoThrow = PrepareException(ex);
          if (exptoThrow != null)
            throw exptoThrow;
          else
            throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }
    #endregion

    #region AbstractFolder members

    /// <summary>
    /// The handler fills the list with storage items, and each one is cast to ZipItemHandler. Each
    /// item becomes a ZippedFolder or a ZippedFile according to IsFolder, keeps the list's order
    /// and shares this folder's handler.
    /// </summary>
    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      try
      {
        using ( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
        {
          System.Collections.Generic.List<Xceed.Utils.Storage.StorageItemHandler> childs = new System.Collections.Generic.List<Xceed.Utils.Storage.StorageItemHandler>();

          token.ItemHandler.GetChildItems( childs, true );

          System.Collections.Generic.List<FileSystemItem> foundItems = new System.Collections.Generic.List<FileSystemItem>( childs.Count );

          foreach( ZipItemHandler storageItem in childs )
          {
            if( storageItem.IsFolder )
              foundItems.Add( new ZippedFolder( m_zipHandler, storageItem.FullName ) );
            else
              foundItems.Add( new ZippedFile( m_zipHandler, storageItem.FullName ) );
          }

          return foundItems.ToArray();
        }
      }
      catch( Exception ex )
      {
        Exception exptoThrow = PrepareException( ex );
        if( exptoThrow != null )
          throw exptoThrow;
        else
          throw;
      }
    }

    /// <summary>
    /// m_fullName already ends with a separator, so "\docs\" plus "a.txt" gives "\docs\a.txt".
    /// Nothing is checked for existence here; the returned object may refer to an entry that is not
    /// there.
    /// </summary>
    protected override AbstractFile DoGetFile(FileSystemEventsSession session, string fileName)
    {
      try
      {
        ZippedFile file = new ZippedFile(m_zipHandler, m_fullName + fileName);
        return file;
      }
      catch (Exception ex)
      {
        Exception exptoThrow = PrepareException(ex);
        if (exptoThrow != null)
          throw exptoThrow;
        else
          throw;
      }
    }

    /// <summary>
    /// An empty name returns a new object for this same folder. Otherwise, "\docs\" plus "sub"
    /// gives "\docs\sub\".
    /// </summary>
    protected override AbstractFolder DoGetFolder(FileSystemEventsSession session, string folderName)
    {
      try
      {
        string newFullName;

        if (folderName.Length == 0)
          newFullName = m_fullName;
        else
          newFullName = m_fullName + folderName + System.IO.Path.DirectorySeparatorChar;

        ZippedFolder aFolder = new ZippedFolder(m_zipHandler, newFullName);
        return aFolder;
      }
      catch (Exception ex)
      {
        Exception exptoThrow = PrepareException(ex);
        if (exptoThrow != null)
          throw exptoThrow;
        else
          throw;
      }
    }

    /// <summary>
    /// Checks run in order: this entry must not exist, then the parent must exist, and only then is
    /// the entry created. ParentFolder goes through DoParentFolder, so for a top-level folder the
    /// check is against the archive root.
    /// </summary>
    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      try
      {
        using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
        {
          if( token.ItemHandler.Exists )
            throw new ItemAlreadyExistsException( this );

          if ( !this.ParentFolder.Exists )
            throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.", this );

          token.ItemHandler.Create();
        }
      }
      catch( Exception ex )
      {
        Exception exptoThrow = PrepareException( ex );
        if( exptoThrow != null )
          throw exptoThrow;
        else
          throw;
      }
    }

    /// <summary>
    /// Marks the new folder as persisted, so Persistent reads back as persisted right after it is
    /// created.
    /// </summary>
    protected override void OnCreated( FileSystemEventsSession session )
    {
      try
      {
        using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
        {
          ZipItemHandler itemHandler = token.ItemHandler;

          itemHandler.FolderPersistent = true;
        }
      }
      catch( Exception ex )
      {
        Exception exptoThrow = PrepareException( ex );
        if( exptoThrow != null )
          throw exptoThrow;
        else
          throw;
      }
    }

    /// <summary>
    /// A missing entry raises ItemDoesNotExistException before Delete is called on the handler.
    /// </summary>
    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      try
      {
        using( ZipItemHandlerToken token = m_zipHandler.GetItemToken( m_fullName ) )
        {
          if( !token.ItemHandler.Exists )
            throw new ItemDoesNotExistException( this );

          token.ItemHandler.Delete();
        }
      }
      catch( Exception ex )
      {
        Exception exptoThrow = PrepareException( ex );
        if( exptoThrow != null )
          throw exptoThrow;
        else
          throw;
      }
    }

    /// <summary>
    /// The refresh is done by the shared handler, so it affects every object built on that handler,
    /// not just this folder.
    /// </summary>
    protected override void DoRefresh( FileSystemEventsSession session )
    {
      try
      {
        m_zipHandler.Refresh( session );
      }
      catch( Exception ex )
      {
        Exception exptoThrow = PrepareException( ex );
        if( exptoThrow != null )
          throw exptoThrow;
        else
          throw;
      }
    }

    /// <summary>
    /// The stream reference is taken before the base copy and released in finally, so it stays held
    /// for the whole copy of the list even if the copy throws.
    /// </summary>
    protected override FileSystemItem ListCopyTo(FileSystemEventsSession session, bool replaceExistingFiles)
    {
      m_zipHandler.AddRefStream(session);

      try
      {
        return base.ListCopyTo(session, replaceExistingFiles);
      }
      finally
      {
        m_zipHandler.ReleaseStream(session, null);
      }
    }

    protected override void EnsureDateIsValid(DateTime value)
    {
      // Zip files allow all dates, even before 1980 (Dos) and 1970 (Unix)
    }

    /// <summary>
    /// Two folders match only when they hold the same handler (compared with ==) and exactly equal
    /// full-name strings. Case differences or a target of another type give false.
    /// </summary>
    public override bool IsSameAs(FileSystemItem target)
    {
      if (target == null)
        return false;

      ZippedFolder anotherFolder = target as ZippedFolder;
      return anotherFolder != null &&
             m_zipHandler == anotherFolder.m_zipHandler &&
             m_fullName == anotherFolder.m_fullName;
    }

    /// <summary>
    /// Every path given to this folder is reported as not rooted.
    /// </summary>
    protected override bool IsPathRooted(string path)
    {
      return false;
    }


    /// <summary>
    /// The comment is always read from the entry, but it is copied into extraMetadata only when the
    /// target is a ZippedFile or ZippedFolder. For any other target, extraMetadata is left as the
    /// caller passed it.
    /// </summary>
    protected override void DoGetMetadata(FileSystemEventsSession session, FileSystemItem targetItem, ref DateTime? creationDateTime, ref DateTime? lastWriteDateTime, ref DateTime? lastAccessDateTime, ref System.IO.FileAttributes? attributes, ref object extraMetadata)
    {
      ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

      m_zipHandler.AddReference();

      try
      {
        string zipComment = null;

        handler.GetMetadata(ref creationDateTime, ref lastWriteDateTime, ref lastAccessDateTime, ref attributes, ref zipComment);

        if (targetItem is ZippedFile || targetItem is ZippedFolder)
        {
          extraMetadata = zipComment;
        }
      }
      catch (Exception ex)
      {
        Exception exptoThrow = PrepareException(ex);
        if (exptoThrow != null)
          throw exptoThrow;
        else
          throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    /// <summary>
    /// A comment is taken only from a ZippedFile or ZippedFolder source whose extraMetadata is a
    /// string, because the `as` cast turns any other type into null. In every other case null is
    /// passed to SetMetadata as the comment.
    /// </summary>
    protected override void DoSetMetadata(FileSystemEventsSession session, FileSystemItem sourceItem, DateTime? creationDateTime, DateTime? lastWriteDateTime, DateTime? lastAccessDateTime, System.IO.FileAttributes? attributes, object extraMetadata)
    {
      ZipItemHandler handler = (ZipItemHandler)m_zipHandler.GetItem(m_fullName, false);

      m_zipHandler.AddReference();

      try
      {
        string zipComment = null;

        if (sourceItem is ZippedFile || sourceItem is ZippedFolder)
        {
          if (extraMetadata != null)
          {
            zipComment = (extraMetadata as string);
          }
        }

        handler.SetMetadata(creationDateTime, lastWriteDateTime, lastAccessDateTime, attributes, zipComment);
      }
      catch (Exception ex)
      {
        Exception exptoThrow = PrepareException(ex);
        if (exptoThrow != null)
          throw exptoThrow;
        else
          throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    #endregion
  }
}
