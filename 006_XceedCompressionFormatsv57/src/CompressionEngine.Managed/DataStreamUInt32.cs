using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// A DataStream over an array of 32-bit values: byte n is byte (n mod 4) of the value n / 4
  /// and 16-bit value n is half (n mod 2) of the value n / 2, lowest first.
  /// </summary>
  internal sealed class DataStreamUInt32 : DataStream
  {
    internal DataStreamUInt32( ref UInt32[] data )
    {
      m_data = data;
    }

    internal override byte ReadByte( int index )
    {
      // Index 6 reads word 1 shifted right by 16, which is its third byte. The cast keeps only the
      // low 8 bits.
      return ( byte )( m_data[ index >> 2 ] >> ( ( index & 3 ) << 3 ) );
    }

    internal override void WriteByte( int index, byte value )
    {
      int shift = ( index & 3 ) << 3;

      // Only the target byte is cleared before the OR, so the other three bytes of the word keep
      // their values.
      m_data[ index >> 2 ] = ( m_data[ index >> 2 ] & ~( 0xFFu << shift ) ) | ( ( UInt32 )value << shift );
    }

    internal override UInt16 ReadUInt16( int index )
    {
      return ( UInt16 )( m_data[ index >> 1 ] >> ( ( index & 1 ) << 4 ) );
    }

    internal override void WriteUInt16( int index, UInt16 value )
    {
      int shift = ( index & 1 ) << 4;

      m_data[ index >> 1 ] = ( m_data[ index >> 1 ] & ~( 0xFFFFu << shift ) ) | ( ( UInt32 )value << shift );
    }

    private UInt32[] m_data;
  }
}
