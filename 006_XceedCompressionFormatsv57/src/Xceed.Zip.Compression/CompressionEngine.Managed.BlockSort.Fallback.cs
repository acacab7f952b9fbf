using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
  // The fallback sort of bzip2 (blocksort.c), for small or very repetitive blocks: an
  // "exponential radix sort" refining the buckets by doubling the sorted depth, after
  // Manber and Myers' suffix array construction.
  internal static partial class BlockSort
  {
    private static void fallbackSimpleSort( UInt32[] fmap, UInt32[] eclass, Int32 lo, Int32 hi )
    {
      Int32 i, j;
      UInt32 tmp, ec_tmp;

      if( lo == hi )
        return;

      if( hi - lo > 3 )
      {
        for( i = hi - 4; i >= lo; i-- )
        {
          tmp = fmap[ i ];
          ec_tmp = eclass[ tmp ];

          for( j = i + 4; j <= hi && ec_tmp > eclass[ fmap[ j ] ]; j += 4 )
            fmap[ j - 4 ] = fmap[ j ];

          fmap[ j - 4 ] = tmp;
        }
      }

      for( i = hi - 1; i >= lo; i-- )
      {
        tmp = fmap[ i ];
        ec_tmp = eclass[ tmp ];

        for( j = i + 1; j <= hi && ec_tmp > eclass[ fmap[ j ] ]; j++ )
          fmap[ j - 1 ] = fmap[ j ];

        fmap[ j - 1 ] = tmp;
      }
    }

    private static void fallbackQSort3( UInt32[] fmap, UInt32[] eclass, Int32 loSt, Int32 hiSt )
    {
      Int32 unLo, unHi, ltLo, gtHi, n, m;
      Int32 sp, lo = 0, hi = 0;
      UInt32 med, r, r3;
      Int32[] stackLo = new Int32[ FALLBACK_QSORT_STACK_SIZE ];
      Int32[] stackHi = new Int32[ FALLBACK_QSORT_STACK_SIZE ];

      r = 0;

      sp = 0;
      fpush( loSt, hiSt, ref sp, ref stackLo, ref stackHi );

      while( sp > 0 )
      {
        BZLibCommon.AssertH( sp < FALLBACK_QSORT_STACK_SIZE - 1, 1004 );

        fpop( ref lo, ref hi, ref sp, ref stackLo, ref stackHi );

        if( hi - lo < FALLBACK_QSORT_SMALL_THRESH )
        {
          fallbackSimpleSort( fmap, eclass, lo, hi );
          continue;
        }

        // Random partitioning. Median of 3 sometimes fails to avoid bad cases. Median of 9
        // seems to help but looks rather expensive. This too seems to work but is cheaper.
        // Guidance for the magic constants 7621 and 32768 is taken from Sedgewick's
        // algorithms book, chapter 35.
        r = ( ( r * 7621 ) + 1 ) % 32768;
        r3 = r % 3;

        if( r3 == 0 )
          med = eclass[ fmap[ lo ] ];
        else if( r3 == 1 )
          med = eclass[ fmap[ ( lo + hi ) >> 1 ] ];
        else
          med = eclass[ fmap[ hi ] ];

        unLo = ltLo = lo;
        unHi = gtHi = hi;

        while( true )
        {
          while( true )
          {
            if( unLo > unHi )
              break;

            n = ( Int32 )eclass[ fmap[ unLo ] ] - ( Int32 )med;

            if( n == 0 )
            {
              fswap( ref fmap[ unLo ], ref fmap[ ltLo ] );
              ltLo++;
              unLo++;
              continue;
            }

            if( n > 0 )
              break;

            unLo++;
          }

          while( true )
          {
            if( unLo > unHi )
              break;

            n = ( Int32 )eclass[ fmap[ unHi ] ] - ( Int32 )med;

            if( n == 0 )
            {
              fswap( ref fmap[ unHi ], ref fmap[ gtHi ] );
              gtHi--;
              unHi--;
              continue;
            }

            if( n < 0 )
              break;

            unHi--;
          }

          if( unLo > unHi )
            break;

          fswap( ref fmap[ unLo ], ref fmap[ unHi ] );
          unLo++;
          unHi--;
        }

        BZLibCommon.AssertD( unHi == unLo - 1, "fallbackQSort3(2)" );

        if( gtHi < ltLo )
          continue;

        n = fmin( ltLo - lo, unLo - ltLo );
        fvswap( lo, unLo - n, n, ref fmap );
        m = fmin( hi - gtHi, gtHi - unHi );
        fvswap( unLo, hi - m + 1, m, ref fmap );

        n = lo + unLo - ltLo - 1;
        m = hi - ( gtHi - unHi ) + 1;

        if( n - lo > hi - m )
        {
          fpush( lo, n, ref sp, ref stackLo, ref stackHi );
          fpush( m, hi, ref sp, ref stackLo, ref stackHi );
        }
        else
        {
          fpush( m, hi, ref sp, ref stackLo, ref stackHi );
          fpush( lo, n, ref sp, ref stackLo, ref stackHi );
        }
      }
    }

    /// <summary>
    /// Sorts the rotations of the nblock bytes held in eclass (as bytes) into fmap. eclass
    /// and bhtab are work space; the block bytes are restored in eclass at the end.
    /// </summary>
    internal static void fallbackSort( ref UInt32[] fmap, ref UInt32[] eclass, ref UInt32[] bhtab, Int32 nblock, Int32 verb )
    {
      Int32[] ftab = new Int32[ 257 ];
      Int32[] ftabCopy = new Int32[ 256 ];
      Int32 H, i, j, k, l, r, cc, cc1;
      Int32 nNotDone;
      Int32 nBhtab;
      DataStream eclass8 = new DataStreamUInt32( ref eclass );

      // Initial 1-char radix sort to generate initial fmap and initial BH bits.
      if( verb >= 4 )
        BZLibCommon.VPrintf( "        bucket sorting ..." );

      for( i = 0; i < 257; i++ )
        ftab[ i ] = 0;
      for( i = 0; i < nblock; i++ )
        ftab[ eclass8.ReadByte( i ) ]++;
      for( i = 0; i < 256; i++ )
        ftabCopy[ i ] = ftab[ i ];
      for( i = 1; i < 257; i++ )
        ftab[ i ] += ftab[ i - 1 ];

      for( i = 0; i < nblock; i++ )
      {
        j = eclass8.ReadByte( i );
        k = ftab[ j ] - 1;
        ftab[ j ] = k;
        fmap[ k ] = ( UInt32 )i;
      }

      nBhtab = 2 + ( nblock / 32 );
      for( i = 0; i < nBhtab; i++ )
        bhtab[ i ] = 0;
      for( i = 0; i < 256; i++ )
        SET_BH( ftab[ i ], ref bhtab );

      // Inductively refine the buckets.

      // set sentinel bits for block-end detection
      for( i = 0; i < 32; i++ )
      {
        SET_BH( nblock + 2 * i, ref bhtab );
        CLEAR_BH( nblock + 2 * i + 1, ref bhtab );
      }

      // the log(N) loop
      H = 1;

      while( true )
      {
        if( verb >= 4 )
          BZLibCommon.VPrintf( "        depth {0,6} has ", H );

        j = 0;

        for( i = 0; i < nblock; i++ )
        {
          if( ISSET_BH( i, ref bhtab ) )
            j = i;

          k = ( Int32 )fmap[ i ] - H;
          if( k < 0 )
            k += nblock;

          eclass[ k ] = ( UInt32 )j;
        }

        nNotDone = 0;
        r = -1;

        while( true )
        {
          // find the next non-singleton bucket
          k = r + 1;

          while( ISSET_BH( k, ref bhtab ) && UNALIGNED_BH( k ) )
            k++;

          if( ISSET_BH( k, ref bhtab ) )
          {
            while( WORD_BH( k, ref bhtab ) == 0xffffffff )
              k += 32;

            while( ISSET_BH( k, ref bhtab ) )
              k++;
          }

          l = k - 1;

          if( l >= nblock )
            break;

          while( !ISSET_BH( k, ref bhtab ) && UNALIGNED_BH( k ) )
            k++;

          if( !ISSET_BH( k, ref bhtab ) )
          {
            while( WORD_BH( k, ref bhtab ) == 0x00000000 )
              k += 32;

            while( !ISSET_BH( k, ref bhtab ) )
              k++;
          }

          r = k - 1;

          if( r >= nblock )
            break;

          // now [l, r] bracket current bucket
          if( r > l )
          {
            nNotDone += ( r - l + 1 );
            fallbackQSort3( fmap, eclass, l, r );

            // scan bucket and generate header bits
            cc = -1;

            for( i = l; i <= r; i++ )
            {
              cc1 = ( Int32 )eclass[ fmap[ i ] ];

              if( cc != cc1 )
              {
                SET_BH( i, ref bhtab );
                cc = cc1;
              }
            }
          }
        }

        if( verb >= 4 )
          BZLibCommon.VPrintf( "{0,6} unresolved strings", nNotDone );

        H *= 2;

        if( H > nblock || nNotDone == 0 )
          break;
      }

      // Reconstruct the original block in eclass8 [0 .. nblock-1], since the previous phase destroyed it.
      if( verb >= 4 )
        BZLibCommon.VPrintf( "        reconstructing block ..." );

      j = 0;

      for( i = 0; i < nblock; i++ )
      {
        while( ftabCopy[ j ] == 0 )
          j++;

        ftabCopy[ j ]--;
        eclass8.WriteByte( ( Int32 )fmap[ i ], ( byte )j );
      }

      BZLibCommon.AssertH( j < 256, 1005 );
    }
  }
}
