/*
 * Decodes bzip2 blocks from a bit stream as a resumable state machine. BZ2_decompress restores its
 * locals from the save_ fields, enters the switch at the case named by s.state, and falls through
 * the header, mapping table, selectors, Huffman code lengths and MTF and run symbols, setting
 * s.state before each read. Whenever GET_BITS runs out of input it jumps to save_state_and_return,
 * which stores the locals back so the next call resumes at the same read. When a block's symbols
 * end, it builds the inverse transform in tt or in ll16/ll4 and returns BZ_OK in state
 * BZ_X_OUTPUT; the end marker leads to BZ_STREAM_END. BeginMtfVal switches coding tables every
 * BZ_G_SIZE symbols.
 */
using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// The block decoder of bzip2 (decompress.c). It reads as far as the input given goes,
  /// keeping its place in DState (state and the save_ fields) to go on with the next input.
  /// A stream with a small signature (BWT) has no "BZh" signature and no CRCs.
  /// </summary>
  internal static class Decompress
  {
    /// <summary>
    /// Inverse of the encoder's map: seqToUnseq lists the byte values in use in increasing order,
    /// so a symbol's rank gives back its byte.
    /// </summary>
    private static void makeMaps_d( BZLib.DState s )
    {
      s.nInUse = 0;

      for( Int32 i = 0; i < 256; i++ )
      {
        if( s.inUse[ i ] )
        {
          s.seqToUnseq[ s.nInUse ] = ( byte )i;
          s.nInUse++;
        }
      }
    }

    // Takes n bits from the input; false when the input runs out first (nothing is taken then).
    private static bool GET_BITS( BZLib.DState s, Int32 n, out Int32 v )
    {
      // Bits come from the top of the bsLive unread bits held at the bottom of bsBuff, loading one
      // input byte at a time. With bsLive = 3 and n = 5, one byte is loaded, making 11 bits, and v
      // is bits 10 to 6. Bytes loaded before the input ran out stay in bsBuff for the next call.
      BZLib.bz_stream strm = s.strm;

      while( true )
      {
        if( s.bsLive >= n )
        {
          v = ( Int32 )( ( s.bsBuff >> ( s.bsLive - n ) ) & ( ( 1u << n ) - 1 ) );
          s.bsLive -= n;
          return true;
        }

        if( strm.avail_in == 0 )
        {
          v = 0;
          return false;
        }

        s.bsBuff = ( s.bsBuff << 8 ) | strm.next_in[ strm.next_in_index ];
        s.bsLive += 8;
        strm.next_in_index++;
        strm.avail_in--;
        strm.total_in++;
      }
    }

    internal static BZLib.BZReturnValue BZ2_decompress( ref BZLib.DState s )
    {
      Int32 uc;
      BZLib.BZReturnValue retVal;
      Int32 minLen, maxLen;

      // stuff that needs to be saved/restored
      Int32 i, j, t, alphaSize, nGroups, nSelectors, EOB, groupNo, groupPos, nextSym, nblockMAX, nblock, es, N;
      Int32 curr, zt, zn, zvec, zj, gSel, gMinlen;
      Int32[] gLimit, gBase, gPerm;

      // The tables are allocated on the first call only and reused for every block after it.
      if( s.unzftab == null )
      {
        s.unzftab = new Int32[ 256 ];
        s.cftab = new Int32[ 257 ];
        s.cftabCopy = new Int32[ 257 ];
        s.len = new byte[ BZLib.BZConstants.BZ_N_GROUPS ][];
        s.limit = new Int32[ BZLib.BZConstants.BZ_N_GROUPS ][];
        s.perm = new Int32[ BZLib.BZConstants.BZ_N_GROUPS ][];

        for( t = 0; t < BZLib.BZConstants.BZ_N_GROUPS; t++ )
        {
          s.len[ t ] = new byte[ BZLib.BZConstants.BZ_MAX_ALPHA_SIZE ];
          s.limit[ t ] = new Int32[ BZLib.BZConstants.BZ_MAX_ALPHA_SIZE ];
          s.m_base[ t ] = new Int32[ BZLib.BZConstants.BZ_MAX_ALPHA_SIZE ];
          s.perm[ t ] = new Int32[ BZLib.BZConstants.BZ_MAX_ALPHA_SIZE ];
        }
      }

      // A stream starting afresh clears the save area; every later call, including one that
      // resumes mid-block, restores the locals from it.
      if( s.state == BZLib.BZDecompressionState.BZ_X_MAGIC_1 )
      {
        // initialise the save area
        s.save_i = 0;
        s.save_j = 0;
        s.save_t = 0;
        s.save_alphaSize = 0;
        s.save_nGroups = 0;
        s.save_nSelectors = 0;
        s.save_EOB = 0;
        s.save_groupNo = 0;
        s.save_groupPos = 0;
        s.save_nextSym = 0;
        s.save_nblockMAX = 0;
        s.save_nblock = 0;
        s.save_es = 0;
        s.save_N = 0;
        s.save_curr = 0;
        s.save_zt = 0;
        s.save_zn = 0;
        s.save_zvec = 0;
        s.save_zj = 0;
        s.save_gSel = 0;
        s.save_gMinlen = 0;
        s.save_gLimit = null;
        s.save_gBase = null;
        s.save_gPerm = null;
      }

      // restore from the save area
      i = s.save_i;
      // Each local restored here must also be written back in save_state_and_return, or its value
      // is lost when the input runs out mid-read.
      j = s.save_j;
      t = s.save_t;
      alphaSize = s.save_alphaSize;
      nGroups = s.save_nGroups;
      nSelectors = s.save_nSelectors;
      EOB = s.save_EOB;
      groupNo = s.save_groupNo;
      groupPos = s.save_groupPos;
      nextSym = s.save_nextSym;
      nblockMAX = s.save_nblockMAX;
      nblock = s.save_nblock;
      es = s.save_es;
      N = s.save_N;
      curr = s.save_curr;
      zt = s.save_zt;
      zn = s.save_zn;
      zvec = s.save_zvec;
      zj = s.save_zj;
      gSel = s.save_gSel;
      gMinlen = s.save_gMinlen;
      gLimit = s.save_gLimit;
      gBase = s.save_gBase;
      gPerm = s.save_gPerm;

      retVal = BZLib.BZReturnValue.BZ_OK;

      // Each case reads what its state names and sets s.state before jumping on, so a failed
      // GET_BITS returns with the state of the read that failed and the next call retries it.
      switch( s.state )
      {
        case BZLib.BZDecompressionState.BZ_X_MAGIC_1:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 'B' ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR_MAGIC; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_MAGIC_2;
          goto case BZLib.BZDecompressionState.BZ_X_MAGIC_2;

        case BZLib.BZDecompressionState.BZ_X_MAGIC_2:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 'Z' ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR_MAGIC; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_MAGIC_3;
          goto case BZLib.BZDecompressionState.BZ_X_MAGIC_3;

        case BZLib.BZDecompressionState.BZ_X_MAGIC_3:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 'h' ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR_MAGIC; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_MAGIC_4;
          goto case BZLib.BZDecompressionState.BZ_X_MAGIC_4;

        case BZLib.BZDecompressionState.BZ_X_MAGIC_4:
          // The block size is an ASCII digit '1' to '9'; the fast mode allocates one tt entry per
          // block byte (900000 for '9'), the small mode 16 bits in ll16 and 4 bits in ll4 per
          // byte.
          if( !GET_BITS( s, 8, out s.blockSize100k ) ) goto save_state_and_return;
          if( s.blockSize100k < ( '0' + 1 ) || s.blockSize100k > ( '0' + 9 ) ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR_MAGIC; goto save_state_and_return; }
          s.blockSize100k -= '0';

          if( s.smallDecompress )
          {
            s.ll16 = new UInt16[ s.blockSize100k * 100000 ];
            s.ll4 = new byte[ ( 1 + s.blockSize100k * 100000 ) >> 1 ];
          }
          else
          {
            s.tt = new UInt32[ s.blockSize100k * 100000 ];
          }

          s.state = BZLib.BZDecompressionState.BZ_X_BLKHDR_1;
          goto case BZLib.BZDecompressionState.BZ_X_BLKHDR_1;

        case BZLib.BZDecompressionState.BZ_X_BLKHDR_1:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          // 0x17 starts the end-of-stream marker instead of a block.
          if( uc == 0x17 )
          {
            s.state = BZLib.BZDecompressionState.BZ_X_ENDHDR_2;
            goto case BZLib.BZDecompressionState.BZ_X_ENDHDR_2;
          }
          if( uc != 0x31 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_BLKHDR_2;
          goto case BZLib.BZDecompressionState.BZ_X_BLKHDR_2;

        case BZLib.BZDecompressionState.BZ_X_BLKHDR_2:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 0x41 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_BLKHDR_3;
          goto case BZLib.BZDecompressionState.BZ_X_BLKHDR_3;

        case BZLib.BZDecompressionState.BZ_X_BLKHDR_3:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 0x59 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_BLKHDR_4;
          goto case BZLib.BZDecompressionState.BZ_X_BLKHDR_4;

        case BZLib.BZDecompressionState.BZ_X_BLKHDR_4:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 0x26 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_BLKHDR_5;
          goto case BZLib.BZDecompressionState.BZ_X_BLKHDR_5;

        case BZLib.BZDecompressionState.BZ_X_BLKHDR_5:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 0x53 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_BLKHDR_6;
          goto case BZLib.BZDecompressionState.BZ_X_BLKHDR_6;

        case BZLib.BZDecompressionState.BZ_X_BLKHDR_6:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 0x59 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }

          s.currBlockNo++;
          if( s.verbosity >= 2 )
            BZLibCommon.VPrintf( "\n    [{0}: huff+mtf ", s.currBlockNo );

          s.storedBlockCRC = 0;

          // With the small signature no block CRC is stored, so storedBlockCRC stays 0 and reading
          // skips to the randomised bit.
          if( s.bSmallSig != 0 )
          {
            s.state = BZLib.BZDecompressionState.BZ_X_RANDBIT;
            goto case BZLib.BZDecompressionState.BZ_X_RANDBIT;
          }

          s.state = BZLib.BZDecompressionState.BZ_X_BCRC_1;
          goto case BZLib.BZDecompressionState.BZ_X_BCRC_1;

        case BZLib.BZDecompressionState.BZ_X_BCRC_1:
        case BZLib.BZDecompressionState.BZ_X_BCRC_2:
        case BZLib.BZDecompressionState.BZ_X_BCRC_3:
        case BZLib.BZDecompressionState.BZ_X_BCRC_4:
          // The four CRC states share one loop: s.state moves through them byte by byte, most
          // significant first, so a resumed call reads only the bytes still missing.
          while( s.state <= BZLib.BZDecompressionState.BZ_X_BCRC_4 )
          {
            if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
            s.storedBlockCRC = ( s.storedBlockCRC << 8 ) | ( ( UInt32 )uc );
            s.state++;
          }

          s.state = BZLib.BZDecompressionState.BZ_X_RANDBIT;
          goto case BZLib.BZDecompressionState.BZ_X_RANDBIT;

        case BZLib.BZDecompressionState.BZ_X_RANDBIT:
          if( !GET_BITS( s, 1, out s.blockRandomised ) ) goto save_state_and_return;
          s.origPtr = 0;
          s.state = BZLib.BZDecompressionState.BZ_X_ORIGPTR_1;
          goto case BZLib.BZDecompressionState.BZ_X_ORIGPTR_1;

        case BZLib.BZDecompressionState.BZ_X_ORIGPTR_1:
        case BZLib.BZDecompressionState.BZ_X_ORIGPTR_2:
        case BZLib.BZDecompressionState.BZ_X_ORIGPTR_3:
          // Three bytes, most significant first, give the 24-bit origPtr; this first check only
          // bounds it by the block size, and the exact check against nblock comes after the
          // symbols.
          while( s.state <= BZLib.BZDecompressionState.BZ_X_ORIGPTR_3 )
          {
            if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
            s.origPtr = ( s.origPtr << 8 ) | uc;
            s.state++;
          }

          if( s.origPtr < 0 || s.origPtr > 10 + 100000 * s.blockSize100k ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }

          i = 0;
          s.state = BZLib.BZDecompressionState.BZ_X_MAPPING_1;
          goto case BZLib.BZDecompressionState.BZ_X_MAPPING_1;

        // First level of the mapping bitmap: one bit per range of 16 byte values. The index i is
        // saved, so a resumed call picks up at the missing bit.
        case BZLib.BZDecompressionState.BZ_X_MAPPING_1:
          // Receive the mapping table
          for( ; i < 16; i++ )
          {
            if( !GET_BITS( s, 1, out uc ) ) goto save_state_and_return;
            s.inUse16[ i ] = ( uc == 1 );
          }

          for( i = 0; i < 256; i++ )
            s.inUse[ i ] = false;

          i = 0;
          j = 0;
          s.state = BZLib.BZDecompressionState.BZ_X_MAPPING_2;
          goto case BZLib.BZDecompressionState.BZ_X_MAPPING_2;

        case BZLib.BZDecompressionState.BZ_X_MAPPING_2:
          // Second level: 16 bits for each used range only. j resets to 0 in the loop step rather
          // than at entry, so a resumed call goes on inside the range it stopped in.
          for( ; i < 16; i++, j = 0 )
          {
            if( !s.inUse16[ i ] )
              continue;

            for( ; j < 16; j++ )
            {
              if( !GET_BITS( s, 1, out uc ) ) goto save_state_and_return;
              if( uc == 1 )
                s.inUse[ i * 16 + j ] = true;
            }
          }

          makeMaps_d( s );
          // A block with no byte values in use is rejected; alphaSize is nInUse + 2, one more than
          // EOB.
          if( s.nInUse == 0 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          alphaSize = s.nInUse + 2;

          s.state = BZLib.BZDecompressionState.BZ_X_SELECTOR_1;
          goto case BZLib.BZDecompressionState.BZ_X_SELECTOR_1;

        case BZLib.BZDecompressionState.BZ_X_SELECTOR_1:
          // Now the selectors
          if( !GET_BITS( s, 3, out nGroups ) ) goto save_state_and_return;
          // Between 2 and BZ_N_GROUPS tables, although the 3-bit field can hold up to 7.
          if( nGroups < 2 || nGroups > BZLib.BZConstants.BZ_N_GROUPS ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_SELECTOR_2;
          goto case BZLib.BZDecompressionState.BZ_X_SELECTOR_2;

        case BZLib.BZDecompressionState.BZ_X_SELECTOR_2:
          if( !GET_BITS( s, 15, out nSelectors ) ) goto save_state_and_return;
          if( nSelectors < 1 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          i = 0;
          j = 0;
          s.state = BZLib.BZDecompressionState.BZ_X_SELECTOR_3;
          goto case BZLib.BZDecompressionState.BZ_X_SELECTOR_3;

        case BZLib.BZDecompressionState.BZ_X_SELECTOR_3:
          // Each selector is unary coded: j one bits and a closing zero give move-to-front
          // position j, which must be below nGroups.
          for( ; i < nSelectors; i++, j = 0 )
          {
            while( true )
            {
              if( !GET_BITS( s, 1, out uc ) ) goto save_state_and_return;
              if( uc == 0 )
                break;
              j++;
              if( j >= nGroups ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
            }

            // Selectors past BZ_MAX_SELECTORS are never used; some coders round their number up.
            if( i < BZLib.BZConstants.BZ_MAX_SELECTORS )
              s.selectorMtf[ i ] = ( byte )j;
          }

          if( nSelectors > BZLib.BZConstants.BZ_MAX_SELECTORS )
            nSelectors = BZLib.BZConstants.BZ_MAX_SELECTORS;

          // Undo the MTF values for the selectors.
          {
            // Undoes the move-to-front: the table at position v is taken out and put at the front,
            // and its number is the selector. With pos = 0 1 2 and v = 2, the selector is 2 and
            // pos becomes 2 0 1.
            byte[] pos = new byte[ BZLib.BZConstants.BZ_N_GROUPS ];
            byte tmp, v;

            for( v = 0; v < nGroups; v++ )
              pos[ v ] = v;

            for( i = 0; i < nSelectors; i++ )
            {
              v = s.selectorMtf[ i ];
              tmp = pos[ v ];

              while( v > 0 )
              {
                pos[ v ] = pos[ v - 1 ];
                v--;
              }

              pos[ 0 ] = tmp;
              s.selector[ i ] = tmp;
            }
          }

          t = 0;
          s.state = BZLib.BZDecompressionState.BZ_X_CODING_1;
          goto case BZLib.BZDecompressionState.BZ_X_CODING_1;

        case BZLib.BZDecompressionState.BZ_X_CODING_1:
          // Now the coding tables
          if( t >= nGroups )
            goto coding_done;

          // Each table starts with a 5-bit length; then per symbol a 0 bit stores curr, while a 1
          // followed by 0 adds one and a 1 followed by 1 takes one. t and i are saved, so the walk
          // over tables and symbols can stop at any bit.
          if( !GET_BITS( s, 5, out curr ) ) goto save_state_and_return;
          i = 0;
          goto coding_symbol;

        case BZLib.BZDecompressionState.BZ_X_CODING_2:
          if( !GET_BITS( s, 1, out uc ) ) goto save_state_and_return;
          if( uc == 0 )
          {
            s.len[ t ][ i ] = ( byte )curr;
            i++;
            goto coding_symbol;
          }
          s.state = BZLib.BZDecompressionState.BZ_X_CODING_3;
          goto case BZLib.BZDecompressionState.BZ_X_CODING_3;

        case BZLib.BZDecompressionState.BZ_X_CODING_3:
          if( !GET_BITS( s, 1, out uc ) ) goto save_state_and_return;
          if( uc == 0 )
            curr++;
          else
            curr--;

        coding_symbol:
          if( i < alphaSize )
          {
            // Lengths outside 1 to 20 are rejected before each symbol, which also catches a length
            // pushed out of range by the deltas.
            if( curr < 1 || curr > 20 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
            s.state = BZLib.BZDecompressionState.BZ_X_CODING_2;
            goto case BZLib.BZDecompressionState.BZ_X_CODING_2;
          }

          t++;
          s.state = BZLib.BZDecompressionState.BZ_X_CODING_1;
          goto case BZLib.BZDecompressionState.BZ_X_CODING_1;

        coding_done:
          // Create the Huffman decoding tables
          for( t = 0; t < nGroups; t++ )
          {
            // Each table's decoding arrays are built from its lengths; minLens keeps the shortest
            // length, where decoding of every symbol starts.
            minLen = 32;
            maxLen = 0;

            for( i = 0; i < alphaSize; i++ )
            {
              if( s.len[ t ][ i ] > maxLen )
                maxLen = s.len[ t ][ i ];
              if( s.len[ t ][ i ] < minLen )
                minLen = s.len[ t ][ i ];
            }

            HuffmanTable.BZ2_hbCreateDecodeTables( s.limit[ t ], s.m_base[ t ], s.perm[ t ], s.len[ t ], minLen, maxLen, alphaSize );
            s.minLens[ t ] = minLen;
          }

          // Now the MTF values
          EOB = s.nInUse + 1;
          // nblockMAX bounds the decoded block; groupNo = -1 and groupPos = 0 make the first
          // BeginMtfVal load selector 0.
          nblockMAX = 100000 * s.blockSize100k;
          groupNo = -1;
          groupPos = 0;

          for( i = 0; i <= 255; i++ )
            s.unzftab[ i ] = 0;

          // MTF init
          {
            // The move-to-front list of 256 ranks is kept as 256 / MTFL_SIZE lists of MTFL_SIZE
            // entries packed at the top of mtfa, with mtfbase[ii] the start of list ii; it starts
            // as 0 to 255 in order. The room below lets the front list grow downward without
            // shifting the whole array.
            Int32 ii, jj, kk;

            kk = ( Int32 )BZLib.BZConstants.MTFA_SIZE - 1;
            for( ii = 256 / ( Int32 )BZLib.BZConstants.MTFL_SIZE - 1; ii >= 0; ii-- )
            {
              for( jj = ( Int32 )BZLib.BZConstants.MTFL_SIZE - 1; jj >= 0; jj-- )
              {
                s.mtfa[ kk ] = ( byte )( ii * BZLib.BZConstants.MTFL_SIZE + jj );
                kk--;
              }

              s.mtfbase[ ii ] = kk + 1;
            }
          }

          nblock = 0;
          if( !BeginMtfVal( s, ref groupNo, ref groupPos, nSelectors, ref gSel, ref gMinlen, ref gLimit, ref gPerm, ref gBase, ref zn ) ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_MTF_1;
          goto case BZLib.BZDecompressionState.BZ_X_MTF_1;

        case BZLib.BZDecompressionState.BZ_X_MTF_1:
        case BZLib.BZDecompressionState.BZ_X_MTF_3:
        case BZLib.BZDecompressionState.BZ_X_MTF_5:
          // Decoding starts with gMinlen bits in zn. The states come in pairs so a resume knows
          // whether the first read was done: odd states read the first bits, even states one more
          // bit.
          if( !GET_BITS( s, zn, out zvec ) ) goto save_state_and_return;
          s.state++;
          goto mtf_code;

        case BZLib.BZDecompressionState.BZ_X_MTF_2:
        case BZLib.BZDecompressionState.BZ_X_MTF_4:
        case BZLib.BZDecompressionState.BZ_X_MTF_6:
          if( !GET_BITS( s, 1, out zj ) ) goto save_state_and_return;
          zvec = ( zvec << 1 ) | zj;

        mtf_code:
          while( true )
          {
            // While zvec is above gLimit[zn] the code needs more bits, so one more is appended.
            // Codes longer than 20 bits and indexes outside the alphabet are data errors.
            if( zn > 20 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
            if( zvec <= gLimit[ zn ] )
              break;
            zn++;
            if( !GET_BITS( s, 1, out zj ) ) goto save_state_and_return;
            zvec = ( zvec << 1 ) | zj;
          }

          if( zvec - gBase[ zn ] < 0 || zvec - gBase[ zn ] >= BZLib.BZConstants.BZ_MAX_ALPHA_SIZE ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          // zvec - gBase[zn] indexes gPerm, which gives the symbol; the range check above keeps
          // that index inside the table.
          nextSym = gPerm[ zvec - gBase[ zn ] ];

          // BZ_X_MTF_4 is the state after a run symbol: a further RUNA or RUNB adds another digit,
          // and anything else ends the run and is then handled as a symbol in its own right.
          if( s.state == BZLib.BZDecompressionState.BZ_X_MTF_4 )
          {
            if( nextSym == BZLib.BZConstants.BZ_RUNA || nextSym == BZLib.BZConstants.BZ_RUNB )
              goto mtf_run;

            // The run is complete: es copies of the front symbol.
            es++;
            // es starts at -1 and the digits add N or 2N, so es + 1 is the copy count: RUNA then
            // RUNB give -1 + 1 + 4 = 4, that is 5 copies of the byte at the front of the MTF list,
            // which a run never moves.
            uc = s.seqToUnseq[ s.mtfa[ s.mtfbase[ 0 ] ] ];
            s.unzftab[ uc ] += es;

            while( es > 0 )
            {
              // Each copy checks the block limit, so a run longer than the room left is a data
              // error.
              if( nblock >= nblockMAX ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }

              if( s.smallDecompress )
                s.ll16[ nblock ] = ( UInt16 )uc;
              else
                s.tt[ nblock ] = ( UInt32 )uc;

              nblock++;
              es--;
            }
          }

        // mtf_symbol: nextSym holds the next symbol to process.
          if( nextSym == EOB )
            goto mtf_done;

          // A first run symbol starts a new count with es = -1 and N = 1, the weight of the lowest
          // digit.
          if( nextSym == BZLib.BZConstants.BZ_RUNA || nextSym == BZLib.BZConstants.BZ_RUNB )
          {
            es = -1;
            N = 1;
            goto mtf_run;
          }

          if( nblock >= nblockMAX ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }

          // uc = MTF ( nextSym-1 )
          {
            Int32 ii, jj, kk, pp, lno, off;
            UInt32 nn;
            nn = ( UInt32 )( nextSym - 1 );

            // A position inside the front list only shifts that list; mtfbase stays as it is.
            if( nn < BZLib.BZConstants.MTFL_SIZE )
            {
              // avoid general-case expense
              pp = s.mtfbase[ 0 ];
              uc = s.mtfa[ pp + nn ];

              while( nn > 0 )
              {
                s.mtfa[ pp + nn ] = s.mtfa[ ( pp + nn ) - 1 ];
                nn--;
              }

              s.mtfa[ pp ] = ( byte )uc;
            }
            else
            {
              // general case
              lno = ( Int32 )( nn / BZLib.BZConstants.MTFL_SIZE );
              // Otherwise the byte is taken out of list lno and its list closes the gap; every
              // earlier list then hands its last byte to the start of the next list, moving each
              // base down by one, so the front list gains a slot below mtfbase[0].
              off = ( Int32 )( nn % BZLib.BZConstants.MTFL_SIZE );
              pp = s.mtfbase[ lno ] + off;
              uc = s.mtfa[ pp ];

              while( pp > s.mtfbase[ lno ] )
              {
                s.mtfa[ pp ] = s.mtfa[ pp - 1 ];
                pp--;
              }

              s.mtfbase[ lno ]++;

              while( lno > 0 )
              {
                s.mtfbase[ lno ]--;
                s.mtfa[ s.mtfbase[ lno ] ] = s.mtfa[ s.mtfbase[ lno - 1 ] + BZLib.BZConstants.MTFL_SIZE - 1 ];
                lno--;
              }

              s.mtfbase[ 0 ]--;
              s.mtfa[ s.mtfbase[ 0 ] ] = ( byte )uc;

              // When the front list reaches the start of mtfa, all lists are copied back to the
              // top of the array in order, restoring room below.
              if( s.mtfbase[ 0 ] == 0 )
              {
                kk = ( Int32 )BZLib.BZConstants.MTFA_SIZE - 1;

                for( ii = 256 / ( Int32 )BZLib.BZConstants.MTFL_SIZE - 1; ii >= 0; ii-- )
                {
                  for( jj = ( Int32 )BZLib.BZConstants.MTFL_SIZE - 1; jj >= 0; jj-- )
                  {
                    s.mtfa[ kk ] = s.mtfa[ s.mtfbase[ ii ] + jj ];
                    kk--;
                  }

                  s.mtfbase[ ii ] = kk + 1;
                }
              }
            }
          }

          // The decoded byte counts toward unzftab and is stored in the low bits of tt or in ll16
          // at position nblock.
          s.unzftab[ s.seqToUnseq[ uc ] ]++;

          if( s.smallDecompress )
            s.ll16[ nblock ] = ( UInt16 )( s.seqToUnseq[ uc ] );
          else
            s.tt[ nblock ] = ( UInt32 )( s.seqToUnseq[ uc ] );

          nblock++;

          // Every symbol, run digits included, moves the group position on, and a new table is
          // loaded every BZ_G_SIZE symbols.
          if( !BeginMtfVal( s, ref groupNo, ref groupPos, nSelectors, ref gSel, ref gMinlen, ref gLimit, ref gPerm, ref gBase, ref zn ) ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_MTF_5;
          goto case BZLib.BZDecompressionState.BZ_X_MTF_5;

        mtf_run:
          // A run of zeroes in bijective base 2: RUNA adds N, RUNB adds 2N. N is bounded so
          // that es can't overflow; no block holds longer runs.
          if( N >= 2 * 1024 * 1024 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }

          if( nextSym == BZLib.BZConstants.BZ_RUNA )
            es = es + ( 0 + 1 ) * N;
          else
            es = es + ( 1 + 1 ) * N;

          // N doubles per digit, so the third digit is worth 4 for RUNA or 8 for RUNB.
          N = N * 2;

          if( !BeginMtfVal( s, ref groupNo, ref groupPos, nSelectors, ref gSel, ref gMinlen, ref gLimit, ref gPerm, ref gBase, ref zn ) ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_MTF_3;
          goto case BZLib.BZDecompressionState.BZ_X_MTF_3;

        mtf_done:
          // Now we know what nblock is, we can do a better sanity check on s.origPtr.
          if( s.origPtr < 0 || s.origPtr >= nblock ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }

          // Set up cftab to facilitate generation of T^(-1)
          for( i = 0; i <= 255; i++ )
          {
            // unzftab counts each byte value in the block; a negative count or one beyond nblock
            // is rejected before it can drive cftab.
            if( s.unzftab[ i ] < 0 || s.unzftab[ i ] > nblock ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          }

          // cftab[c] becomes the number of block bytes below value c, so bytes equal to c take the
          // sorted positions cftab[c] to cftab[c + 1] - 1. Counts of 2 for 'a' and 1 for 'b', with
          // no smaller bytes, give cftab['a'] = 0, cftab['b'] = 2 and cftab['c'] = 3.
          s.cftab[ 0 ] = 0;
          for( i = 1; i <= 256; i++ )
            s.cftab[ i ] = s.unzftab[ i - 1 ];
          for( i = 1; i <= 256; i++ )
            s.cftab[ i ] += s.cftab[ i - 1 ];

          for( i = 0; i <= 256; i++ )
          {
            if( s.cftab[ i ] < 0 || s.cftab[ i ] > nblock ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          }

          // Resets the output run and the block CRC and moves to BZ_X_OUTPUT, so the next steps
          // come from the output side rather than this switch.
          s.state_out_len = 0;
          s.state_out_ch = 0;
          CRCTable.BZ_INITIALISE_CRC( ref s.calculatedBlockCRC );
          s.state = BZLib.BZDecompressionState.BZ_X_OUTPUT;

          if( s.verbosity >= 2 )
            BZLibCommon.VPrintf( "rt+rld" );

          if( s.smallDecompress )
          {
            // Make a copy of cftab, used in generation of T
            for( i = 0; i <= 256; i++ )
              s.cftabCopy[ i ] = s.cftab[ i ];

            // compute the T vector
            for( i = 0; i < nblock; i++ )
            {
              // ll16 still holds the block bytes; each is read before SET_LL overwrites entry i
              // with the sorted position that byte takes.
              uc = ( byte )( s.ll16[ i ] );
              BZLib.SET_LL( ref s, i, s.cftabCopy[ uc ] );
              s.cftabCopy[ uc ]++;
            }

            // Compute T^(-1) by pointer reversal on T
            i = s.origPtr;
            // Reverses the links in place by following the cycle from origPtr, so each entry
            // points the other way; the loop ends on returning to origPtr.
            j = ( Int32 )BZLib.GET_LL( ref s, ( UInt32 )i );

            do
            {
              Int32 tmp = ( Int32 )BZLib.GET_LL( ref s, ( UInt32 )j );
              BZLib.SET_LL( ref s, j, i );
              i = j;
              j = tmp;
            }
            while( i != s.origPtr );

            // Prefetches the first byte into k0 with a fresh randomisation sequence, and
            // nblock_used counts it.
            s.tPos = ( UInt32 )s.origPtr;
            s.nblock_used = 0;
            BZLib.BZ_RAND_INIT_MASK( ref s );
            BZLib.BZ_GET_SMALL( ref s, ref s.k0 );
            BZLib.BZ_GET_RAND( ref s, ref s.k0 );
            s.nblock_used++;
          }
          else
          {
            // compute the T^(-1) vector
            for( i = 0; i < nblock; i++ )
            {
              // Each block byte stays in the low 8 bits, and its index i is stored above the byte
              // in the entry at that byte's next sorted slot. BZ_GET_FAST then follows these links
              // starting at tt[origPtr] >> 8.
              uc = ( byte )( s.tt[ i ] & 0xff );
              s.tt[ s.cftab[ uc ] ] |= ( UInt32 )( i << 8 );
              s.cftab[ uc ]++;
            }

            s.tPos = s.tt[ s.origPtr ] >> 8;
            s.nblock_used = 0;
            BZLib.BZ_RAND_INIT_MASK( ref s );
            BZLib.BZ_GET_FAST( ref s, ref s.k0 );
            BZLib.BZ_GET_RAND( ref s, ref s.k0 );
            s.nblock_used++;
          }

          retVal = BZLib.BZReturnValue.BZ_OK;
          goto save_state_and_return;

        case BZLib.BZDecompressionState.BZ_X_ENDHDR_2:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 0x72 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_ENDHDR_3;
          goto case BZLib.BZDecompressionState.BZ_X_ENDHDR_3;

        case BZLib.BZDecompressionState.BZ_X_ENDHDR_3:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 0x45 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_ENDHDR_4;
          goto case BZLib.BZDecompressionState.BZ_X_ENDHDR_4;

        case BZLib.BZDecompressionState.BZ_X_ENDHDR_4:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 0x38 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_ENDHDR_5;
          goto case BZLib.BZDecompressionState.BZ_X_ENDHDR_5;

        case BZLib.BZDecompressionState.BZ_X_ENDHDR_5:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 0x50 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }
          s.state = BZLib.BZDecompressionState.BZ_X_ENDHDR_6;
          goto case BZLib.BZDecompressionState.BZ_X_ENDHDR_6;

        case BZLib.BZDecompressionState.BZ_X_ENDHDR_6:
          if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
          if( uc != 0x90 ) { retVal = BZLib.BZReturnValue.BZ_DATA_ERROR; goto save_state_and_return; }

          // With the small signature the stream ends right after the marker, without a combined
          // CRC.
          s.storedCombinedCRC = 0;

          if( s.bSmallSig != 0 )
            goto stream_end;

          s.state = BZLib.BZDecompressionState.BZ_X_CCRC_1;
          goto case BZLib.BZDecompressionState.BZ_X_CCRC_1;

        case BZLib.BZDecompressionState.BZ_X_CCRC_1:
        case BZLib.BZDecompressionState.BZ_X_CCRC_2:
        case BZLib.BZDecompressionState.BZ_X_CCRC_3:
        case BZLib.BZDecompressionState.BZ_X_CCRC_4:
          // Four bytes of the stored combined CRC, most significant first, resumable the same way
          // as the block CRC.
          while( s.state <= BZLib.BZDecompressionState.BZ_X_CCRC_4 )
          {
            if( !GET_BITS( s, 8, out uc ) ) goto save_state_and_return;
            s.storedCombinedCRC = ( s.storedCombinedCRC << 8 ) | ( ( UInt32 )uc );
            s.state++;
          }

        stream_end:
          s.state = BZLib.BZDecompressionState.BZ_X_IDLE;
          retVal = BZLib.BZReturnValue.BZ_STREAM_END;
          goto save_state_and_return;

        default:
          // States with no case here, such as BZ_X_OUTPUT or the BZ_X_IDLE left at the stream end,
          // land in this default.
          BZLibCommon.AssertH( false, 4001 );
          retVal = BZLib.BZReturnValue.BZ_SEQUENCE_ERROR;
          goto save_state_and_return;
      }

    // Writes every local back, on error as well; an error leaves s.state at the read that failed.
    save_state_and_return:
      s.save_i = i;
      s.save_j = j;
      s.save_t = t;
      s.save_alphaSize = alphaSize;
      s.save_nGroups = nGroups;
      s.save_nSelectors = nSelectors;
      s.save_EOB = EOB;
      s.save_groupNo = groupNo;
      s.save_groupPos = groupPos;
      s.save_nextSym = nextSym;
      s.save_nblockMAX = nblockMAX;
      s.save_nblock = nblock;
      s.save_es = es;
      s.save_N = N;
      s.save_curr = curr;
      s.save_zt = zt;
      s.save_zn = zn;
      s.save_zvec = zvec;
      s.save_zj = zj;
      s.save_gSel = gSel;
      s.save_gMinlen = gMinlen;
      s.save_gLimit = gLimit;
      s.save_gBase = gBase;
      s.save_gPerm = gPerm;

      return retVal;
    }

    // The start of GET_MTF_VAL: moves to the next group of 50 symbols (and its coding table)
    // when the current one is done. False when there are no selectors left.
    private static bool BeginMtfVal( BZLib.DState s, ref Int32 groupNo, ref Int32 groupPos, Int32 nSelectors, ref Int32 gSel, ref Int32 gMinlen, ref Int32[] gLimit, ref Int32[] gPerm, ref Int32[] gBase, ref Int32 zn )
    {
      // groupPos counts the symbols left in the current group; at 0 the next selector picks the
      // table whose limit, base and perm arrays the decoding loop uses, and gMinlen resets zn for
      // every symbol.
      if( groupPos == 0 )
      {
        groupNo++;

        if( groupNo >= nSelectors )
          return false;

        groupPos = BZLib.BZConstants.BZ_G_SIZE;
        gSel = s.selector[ groupNo ];
        gMinlen = s.minLens[ gSel ];
        gLimit = s.limit[ gSel ];
        gPerm = s.perm[ gSel ];
        gBase = s.m_base[ gSel ];
      }

      groupPos--;
      zn = gMinlen;
      return true;
    }
  }
}
