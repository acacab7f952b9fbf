/*
 * Decodes the zlib wrapper around deflate (method 8) or deflate64 (method 9) data. InflateInit
 * checks the method and window bits, creates the per-stream state and the block decoder, then
 * calls InflateReset to pick the starting mode. inflate is a resumable state machine keyed on
 * s.mode: it reads the two header bytes and an optional four-byte dictionary id, hands block data
 * to InfBlock.inflate_blocks, then reads a four-byte check value and compares it with the one
 * produced at block end. It returns whenever input runs out and keeps its place in z.state, so
 * callers feed more input and call again. InflateEnd frees the block state and clears z.state.
 */
namespace Xceed.Compression.CompressionEngine.Managed
{
	internal partial class XInflate
	{
		/// <summary>
		/// mode, need and was live here between inflate calls, so header, dictionary id and check
		/// bytes may arrive split across input buffers.
		/// </summary>
		internal class internal_state : CompressionEngine.Managed.internal_state
		{
			internal inflate_mode mode;                  /* current inflate mode */
			internal uint method;                        /* if FLAGS, method byte */
			internal uint was;                           /* computed check value */
			internal uint need;                          /* stream check value */
			internal uint marker;                        /* if BAD, inflateSync's marker bytes count */
			/// <summary>
			/// Set by InflateInit from the method argument, then overwritten by the method nibble
			/// read from the stream header.
			/// </summary>
			internal int compMethod;                     /* 8-deflate, 9-deflate64 */
			/// <summary>
			/// Non-zero when InflateInit got negative window bits; the header and check states are
			/// then skipped entirely.
			/// </summary>
			internal int nowrap;
			internal uint wbits;                         /* log2(window size)  (8..15, defaults to 15) */
			internal InfBlock.inflate_blocks_state blocks;        /* current inflate_blocks state */
		}

		internal enum inflate_mode
		{
			METHOD = 0,   /* waiting for method byte */
			FLAG = 1,   /* waiting for flag byte */
			DICT4 = 2,   /* four dictionary check bytes to go */
			DICT3 = 3,   /* three dictionary check bytes to go */
			DICT2 = 4,   /* two dictionary check bytes to go */
			DICT1 = 5,   /* one dictionary check byte to go */
			DICT0 = 6,   /* waiting for inflateSetDictionary */
			BLOCKS = 7,   /* decompressing blocks */
			CHECK4 = 8,  /* four check bytes to go */
			CHECK3 = 9,  /* three check bytes to go */
			CHECK2 = 10,  /* two check bytes to go */
			CHECK1 = 11,  /* one check byte to go */
			DONE = 12,   /* finished check, done */
			BAD = 13    /* got an error--stay here */
		}

		/// <summary>
		/// Only methods 8 and 9 are accepted; any other value returns Z_STREAM_ERROR without
		/// creating z.state.
		/// </summary>
		internal static ReturnCode InflateInit(ref z_stream_s z, int method, int w)
		{
			switch (method)
			{
				case 8:
				case 9:
					z.msg = null;
					z.state = new internal_state();
					((internal_state)z.state).blocks = null;

					// handle undocumented nowrap option (no zlib header or check)
					((internal_state)z.state).nowrap = 0;
					// A negative value selects raw mode: w = -15 becomes 15 with nowrap set to 1.
					if (w < 0)
					{
						w = -w;
						((internal_state)z.state).nowrap = 1;
					}

					// set window size
					if (w < 8 || w > 16)
					{
						// Window bits outside 8..16 release what was built; z.state ends up null.
						InflateEnd(ref z);
						return ReturnCode.Z_STREAM_ERROR;
					}

					((internal_state)z.state).compMethod = method;
					((internal_state)z.state).wbits = (uint)w;

					// create inflate_blocks state
					InfBlock.inflate_blocks_state tmp;
					((internal_state)z.state).blocks = tmp = InfBlock.inflate_blocks_new(ref z, ((internal_state)z.state).nowrap == 0, 1u << w);

					// The block decoder was built with a window of 1 << w bytes (32768 for w =
					// 15); a null result is reported as out of memory.
					if (tmp == null)
					{
						InflateEnd(ref z);
						return ReturnCode.Z_MEM_ERROR;
					}

					// reset state
					InflateReset(ref z);
					return ReturnCode.Z_OK;
			}
			return ReturnCode.Z_STREAM_ERROR;
		}

		internal static ReturnCode InflateReset(ref z_stream_s z)
		{
			// Returns the stream to its first mode without reallocating: BLOCKS in raw mode,
			// otherwise METHOD to read the header.
			if (z == null || z.state == null) return ReturnCode.Z_STREAM_ERROR;

			z.total_in = z.total_out = 0;
			z.msg = null;
			((internal_state)z.state).mode = ((internal_state)z.state).nowrap != 0 ? inflate_mode.BLOCKS : inflate_mode.METHOD;
			// Receives the value inflate_blocks_reset hands back; it is discarded here, unlike in
			// inflate where it lands in s.was.
			uint val = 0;
			InfBlock.inflate_blocks_reset(((internal_state)z.state).blocks, ref z, ref val);
			return ReturnCode.Z_OK;
		}

		internal static ReturnCode InflateEnd(ref z_stream_s z)
		{
			if (z == null || z.state == null) return ReturnCode.Z_STREAM_ERROR;

			if (((internal_state)z.state).blocks != null)
			{
				InfBlock.inflate_blocks_free(ref ((internal_state)z.state).blocks, ref z);
			}
			// Once state is null, a second InflateEnd or any inflate call returns Z_STREAM_ERROR.
			z.state = null;
			return ReturnCode.Z_OK;
		}

		/* Get the next input byte of the stream header or trailer */
		internal static byte NEXTBYTE(z_stream_s z)
		{
			// No bounds check here; every caller tests avail_in before calling.
			z.avail_in--;
			z.total_in++;
			return z.next_in[z.next_in_index++];
		}

		internal static ReturnCode inflate(ref z_stream_s z, FlushValue f)
		{
			internal_state s = null;
			if (z == null || z.state == null || z.next_in == null)
				return ReturnCode.Z_STREAM_ERROR;

			s = (internal_state)z.state;
			// The flush value is turned into a return code: Z_FINISH gives Z_BUF_ERROR, anything
			// else Z_OK. Each state that consumes a byte sets r to it, so a call that runs dry
			// after progress returns that code, while one that consumes nothing returns
			// Z_BUF_ERROR.
			f = f == FlushValue.Z_FINISH ? (FlushValue)ReturnCode.Z_BUF_ERROR : (FlushValue)ReturnCode.Z_OK;
			ReturnCode r = ReturnCode.Z_BUF_ERROR;
			while (true)
			{
				inflate_mode mode__1 = s.mode;
				switch (mode__1)
				{
					case inflate_mode.METHOD:
						if (z.avail_in == 0)
							return r;
						r = (ReturnCode)f;

						byte mByte = 0;
						s.method = NEXTBYTE(z);
						// Low nibble is the method and high nibble is window bits minus 8: 0x78
						// gives method 8 and 7 + 8 = 15 bits, accepted only when wbits is at least
						// 15.
						switch (mByte = unchecked((byte)(s.method & 0xf)))
						{
							case 8:  // Z_DEFLATED:
							case 9:  // Z_DEFLATED64:
								((internal_state)z.state).compMethod = mByte;
								if ((s.method >> 4) + 8 > s.wbits)
								{
									s.mode = inflate_mode.BAD;
									z.msg = "invalid window size";
									s.marker = 5;
								}
								else
									s.mode = inflate_mode.FLAG;
								break;
							default:
								s.mode = inflate_mode.BAD;
								z.msg = "unknown compression method";
								s.marker = 5;
								break;
						}
						break;
					case inflate_mode.FLAG:
						if (z.avail_in == 0)
							return r;
						r = (ReturnCode)f;
						byte mByte1 = NEXTBYTE(z);
						// Header bytes read as a 16-bit big-endian value must be a multiple of 31:
						// 0x78 0x9C gives 30876 = 31 * 996. Bit 32 of the flag byte means a
						// dictionary id follows.
						if (((s.method << 8) + mByte1) % 31 != 0)
						{
							s.mode = inflate_mode.BAD;
							z.msg = "incorrect header check";
							s.marker = 5;
						}
						else if ((mByte1 & 32) == 0)
							s.mode = inflate_mode.BLOCKS;
						else
							s.mode = inflate_mode.DICT4;
						break;
					case inflate_mode.DICT4:
						if (z.avail_in == 0)
							return r;
						r = (ReturnCode)f;
						// DICT4 to DICT1 build a big-endian 32-bit id one byte per state, so a
						// split input resumes at the right byte.
						s.need = (uint)(NEXTBYTE(z) << 24);
						s.mode = inflate_mode.DICT3;
						break;
					case inflate_mode.DICT3:
						if (z.avail_in == 0)
							return r;
						r = (ReturnCode)f;
						s.need = s.need + (uint)(NEXTBYTE(z) << 16);
						s.mode = inflate_mode.DICT2;
						break;
					case inflate_mode.DICT2:
						if (z.avail_in == 0)
							return r;
						r = (ReturnCode)f;
						s.need = s.need + (uint)(NEXTBYTE(z) << 8);
						s.mode = inflate_mode.DICT1;
						break;
					case inflate_mode.DICT1:
						if (z.avail_in == 0)
							return r;
						r = (ReturnCode)f;
						s.need = s.need + NEXTBYTE(z);
						// The id is left in z.adler for the caller; calling inflate again in DICT0
						// moves to BAD and returns Z_STREAM_ERROR.
						z.adler = s.need;
						s.mode = inflate_mode.DICT0;
						return ReturnCode.Z_NEED_DICT;
					case inflate_mode.DICT0:
						s.mode = inflate_mode.BAD;
						z.msg = "need dictionary";
						s.marker = 0;
						return ReturnCode.Z_STREAM_ERROR;
					case inflate_mode.BLOCKS:
						// A data error switches to BAD, and the next loop pass returns
						// Z_DATA_ERROR; Z_OK becomes the flush-derived code, and anything but
						// Z_STREAM_END is returned as is.
						r = InfBlock.inflate_blocks(ref s.blocks, ref z, r);
						if (r == ReturnCode.Z_DATA_ERROR)
						{
							s.mode = inflate_mode.BAD;
							s.marker = 0;
							break;
						}
						if (r == ReturnCode.Z_OK)
							r = (ReturnCode)f;
						if (r != ReturnCode.Z_STREAM_END)
							return r;
						r = (ReturnCode)f;
						// At stream end the reset stores the block decoder's check value in s.was
						// for comparison with the trailer.
						InfBlock.inflate_blocks_reset(s.blocks, ref z, ref s.was);
						if (s.nowrap != 0)
						{
							s.mode = inflate_mode.DONE;
						}
						else
						{
							s.mode = inflate_mode.CHECK4;
						}
						break;
					case inflate_mode.CHECK4:
						if (z.avail_in == 0)
							return r;
						r = (ReturnCode)f;
						// CHECK4 to CHECK1 read the trailer big-endian, the same way as the
						// dictionary id.
						s.need = (uint)(NEXTBYTE(z) << 24);
						s.mode = inflate_mode.CHECK3;
						break;
					case inflate_mode.CHECK3:
						if (z.avail_in == 0)
							return r;
						r = (ReturnCode)f;
						s.need = s.need + (uint)(NEXTBYTE(z) << 16);
						s.mode = inflate_mode.CHECK2;
						break;
					case inflate_mode.CHECK2:
						if (z.avail_in == 0)
							return r;
						r = (ReturnCode)f;
						s.need = s.need + (uint)(NEXTBYTE(z) << 8);
						s.mode = inflate_mode.CHECK1;
						break;
					case inflate_mode.CHECK1:
						if (z.avail_in == 0)
							return r;
						r = (ReturnCode)f;
						s.need = s.need + (uint)NEXTBYTE(z);
						// A mismatch moves to BAD, so the loop then returns Z_DATA_ERROR.
						if (s.was != s.need)
						{
							s.mode = inflate_mode.BAD;
							z.msg = "incorrect data check";
							s.marker = 5;
							break;
						}
						s.mode = inflate_mode.DONE;
						break;
					// DONE and BAD are terminal: repeated calls keep returning Z_STREAM_END or
					// Z_DATA_ERROR until InflateReset.
					case inflate_mode.DONE:
						return ReturnCode.Z_STREAM_END;
					case inflate_mode.BAD:
						return ReturnCode.Z_DATA_ERROR;
					default:
						return ReturnCode.Z_STREAM_ERROR;
				}
			}
		}
	}
}
