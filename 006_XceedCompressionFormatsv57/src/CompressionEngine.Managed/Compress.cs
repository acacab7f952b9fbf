/*
 * Turns one filled block into bzip2 bits. BZ2_compressBlock updates the block and combined CRCs
 * and sorts the block. It writes the stream header on block 1, then the block header, origPtr and
 * the coded data, and the trailer on the last block. generateMTFValues turns the sorted block into
 * move-to-front symbols, with runs of zeroes coded by putRun, and sendMTFValues chooses Huffman
 * tables for groups of BZ_G_SIZE symbols and writes the mapping table, selectors, code lengths and
 * codes. Every write goes through bsW, which packs bits most significant first into bsBuff and
 * appends whole bytes to zbits at numZ.
 */
using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// The block coder of bzip2 (compress.c): the move-to-front and run-length coding of the
  /// sorted block, the Huffman tables and the bit stream they are written to.
  /// </summary>
  internal static class Compress
  {
    /// <summary>
    /// Cost per symbol of a starting table: 0 inside its band of symbols, 15 outside, so each group
    /// first picks the table whose band covers it best.
    /// </summary>
    private const Int32 BZ_LESSER_ICOST = 0;
    private const Int32 BZ_GREATER_ICOST = 15;

    // The longest Huffman code written; the format allows up to 20.
    private const Int32 BZ_MAX_WRITTEN_CODE_LEN = 17;

    /// <summary>
    /// Empties the bit buffer; it is called only for the first block, so later blocks keep
    /// appending at the current bit position.
    /// </summary>
    private static void BZ2_bsInitWrite( BZLib.EState s )
    {
      s.bsLive = 0;
      s.bsBuff = 0;
    }

    /// <summary>
    /// Pushes out the remaining bits, padding the last byte with zero bits, since bsBuff is shifted
    /// left and fills from the top.
    /// </summary>
    private static void bsFinishWrite( BZLib.EState s )
    {
      while( s.bsLive > 0 )
      {
        s.zbits.WriteByte( s.zbits_index + s.numZ, ( byte )( s.bsBuff >> 24 ) );
        s.numZ++;
        s.bsBuff <<= 8;
        s.bsLive -= 8;
      }
    }

    /// <summary>
    /// Appends the low n bits of v after the bsLive bits held at the top of bsBuff. Whole bytes are
    /// flushed first, so at most 7 bits remain and n up to 24 still fits in 32 bits; v must have no
    /// bits above n. With bsLive = 3 and n = 5, v lands in bits 28 to 24.
    /// </summary>
    private static void bsW( BZLib.EState s, Int32 n, UInt32 v )
    {
      while( s.bsLive >= 8 )
      {
        s.zbits.WriteByte( s.zbits_index + s.numZ, ( byte )( s.bsBuff >> 24 ) );
        s.numZ++;
        s.bsBuff <<= 8;
        s.bsLive -= 8;
      }

      s.bsBuff |= ( v << ( 32 - s.bsLive - n ) );
      s.bsLive += n;
    }

    private static void bsPutUInt32( BZLib.EState s, UInt32 u )
    {
      bsW( s, 8, ( u >> 24 ) & 0xff );
      bsW( s, 8, ( u >> 16 ) & 0xff );
      bsW( s, 8, ( u >> 8 ) & 0xff );
      bsW( s, 8, u & 0xff );
    }

    private static void bsPutUChar( BZLib.EState s, byte c )
    {
      bsW( s, 8, ( UInt32 )c );
    }

    /// <summary>
    /// Numbers the byte values that occur in the block in increasing order: unseqToSeq maps a byte
    /// to its rank, and nInUse is their count.
    /// </summary>
    private static void makeMaps_e( BZLib.EState s )
    {
      s.nInUse = 0;

      for( Int32 i = 0; i < 256; i++ )
      {
        if( s.inUse[ i ] )
        {
          s.unseqToSeq[ i ] = ( byte )s.nInUse;
          s.nInUse++;
        }
      }
    }

    /// <summary>
    /// Builds the symbol stream in mtfv and its frequencies in mtfFreq. For each entry of ptr it
    /// takes the block byte just before that position, with position 0 wrapping to nblock - 1, and
    /// codes its place in the move-to-front list yy. A byte already at the front adds to zPend; any
    /// other writes its place plus one. EOB is nInUse + 1, the largest symbol, and closes the
    /// stream.
    /// </summary>
    private static void generateMTFValues( BZLib.EState s )
    {
      byte[] yy = new byte[ 256 ];
      Int32 i, j;
      Int32 zPend;
      Int32 wr;
      Int32 EOB;

      UInt32[] ptr = s.arr1;
      DataStream block = s.block;
      DataStream mtfv = s.mtfv;

      makeMaps_e( s );
      EOB = s.nInUse + 1;

      for( i = 0; i <= EOB; i++ )
        s.mtfFreq[ i ] = 0;

      wr = 0;
      zPend = 0;

      for( i = 0; i < s.nInUse; i++ )
        yy[ i ] = ( byte )i;

      for( i = 0; i < s.nblock; i++ )
      {
        byte ll_i;

        BZLibCommon.AssertD( wr <= i, "generateMTFValues(1)" );

        j = ( Int32 )ptr[ i ] - 1;
        if( j < 0 )
          j += s.nblock;

        ll_i = s.unseqToSeq[ block.ReadByte( j ) ];

        BZLibCommon.AssertD( ll_i < s.nInUse, "generateMTFValues(2a)" );

        // Front of the list: the zero run grows and is written only once a different byte or the
        // end arrives.
        if( yy[ 0 ] == ll_i )
        {
          zPend++;
        }
        else
        {
          if( zPend > 0 )
          {
            wr = putRun( s, mtfv, wr, zPend );
            zPend = 0;
          }

          // Moves ll_i to the front, shifting each byte before it down by one place. With yy = a b
          // c and ll_i = c, the list becomes c a b, j = 2 and symbol 3 is written.
          byte rtmp = yy[ 1 ];
          yy[ 1 ] = yy[ 0 ];
          Int32 ryy_j = 1;

          while( ll_i != rtmp )
          {
            ryy_j++;
            byte rtmp2 = rtmp;
            rtmp = yy[ ryy_j ];
            yy[ ryy_j ] = rtmp2;
          }

          yy[ 0 ] = rtmp;
          j = ryy_j;
          mtfv.WriteUInt16( wr, ( UInt16 )( j + 1 ) );
          wr++;
          s.mtfFreq[ j + 1 ]++;
        }
      }

      if( zPend > 0 )
      {
        wr = putRun( s, mtfv, wr, zPend );
      }

      mtfv.WriteUInt16( wr, ( UInt16 )EOB );
      wr++;
      s.mtfFreq[ EOB ]++;

      // nMTF counts every symbol written, run symbols and EOB included, so it is at least 1, as
      // sendMTFValues requires.
      s.nMTF = wr;
    }

    // Writes a run of zPend zeroes as RUNA/RUNB symbols (bijective base 2).
    private static Int32 putRun( BZLib.EState s, DataStream mtfv, Int32 wr, Int32 zPend )
    {
      // Subtracting one makes the digits come out as plain binary, lowest first: bit 0 gives RUNA,
      // bit 1 gives RUNB. For zPend = 5: 4 is even, RUNA; then (4 - 2) / 2 = 1 is odd, RUNB; stop.
      // RUNA counts 1 and RUNB 2 times the digit's weight, so 1 + 2 * 2 = 5.
      zPend--;

      while( true )
      {
        if( ( zPend & 1 ) != 0 )
        {
          mtfv.WriteUInt16( wr, BZLib.BZConstants.BZ_RUNB );
          wr++;
          s.mtfFreq[ BZLib.BZConstants.BZ_RUNB ]++;
        }
        else
        {
          mtfv.WriteUInt16( wr, BZLib.BZConstants.BZ_RUNA );
          wr++;
          s.mtfFreq[ BZLib.BZConstants.BZ_RUNA ]++;
        }

        if( zPend < 2 )
          break;

        zPend = ( zPend - 2 ) / 2;
      }

      return wr;
    }

    /// <summary>
    /// Picks the coding tables and writes the block body. alphaSize covers the symbols 0 to EOB,
    /// and every table of BZ_N_GROUPS starts at cost 15 for each symbol, so even tables left unused
    /// hold defined lengths.
    /// </summary>
    private static void sendMTFValues( BZLib.EState s )
    {
      Int32 v, t, i, j, gs, ge, totc, bt, bc, iter;
      Int32 nSelectors = 0, alphaSize, minLen, maxLen, selCtr;
      Int32 nGroups;

      Int32[] cost = new Int32[ BZLib.BZConstants.BZ_N_GROUPS ];
      Int32[] fave = new Int32[ BZLib.BZConstants.BZ_N_GROUPS ];

      DataStream mtfv = s.mtfv;

      if( s.verbosity >= 3 )
      {
        BZLibCommon.VPrintf( "      {0} in block, {1} after MTF & 1-2 coding, {2}+2 syms in use", s.nblock, s.nMTF, s.nInUse );
      }

      alphaSize = s.nInUse + 2;

      for( t = 0; t < BZLib.BZConstants.BZ_N_GROUPS; t++ )
      {
        for( v = 0; v < alphaSize; v++ )
          s.len[ t ][ v ] = BZ_GREATER_ICOST;
      }

      // Decide how many coding tables to use.
      BZLibCommon.AssertH( s.nMTF > 0, 3001 );

      // More symbols make more tables worthwhile: for example 1000 symbols give 4 tables and 5000
      // give 6.
      if( s.nMTF < 200 )
        nGroups = 2;
      else if( s.nMTF < 600 )
        nGroups = 3;
      else if( s.nMTF < 1200 )
        nGroups = 4;
      else if( s.nMTF < 2400 )
        nGroups = 5;
      else
        nGroups = 6;

      // Generate an initial set of coding tables.
      {
        Int32 nPart, remF, tFreq, aFreq;

        nPart = nGroups;
        remF = s.nMTF;
        gs = 0;

        // Splits the symbol range, from 0 upward, into nGroups bands with about equal shares of
        // the frequency still left; tFreq is the share owed to the current band. Table nPart - 1
        // gets the band, so the highest-numbered table covers the lowest symbols.
        while( nPart > 0 )
        {
          tFreq = remF / nPart;
          ge = gs - 1;
          aFreq = 0;

          while( aFreq < tFreq && ge < alphaSize - 1 )
          {
            ge++;
            aFreq += s.mtfFreq[ ge ];
          }

          // Every second band, apart from the first and the last, gives back its last symbol when
          // it holds more than one, so the split alternates between overshooting and undershooting
          // its share.
          if( ge > gs && nPart != nGroups && nPart != 1 && ( ( nGroups - nPart ) % 2 == 1 ) )
          {
            aFreq -= s.mtfFreq[ ge ];
            ge--;
          }

          if( s.verbosity >= 3 )
          {
            BZLibCommon.VPrintf( "      initial group {0}, [{1} .. {2}], has {3} syms ({4:f1}%)", nPart, gs, ge, aFreq, ( 100.0 * aFreq ) / s.nMTF );
          }

          for( v = 0; v < alphaSize; v++ )
          {
            if( v >= gs && v <= ge )
              s.len[ nPart - 1 ][ v ] = BZ_LESSER_ICOST;
            else
              s.len[ nPart - 1 ][ v ] = BZ_GREATER_ICOST;
          }

          nPart--;
          gs = ge + 1;
          remF -= aFreq;
        }
      }

      // Iterate up to BZ_N_ITERS times to improve the tables.
      for( iter = 0; iter < BZLib.BZConstants.BZ_N_ITERS; iter++ )
      {
        // Each pass assigns every group of BZ_G_SIZE symbols to the table with the lowest total
        // code length, counts the symbols per chosen table in rfreq, and rebuilds each table's
        // lengths from those counts, capped at BZ_MAX_WRITTEN_CODE_LEN bits.
        for( t = 0; t < nGroups; t++ )
          fave[ t ] = 0;

        for( t = 0; t < nGroups; t++ )
        {
          for( v = 0; v < alphaSize; v++ )
            s.rfreq[ t ][ v ] = 0;
        }

        nSelectors = 0;
        totc = 0;
        gs = 0;

        while( true )
        {
          // Set group start & end marks.
          if( gs >= s.nMTF )
            break;

          ge = gs + BZLib.BZConstants.BZ_G_SIZE - 1;
          if( ge >= s.nMTF )
            ge = s.nMTF - 1;

          // Calculate the cost of this group as coded by each of the coding tables.
          for( t = 0; t < nGroups; t++ )
            cost[ t ] = 0;

          for( i = gs; i <= ge; i++ )
          {
            UInt16 icv = mtfv.ReadUInt16( i );

            for( t = 0; t < nGroups; t++ )
              cost[ t ] += s.len[ t ][ icv ];
          }

          // Find the coding table which is best for this group, and record its identity in the selector table.
          bc = 999999999;
          // Any real cost is below the 999999999 start, so bt is always set to a table before it
          // is recorded.
          bt = -1;

          for( t = 0; t < nGroups; t++ )
          {
            if( cost[ t ] < bc )
            {
              bc = cost[ t ];
              bt = t;
            }
          }

          totc += bc;
          fave[ bt ]++;
          s.selector[ nSelectors ] = ( byte )bt;
          nSelectors++;

          // Increment the symbol frequencies for the selected table.
          for( i = gs; i <= ge; i++ )
            s.rfreq[ bt ][ mtfv.ReadUInt16( i ) ]++;

          gs = ge + 1;
        }

        if( s.verbosity >= 3 )
        {
          BZLibCommon.VPrintf( "      pass {0}: size is {1}, grp uses are ", iter + 1, totc / 8 );
        }

        // Recompute the tables based on the accumulated frequencies.
        for( t = 0; t < nGroups; t++ )
          s.huffmanTable.BZ2_hbMakeCodeLengths( s.len[ t ], s.rfreq[ t ], alphaSize, BZ_MAX_WRITTEN_CODE_LEN );
      }

      // The 3-bit table count and the 15-bit selector count written below must fit their fields.
      BZLibCommon.AssertH( nGroups < 8, 3002 );
      BZLibCommon.AssertH( nSelectors < 32768 && nSelectors <= BZLib.BZConstants.BZ_MAX_SELECTORS, 3003 );

      // Compute MTF values for the selectors.
      {
        // Move-to-front codes the selectors over the table numbers, so a repeat of the previous
        // table costs one bit: position j is written as j one bits and a zero.
        byte[] pos = new byte[ BZLib.BZConstants.BZ_N_GROUPS ];
        byte ll_i, tmp2, tmp;

        for( i = 0; i < nGroups; i++ )
          pos[ i ] = ( byte )i;

        for( i = 0; i < nSelectors; i++ )
        {
          ll_i = s.selector[ i ];
          j = 0;
          tmp = pos[ j ];

          while( ll_i != tmp )
          {
            j++;
            tmp2 = tmp;
            tmp = pos[ j ];
            pos[ j ] = tmp2;
          }

          pos[ 0 ] = tmp;
          s.selectorMtf[ i ] = ( byte )j;
        }
      }

      // Assign actual codes for the tables.
      for( t = 0; t < nGroups; t++ )
      {
        // Scans each table's lengths for its shortest and longest code; the cap and a minimum of 1
        // are checked before codes are assigned.
        minLen = 32;
        maxLen = 0;

        for( i = 0; i < alphaSize; i++ )
        {
          if( s.len[ t ][ i ] > maxLen )
            maxLen = s.len[ t ][ i ];
          if( s.len[ t ][ i ] < minLen )
            minLen = s.len[ t ][ i ];
        }

        BZLibCommon.AssertH( !( maxLen > BZ_MAX_WRITTEN_CODE_LEN ), 3004 );
        BZLibCommon.AssertH( !( minLen < 1 ), 3005 );

        s.huffmanTable.BZ2_hbAssignCodes( s.code[ t ], s.len[ t ], minLen, maxLen, alphaSize );
      }

      // Transmit the mapping table.
      {
        // Two-level bitmap of the byte values in use: one bit for each of 16 ranges of 16 values,
        // then 16 bits only for the ranges that have any, which the decoder reads back in the same
        // order.
        bool[] inUse16 = new bool[ 16 ];

        for( i = 0; i < 16; i++ )
        {
          inUse16[ i ] = false;

          for( j = 0; j < 16; j++ )
          {
            if( s.inUse[ i * 16 + j ] )
              inUse16[ i ] = true;
          }
        }

        for( i = 0; i < 16; i++ )
          bsW( s, 1, inUse16[ i ] ? 1u : 0u );

        for( i = 0; i < 16; i++ )
        {
          if( inUse16[ i ] )
          {
            for( j = 0; j < 16; j++ )
              bsW( s, 1, s.inUse[ i * 16 + j ] ? 1u : 0u );
          }
        }
      }

      // Now the selectors.
      bsW( s, 3, ( UInt32 )nGroups );
      bsW( s, 15, ( UInt32 )nSelectors );

      for( i = 0; i < nSelectors; i++ )
      {
        for( j = 0; j < s.selectorMtf[ i ]; j++ )
          bsW( s, 1, 1 );

        bsW( s, 1, 0 );
      }

      // Now the coding tables.
      for( t = 0; t < nGroups; t++ )
      {
        // Code lengths are delta coded: a 5-bit start, then per symbol the bits 10 to add one and
        // 11 to take one, closed by a 0 bit. Lengths 5, 7, 6 from a start of 5 give 0, 10 10 0, 11
        // 0.
        Int32 curr = s.len[ t ][ 0 ];

        bsW( s, 5, ( UInt32 )curr );

        for( i = 0; i < alphaSize; i++ )
        {
          while( curr < s.len[ t ][ i ] )
          {
            bsW( s, 2, 2 );
            curr++;
          }

          while( curr > s.len[ t ][ i ] )
          {
            bsW( s, 2, 3 );
            curr--;
          }

          bsW( s, 1, 0 );
        }
      }

      // And finally, the block data proper.
      selCtr = 0;
      // The same grouping as in the passes above, so selector selCtr goes with the group starting
      // at gs; each symbol is written with the chosen table's length and code.
      gs = 0;

      while( true )
      {
        if( gs >= s.nMTF )
          break;

        ge = gs + BZLib.BZConstants.BZ_G_SIZE - 1;
        if( ge >= s.nMTF )
          ge = s.nMTF - 1;

        BZLibCommon.AssertH( s.selector[ selCtr ] < nGroups, 3006 );

        byte[] len = s.len[ s.selector[ selCtr ] ];
        Int32[] code = s.code[ s.selector[ selCtr ] ];

        for( i = gs; i <= ge; i++ )
        {
          UInt16 icv = mtfv.ReadUInt16( i );
          bsW( s, len[ icv ], ( UInt32 )code[ icv ] );
        }

        gs = ge + 1;
        selCtr++;
      }

      BZLibCommon.AssertH( selCtr == nSelectors, 3007 );
    }

    /// <summary>
    /// Sorts and codes the current block into the output bits. The first block is preceded
    /// by the stream header and the last one followed by the stream trailer. A stream with a
    /// small signature (BWT) leaves out the "BZh" signature and the block and stream CRCs.
    /// </summary>
    internal static void BZ2_compressBlock( ref BZLib.EState s, bool is_last_block )
    {
      // The block CRC is finished, then folded into the combined CRC by rotating that left one bit
      // and XORing: 0x80000001 rotates to 0x00000003 before the XOR.
      if( s.nblock > 0 )
      {
        CRCTable.BZ_FINALISE_CRC( ref s.blockCRC );
        s.combinedCRC = ( s.combinedCRC << 1 ) | ( s.combinedCRC >> 31 );
        s.combinedCRC ^= s.blockCRC;

        // From the second block on, numZ restarts at 0 so each block's coded bytes begin at the
        // start of zbits.
        if( s.blockNo > 1 )
          s.numZ = 0;

        if( s.verbosity >= 2 )
        {
          BZLibCommon.VPrintf( "    block {0}: crc = 0x{1:x8}, combined CRC = 0x{2:x8}, size = {3}", s.blockNo, s.blockCRC, s.combinedCRC, s.nblock );
        }

        BlockSort.BZ2_blockSort( ref s );
      }

      // The coded bits start nblock bytes into zbits, and the offset is set for an empty block
      // too.
      s.zbits_index = s.nblock;

      // If this is the first block, create the stream header.
      if( s.blockNo == 1 )
      {
        BZ2_bsInitWrite( s );

        if( s.bSmallSig == 0 )
        {
          bsPutUChar( s, ( byte )'B' );
          bsPutUChar( s, ( byte )'Z' );
          bsPutUChar( s, ( byte )'h' );
        }

        // The block size digit follows, for example '9' for blockSize100k 9; with the small
        // signature it is the only header byte.
        bsPutUChar( s, ( byte )( '0' + s.blockSize100k ) );
      }

      // An empty block writes no block header, so only the stream header and trailer are written
      // when due.
      if( s.nblock > 0 )
      {
        // Six-byte marker that opens every block; the decoder checks the same bytes in states
        // BZ_X_BLKHDR_1 to BZ_X_BLKHDR_6.
        bsPutUChar( s, 0x31 );
        bsPutUChar( s, 0x41 );
        bsPutUChar( s, 0x59 );
        bsPutUChar( s, 0x26 );
        bsPutUChar( s, 0x53 );
        bsPutUChar( s, 0x59 );

        // Now the block's CRC, so it is in a known place.
        if( s.bSmallSig == 0 )
          bsPutUInt32( s, s.blockCRC );

        // The randomised bit: blocks are never randomised since the sorting handles repetitive data.
        bsW( s, 1, 0 );

        // origPtr in 24 bits; the decoder starts the inverse transform from it.
        bsW( s, 24, ( UInt32 )s.origPtr );
        generateMTFValues( s );
        sendMTFValues( s );
      }

      // If this is the last block, add the stream trailer.
      if( is_last_block )
      {
        // Six-byte end-of-stream marker, then the combined CRC unless the small signature is set,
        // then the flush of the last partial byte.
        bsPutUChar( s, 0x17 );
        bsPutUChar( s, 0x72 );
        bsPutUChar( s, 0x45 );
        bsPutUChar( s, 0x38 );
        bsPutUChar( s, 0x50 );
        bsPutUChar( s, 0x90 );

        if( s.bSmallSig == 0 )
          bsPutUInt32( s, s.combinedCRC );

        if( s.verbosity >= 2 )
        {
          BZLibCommon.VPrintf( "    final combined CRC = 0x{0:x8}", s.combinedCRC );
        }

        bsFinishWrite( s );
      }
    }
  }
}
