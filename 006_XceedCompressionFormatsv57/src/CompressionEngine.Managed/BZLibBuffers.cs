/*
 * Feeds input bytes into a compression block with the first run-length coding, copies the finished
 * compressed bytes out, and on decompression expands the decoded block back into output bytes. On
 * compression, copy_input_until_stop passes each byte to ADD_CHAR_TO_BLOCK, which keeps one
 * pending run in state_in_ch and state_in_len and hands each finished run to add_pair_to_block;
 * copy_output_until_stop then drains zbits from state_out_pos up to numZ. On decompression,
 * unRLE_obuf_to_output pulls bytes through GetNext, which follows the inverse-transform links and
 * applies the optional randomisation. It keeps a partial run in state_out_ch and state_out_len, so
 * it can stop whenever the output fills and resume on the next call.
 */
using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
  // The parts of bzlib.c that move the data between the caller's buffers and the blocks:
  // the initial run-length coding of the input, the copy of the coded bits to the output,
  // and the undoing of the run-length coding on decompression.
  internal partial class BZLib
  {
    #region Compression

    /// <summary>
    /// Extends the pending run or closes it. Runs are capped at 255 so the count byte written by
    /// add_pair_to_block fits in a byte; the 256th equal byte starts a new run.
    /// </summary>
    private static void ADD_CHAR_TO_BLOCK( ref BZLib.EState zs, UInt32 zchh )
    {
      // fast track the common case
      if( zchh != zs.state_in_ch && zs.state_in_len == 1 )
      {
        // A pending run of one byte followed by a different byte is written straight to the block,
        // with its CRC update, without the general path through add_pair_to_block.
        byte ch = ( byte )zs.state_in_ch;
        CRCTable.BZ_UPDATE_CRC( ref zs.blockCRC, ch );
        zs.inUse[ zs.state_in_ch ] = true;
        zs.block.WriteByte( zs.nblock, ch );
        zs.nblock++;
        zs.state_in_ch = zchh;
      }
      else if( zchh != zs.state_in_ch || zs.state_in_len == 255 )
      {
        // general, uncommon cases
        if( zs.state_in_ch < 256 )
          add_pair_to_block( ref zs );

        // The current byte starts a new run of one, whether the old run ended on a different byte
        // or reached 255; the guard above skips the flush while state_in_ch holds 256 or more,
        // which no byte value can match.
        zs.state_in_ch = zchh;
        zs.state_in_len = 1;
      }
      else
      {
        // Same byte and run under 255: only the length grows, and nothing enters the block until
        // the run ends.
        zs.state_in_len++;
      }
    }

    /// <summary>
    /// Writes the pending run into the block: lengths 1 to 3 as that many copies, 4 or more as four
    /// copies followed by a byte holding the length minus 4, so a run of 10 'x' becomes x x x x and
    /// the byte 6. The CRC is taken over all state_in_len copies, so it matches the input bytes
    /// rather than the coded block.
    /// </summary>
    private static void add_pair_to_block( ref BZLib.EState s )
    {
      byte ch = ( byte )s.state_in_ch;

      for( Int32 i = 0; i < s.state_in_len; i++ )
      {
        CRCTable.BZ_UPDATE_CRC( ref s.blockCRC, ch );
      }

      s.inUse[ s.state_in_ch ] = true;

      switch( s.state_in_len )
      {
        case 1:
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          break;

        case 2:
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          break;

        case 3:
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          break;

        // The count byte is a block byte like any other, so its value is also marked in inUse for
        // the mapping table; with the 255 cap it ranges from 0 to 251.
        default:
          // Four copies and the count of the further ones.
          s.inUse[ s.state_in_len - 4 ] = true;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ( byte )( s.state_in_len - 4 ) ); s.nblock++;
          break;
      }
    }

    /// <summary>
    /// Moves input bytes into the block until it holds nblockMAX bytes, the input is empty, or,
    /// while flushing or finishing, avail_in_expect bytes have been taken. Returns whether any byte
    /// was consumed; the run still pending in state_in_ch is not written here.
    /// </summary>
    private static bool copy_input_until_stop( ref BZLib.EState s )
    {
      bool progress_in = false;
      BZLib.bz_stream strm = s.strm;

      while( true )
      {
        // block full?
        if( s.nblock >= s.nblockMAX )
          break;

        // no input?
        if( strm.avail_in == 0 )
          break;

        // flush/finish end?
        if( s.mode != BZLib.BZCompressionMode.BZ_M_RUNNING && s.avail_in_expect == 0 )
          break;

        progress_in = true;
        ADD_CHAR_TO_BLOCK( ref s, ( UInt32 )strm.next_in[ strm.next_in_index ] );
        strm.next_in_index++;
        strm.avail_in--;
        strm.total_in++;

        // Outside the running mode avail_in_expect counts down the bytes still owed to the flush
        // or finish, which drives the third stop condition above.
        if( s.mode != BZLib.BZCompressionMode.BZ_M_RUNNING )
          s.avail_in_expect--;
      }

      return progress_in;
    }

    /// <summary>
    /// Copies coded bytes from zbits, starting at state_out_pos, until the output is full or all
    /// numZ bytes are out; state_out_pos keeps the place between calls, and the result tells
    /// whether any byte moved.
    /// </summary>
    private static bool copy_output_until_stop( ref BZLib.EState s )
    {
      bool progress_out = false;
      BZLib.bz_stream strm = s.strm;

      while( true )
      {
        // no output space?
        if( strm.avail_out == 0 )
          break;

        // block done?
        if( s.state_out_pos >= s.numZ )
          break;

        progress_out = true;
        // zbits bytes are addressed from zbits_index, the offset at which the coded bits start.
        strm.next_out[ strm.next_out_index ] = s.zbits.ReadByte( s.zbits_index + s.state_out_pos );
        s.state_out_pos++;
        strm.avail_out--;
        strm.next_out_index++;
        strm.total_out++;
      }

      return progress_out;
    }

    #endregion

    #region Decompression

    /// <summary>
    /// Counts down to the next randomised byte: when rNToGo reaches zero it reloads from the next
    /// of the 512 entries of BZ2_rNums, wrapping to the first, and then decrements.
    /// </summary>
    private static void BZ_RAND_UPD_MASK( ref BZLib.DState s )
    {
      if( s.rNToGo == 0 )
      {
        s.rNToGo = RandTable.BZ2_rNums[ s.rTPos ];
        s.rTPos++;

        if( s.rTPos == 512 )
          s.rTPos = 0;
      }

      s.rNToGo--;
    }

    private static byte BZ_RAND_MASK( ref BZLib.DState s )
    {
      // 1 only on the step where the countdown stands at 1, at most once per reload, so
      // BZ_GET_RAND flips the lowest bit of just that byte.
      return ( byte )( ( s.rNToGo == 1 ) ? 1 : 0 );
    }

    // Steps to the next byte of the block, randomised when the block is.
    internal static void BZ_GET_RAND( ref BZLib.DState s, ref Int32 cccc )
    {
      if( s.blockRandomised != 0 )
      {
        BZ_RAND_UPD_MASK( ref s );
        cccc ^= BZ_RAND_MASK( ref s );
      }
    }

    /// <summary>
    /// Restarts the randomisation sequence from the first table entry; it has to run before the
    /// first byte of each block is fetched.
    /// </summary>
    internal static void BZ_RAND_INIT_MASK( ref BZLib.DState s )
    {
      s.rNToGo = 0;
      s.rTPos = 0;
    }

    /// <summary>
    /// Follows one link of the inverse transform in tt: each entry holds a block byte in its low 8
    /// bits and the index of the next entry above them, so the low byte of the entry reached is the
    /// output byte and its upper bits become the new tPos.
    /// </summary>
    internal static void BZ_GET_FAST( ref BZLib.DState s, ref Int32 cccc )
    {
      s.tPos = s.tt[ s.tPos ];
      cccc = ( byte )( s.tPos & 0xff );
      s.tPos >>= 8;
    }

    /// <summary>
    /// ll4 packs two 4-bit values per byte: even i in the low nibble, odd i in the high one, since
    /// ((i &lt;&lt; 2) &amp; 4) is 0 or 4. For i = 5 this reads ll4[2] &gt;&gt; 4.
    /// </summary>
    private static Int32 GET_LL4( ref BZLib.DState s, UInt32 i )
    {
      return ( s.ll4[ i >> 1 ] >> ( ( ( Int32 )i << 2 ) & 0x4 ) ) & 0xF;
    }

    /// <summary>
    /// Rebuilds a 20-bit index from its low 16 bits in ll16 and its top 4 bits in ll4, which is how
    /// the small mode stores links in less memory than tt.
    /// </summary>
    internal static UInt32 GET_LL( ref BZLib.DState s, UInt32 i )
    {
      return ( ( UInt32 )s.ll16[ i ] ) | ( ( UInt32 )GET_LL4( ref s, i ) << 16 );
    }

    private static void unRLE_obuf_to_output_FAST( ref BZLib.DState s )
    {
      unRLE_obuf_to_output( ref s, false );
    }

    private static void unRLE_obuf_to_output_SMALL( ref BZLib.DState s )
    {
      unRLE_obuf_to_output( ref s, true );
    }

    // Writes the block's bytes to the output, expanding the runs of four equal bytes and
    // their count, until the output is full or the block is done.
    private static void unRLE_obuf_to_output( ref BZLib.DState s, bool small )
    {
      // k1 is only scratch; the byte carried between calls is s.k0, fetched but not yet emitted.
      Int32 k1 = 0;
      BZLib.bz_stream strm = s.strm;

      while( true )
      {
        // try to finish existing run
        while( true )
        {
          // When the output fills mid-run, state_out_len and state_out_ch stay as they are, so the
          // next call finishes the run first.
          if( strm.avail_out == 0 )
            return;

          if( s.state_out_len == 0 )
            break;

          strm.next_out[ strm.next_out_index ] = s.state_out_ch;
          CRCTable.BZ_UPDATE_CRC( ref s.calculatedBlockCRC, s.state_out_ch );
          s.state_out_len--;
          strm.next_out_index++;
          strm.avail_out--;
          strm.total_out++;
        }

        // can a new run be started?
        if( s.nblock_used >= s.save_nblock + 1 )
          return;

        // Starts a run with the byte in k0 and fetches the next; each further equal byte lengthens
        // it up to 3. When the block ends or a different byte arrives, continue goes back to flush
        // the run, with the different byte kept in k0.
        s.state_out_len = 1;
        s.state_out_ch = ( byte )s.k0;
        GetNext( ref s, small, ref k1 );
        s.nblock_used++;
        if( s.nblock_used == s.save_nblock + 1 )
          continue;
        if( k1 != s.k0 )
        {
          s.k0 = k1;
          continue;
        }

        s.state_out_len = 2;
        GetNext( ref s, small, ref k1 );
        s.nblock_used++;
        if( s.nblock_used == s.save_nblock + 1 )
          continue;
        if( k1 != s.k0 )
        {
          s.k0 = k1;
          continue;
        }

        s.state_out_len = 3;
        GetNext( ref s, small, ref k1 );
        s.nblock_used++;
        if( s.nblock_used == s.save_nblock + 1 )
          continue;
        if( k1 != s.k0 )
        {
          s.k0 = k1;
          continue;
        }

        // Four equal bytes in a row are followed by a count byte, so this fetch is the number of
        // extra copies: four 'x' and a count of 6 make a run of 10. The fetch after it refills k0
        // for the next run.
        GetNext( ref s, small, ref k1 );
        s.nblock_used++;
        s.state_out_len = k1 + 4;
        GetNext( ref s, small, ref s.k0 );
        s.nblock_used++;
      }
    }

    /// <summary>
    /// Fetches the next block byte through the small (ll16/ll4) or fast (tt) links and then applies
    /// the randomisation mask when the block is randomised.
    /// </summary>
    private static void GetNext( ref BZLib.DState s, bool small, ref Int32 cccc )
    {
      if( small )
        BZ_GET_SMALL( ref s, ref cccc );
      else
        BZ_GET_FAST( ref s, ref cccc );

      BZ_GET_RAND( ref s, ref cccc );
    }

    #endregion
  }
}
