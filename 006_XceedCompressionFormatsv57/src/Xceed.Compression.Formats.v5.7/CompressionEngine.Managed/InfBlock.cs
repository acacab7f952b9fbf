using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
    /* Decoding of the deflate blocks: stored, fixed and dynamic blocks, the
     * Huffman tables they use and the literal/length/distance codes.
     *
     * The output goes through the sliding window, which is flushed to the
     * caller's output buffer as it fills. Decoding stops wherever input or
     * output runs out and goes on at the next call.
     *
     * Deflate64 (compMethod 9) adds the distance codes 30 and 31 (14 extra
     * bits each) and turns the length code 285 into a base length of 3 with
     * 16 extra bits; its window is 64K.
     */
    internal class InfBlock
    {
        internal enum inflate_block_mode
        {
            TYPE = 0,   /* get type bits (3, including end bit) */
            LENS = 1,   /* get lengths for stored */
            STORED = 2, /* processing stored block */
            TABLE = 3,  /* get table lengths */
            BTREE = 4,  /* get bit lengths tree for a dynamic block */
            DTREE = 5,  /* get length, distance trees for a dynamic block */
            CODES = 6,  /* processing fixed or dynamic block */
            DRY = 7,    /* output remaining window bytes */
            DONE = 8,   /* finished last block, done */
            BAD = 9     /* got a data error--stuck here */
        }

        internal enum inflate_codes_mode
        {
            START = 0,  /* x: set up for LEN */
            LEN = 1,    /* i: get length/literal/eob next */
            LENEXT = 2, /* i: getting length extra (have base) */
            DIST = 3,   /* i: get distance next */
            DISTEXT = 4,/* i: getting distance extra */
            COPY = 5,   /* o: copying bytes in window, waiting for space */
            LIT = 6,    /* o: got literal, waiting for output space */
            WASH = 7,   /* o: got eob, possibly still output waiting */
            END = 8,    /* x: got eob and all data flushed */
            BADCODE = 9 /* x: got error */
        }

        private const int BMAX = 15;    /* maximum bit length of any code */

        /* And'ing with mask[n] masks the lower n bits */
        private static readonly uint[] inflate_mask = new uint[]
        {
            0x0000, 0x0001, 0x0003, 0x0007, 0x000f, 0x001f, 0x003f, 0x007f, 0x00ff,
            0x01ff, 0x03ff, 0x07ff, 0x0fff, 0x1fff, 0x3fff, 0x7fff, 0xffff
        };

        /* Order of the bit length code lengths */
        private static readonly int[] border = new int[] { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

        /* Copy lengths for literal codes 257..285 */
        private static readonly uint[] cplens = new uint[]
        {
            3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31,
            35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258
        };

        /* Extra bits for literal codes 257..285 */
        private static readonly int[] cplext = new int[]
        {
            0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2,
            3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0
        };

        /* Deflate64: code 285 is a base length of 3 with 16 extra bits */
        private static readonly uint[] cplens64 = new uint[]
        {
            3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31,
            35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 3
        };

        private static readonly int[] cplext64 = new int[]
        {
            0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2,
            3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 16
        };

        /* Copy offsets for distance codes 0..31 (30 and 31 for Deflate64 only) */
        private static readonly uint[] cpdist = new uint[]
        {
            1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193,
            257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145,
            8193, 12289, 16385, 24577, 32769, 49153
        };

        /* Extra bits for distance codes */
        private static readonly int[] cpdext = new int[]
        {
            0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6,
            7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13, 14, 14
        };

        /* A Huffman decoding table: indexed by the next bits of input (first bit
         * in the lowest position), each entry holds (symbol << 4) | code length,
         * or 0 where no code of the tree starts with those bits.
         */
        internal class inflate_huft
        {
            internal int[] table;
            internal int bits;      /* number of bits indexing table: the longest code */
        }

        internal class inflate_codes_state
        {
            internal inflate_codes_mode mode;   /* current inflate_codes mode */
            internal uint len;                  /* length of the match to copy */
            internal uint dist;                 /* distance back to copy from */
            internal uint lit;                  /* literal */
            internal int get;                   /* bits to get for extra */
            internal inflate_huft ltree;        /* literal/length/eob tree */
            internal inflate_huft dtree;        /* distance tree */
            internal uint[] lbase;              /* base lengths of the length codes */
            internal int[] lext;                /* extra bits of the length codes */
            internal uint dcodes;               /* number of valid distance codes */
        }

        internal class inflate_blocks_state
        {
            internal inflate_block_mode mode;   /* current inflate_block mode */

            internal uint left;                 /* if STORED, bytes left to copy */

            internal uint table;                /* table lengths (14 bits) */
            internal uint index;                /* index into blens (or border) */
            internal uint[] blens;              /* bit lengths of codes */
            internal inflate_huft tb;           /* bit length decoding tree */

            internal inflate_codes_state codes; /* if CODES, current state */

            internal bool last;                 /* true if this block is the last block */

            internal int bitk;                  /* bits in bit buffer */
            internal ulong bitb;                /* bit buffer */
            internal inflate_huft[] hufts;      /* tables of the dynamic blocks */
            internal byte[] window;             /* sliding window */
            internal uint end;                  /* one byte after sliding window */
            internal uint read;                 /* window read pointer */
            internal uint write;                /* window write pointer */
            internal bool checkfn;              /* update the Adler-32 check of the output */
            internal uint check;                /* check on output */
        }

        private static readonly inflate_huft fixed_tl = new inflate_huft();
        private static readonly inflate_huft fixed_td = new inflate_huft();

        static InfBlock()
        {
            uint[] c = new uint[288];
            int k;

            /* literal table */
            for (k = 0; k < 144; k++) c[k] = 8;
            for (; k < 256; k++) c[k] = 9;
            for (; k < 280; k++) c[k] = 7;
            for (; k < 288; k++) c[k] = 8;
            huft_build(c, 0, 288, fixed_tl, false);

            /* distance table */
            for (k = 0; k < 32; k++) c[k] = 5;
            huft_build(c, 0, 32, fixed_td, false);
        }

        internal static inflate_blocks_state inflate_blocks_new(ref z_stream_s z, bool c, uint w)
        {
            inflate_blocks_state s = new inflate_blocks_state();
            uint check = 0;

            s.hufts = new inflate_huft[] { new inflate_huft(), new inflate_huft(), new inflate_huft() };
            s.window = new byte[w];
            s.end = w;
            s.checkfn = c;
            s.mode = inflate_block_mode.TYPE;
            inflate_blocks_reset(s, ref z, ref check);
            return s;
        }

        internal static void inflate_blocks_reset(inflate_blocks_state s, ref z_stream_s z, ref uint c)
        {
            c = s.check;
            s.blens = null;
            s.codes = null;
            s.mode = inflate_block_mode.TYPE;
            s.bitk = 0;
            s.bitb = 0;
            s.read = s.write = 0;
            if (s.checkfn)
            {
                z.adler = s.check = XZLib.Adler32(0, null, 0, 0);
            }
        }

        internal static ReturnCode inflate_blocks_free(ref inflate_blocks_state s, ref z_stream_s z)
        {
            uint check = 0;

            inflate_blocks_reset(s, ref z, ref check);
            s.window = null;
            s.hufts = null;
            s = null;
            return ReturnCode.Z_OK;
        }

        internal static ReturnCode inflate_blocks(ref inflate_blocks_state s, ref z_stream_s z, ReturnCode r)
        {
            uint t;             /* temporary storage */
            ulong b;            /* bit buffer */
            int k;              /* bits in bit buffer */
            uint p;             /* input data pointer */
            uint n;             /* bytes available there */
            uint q;             /* output window write pointer */
            uint m;             /* bytes to end of window or read pointer */

            /* copy input/output information to locals (LEAVE restores) */
            p = z.next_in_index;
            n = z.avail_in;
            b = s.bitb;
            k = s.bitk;
            q = s.write;
            m = WAVAIL(s, q);

            /* process input based on current state */
            while (true)
            {
                switch (s.mode)
                {
                    case inflate_block_mode.TYPE:
                        if (!NEEDBITS(z, 3, ref b, ref k, ref p, ref n, ref r)) return LEAVE(s, z, r, b, k, p, n, q);
                        t = (uint)b & 7;
                        s.last = (t & 1) != 0;
                        switch (t >> 1)
                        {
                            case 0:                         /* stored */
                                b >>= 3; k -= 3;
                                t = (uint)k & 7;            /* go to byte boundary */
                                b >>= (int)t; k -= (int)t;
                                s.mode = inflate_block_mode.LENS; /* get length of stored block */
                                break;
                            case 1:                         /* fixed */
                                s.codes = inflate_codes_new(fixed_tl, fixed_td, z);
                                b >>= 3; k -= 3;
                                s.mode = inflate_block_mode.CODES;
                                break;
                            case 2:                         /* dynamic */
                                b >>= 3; k -= 3;
                                s.mode = inflate_block_mode.TABLE;
                                break;
                            default:                        /* illegal */
                                b >>= 3; k -= 3;
                                s.mode = inflate_block_mode.BAD;
                                z.msg = "invalid block type";
                                r = ReturnCode.Z_DATA_ERROR;
                                return LEAVE(s, z, r, b, k, p, n, q);
                        }
                        break;

                    case inflate_block_mode.LENS:
                        if (!NEEDBITS(z, 32, ref b, ref k, ref p, ref n, ref r)) return LEAVE(s, z, r, b, k, p, n, q);
                        if ((((~b) >> 16) & 0xffff) != (b & 0xffff))
                        {
                            s.mode = inflate_block_mode.BAD;
                            z.msg = "invalid stored block lengths";
                            r = ReturnCode.Z_DATA_ERROR;
                            return LEAVE(s, z, r, b, k, p, n, q);
                        }
                        s.left = (uint)b & 0xffff;
                        b = 0;
                        k = 0;                      /* dump bits */
                        s.mode = s.left != 0 ? inflate_block_mode.STORED : (s.last ? inflate_block_mode.DRY : inflate_block_mode.TYPE);
                        break;

                    case inflate_block_mode.STORED:
                        if (n == 0) return LEAVE(s, z, r, b, k, p, n, q);
                        if (!NEEDOUT(s, z, ref r, ref q, ref m)) return LEAVE(s, z, r, b, k, p, n, q);
                        t = s.left;
                        if (t > n) t = n;
                        if (t > m) t = m;
                        Array.Copy(z.next_in, (int)p, s.window, (int)q, (int)t);
                        p += t; n -= t;
                        q += t; m -= t;
                        if ((s.left -= t) != 0) break;
                        s.mode = s.last ? inflate_block_mode.DRY : inflate_block_mode.TYPE;
                        break;

                    case inflate_block_mode.TABLE:
                        if (!NEEDBITS(z, 14, ref b, ref k, ref p, ref n, ref r)) return LEAVE(s, z, r, b, k, p, n, q);
                        s.table = t = (uint)b & 0x3fff;
                        if ((t & 0x1f) > 29 || ((t >> 5) & 0x1f) + 1 > inflate_codes_dcodes(z))
                        {
                            s.mode = inflate_block_mode.BAD;
                            z.msg = "too many length or distance symbols";
                            r = ReturnCode.Z_DATA_ERROR;
                            return LEAVE(s, z, r, b, k, p, n, q);
                        }
                        t = 258 + (t & 0x1f) + ((t >> 5) & 0x1f);
                        s.blens = new uint[t];
                        b >>= 14; k -= 14;
                        s.index = 0;
                        s.mode = inflate_block_mode.BTREE;
                        goto case inflate_block_mode.BTREE;

                    case inflate_block_mode.BTREE:
                        while (s.index < 4 + (s.table >> 10))
                        {
                            if (!NEEDBITS(z, 3, ref b, ref k, ref p, ref n, ref r)) return LEAVE(s, z, r, b, k, p, n, q);
                            s.blens[border[s.index++]] = (uint)b & 7;
                            b >>= 3; k -= 3;
                        }
                        while (s.index < 19)
                        {
                            s.blens[border[s.index++]] = 0;
                        }
                        s.tb = s.hufts[0];
                        {
                            ReturnCode rc = inflate_trees_bits(s.blens, s.tb, z);
                            if (rc != ReturnCode.Z_OK)
                            {
                                r = rc;
                                if (r == ReturnCode.Z_DATA_ERROR)
                                {
                                    s.blens = null;
                                    s.mode = inflate_block_mode.BAD;
                                }
                                return LEAVE(s, z, r, b, k, p, n, q);
                            }
                        }
                        s.index = 0;
                        s.mode = inflate_block_mode.DTREE;
                        goto case inflate_block_mode.DTREE;

                    case inflate_block_mode.DTREE:
                        while (s.index < 258 + (s.table & 0x1f) + ((s.table >> 5) & 0x1f))
                        {
                            uint i, j, c;

                            int e = decode(s.tb, z, ref b, ref k, ref p, ref n, ref r);
                            if (e < 0) return LEAVE(s, z, r, b, k, p, n, q);
                            int bits = e & 15;
                            c = (uint)(e >> 4);
                            if (c < 16)
                            {
                                b >>= bits; k -= bits;
                                s.blens[s.index++] = c;
                            }
                            else /* c == 16..18 */
                            {
                                i = c == 18 ? 7u : c - 14;
                                j = c == 18 ? 11u : 3u;
                                if (!NEEDBITS(z, bits + (int)i, ref b, ref k, ref p, ref n, ref r)) return LEAVE(s, z, r, b, k, p, n, q);
                                b >>= bits; k -= bits;
                                j += (uint)b & inflate_mask[i];
                                b >>= (int)i; k -= (int)i;
                                i = s.index;
                                t = s.table;
                                if (i + j > 258 + (t & 0x1f) + ((t >> 5) & 0x1f) ||
                                    (c == 16 && i < 1))
                                {
                                    s.blens = null;
                                    s.mode = inflate_block_mode.BAD;
                                    z.msg = "invalid bit length repeat";
                                    r = ReturnCode.Z_DATA_ERROR;
                                    return LEAVE(s, z, r, b, k, p, n, q);
                                }
                                c = c == 16 ? s.blens[i - 1] : 0;
                                do
                                {
                                    s.blens[i++] = c;
                                } while (--j != 0);
                                s.index = i;
                            }
                        }
                        s.tb = null;
                        {
                            inflate_huft tl = s.hufts[1];
                            inflate_huft td = s.hufts[2];

                            t = s.table;
                            ReturnCode rc = inflate_trees_dynamic(257 + (t & 0x1f), 1 + ((t >> 5) & 0x1f), s.blens, tl, td, z);
                            if (rc != ReturnCode.Z_OK)
                            {
                                if (rc == ReturnCode.Z_DATA_ERROR)
                                {
                                    s.blens = null;
                                    s.mode = inflate_block_mode.BAD;
                                }
                                r = rc;
                                return LEAVE(s, z, r, b, k, p, n, q);
                            }
                            s.codes = inflate_codes_new(tl, td, z);
                        }
                        s.blens = null;
                        s.mode = inflate_block_mode.CODES;
                        goto case inflate_block_mode.CODES;

                    case inflate_block_mode.CODES:
                        /* UPDATE */
                        s.bitb = b;
                        s.bitk = k;
                        z.avail_in = n;
                        z.total_in += p - z.next_in_index;
                        z.next_in_index = p;
                        s.write = q;

                        if ((r = inflate_codes(s, z, r)) != ReturnCode.Z_STREAM_END)
                        {
                            return inflate_flush(s, z, r);
                        }
                        r = ReturnCode.Z_OK;
                        s.codes = null;

                        /* LOAD */
                        p = z.next_in_index;
                        n = z.avail_in;
                        b = s.bitb;
                        k = s.bitk;
                        q = s.write;
                        m = WAVAIL(s, q);

                        if (!s.last)
                        {
                            s.mode = inflate_block_mode.TYPE;
                            break;
                        }
                        s.mode = inflate_block_mode.DRY;
                        goto case inflate_block_mode.DRY;

                    case inflate_block_mode.DRY:
                        /* FLUSH */
                        s.write = q;
                        r = inflate_flush(s, z, r);
                        q = s.write;
                        m = WAVAIL(s, q);

                        if (s.read != s.write) return LEAVE(s, z, r, b, k, p, n, q);
                        s.mode = inflate_block_mode.DONE;
                        goto case inflate_block_mode.DONE;

                    case inflate_block_mode.DONE:
                        r = ReturnCode.Z_STREAM_END;
                        return LEAVE(s, z, r, b, k, p, n, q);

                    case inflate_block_mode.BAD:
                        r = ReturnCode.Z_DATA_ERROR;
                        return LEAVE(s, z, r, b, k, p, n, q);

                    default:
                        r = ReturnCode.Z_STREAM_ERROR;
                        return LEAVE(s, z, r, b, k, p, n, q);
                }
            }
        }

        /* Decode the literals, lengths and distances of a fixed or dynamic block
         * into the window, up to the end of block code.
         */
        private static ReturnCode inflate_codes(inflate_blocks_state s, z_stream_s z, ReturnCode r)
        {
            inflate_codes_state c = s.codes;
            int e;              /* table entry */
            ulong b;            /* bit buffer */
            int k;              /* bits in bit buffer */
            uint p;             /* input data pointer */
            uint n;             /* bytes available there */
            uint q;             /* output window write pointer */
            uint m;             /* bytes to end of window or read pointer */

            /* copy input/output information to locals (LEAVE restores) */
            p = z.next_in_index;
            n = z.avail_in;
            b = s.bitb;
            k = s.bitk;
            q = s.write;
            m = WAVAIL(s, q);

            /* process input and output based on current state */
            while (true)
            {
                switch (c.mode)
                {
                    case inflate_codes_mode.START:
                        c.mode = inflate_codes_mode.LEN;
                        goto case inflate_codes_mode.LEN;

                    case inflate_codes_mode.LEN:
                        e = decode(c.ltree, z, ref b, ref k, ref p, ref n, ref r);
                        if (e < 0) return LEAVE(s, z, r, b, k, p, n, q);
                        if (e == 0)
                        {
                            c.mode = inflate_codes_mode.BADCODE;
                            z.msg = "invalid literal/length code";
                            r = ReturnCode.Z_DATA_ERROR;
                            return LEAVE(s, z, r, b, k, p, n, q);
                        }
                        b >>= (e & 15); k -= (e & 15);
                        e >>= 4;
                        if (e < 256)                /* literal */
                        {
                            c.lit = (uint)e;
                            c.mode = inflate_codes_mode.LIT;
                            break;
                        }
                        if (e == 256)               /* end of block */
                        {
                            c.mode = inflate_codes_mode.WASH;
                            break;
                        }
                        e -= 257;
                        if (e >= c.lbase.Length)    /* 286 and 287 are no codes */
                        {
                            c.mode = inflate_codes_mode.BADCODE;
                            z.msg = "invalid literal/length code";
                            r = ReturnCode.Z_DATA_ERROR;
                            return LEAVE(s, z, r, b, k, p, n, q);
                        }
                        c.get = c.lext[e];
                        c.len = c.lbase[e];
                        c.mode = inflate_codes_mode.LENEXT;
                        goto case inflate_codes_mode.LENEXT;

                    case inflate_codes_mode.LENEXT:
                        if (!NEEDBITS(z, c.get, ref b, ref k, ref p, ref n, ref r)) return LEAVE(s, z, r, b, k, p, n, q);
                        c.len += (uint)b & inflate_mask[c.get];
                        b >>= c.get; k -= c.get;
                        c.mode = inflate_codes_mode.DIST;
                        goto case inflate_codes_mode.DIST;

                    case inflate_codes_mode.DIST:
                        e = decode(c.dtree, z, ref b, ref k, ref p, ref n, ref r);
                        if (e < 0) return LEAVE(s, z, r, b, k, p, n, q);
                        if (e == 0 || (uint)(e >> 4) >= c.dcodes)
                        {
                            c.mode = inflate_codes_mode.BADCODE;
                            z.msg = "invalid distance code";
                            r = ReturnCode.Z_DATA_ERROR;
                            return LEAVE(s, z, r, b, k, p, n, q);
                        }
                        b >>= (e & 15); k -= (e & 15);
                        e >>= 4;
                        c.get = cpdext[e];
                        c.dist = cpdist[e];
                        c.mode = inflate_codes_mode.DISTEXT;
                        goto case inflate_codes_mode.DISTEXT;

                    case inflate_codes_mode.DISTEXT:
                        if (!NEEDBITS(z, c.get, ref b, ref k, ref p, ref n, ref r)) return LEAVE(s, z, r, b, k, p, n, q);
                        c.dist += (uint)b & inflate_mask[c.get];
                        b >>= c.get; k -= c.get;
                        c.mode = inflate_codes_mode.COPY;
                        goto case inflate_codes_mode.COPY;

                    case inflate_codes_mode.COPY:
                        {
                            /* pointer to copy from: modulo window size */
                            long from = (long)q - c.dist;
                            while (from < 0) from += s.end;
                            uint f = (uint)from;

                            while (c.len != 0)
                            {
                                if (!NEEDOUT(s, z, ref r, ref q, ref m)) return LEAVE(s, z, r, b, k, p, n, q);

                                uint count = c.len < m ? c.len : m;
                                c.len -= count;
                                m -= count;
                                byte[] window = s.window;
                                while (count-- != 0)
                                {
                                    window[q++] = window[f++];
                                    if (f == s.end) f = 0;
                                }
                            }
                        }
                        c.mode = inflate_codes_mode.START;
                        break;

                    case inflate_codes_mode.LIT:
                        if (!NEEDOUT(s, z, ref r, ref q, ref m)) return LEAVE(s, z, r, b, k, p, n, q);
                        s.window[q++] = (byte)c.lit;
                        m--;
                        c.mode = inflate_codes_mode.START;
                        break;

                    case inflate_codes_mode.WASH:
                        if (k > 7)        /* return unused byte, if any */
                        {
                            k -= 8;
                            n++;
                            p--;            /* can always return one */
                        }
                        /* FLUSH */
                        s.write = q;
                        r = inflate_flush(s, z, r);
                        q = s.write;
                        m = WAVAIL(s, q);

                        if (s.read != s.write) return LEAVE(s, z, r, b, k, p, n, q);
                        c.mode = inflate_codes_mode.END;
                        goto case inflate_codes_mode.END;

                    case inflate_codes_mode.END:
                        r = ReturnCode.Z_STREAM_END;
                        return LEAVE(s, z, r, b, k, p, n, q);

                    case inflate_codes_mode.BADCODE:
                        r = ReturnCode.Z_DATA_ERROR;
                        return LEAVE(s, z, r, b, k, p, n, q);

                    default:
                        r = ReturnCode.Z_STREAM_ERROR;
                        return LEAVE(s, z, r, b, k, p, n, q);
                }
            }
        }

        private static inflate_codes_state inflate_codes_new(inflate_huft tl, inflate_huft td, z_stream_s z)
        {
            bool deflate64 = ((XInflate.internal_state)z.state).compMethod == (int)XZLib.Constant.Z_DEFLATED64;
            inflate_codes_state c = new inflate_codes_state();

            c.mode = inflate_codes_mode.START;
            c.ltree = tl;
            c.dtree = td;
            c.lbase = deflate64 ? cplens64 : cplens;
            c.lext = deflate64 ? cplext64 : cplext;
            c.dcodes = inflate_codes_dcodes(z);
            return c;
        }

        /* Number of distance codes of the stream's method */
        private static uint inflate_codes_dcodes(z_stream_s z)
        {
            return ((XInflate.internal_state)z.state).compMethod == (int)XZLib.Constant.Z_DEFLATED64 ? 32u : 30u;
        }

        /* Build the table of the code length codes */
        private static ReturnCode inflate_trees_bits(uint[] c, inflate_huft tb, z_stream_s z)
        {
            ReturnCode r = huft_build(c, 0, 19, tb, true);

            if (r == ReturnCode.Z_DATA_ERROR)
            {
                z.msg = "oversubscribed dynamic bit lengths tree";
            }
            else if (r == ReturnCode.Z_BUF_ERROR || tb.bits == 0)
            {
                z.msg = "incomplete dynamic bit lengths tree";
                r = ReturnCode.Z_DATA_ERROR;
            }
            return r;
        }

        /* Build the literal/length and distance tables of a dynamic block */
        private static ReturnCode inflate_trees_dynamic(uint nl, uint nd, uint[] c, inflate_huft tl, inflate_huft td, z_stream_s z)
        {
            ReturnCode r;

            /* build literal/length tree */
            r = huft_build(c, 0, (int)nl, tl, false);
            if (r != ReturnCode.Z_OK || c[256] == 0)
            {
                if (r == ReturnCode.Z_DATA_ERROR)
                {
                    z.msg = "oversubscribed literal/length tree";
                }
                else if (r == ReturnCode.Z_BUF_ERROR)
                {
                    z.msg = "incomplete literal/length tree";
                }
                else
                {
                    z.msg = "missing end-of-block code";
                }
                return ReturnCode.Z_DATA_ERROR;
            }

            /* build distance tree */
            r = huft_build(c, (int)nl, (int)nd, td, false);
            if (r != ReturnCode.Z_OK)
            {
                if (r == ReturnCode.Z_DATA_ERROR)
                {
                    z.msg = "oversubscribed distance tree";
                }
                else
                {
                    z.msg = "incomplete distance tree";
                }
                return ReturnCode.Z_DATA_ERROR;
            }

            return ReturnCode.Z_OK;
        }

        /* Given a list of code lengths b[off..off+n-1], build the decoding table of
         * the canonical Huffman code they describe (RFC 1951, 3.2.2). Return Z_OK
         * on success, Z_DATA_ERROR if the lengths are over-subscribed, and
         * Z_BUF_ERROR if they describe an incomplete code. An incomplete code is
         * allowed for a single code of length 1 (and for no code at all), except
         * for the code length codes.
         */
        private static ReturnCode huft_build(uint[] b, int off, int n, inflate_huft h, bool codes)
        {
            int[] count = new int[BMAX + 1];    /* number of codes of each length */
            int[] next = new int[BMAX + 1];     /* next code of each length */
            int len;
            int sym;

            for (sym = 0; sym < n; sym++)
            {
                count[b[off + sym]]++;
            }
            count[0] = 0;

            int max = BMAX;
            while (max > 0 && count[max] == 0) max--;

            int size = 1 << max;
            if (h.table == null || h.table.Length < size)
            {
                h.table = new int[Math.Max(size, 1 << 9)];
            }

            if (max == 0)
            {
                /* no codes: every lookup fails */
                h.table[0] = 0;
                h.bits = 0;
                return ReturnCode.Z_OK;
            }

            /* check for an over-subscribed or incomplete set of lengths */
            int left = 1;
            for (len = 1; len <= BMAX; len++)
            {
                left <<= 1;
                left -= count[len];
                if (left < 0) return ReturnCode.Z_DATA_ERROR;
            }
            if (left > 0 && (codes || max != 1)) return ReturnCode.Z_BUF_ERROR;

            /* first code of each length */
            int code = 0;
            for (len = 1; len <= BMAX; len++)
            {
                code = (code + count[len - 1]) << 1;
                next[len] = code;
            }

            Array.Clear(h.table, 0, size);
            for (sym = 0; sym < n; sym++)
            {
                len = (int)b[off + sym];
                if (len == 0) continue;

                /* the code is sent most significant bit first: reverse it */
                int c = next[len]++;
                int rev = 0;
                for (int i = 0; i < len; i++)
                {
                    rev = (rev << 1) | (c & 1);
                    c >>= 1;
                }

                int entry = (sym << 4) | len;
                for (int i = rev; i < size; i += 1 << len)
                {
                    h.table[i] = entry;
                }
            }
            h.bits = max;
            return ReturnCode.Z_OK;
        }

        /* Look up the next code of table h in the bit buffer, getting more input as
         * needed, without removing the code's bits. Return the table entry, 0 for
         * bits that start no code, or -1 when the input runs out first.
         */
        private static int decode(inflate_huft h, z_stream_s z, ref ulong b, ref int k, ref uint p, ref uint n, ref ReturnCode r)
        {
            ulong mask = (1UL << h.bits) - 1;

            while (true)
            {
                int e = h.table[(int)(b & mask)];
                int len = e & 15;

                if (len != 0 && len <= k) return e;
                if (k >= h.bits) return 0;
                if (n == 0) return -1;

                r = ReturnCode.Z_OK;
                n--;
                b |= (ulong)z.next_in[p++] << k;
                k += 8;
            }
        }

        /* Get at least j bits in the bit buffer; false when the input runs out first */
        private static bool NEEDBITS(z_stream_s z, int j, ref ulong b, ref int k, ref uint p, ref uint n, ref ReturnCode r)
        {
            while (k < j)
            {
                if (n == 0) return false;
                r = ReturnCode.Z_OK;
                n--;
                b |= (ulong)z.next_in[p++] << k;
                k += 8;
            }
            return true;
        }

        /* Bytes that may be written in the window at q */
        private static uint WAVAIL(inflate_blocks_state s, uint q)
        {
            return q < s.read ? s.read - q - 1 : s.end - q;
        }

        /* Make room in the window for at least one byte: wrap around, or flush the
         * window to the output; false when the output is full.
         */
        private static bool NEEDOUT(inflate_blocks_state s, z_stream_s z, ref ReturnCode r, ref uint q, ref uint m)
        {
            if (m == 0)
            {
                if (q == s.end && s.read != 0)
                {
                    q = 0;
                    m = WAVAIL(s, q);
                }
                if (m == 0)
                {
                    s.write = q;
                    r = inflate_flush(s, z, r);
                    q = s.write;
                    m = WAVAIL(s, q);

                    if (q == s.end && s.read != 0)
                    {
                        q = 0;
                        m = WAVAIL(s, q);
                    }
                    if (m == 0) return false;
                }
            }
            r = ReturnCode.Z_OK;
            return true;
        }

        /* Save the local state and flush the window */
        private static ReturnCode LEAVE(inflate_blocks_state s, z_stream_s z, ReturnCode r, ulong b, int k, uint p, uint n, uint q)
        {
            s.bitb = b;
            s.bitk = k;
            z.avail_in = n;
            z.total_in += p - z.next_in_index;
            z.next_in_index = p;
            s.write = q;
            return inflate_flush(s, z, r);
        }

        /* copy as much as possible from the sliding window to the output area */
        internal static ReturnCode inflate_flush(inflate_blocks_state s, z_stream_s z, ReturnCode r)
        {
            uint n;
            uint p;
            uint q;

            /* local copies of source and destination pointers */
            p = z.next_out_index;
            q = s.read;

            /* compute number of bytes to copy as far as end of window */
            n = (q <= s.write ? s.write : s.end) - q;
            if (n > z.avail_out) n = z.avail_out;
            if (n != 0 && r == ReturnCode.Z_BUF_ERROR) r = ReturnCode.Z_OK;

            /* update counters */
            z.avail_out -= n;
            z.total_out += n;

            /* update check information */
            if (s.checkfn)
            {
                z.adler = s.check = XZLib.Adler32(s.check, s.window, q, n);
            }

            /* copy as far as end of window */
            Array.Copy(s.window, (int)q, z.next_out, (int)p, (int)n);
            p += n;
            q += n;

            /* see if more to copy at beginning of window */
            if (q == s.end)
            {
                /* wrap pointers */
                q = 0;
                if (s.write == s.end)
                {
                    s.write = 0;
                }

                /* compute bytes to copy */
                n = s.write - q;
                if (n > z.avail_out) n = z.avail_out;
                if (n != 0 && r == ReturnCode.Z_BUF_ERROR) r = ReturnCode.Z_OK;

                /* update counters */
                z.avail_out -= n;
                z.total_out += n;

                /* update check information */
                if (s.checkfn)
                {
                    z.adler = s.check = XZLib.Adler32(s.check, s.window, q, n);
                }

                /* copy */
                Array.Copy(s.window, (int)q, z.next_out, (int)p, (int)n);
                p += n;
                q += n;
            }

            /* update pointers */
            z.next_out_index = p;
            s.read = q;

            /* done */
            return r;
        }
    }
}
