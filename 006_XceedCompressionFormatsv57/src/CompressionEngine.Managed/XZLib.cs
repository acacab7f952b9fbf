namespace Xceed.Compression.CompressionEngine.Managed
{
    internal class XZLib
    {
        /// <summary>
        /// Method 9 with a 16-bit (64K) window is the Deflate64 variant; the 8/15 pair is plain
        /// zlib deflate.
        /// </summary>
        internal enum Constant
        {
            Z_DEFLATED = 8,
            Z_DEFLATED64 = 9,
            MAX_WBITS = 15,     /* 32K LZ77 window */
            MAX_WBITS64 = 16,
            DEF_WBITS = MAX_WBITS,
            /// <summary>
            /// This is bit 5 of the header flag byte, which is set by deflate and tested in
            /// inflate's FLAG state.
            /// </summary>
            PRESET_DICT = 0x20, /* preset dictionary present in the stream (and so, flag present in 4 bytes header.) */
            MAX_MEM_LEVEL = 9,
            DEF_MEM_LEVEL = 8 /* MAX_MEM_LEVEL */
        }

        /// <summary>
        /// Uses method 8, a 15-bit window, memory level 8 and the default strategy.
        /// </summary>
        internal static ReturnCode DeflateInit(z_stream_s strm, int level)
        {
            return DeflateInit2(strm, level, (int)Constant.Z_DEFLATED, (int)Constant.MAX_WBITS, (int)Constant.DEF_MEM_LEVEL, CompressionStrategy.Z_DEFAULT_STRATEGY);
        }

        internal static ReturnCode Deflate(z_stream_s strm, FlushValue flush)
        {
            return XDeflate.deflate(strm, flush);
        }


        internal static ReturnCode DeflateEnd(z_stream_s strm)
        {
            return XDeflate.deflateEnd(strm);
        }

        /// <summary>
        /// Uses method 8 with a 15-bit window; a negative window passed to InflateInit2 selects a
        /// raw stream with no header or check.
        /// </summary>
        internal static ReturnCode InflateInit(ref z_stream_s strm)
        {
            return InflateInit2( ref strm, (int)Constant.Z_DEFLATED, (int)Constant.MAX_WBITS);
        }

        internal static ReturnCode Inflate(ref z_stream_s z, FlushValue f)
        {
            return XInflate.inflate( ref z, f);
        }

        internal static ReturnCode InflateEnd(ref z_stream_s z)
        {
            return XInflate.InflateEnd( ref z);
        }

        internal static ReturnCode DeflateInit2(z_stream_s strm, int level, int method, int windowBits, int memLevel, CompressionStrategy strategy)
        {
            return XDeflate.DeflateInit(strm, level, method, windowBits, memLevel, strategy);
        }

        internal static ReturnCode DeflateReset(z_stream_s strm)
        {
            return XDeflate.deflateReset(strm);
        }

        internal static ReturnCode DeflateParams(z_stream_s strm, int level, CompressionStrategy strategy)
        {
            return XDeflate.deflateParams(strm, level, strategy);
        }

        internal static ReturnCode InflateInit2(ref z_stream_s strm, int method, int windowBits)
        {
            return XInflate.InflateInit(ref strm, method, windowBits);
        }

        internal static ReturnCode InflateReset(ref z_stream_s strm)
        {
            return XInflate.InflateReset(ref strm);
        }

        private const uint BASE = 65521; /* largest prime smaller than 65536 */
        /// <summary>
        /// Worked: 255*5552*5553/2 + 5553*65520 = 4,294,690,200, just under 2^32-1, so the sums
        /// cannot overflow before the modulo.
        /// </summary>
        private const uint NMAX = 5552;  /* NMAX is the largest n such that 255n(n+1)/2 + (n+1)(BASE-1) <= 2^32-1 */

        /* Update a running Adler-32 checksum with the bytes buf[index..index+len-1] and
         * return the updated checksum. If buf is null, this function returns the required
         * initial value for the checksum.
         */
        internal static uint Adler32(uint adler, byte[] buf, uint index, uint len)
        {
            // A null buffer returns 1, the seed for a fresh checksum; adler and len are then
            // ignored.
            if (buf == null) return 1;

            uint s1 = adler & 0xffff;
            uint s2 = (adler >> 16) & 0xffff;

            while (len > 0)
            {
                // At most NMAX bytes are summed before each reduction, so s1 and s2 stay within 32
                // bits.
                uint k = len < NMAX ? len : NMAX;
                len -= k;
                while (k-- > 0)
                {
                    s1 += buf[index++];
                    s2 += s1;
                }
                s1 %= BASE;
                s2 %= BASE;
            }
            // Example: seed 1 and the single byte 0x61 give s1 = 0x62 and s2 = 0x62, so the result
            // is 0x00620062.
            return (s2 << 16) | s1;
        }
    }

    /// <summary>
    /// Common base so z_stream_s can hold either the deflate or the inflate state; each side casts
    /// it back to its own nested type.
    /// </summary>
    internal abstract class internal_state
    {
    }

    internal class z_stream_s
    {
        internal byte[] next_in;   /* next input byte */
        internal uint next_in_index;

        internal uint avail_in;    /* number of bytes available at next_in */
        internal ulong total_in;    /* total nb of input bytes read so far */

        internal byte[] next_out;  /* next output byte should be put there */
        internal uint next_out_index;

        internal uint avail_out;   /* remaining free space at next_out */
        internal ulong total_out;   /* total nb of bytes output so far */

        internal string msg;    /* last error message, NULL if no error */

        internal internal_state state;    /* not visible by applications */

        internal DataTypeValue data_type;    /* best guess about the data type: ascii or binary */
        /// <summary>
        /// Running Adler-32. Deflate seeds it to 1, and after a preset-dictionary header inflate
        /// stores the expected dictionary checksum here.
        /// </summary>
        internal uint adler;
    }
}
