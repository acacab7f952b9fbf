/*
 * Static front end that lists, adds, extracts and removes the files of a zip archive on disk with
 * one call each. Every public overload fills in defaults and forwards to one of three workers:
 * GetZipContents, the full Zip and the full Unzip; Remove does its own work. The workers reset and
 * fill per-call user data in the shared static QuickZipCompression, hook ZipEvents to the private
 * handlers, and those handlers read the caller's callback and userParams back from that data. The
 * item list being copied is kept in a static field so the item-progression handler can abort it.
 * Library FileSystemExceptions are rethrown wrapped in QuickZipException.
 */
using System;

namespace Xceed.Zip
{
  public static class QuickZip
  {
    /// <summary>
    /// Set by Zip and Unzip just before copying starts; OnItemProgression writes the caller's abort
    /// answer into it, so it must point to the list of the copy that is running.
    /// </summary>
    private static Xceed.FileSystem.MultipleItemListFolder mg_multipleItemListFolder;
    /// <summary>
    /// One instance shared by every call; it builds item lists and holds the callback user data
    /// keyed by event name, which each worker clears with ResetUserData before registering new
    /// entries.
    /// </summary>
    private static QuickZipCompression mg_quickZipCompression = new QuickZipCompression();

    /// <summary>
    /// Lists with an empty decryption password and a recursive search.
    /// </summary>
    public static QuickZipItem[] GetZipContents(string zipFileName, params string[] fileMasks)
    {
      return Xceed.Zip.QuickZip.GetZipContents(zipFileName, string.Empty, true, fileMasks);
    }

    public static QuickZipItem[] GetZipContents(string zipFileName, bool recursive, params string[] fileMasks)
    {
      return Xceed.Zip.QuickZip.GetZipContents(zipFileName, string.Empty, recursive, fileMasks);
    }

    /// <summary>
    /// Opens the archive without callbacks, applies the password as the default for reading, and
    /// asks the shared helper for the items under the archive root that match fileMasks, descending
    /// into subfolders when recursive is true; each item is then cast to QuickZipItem.
    /// </summary>
    public static QuickZipItem[] GetZipContents(string zipFileName, string decryptionPassword, bool recursive, params string[] fileMasks)
    {
      // Cleared first so user data left by an earlier call cannot leak into this one.
      Xceed.Zip.QuickZip.mg_quickZipCompression.ResetUserData();

      try
      {
        if (zipFileName == null)
          throw new ArgumentNullException(nameof(zipFileName));
        if (decryptionPassword == null)
          throw new ArgumentNullException(nameof(decryptionPassword));
        // A missing zip file is rejected here instead of being opened as a new, empty archive.
        if (!new Xceed.FileSystem.DiskFile(zipFileName).Exists)
          throw new ArgumentException("The zip file must exist.", nameof(zipFileName));

        ZipArchive zipArchive = new ZipArchive((Xceed.FileSystem.FileSystemEvents) new ZipEvents(), (object) null, (Xceed.FileSystem.AbstractFile) new Xceed.FileSystem.DiskFile(zipFileName));
        zipArchive.DefaultDecryptionPassword = decryptionPassword;
        Xceed.FileSystem.Quick.AbstractQuickActionItem[] folderContents = Xceed.Zip.QuickZip.mg_quickZipCompression.GetFolderContents((Xceed.FileSystem.AbstractFolder) zipArchive, recursive, fileMasks);
        QuickZipItem[] quickZipItemArray = Array.ConvertAll<Xceed.FileSystem.Quick.AbstractQuickActionItem, QuickZipItem>(folderContents, new Converter<Xceed.FileSystem.Quick.AbstractQuickActionItem, QuickZipItem>(Xceed.Zip.QuickZip.ConvertToQuickZipItem));
        return quickZipItemArray ?? new QuickZipItem[0];
      }
      catch (Xceed.FileSystem.FileSystemException ex)
      {
        throw new QuickZipException("An error occurred while removing files from the zip file.", (Exception) ex);
      }
    }

    /// <summary>
    /// Shortest form: no password, Compatible encryption, Deflated compression, no split, no
    /// callbacks, and replace, recursive and preservePaths all true.
    /// </summary>
    public static void Zip(
      string zipFileName,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, string.Empty, EncryptionMethod.Compatible, true, true, true, 0L, SplitNameFormat.None, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (object) null, filesToZip);
    }

    /// <summary>
    /// Same defaults as above but lets the caller choose how existing entries are replaced, whether
    /// folders are walked and whether relative paths are kept.
    /// </summary>
    public static void Zip(
      string zipFileName,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, string.Empty, EncryptionMethod.Compatible, replaceExistingFiles, recursive, preservePaths, 0L, SplitNameFormat.None, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (object) null, filesToZip);
    }

    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      params string[] filesToZip)
    {
      // Forwards straight to the full worker with Deflated compression, no split, no
      // self-extractor and no callbacks.
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, EncryptionMethod.Compatible, Xceed.Compression.CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, 0L, SplitNameFormat.None, (Xceed.Zip.Sfx.XceedSfxPrefix) null, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (Xceed.Zip.QuickZip.ByteProgressionCallback) null, (Xceed.Zip.QuickZip.ItemProgressionCallback) null, (object) null, filesToZip);
    }

    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      EncryptionMethod encryptionMethod,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, encryptionMethod, replaceExistingFiles, recursive, preservePaths, 0L, SplitNameFormat.None, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (object) null, filesToZip);
    }

    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      EncryptionMethod encryptionMethod,
      Xceed.Compression.CompressionMethod compressionMethod,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, encryptionMethod, compressionMethod, replaceExistingFiles, recursive, preservePaths, 0L, SplitNameFormat.None, (Xceed.Zip.Sfx.XceedSfxPrefix) null, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (Xceed.Zip.QuickZip.ByteProgressionCallback) null, (Xceed.Zip.QuickZip.ItemProgressionCallback) null, (object) null, filesToZip);
    }

    /// <summary>
    /// Splitting needs a name format; the worker rejects a positive splitSize paired with
    /// SplitNameFormat.None.
    /// </summary>
    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      long splitSize,
      SplitNameFormat splitNameFormat,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, EncryptionMethod.Compatible, Xceed.Compression.CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, splitSize, splitNameFormat, (Xceed.Zip.Sfx.XceedSfxPrefix) null, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (Xceed.Zip.QuickZip.ByteProgressionCallback) null, (Xceed.Zip.QuickZip.ItemProgressionCallback) null, (object) null, filesToZip);
    }

    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      EncryptionMethod encryptionMethod,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      long splitSize,
      SplitNameFormat splitNameFormat,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, encryptionMethod, Xceed.Compression.CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, splitSize, splitNameFormat, (Xceed.Zip.Sfx.XceedSfxPrefix) null, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (Xceed.Zip.QuickZip.ByteProgressionCallback) null, (Xceed.Zip.QuickZip.ItemProgressionCallback) null, (object) null, filesToZip);
    }

    /// <summary>
    /// A non-null diskRequiredCallback turns on spanning in the worker; userParams is handed back
    /// to it on each call.
    /// </summary>
    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      Xceed.Zip.QuickZip.DiskRequiredCallback diskRequiredCallback,
      object userParams,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, EncryptionMethod.Compatible, Xceed.Compression.CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, 0L, SplitNameFormat.None, (Xceed.Zip.Sfx.XceedSfxPrefix) null, diskRequiredCallback, (Xceed.Zip.QuickZip.ByteProgressionCallback) null, (Xceed.Zip.QuickZip.ItemProgressionCallback) null, userParams, filesToZip);
    }

    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      EncryptionMethod encryptionMethod,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      Xceed.Zip.QuickZip.DiskRequiredCallback diskRequiredCallback,
      object userParams,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, encryptionMethod, Xceed.Compression.CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, 0L, SplitNameFormat.None, (Xceed.Zip.Sfx.XceedSfxPrefix) null, diskRequiredCallback, (Xceed.Zip.QuickZip.ByteProgressionCallback) null, (Xceed.Zip.QuickZip.ItemProgressionCallback) null, userParams, filesToZip);
    }

    /// <summary>
    /// Internal variant that keeps the split settings and disk callback but always uses Deflated
    /// compression and no self-extractor.
    /// </summary>
    internal static void Zip(
      string zipFileName,
      string encryptionPassword,
      EncryptionMethod encryptionMethod,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      long splitSize,
      SplitNameFormat splitNameFormat,
      Xceed.Zip.QuickZip.DiskRequiredCallback diskRequiredCallback,
      object userParams,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, encryptionMethod, Xceed.Compression.CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, splitSize, splitNameFormat, (Xceed.Zip.Sfx.XceedSfxPrefix) null, diskRequiredCallback, (Xceed.Zip.QuickZip.ByteProgressionCallback) null, (Xceed.Zip.QuickZip.ItemProgressionCallback) null, userParams, filesToZip);
    }

    /// <summary>
    /// Adds a self-extractor prefix; routes through the overload below with no disk callback.
    /// </summary>
    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      Xceed.Zip.Sfx.XceedSfxPrefix sfx,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, replaceExistingFiles, recursive, preservePaths, sfx, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (object) null, filesToZip);
    }

    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      Xceed.Zip.Sfx.XceedSfxPrefix sfx,
      Xceed.Zip.QuickZip.DiskRequiredCallback diskRequiredCallback,
      object userParams,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, EncryptionMethod.Compatible, Xceed.Compression.CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, 0L, SplitNameFormat.None, sfx, diskRequiredCallback, (Xceed.Zip.QuickZip.ByteProgressionCallback) null, (Xceed.Zip.QuickZip.ItemProgressionCallback) null, userParams, filesToZip);
    }

    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      EncryptionMethod encryptionMethod,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      long splitSize,
      SplitNameFormat splitNameFormat,
      Xceed.Zip.Sfx.XceedSfxPrefix sfx,
      Xceed.Zip.QuickZip.DiskRequiredCallback diskRequiredCallback,
      Xceed.Zip.QuickZip.ByteProgressionCallback byteProgressionCallback,
      Xceed.Zip.QuickZip.ItemProgressionCallback itemProgressionCallback,
      object userParams,
      params string[] filesToZip)
    {
      Xceed.Zip.QuickZip.Zip(zipFileName, encryptionPassword, encryptionMethod, Xceed.Compression.CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, splitSize, splitNameFormat, sfx, diskRequiredCallback, byteProgressionCallback, itemProgressionCallback, userParams, filesToZip);
    }

    /// <summary>
    /// Full worker for adding files: validates arguments, registers only the callbacks given, opens
    /// or creates the archive, applies encryption, split and compression settings, then copies the
    /// matched disk items into the archive inside one batch update.
    /// </summary>
    public static void Zip(
      string zipFileName,
      string encryptionPassword,
      EncryptionMethod encryptionMethod,
      Xceed.Compression.CompressionMethod compressionMethod,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      long splitSize,
      SplitNameFormat splitNameFormat,
      Xceed.Zip.Sfx.XceedSfxPrefix sfx,
      Xceed.Zip.QuickZip.DiskRequiredCallback diskRequiredCallback,
      Xceed.Zip.QuickZip.ByteProgressionCallback byteProgressionCallback,
      Xceed.Zip.QuickZip.ItemProgressionCallback itemProgressionCallback,
      object userParams,
      params string[] filesToZip)
    {
      // Cleared so only the callbacks registered below are found by the handlers during this call.
      Xceed.Zip.QuickZip.mg_quickZipCompression.ResetUserData();
      ZipArchive zipArchive = (ZipArchive) null;
      ZipEvents zipEvents = (ZipEvents) null;

      try
      {
        if (zipFileName == null)
          throw new ArgumentNullException(nameof(zipFileName));
        if (encryptionPassword == null)
          throw new ArgumentNullException(nameof(encryptionPassword));
        if (!Enum.IsDefined(typeof (EncryptionMethod), (object) encryptionMethod))
          throw new ArgumentException("Unknown encryption method.");
        // For example splitSize 0 with None is accepted, while splitSize 1048576 with None throws,
        // since parts could not be named.
        if (splitSize > 0L && splitNameFormat == SplitNameFormat.None)
          throw new ArgumentException("The splitNameFormat cannot be None if splitSize is greater than 0.", nameof(splitNameFormat));
        if (filesToZip == null)
          throw new ArgumentNullException(nameof(filesToZip));
        zipEvents = new ZipEvents();
        // Each callback is stored with userParams as a two-element array {callback, userParams};
        // the handlers read index 0 and 1 in that order.
        if (diskRequiredCallback != null)
        {
          zipEvents.DiskRequired += new DiskRequiredEventHandler(Xceed.Zip.QuickZip.OnDiskRequired);
          Xceed.Zip.QuickZip.mg_quickZipCompression.AddUserData("DiskRequired", new object[2]
          {
            (object) diskRequiredCallback,
            userParams
          });
        }
        if (byteProgressionCallback != null)
        {
          zipEvents.ByteProgression += new Xceed.FileSystem.ByteProgressionEventHandler(Xceed.Zip.QuickZip.OnByteProgression);
          Xceed.Zip.QuickZip.mg_quickZipCompression.AddUserData("ByteProgression", new object[2]
          {
            (object) byteProgressionCallback,
            userParams
          });
        }
        if (itemProgressionCallback != null)
        {
          zipEvents.ItemProgression += new Xceed.FileSystem.ItemProgressionEventHandler(Xceed.Zip.QuickZip.OnItemProgression);
          Xceed.Zip.QuickZip.mg_quickZipCompression.AddUserData("ItemProgression", new object[2]
          {
            (object) itemProgressionCallback,
            userParams
          });
        }
        Xceed.FileSystem.DiskFile zipFile = new Xceed.FileSystem.DiskFile(zipFileName);
        zipArchive = new ZipArchive((Xceed.FileSystem.FileSystemEvents) zipEvents, (object) null, (Xceed.FileSystem.AbstractFile) zipFile);
        // An archive already spread over more than one disk or part is refused, so only a
        // single-file archive is updated.
        if (zipArchive.DiskNumber > 1)
          throw new NotSupportedException("QuickZip does not support updating spanned or split zip files.");
        // Spanning is allowed only when the caller can answer disk requests through the callback.
        zipArchive.AllowSpanning = diskRequiredCallback != null;
        zipArchive.DefaultEncryptionPassword = encryptionPassword;
        zipArchive.DefaultEncryptionMethod = encryptionMethod;
        // Strength is fixed at 256 for every call; callers cannot change it through QuickZip.
        zipArchive.DefaultEncryptionStrength = 256;
        zipArchive.SplitNameFormat = splitNameFormat;
        zipArchive.SplitSize = splitSize;
        // Checked before the batch starts so nothing is written when a self-extractor is combined
        // with BZip2 or PPMd.
        if (sfx != null && (compressionMethod == Xceed.Compression.CompressionMethod.BZip2 || compressionMethod == Xceed.Compression.CompressionMethod.PPMd))
          throw new NotSupportedException("SFX module does not support BZip2 and PPMd compression methods");
        zipArchive.DefaultCompressionMethod = compressionMethod;
        // Changes made inside this block are grouped into one batch that ends when the block
        // disposes the AutoBatchUpdate.
        using (new Xceed.FileSystem.AutoBatchUpdate((object) zipArchive))
        {
          if (sfx != null)
            zipArchive.SfxPrefix = sfx;
          // Excludes the zip file itself by full name, so zipping a folder that contains the
          // archive does not add the archive into itself.
          Xceed.FileSystem.NotFilter filter = new Xceed.FileSystem.NotFilter((Xceed.FileSystem.Filter) new FullNameFilter(zipFile.FullName));
          // The true argument and the filter go to the helper that turns the path masks into disk
          // items; preservePaths decides whether their relative folders are recreated in the
          // archive.
          Xceed.Zip.QuickZip.mg_multipleItemListFolder = new Xceed.FileSystem.MultipleItemListFolder(Xceed.Zip.QuickZip.mg_quickZipCompression.CreateItemListFromPaths((Xceed.FileSystem.AbstractFolder) zipArchive, true, filesToZip, recursive, filter), preservePaths);
          // The same filter is passed again so it also applies while walking subfolders during the
          // copy.
          Xceed.Zip.QuickZip.mg_multipleItemListFolder.CopyFilesTo((Xceed.FileSystem.FileSystemEvents) zipEvents, (object) null, (Xceed.FileSystem.AbstractFolder) zipArchive, recursive, replaceExistingFiles, new object[1]
          {
            (object) filter
          });
        }
      }
      catch (Xceed.FileSystem.FileSystemException ex)
      {
        throw new QuickZipException("An error occurred while adding files to the zip file.", (Exception) ex);
      }
    }

    /// <summary>
    /// Extracts with no password, replacing existing files, recursing and keeping paths.
    /// </summary>
    public static void Unzip(
      string zipFileName,
      string destinationFolder,
      params string[] filesToUnzip)
    {
      Xceed.Zip.QuickZip.Unzip(zipFileName, destinationFolder, string.Empty, true, true, true, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (object) null, filesToUnzip);
    }

    public static void Unzip(
      string zipFileName,
      string destinationFolder,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      params string[] filesToUnzip)
    {
      Xceed.Zip.QuickZip.Unzip(zipFileName, destinationFolder, string.Empty, replaceExistingFiles, recursive, preservePaths, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (object) null, filesToUnzip);
    }

    public static void Unzip(
      string zipFileName,
      string destinationFolder,
      string decryptionPassword,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      params string[] filesToUnzip)
    {
      Xceed.Zip.QuickZip.Unzip(zipFileName, destinationFolder, decryptionPassword, replaceExistingFiles, recursive, preservePaths, (Xceed.Zip.QuickZip.DiskRequiredCallback) null, (object) null, filesToUnzip);
    }

    public static void Unzip(
      string zipFileName,
      string destinationFolder,
      string decryptionPassword,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      Xceed.Zip.QuickZip.DiskRequiredCallback diskRequiredCallback,
      object userParams,
      params string[] filesToUnzip)
    {
      Xceed.Zip.QuickZip.Unzip(zipFileName, destinationFolder, decryptionPassword, replaceExistingFiles, recursive, preservePaths, diskRequiredCallback, (Xceed.Zip.QuickZip.ByteProgressionCallback) null, (Xceed.Zip.QuickZip.ItemProgressionCallback) null, userParams, filesToUnzip);
    }

    /// <summary>
    /// Full worker for extraction: mirrors the Zip setup of callbacks, then copies the matched
    /// archive items into destinationFolder with a "*.*" filter.
    /// </summary>
    public static void Unzip(
      string zipFileName,
      string destinationFolder,
      string decryptionPassword,
      bool replaceExistingFiles,
      bool recursive,
      bool preservePaths,
      Xceed.Zip.QuickZip.DiskRequiredCallback diskRequiredCallback,
      Xceed.Zip.QuickZip.ByteProgressionCallback byteProgressionCallback,
      Xceed.Zip.QuickZip.ItemProgressionCallback itemProgressionCallback,
      object userParams,
      params string[] filesToUnzip)
    {
      Xceed.Zip.QuickZip.mg_quickZipCompression.ResetUserData();

      try
      {
        if (zipFileName == null)
          throw new ArgumentNullException(nameof(zipFileName));
        if (decryptionPassword == null)
          throw new ArgumentNullException(nameof(decryptionPassword));
        // An empty list is rejected too, with the same ArgumentNullException as null, so at least
        // one mask is required.
        if (filesToUnzip == null || filesToUnzip.Length == 0)
          throw new ArgumentNullException(nameof(filesToUnzip));
        Xceed.FileSystem.DiskFile zipFile = new Xceed.FileSystem.DiskFile(zipFileName);
        if (!zipFile.Exists)
          throw new ArgumentException("The zip file must exist.", nameof(zipFileName));
        ZipEvents zipEvents = new ZipEvents();
        if (diskRequiredCallback != null)
        {
          zipEvents.DiskRequired += new DiskRequiredEventHandler(Xceed.Zip.QuickZip.OnDiskRequired);
          Xceed.Zip.QuickZip.mg_quickZipCompression.AddUserData("DiskRequired", new object[2]
          {
            (object) diskRequiredCallback,
            userParams
          });
        }
        if (byteProgressionCallback != null)
        {
          zipEvents.ByteProgression += new Xceed.FileSystem.ByteProgressionEventHandler(Xceed.Zip.QuickZip.OnByteProgression);
          Xceed.Zip.QuickZip.mg_quickZipCompression.AddUserData("ByteProgression", new object[2]
          {
            (object) byteProgressionCallback,
            userParams
          });
        }
        if (itemProgressionCallback != null)
        {
          zipEvents.ItemProgression += new Xceed.FileSystem.ItemProgressionEventHandler(Xceed.Zip.QuickZip.OnItemProgression);
          Xceed.Zip.QuickZip.mg_quickZipCompression.AddUserData("ItemProgression", new object[2]
          {
            (object) itemProgressionCallback,
            userParams
          });
        }
        // Unlike Zip, there is no multi-disk check here, so spanned archives can be read, with
        // DiskRequired asking for parts.
        ZipArchive zipArchive = new ZipArchive((Xceed.FileSystem.FileSystemEvents) zipEvents, (object) null, (Xceed.FileSystem.AbstractFile) zipFile);
        zipArchive.DefaultDecryptionPassword = decryptionPassword;
        Xceed.FileSystem.DiskFolder diskFolder = new Xceed.FileSystem.DiskFolder(destinationFolder);
        // The same exclusion filter as in Zip, here used while selecting items inside the archive.
        Xceed.FileSystem.NotFilter filter = new Xceed.FileSystem.NotFilter((Xceed.FileSystem.Filter) new FullNameFilter(zipFile.FullName));
        // The false argument makes the helper look up the masks inside the archive rather than on
        // disk.
        System.Collections.Generic.List<Xceed.FileSystem.FileSystemItem> objectList = Xceed.Zip.QuickZip.mg_quickZipCompression.CreateItemListFromPaths((Xceed.FileSystem.AbstractFolder) zipArchive, false, filesToUnzip, recursive, filter);
        Xceed.Zip.QuickZip.mg_multipleItemListFolder = new Xceed.FileSystem.MultipleItemListFolder(objectList, preservePaths);
        Xceed.Zip.QuickZip.mg_multipleItemListFolder.CopyFilesTo((Xceed.FileSystem.FileSystemEvents) zipEvents, (object) null, (Xceed.FileSystem.AbstractFolder) diskFolder, recursive, replaceExistingFiles, new object[1]
        {
          (object) "*.*"
        });
      }
      catch (Xceed.FileSystem.FileSystemException ex)
      {
        throw new QuickZipException("An error occurred while extracting files from the zip file.", (Exception) ex);
      }
    }

    /// <summary>
    /// Removes recursively by default.
    /// </summary>
    public static void Remove(string zipFileName, params string[] filesToRemove)
    {
      Xceed.Zip.QuickZip.Remove(zipFileName, true, filesToRemove);
    }

    /// <summary>
    /// Deletes every archive file matching each path mask; each mask is split into a folder and a
    /// file pattern, and all deletions happen inside one batch update.
    /// </summary>
    public static void Remove(string zipFileName, bool recursive, params string[] filesToRemove)
    {
      if (zipFileName == null)
        throw new ArgumentNullException(nameof(zipFileName));
      if (filesToRemove == null || filesToRemove.Length == 0)
        throw new ArgumentNullException(nameof(filesToRemove));
      Xceed.FileSystem.DiskFile file = new Xceed.FileSystem.DiskFile(zipFileName);
      if (!file.Exists)
        throw new ArgumentException("The zip file must exist.", nameof(zipFileName));
      // Opened without events, so no callbacks fire during removal and the shared user data is not
      // touched.
      ZipArchive zipArchive = new ZipArchive((Xceed.FileSystem.AbstractFile) file);
      if (zipArchive.DiskNumber > 1)
        throw new NotSupportedException("QuickZip does not support removing files from a spanned or split zip file.");
      using (new Xceed.FileSystem.AutoBatchUpdate((object) zipArchive))
      {
        try
        {
          foreach (string path in filesToRemove)
          {
            string str1 = string.Empty;
            try
            {
              // Only a too-long path is converted here; it becomes a FileSystemIOException, which
              // the outer catch then wraps in QuickZipException.
              str1 = System.IO.Path.GetDirectoryName(path);
            }
            catch (System.IO.PathTooLongException ex)
            {
              throw new Xceed.FileSystem.FileSystemIOException("The parent\'s full name is too long for item : " + path, (Xceed.FileSystem.FileSystemItem) null, (Exception) ex);
            }
            string searchPattern = System.IO.Path.GetFileName(path);
            // A bare name such as "a.txt" has no directory part, so the search starts at the
            // archive root.
            if (string.IsNullOrEmpty(str1))
              str1 = System.IO.Path.DirectorySeparatorChar.ToString();
            // Ensures the folder name ends with a separator; for example "docs\a.txt" gives folder
            // "docs\" and pattern "a.txt".
            if (!str1.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) && !str1.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
              str1 += System.IO.Path.DirectorySeparatorChar.ToString();
            // A mask ending in a separator, such as "docs\", has no file part and so matches every
            // file in that folder.
            if (string.IsNullOrEmpty(searchPattern))
              searchPattern = "*";
            Xceed.FileSystem.AbstractFolder folder = zipArchive.GetFolder(str1);
            // A missing folder fails the whole call instead of being skipped.
            if (!folder.Exists)
              throw new ArgumentException("The folder does not exist in the zip file: " + str1, nameof(filesToRemove));
            foreach (Xceed.FileSystem.AbstractFile abstractFile in folder.GetFiles(recursive, new object[1]
            {
              (object) searchPattern
            }))
            {
              try
              {
                // A file already deleted by an earlier, overlapping mask raises
                // ItemDoesNotExistException, which is ignored so the loop goes on.
                abstractFile.Delete();
              }
              catch (Xceed.FileSystem.ItemDoesNotExistException)
              {
              }
            }
          }
        }
        catch (Xceed.FileSystem.FileSystemException ex)
        {
          throw new QuickZipException("An error occurred while removing files from the zip file.", (Exception) ex);
        }
      }
    }

    /// <summary>
    /// Maps the caller's yes/no answer onto the library's disk request; requests made while
    /// deleting are left untouched.
    /// </summary>
    private static void OnDiskRequired(object sender, DiskRequiredEventArgs e)
    {
      if (e.Reason == DiskRequiredReason.Deleting)
        return;
      // The callback is asked only when the library would otherwise fail or when it is updating;
      // true continues, false fails.
      if (e.Action == DiskRequiredAction.Fail || e.Reason == DiskRequiredReason.Updating)
      {
        // This handler is attached only when a DiskRequired entry was stored, so the lookup finds
        // the pair registered by the current call.
        object[] userData = Xceed.Zip.QuickZip.mg_quickZipCompression.GetUserData("DiskRequired");
        e.Action = ((Xceed.Zip.QuickZip.DiskRequiredCallback) userData[0])(e.ZipFile.FullName, e.DiskNumber, userData[1]) ? DiskRequiredAction.Continue : DiskRequiredAction.Fail;
      }
    }

    /// <summary>
    /// Forwards per-file and all-files byte counts and percentages, with the stored userParams, to
    /// the caller's callback.
    /// </summary>
    private static void OnByteProgression(object sender, Xceed.FileSystem.ByteProgressionEventArgs e)
    {
      object[] userData = Xceed.Zip.QuickZip.mg_quickZipCompression.GetUserData("ByteProgression");
      ((Xceed.Zip.QuickZip.ByteProgressionCallback) userData[0])(((Xceed.FileSystem.FileSystemEventArgs) e).CurrentItem.FullName, e.CurrentFileBytes.Processed, e.CurrentFileBytes.Total, e.CurrentFileBytes.Percent, e.AllFilesBytes.Processed, e.AllFilesBytes.Total, e.AllFilesBytes.Percent, userData[1]);
    }

    /// <summary>
    /// Reports item counts to the caller and lets it stop the copy through the abort flag.
    /// </summary>
    private static void OnItemProgression(object sender, Xceed.FileSystem.ItemProgressionEventArgs e)
    {
      object[] userData = Xceed.Zip.QuickZip.mg_quickZipCompression.GetUserData("ItemProgression");
      Xceed.Zip.QuickZip.ItemProgressionCallback itemProgressionCallback = (Xceed.Zip.QuickZip.ItemProgressionCallback) userData[0];
      object userParams = userData[1];
      // Starts false on each event, so the copy continues unless the callback sets it to true.
      bool abort = false;
      itemProgressionCallback(((Xceed.FileSystem.FileSystemEventArgs) e).CurrentItem.FullName, e.AllItems.Processed, e.AllItems.Total, e.AllItems.Percent, ref abort, userParams);
      // Written to the static list folder created by the running Zip or Unzip, which is what makes
      // the abort take effect.
      Xceed.Zip.QuickZip.mg_multipleItemListFolder.AbortCurrentOperation = abort;
    }

    /// <summary>
    /// Used by Array.ConvertAll in GetZipContents; a direct cast, so each listed item must already
    /// be a QuickZipItem.
    /// </summary>
    private static QuickZipItem ConvertToQuickZipItem(Xceed.FileSystem.Quick.AbstractQuickActionItem item)
    {
      return (QuickZipItem) item;
    }

    /// <summary>
    /// Called for byte progress; the currentItem values cover the file being processed and the
    /// allFiles values the whole operation.
    /// </summary>
    public delegate void ByteProgressionCallback(
      string currentItemName,
      long currentItemBytesProcessed,
      long currentItemTotalBytes,
      byte currentItemPercent,
      long allFilesBytesProcessed,
      long allFilesTotalBytes,
      byte allFilesPercent,
      object userParams);

    /// <summary>
    /// Called when another disk or part is needed; returning true continues and false makes the
    /// operation fail.
    /// </summary>
    public delegate bool DiskRequiredCallback(
      string zipFileName,
      int diskNumber,
      object userParams);

    /// <summary>
    /// Called after item progress; setting abort to true stops the remaining copy.
    /// </summary>
    public delegate void ItemProgressionCallback(
      string currentItemName,
      long itemsProcessed,
      long totalItemsCount,
      byte totalItemsPercent,
      ref bool abort,
      object userParams);
  }
}
