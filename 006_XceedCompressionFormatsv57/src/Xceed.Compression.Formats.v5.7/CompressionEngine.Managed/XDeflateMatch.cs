using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
    /* The LZ77 part of deflate: stream initialization, the sliding window, the
     * hash chains, the string matching and the fast and lazy compression
     * functions.
     *
     * The "64" forms serve Deflate64: a 64K window whose positions do not fit in
     * 16 bits, distances up to 64K and match lengths up to MAX_MATCH64.
     */
    internal partial class XDeflate
    {
        /* Longest match of Deflate64: length code 285 has a base of 3 and 16 extra bits */
        private const uint MAX_MATCH64 = (uint)Constant.MIN_MATCH + 0xffff;

        /* The literals and lengths, and the distances, of the current block are kept
         * after the pending output in pending_buf: LC_SIZE and DIST_SIZE bytes for each.
         */
        private const int LC_SIZE = 2;
        private const int DIST_SIZE = 4;

        internal static ReturnCode DeflateInit(z_stream_s strm, int level, int method, int windowBits, int memLevel, CompressionStrategy strategy)
        {
            int noheader = 0;

            if (strm == null) return ReturnCode.Z_STREAM_ERROR;

            strm.msg = null;

            if (level == -1) level = 6;   /* Z_DEFAULT_COMPRESSION */

            if (windowBits < 0)
            {
                /* undocumented feature: suppress zlib header */
                noheader = 1;
                windowBits = -windowBits;
            }

            bool deflate64 = (method == (int)XZLib.Constant.Z_DEFLATED64);
            int max_wbits = deflate64 ? (int)XZLib.Constant.MAX_WBITS64 : (int)XZLib.Constant.MAX_WBITS;

            if (memLevel < 1 || memLevel > (int)XZLib.Constant.MAX_MEM_LEVEL ||
                (method != (int)XZLib.Constant.Z_DEFLATED && !deflate64) ||
                windowBits < 9 || windowBits > max_wbits || level < 0 || level > 9 ||
                strategy < CompressionStrategy.Z_DEFAULT_STRATEGY || strategy > CompressionStrategy.Z_HUFFMAN_ONLY)
            {
                return ReturnCode.Z_STREAM_ERROR;
            }

            internal_state s = new internal_state();
            strm.state = s;
            s.strm = strm;

            s.noheader = noheader;
            s.method = (byte)method;
            s.w_bits = (uint)windowBits;
            s.w_size = 1u << (int)s.w_bits;
            s.w_mask = s.w_size - 1;

            s.hash_bits = (uint)memLevel + 7;
            s.hash_size = 1u << (int)s.hash_bits;
            s.hash_mask = s.hash_size - 1;
            s.hash_shift = (s.hash_bits + (uint)Constant.MIN_MATCH - 1) / (uint)Constant.MIN_MATCH;

            if (deflate64)
            {
                /* The window keeps a full lookahead beyond its two halves, so that
                 * matches may reach the whole 64K behind the current string.
                 */
                s.max_match = MAX_MATCH64;
                s.min_lookahead = s.max_match + (uint)Constant.MIN_MATCH + 1;
                s.max_dist = s.w_size;
                s.window = new byte[2 * s.w_size + s.min_lookahead];
                s.prev64 = new uint[s.w_size];
                s.head64 = new uint[s.hash_size];
            }
            else
            {
                s.max_match = (uint)Constant.MAX_MATCH;
                s.min_lookahead = (uint)Constant.MIN_LOOKAHEAD;
                s.max_dist = MAX_DIST(s);
                s.window = new byte[2 * s.w_size];
                s.prev = new ushort[s.w_size];
                s.head = new ushort[s.hash_size];
            }

            s.lit_bufsize = 1u << (memLevel + 6); /* 16K elements by default */

            /* Room for one block of the longest codes with its trees, then the
             * literal/length and distance buffers.
             */
            s.pending_buf_size = s.lit_bufsize * 8 + 1024;
            s.pending_buf = new byte[s.pending_buf_size + s.lit_bufsize * (LC_SIZE + DIST_SIZE)];
            s.d_buf = (int)s.pending_buf_size;
            s.l_buf = (int)(s.pending_buf_size + s.lit_bufsize * DIST_SIZE);

            s.level = level;
            s.strategy = strategy;

            return deflateReset(strm);
        }

        internal static ReturnCode deflateEnd(z_stream_s strm)
        {
            if (strm == null || strm.state == null) return ReturnCode.Z_STREAM_ERROR;

            internal_state s = (internal_state)strm.state;
            StreamStatus status = s.status;

            if (status != StreamStatus.INIT_STATE && status != StreamStatus.BUSY_STATE &&
                status != StreamStatus.FINISH_STATE)
            {
                return ReturnCode.Z_STREAM_ERROR;
            }

            /* Deallocate in reverse order of allocations: */
            s.pending_buf = null;
            s.head = null;
            s.prev = null;
            s.head64 = null;
            s.prev64 = null;
            s.window = null;

            strm.state = null;

            return status == StreamStatus.BUSY_STATE ? ReturnCode.Z_DATA_ERROR : ReturnCode.Z_OK;
        }

        /* Initialize the hash table (avoiding 64K overflow for 16 bit systems).
         * prev[] will be initialized on the fly.
         */
        private static void CLEAR_HASH(internal_state s)
        {
            Array.Clear(s.head, 0, (int)s.hash_size);
        }

        private static void CLEAR_HASH64(internal_state s)
        {
            Array.Clear(s.head64, 0, (int)s.hash_size);
        }

        /* Insert string str in the dictionary and return the previous head
         * of the hash chain (the most recent string with same hash key).
         * IN  assertion: all calls to INSERT_STRING are made with consecutive
         *    input characters and the first MIN_MATCH bytes of str are valid
         *    (except for the last MIN_MATCH-1 bytes of the input file).
         */
        private static uint INSERT_STRING(internal_state s, uint str)
        {
            UPDATE_HASH(s, ref s.ins_h, s.window[str + ((uint)Constant.MIN_MATCH - 1)]);
            uint match_head = s.head[s.ins_h];
            s.prev[str & s.w_mask] = (ushort)match_head;
            s.head[s.ins_h] = (ushort)str;
            return match_head;
        }

        private static uint INSERT_STRING64(internal_state s, uint str)
        {
            UPDATE_HASH(s, ref s.ins_h, s.window[str + ((uint)Constant.MIN_MATCH - 1)]);
            uint match_head = s.head64[s.ins_h];
            s.prev64[str & s.w_mask] = match_head;
            s.head64[s.ins_h] = str;
            return match_head;
        }

        /* Fill the window when the lookahead becomes insufficient.
         * Updates strstart and lookahead.
         *
         * IN assertion: lookahead < MIN_LOOKAHEAD
         * OUT assertions: strstart <= window_size-MIN_LOOKAHEAD
         *    At least one byte has been read, or avail_in == 0; reads are
         *    performed for at least two bytes (required for the zip translate_eol
         *    option -- not supported here).
         */
        private static void fill_window(internal_state s)
        {
            uint n, m;
            uint more;    /* Amount of free space at the end of the window. */
            uint wsize = s.w_size;

            do
            {
                more = s.window_size - s.lookahead - s.strstart;

                /* If the window is almost full and there is insufficient lookahead,
                 * move the upper half to the lower one to make room in the upper half.
                 */
                if (s.strstart >= wsize + MAX_DIST(s))
                {
                    Array.Copy(s.window, (int)wsize, s.window, 0, (int)wsize);
                    s.match_start -= wsize;
                    s.strstart -= wsize; /* we now have strstart >= MAX_DIST */
                    s.block_start -= (int)wsize;

                    /* Slide the hash table (could be avoided with 32 bit values
                     * at the expense of memory usage). We slide even when level == 0
                     * to keep the hash table consistent if we switch back to level > 0
                     * later. (Using level 0 permanently is not an optimal usage of
                     * zlib, so we don't care about this pathological case.)
                     */
                    for (n = 0; n < s.hash_size; n++)
                    {
                        m = s.head[n];
                        s.head[n] = (ushort)(m >= wsize ? m - wsize : 0);
                    }

                    for (n = 0; n < wsize; n++)
                    {
                        m = s.prev[n];
                        s.prev[n] = (ushort)(m >= wsize ? m - wsize : 0);
                        /* If n is not on any hash chain, prev[n] is garbage but
                         * its value will never be used.
                         */
                    }
                    more += wsize;
                }
                if (s.strm.avail_in == 0) return;

                /* If there was no sliding:
                 *    strstart <= WSIZE+MAX_DIST-1 && lookahead <= MIN_LOOKAHEAD - 1 &&
                 *    more == window_size - lookahead - strstart
                 * => more >= window_size - (MIN_LOOKAHEAD-1 + WSIZE + MAX_DIST-1)
                 * => more >= window_size - 2*WSIZE + 2
                 * In the BIG_MEM or MMAP case (not yet supported),
                 *   window_size == input_size + MIN_LOOKAHEAD  &&
                 *   strstart + s->lookahead <= input_size => more >= MIN_LOOKAHEAD.
                 * Otherwise, window_size == 2*WSIZE so more >= 2.
                 * If there was sliding, more >= WSIZE. So in all cases, more >= 2.
                 */
                n = (uint)read_buf(s.strm, s.window, s.strstart + s.lookahead, more);
                s.lookahead += n;

                /* Initialize the hash value now that we have some input: */
                if (s.lookahead >= (uint)Constant.MIN_MATCH)
                {
                    s.ins_h = s.window[s.strstart];
                    UPDATE_HASH(s, ref s.ins_h, s.window[s.strstart + 1]);
                }
                /* If the whole input has less than MIN_MATCH bytes, ins_h is garbage,
                 * but this is not important since only literal bytes will be emitted.
                 */

            } while (s.lookahead < (uint)Constant.MIN_LOOKAHEAD && s.strm.avail_in != 0);
        }

        private static void fill_window64(internal_state s)
        {
            uint n, m;
            uint more;    /* Amount of free space at the end of the window. */
            uint wsize = s.w_size;

            do
            {
                more = s.window_size - s.lookahead - s.strstart;

                /* The window holds 2*WSIZE bytes and a full lookahead: once strstart
                 * reaches 2*WSIZE, all the bytes above WSIZE move down.
                 */
                if (s.strstart >= wsize + s.max_dist)
                {
                    Array.Copy(s.window, (int)wsize, s.window, 0, (int)(s.window_size - wsize));
                    s.match_start -= wsize;
                    s.strstart -= wsize;
                    s.block_start -= (int)wsize;

                    for (n = 0; n < s.hash_size; n++)
                    {
                        m = s.head64[n];
                        s.head64[n] = (m >= wsize ? m - wsize : 0);
                    }

                    for (n = 0; n < wsize; n++)
                    {
                        m = s.prev64[n];
                        s.prev64[n] = (m >= wsize ? m - wsize : 0);
                    }
                    more += wsize;
                }
                if (s.strm.avail_in == 0) return;

                n = (uint)read_buf(s.strm, s.window, s.strstart + s.lookahead, more);
                s.lookahead += n;

                if (s.lookahead >= (uint)Constant.MIN_MATCH)
                {
                    s.ins_h = s.window[s.strstart];
                    UPDATE_HASH(s, ref s.ins_h, s.window[s.strstart + 1]);
                }

            } while (s.lookahead < s.min_lookahead && s.strm.avail_in != 0);
        }

        /* Set match_start to the longest match starting at the given string and
         * return its length. Matches shorter or equal to prev_length are discarded,
         * in which case the result is equal to prev_length and match_start is
         * garbage.
         * IN assertions: cur_match is the head of the hash chain for the current
         *   string (strstart) and its distance is <= MAX_DIST, and prev_length >= 1
         * OUT assertion: the match length is not greater than s->lookahead.
         */
        private static uint longest_match(internal_state s, uint cur_match)
        {
            uint chain_length = s.max_chain_length;     /* max hash chain length */
            byte[] window = s.window;
            int scan = (int)s.strstart;                 /* current string */
            int match;                                  /* matched string */
            int len;                                    /* length of current match */
            int best_len = (int)s.prev_length;          /* best match length so far */
            int nice_match = s.nice_match;              /* stop if match long enough */
            uint limit = s.strstart > MAX_DIST(s) ? s.strstart - MAX_DIST(s) : 0;
            /* Stop when cur_match becomes <= limit. To simplify the code,
             * we prevent matches with the string of window index 0.
             */
            ushort[] prev = s.prev;
            uint wmask = s.w_mask;
            int strend = (int)s.strstart + (int)Constant.MAX_MATCH;
            byte scan_end1 = window[scan + best_len - 1];
            byte scan_end = window[scan + best_len];

            /* Do not waste too much time if we already have a good match: */
            if (s.prev_length >= s.good_match)
            {
                chain_length >>= 2;
            }
            /* Do not look for matches beyond the end of the input. This is necessary
             * to make deflate deterministic.
             */
            if ((uint)nice_match > s.lookahead) nice_match = (int)s.lookahead;

            do
            {
                match = (int)cur_match;

                /* Skip to next match if the match length cannot increase
                 * or if the match length is less than 2:
                 */
                if (window[match + best_len] != scan_end ||
                    window[match + best_len - 1] != scan_end1 ||
                    window[match] != window[scan] ||
                    window[match + 1] != window[scan + 1]) continue;

                /* The check at best_len-1 can be removed because it will be made
                 * again later. (This heuristic is not always a win.)
                 * We check for insufficient lookahead only every 8th comparison;
                 * here the bytes are compared one by one up to strend.
                 */
                int sc = scan + 2;
                int mt = match + 2;
                while (sc < strend && window[sc] == window[mt])
                {
                    sc++;
                    mt++;
                }

                len = sc - scan;

                if (len > best_len)
                {
                    s.match_start = cur_match;
                    best_len = len;
                    if (len >= nice_match) break;
                    scan_end1 = window[scan + best_len - 1];
                    scan_end = window[scan + best_len];
                }
            } while ((cur_match = prev[cur_match & wmask]) > limit && --chain_length != 0);

            if ((uint)best_len <= s.lookahead) return (uint)best_len;
            return s.lookahead;
        }

        private static uint longest_match64(internal_state s, uint cur_match)
        {
            uint chain_length = s.max_chain_length;
            byte[] window = s.window;
            int scan = (int)s.strstart;
            int match;
            int len;
            int best_len = (int)s.prev_length;
            int nice_match = s.nice_match;
            uint limit = s.strstart > s.max_dist ? s.strstart - s.max_dist : 0;
            uint[] prev = s.prev64;
            uint wmask = s.w_mask;
            /* Near the end of the input the window may hold less than a full match */
            int strend = Math.Min((int)s.strstart + (int)s.max_match, window.Length);
            byte scan_end1 = window[scan + best_len - 1];
            byte scan_end = window[scan + best_len];

            if (s.prev_length >= s.good_match)
            {
                chain_length >>= 2;
            }
            if ((uint)nice_match > s.lookahead) nice_match = (int)s.lookahead;

            do
            {
                match = (int)cur_match;

                if (window[match + best_len] != scan_end ||
                    window[match + best_len - 1] != scan_end1 ||
                    window[match] != window[scan] ||
                    window[match + 1] != window[scan + 1]) continue;

                int sc = scan + 2;
                int mt = match + 2;
                while (sc < strend && window[sc] == window[mt])
                {
                    sc++;
                    mt++;
                }

                len = sc - scan;

                if (len > best_len)
                {
                    s.match_start = cur_match;
                    best_len = len;
                    if (len >= nice_match) break;
                    scan_end1 = window[scan + best_len - 1];
                    scan_end = window[scan + best_len];
                }
            } while ((cur_match = prev[cur_match & wmask]) > limit && --chain_length != 0);

            if ((uint)best_len <= s.lookahead) return (uint)best_len;
            return s.lookahead;
        }

        /* Compress as much as possible from the input stream, return the current
         * block state.
         * This function does not perform lazy evaluation of matches and inserts
         * new strings in the dictionary only for unmatched strings or for short
         * matches. It is used only for the fast compression options.
         */
        private static block_state deflate_fast(internal_state s, FlushValue flush)
        {
            uint hash_head;     /* head of the hash chain */
            bool bflush = false; /* set if current block must be flushed */

            while (true)
            {
                /* Make sure that we always have enough lookahead, except
                 * at the end of the input file. We need MAX_MATCH bytes
                 * for the next match, plus MIN_MATCH bytes to insert the
                 * string following the next match.
                 */
                if (s.lookahead < (uint)Constant.MIN_LOOKAHEAD)
                {
                    fill_window(s);
                    if (s.lookahead < (uint)Constant.MIN_LOOKAHEAD && flush == FlushValue.Z_NO_FLUSH)
                    {
                        return block_state.need_more;
                    }
                    if (s.lookahead == 0) break; /* flush the current block */
                }

                /* Insert the string window[strstart .. strstart+2] in the
                 * dictionary, and set hash_head to the head of the hash chain:
                 */
                hash_head = 0;
                if (s.lookahead >= (uint)Constant.MIN_MATCH)
                {
                    hash_head = INSERT_STRING(s, s.strstart);
                }

                /* Find the longest match, discarding those <= prev_length.
                 * At this point we have always match_length < MIN_MATCH
                 */
                if (hash_head != 0 && s.strstart - hash_head <= MAX_DIST(s))
                {
                    /* To simplify the code, we prevent matches with the string
                     * of window index 0 (in particular we have to avoid a match
                     * of the string with itself at the start of the input file).
                     */
                    if (s.strategy != CompressionStrategy.Z_HUFFMAN_ONLY)
                    {
                        s.match_length = longest_match(s, hash_head);
                    }
                    /* longest_match() sets match_start */
                }
                if (s.match_length >= (uint)Constant.MIN_MATCH)
                {
                    _tr_tally_dist(s, s.strstart - s.match_start, s.match_length - (uint)Constant.MIN_MATCH, ref bflush);

                    s.lookahead -= s.match_length;

                    /* Insert new strings in the hash table only if the match length
                     * is not too large. This saves time but degrades compression.
                     */
                    if (s.match_length <= s.max_lazy_match && s.lookahead >= (uint)Constant.MIN_MATCH)
                    {
                        s.match_length--; /* string at strstart already in hash table */
                        do
                        {
                            s.strstart++;
                            INSERT_STRING(s, s.strstart);
                            /* strstart never exceeds WSIZE-MAX_MATCH, so there are
                             * always MIN_MATCH bytes ahead.
                             */
                        } while (--s.match_length != 0);
                        s.strstart++;
                    }
                    else
                    {
                        s.strstart += s.match_length;
                        s.match_length = 0;
                        s.ins_h = s.window[s.strstart];
                        UPDATE_HASH(s, ref s.ins_h, s.window[s.strstart + 1]);
                        /* If lookahead < MIN_MATCH, ins_h is garbage, but it does not
                         * matter since it will be recomputed at next deflate call.
                         */
                    }
                }
                else
                {
                    /* No match, output a literal byte */
                    _tr_tally_lit(s, s.window[s.strstart], ref bflush);
                    s.lookahead--;
                    s.strstart++;
                }
                if (bflush)
                {
                    FLUSH_BLOCK_ONLY(s, false);
                    if (s.strm.avail_out == 0) return block_state.need_more;
                }
            }

            FLUSH_BLOCK_ONLY(s, flush == FlushValue.Z_FINISH);
            if (s.strm.avail_out == 0)
            {
                return (flush == FlushValue.Z_FINISH) ? block_state.finish_started : block_state.need_more;
            }
            return (flush == FlushValue.Z_FINISH) ? block_state.finish_done : block_state.block_done;
        }

        private static block_state deflate_fast64(internal_state s, FlushValue flush)
        {
            uint hash_head;
            bool bflush = false;

            while (true)
            {
                if (s.lookahead < s.min_lookahead)
                {
                    fill_window64(s);
                    if (s.lookahead < s.min_lookahead && flush == FlushValue.Z_NO_FLUSH)
                    {
                        return block_state.need_more;
                    }
                    if (s.lookahead == 0) break;
                }

                hash_head = 0;
                if (s.lookahead >= (uint)Constant.MIN_MATCH)
                {
                    hash_head = INSERT_STRING64(s, s.strstart);
                }

                if (hash_head != 0 && s.strstart - hash_head <= s.max_dist)
                {
                    if (s.strategy != CompressionStrategy.Z_HUFFMAN_ONLY)
                    {
                        s.match_length = longest_match64(s, hash_head);
                    }
                }
                if (s.match_length >= (uint)Constant.MIN_MATCH)
                {
                    _tr_tally_dist(s, s.strstart - s.match_start, s.match_length - (uint)Constant.MIN_MATCH, ref bflush);

                    s.lookahead -= s.match_length;

                    if (s.match_length <= s.max_lazy_match && s.lookahead >= (uint)Constant.MIN_MATCH)
                    {
                        s.match_length--;
                        do
                        {
                            s.strstart++;
                            INSERT_STRING64(s, s.strstart);
                        } while (--s.match_length != 0);
                        s.strstart++;
                    }
                    else
                    {
                        s.strstart += s.match_length;
                        s.match_length = 0;
                        s.ins_h = s.window[s.strstart];
                        UPDATE_HASH(s, ref s.ins_h, s.window[s.strstart + 1]);
                    }
                }
                else
                {
                    _tr_tally_lit(s, s.window[s.strstart], ref bflush);
                    s.lookahead--;
                    s.strstart++;
                }
                if (bflush)
                {
                    FLUSH_BLOCK_ONLY(s, false);
                    if (s.strm.avail_out == 0) return block_state.need_more;
                }
            }

            FLUSH_BLOCK_ONLY(s, flush == FlushValue.Z_FINISH);
            if (s.strm.avail_out == 0)
            {
                return (flush == FlushValue.Z_FINISH) ? block_state.finish_started : block_state.need_more;
            }
            return (flush == FlushValue.Z_FINISH) ? block_state.finish_done : block_state.block_done;
        }

        /* Same as above, but achieves better compression. We use a lazy
         * evaluation for matches: a match is finally adopted only if there is
         * no better match at the next window position.
         */
        private static block_state deflate_slow(internal_state s, FlushValue flush)
        {
            uint hash_head;     /* head of hash chain */
            bool bflush = false; /* set if current block must be flushed */

            /* Process the input block. */
            while (true)
            {
                /* Make sure that we always have enough lookahead, except
                 * at the end of the input file. We need MAX_MATCH bytes
                 * for the next match, plus MIN_MATCH bytes to insert the
                 * string following the next match.
                 */
                if (s.lookahead < (uint)Constant.MIN_LOOKAHEAD)
                {
                    fill_window(s);
                    if (s.lookahead < (uint)Constant.MIN_LOOKAHEAD && flush == FlushValue.Z_NO_FLUSH)
                    {
                        return block_state.need_more;
                    }
                    if (s.lookahead == 0) break; /* flush the current block */
                }

                /* Insert the string window[strstart .. strstart+2] in the
                 * dictionary, and set hash_head to the head of the hash chain:
                 */
                hash_head = 0;
                if (s.lookahead >= (uint)Constant.MIN_MATCH)
                {
                    hash_head = INSERT_STRING(s, s.strstart);
                }

                /* Find the longest match, discarding those <= prev_length.
                 */
                s.prev_length = s.match_length;
                s.prev_match = s.match_start;
                s.match_length = (uint)Constant.MIN_MATCH - 1;

                if (hash_head != 0 && s.prev_length < s.max_lazy_match &&
                    s.strstart - hash_head <= MAX_DIST(s))
                {
                    /* To simplify the code, we prevent matches with the string
                     * of window index 0 (in particular we have to avoid a match
                     * of the string with itself at the start of the input file).
                     */
                    if (s.strategy != CompressionStrategy.Z_HUFFMAN_ONLY)
                    {
                        s.match_length = longest_match(s, hash_head);
                    }
                    /* longest_match() sets match_start */

                    if (s.match_length <= 5 && (s.strategy == CompressionStrategy.Z_FILTERED ||
                         (s.match_length == (uint)Constant.MIN_MATCH &&
                          s.strstart - s.match_start > (uint)Constant.TOO_FAR)))
                    {
                        /* If prev_match is also MIN_MATCH, match_start is garbage
                         * but we will ignore the current match anyway.
                         */
                        s.match_length = (uint)Constant.MIN_MATCH - 1;
                    }
                }
                /* If there was a match at the previous step and the current
                 * match is not better, output the previous match:
                 */
                if (s.prev_length >= (uint)Constant.MIN_MATCH && s.match_length <= s.prev_length)
                {
                    uint max_insert = s.strstart + s.lookahead - (uint)Constant.MIN_MATCH;
                    /* Do not insert strings in hash table beyond this. */

                    _tr_tally_dist(s, s.strstart - 1 - s.prev_match, s.prev_length - (uint)Constant.MIN_MATCH, ref bflush);

                    /* Insert in hash table all strings up to the end of the match.
                     * strstart-1 and strstart are already inserted. If there is not
                     * enough lookahead, the last two strings are not inserted in
                     * the hash table.
                     */
                    s.lookahead -= s.prev_length - 1;
                    s.prev_length -= 2;
                    do
                    {
                        if (++s.strstart <= max_insert)
                        {
                            INSERT_STRING(s, s.strstart);
                        }
                    } while (--s.prev_length != 0);
                    s.match_available = 0;
                    s.match_length = (uint)Constant.MIN_MATCH - 1;
                    s.strstart++;

                    if (bflush)
                    {
                        FLUSH_BLOCK_ONLY(s, false);
                        if (s.strm.avail_out == 0) return block_state.need_more;
                    }
                }
                else if (s.match_available != 0)
                {
                    /* If there was no match at the previous position, output a
                     * single literal. If there was a match but the current match
                     * is longer, truncate the previous match to a single literal.
                     */
                    _tr_tally_lit(s, s.window[s.strstart - 1], ref bflush);
                    if (bflush)
                    {
                        FLUSH_BLOCK_ONLY(s, false);
                    }
                    s.strstart++;
                    s.lookahead--;
                    if (s.strm.avail_out == 0) return block_state.need_more;
                }
                else
                {
                    /* There is no previous match to compare with, wait for
                     * the next step to decide.
                     */
                    s.match_available = 1;
                    s.strstart++;
                    s.lookahead--;
                }
            }

            if (s.match_available != 0)
            {
                _tr_tally_lit(s, s.window[s.strstart - 1], ref bflush);
                s.match_available = 0;
            }
            FLUSH_BLOCK_ONLY(s, flush == FlushValue.Z_FINISH);
            if (s.strm.avail_out == 0)
            {
                return (flush == FlushValue.Z_FINISH) ? block_state.finish_started : block_state.need_more;
            }
            return (flush == FlushValue.Z_FINISH) ? block_state.finish_done : block_state.block_done;
        }

        private static block_state deflate_slow64(internal_state s, FlushValue flush)
        {
            uint hash_head;
            bool bflush = false;

            while (true)
            {
                if (s.lookahead < s.min_lookahead)
                {
                    fill_window64(s);
                    if (s.lookahead < s.min_lookahead && flush == FlushValue.Z_NO_FLUSH)
                    {
                        return block_state.need_more;
                    }
                    if (s.lookahead == 0) break;
                }

                hash_head = 0;
                if (s.lookahead >= (uint)Constant.MIN_MATCH)
                {
                    hash_head = INSERT_STRING64(s, s.strstart);
                }

                s.prev_length = s.match_length;
                s.prev_match = s.match_start;
                s.match_length = (uint)Constant.MIN_MATCH - 1;

                if (hash_head != 0 && s.prev_length < s.max_lazy_match &&
                    s.strstart - hash_head <= s.max_dist)
                {
                    if (s.strategy != CompressionStrategy.Z_HUFFMAN_ONLY)
                    {
                        s.match_length = longest_match64(s, hash_head);
                    }

                    if (s.match_length <= 5 && (s.strategy == CompressionStrategy.Z_FILTERED ||
                         (s.match_length == (uint)Constant.MIN_MATCH &&
                          s.strstart - s.match_start > (uint)Constant.TOO_FAR)))
                    {
                        s.match_length = (uint)Constant.MIN_MATCH - 1;
                    }
                }

                if (s.prev_length >= (uint)Constant.MIN_MATCH && s.match_length <= s.prev_length)
                {
                    uint max_insert = s.strstart + s.lookahead - (uint)Constant.MIN_MATCH;

                    _tr_tally_dist(s, s.strstart - 1 - s.prev_match, s.prev_length - (uint)Constant.MIN_MATCH, ref bflush);

                    s.lookahead -= s.prev_length - 1;
                    s.prev_length -= 2;
                    do
                    {
                        if (++s.strstart <= max_insert)
                        {
                            INSERT_STRING64(s, s.strstart);
                        }
                    } while (--s.prev_length != 0);
                    s.match_available = 0;
                    s.match_length = (uint)Constant.MIN_MATCH - 1;
                    s.strstart++;

                    if (bflush)
                    {
                        FLUSH_BLOCK_ONLY(s, false);
                        if (s.strm.avail_out == 0) return block_state.need_more;
                    }
                }
                else if (s.match_available != 0)
                {
                    _tr_tally_lit(s, s.window[s.strstart - 1], ref bflush);
                    if (bflush)
                    {
                        FLUSH_BLOCK_ONLY(s, false);
                    }
                    s.strstart++;
                    s.lookahead--;
                    if (s.strm.avail_out == 0) return block_state.need_more;
                }
                else
                {
                    s.match_available = 1;
                    s.strstart++;
                    s.lookahead--;
                }
            }

            if (s.match_available != 0)
            {
                _tr_tally_lit(s, s.window[s.strstart - 1], ref bflush);
                s.match_available = 0;
            }
            FLUSH_BLOCK_ONLY(s, flush == FlushValue.Z_FINISH);
            if (s.strm.avail_out == 0)
            {
                return (flush == FlushValue.Z_FINISH) ? block_state.finish_started : block_state.need_more;
            }
            return (flush == FlushValue.Z_FINISH) ? block_state.finish_done : block_state.block_done;
        }

        /* Save the match info and tally the frequency counts. Return true if
         * the current block must be flushed.
         * dist: distance of matched string, 0 for a literal
         * lc: match length-MIN_MATCH or unmatched char (if dist==0)
         */
        internal static bool _tr_tally(internal_state s, uint dist, uint lc)
        {
            int d = s.d_buf + (int)s.last_lit * DIST_SIZE;
            int l = s.l_buf + (int)s.last_lit * LC_SIZE;

            s.pending_buf[d] = (byte)dist;
            s.pending_buf[d + 1] = (byte)(dist >> 8);
            s.pending_buf[d + 2] = (byte)(dist >> 16);
            s.pending_buf[d + 3] = (byte)(dist >> 24);
            s.pending_buf[l] = (byte)lc;
            s.pending_buf[l + 1] = (byte)(lc >> 8);
            s.last_lit++;

            if (dist == 0)
            {
                /* lc is the unmatched char */
                s.dyn_ltree[lc].Freq++;
            }
            else
            {
                s.matches++;
                /* Here, lc is the match length - MIN_MATCH */
                dist--;             /* dist = match distance - 1 */
                s.dyn_ltree[Tree.length_code(s, (int)lc) + (int)Constant.LITERALS + 1].Freq++;
                s.dyn_dtree[Tree.d_code((int)dist)].Freq++;
            }

            return (s.last_lit == s.lit_bufsize - 1);
            /* We avoid equality with lit_bufsize because of wraparound at 64K
             * on 16 bit machines and because stored blocks are restricted to
             * 64K-1 bytes.
             */
        }

        /* The distance (0 for a literal) of the tallied symbol lx of the current block */
        internal static int get_dist(internal_state s, uint lx)
        {
            int d = s.d_buf + (int)lx * DIST_SIZE;
            return s.pending_buf[d] | (s.pending_buf[d + 1] << 8) | (s.pending_buf[d + 2] << 16) | (s.pending_buf[d + 3] << 24);
        }

        /* The literal, or match length - MIN_MATCH, of the tallied symbol lx of the current block */
        internal static int get_lc(internal_state s, uint lx)
        {
            int l = s.l_buf + (int)lx * LC_SIZE;
            return s.pending_buf[l] | (s.pending_buf[l + 1] << 8);
        }
    }
}
