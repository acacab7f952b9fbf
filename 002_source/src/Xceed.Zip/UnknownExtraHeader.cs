/*
 * Keeps the raw bytes of an extra field whose signature has no dedicated reader, so that the field
 * can be copied back when the item's header is written again.
 */
using System;
using System.IO;

using Xceed.Utils.Exceptions;

namespace Xceed.Zip
{
  // An extra field this library does not interpret. Its data is kept as read
  // and written back unchanged.
  internal class UnknownExtraHeader : ExtraHeader
  {
    public UnknownExtraHeader( short signature )
      : base( signature )
    {
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      // Each item gets its own instance, because every instance holds the bytes of one field.
      return new UnknownExtraHeader( this.Signature );
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      if( data == null )
        throw new ArgumentNullException( "data" );

      if( offset < 0 || offset > data.Length )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset is out of range." );

      if( size < 0 || offset + size > data.Length )
        ThrowException.ThrowArgumentOutOfRangeException( "size", size, "The size is out of range." );

      // The bytes are copied out of the caller's buffer, and both local and central fields are
      // accepted whatever fromCentralHeader says.
      m_data = new byte[ size ];
      Array.Copy( data, offset, m_data, 0, size );

      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      if( writer == null )
        throw new ArgumentNullException( "writer" );

      writer.Write( this.Signature );
      writer.Write( ( ushort )m_data.Length );
      writer.Write( m_data );

      // The field is written first, then checked: more than 32763 data bytes makes the returned
      // size overflow a short, which throws OverflowException.
      return checked( ( short )( m_data.Length + 4 ) );
    }

    /// <summary>
    /// Stays empty until Read, so an unread instance writes a 4-byte field with no data.
    /// </summary>
    private byte[] m_data = new byte[ 0 ];
  }
}
