using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
    internal partial class XDeflate
    {
        /// <summary>
        /// Indexed by 2 minus the return code (see ERR_MSG): code 2 maps to entry 0, code 0 to the
        /// empty entry, and code -6 to entry 8.
        /// </summary>
        internal static string[] z_errmsg = new string[] { "need dictionary", "stream end", "", "file error", "stream error", "data error", "insufficient memory", "buffer error", "incompatible version", "internal error"
                                         };

        /// <summary>
        /// One row per level 0..9: good, lazy, nice and chain lengths, then the routine. Level 0
        /// only stores, 1-3 use deflate_fast, and 4-9 use deflate_slow with search limits growing
        /// toward 9.
        /// </summary>
        private static config[] configuration_table =
                                      new config[] { new config ( 0,  0,   0,    0, Compress_func.deflate_stored),
                                                     new config ( 4,  4,   8,    4, Compress_func.deflate_fast),
                                                     new config ( 4,  5,  16,    8, Compress_func.deflate_fast),
                                                     new config ( 4,  6,  32,   32, Compress_func.deflate_fast),
                                                     new config ( 4,  4,  16,   16, Compress_func.deflate_slow),
                                                     new config ( 8, 16,  32,   32, Compress_func.deflate_slow),
                                                     new config ( 8, 16, 128,  128, Compress_func.deflate_slow),
                                                     new config ( 8, 32, 128,  256, Compress_func.deflate_slow),
                                                     new config (32, 128, (ushort)Constant.MAX_MATCH, 1024, Compress_func.deflate_slow),
                                                     new config (32, (ushort)Constant.MAX_MATCH, (ushort)Constant.MAX_MATCH, 4096, Compress_func.deflate_slow)
                                         };

        /// <summary>
        /// Whole per-stream deflate state; strm.state holds it and every routine casts back to this
        /// type.
        /// </summary>
        internal class internal_state : CompressionEngine.Managed.internal_state
        {
            internal z_stream_s strm;
            internal StreamStatus status;                 /* as the name implies */
            internal byte[] pending_buf;                     /* output still pending */
            internal uint pending_buf_size;                    /* size of pending_buf */
            internal uint pending_out;                     /* next pending byte to output to the stream */
            internal int pending;                           /* nb of bytes in the pending buffer */
            internal int noheader;                          /* suppress zlib header and adler32 */
            internal DataTypeValue data_type;                /* UNKNOWN, BINARY or ASCII */
            internal byte method;                           /* STORED (for zip only) or DEFLATED */
            internal FlushValue last_flush;                   /* value of flush param for previous deflate call */

            /* used by deflate.c: */

            internal uint w_size;                         /* LZ77 window size (32K by default) */
            /// <summary>
            /// w_bits - 8 is written into the high nibble of the zlib header's first byte.
            /// </summary>
            internal uint w_bits;                         /* log2(w_size)  (8..16) */
            internal uint w_mask;                         /* w_size - 1 */

            internal byte[] window;
            /* Sliding window. Input bytes are read into the second half of the window,
             * and move to the first half later to keep a dictionary of at least wSize
             * bytes. With this organization, matches are limited to a distance of
             * wSize-MAX_MATCH bytes, but this ensures that IO is always
             * performed with a length multiple of the block size. Also, it limits
             * the window size to 64K, which is quite useful on MSDOS.
             */

            internal uint window_size;
            /* Actual size of window: 2*wSize, except when the user input buffer
             * is directly used as sliding window.
             */

            internal uint max_dist;
            /* Matches of length 3 are discarded if their distance exceeds MAX_DIST */

            // for 64bits extension
            internal uint max_match;
            /// <summary>
            /// For Deflate64, lm_init adds this to window_size.
            /// </summary>
            internal uint min_lookahead;  // Actually used only when 64 bits

            internal ushort[] prev;
            /* Link to older string with same hash index. To limit the size of this
             * array to 64K, this link is maintained only for the last 32K strings.
             * An index in this array is thus a window index modulo 32K.
             */

            internal ushort[] head;
            /* Heads of the hash chains or 0. */

            // 64 bits extension members
            internal uint[] prev64;
            /// <summary>
            /// uint-sized counterparts of prev and head, cleared by CLEAR_HASH64 when the method is
            /// 9.
            /// </summary>
            internal uint[] head64;

            internal uint ins_h;                          /* hash index of string to be inserted */
            internal uint hash_size;                      /* number of elements in hash table */
            internal uint hash_bits;                      /* log2(hash_size) */
            internal uint hash_mask;                      /* hash_size-1 */
            internal uint hash_shift;

            /// <summary>
            /// Signed so it can go negative after the window slides; FLUSH_BLOCK_ONLY then passes a
            /// null window.
            /// </summary>
            internal int block_start;
            /* Window position at the beginning of the current output block. Gets
             * negative when the window is moved backwards.
             */

            internal uint match_length;           /* length of best match */
            internal uint prev_match;             /* previous match */
            internal int match_available;         /* set if previous match exists */
            internal uint strstart;               /* start of string to insert */
            internal uint match_start;            /* start of matching string */
            internal uint lookahead;              /* number of valid bytes ahead in window */

            internal uint prev_length;
            /* Length of the best match at previous step. Matches not greater than this
             * are discarded. This is used in the lazy match evaluation.
             */

            internal uint max_chain_length;
            /* To speed up deflation, hash chains are never searched beyond this
             * length.  A higher limit improves compression ratio but degrades the
             * speed.
             */

            internal uint max_lazy_match;
            /* Attempt to find a better match only when the current match is strictly
             * smaller than this value. This mechanism is used only for compression
             * levels >= 4.
             */

            internal int level;                   /* compression level (1..9) */
            /// <summary>
            /// deflateParams accepts only values 0..2.
            /// </summary>
            internal CompressionStrategy strategy;                    /* favor or force Huffman coding*/

            internal uint good_match;
            /* Use a faster search when the previous match is longer than this */

            internal int nice_match;
            /* Stop searching when current match exceeds this */


            internal Tree.ct_data[] dyn_ltree = new Tree.ct_data[(int)Constant.HEAP_SIZE];               /* literal and length tree */
            /// <summary>
            /// Sizes follow from Constant: 2*32+1 = 65 distance nodes, 2*19+1 = 39 bit-length
            /// nodes, and HEAP_SIZE = 2*286+1 = 573 literal/length nodes.
            /// </summary>
            internal Tree.ct_data[] dyn_dtree = new Tree.ct_data[2 * (int)Constant.D_CODES + 1];        /* distance tree */
            internal Tree.ct_data[] bl_tree = new Tree.ct_data[2 * (int)Constant.BL_CODES + 1];         /* Huffman tree for bit lengths */

            internal Tree.tree_desc l_desc = new Tree.tree_desc();          /* desc. for literal tree */
            internal Tree.tree_desc d_desc = new Tree.tree_desc();          /* desc. for distance tree */
            internal Tree.tree_desc bl_desc = new Tree.tree_desc();         /* desc. for bit length tree */

            internal ushort[] bl_count = new ushort[(int)Constant.MAX_BITS + 1];
            /* number of codes at each bit length for an optimal tree */

            internal int[] heap = new int[2 * (int)Constant.L_CODES + 1];      /* heap used to build the Huffman trees */

            internal int heap_len;                /* number of elements in the heap */
            internal int heap_max;                /* element of largest frequency */

            internal byte[] depth = new byte[2 * (int)Constant.L_CODES + 1];
/* Depth of each subtree used as tie breaker for trees of equal frequency
*/

            internal int l_buf;          /* index for literals or lengths */

            internal uint lit_bufsize;
            /* Size of match buffer for literals/lengths.  There are 4 reasons for
            * limiting lit_bufsize to 64K:
            *   - frequencies can be kept in 16 bit counters
            *   - if compression is not successful for the first block, all input
            *     data is still in the window so we can still emit a stored block even
            *     when input comes from standard input.  (This can also be done for
            *     all blocks if lit_bufsize is not greater than 32K.)
            *   - if compression is not successful for a file smaller than 64K, we can
            *     even emit a stored file instead of a stored block (saving 5 bytes).
            *     This is applicable only for zip (not gzip or zlib).
            *   - creating new Huffman trees less frequently may not provide fast
            *     adaptation to changes in the input data statistics. (Take for
            *     example a binary file with poorly compressible code followed by
            *     a highly compressible string table.) Smaller buffer sizes give
            *     fast adaptation but have of course the overhead of transmitting
            *     trees more frequently.
            */

            internal uint last_lit;               /* running index in l_buf */

            internal int d_buf;
            /* Buffer for distances. To simplify the code, d_buf and l_buf have
             * the same number of elements. To use different lengths, an extra flag
             * array would be necessary.
             */

            internal uint opt_len;                /* bit length of current block with optimal trees */
            internal uint static_len;             /* bit length of current block with static trees */
            internal uint matches;                /* number of string matches in current block */
            internal int last_eob_len;            /* bit length of EOB code for last block */

            internal ushort bi_buf;           /* Output buffer. bits are inserted starting at the bottom (least
                                                             * significant bits).
                                                             */
            internal int bi_valid;            /* Number of valid bits in bi_buf.  All bits above the last valid bit
                                                             * are always zero.
                                                             */

            internal internal_state()
            {
                // Gives every slot of the three trees its own ct_data instance once, when the
                // state is created.
                int i;
                for (i = 0; i < this.dyn_ltree.Length; ++i)
                    this.dyn_ltree[i] = new Tree.ct_data();
                for (i = 0; i < this.dyn_dtree.Length; ++i)
                    this.dyn_dtree[i] = new Tree.ct_data();
                for (i = 0; i < this.bl_tree.Length; ++i)
                    this.bl_tree[i] = new Tree.ct_data();
            }
        }

        /// <summary>
        /// One row of configuration_table; lm_init and deflateParams copy its fields into the
        /// state.
        /// </summary>
        private class config
        {
            internal ushort good_length; /* reduce lazy search above this match length */
            internal ushort max_lazy;    /* do not perform lazy search above this match length */
            internal ushort nice_length; /* quit search above this match length */
            internal ushort max_chain;
            internal Compress_func func;

            internal config(ushort good_length, ushort max_lazy, ushort nice_length, ushort max_chain, Compress_func func)
            {
                this.good_length = good_length;
                this.max_lazy = max_lazy;
                this.nice_length = nice_length;
                this.max_chain = max_chain;
                this.func = func;
            }
        }

        private enum Compress_func
        {
            deflate_stored,
            deflate_fast,
            deflate_slow
        }

        /// <summary>
        /// reset starts in BUSY_STATE when no header is to be written, and in INIT_STATE otherwise.
        /// </summary>
        internal enum StreamStatus
        {
            INIT_STATE = 42,
            BUSY_STATE = 113,
            FINISH_STATE = 666
        }

        internal enum Constant
        {
            LENGTH_CODES = 29,
            LITERALS = 256,
            L_CODES = (LITERALS + 1 + LENGTH_CODES),       /* number of Literal or Length codes, including the END_BLOCK code */
            D_CODES = 32,
            BL_CODES = 19,
            HEAP_SIZE = (2 * L_CODES + 1),                 /* maximum heap size */
            MAX_BITS = 15,
            /// <summary>
            /// Worked: 258 + 3 + 1 = 262 bytes must stay ahead of strstart. C# lets enum members
            /// refer to members declared later.
            /// </summary>
            MIN_LOOKAHEAD = (MAX_MATCH + MIN_MATCH + 1),
            MIN_MATCH = 3,
            MAX_MATCH = 258,
            TOO_FAR = 4096
        }

        private enum block_state
        {
            need_more = 0,      /* block not completed, need more input or more output */
            block_done,         /* block flush performed */
            finish_started,     /* finish started, need only more output at next deflate */
            finish_done         /* finish done, accept no more input or output */
        }

        /// <summary>
        /// Must run after w_size, method, level and min_lookahead are set, because it sizes the
        /// window, clears the hash and loads the level's search limits.
        /// </summary>
        private static void lm_init(internal_state s)
        {
            // Example: a 32K window gives window_size 65536; Deflate64 adds min_lookahead on top
            // of that.
            s.window_size = (uint)(2 * s.w_size);

            if (s.method == (int)XZLib.Constant.Z_DEFLATED64)
            {
                s.window_size += s.min_lookahead;

                CLEAR_HASH64(s);
            }
            else CLEAR_HASH(s);

            s.max_lazy_match = configuration_table[s.level].max_lazy;
            s.good_match = configuration_table[s.level].good_length;
            s.nice_match = configuration_table[s.level].nice_length;
            s.max_chain_length = configuration_table[s.level].max_chain;

            s.strstart = 0;
            s.block_start = 0;
            s.lookahead = 0;
            // MIN_MATCH - 1 = 2 means no match yet, so any real match of 3 or more beats it.
            s.prev_length = s.match_length = (uint)Constant.MIN_MATCH - 1;
            s.match_available = 0;
            s.ins_h = 0;
        }

        /// <summary>
        /// Returns Z_STREAM_ERROR when strm or its state is null. Otherwise it keeps the buffers
        /// and settings and restarts the stream.
        /// </summary>
        internal static ReturnCode deflateReset(z_stream_s strm)
        {
            if (strm == null || strm.state == null)
            {
                return ReturnCode.Z_STREAM_ERROR;
            }

            strm.total_in = strm.total_out = 0;
            strm.msg = null;
            strm.data_type = DataTypeValue.Z_UNKNOWN;

            internal_state s = (internal_state)strm.state;
            s.pending = 0;
            s.pending_out = 0;

            // A negative noheader marks that the trailer was already written; setting it back to 0
            // re-enables the zlib header and trailer.
            if (s.noheader < 0)
            {
                s.noheader = 0; /* was set to -1 by deflate(..., Z_FINISH); */
            }
            // Raw streams write no header, so they start directly in BUSY_STATE.
            s.status = (StreamStatus)(s.noheader != 0 ? StreamStatus.BUSY_STATE : StreamStatus.INIT_STATE);
            strm.adler = 1;
            s.last_flush = FlushValue.Z_NO_FLUSH;

            Tree._tr_init(s);

            lm_init(s);

            return ReturnCode.Z_OK;
        }

        internal static ReturnCode deflate(z_stream_s strm, FlushValue flush)
        {
            // Flush must be one of the five values 0..4.
            if (strm == null || strm.state == null ||
                (int)flush > 4 || (int)flush < 0)
            {
                return ReturnCode.Z_STREAM_ERROR;
            }

            internal_state s = (internal_state)strm.state;

            // A finished stream accepts only further Z_FINISH calls.
            if (strm.next_out == null ||
                (strm.next_in == null && strm.avail_in != 0) ||
                (s.status == StreamStatus.FINISH_STATE && flush != FlushValue.Z_FINISH))
            {
                return ERR_RETURN(strm, ReturnCode.Z_STREAM_ERROR);
            }

            // With no output space, no progress can be made.
            if (strm.avail_out == 0) return ERR_RETURN(strm, ReturnCode.Z_BUF_ERROR);

            s.strm = strm; /* just in case */
            FlushValue old_flush = s.last_flush;
            s.last_flush = flush;

            /* Write the zlib header */
            if (s.status == StreamStatus.INIT_STATE)
            {
                // Worked: method 8 and w_bits 15 give 0x78 as the first header byte.
                uint header = (s.method + ((s.w_bits - 8) << 4)) << 8;
                // Levels 1-2 map to 0, 3-4 to 1, 5-6 to 2 and 7-9 to 3 after clamping. Level 0
                // masks to 255 and is also clamped to 3.
                uint level_flags = (uint)(((s.level - 1) & 0xff) >> 1);

                if (level_flags > 3) level_flags = 3;
                header |= (level_flags << 6);
                // A nonzero strstart before the first output means a dictionary was preloaded.
                if (s.strstart != 0) header |= (uint)XZLib.Constant.PRESET_DICT;
                // Makes the 16-bit header a multiple of 31, as inflate's FLAG check requires. For
                // example, level 6 turns 0x7880 into 0x789C. When the header is already divisible,
                // 31 is added, which still fits the five check bits.
                header += 31 - (header % 31);

                // The status changes before the bytes are queued, so the header is written only
                // once.
                s.status = StreamStatus.BUSY_STATE;
                putShortMSB(s, header);

                /* Save the adler32 of the preset dictionary: */
                if (s.strstart != 0)
                {
                    putShortMSB(s, (uint)(strm.adler >> 16));
                    putShortMSB(s, (uint)(strm.adler & 0xffff));
                }
                // After the dictionary checksum is written, the data checksum restarts at 1.
                strm.adler = 1;	/* adler32(0L, Z_NULL, 0); */
            }

            /* Flush output_buffer */
            if (s.pending != 0)
            {
                // Leftover output goes out before any new block so the bytes stay in order.
                flush_pending(strm);
                if (strm.avail_out == 0)
                {
                    /* Since avail_out is 0, deflate will be called again with
                     * more output space, but possibly with both pending and
                     * avail_in equal to zero. There won't be anything to do,
                     * but this is not an error situation so make sure we
                     * return OK instead of BUF_ERROR at next call of deflate:
                    */
                    s.last_flush = (FlushValue)(-1);
                    return ReturnCode.Z_OK;
                }

                /* Make sure there is something to do and avoid duplicate consecutive
                 * flushes. For repeated and useless calls with Z_FINISH, we keep
                 * returning Z_STREAM_END instead of Z_BUFF_ERROR.
                 */
            }
            else if (strm.avail_in == 0 && (int)flush <= (int)old_flush &&
                    flush != FlushValue.Z_FINISH)
            {
                return ERR_RETURN(strm, ReturnCode.Z_BUF_ERROR);
            }

            /* User must not provide more input after the first FINISH: */
            if (s.status == StreamStatus.FINISH_STATE && strm.avail_in != 0)
            {
                return ERR_RETURN(strm, ReturnCode.Z_BUF_ERROR);
            }

            /* Start a new block or continue the current one.
             */
            if (strm.avail_in != 0 || s.lookahead != 0 ||
                (flush != FlushValue.Z_NO_FLUSH && s.status != StreamStatus.FINISH_STATE))
            {
                // -1 is not a block_state, so this value survives only if no case matches.
                block_state bstate = (block_state)(-1);

                // The level picks the routine. Method 9 picks the 64 variants of fast and slow,
                // while stored mode has one routine for both methods.
                switch (configuration_table[s.level].func)
                {
                    case Compress_func.deflate_stored:
                        bstate = deflate_stored(s, flush);
                        break;

                    case Compress_func.deflate_fast:
                        if (s.method == (int)XZLib.Constant.Z_DEFLATED64)
                        {
                            bstate = deflate_fast64(s, flush);
                        }
                        else { bstate = deflate_fast(s, flush); }
                        break;

                    case Compress_func.deflate_slow:
                        if (s.method == (int)XZLib.Constant.Z_DEFLATED64)
                        {
                            bstate = deflate_slow64(s, flush);
                        }
                        else { bstate = deflate_slow(s, flush); }
                        break;
                }

                // Once finishing has started, the stream accepts nothing but Z_FINISH.
                if (bstate == block_state.finish_started || bstate == block_state.finish_done)
                {
                    s.status = StreamStatus.FINISH_STATE;
                }
                if (bstate == block_state.need_more || bstate == block_state.finish_started)
                {
                    if (strm.avail_out == 0)
                    {
                        s.last_flush = (FlushValue)(-1);
                        /* avoid BUF_ERROR next call, see above */
                    }
                    return ReturnCode.Z_OK;
                    /* If flush != Z_NO_FLUSH && avail_out == 0, the next call
                     * of deflate should use the same flush parameter to make sure
                     * that the flush is complete. So we don't have to output an
                     * empty block here, this will be done at next call. This also
                     * ensures that for a very small output buffer, we emit at most
                     * one empty block.
                     */
                }

                if (bstate == block_state.block_done)
                {
                    if (flush == FlushValue.Z_PARTIAL_FLUSH)
                    {
                        // A partial flush emits only an alignment sequence, not an empty stored
                        // block.
                        Tree._tr_align(s);
                    }
                    else
                    {
                        /* FULL_FLUSH or SYNC_FLUSH */
                        Tree._tr_stored_block(s, null, 0, 0, false);
                        /* For a full flush, this empty block will be recognized
                         * as a special marker by inflate_sync().
                         */
                        if (flush == FlushValue.Z_FULL_FLUSH)
                        {
                            // Clearing the hash after a full flush means later matches never reach
                            // back before this point.
                            if (s.method == (int)XZLib.Constant.Z_DEFLATED64)
                            {
                                CLEAR_HASH64(s);
                            }
                            else { CLEAR_HASH(s); } /* forget history */
                        }
                    }

                    flush_pending(strm);

                    if (strm.avail_out == 0)
                    {
                        s.last_flush = (FlushValue)(-1);
                        /* avoid BUF_ERROR at next call, see above */
                        return ReturnCode.Z_OK;
                    }
                }
            }

            // Without Z_FINISH, the call ends here with Z_OK.
            if (flush != FlushValue.Z_FINISH) return ReturnCode.Z_OK;
            // Raw streams have no trailer, so Z_FINISH ends here.
            if (s.noheader != 0) return ReturnCode.Z_STREAM_END;

            /* Write the zlib trailer (adler32) */
            putShortMSB(s, (uint)(strm.adler >> 16));
            putShortMSB(s, (uint)(strm.adler & 0xffff));
            flush_pending(strm);

            /* If avail_out is zero, the application will call deflate again
             * to flush the rest.
             */
            s.noheader = -1; /* write the trailer only once! */
            // Returns Z_OK while trailer bytes remain, so the caller must call again with more
            // output space until Z_STREAM_END.
            return (s.pending != 0 ? ReturnCode.Z_OK : ReturnCode.Z_STREAM_END);
        }

        /// <summary>
        /// Returns Z_STREAM_ERROR for a missing state, a level outside 0..9 (after -1 becomes 6) or
        /// a strategy outside 0..2. Otherwise it returns the result of any flush it made.
        /// </summary>
        internal static ReturnCode deflateParams(z_stream_s strm, int level, CompressionStrategy strategy)
        {
            internal_state s;
            ReturnCode err = ReturnCode.Z_OK;

            if (strm == null || strm.state == null)
            {
                return ReturnCode.Z_STREAM_ERROR;
            }
            s = (internal_state)strm.state;

            if (level == -1) level = 6;

            if (level < 0 || level > 9 ||
                 (int)strategy < 0 ||
                 (int)strategy > 2)
            {
                return ReturnCode.Z_STREAM_ERROR;
            }

            Compress_func func = configuration_table[s.level].func;

            // Input already read is flushed with the old routine before the routine changes.
            // Nothing is flushed if no input has been read yet.
            if (func != configuration_table[level].func && strm.total_in != 0)
            {
                /* Flush the last buffer: */
                err = deflate(strm, FlushValue.Z_PARTIAL_FLUSH);
            }

            if (s.level != level)
            {
                s.level = level;

                s.max_lazy_match = configuration_table[level].max_lazy;
                s.good_match = configuration_table[level].good_length;
                s.nice_match = configuration_table[level].nice_length;
                s.max_chain_length = configuration_table[level].max_chain;
            }

            // The strategy is stored even when the level is unchanged.
            s.strategy = strategy;
            return err;
        }

        /// <summary>
        /// Also stores the matching message text in strm.msg for the caller.
        /// </summary>
        private static ReturnCode ERR_RETURN(z_stream_s strm, ReturnCode err)
        {
            strm.msg = ERR_MSG(err);
            return err;
        }

        /// <summary>
        /// Writes the high byte first, since the zlib header and trailer fields are big-endian.
        /// </summary>
        private static void putShortMSB(internal_state s, uint b)
        {
            Tree.put_byte(s, (byte)(b >> 8));
            Tree.put_byte(s, (byte)(b & 0xff));
        }

        /// <summary>
        /// Copies at most avail_out bytes; the rest stays pending for the next call.
        /// </summary>
        private static void flush_pending(z_stream_s strm)
        {
            internal_state s = (internal_state)strm.state;

            uint len = (uint)s.pending;

            if (len > strm.avail_out) len = strm.avail_out;
            if (len == 0) return;

            Array.Copy(s.pending_buf, (int)s.pending_out, strm.next_out, (int)strm.next_out_index, (int)len);

            strm.next_out_index += len;
            s.pending_out += len;
            strm.total_out += len;
            strm.avail_out -= len;
            s.pending -= (int)len;
            // Once the buffer is drained, the read position returns to the start of pending_buf.
            if (s.pending == 0)
            {
                s.pending_out = 0;
            }
        }

        /* ===========================================================================
        * Copy without compression as much as possible from the input stream, return
        * the current block state.
        * This function does not insert new strings in the dictionary since
        * uncompressible data is probably not useful. This function is used
        * only for the level=0 compression option.
        * NOTE: this function should be optimized to avoid extra copying from
        * window to pending_buf.
        */
        private static block_state deflate_stored(internal_state s, FlushValue flush)
        {
            /* Stored blocks are limited to 0xffff bytes, pending_buf is limited
             * to pending_buf_size, and each stored block has a 5 byte header:
             */
            uint max_block_size = 0xffff;

            // Leaves room for the 5-byte stored header. For example, a pending_buf_size of 40000
            // limits blocks to 39995 bytes.
            if (max_block_size > s.pending_buf_size - 5)
            {
                max_block_size = s.pending_buf_size - 5;
            }

            /* Copy as much as possible from input to output: */
            while (true)
            {
                /* Fill the window as much as possible: */
                if (s.lookahead <= 1)
                {
                    if (s.method == (int)XZLib.Constant.Z_DEFLATED64)
                        fill_window64(s);
                    else fill_window(s);
                    if (s.lookahead == 0 && flush == FlushValue.Z_NO_FLUSH)
                        return block_state.need_more;
                    // With no input left and a flush requested, the loop ends and the last block
                    // is emitted below.
                    if (s.lookahead == 0) break; /* flush the current block */
                }

                // Stored mode only advances over the input and inserts no hash entries.
                s.strstart += s.lookahead;
                s.lookahead = 0;

                /* Emit a stored block if pending_buf will be full: */
                uint max_start = (uint)s.block_start + max_block_size;

                if (s.strstart == 0 || s.strstart >= max_start)
                {
                    /* strstart == 0 is possible when wraparound on 16-bit machine */
                    s.lookahead = s.strstart - max_start;
                    // Example: with block_start 0, max 65535 and strstart 70000, the block covers
                    // 65535 bytes and 4465 go back to lookahead.
                    s.strstart = max_start;
                    FLUSH_BLOCK_ONLY(s, false);
                    if (s.strm.avail_out == 0)
                        return block_state.need_more;
                }
                /* Flush if we may have to slide, otherwise block_start may become
                 * negative and the data will be gone:
                 */
                if (s.strstart - (uint)s.block_start >= s.max_dist)
                {
                    FLUSH_BLOCK_ONLY(s, false);
                    if (s.strm.avail_out == 0)
                        return block_state.need_more;
                }
            }

            // The final block is marked last only for Z_FINISH.
            FLUSH_BLOCK_ONLY(s, flush == FlushValue.Z_FINISH);
            if (s.strm.avail_out == 0)
                return (flush == FlushValue.Z_FINISH) ? block_state.finish_started : block_state.need_more;

            return (flush == FlushValue.Z_FINISH) ? block_state.finish_done : block_state.block_done;
        }

        /* Read a new buffer from the current input stream, update the adler32
        * and total number of bytes read.  All deflate() input goes through
        * this function so some applications may wish to modify it to avoid
        * allocating a large strm.next_in buffer and copying from it.
        * (See also flush_pending()).
        */
        private static int read_buf(z_stream_s strm, byte[] buf, uint startindex, uint size)
        {

            // Copies min(avail_in, size) bytes and returns 0 without touching the stream when
            // either is zero.
            uint len = strm.avail_in;

            if (len > size) len = size;
            if (len == 0) return 0;

            strm.avail_in -= len;

            // Raw streams skip the checksum. It is computed on the source bytes before they are
            // copied into buf.
            if (((internal_state)strm.state).noheader == 0)
            {
                strm.adler = XZLib.Adler32(strm.adler, strm.next_in, strm.next_in_index, len);
            }
            Array.Copy(strm.next_in, (int)strm.next_in_index, buf, (int)startindex, (int)len);

            strm.next_in_index += len;
            strm.total_in += len;

            return (int)len;
        }

        private static void FLUSH_BLOCK_ONLY(internal_state s, bool eof)
        {
            // A negative block_start means its data has left the window, so no buffer is passed;
            // the length is strstart minus block_start.
            Tree._tr_flush_block(s, (s.block_start >= 0L ? s.window : null), s.block_start, (uint)(s.strstart - s.block_start), eof);
            s.block_start = (int)s.strstart;
            flush_pending(s.strm);
        }

        /// <summary>
        /// Example: a 32K window gives 32768 - 262 = 32506.
        /// </summary>
        private static uint MAX_DIST(internal_state s)
        {
            return s.w_size - (uint)Constant.MIN_LOOKAHEAD;
        }

        private static void UPDATE_HASH(internal_state s, ref uint h, byte c)
        {
            // Rolling hash: each step shifts older bytes left until the mask drops them. With
            // hash_shift 5 and a 15-bit mask, only the last three bytes count (5*3 = 15).
            h = ((h << (int)s.hash_shift) ^ c) & (uint)s.hash_mask;
        }

        /* Save the match info and tally the frequency counts. Return true if
        * the current block must be flushed.
        */
        private static void _tr_tally_lit(internal_state s, byte c, ref bool flush)
        {
            // Distance 0 marks a literal.
            flush = _tr_tally(s, 0, c);
        }

        private static void _tr_tally_dist(internal_state s, uint distance, uint length, ref bool flush)
        {
            flush = _tr_tally(s, distance, length);
        }

        /// <summary>
        /// Valid only for codes from 2 down to -7, which map onto the ten entries of z_errmsg.
        /// </summary>
        private static string ERR_MSG(ReturnCode err)
        {
            return z_errmsg[2 - (int)err];
        }

        private static byte[] m_adler16 = new byte[]
        {0xCB,0xF7,0x18,0x5F,0x3A,0x8E,0x5D,0xFB,0x36,0x0C,0x8D,0x19,0x8F,0x3A,0xFE,0x6B,0x48,0x5E,0xFA,0x98,0x8D,0xED,0xFE,0x28,
        0x21,0x0B,0x84,0x65,0xF6,0x5F,0x3B,0x87,0x25,0xFA,0x7F,0xE6,0x6C,0x7B,0x19,0xFD,0x90,0xBC,0xED,0xF2,0x5F,0x24,0x3A,0xFF,
        0x6B,0xCC,0x2D,0x3B,0xFF,0x2F,0xC9,0x7F,0xFB,0x57,0x48,0x5E,0xC7,0xAA,0xB8,0xD8,0xCB,0x5F,0x7A,0x3E,0x80,0x6B,0xFD,0x18,
        0x3A,0x8A,0x25,0xFE,0x01,0x8F,0x51,0x4C,0x21,0xC8,0x9A,0x8F,0xDC,0xCA,0x18,0x61,0x4F,0xA4,0x6F,0x8F,0x24,0x3A,0xFF,0x7B,
        0xFE,0x0F,0xE4,0x5D,0x74,0x27,0xF7,0x9B,0xFF,0xA7,0xCA,0x64,0x5F,0x7D,0xCF,0x2B,0xBC,0x5F,0x70,0xFF,0x16,0xCA,0x38,0xC8,
        0x6B,0x0F,0x0B,0xFE,0xA9,0x8B,0xF6,0xCC,0x2D,0x18,0x4F,0xA4,0x65,0xCA,0x61};
    }

}
