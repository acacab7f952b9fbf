/*
 * Reads an archive by searching backward from the end of the file for the ending header and
 * checking it, and any Zip64 ending records, against the file. It then reads central headers until
 * the count recorded in the ending header is reached. After that, the local headers of the items
 * on the current disk give their exact header and descriptor sizes, and the bytes before the first
 * item become a spanning header or self-extractor prefix item. When writing, hooks fix up local
 * headers and sizes as each item's stream closes. Complete then writes the central headers, the
 * Zip64 records when needed and the ending header after the last item. Disk changes of split
 * archives find part files by name or through the DiskRequired event, and the building hooks feed
 * progress to the events session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;
using Xceed.Zip.Sfx;

namespace Xceed.Zip
{
  // The storage of a zip file: reads the central directory of an archive into
  // its items, writes local headers, data and data descriptors through the
  // Storage base, and completes the archive with the central directory, the
  // Zip64 ending records when needed, and the ending header.
  internal class ZipStorage : Storage
  {
    #region Constructors

    /// <summary>
    /// The handler is also kept typed as ZipHandler, for the zip-specific calls made while reading,
    /// writing and changing disks.
    /// </summary>
    public ZipStorage( ZipHandler handler, AbstractFile storageFile )
      : base( handler, storageFile )
    {
      m_zipHandler = handler;
    }

    #endregion Constructors

    #region Reading

    protected override bool HasEndingHeader
    {
      get
      {
        // Zip archives end with the ending header, which FindEndHeaders looks for and Complete
        // writes.
        return true;
      }
    }

    protected override StorageItem CreateItem()
    {
      // Every item created for reading is an ItemHeader, which ReadItem relies on when it casts
      // the item it gets back from the base.
      return new ItemHeader();
    }

    protected override ReadItemsSession CreateReadItemsSession( FileSystemEventsSession session, Stream source )
    {
      // Besides building the session, this leaves the stream positioned at the first central
      // header, ready for ReadItem.
      ZipReadItemsSession readSession = this.FindEndHeaders( source );
      ZipEventsSession zipSession = session as ZipEventsSession;

      // The total comes from the ending header, or from the Zip64 end record when one was read, so
      // progress can be reported against it.
      if( zipSession != null )
        zipSession.InitializeTotalItems( ( long )readSession.EndHeader.CentralHeadersTotal );

      return readSession;
    }

    /// <summary>
    /// The ending header has no fixed place because a comment may follow it, so the search runs
    /// backward for its signature. A match that ReadEndHeaders rejects is treated as stray bytes,
    /// and the search resumes before it.
    /// </summary>
    private ZipReadItemsSession FindEndHeaders( Stream source )
    {
      AbstractFile zipFile = m_zipHandler.LastZipFile;

      // Searching from the end and jumping to the central directory both need seeking.
      if( !source.CanSeek )
        throw new FileSystemNotSupportedException( "The zip file must be on a file system that allows seeking to be read.", zipFile );

      // The reader is created with leaveOpen set, so disposing it does not close the storage
      // stream; the same reader is handed on through the read session.
      BinaryReader reader = new BinaryReader( source, System.Text.Encoding.UTF8, true );
      long searchFrom = source.Length;

      while( true )
      {
        source.Seek( searchFrom, SeekOrigin.Begin );

        StreamSearcher searcher = new StreamSearcher( source );

        // On the first pass, a file shorter than an ending header fails here; on later passes the
        // search stops once it has moved back that close to the start.
        if( searchFrom < EndHeaderSize || !searcher.ReverseFind( EndHeader.Signature ) )
          throw new InvalidZipStructureException( "The ending header of the zip file could not be found. The file is not a zip file or it is corrupted.", zipFile );

        // ReverseFind leaves the stream just past the 4-byte signature, so the header starts 4
        // bytes earlier and EndHeader reads its fields from the current position.
        long endHeaderStart = source.Position - 4;
        ZipReadItemsSession readSession = this.ReadEndHeaders( reader, source, endHeaderStart );

        if( readSession != null )
          return readSession;

        // The signature found belongs to something else, keep searching before it.
        searchFrom = endHeaderStart;
      }
    }

    // Reads the ending header found at endHeaderStart, and the Zip64 ending
    // records that come before it. Returns null when the values read do not
    // describe a central directory that fits in the file.
    private ZipReadItemsSession ReadEndHeaders( BinaryReader reader, Stream source, long endHeaderStart )
    {
      EndHeader endHeader;

      try
      {
        endHeader = new EndHeader( reader );
      }
      catch( EndOfStreamException )
      {
        // A signature found too close to the end of the file cannot be the real ending header.
        return null;
      }

      // Without Zip64 records, the central directory ends where the ending header begins.
      long centralDirectoryEnd = endHeaderStart;

      // The Zip64 locator, when present, sits immediately before the ending header, so its
      // signature is looked for exactly Zip64LocatorSize bytes earlier.
      if( endHeaderStart >= Zip64LocatorSize )
      {
        long locatorStart = endHeaderStart - Zip64LocatorSize;

        source.Seek( locatorStart, SeekOrigin.Begin );

        if( reader.ReadUInt32() == EndHeader.Zip64LocatorSignature )
        {
          endHeader.ReadZip64EndLocator( reader );

          // The locator's start is passed as the limit, because the Zip64 end record must end
          // before the locator.
          long zip64EndStart = this.FindZip64EndHeader( reader, source, endHeader.Zip64EndHeaderOffset, locatorStart );

          if( zip64EndStart < 0 )
            throw new InvalidZipStructureException( "The Zip64 ending header of the zip file could not be found.", m_zipHandler.LastZipFile );

          // The 4 bytes skipped are the signature that FindZip64EndHeader already matched.
          source.Seek( zip64EndStart + 4, SeekOrigin.Begin );
          endHeader.ReadZip64EndHeader( reader );
          // With Zip64, the Zip64 end record follows the central directory, so the directory ends
          // where that record starts.
          centralDirectoryEnd = zip64EndStart;
        }
      }

      uint diskNumber = endHeader.DiskNumber;
      long offsetDelta = 0;
      long centralDirectoryStart = endHeader.CentralDirectoryOffset;

      // A central directory on the disk of the ending header fits before it.
      if( endHeader.CentralDiskNumber == diskNumber && endHeader.CentralDirectorySize > ( ulong )centralDirectoryEnd )
        return null;

      // On disk 0 the directory is taken to end where the ending records begin. For example, a
      // directory end of 1000 and a size of 200 give a start of 800; a recorded offset of 700 then
      // gives a delta of 100, added to every item offset in ReadItem. A negative delta would put
      // the directory beyond its recorded place, so that match is rejected.
      if( diskNumber == 0 )
      {
        // Data put in front of the archive without its offsets being updated
        // moves every record by the same amount.
        centralDirectoryStart = centralDirectoryEnd - ( long )endHeader.CentralDirectorySize;
        offsetDelta = centralDirectoryStart - endHeader.CentralDirectoryOffset;

        if( offsetDelta < 0 )
          return null;
      }

      // The disk holding the ending header is the last disk, and a number above 0 marks the
      // archive as split or spanned.
      this.SetCurrentDiskNumber( diskNumber );
      m_zipHandler.SetLastDiskNumber( diskNumber );
      m_zipHandler.IsSplitOrSpanned = ( diskNumber > 0 );
      m_zipHandler.SetZipComment( endHeader.ZipComment );

      // Parts named the way PKZIP and WinZip name them tell the split name format.
      if( diskNumber > 0 && m_zipHandler.SplitNameFormat == SplitNameFormat.None && ZipStorage.GetSplitPart( m_zipHandler.MainFile, 0 ).Exists )
        m_zipHandler.SplitNameFormat = SplitNameFormat.PkZip;

      // With no central headers there is nothing to read on the other disk, so no disk change is
      // asked for.
      if( endHeader.CentralDiskNumber != diskNumber && endHeader.CentralHeadersTotal > 0 )
      {
        ISpannedStream spannedStream = PassThroughStream.Find<ISpannedStream>( source );

        if( spannedStream == null )
          throw new FileSystemNotSupportedException( "The central directory of this zip file is on another disk.", m_zipHandler.LastZipFile );

        spannedStream.ChangeDisk( endHeader.CentralDiskNumber, DiskRequiredReason.Reading );
      }

      // The directory start is either the recorded offset or the one recomputed for disk 0.
      source.Seek( centralDirectoryStart, SeekOrigin.Begin );

      return new ZipReadItemsSession( reader, endHeader, centralDirectoryStart, centralDirectoryEnd, offsetDelta );
    }

    /// <summary>
    /// Returns the first candidate that starts with the Zip64 end record signature and ends at or
    /// before the locator, or -1 when neither does. With the locator at 5000, the second candidate
    /// is 4944; it matches only a record exactly Zip64EndHeaderSize bytes long.
    /// </summary>
    private long FindZip64EndHeader( BinaryReader reader, Stream source, long reportedOffset, long locatorStart )
    {
      // Where the locator says, or right before the locator when data put in
      // front of the archive moved it.
      long[] candidates = new long[] { reportedOffset, locatorStart - Zip64EndHeaderSize };

      foreach( long candidate in candidates )
      {
        // A candidate must leave room for the whole fixed record before the locator; a negative
        // offset or an overlap is skipped without reading.
        if( candidate < 0 || candidate + Zip64EndHeaderSize > locatorStart )
          continue;

        source.Seek( candidate, SeekOrigin.Begin );

        if( reader.ReadUInt32() == EndHeader.Zip64Signature )
          return candidate;
      }

      return -1;
    }

    /// <summary>
    /// Items are counted against the total from the ending header instead of looking for the end of
    /// the directory, so reading stops after exactly that many central headers.
    /// </summary>
    protected override StorageItem ReadItem( FileSystemEventsSession session, ReadItemsSession readItemsSession, Stream source, ISpannedStream spannedStream, ref bool endOfStorage )
    {
      ZipReadItemsSession zipSession = ( ZipReadItemsSession )readItemsSession;
      BinaryReader reader = zipSession.BinaryReader;

      // When the count is reached, the local headers are checked before endOfStorage tells the
      // base that no more items follow.
      if( ( ulong )zipSession.ItemCount >= zipSession.EndHeader.CentralHeadersTotal )
      {
        this.CompleteReadItems( zipSession, source );

        ZipEventsSession zipEventsSession = session as ZipEventsSession;

        if( zipEventsSession != null )
          zipEventsSession.OnReadingZipItemCompletion();

        endOfStorage = true;
        return null;
      }

      // Reading the signature here consumes it, so the base read starts on the central header's
      // fields.
      if( reader.ReadUInt32() != ItemHeader.CentralSignature )
        throw new InvalidZipStructureException( "A central header of the zip file is missing or corrupted.", m_zipHandler.LastZipFile );

      StorageItem item = base.ReadItem( session, readItemsSession, source, spannedStream, ref endOfStorage );

      if( item != null )
      {
        // Offsets written back are the true ones.
        item.Location.Offset = checked( item.Location.Offset + zipSession.OffsetDelta );
        ( ( ItemHeader )item ).LocalHeaderOffset = item.Location.Offset;
        // Only items returned by the base are counted, so a null result does not move reading
        // toward the end.
        zipSession.ItemCount++;
      }

      return item;
    }

    protected override void OnItemRead( FileSystemEventsSession session, ReadItemsSession readItemsSession, Stream source, ISpannedStream spannedStream, StorageItem item )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      // The ZippedFile or ZippedFolder is built only when the handler wants this event.
      if( zipSession != null && zipSession.Events.WantsReadingZipItemProgression )
        zipSession.OnReadingZipItemProgression( this.GetFileSystemItem( item ) );
    }

    // Once the central directory is read, the local headers give the true size
    // of each item's header and data descriptor, and what comes before the first
    // item is the archive's prefix.
    private void CompleteReadItems( ZipReadItemsSession zipSession, Stream source )
    {
      BinaryReader reader = zipSession.BinaryReader;
      AbstractFile zipFile = m_zipHandler.LastZipFile;
      uint currentDisk = this.CurrentDiskNumber;
      // When the central directory is on this disk, its start bounds the prefix, so an archive
      // with no items on this disk still gets a prefix of everything before the directory.
      // Otherwise MaxValue means no bound until an item is seen.
      long firstOffset = ( zipSession.EndHeader.CentralDiskNumber == currentDisk ) ? zipSession.CentralDirectoryStart : long.MaxValue;

      foreach( StorageItem item in new List<StorageItem>( zipSession.Items.Values ) )
      {
        ItemHeader header = item as ItemHeader;

        if( header == null )
          continue;

        StorageKey key = item.Location;

        // Only local headers on the disk now open can be reached through this stream; items on
        // other disks get their header size in OnReadStreamOpened.
        if( key.DiskNumber != currentDisk )
          continue;

        source.Seek( key.Offset, SeekOrigin.Begin );

        if( reader.ReadUInt32() != ItemHeader.LocalSignature )
          throw new InvalidZipStructureException( "The local header of the item '" + ItemHeader.UnfixFilename( header.FileName ) + "' could not be found.", zipFile );

        // These are the fixed bytes after the signature; the name and extra lengths lie at offsets
        // 22 and 24 of this array, that is 26 and 28 of the record.
        byte[] localHeader = reader.ReadBytes( LocalHeaderSize - 4 );

        if( localHeader.Length != LocalHeaderSize - 4 )
          throw new InvalidZipStructureException( "Unexpected end of the zip file while reading a local header.", zipFile );

        int nameLength = BitConverter.ToUInt16( localHeader, 22 );
        int extraLength = BitConverter.ToUInt16( localHeader, 24 );

        // For example, a name of 8 bytes and an extra field of 12 bytes give a header size of 30 +
        // 8 + 12 = 50.
        key.HeaderSize = LocalHeaderSize + nameLength + extraLength;

        if( header.HasDescriptorHeader )
        {
          // Sizes of uint.MaxValue or more do not fit 32-bit fields, so the descriptor then
          // carries 64-bit sizes.
          bool zip64 = header.HasZip64ExtraHeader
            || header.CompressedSize >= uint.MaxValue
            || header.UncompressedSize >= uint.MaxValue;

          // Otherwise the local extra field is searched for a Zip64 field, which also calls for
          // the 64-bit descriptor.
          if( !zip64 && extraLength > 0 )
          {
            source.Seek( key.Offset + LocalHeaderSize + nameLength, SeekOrigin.Begin );
            zip64 = ZipStorage.HasExtraField( reader.ReadBytes( extraLength ), Zip64ExtraHeader.Zip64Signature );
          }

          // The descriptor sizes include the optional signature, so the footer starts without it
          // and gets 4 bytes back only when the signature is found.
          long footerSize = zip64 ? ( ItemHeader.Zip64DescriptorHeaderSize - 4 ) : ( ItemHeader.DescriptorHeaderSize - 4 );

          // The descriptor follows the data, at offset plus header size plus data size; the
          // checked sum throws rather than seeking to a wrapped position.
          source.Seek( checked( key.Offset + key.HeaderSize + key.DataSize ), SeekOrigin.Begin );
          byte[] signature = reader.ReadBytes( 4 );

          // Fewer than 4 bytes means the file ended, and the footer keeps the size without a
          // signature.
          if( signature.Length == 4 && BitConverter.ToUInt32( signature, 0 ) == ItemHeader.DescriptorSignature )
            footerSize += 4;

          key.FooterSize = footerSize;
        }

        firstOffset = Math.Min( firstOffset, key.Offset );
      }

      // A prefix exists only on disk 0 when the first item, or the directory, starts past byte 0.
      if( currentDisk == 0 && firstOffset > 0 && firstOffset != long.MaxValue )
        this.ReadPrefix( zipSession, source, firstOffset );
    }

    private void ReadPrefix( ZipReadItemsSession zipSession, Stream source, long prefixSize )
    {
      BinaryReader reader = zipSession.BinaryReader;
      StorageItem prefixItem;

      source.Seek( 0, SeekOrigin.Begin );

      // Exactly 4 bytes holding the spanning signature make a spanning header; anything else is
      // handed to SfxPrefix as a self-extractor prefix.
      if( prefixSize == 4 && reader.ReadUInt32() == SpanningHeaderStorageItem.SpanningSignature )
      {
        prefixItem = new SpanningHeaderStorageItem();
      }
      else
      {
        // The seek is repeated because the signature check may have read 4 bytes.
        source.Seek( 0, SeekOrigin.Begin );

        SfxPrefixStorageItem sfxPrefixItem = new SfxPrefixStorageItem( m_zipHandler );
        SfxPrefix prefix = SfxPrefix.CreateSfxPrefix( source, prefixSize );

        m_zipHandler.SetSfxPrefix( prefix, sfxPrefixItem );
        prefixItem = sfxPrefixItem;
      }

      // The whole prefix counts as the item's header, from byte 0 to the first item.
      prefixItem.Location.HeaderSize = prefixSize;
      prefixItem.Location.Storage = this;
      prefixItem.State = StorageItemState.UpToDate;

      // The prefix item is keyed by its location like the items read from the central directory,
      // so the storage keeps it with them.
      zipSession.Items.Add( prefixItem.Location, prefixItem );
    }

    /// <summary>
    /// Walks the blocks of an extra field, each a 2-byte ID, a 2-byte data size and the data, until
    /// one has the given ID. A block with a size of 8 at position 0 moves the walk to 12; the walk
    /// stops when fewer than 4 bytes remain.
    /// </summary>
    private static bool HasExtraField( byte[] extraField, short signature )
    {
      int position = 0;

      while( position + 4 <= extraField.Length )
      {
        if( BitConverter.ToInt16( extraField, position ) == signature )
          return true;

        position += 4 + BitConverter.ToUInt16( extraField, position + 2 );
      }

      return false;
    }

    #endregion Reading

    #region Writing

    /// <summary>
    /// The handler's dirtiness is added to the base's decision, so a commit takes place even when
    /// no item changed; needUpdateInPlace is left as received.
    /// </summary>
    protected override bool OnUpdateIsUpdateNeeded( FileSystemEventsSession session, bool needUpdate, ref bool needUpdateInPlace )
    {
      // A new comment, or other changes that only the central directory holds.
      return needUpdate || ( m_zipHandler.Dirty == Dirtiness.Dirty );
    }

    /// <summary>
    /// The stream is wrapped and the spanning signature written only when commitFile is given. The
    /// signature is skipped when the first item is already a spanning header item, so it is not
    /// written twice.
    /// </summary>
    protected override Stream OnUpdateStreamOpened( FileSystemEventsSession session, Stream stream, CommitFile commitFile )
    {
      // The headers are written through an ISpannedStream.
      if( commitFile != null && PassThroughStream.Find<ISpannedStream>( stream ) == null )
        stream = new ContiguousStorageStream( stream );

      // A split or spanned archive begins with the spanning signature on its first disk.
      if( commitFile != null && this.IsSplittingOrSpanning && !( this.FirstItem is SpanningHeaderStorageItem ) )
        new SpanningHeaderStorageItem().WriteHeader( stream );

      return stream;
    }

    protected override void OnClosingWriteStream( NotifyStream notifyStream, Stream destStream, StorageItem item )
    {
      ItemHeader header = item as ItemHeader;

      if( header == null )
        return;

      // The bytes written for the item become its compressed size, which its headers then record.
      header.CompressedSize = item.Location.DataSize;

      // An item with no data is recorded stored, and unencrypted when nothing was written,
      // as ZipWriter does; its local header is written again.
      if( header.UncompressedSize == 0 && destStream.CanSeek )
      {
        header.CompressionMethod = ZipCompressionMethod.Stored;
        // Encryption is kept only when some bytes were written for the item.
        header.Encrypted = header.Encrypted && ( item.Location.DataSize > 0 );
        header.HasDescriptorHeader = false;
      }

      // Without a way back to the local header, the values follow the data.
      if( !header.HasDescriptorHeader && !destStream.CanSeek )
        header.HasDescriptorHeader = true;
    }

    protected override void OnClosingUpToDateWriteStream( NotifyStream notifyStream, Stream destStream, StorageItem item )
    {
      ItemHeader header = item as ItemHeader;

      if( header == null )
        return;

      // Sizes of uint.MaxValue or more need 64-bit fields, which live in the Zip64 extra field.
      bool requiresZip64 = ( header.CompressedSize >= uint.MaxValue ) || ( header.UncompressedSize >= uint.MaxValue );

      if( requiresZip64 && !header.HasZip64ExtraHeader )
      {
        // The local header has no room for the sizes: the item is written anew
        // when the archive is updated.
        header.HasZip64ExtraHeader = true;
        // Marking the item NeedUpdate and calling RequiresUpdate put it back in the list of items
        // the update writes.
        header.State = StorageItemState.NeedUpdate;
        this.RequiresUpdate( header );
        return;
      }

      // A descriptor already carries the sizes and checksum after the data, and without seeking
      // the local header cannot be reached.
      if( header.HasDescriptorHeader || !destStream.CanSeek )
        return;

      // The local header was written before the data: write it again with the
      // checksum and sizes now known.
      long endOfItem = destStream.Position;

      destStream.Seek( item.Location.Offset, SeekOrigin.Begin );
      // The header is written into the space it took before, whose size is passed, so the data
      // after it is not moved.
      item.WriteHeader( destStream, item.Location.HeaderSize );
      // Returning to the end of the item lets the next item be written after it.
      destStream.Seek( endOfItem, SeekOrigin.Begin );
    }

    protected override void Complete( FileSystemEventsSession session, Stream stream )
    {
      // A slave storage writes no central directory or ending header.
      if( this.Slave )
        return;

      // Without a known disk number, the archive is taken as a single disk 0.
      if( !this.HaveCurrentDiskNumber )
        this.SetCurrentDiskNumber( 0 );

      ISpannedStream spannedStream = PassThroughStream.Find<ISpannedStream>( stream );
      // A stream counts as contiguous when it has no ISpannedStream, or only the wrapper added in
      // OnUpdateStreamOpened.
      bool contiguous = ( spannedStream == null ) || ( spannedStream is ContiguousStorageStream );
      uint diskNumber = this.CurrentDiskNumber;

      // In a single seekable file the central directory goes right after the last byte of any item
      // on this disk. Items at 0 with a total of 500 and at 500 with a total of 300 put it at 800,
      // over any older directory bytes.
      if( contiguous && stream.CanSeek )
      {
        long endOfItems = 0;

        foreach( StorageItem item in this.Items )
        {
          StorageKey key = item.Location;

          if( key.TotalSize > 0 && key.DiskNumber == diskNumber )
            endOfItems = Math.Max( endOfItems, checked( key.Offset + key.TotalSize ) );
        }

        if( stream.Position != endOfItems )
          stream.Seek( endOfItems, SeekOrigin.Begin );
      }

      // Open handlers write the central header of their own item; the first handler met for an
      // item is kept, and duplicates are ignored.
      Dictionary<StorageItem, ZipItemHandler> itemHandlers = new Dictionary<StorageItem, ZipItemHandler>();

      foreach( StorageItemHandler itemHandler in m_zipHandler.ItemHandlers )
      {
        ZipItemHandler zipItemHandler = itemHandler as ZipItemHandler;

        if( zipItemHandler != null && zipItemHandler.Item != null && !itemHandlers.ContainsKey( zipItemHandler.Item ) )
          itemHandlers.Add( zipItemHandler.Item, zipItemHandler );
      }

      EndHeader endHeader = new EndHeader();
      endHeader.ZipComment = m_zipHandler.ZipComment;

      foreach( StorageItem item in new List<StorageItem>( this.Items ) )
      {
        ItemHeader header = item as ItemHeader;

        // Discarded items and items with no bytes get no central header.
        if( header == null || item.State == StorageItemState.Discarded || item.Location.TotalSize == 0 )
          continue;

        ZipItemHandler itemHandler;

        if( !itemHandlers.TryGetValue( item, out itemHandler ) )
          itemHandler = new ZipItemHandler( m_zipHandler, header );

        // endHeader is passed to every call, and the code below reads its totals, directory offset
        // and Zip64 flag from it.
        itemHandler.WriteCentralHeader( ( contiguous || spannedStream.Storage == null ) ? this : spannedStream.Storage, stream, endHeader );
      }

      if( spannedStream != null && !contiguous )
      {
        // The ending records are not cut in two: they start the next disk when they do not fit.
        spannedStream.Lock( ( endHeader.Zip64Format ? Zip64EndHeaderSize + Zip64LocatorSize : 0 ) + EndHeaderSize + System.Text.Encoding.Default.GetByteCount( endHeader.ZipComment ) );
        // Reserving the space may move writing to another disk, whose number goes into the ending
        // records.
        diskNumber = spannedStream.DiskNumber;
      }

      endHeader.DiskNumber = diskNumber;

      // An empty archive has no central header to set the directory offset, so the directory is
      // placed where the ending records start.
      if( endHeader.CentralHeadersTotal == 0 )
      {
        endHeader.CentralDirectoryOffset = stream.Position;
        endHeader.CentralDiskNumber = diskNumber;
      }

      if( endHeader.Zip64Format )
      {
        Licenser.VerifyLicense( FeatureID.Zip64 );

        endHeader.Zip64EndHeaderDiskNumber = diskNumber;
        // The offset is the position on this disk where the Zip64 end record starts, written
        // before the ending header.
        endHeader.Zip64EndHeaderOffset = stream.Position;
        endHeader.WriteZip64EndHeader( stream );
      }

      endHeader.WriteToStream( stream );

      if( !contiguous )
      {
        // Writing may have added disks, so the handler learns the new last disk.
        m_zipHandler.SetLastDiskNumber( diskNumber );
        m_zipHandler.IsSplitOrSpanned = ( diskNumber > 0 );
      }

      // Truncating at the end of the ending header drops the leftover bytes of an older, longer
      // archive.
      if( contiguous && stream.CanSeek )
        stream.SetLength( stream.Position );

      stream.Flush();
    }

    #endregion Writing

    #region Split and spanned archives

    // The file of a disk: the zip file itself for the last disk, the part
    // named after the split name format for the others. The DiskRequired event
    // may name another file; without a name, a disk fails to be found.
    public override void DoChangeDisk( FileSystemEventsSession session, ref uint diskNumber, DiskRequiredReason reason, ref AbstractFile storageFile )
    {
      AbstractFile zipFile = m_zipHandler.MainFile;
      AbstractFile file = zipFile;
      DiskRequiredAction action = DiskRequiredAction.Continue;

      // The last disk is the zip file itself and needs no lookup.
      if( !this.HaveLastDiskNumber || diskNumber != this.LastDiskNumber )
      {
        // A disk being read is the part named the usual way when it is there; a
        // disk being written is the part named after the split name format.
        // Otherwise the caller inserts the disk or names its file.
        AbstractFile part = ZipStorage.GetSplitPart( zipFile, diskNumber );
        // Moving existing items reads from the old disks, so it follows the reading rule.
        bool reading = ( reason == DiskRequiredReason.Reading || reason == DiskRequiredReason.MovingExistingItems );

        // A part to read must already exist; a part to write needs a split name format. Otherwise
        // the file stays the zip file, and the action fails unless the event changes it.
        if( reading ? part.Exists : ( m_zipHandler.SplitNameFormat != SplitNameFormat.None ) )
          file = part;
        else
          action = DiskRequiredAction.Fail;
      }

      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
      {
        // The disk is shown one-based, and the checked casts throw on overflow rather than report
        // wrapped values.
        DiskRequiredEventArgs args = new DiskRequiredEventArgs( reason, file, checked( ( int )diskNumber + 1 ), checked( ( long )m_zipHandler.SplitSize ), action );

        zipSession.OnDiskRequired( args );

        // The event handler may name another file or change the action.
        file = args.ZipFile;
        action = args.Action;
      }

      if( action == DiskRequiredAction.Fail )
        throw new ZipIOException( "Disk " + ( diskNumber + 1 ).ToString() + " of the zip file is required.", zipFile );

      storageFile = file;
    }

    // PKZIP and WinZip name the parts before the last one like the zip file,
    // with the extensions .z01, .z02 and so on; the last part is the zip file.
    private static AbstractFile GetSplitPart( AbstractFile zipFile, uint diskNumber )
    {
      // For a zip file named data.zip, disk 0 gives data.z01 and disk 11 gives data.z12; from disk
      // 99 on, the format gives three digits, as in data.z100.
      string name = Path.GetFileNameWithoutExtension( zipFile.Name ) + ".z" + ( diskNumber + 1 ).ToString( "00" );

      return zipFile.ParentFolder.GetFile( name );
    }

    // The items of the other disks of a split archive learn the size of
    // their local header when they are read.
    protected override Stream OnReadStreamOpened( FileSystemEventsSession session, StorageItem item, Stream stream, object context )
    {
      StorageKey key = item.Location;

      // Items on the last disk got their header size in CompleteReadItems; those on other disks
      // are measured here.
      if( item is ItemHeader && this.HaveLastDiskNumber && key.DiskNumber != this.LastDiskNumber )
      {
        byte[] localHeader = new byte[ LocalHeaderSize ];

        int read = 0;
        int count;

        stream.Seek( key.Offset, SeekOrigin.Begin );

        // Read may return fewer bytes than asked for, so the loop keeps going until the header is
        // complete or the stream ends.
        while( read < LocalHeaderSize && ( count = stream.Read( localHeader, read, LocalHeaderSize - read ) ) > 0 )
          read += count;

        if( read != LocalHeaderSize || BitConverter.ToUInt32( localHeader, 0 ) != ItemHeader.LocalSignature )
          throw new InvalidZipStructureException( "The local header of the item '" + ItemHeader.UnfixFilename( ( ( ItemHeader )item ).FileName ) + "' could not be found.", m_zipHandler.LastZipFile );

        // The name and extra lengths lie at offsets 26 and 28 of the local header; a name of 8
        // bytes with no extra field gives 38.
        key.HeaderSize = LocalHeaderSize + BitConverter.ToUInt16( localHeader, 26 ) + BitConverter.ToUInt16( localHeader, 28 );
      }

      return stream;
    }

    // And when they are moved.
    protected override long OnMoveItemsSeekToData( FileSystemEventsSession session, Stream sourceStream, StorageItem item )
    {
      // The same check runs with no context, so a moved item gets its header size before the base
      // seeks to its data.
      this.OnReadStreamOpened( session, item, sourceStream, null );
      return base.OnMoveItemsSeekToData( session, sourceStream, item );
    }

    #endregion Split and spanned archives

    #region Building events

    public override void Update( FileSystemEventsSession session )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
      {
        // The totals are set before base.Update so progress can be reported against them.
        long itemCount = 0;
        long byteCount = 0;

        foreach( StorageItem item in this.Items )
        {
          if( item is ItemHeader && item.State != StorageItemState.Discarded )
          {
            itemCount++;
            byteCount += item.Location.TotalSize;
          }
        }

        // Every item of a slave storage is counted, whatever its type or state.
        foreach( Storage slave in this.Slaves )
        {
          foreach( StorageItem item in slave.Items )
          {
            itemCount++;
            byteCount += item.Location.TotalSize;
          }
        }

        zipSession.InitializeTotalItems( itemCount );
        zipSession.InitializeTotalBytes( byteCount );
      }

      base.Update( session );

      if( zipSession != null )
        zipSession.OnBuildingZipItemCompletion();
    }

    protected override void OnPreparingItemMove( FileSystemEventsSession session, StorageItem item, long itemSize, Stream destStream )
    {
      // Each item moved or updated starts its own byte total at zero.
      this.OnPreparingBuildingItem( session, itemSize );
    }

    protected override void OnMovingItem( FileSystemEventsSession session, long bytesWritten )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
        zipSession.OnBuildingZipByteProgression( bytesWritten );
    }

    protected override void OnItemMoved( FileSystemEventsSession session, StorageItem item, Stream destStream )
    {
      this.OnBuildingItemCompleted( session, item );
    }

    protected override void OnPrepartingItemUpdate( FileSystemEventsSession session, StorageItem item, long itemSize, Stream destStream )
    {
      this.OnPreparingBuildingItem( session, itemSize );
    }

    protected override void OnUpdatingItem( FileSystemEventsSession session, StorageItem item, long bytesWritten )
    {
      // An update reports its bytes the same way a move does.
      this.OnMovingItem( session, bytesWritten );
    }

    protected override void OnItemUpdated( FileSystemEventsSession session, StorageItem item, Stream destStream )
    {
      this.OnBuildingItemCompleted( session, item );
    }

    private void OnPreparingBuildingItem( FileSystemEventsSession session, long itemSize )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
      {
        zipSession.InitializeCurrentTotalBytes( itemSize );
        zipSession.OnBuildingZipByteProgression( 0 );
      }
    }

    private void OnBuildingItemCompleted( FileSystemEventsSession session, StorageItem item )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      // Prefix and spanning header items report no completion.
      if( zipSession == null || !( item is ItemHeader ) )
        return;

      zipSession.OnBuildingZipByteCompletion();

      if( zipSession.Events.WantsBuildingZipItemProgression )
        zipSession.OnBuildingZipItemProgression( this.GetFileSystemItem( item ) );
    }

    // The ZippedFile or ZippedFolder reported for an item of the archive.
    private FileSystemItem GetFileSystemItem( StorageItem item )
    {
      ItemHeader header = item as ItemHeader;

      // Items that are not ItemHeader, such as prefix items, have no file system item.
      if( header == null )
        return null;

      if( header.IsFolder )
        return new ZippedFolder( m_zipHandler, header.FullName );

      return new ZippedFile( m_zipHandler, header.FullName );
    }

    #endregion Building events

    // Signature and fixed fields of the records.
    private const int LocalHeaderSize = 30;
    private const int EndHeaderSize = 22;
    private const int Zip64LocatorSize = 20;
    private const int Zip64EndHeaderSize = 56;

    /// <summary>
    /// The same handler as the base's, typed as ZipHandler.
    /// </summary>
    private ZipHandler m_zipHandler;
  }
}
