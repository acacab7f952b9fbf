/*
 * Implements a single-byte Encoding in which each char yields exactly one byte and each byte
 * exactly one char, so every count equals its input count. Decoding keeps bytes below 0x80 as the
 * same char and looks up higher bytes in the 128-entry upper-half table at index b - 0x80.
 * Encoding reverses this through a dictionary built from that table when the type is initialized.
 * A shared instance is exposed through OEM437, and its fallback byte is shared by everyone using
 * it.
 */
using System;
using System.Collections.Generic;

namespace Xceed.Utils.Text
{
  // The IBM PC "Extended ASCII" code page 437, the encoding the zip format
  // specifies for names and comments when the language encoding flag is not set.
  // Characters that have no CP437 code are written as the fallback byte.
  internal class OEM437Encoding : System.Text.Encoding
  {
    public OEM437Encoding()
    {
    }

    public static OEM437Encoding OEM437
    {
      get
      {
        return mg_oem437;
      }
    }

    /// <summary>
    /// The byte written for any char of 0x80 or above that is not in the table; it defaults to
    /// 0x3F. Changing it on the shared OEM437 instance changes encoding for all users of that
    /// instance.
    /// </summary>
    public byte UnknownCharacterFallbackConversion
    {
      get
      {
        return m_unknownCharacterFallbackConversion;
      }
      set
      {
        m_unknownCharacterFallbackConversion = value;
      }
    }

    public override int CodePage
    {
      get
      {
        return 437;
      }
    }

    /// <summary>
    /// Always one byte per char, because unmapped chars become the fallback byte. A surrogate pair
    /// therefore yields two bytes.
    /// </summary>
    public override int GetByteCount( char[] chars, int index, int count )
    {
      CheckRange( chars, index, count );
      return count;
    }

    public override int GetBytes( char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex )
    {
      CheckRange( chars, charIndex, charCount );

      if( bytes == null )
        throw new ArgumentNullException( "bytes" );

      // The byte array needs room for charCount bytes from byteIndex; if it is too short, this
      // throws before anything is written.
      if( byteIndex < 0 || byteIndex + charCount > bytes.Length )
        throw new ArgumentException( "The byte array is too small.", "bytes" );

      byte fallback = m_unknownCharacterFallbackConversion;

      for( int i = 0; i < charCount; i++ )
      {
        char c = chars[ charIndex + i ];
        byte value;

        // Chars below 0x80 pass through unchanged, so ASCII text round-trips without a table
        // lookup.
        if( c < 0x80 )
          value = ( byte )c;
        else if( !mg_encodeMap.TryGetValue( c, out value ) )
          value = fallback;

        bytes[ byteIndex + i ] = value;
      }

      return charCount;
    }

    public override int GetCharCount( byte[] bytes, int index, int count )
    {
      CheckRange( bytes, index, count );
      return count;
    }

    public override int GetChars( byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex )
    {
      CheckRange( bytes, byteIndex, byteCount );

      if( chars == null )
        throw new ArgumentNullException( "chars" );

      if( charIndex < 0 || charIndex + byteCount > chars.Length )
        throw new ArgumentException( "The char array is too small.", "chars" );

      for( int i = 0; i < byteCount; i++ )
      {
        byte b = bytes[ byteIndex + i ];
        // Example: byte 0x85 reads mg_upperHalf[5]. Every byte value has a char, so decoding never
        // falls back.
        chars[ charIndex + i ] = ( b < 0x80 ) ? ( char )b : mg_upperHalf[ b - 0x80 ];
      }

      return byteCount;
    }

    public override int GetMaxByteCount( int charCount )
    {
      return charCount;
    }

    public override int GetMaxCharCount( int byteCount )
    {
      return byteCount;
    }

    /// <summary>
    /// Validates a slice for both directions. Example: index 3 and count 5 on a 6-element array
    /// exceed the length and throw.
    /// </summary>
    private static void CheckRange( Array array, int index, int count )
    {
      if( array == null )
        throw new ArgumentNullException( "array" );

      if( index < 0 || count < 0 || index + count > array.Length )
        throw new ArgumentOutOfRangeException( "index", index, "The index and count do not fit in the array." );
    }

    /// <summary>
    /// Each table index i is stored as byte 0x80 + i, so encoding a char from the table reverses
    /// the decoding lookup.
    /// </summary>
    private static Dictionary<char, byte> BuildEncodeMap()
    {
      Dictionary<char, byte> map = new Dictionary<char, byte>( 128 );

      for( int i = 0; i < mg_upperHalf.Length; i++ )
        map[ mg_upperHalf[ i ] ] = ( byte )( 0x80 + i );

      return map;
    }

    private static readonly char[] mg_upperHalf = new char[]
    {
      '\u00C7', '\u00FC', '\u00E9', '\u00E2', '\u00E4', '\u00E0', '\u00E5', '\u00E7',
      '\u00EA', '\u00EB', '\u00E8', '\u00EF', '\u00EE', '\u00EC', '\u00C4', '\u00C5',
      '\u00C9', '\u00E6', '\u00C6', '\u00F4', '\u00F6', '\u00F2', '\u00FB', '\u00F9',
      '\u00FF', '\u00D6', '\u00DC', '\u00A2', '\u00A3', '\u00A5', '\u20A7', '\u0192',
      '\u00E1', '\u00ED', '\u00F3', '\u00FA', '\u00F1', '\u00D1', '\u00AA', '\u00BA',
      '\u00BF', '\u2310', '\u00AC', '\u00BD', '\u00BC', '\u00A1', '\u00AB', '\u00BB',
      '\u2591', '\u2592', '\u2593', '\u2502', '\u2524', '\u2561', '\u2562', '\u2556',
      '\u2555', '\u2563', '\u2551', '\u2557', '\u255D', '\u255C', '\u255B', '\u2510',
      '\u2514', '\u2534', '\u252C', '\u251C', '\u2500', '\u253C', '\u255E', '\u255F',
      '\u255A', '\u2554', '\u2569', '\u2566', '\u2560', '\u2550', '\u256C', '\u2567',
      '\u2568', '\u2564', '\u2565', '\u2559', '\u2558', '\u2552', '\u2553', '\u256B',
      '\u256A', '\u2518', '\u250C', '\u2588', '\u2584', '\u258C', '\u2590', '\u2580',
      '\u03B1', '\u00DF', '\u0393', '\u03C0', '\u03A3', '\u03C3', '\u00B5', '\u03C4',
      '\u03A6', '\u0398', '\u03A9', '\u03B4', '\u221E', '\u03C6', '\u03B5', '\u2229',
      '\u2261', '\u00B1', '\u2265', '\u2264', '\u2320', '\u2321', '\u00F7', '\u2248',
      '\u00B0', '\u2219', '\u00B7', '\u221A', '\u207F', '\u00B2', '\u25A0', '\u00A0',    };

    /// <summary>
    /// Static initializers run in text order, and BuildEncodeMap reads mg_upperHalf, so this field
    /// must stay below that table.
    /// </summary>
    private static readonly Dictionary<char, byte> mg_encodeMap = BuildEncodeMap();
    private static readonly OEM437Encoding mg_oem437 = new OEM437Encoding();

    private byte m_unknownCharacterFallbackConversion = 0x3F;
  }
}
