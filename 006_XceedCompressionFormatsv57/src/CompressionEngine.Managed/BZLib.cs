/*
 * Holds the stream record, return codes, constants and per-stream state for a bzip2 compressor and
 * decompressor, together with the entry points that drive them. A caller first runs
 * BZ2_bzCompressInit or BZ2_bzDecompressInit, which attaches an EState or DState to the bz_stream
 * through its state field. The caller then calls BZ2_bzCompress or BZ2_bzDecompress repeatedly,
 * supplying input through next_in/avail_in and collecting output through next_out/avail_out.
 * Finally the caller makes the matching End call, which drops the work arrays and detaches the
 * state. Compression is a mode machine (running, flushing, finishing) layered over the
 * input/output phase loop in handle_compress. Decompression alternates between parsing in
 * Decompress.BZ2_decompress and un-RLE output, checking CRCs between blocks.
 */
using System;
using System.Linq;

namespace Xceed.Compression.CompressionEngine.Managed
{
  internal partial class BZLib
  {
    /// <summary>
    /// Caller-facing cursor over the input and output arrays: next_in/next_out are the arrays, the
    /// *_index fields are positions in them and avail_* the counts still usable. The Init calls
    /// zero total_in and total_out and set state to the EState or DState they create.
    /// </summary>
    internal class bz_stream
    {
      internal byte[] next_in;
      internal UInt32 next_in_index;
      internal UInt32 avail_in;
      internal UInt64 total_in;
      internal byte[] next_out;
      internal UInt32 next_out_index;
      internal UInt32 avail_out;
      internal UInt64 total_out;
      internal BZLib.InternalState state;
    }
  	  
  	/// <summary>
  	/// Positive values report progress for a particular action, zero is plain success and negative
  	/// values are errors; the BuffToBuff helpers turn BZ_FINISH_OK and an unfinished BZ_OK into
  	/// BZ_OUTBUFF_FULL or BZ_UNEXPECTED_EOF.
  	/// </summary>
  	internal enum BZReturnValue
  	{
  		BZ_OK								=  0,
      BZ_RUN_OK           =  1,
      BZ_FLUSH_OK         =  2,
	    BZ_FINISH_OK        =  3,
	    BZ_STREAM_END       =  4,
	    BZ_SEQUENCE_ERROR   = -1,
	    BZ_PARAM_ERROR      = -2,
	    BZ_MEM_ERROR        = -3,
	    BZ_DATA_ERROR       = -4,
	    BZ_DATA_ERROR_MAGIC = -5,
	    BZ_IO_ERROR         = -6,
	    BZ_UNEXPECTED_EOF   = -7,
	    BZ_OUTBUFF_FULL     = -8,
      BZ_CONFIG_ERROR     = -9
  	}

    static internal class BZConstants
    {
      internal const int BZ_MAX_ALPHA_SIZE  = 258;
      internal const int BZ_MAX_CODE_LEN    =  23;

      internal const int BZ_RUNA            =   0;
      internal const int BZ_RUNB            =   1;

      internal const int BZ_N_GROUPS        =   6;
      internal const int BZ_G_SIZE          =  50;
      internal const int BZ_N_ITERS         =   4;

      /// <summary>
      /// One selector per BZ_G_SIZE group in the largest block: 2 + 900000 / 50 = 18002 entries,
      /// where 900000 is 100000 times the top blockSize100k of 9.
      /// </summary>
      internal const int BZ_MAX_SELECTORS   = (2 + (900000/ BZ_G_SIZE));

      internal const int BZ_N_RADIX         =   2;
      internal const int BZ_N_QSORT         =  12;
      internal const int BZ_N_SHELL         =  18;
      /// <summary>
      /// 2 + 12 + 18 + 2 = 34 extra entries that BZ2_bzCompressInit adds to arr2 beyond the block
      /// length.
      /// </summary>
      internal const int BZ_N_OVERSHOOT     = (BZ_N_RADIX + BZ_N_QSORT + BZ_N_SHELL + 2);

      // For data stream types
      internal const UInt32 MTFA_SIZE       = 4096;
      /// <summary>
      /// MTFL_SIZE sizes DState.mtfbase, as MTFA_SIZE above sizes DState.mtfa.
      /// </summary>
      internal const UInt32 MTFL_SIZE       =   16;
    }

    /// <summary>
    /// BZ_RUN only feeds input; BZ_FLUSH and BZ_FINISH switch the compressor into flushing or
    /// finishing mode, and the same action must then be repeated until BZ2_bzCompress reports the
    /// mode has ended.
    /// </summary>
    internal enum BZActions
    {
      BZ_RUN                =  0,
      BZ_FLUSH              =  1,
      BZ_FINISH             =  2
    }

    /// <summary>
    /// Init sets RUNNING; FLUSHING returns to RUNNING once everything is emitted, FINISHING ends in
    /// IDLE, and in IDLE BZ2_bzCompress answers only BZ_SEQUENCE_ERROR.
    /// </summary>
    internal enum BZCompressionMode
    {
      BZ_M_IDLE             =  1,
      BZ_M_RUNNING          =  2,
      BZ_M_FLUSHING         =  3,
      BZ_M_FINISHING        =  4
    }

    /// <summary>
    /// Selects which half of the handle_compress loop runs: gathering input into the block or
    /// copying compressed bytes out.
    /// </summary>
    internal enum BZCompressionState
    {
      BZ_S_OUTPUT           =  1,
      BZ_S_INPUT            =  2
    }

    /// <summary>
    /// Empty common base so bz_stream.state can hold either an EState or a DState; every entry
    /// point casts with "as" and returns BZ_PARAM_ERROR when it gets the wrong kind.
    /// </summary>
    internal class InternalState
    {
    }

    /// <summary>
    /// Compressor state owned by one bz_stream; arr1, arr2 and ftab are allocated in
    /// BZ2_bzCompressInit and set to null again in BZ2_bzCompressEnd.
    /// </summary>
    internal class EState : BZLib.InternalState
    {
      // pointer back to the struct bz_stream
      internal BZLib.bz_stream                  strm;

      // mode this stream is in, and whether inputting or outputting data
      internal    BZLib.BZCompressionMode   mode;
      internal    BZLib.BZCompressionState  state;

      // remembers avail_in when flush/finish requested
      internal    UInt32                    avail_in_expect;

      // for doing the Huffman coding
      internal    HuffmanTable              huffmanTable;
      
      /// <summary>
      /// BZ2_bzCompressInit sizes arr1 to 100000 * blockSize100k entries, arr2 to that plus
      /// BZ_N_OVERSHOOT, and ftab to 65537.
      /// </summary>
      internal    UInt32[]                arr1;
      internal    UInt32[]                arr2;
      internal    UInt32[]                ftab;

      internal    Int32                   origPtr;

      // aliases for arr1 and arr2
      internal    DataStreamUInt32        block;
      internal    DataStreamUInt32        mtfv;
      internal    DataStreamUInt32        zbits;
      
      internal    Int32                   zbits_index;

      /// <summary>
      /// Range 1 to 250 after init, because a 0 passed to BZ2_bzCompressInit becomes 30.
      /// </summary>
      internal    Int32                   workFactor;

      /// <summary>
      /// Pending run state: the byte value being repeated and how many times; a value of 256, set
      /// by init_RL, means no byte is pending.
      /// </summary>
      internal    UInt32                  state_in_ch;
      internal    Int32                   state_in_len;
      
      internal    Int32                   nblock;
      /// <summary>
      /// Set to 100000 * blockSize100k - 19, e.g. 899981 at level 9; handle_compress compresses the
      /// block as soon as nblock reaches it.
      /// </summary>
      internal    Int32                   nblockMAX;
      
      /// <summary>
      /// prepare_new_block zeroes both; while state_out_pos &lt; numZ the current block still has
      /// output waiting, and flush or finish cannot complete.
      /// </summary>
      internal    Int32                   numZ;
      internal    Int32                   state_out_pos;

      internal    Int32                   nInUse;
      /// <summary>
      /// Cleared for every new block by prepare_new_block.
      /// </summary>
      internal    bool[]                  inUse = new bool[256];
      internal    byte[]                  unseqToSeq = new byte[256];

      internal    UInt32                  bsBuff;
      internal    Int32                   bsLive;
      /// <summary>
      /// blockCRC restarts in prepare_new_block for each block, while combinedCRC is zeroed only
      /// once, at init.
      /// </summary>
      internal    UInt32                  blockCRC;
      internal    UInt32                  combinedCRC;

      internal    Int32                   verbosity;

      internal    Int32                   blockNo;
      internal    Int32                   blockSize100k;

      internal    Int32                   nMTF;
      internal    Int32[]                 mtfFreq = new Int32[BZConstants.BZ_MAX_ALPHA_SIZE];
      internal    byte[]                  selector = new byte[BZConstants.BZ_MAX_SELECTORS];
      internal    byte[]                  selectorMtf = new byte[BZConstants.BZ_MAX_SELECTORS];

      internal    byte[][]                len;
      internal    Int32[][]               code;
      internal    Int32[][]               rfreq;
      internal    UInt32[][]              len_pack;

      /// <summary>
      /// Stored from BZ2_bzCompressInit; BZ2_bzBuffToBuffCompress passes '\0'.
      /// </summary>
      internal		char										  bSmallSig;
   
      /// <summary>
      /// Allocates every per-group table up front: BZ_N_GROUPS rows of BZ_MAX_ALPHA_SIZE entries (6
      /// x 258) for len, code and rfreq, and 258 rows of four for len_pack.
      /// </summary>
      internal    EState()
      {
        this.len = new byte[BZConstants.BZ_N_GROUPS][];
        this.code = new Int32[BZConstants.BZ_N_GROUPS][];
        this.rfreq = new Int32[BZConstants.BZ_N_GROUPS][];

        for (int i = 0; i < BZConstants.BZ_N_GROUPS; ++i)
        {
          this.len[i] = new byte[BZConstants.BZ_MAX_ALPHA_SIZE];
          this.code[i] = new Int32[BZConstants.BZ_MAX_ALPHA_SIZE];
          this.rfreq[i] = new Int32[BZConstants.BZ_MAX_ALPHA_SIZE];
        }

        this.len_pack = new UInt32[BZConstants.BZ_MAX_ALPHA_SIZE][];

        for (int i = 0; i < BZConstants.BZ_MAX_ALPHA_SIZE; ++i)
        {
          this.len_pack[i] = new UInt32[4];
        }

        this.huffmanTable = new HuffmanTable();
      }
    }

    /// <summary>
    /// Resume points for the decompressor. BZ2_bzDecompress handles BZ_X_IDLE and BZ_X_OUTPUT
    /// itself, and hands every value from BZ_X_MAGIC_1 upward to Decompress.BZ2_decompress through
    /// a &gt;= test, so the numbering order matters.
    /// </summary>
    internal enum BZDecompressionState
    {     
      None              =   0,

      //-- Stream's associated state --
      BZ_X_IDLE         =   1, BZ_X_OUTPUT       =   2,	
      BZ_X_MAGIC_1      =  10, BZ_X_MAGIC_2      =  11, BZ_X_MAGIC_3     =  12,
      BZ_X_MAGIC_4      =  13, BZ_X_BLKHDR_1     =  14, BZ_X_BLKHDR_2    =  15,
      BZ_X_BLKHDR_3     =  16, BZ_X_BLKHDR_4     =  17, BZ_X_BLKHDR_5    =  18,
      BZ_X_BLKHDR_6     =  19, BZ_X_BCRC_1       =  20, BZ_X_BCRC_2      =  21,
      BZ_X_BCRC_3       =  22, BZ_X_BCRC_4       =  23, BZ_X_RANDBIT     =  24,
      BZ_X_ORIGPTR_1    =  25, BZ_X_ORIGPTR_2    =  26, BZ_X_ORIGPTR_3   =  27,
      BZ_X_MAPPING_1    =  28, BZ_X_MAPPING_2    =  29, BZ_X_SELECTOR_1  =  30,
      BZ_X_SELECTOR_2   =  31, BZ_X_SELECTOR_3   =  32, BZ_X_CODING_1    =  33,
      BZ_X_CODING_2     =  34, BZ_X_CODING_3     =  35, BZ_X_MTF_1       =  36,
      BZ_X_MTF_2        =  37, BZ_X_MTF_3        =  38, BZ_X_MTF_4       =  39,
      BZ_X_MTF_5        =  40, BZ_X_MTF_6        =  41, BZ_X_ENDHDR_2    =  42,
      BZ_X_ENDHDR_3     =  43, BZ_X_ENDHDR_4     =  44, BZ_X_ENDHDR_5    =  45,
      BZ_X_ENDHDR_6     =  46, BZ_X_CCRC_1       =  47, BZ_X_CCRC_2      =  48,
      BZ_X_CCRC_3       =  49, BZ_X_CCRC_4       =  50
    }

    /// <summary>
    /// Decompressor state owned by one bz_stream; tt, ll16 and ll4 are null after
    /// BZ2_bzDecompressInit and are set to null again by BZ2_bzDecompressEnd.
    /// </summary>
    internal class DState : BZLib.InternalState
    {
      internal  BZLib.bz_stream                   strm;
								
				internal	BZLib.BZDecompressionState	state;
                      
				internal	Byte	state_out_ch;
				internal	Int32 state_out_len;
				internal	Int32 blockRandomised;
				internal	Int32 rNToGo;
				internal	Int32 rTPos;

				internal	UInt32 bsBuff;
				internal	Int32 bsLive;
				internal	Int32 blockSize100k;
      
				/// <summary>
				/// Makes BZ2_bzDecompress use unRLE_obuf_to_output_SMALL instead of the FAST
				/// variant.
				/// </summary>
				internal 	bool smallDecompress;
		
				internal	Int32 currBlockNo;
				internal	Int32 verbosity;
				internal	Int32 origPtr;
				/// <summary>
				/// Position followed through the block by BZ_GET_SMALL, replaced on every step.
				/// </summary>
				internal 	UInt32 tPos;
				internal	Int32 k0;
				internal	Int32[] unzftab;

				/// <summary>
				/// Compared with save_nblock + 1 after each output pass: a larger value is a data
				/// error, and an equal value with no run left pending ends the block.
				/// </summary>
				internal	Int32 nblock_used;

				internal	Int32[] cftab;
				internal	Int32[] cftabCopy;
				internal	UInt32[] tt;

				/// <summary>
				/// Together these hold one value per position: ll16 keeps the low 16 bits, and ll4
				/// keeps the next four bits as a nibble, two positions per byte (see SET_LL).
				/// </summary>
				internal	UInt16[] ll16;
				internal	Byte[]	 ll4;

				/// <summary>
				/// The stored values come from the stream and the calculated ones from the output;
				/// BZ2_bzDecompress compares each pair unless bSmallSig is nonzero.
				/// </summary>
				internal	UInt32 storedBlockCRC, storedCombinedCRC;
				internal	UInt32 calculatedBlockCRC, calculatedCombinedCRC;

				internal	Int32 nInUse;

				internal	bool[] inUse = new bool[256];
				internal	bool[] inUse16 = new bool[16];
				
				internal	Byte[] seqToUnseq = new byte[256];

				internal	Byte[] mtfa = 
                  new byte[BZConstants.MTFA_SIZE];
				internal	Int32[] mtfbase = new Int32[BZConstants.MTFL_SIZE];
				
				internal	Byte[] selector = 
                    new byte[BZConstants.BZ_MAX_SELECTORS];
				internal	Byte[] selectorMtf = 
                    new byte[BZConstants.BZ_MAX_SELECTORS];
        
				internal	Byte[][] len;

				internal	Int32[][] limit;
				internal	Int32[][] m_base = new Int32[BZConstants.BZ_N_GROUPS][];
				internal	Int32[][] perm;
				internal	Int32[] minLens = new Int32[BZConstants.BZ_N_GROUPS];

				//-- state saving for continuation. --
				
				internal	Int32 save_i;
				internal	Int32 save_j;
				internal	Int32 save_t;
				internal	Int32 save_alphaSize;
				internal	Int32 save_nGroups;
				internal	Int32 save_nSelectors;
				internal	Int32 save_EOB;
				internal	Int32 save_groupNo;
				internal	Int32 save_groupPos;
				internal	Int32 save_nextSym;
				internal	Int32 save_nblockMAX;
				internal	Int32 save_nblock;
				internal	Int32 save_es;
				internal	Int32 save_N;
				internal	Int32 save_curr;
				internal	Int32 save_zt;
				internal	Int32 save_zn;
				internal	Int32 save_zvec;
				internal	Int32 save_zj;
				internal	Int32 save_gSel;
				internal	Int32 save_gMinlen;
				internal	Int32[] save_gLimit;
				internal	Int32[] save_gBase;
				internal	Int32[] save_gPerm;

				/// <summary>
				/// A nonzero value makes init start at BZ_X_MAGIC_4 rather than BZ_X_MAGIC_1 and
				/// switches off both CRC comparisons.
				/// </summary>
				internal	char		bSmallSig;
    }

    /// <summary>
    /// Writes n into the nibble for index i while keeping the other nibble of the byte: even i uses
    /// the low half of byte i/2 and odd i the high half. For example, i = 5 and n = 3 set byte 2 to
    /// (old &amp; 0x0f) | 0x30. n must be below 16, because it is ORed in unmasked.
    /// </summary>
    private static void SET_LL4(ref BZLib.DState s, int i, int n)
    {
      if ( 0 == ( (i) & 0x1 ) ) 
      { 
        s.ll4[(i)>> 1] = (byte) ( s.ll4[(i)>> 1] & 0xf0 | ( n ) ); 
      } 
      else 
      { 
        s.ll4[(i)>> 1] = (byte)( s.ll4[(i)>> 1] & 0x0f | ( (n) << 4 ) );
      }
    }
		
    /// <summary>
    /// Splits n across the two tables, bits 0-15 into ll16[i] and bits 16-19 into the ll4 nibble;
    /// for example, n = 0x2ABCD stores 0xABCD and 2.
    /// </summary>
    internal static void SET_LL(ref BZLib.DState s, int i, int n)
    {
      s.ll16[i] = (UInt16)((n) & 0x0000ffff);
      SET_LL4( ref s, i, (n) >> 16 );
    }

    /// <summary>
    /// One step of the small-memory walk. The output byte is the cftab slot that tPos falls into,
    /// found by BZ2_indexIntoF, and only then is tPos replaced by GET_LL's value for the old tPos.
    /// The order matters because reading the byte after the update would use the wrong position.
    /// </summary>
    internal static void BZ_GET_SMALL(ref BZLib.DState s, ref Byte cccc)
    {
      cccc = (Byte)BZ2_indexIntoF( s.tPos, ref s.cftab );
      s.tPos = GET_LL(ref s, s.tPos);
    }

    /// <summary>
    /// Same step as above, but without narrowing the slot number to a byte.
    /// </summary>
    internal static void BZ_GET_SMALL(ref BZLib.DState s, ref Int32 cccc)
    {
      cccc = BZ2_indexIntoF( s.tPos, ref s.cftab );
      s.tPos = GET_LL(ref s, s.tPos);
    }

    /// <summary>
    /// Validates the arguments and attaches a fresh EState to strm. blockSize100k must be 1 to 9
    /// and workFactor 0 to 250, with 0 meaning 30; verbosity is not checked here. Level 9, for
    /// example, gives arr1 900000 entries, arr2 900034 entries and nblockMAX 899981. The stream is
    /// left in RUNNING mode and the input phase, with totals zeroed, no pending run and blockNo at
    /// 1.
    /// </summary>
    internal static BZLib.BZReturnValue BZ2_bzCompressInit(
      ref BZLib.bz_stream strm,
      Int32 blockSize100k,
      Int32 verbosity,
      Int32 workFactor,
      char bSmallSig)
    {
      if ((strm == null)                  ||
          (blockSize100k < 1)             ||
          (blockSize100k > 9)             ||
          (workFactor < 0)                ||
          (workFactor > 250))
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      if (workFactor == 0)
      {
        workFactor = 30;
      }

      BZLib.EState s = new BZLib.EState();

      if (s == null)
      {
        return BZLib.BZReturnValue.BZ_MEM_ERROR;
      }

      s.strm = strm;

      s.arr1 = null;
      s.arr2 = null;
      s.ftab = null;

      Int32 n = (100000 * (blockSize100k));
      s.arr1	=  new UInt32[(n  )];
      s.arr2	=  new UInt32[(n + (BZConstants.BZ_N_OVERSHOOT))];
      s.ftab	=  new UInt32[65537];

      if (s.arr1 == null || s.arr2 == null || s.ftab == null)
      {
        s.arr1 = null;
        s.arr2 = null;
        s.ftab = null;
        s = null;
        return BZLib.BZReturnValue.BZ_MEM_ERROR;
      }

      s.blockNo                     = 0;
      s.state                       = BZCompressionState.BZ_S_INPUT;
      s.mode                        = BZCompressionMode.BZ_M_RUNNING;
      s.combinedCRC                 = 0;
      s.blockSize100k               = blockSize100k;
      s.nblockMAX                   = 100000 * blockSize100k - 19;
      s.verbosity                   = verbosity;
      s.workFactor                  = workFactor;

      // block and zbits are both constructed from arr2, and mtfv from arr1.
      s.block = 
        new DataStreamUInt32(ref s.arr2);
      s.mtfv = 
        new DataStreamUInt32(ref s.arr1);
      s.zbits = 
        new DataStreamUInt32(ref s.arr2);
      s.zbits_index = 0;

      strm.state                    = s;
      strm.total_in                 = 0;
      strm.total_out                = 0;

      // Empties the run state and starts the first block, which raises blockNo from 0 to 1.
      init_RL(ref s);
      prepare_new_block(ref s);

      s.bSmallSig                   = bSmallSig;

      return BZLib.BZReturnValue.BZ_OK;
    }

    /// <summary>
    /// Runs the mode machine for one call. In RUNNING, BZ_RUN compresses what input there is and
    /// returns RUN_OK, or PARAM_ERROR if handle_compress made no progress. BZ_FLUSH or BZ_FINISH
    /// records avail_in, switches mode and loops round to serve the new mode in the same call.
    /// While flushing or finishing, the caller must repeat the same action with an unchanged
    /// avail_in, or the result is SEQUENCE_ERROR. FLUSH_OK or FINISH_OK means work remains; a
    /// finished flush gives RUN_OK and a finished finish gives STREAM_END.
    /// </summary>
    internal static BZLib.BZReturnValue BZ2_bzCompress(
      ref BZLib.bz_stream strm,
      BZLib.BZActions action)
    {
      if (strm == null)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      BZLib.EState s = strm.state as BZLib.EState;

      if (s == null)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      // The state must point back to this same stream object, so a state lifted from another
      // stream is rejected.
      if (s.strm != strm)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      while (true)
      {
        switch (s.mode)
        {
          case BZLib.BZCompressionMode.BZ_M_IDLE:
            {
              return BZLib.BZReturnValue.BZ_SEQUENCE_ERROR;
            }

          case BZLib.BZCompressionMode.BZ_M_RUNNING:
            {
              if (action == BZLib.BZActions.BZ_RUN)
              {
                var retVal = handle_compress(ref strm);
                if (retVal == false)
                {
                  return BZLib.BZReturnValue.BZ_PARAM_ERROR;
                }

                return BZLib.BZReturnValue.BZ_RUN_OK;
              }
              else if (action == BZLib.BZActions.BZ_FLUSH)
              {
                // Later BZ_FLUSH calls compare strm.avail_in against this snapshot.
                s.avail_in_expect = strm.avail_in;
                s.mode = BZLib.BZCompressionMode.BZ_M_FLUSHING;
              }
              else if (action == BZLib.BZActions.BZ_FINISH)
              {
                s.avail_in_expect = strm.avail_in;
                s.mode = BZLib.BZCompressionMode.BZ_M_FINISHING;
              }
              else
              {
                return BZLib.BZReturnValue.BZ_PARAM_ERROR;
              }

              break;
            }

          case BZLib.BZCompressionMode.BZ_M_FLUSHING:
            {
              if (action != BZLib.BZActions.BZ_FLUSH)
              {
                return BZLib.BZReturnValue.BZ_SEQUENCE_ERROR;
              }

              if (s.avail_in_expect != s.strm.avail_in)
              {
                return BZLib.BZReturnValue.BZ_SEQUENCE_ERROR;
              }

              var retVal = handle_compress(ref strm);
              // The flush is complete only when no expected input remains, no run is pending and
              // every byte of the block has been copied out.
              if (s.avail_in_expect > 0 || !isempty_RL(ref s) || (s.state_out_pos < s.numZ))
              {
                return BZLib.BZReturnValue.BZ_FLUSH_OK;
              }

              s.mode = BZLib.BZCompressionMode.BZ_M_RUNNING;
              return BZLib.BZReturnValue.BZ_RUN_OK;
            }

          case BZLib.BZCompressionMode.BZ_M_FINISHING:
            {
              if (action != BZLib.BZActions.BZ_FINISH)
              {
                return BZLib.BZReturnValue.BZ_SEQUENCE_ERROR;
              }

              if (s.avail_in_expect != s.strm.avail_in)
              {
                return BZLib.BZReturnValue.BZ_SEQUENCE_ERROR;
              }

              var retVal = handle_compress(ref strm);
              // In FINISHING, a call that makes no progress is reported as a sequence error.
              if (!retVal)
              {
                return BZLib.BZReturnValue.BZ_SEQUENCE_ERROR;
              }

              if (s.avail_in_expect > 0 ||
                  !isempty_RL(ref s) ||
                  (s.state_out_pos < s.numZ))
              {
                return BZLib.BZReturnValue.BZ_FINISH_OK;
              }

              s.mode = BZLib.BZCompressionMode.BZ_M_IDLE;
              return BZLib.BZReturnValue.BZ_STREAM_END;
            }

          // Reached only by a mode value outside the four named ones.
          default:
            {
              return BZLib.BZReturnValue.BZ_OK;
            }
        }
      }
    }

    /// <summary>
    /// Applies the same stream checks as BZ2_bzCompress, then drops the three work arrays and
    /// detaches the state, so any later call on this stream returns PARAM_ERROR.
    /// </summary>
    internal static BZLib.BZReturnValue BZ2_bzCompressEnd(ref BZLib.bz_stream strm)
    {
      if (strm == null)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      BZLib.EState s = strm.state as BZLib.EState;

      if (s == null)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      if (s.strm != strm)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      s.arr1 = null;
      s.arr2 = null;
      s.ftab = null;

      strm.state = null;

      strm.state = null;

      return BZLib.BZReturnValue.BZ_OK;
    }

    /// <summary>
    /// Creates a DState, links it both ways with strm and chooses the first parse state:
    /// BZ_X_MAGIC_1 when bSmallSig is '\0', otherwise BZ_X_MAGIC_4. verbosity must be 0 to 4. The
    /// block tables stay null here, and small only picks the output routine used later.
    /// </summary>
    internal static BZLib.BZReturnValue BZ2_bzDecompressInit(
      ref BZLib.bz_stream strm,
      Int32 verbosity,
      bool small,
      char bSmallSig)
    {
      if (strm == null)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      if ((verbosity < 0) || (verbosity > 4))
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      BZLib.DState s = new BZLib.DState();
      if (s == null)
      {
        return BZLib.BZReturnValue.BZ_MEM_ERROR;
      }

      s.strm						=	strm;
      strm.state					=	s;
      s.state						=	(bSmallSig == 0) ? 
        BZDecompressionState.BZ_X_MAGIC_1 : 
        BZDecompressionState.BZ_X_MAGIC_4;
      s.bsLive					=	0;
      s.bsBuff					=	0;
      s.calculatedCombinedCRC	=	0;
      strm.total_in				=	0;
      strm.total_out				=	0;
      s.smallDecompress			=	small;
      s.ll4						=	null;
      s.ll16						=	null;
      s.tt						=	null;
      s.currBlockNo				=	0;
      s.verbosity					=	verbosity;
      s.bSmallSig					=	bSmallSig;

      return BZLib.BZReturnValue.BZ_OK;
    }
		
    /// <summary>
    /// Loops between output and parsing until it needs the caller. In BZ_X_OUTPUT it un-RLEs into
    /// next_out, and returns BZ_OK while the block is not fully emitted so the caller can call
    /// again. At block end it checks the block CRC, folds it into the combined CRC and moves to
    /// BZ_X_BLKHDR_1 for the next parse. Parsing returns STREAM_END after the last block, which is
    /// checked against the stored combined CRC; any other result that does not leave BZ_X_OUTPUT is
    /// returned as is.
    /// </summary>
    internal static BZLib.BZReturnValue BZ2_bzDecompress(ref BZLib.bz_stream strm)
    {
      if (strm == null)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      BZLib.DState s = strm.state as BZLib.DState;

      if (s == null)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      if (s.strm != strm)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      BZLib.BZReturnValue retVal;

      while (true)
      {
        if (s.state == BZLib.BZDecompressionState.BZ_X_IDLE)
        {
          return BZLib.BZReturnValue.BZ_SEQUENCE_ERROR;
        }

        if (s.state == BZLib.BZDecompressionState.BZ_X_OUTPUT)
        {
          if (s.smallDecompress)
          {
            unRLE_obuf_to_output_SMALL(ref s);
          }
          else
          {
            unRLE_obuf_to_output_FAST(ref s);
          }

          if (s.nblock_used > s.save_nblock + 1)
          {
            return BZLib.BZReturnValue.BZ_DATA_ERROR;
          }

          // Only when the last position has been used and no run remains pending is the block CRC
          // finalised and checked.
          if (s.nblock_used == s.save_nblock + 1 && s.state_out_len == 0)
          {
            CRCTable.BZ_FINALISE_CRC( ref s.calculatedBlockCRC );

            if (s.verbosity >= 3)
            {
              BZLibCommon.VPrintf(" {0x{0:x}, 0x{1:x}}", 
                new object[] {s.storedBlockCRC, s.calculatedBlockCRC});
            }

            if (s.verbosity >= 2)
            {
              BZLibCommon.VPrintf("]");
            }

            // A nonzero bSmallSig skips this comparison, just as it skips the combined CRC check
            // below.
            if (s.bSmallSig == 0 &&
              s.calculatedBlockCRC != s.storedBlockCRC)
            {
              return BZLib.BZReturnValue.BZ_DATA_ERROR;
            }

            // Rotates the combined CRC left by one bit before XORing in the block CRC; for
            // example, 0x80000001 becomes 0x00000003 before the XOR.
            s.calculatedCombinedCRC = s.calculatedCombinedCRC << 1 | s.calculatedCombinedCRC >> 31;
            s.calculatedCombinedCRC ^= s.calculatedBlockCRC;
            s.state = BZLib.BZDecompressionState.BZ_X_BLKHDR_1;
          }
          else
          {
            return BZLib.BZReturnValue.BZ_OK;
          }
        }

        // Every parse state is numbered from BZ_X_MAGIC_1 upward, so this test catches all of
        // them, including the BZ_X_BLKHDR_1 just set above.
        if (s.state >= BZLib.BZDecompressionState.BZ_X_MAGIC_1)
        {         
          retVal = Decompress.BZ2_decompress(ref s);

          if (retVal == BZLib.BZReturnValue.BZ_STREAM_END)
          {
            if (s.verbosity >= 3)
            {
              BZLibCommon.VPrintf(
                "\n    combined CRCs: stored = 0x{0:x}, computed = 0x{1:x}",
                new object[] {s.storedCombinedCRC, s.calculatedCombinedCRC});
            }

            if (s.bSmallSig == 0 && s.calculatedCombinedCRC != s.storedCombinedCRC)
            {
              return BZLib.BZReturnValue.BZ_DATA_ERROR;
            }

            return retVal;
          }

          // A return in BZ_X_OUTPUT means a block is ready to emit and the loop continues; any
          // other state ends this call with the parser's code.
          if (s.state != BZLib.BZDecompressionState.BZ_X_OUTPUT)
          {
            break;
          }
        }
      }

      return retVal;
    }

    /// <summary>
    /// Applies the same stream checks as BZ2_bzDecompress, then drops tt, ll16 and ll4 and detaches
    /// the state.
    /// </summary>
    internal static BZLib.BZReturnValue BZ2_bzDecompressEnd(ref BZLib.bz_stream strm)
    {
      if (strm == null)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      BZLib.DState s = strm.state as BZLib.DState;

      if (s == null)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      if (s.strm != strm)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      s.tt = null;
      s.ll16 = null;
      s.ll4 = null;

      strm.state = null;

      return BZLib.BZReturnValue.BZ_OK;
    }

    /// <summary>
    /// Compresses sourceLen bytes of source into dest in one BZ_FINISH call, which moves from
    /// RUNNING to FINISHING inside BZ2_bzCompress. destLen is the room on entry and the compressed
    /// size on a BZ_OK exit, and a dest that is too small gives BZ_OUTBUFF_FULL. Every path after a
    /// successful init ends the stream.
    /// </summary>
    internal static BZLib.BZReturnValue BZ2_bzBuffToBuffCompress(
      ref byte[] dest,
      ref UInt32 destLen,
      ref byte[] source,
      UInt32 sourceLen,
      Int32 blockSize100k,
      Int32 verbosity,
      Int32 workFactor)
    {
      BZLib.bz_stream strm = new BZLib.bz_stream();
      BZLib.BZReturnValue ret = BZLib.BZReturnValue.BZ_CONFIG_ERROR;

      if (dest == null ||
        source == null ||
        blockSize100k < 1 ||
        blockSize100k > 9 ||
        verbosity < 0 ||
        verbosity > 4 ||
        workFactor < 0 ||
        workFactor > 250)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      if (workFactor == 0)
      {
        workFactor = 30;
      }

      ret = BZ2_bzCompressInit(ref strm, blockSize100k, verbosity, workFactor, '\0');
      if (ret != BZLib.BZReturnValue.BZ_OK)
      {
        return ret;
      }

      // Set up the input and output buffers.
      strm.next_in = source;
      strm.next_out = dest;
      strm.avail_in = sourceLen;
      strm.avail_out = destLen;

      // Compress from input to output.
      ret = BZ2_bzCompress(ref strm, BZLib.BZActions.BZ_FINISH);

      if (ret == BZLib.BZReturnValue.BZ_STREAM_END)
      {
        // destLen becomes the starting room minus the room strm reports left; for example, 1000 -
        // 640 = 360 bytes written.
        destLen -= strm.avail_out;
        BZ2_bzCompressEnd(ref strm);
        return BZLib.BZReturnValue.BZ_OK;
      }
      else if (ret == BZLib.BZReturnValue.BZ_FINISH_OK)
      {
        // There was insufficient space in dest for all the input.
        BZ2_bzCompressEnd(ref strm);
        return BZLib.BZReturnValue.BZ_OUTBUFF_FULL;
      }

      BZ2_bzCompressEnd(ref strm);
      return ret;
    }

    /// <summary>
    /// Makes a single BZ2_bzDecompress call over the whole source. STREAM_END becomes BZ_OK with
    /// destLen set to the bytes produced. A plain BZ_OK means the stream did not end, reported as
    /// BZ_UNEXPECTED_EOF when dest still had room and BZ_OUTBUFF_FULL when it was full. Other codes
    /// are returned after the stream is ended.
    /// </summary>
    internal static BZLib.BZReturnValue BZ2_bzBuffToBuffDecompress(
      ref byte[] dest,
      ref UInt32 destLen,
      ref byte[] source,
      UInt32 sourceLen,
      bool small,
      Int32 verbosity)
    {
      BZLib.bz_stream strm = new BZLib.bz_stream();
      BZLib.BZReturnValue ret = BZLib.BZReturnValue.BZ_UNEXPECTED_EOF;     

      if (dest == null ||
        source == null ||
        verbosity < 0 ||
        verbosity > 4)
      {
        return BZLib.BZReturnValue.BZ_PARAM_ERROR;
      }

      ret = BZ2_bzDecompressInit(ref strm, verbosity, small, '\0');
      if (ret != BZLib.BZReturnValue.BZ_OK)
      {
        return ret;
      }

      // Set up the input and output buffers.
      strm.next_in = source;
      strm.next_out = dest;
      strm.avail_in = sourceLen;
      strm.avail_out = destLen;

      // Decompress
      ret = BZ2_bzDecompress(ref strm);

      if (ret == BZLib.BZReturnValue.BZ_STREAM_END)
      {
        destLen -= strm.avail_out;
        BZ2_bzDecompressEnd(ref strm);
        return BZLib.BZReturnValue.BZ_OK;
      }
      else if (ret == BZLib.BZReturnValue.BZ_OK)
      {
        // There was insufficient space in dest for all the input.
        if (strm.avail_out > 0)
        {
          BZ2_bzDecompressEnd(ref strm);
          return BZLib.BZReturnValue.BZ_UNEXPECTED_EOF;
        }
        else
        {
          BZ2_bzDecompressEnd(ref strm);
          return BZLib.BZReturnValue.BZ_OUTBUFF_FULL;
        }
      }

      if (ret != BZLib.BZReturnValue.BZ_STREAM_END)
      {
        BZ2_bzDecompressEnd(ref strm);
      }

      return ret;
    }

    /// <summary>
    /// Resets the per-block counters and the in-use map and restarts the block CRC. It runs once at
    /// init and again each time a block's output has been fully copied, so blockNo counts blocks
    /// from 1.
    /// </summary>
    private static void prepare_new_block(ref BZLib.EState s)
    {
      s.nblock = 0;
      s.numZ = 0;
      s.state_out_pos = 0;
      CRCTable.BZ_INITIALISE_CRC(ref s.blockCRC);
      for (int i = 0; i < 256; i++)
      {
        s.inUse[i] = false;
      }

      s.blockNo++;
    }

    /// <summary>
    /// 256 lies outside the byte range 0-255, so it marks that no run is pending.
    /// </summary>
    private static void init_RL(ref BZLib.EState s)
    {
      s.state_in_ch = 256;
      s.state_in_len = 0;
    }

    /// <summary>
    /// Returns true unless a real byte, below 256, is waiting with a positive count.
    /// </summary>
    private static bool isempty_RL(ref BZLib.EState s)
    {
      if (s.state_in_ch < 256 && s.state_in_len > 0)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Moves any pending run into the block through add_pair_to_block and clears the run state; it
    /// is called just before the last block of a flush or finish is compressed.
    /// </summary>
    private static void flush_RL(ref BZLib.EState s)
    {
      if (s.state_in_ch < 256)
      {
        add_pair_to_block(ref s);
      }

      init_RL(ref s);
    }

    /// <summary>
    /// Alternates between two phases until it must return to the caller. The output phase copies
    /// compressed bytes and stops while any remain or once a finish has emitted its last block;
    /// otherwise it starts a new block and switches to input, stopping there if a flush is done.
    /// The input phase gathers bytes and then acts: it compresses the block (marked last when
    /// finishing) once all expected input is in, compresses a full block at nblockMAX, or stops
    /// when input runs out. The result is whether any input was taken or output copied.
    /// </summary>
    private static bool handle_compress(ref BZLib.bz_stream strm)
    {
      bool progress = false, progress_in = false, progress_out = false;

      BZLib.EState s = (BZLib.EState)strm.state;

      while (true)
      {
        if (s.state == BZLib.BZCompressionState.BZ_S_OUTPUT)
        {
          progress_out |= copy_output_until_stop(ref s);
          if (s.state_out_pos < s.numZ ||
              (s.mode == BZLib.BZCompressionMode.BZ_M_FINISHING &&
              s.avail_in_expect == 0 && isempty_RL(ref s)))
          {
            break;
          }

          prepare_new_block(ref s);
          s.state = BZLib.BZCompressionState.BZ_S_INPUT;
          if (s.mode == BZLib.BZCompressionMode.BZ_M_FLUSHING &&
              s.avail_in_expect == 0 && isempty_RL(ref s))
          {
            break;
          }
        }

        if (s.state == BZLib.BZCompressionState.BZ_S_INPUT)
        {
          progress_in |= copy_input_until_stop(ref s);
          if (s.mode != BZLib.BZCompressionMode.BZ_M_RUNNING && s.avail_in_expect == 0)
          {
            flush_RL(ref s);
            Compress.BZ2_compressBlock(
              ref s,
              (s.mode == BZLib.BZCompressionMode.BZ_M_FINISHING));
            s.state = BZLib.BZCompressionState.BZ_S_OUTPUT;
          }
          else if (s.nblock >= s.nblockMAX)
          {
            Compress.BZ2_compressBlock(ref s, false);
            s.state = BZLib.BZCompressionState.BZ_S_OUTPUT;
          }
          else if (s.strm.avail_in == 0)
          {
            break;
          }
        }
      }

      progress = progress_in || progress_out;
      return progress;
    }

    /// <summary>
    /// Binary search for the slot nb in 0..255 with cftab[nb] &lt;= indx &lt; cftab[nb + 1],
    /// keeping that bracket between nb and na. cftab must be nondecreasing; only slots 1 to 255 are
    /// read. For example, with cftab[i] = 10 * i, indx 37 narrows na to 128, 64 and on down to 4,
    /// then raises nb to 2 and 3, returning 3.
    /// </summary>
    private static Int32 BZ2_indexIntoF(uint indx, ref int[] cftab)
    {
      Int32 nb = 0;
      Int32 na = 256;

      do
      {
        Int32 mid = (nb + na) >> 1;
        if (indx >= cftab[mid])
        {
          nb = mid;
        }
        else
        {
          na = mid;
        }
      }
      while ((na - nb) != 1);
      return nb;
    }
  }
}
