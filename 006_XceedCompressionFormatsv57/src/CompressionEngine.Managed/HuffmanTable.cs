/*
 * Builds Huffman codes for block compression. BZ2_hbMakeCodeLengths turns symbol frequencies into
 * code lengths no longer than maxLen. BZ2_hbAssignCodes turns those lengths into canonical codes,
 * and BZ2_hbCreateDecodeTables derives the limit, base and perm tables that decode the same
 * lengths. The length builder keeps a min-heap of node indices ordered by m_weight and records
 * tree links in m_parent; these instance arrays are reused on every call. Each weight packs a
 * frequency in its upper 24 bits and a subtree depth in its low 8 bits, so equal frequencies
 * favour the shallower subtree.
 */
using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// The Huffman code construction of bzip2 (huffman.c). An instance keeps the work arrays
  /// of the code length computation so that each block of a stream reuses them.
  /// </summary>
  internal class HuffmanTable
  {
    internal HuffmanTable()
    {
      // The heap is 1-based and slot 0 holds sentinel node 0, hence the two extra slots.
      m_heap = new Int32[ BZLib.BZConstants.BZ_MAX_ALPHA_SIZE + 2 ];
      // Holds up to alphaSize leaves plus alphaSize - 1 merged nodes, numbered from 1.
      m_weight = new Int32[ BZLib.BZConstants.BZ_MAX_ALPHA_SIZE * 2 ];
      m_parent = new Int32[ BZLib.BZConstants.BZ_MAX_ALPHA_SIZE * 2 ];
    }

    private static Int32 WEIGHTOF( Int32 zz0 )
    {
      return ( Int32 )( ( UInt32 )zz0 & 0xffffff00 );
    }

    private static Int32 DEPTHOF( Int32 zz1 )
    {
      return zz1 & 0x000000ff;
    }

    private static Int32 MYMAX( Int32 zz2, Int32 zz3 )
    {
      return ( zz2 > zz3 ) ? zz2 : zz3;
    }

    private static Int32 ADDWEIGHTS( Int32 zw1, Int32 zw2 )
    {
      // Example: (5 << 8) | 0 and (3 << 8) | 2 combine to (8 << 8) | 3.
      return ( WEIGHTOF( zw1 ) + WEIGHTOF( zw2 ) ) | ( 1 + MYMAX( DEPTHOF( zw1 ), DEPTHOF( zw2 ) ) );
    }

    private void UPHEAP( Int32 z )
    {
      Int32 zz = z;
      Int32 tmp = m_heap[ zz ];

      // Sentinel node 0 has weight 0 and every real weight is at least 1 << 8, so the loop always
      // stops by slot 1.
      while( m_weight[ tmp ] < m_weight[ m_heap[ zz >> 1 ] ] )
      {
        m_heap[ zz ] = m_heap[ zz >> 1 ];
        zz >>= 1;
      }

      m_heap[ zz ] = tmp;
    }

    private void DOWNHEAP( Int32 z, Int32 nHeap )
    {
      Int32 zz = z;
      Int32 tmp = m_heap[ zz ];

      while( true )
      {
        Int32 yy = zz << 1;

        if( yy > nHeap )
          break;

        // Of two children, the lighter one is swapped up.
        if( yy < nHeap && m_weight[ m_heap[ yy + 1 ] ] < m_weight[ m_heap[ yy ] ] )
          yy++;

        if( m_weight[ tmp ] < m_weight[ m_heap[ yy ] ] )
          break;

        m_heap[ zz ] = m_heap[ yy ];
        zz = yy;
      }

      m_heap[ zz ] = tmp;
    }

    /// <summary>
    /// Computes the code lengths of the alphaSize symbols from their frequencies, no length
    /// exceeding maxLen.
    /// </summary>
    internal void BZ2_hbMakeCodeLengths( byte[] len, Int32[] freq, Int32 alphaSize, Int32 maxLen )
    {
      Int32 nNodes, nHeap, n1, n2, i, j, k;
      bool tooLong;

      for( i = 0; i < alphaSize; i++ )
      {
        // A zero frequency counts as 1, so every symbol still gets a code length.
        m_weight[ i + 1 ] = ( freq[ i ] == 0 ? 1 : freq[ i ] ) << 8;
      }

      while( true )
      {
        nNodes = alphaSize;
        nHeap = 0;

        m_heap[ 0 ] = 0;
        m_weight[ 0 ] = 0;
        // -2 marks the sentinel and -1 marks a node with no parent yet, which ends the depth walk
        // below.
        m_parent[ 0 ] = -2;

        for( i = 1; i <= alphaSize; i++ )
        {
          m_parent[ i ] = -1;
          nHeap++;
          m_heap[ nHeap ] = i;
          UPHEAP( nHeap );
        }

        BZLibCommon.AssertH( nHeap < ( BZLib.BZConstants.BZ_MAX_ALPHA_SIZE + 2 ), 2001 );

        while( nHeap > 1 )
        {
          n1 = m_heap[ 1 ];
          m_heap[ 1 ] = m_heap[ nHeap ];
          nHeap--;
          DOWNHEAP( 1, nHeap );

          n2 = m_heap[ 1 ];
          m_heap[ 1 ] = m_heap[ nHeap ];
          nHeap--;
          DOWNHEAP( 1, nHeap );

          nNodes++;
          // The two lightest nodes become children of a new node that goes back on the heap.
          m_parent[ n1 ] = m_parent[ n2 ] = nNodes;
          m_weight[ nNodes ] = ADDWEIGHTS( m_weight[ n1 ], m_weight[ n2 ] );
          m_parent[ nNodes ] = -1;
          nHeap++;
          m_heap[ nHeap ] = nNodes;
          UPHEAP( nHeap );
        }

        BZLibCommon.AssertH( nNodes < ( BZLib.BZConstants.BZ_MAX_ALPHA_SIZE * 2 ), 2002 );

        tooLong = false;

        for( i = 1; i <= alphaSize; i++ )
        {
          j = 0;
          k = i;

          // The length of a symbol is the number of parent links from its leaf up to the root.
          while( m_parent[ k ] >= 0 )
          {
            k = m_parent[ k ];
            j++;
          }

          len[ i - 1 ] = ( byte )j;

          if( j > maxLen )
            tooLong = true;
        }

        if( !tooLong )
          break;

        // Flatten the frequencies and try again.
        for( i = 1; i <= alphaSize; i++ )
        {
          // Halving narrows the spread of frequencies: 10 becomes 6 and 1 stays 1. This gives a
          // shallower tree, and the loop repeats until no length exceeds maxLen.
          j = m_weight[ i ] >> 8;
          j = 1 + ( j / 2 );
          m_weight[ i ] = j << 8;
        }
      }
    }

    /// <summary>
    /// Assigns the canonical codes of the given code lengths.
    /// </summary>
    internal void BZ2_hbAssignCodes( Int32[] code, byte[] length, Int32 minLen, Int32 maxLen, Int32 alphaSize )
    {
      Int32 vec = 0;

      for( Int32 n = minLen; n <= maxLen; n++ )
      {
        for( Int32 i = 0; i < alphaSize; i++ )
        {
          if( length[ i ] == n )
          {
            code[ i ] = vec;
            vec++;
          }
        }

        // Example: lengths {2, 1, 2} with minLen 1 give symbol 1 code 0, then vec becomes 2, so
        // symbols 0 and 2 get codes 2 and 3.
        vec <<= 1;
      }
    }

    /// <summary>
    /// Creates the limit, base and perm tables the decoder uses for the given code lengths.
    /// </summary>
    internal static void BZ2_hbCreateDecodeTables( Int32[] limit, Int32[] m_base, Int32[] perm, byte[] length, Int32 minLen, Int32 maxLen, Int32 alphaSize )
    {
      Int32 pp, i, j, vec;

      pp = 0;
      for( i = minLen; i <= maxLen; i++ )
      {
        for( j = 0; j < alphaSize; j++ )
        {
          if( length[ j ] == i )
          {
            perm[ pp ] = j;
            pp++;
          }
        }
      }

      for( i = 0; i < BZLib.BZConstants.BZ_MAX_CODE_LEN; i++ )
        m_base[ i ] = 0;

      // Counts are stored one slot up, so after the prefix sum m_base[i] is the number of symbols
      // shorter than i.
      for( i = 0; i < alphaSize; i++ )
        m_base[ length[ i ] + 1 ]++;

      for( i = 1; i < BZLib.BZConstants.BZ_MAX_CODE_LEN; i++ )
        m_base[ i ] += m_base[ i - 1 ];

      for( i = 0; i < BZLib.BZConstants.BZ_MAX_CODE_LEN; i++ )
        limit[ i ] = 0;

      vec = 0;

      for( i = minLen; i <= maxLen; i++ )
      {
        vec += ( m_base[ i + 1 ] - m_base[ i ] );
        // limit[i] is the largest code value of length i.
        limit[ i ] = vec - 1;
        vec <<= 1;
      }

      for( i = minLen + 1; i <= maxLen; i++ )
        m_base[ i ] = ( ( limit[ i - 1 ] + 1 ) << 1 ) - m_base[ i ];
    }

    private Int32[] m_heap;
    private Int32[] m_weight;
    private Int32[] m_parent;
  }
}
