/*
 * Reads and writes the Zip64 field that holds 64-bit sizes, the offset and the disk number when
 * the 32-bit or 16-bit header fields cannot. Read overwrites the saturated values on the
 * ItemHeader and sets HasZip64ExtraHeader. Write decides from the header's current values which
 * entries to emit, and writes nothing when none are needed.
 */
using System;
using System.IO;

using Xceed.Utils.Exceptions;

namespace Xceed.Zip
{
  // The Zip64 extended information extra field (0x0001). In a central header it
  // holds, in this order, the uncompressed size, the compressed size, the local
  // header offset and the disk number, each only when the matching header field
  // is saturated (0xFFFFFFFF, or 0xFFFF for the disk). In a local header it holds
  // both sizes. It is rebuilt from the item's values every time it is written.
  internal class Zip64ExtraHeader : ExtraHeader
  {
    public const short Zip64Signature = 0x0001;

    public Zip64ExtraHeader()
      : base( Zip64Signature )
    {
    }

    public override bool Volatile
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// One shared instance serves all items, because Read and Write work only on the given
    /// ItemHeader.
    /// </summary>
    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return this;
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      if( header == null )
        throw new ArgumentNullException( "header" );

      if( data == null )
        throw new ArgumentNullException( "data" );

      if( offset < 0 || offset > data.Length )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset is out of range." );

      if( size < 0 || offset + size > data.Length )
        ThrowException.ThrowArgumentOutOfRangeException( "size", size, "The size is out of range." );

      // A local header's values are only used when streaming.
      if( !fromCentralHeader && !header.Streaming )
        return false;

      int position = offset;
      int end = offset + size;

      // In a central header the uncompressed size is present only when saturated. A local field
      // always starts with it, so a local field under 8 bytes throws.
      if( header.UncompressedSize == uint.MaxValue || !fromCentralHeader )
      {
        if( position + 8 > end )
          throw new InvalidZipStructureException( "The Zip64 extra header's reported size is too small." );

        header.UncompressedSize = ReadSize( data, position );
        position += 8;
      }

      // In a local field the compressed size is read only when 8 more bytes remain. An 8-byte
      // local field therefore sets only the uncompressed size.
      if( header.CompressedSize == uint.MaxValue || ( !fromCentralHeader && position + 8 <= end ) )
      {
        if( position + 8 > end )
          throw new InvalidZipStructureException( "The Zip64 extra header's reported size is too small." );

        header.CompressedSize = ReadSize( data, position );
        position += 8;
      }

      if( fromCentralHeader )
      {
        if( header.LocalHeaderOffset == uint.MaxValue )
        {
          if( position + 8 > end )
            throw new InvalidZipStructureException( "The Zip64 extra header's reported size is too small." );

          header.LocalHeaderOffset = ReadSize( data, position );
          position += 8;
        }

        // The disk number is optional even when saturated. If fewer than 4 bytes remain, it stays
        // at 0xFFFF.
        if( header.LocalHeaderDisk == ushort.MaxValue && position + 4 <= end )
        {
          header.LocalHeaderDisk = BitConverter.ToUInt32( data, position );
          position += 4;
        }
      }

      // Write relies on this flag to keep emitting both sizes in the local header of an item that
      // already had the field.
      header.HasZip64ExtraHeader = true;

      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      if( header == null )
        throw new ArgumentNullException( "header" );

      if( writer == null )
        throw new ArgumentNullException( "writer" );

      // The test is greater-or-equal, so a value of exactly 0xFFFFFFFF also goes to Zip64. That
      // value would otherwise read back as a saturation marker.
      bool uncompressedSize = ( header.UncompressedSize >= uint.MaxValue );
      bool compressedSize = ( header.CompressedSize >= uint.MaxValue );
      bool offset = false;
      bool disk = false;

      if( forCentralHeader )
      {
        offset = ( header.LocalHeaderOffset >= uint.MaxValue );
        disk = ( header.LocalHeaderDisk >= ushort.MaxValue );
      }
      else if( uncompressedSize || compressedSize || header.HasZip64ExtraHeader )
      {
        uncompressedSize = true;
        compressedSize = true;
      }

      // For example, a central header whose only large value is an offset past 4 GB writes 8 bytes
      // of data and returns 12.
      short dataSize = 0;

      if( uncompressedSize )
        dataSize += 8;

      if( compressedSize )
        dataSize += 8;

      if( offset )
        dataSize += 8;

      if( disk )
        dataSize += 4;

      // When no value needs 64 bits the field is omitted, and the license is not checked.
      if( dataSize == 0 )
        return 0;

      // Only reached when the field will actually be written.
      Licenser.VerifyLicense( FeatureID.Zip64 );

      writer.Write( this.Signature );
      writer.Write( dataSize );

      // The checked casts make a negative size or offset throw OverflowException.
      if( uncompressedSize )
        writer.Write( checked( ( ulong )header.UncompressedSize ) );

      if( compressedSize )
        writer.Write( checked( ( ulong )header.CompressedSize ) );

      if( offset )
        writer.Write( checked( ( ulong )header.LocalHeaderOffset ) );

      if( disk )
        writer.Write( header.LocalHeaderDisk );

      return ( short )( dataSize + 4 );
    }

    private static long ReadSize( byte[] data, int position )
    {
      ulong value = BitConverter.ToUInt64( data, position );

      // Values above long.MaxValue cannot be held by the header's signed fields, so they are
      // rejected as a corrupt archive.
      if( value > long.MaxValue )
        throw new InvalidZipStructureException( "The Zip64 extra header contains a size that is too large." );

      return ( long )value;
    }
  }
}
