/*
 * Reads and writes the Unicode Path extra field of an item. Read sets the item's FileName from the
 * UTF-8 copy, and only from the central header. Write emits the UTF-8 copy together with the
 * CRC-32 of the raw stored name, so a later reader can tell whether the two still agree.
 */
using System;
using System.IO;
using System.Text;

using Xceed.Utils.Exceptions;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  // The Info-ZIP Unicode Path extra field ("up", 0x7075): version 1, the CRC-32
  // of the name as stored in the header, then the name in UTF-8. The UTF-8 name
  // is used only while the stored name still matches the CRC-32.
  internal class UTF8FilenameExtraHeader : ExtraHeader
  {
    public const short UTF8FilenameSignature = 0x7075;

    public UTF8FilenameExtraHeader()
      : base( UTF8FilenameSignature )
    {
    }

    /// <summary>
    /// The same instance serves every item, because Read writes into the given ItemHeader and keeps
    /// no per-item data.
    /// </summary>
    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return this;
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      // Local header copies are skipped by returning false before any argument is checked.
      if( !fromCentralHeader )
        return false;

      if( header == null )
        throw new ArgumentNullException( "header" );

      if( data == null )
        throw new ArgumentNullException( "data" );

      if( offset < 0 || offset > data.Length )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset is out of range." );

      if( size < 0 || offset + size > data.Length )
        ThrowException.ThrowArgumentOutOfRangeException( "size", size, "The size is out of range." );

      // Fewer than 5 bytes cannot hold the version byte and the 4-byte CRC-32.
      if( size < 5 )
        throw new InvalidZipStructureException( "The Info-Zip Unicode path extra header's reported size is too small." );

      // Any version other than 1 is left unread, and FileName stays as decoded from the header.
      if( data[ offset ] != 1 )
        return false;

      uint nameCrc32 = BitConverter.ToUInt32( data, offset + 1 );
      // A null raw name is checked as zero bytes, so it matches only a field storing the CRC-32 of
      // an empty input.
      byte[] rawFileName = ( transientData.RawFileName == null ) ? new byte[ 0 ] : transientData.RawFileName;

      if( ( uint )ChecksumStream.CalculateCrc32( rawFileName, 0, rawFileName.Length, 0 ) != nameCrc32 )
        return false;

      // A field of exactly 5 bytes passes the CRC check but carries no name, so FileName is left
      // unchanged while true is still returned.
      if( size > 5 )
      {
        string name = Encoding.UTF8.GetString( data, offset + 5, size - 5 );
        header.FileName = ItemHeader.FixFilename( name );
      }

      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      if( header == null )
        throw new ArgumentNullException( "header" );

      if( writer == null )
        throw new ArgumentNullException( "writer" );

      // Under the NonASCIIOnly policy an all-ASCII name gets no field, and 0 bytes are reported.
      if( header.UnicodeOnNonASCIIOnly && !transientData.FileNameContainsNonASCII )
        return 0;

      if( transientData.RawFileName == null )
        throw new InvalidOperationException( "ItemHeader for \"" + header.FileName + "\" didn't provide a raw file name to UTF8FilenameExtraHeader.Write()." );

      byte[] name = Encoding.UTF8.GetBytes( transientData.FileNameArray );
      // The size counts the version byte, the CRC-32 and the name bytes. For example, a 6-byte
      // UTF-8 name gives 11 bytes of data, and Write returns 15.
      int dataSize = 5 + name.Length;

      // A name too long for the field is not written at all, and 0 is returned.
      if( dataSize > short.MaxValue )
        return 0;

      writer.Write( this.Signature );
      writer.Write( ( ushort )dataSize );
      writer.Write( ( byte )1 );
      writer.Write( ( uint )ChecksumStream.CalculateCrc32( transientData.RawFileName, 0, transientData.RawFileName.Length, 0 ) );
      writer.Write( name );

      return ( short )( dataSize + 4 );
    }
  }
}
