/*
 * Computes the bzip2 block and stream checksums: a 256-entry table built once by CreateTable, a
 * start value of all ones, one table step per byte in BZ_UPDATE_CRC and a final inversion.
 */
using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// The CRC of bzip2: CRC-32 with the polynomial 0x04C11DB7, most significant bit first.
  /// </summary>
  internal static class CRCTable
  {
    internal static readonly UInt32[] BZ2_crc32Table = CreateTable();

    internal static void BZ_INITIALISE_CRC( ref UInt32 crcVar )
    {
      crcVar = 0xffffffff;
    }

    internal static void BZ_FINALISE_CRC( ref UInt32 crcVar )
    {
      crcVar = ~crcVar;
    }

    internal static void BZ_UPDATE_CRC( ref UInt32 crcVar, byte cha )
    {
      // The top 8 bits of the running value, XORed with the byte, pick the table entry, and the
      // remaining bits shift up by 8.
      crcVar = ( crcVar << 8 ) ^ BZ2_crc32Table[ ( crcVar >> 24 ) ^ cha ];
    }

    private static UInt32[] CreateTable()
    {
      UInt32[] table = new UInt32[ 256 ];

      for( UInt32 i = 0; i < 256; i++ )
      {
        UInt32 c = i << 24;

        for( int k = 0; k < 8; k++ )
        {
          c = ( ( c & 0x80000000 ) != 0 ) ? ( ( c << 1 ) ^ 0x04c11db7 ) : ( c << 1 );
        }

        table[ i ] = c;
      }

      return table;
    }
  }
}
