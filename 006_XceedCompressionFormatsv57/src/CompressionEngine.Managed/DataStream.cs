using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// A view of a work buffer as bytes and as 16-bit values, the way bzip2 aliases its
  /// arrays (the block bytes and the quadrant share the same storage).
  /// </summary>
  internal abstract class DataStream
  {
    /// <summary>Reads the byte at the given byte index.</summary>
    internal abstract byte ReadByte( int index );

    /// <summary>Writes the byte at the given byte index.</summary>
    internal abstract void WriteByte( int index, byte value );

    /// <summary>Reads the 16-bit value at the given 16-bit index.</summary>
    internal abstract UInt16 ReadUInt16( int index );

    /// <summary>Writes the 16-bit value at the given 16-bit index.</summary>
    internal abstract void WriteUInt16( int index, UInt16 value );
  }
}
