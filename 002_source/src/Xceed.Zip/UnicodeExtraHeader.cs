/*
 * Reads and writes the Unicode extra field, which carries UTF-16 copies of an item's file name
 * and, in the central header, its comment. Read takes values only from the central header and
 * replaces FileName and FileComment. Write builds the field from the characters in the transient
 * data on each call.
 */
using System;
using System.IO;
using System.Text;

using Xceed.Utils.Exceptions;

namespace Xceed.Zip
{
  // The Xceed Unicode extra field ("NU", 0x554E): the file name, and in the
  // central header the file comment, in UTF-16, after the "NUCX" signature.
  //   local:   signature(4) nameLength(2) name
  //   central: signature(4) nameLength(2) commentLength(2) name comment
  // Lengths are counted in characters.
  internal class UnicodeExtraHeader : ExtraHeader
  {
    public const short HeaderSignature = 0x554E;

    /// <summary>
    /// Must match the first four bytes of the field's data, read little-endian, or Read throws.
    /// </summary>
    public const uint UnicodeSignature = 0x5843554E;

    public UnicodeExtraHeader()
      : base( HeaderSignature )
    {
    }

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

      // The arguments are checked before local header copies are skipped, so bad arguments throw
      // even for a local header.
      if( !fromCentralHeader )
        return false;

      // Unlike a version mismatch in the UTF-8 field, a wrong marker or a field under 8 bytes is
      // treated as a corrupt archive.
      if( size < 8 || BitConverter.ToUInt32( data, offset ) != UnicodeSignature )
        throw new InvalidZipStructureException( "The Unicode extra header's signature or size is invalid." );

      int nameLength = BitConverter.ToUInt16( data, offset + 4 );
      int commentLength = BitConverter.ToUInt16( data, offset + 6 );

      // Both lengths count 2-byte characters. For example, name 3 and comment 2 need 8 + 10 = 18
      // bytes. Extra trailing bytes are accepted.
      if( 8 + ( nameLength + commentLength ) * 2 > size )
        throw new InvalidZipStructureException( "The Unicode extra header's reported size is too small." );

      int position = offset + 8;

      // A zero length leaves the value already decoded from the header in place.
      if( nameLength > 0 )
      {
        string name = Encoding.Unicode.GetString( data, position, nameLength * 2 );
        position += nameLength * 2;

        header.FileName = ItemHeader.FixFilename( name );
      }

      if( commentLength > 0 )
        header.FileComment = Encoding.Unicode.GetString( data, position, commentLength * 2 );

      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      if( header == null )
        throw new ArgumentNullException( "header" );

      if( writer == null )
        throw new ArgumentNullException( "writer" );

      // Under the NonASCIIOnly policy the field is omitted when ContainsNonASCII reports false.
      if( header.UnicodeOnNonASCIIOnly && !transientData.ContainsNonASCII() )
        return 0;

      char[] name = transientData.FileNameArray;
      char[] comment = forCentralHeader ? transientData.FileCommentArray : new char[ 0 ];

      // The size counts the 4-byte marker, the 2-byte name length and 2 bytes per character. A
      // central header adds 2 bytes for the comment length. For example, a 5-character name with
      // no comment gives 18 in the central header and 16 in the local one.
      int dataSize = 6 + name.Length * 2;

      if( forCentralHeader )
        dataSize += 2 + comment.Length * 2;

      // A field too large for its 16-bit size is not written, and 0 is returned.
      if( dataSize > ushort.MaxValue )
        return 0;

      writer.Write( this.Signature );
      writer.Write( ( ushort )dataSize );
      writer.Write( UnicodeSignature );
      writer.Write( ( ushort )name.Length );

      if( forCentralHeader )
        writer.Write( ( ushort )comment.Length );

      // The comment length and the comment are written only for the central header, which matches
      // what Read expects there.
      writer.Write( Encoding.Unicode.GetBytes( name ) );

      if( forCentralHeader )
        writer.Write( Encoding.Unicode.GetBytes( comment ) );

      return ( short )( dataSize + 4 );
    }
  }
}
