/*
 * Sorts all cyclic rotations of a data block and records where the rotation starting at position 0
 * ends up. BZ2_blockSort is the entry point. Small blocks go straight to fallbackSort. Larger ones
 * go through mainSort, which buckets positions by their first two bytes, quicksorts each bucket
 * with mainQSort3, and fills whole buckets by copying from ones already sorted. mainQSort3 hands
 * small or deep ranges to mainSimpleSort, and both compare rotations through mainGtU, which spends
 * a shared work budget; if that budget goes negative the main sort stops and fallbackSort redoes
 * the block. Block bytes and 16-bit quadrant values share one DataStream, with quadrant values
 * read at the position plus quadrantPos.
 */
using System;
using System.Linq;

namespace Xceed.Compression.CompressionEngine.Managed
{
	internal static partial class BlockSort
   {
      /// <summary>
      /// Range-size cutoff and fixed stack capacity for the fallbackSort helpers (fvswap, fpush,
      /// fpop) kept in this region.
      /// </summary>
      private const Int32 FALLBACK_QSORT_SMALL_THRESH = 10;
      private const Int32 FALLBACK_QSORT_STACK_SIZE = 100;
      
      /// <summary>
      /// mainQSort3 sends a range to mainSimpleSort when hi - lo is below this.
      /// </summary>
      private const Int32 MAIN_QSORT_SMALL_THRESH = 20;
      /// <summary>
      /// A range whose comparison depth d exceeds this (14) is also sent to mainSimpleSort instead
      /// of being partitioned again.
      /// </summary>
      private const Int32 MAIN_QSORT_DEPTH_THRESH = (BZ_N_RADIX + BZ_N_QSORT);
      private const Int32 MAIN_QSORT_STACK_SIZE = 100;

      /// <summary>
      /// Bit 21 of an ftab entry marks that bucket as finished; CLEARMASK strips it to get the
      /// offset back, so offsets must stay below this bit.
      /// </summary>
      private const Int32 SETMASK = (1 << 21);
      private const Int32 CLEARMASK = (~SETMASK);

      /// <summary>
      /// BZ_N_RADIX is the number of leading bytes already fixed by the two-byte bucketing, so
      /// quicksort starts at that depth. BZ_N_OVERSHOOT (34) is how many bytes and quadrant slots
      /// mainSort copies past nblock.
      /// </summary>
      private const Int32 BZ_N_RADIX = 2;
      private const Int32 BZ_N_QSORT = 12;
      private const Int32 BZ_N_SHELL = 18;
      private const Int32 BZ_N_OVERSHOOT = (BZ_N_RADIX + BZ_N_QSORT + BZ_N_SHELL + 2);

		#region Extracted from BZLibCommon.cs

      private static void fswap(ref UInt32 zz1, ref UInt32 zz2)
      {
         UInt32 zztmp = zz1; zz1 = zz2; zz2 = zztmp;
      }

      /// <summary>
      /// Swaps zzn consecutive entries pairwise, fmap[zzp1 + t] with fmap[zzp2 + t]; when zzn is 0
      /// or negative nothing changes.
      /// </summary>
      private static void fvswap(Int32 zzp1, Int32 zzp2, Int32 zzn, ref UInt32[] fmap)
      {
         Int32 yyp1 = zzp1;
         Int32 yyp2 = zzp2;
         Int32 yyn = zzn;
         while (yyn > 0)
         {
            fswap(ref fmap[yyp1], ref fmap[yyp2]);
            yyp1++;
            yyp2++;
            yyn--;
         }
      }

      private static Int32 fmin(Int32 a, Int32 b)
      {
         return ((a < b) ? (a) : (b));
      }

      /// <summary>
      /// Pushes onto parallel lo/hi stacks; nothing here checks sp against the array length.
      /// </summary>
      private static void fpush(Int32 lz, Int32 hz, ref Int32 sp, ref Int32[] stackLo, ref Int32[] stackHi)
      {
         stackLo[sp] = lz;
         stackHi[sp] = hz;
         sp++;
      }

      /// <summary>
      /// Pops the most recently pushed pair, undoing fpush.
      /// </summary>
      private static void fpop(ref Int32 lz, ref Int32 hz, ref Int32 sp, ref Int32[] stackLo, ref Int32[] stackHi)
      {
         sp--;

         lz = stackLo[sp];
         hz = stackHi[sp];
      }

      #endregion

		#region Extracted from bzip2.cs
      
      // bhtab is changed to UInt32[]
      private static void SET_BH(Int32 zz, ref UInt32[] bhtab)
      {
			// Bit table packed 32 flags per UInt32: flag zz lives in word zz >> 5, bit zz & 31, so
			// zz = 70 is word 2, bit 6.
			bhtab[zz >> 5] |= ((UInt32)1) << (zz & 31);
      }

      private static void CLEAR_BH(Int32 zz, ref UInt32[] bhtab)
      {
			bhtab[zz >> 5] &= (~(((UInt32)1) << (zz & 31)));
      }

      private static Boolean ISSET_BH(Int32 zz, ref UInt32[] bhtab)
      {
			return (bhtab[zz >> 5] & (((UInt32)1) << (zz & 31))) != 0;
      }

      /// <summary>
      /// Returns the whole word holding flag zz, so a caller can test 32 flags at once.
      /// </summary>
      private static UInt32 WORD_BH(Int32 zz, ref UInt32[] bhtab)
      {
			return bhtab[zz >> 5];
      }

      /// <summary>
      /// True when zz is not the first flag of a word, that is, not a multiple of 32.
      /// </summary>
      private static Boolean UNALIGNED_BH(Int32 zz)
      {
			return ((zz & 0x01f) != 0);
      }

      private static void mswap(ref UInt32 zz1, ref UInt32 zz2)
      {
         UInt32 zztmp = zz1; zz1 = zz2; zz2 = zztmp;
      }

      /// <summary>
      /// Same pairwise block swap as fvswap; mainQSort3 uses it to move the equal-to-pivot runs
      /// from the ends into the middle.
      /// </summary>
      private static void mvswap(Int32 zzp1, Int32 zzp2, Int32 zzn, ref UInt32[] ptr)
      {
         Int32 yyp1 = zzp1;
         Int32 yyp2 = zzp2;
         Int32 yyn = zzn;
         while (yyn > 0)
         {
            mswap(ref ptr[yyp1], ref ptr[yyp2]);
            yyp1++;
            yyp2++;
            yyn--;
         }
      }

      /// <summary>
      /// Median of three bytes: a and b are ordered, then b is clamped to c and raised back to a if
      /// needed. For 9, 2, 5: a=2, b=9; b&gt;5 so b=5; 2&gt;5 is false; result 5.
      /// </summary>
      private static Byte mmed3(Byte a, Byte b, Byte c)
      {
         if (a > b) { Byte t = a; a = b; b = t; };
         if (b > c) { b = c; if (a > b) b = a; }
         return b;
      }

      private static Int32 mmin(Int32 a, Int32 b)
      {
         return ((a < b) ? (a) : (b));
      }

      /// <summary>
      /// Pushes a (lo, hi, depth) triple; capacity is only checked by the assertion in mainQSort3's
      /// loop.
      /// </summary>
      private static void mpush(Int32 lz, Int32 hz, Int32 dz, ref Int32[] stackLo, ref Int32[] stackHi, ref Int32[] stackD, ref Int32 sp)
      {
         stackLo[sp] = lz;
         stackHi[sp] = hz;
         stackD[sp] = dz;
         sp++;
      }

      private static void mpop(ref Int32 lz, ref Int32 hz, ref Int32 dz, ref Int32 sp, Int32[] stackLo, Int32[] stackHi, Int32[] stackD)
      {
         sp--;
         lz = stackLo[sp];
         hz = stackHi[sp];
         dz = stackD[sp];
      }

      /// <summary>
      /// Gives hi - lo, one less than the element count; it is only used to compare sizes.
      /// </summary>
      private static Int32 mnextsize(Int32 az, ref Int32[] nextLo, ref Int32[] nextHi)
      {
			return (nextHi[az] - nextLo[az]);
      }

      private static void mnextswap(Int32 az, Int32 bz, ref Int32[] nextLo, ref Int32[] nextHi, ref Int32[] nextD)
      {
			Int32 tz;
			tz = nextLo[az]; nextLo[az] = nextLo[bz]; nextLo[bz] = tz;
			tz = nextHi[az]; nextHi[az] = nextHi[bz]; nextHi[bz] = tz;
			tz = nextD[az]; nextD[az] = nextD[bz]; nextD[bz] = tz;
      }

      /// <summary>
      /// After bucketing, ftab[b &lt;&lt; 8] is where big bucket b starts and ftab[(b+1) &lt;&lt;
      /// 8] is where it ends, so this is how many positions begin with byte b. It is valid only
      /// before SETMASK bits are set.
      /// </summary>
      private static UInt32 BIGFREQ(Int32 b, UInt32[] ftab)
      {
			return (ftab[((b) + 1) << 8] - ftab[(b) << 8]);
      }

		#endregion

		#region Extracted from BZ2.cs

		/*--- mainGtU ---*/
		internal static Boolean mainGtU(Int32 i1, Int32 i2, ref DataStream block, ref Int32 quadrantPos, Int32 nblock, ref Int32 budget)
		{
			// Returns true when the rotation at i1 sorts after the one at i2; the two must differ.
			BZLibCommon.AssertD(i1 != i2, "mainGtU");

			Byte c1;
			Byte c2;
			Int32 k;

			// The first 12 bytes are compared directly, with no quadrant check and no wrap check.
			c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
			i1++; i2++; c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);

			i1++; i2++;

			// k starts at nblock + 8 and drops by 8 each pass, so the loop runs floor((nblock + 8)
			// / 8) + 1 times, enough to cover a full rotation.
			k = nblock + 8;

			do
			{
				c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
				// When the bytes match, the 16-bit quadrant values that mainSort stores for sorted
				// buckets break the tie without reading further bytes.
				UInt16 s1 = block.ReadUInt16(i1 + quadrantPos);
				UInt16 s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2) return (s1 > s2);
				i1++; i2++;

				c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2) return (s1 > s2);
				i1++; i2++;

				c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2) return (s1 > s2);
				i1++; i2++;

				c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2) return (s1 > s2);
				i1++; i2++;

				c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2) return (s1 > s2);
				i1++; i2++;

				c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2) return (s1 > s2);
				i1++; i2++;

				c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2) return (s1 > s2);
				i1++; i2++;

				c1 = (Byte)block.ReadByte(i1); c2 = (Byte)block.ReadByte(i2); if (c1 != c2) return (c1 > c2);
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2) return (s1 > s2);
				i1++; i2++;

				// Indices are wrapped only after each group of 8, so reads may run up to
				// BZ_N_OVERSHOOT positions past nblock; mainSort's overshoot copies of bytes and
				// quadrants make those reads valid.
				if (i1 >= nblock) i1 -= nblock;
				if (i2 >= nblock) i2 -= nblock;

				k -= 8;
				// Each 8-byte group costs one unit of the shared budget; callers stop once it goes
				// negative.
				budget--;
			}
			while (k >= 0);

			// Every byte and quadrant matched over a full cycle, so neither rotation is greater.
			return false;
		}

      /*---------------------------------------------*/
      /*--
        Knuth's increments seem to work better
        than Incerpi-Sedgewick here.  Possibly
        because the number of elems to sort is
        usually small, typically <= 20.
      --*/
      internal static void mainSimpleSort(ref UInt32[] ptr, ref DataStream block, ref Int32 quadrantPos, Int32 nblock, Int32 lo, Int32 hi, Int32 d, ref Int32 budget )
      {
         Int32 bigN, hp;
         Int32 v;

         // Shell sort of ptr[lo..hi] by the rotation that starts d bytes past each entry.
         bigN = hi - lo + 1;
         if (bigN < 2)
            return;

         // Finds the largest increment below bigN. For bigN = 15 the scan stops at 40, and hp--
         // selects 13, so the passes use 13, 4, then 1.
         hp = 0;
         while (incs[hp] < bigN)
            hp++;
         hp--;

         for (; hp >= 0; hp--)
         {
            v = incs[hp];

            // The insertion step is unrolled three times; the budget is checked only after every
            // third insertion.
            for (Int32 i = lo + v; ; i++)
            {
               if (i > hi)
                  break;

               UInt32 ai = ptr[i];
               Int32 j = i;
               while (mainGtU((Int32)ptr[j - v] + d, (Int32)ai + d, ref block, ref quadrantPos, nblock, ref budget))
               {
                  ptr[j] = ptr[j - v];
                  j = j - v;
                  // Stops once j - v would fall below lo.
                  if (j <= lo + v - 1)
                     break;
               }

               ptr[j] = ai;

               i++;
               if (i > hi)
                  break;

               ai = ptr[i];
               j = i;
               while (mainGtU((Int32)ptr[j - v] + d, (Int32)ai + d, ref block, ref quadrantPos,  nblock, ref budget))
               {
                  ptr[j] = ptr[j - v];
                  j = j - v;
                  if (j <= lo + v - 1)
                     break;
               }

               ptr[j] = ai;

               i++;
               if (i > hi)
                  break;

               ai = ptr[i];
               j = i;
               while (mainGtU((Int32)ptr[j - v] + d, (Int32)ai + d, ref block, ref quadrantPos,  nblock, ref budget))
               {
                  ptr[j] = ptr[j - v];
                  j = j - v;
                  if (j <= lo + v - 1)
                     break;
               }

               ptr[j] = ai;

               // Leaves the range partly sorted when the budget runs out; BZ2_blockSort then
               // discards the result.
               if (budget < 0)
                  return;
            }
         }
      }

      /*---------------------------------------------*/
      /*--
        The following is an implementation of
        an elegant 3-way quicksort for strings,
        described in a paper "Fast Algorithms for
        Sorting and Searching Strings", by Robert
        Sedgewick and Jon L. Bentley.
      --*/

      internal static void mainQSort3(ref UInt32[] ptr, ref DataStream block, ref Int32 quadrantPos, Int32 nblock, Int32 loSt, Int32 hiSt, Int32 dSt, ref Int32 budget)
      {
         Int32 unLo, unHi, ltLo, gtHi, n, m;
         Int32 lo = 0, hi = 0, d = 0;

         // Explicit stack of pending (lo, hi, d) ranges, which replaces recursion.
         Int32[] stackLo = new Int32[MAIN_QSORT_STACK_SIZE];
         Int32[] stackHi = new Int32[MAIN_QSORT_STACK_SIZE];
         Int32[] stackD = new Int32[MAIN_QSORT_STACK_SIZE];

         Int32[] next_lo = new Int32[3];
         Int32[] next_hi = new Int32[3];
         Int32[] next_d = new Int32[3];

			Int32 stackCount = 0;

			mpush(loSt, hiSt, dSt, ref stackLo, ref stackHi, ref stackD, ref stackCount);

         while (stackCount > 0)
         {
            // Since the smallest of each three pushed ranges is popped first, the stack stays
            // shallow; this asserts it stays within its 100 slots.
            BZLibCommon.AssertH(stackCount < MAIN_QSORT_STACK_SIZE, 1001);

            mpop(ref lo, ref hi, ref d, ref stackCount, stackLo, stackHi, stackD);

            // Small ranges and ranges already compared past the depth limit go to the Shell sort,
            // which compares whole rotations.
            if ((hi - lo < MAIN_QSORT_SMALL_THRESH) || (d > MAIN_QSORT_DEPTH_THRESH))
            {
               mainSimpleSort(ref ptr, ref block, ref quadrantPos, nblock, lo, hi, d, ref budget);

               if (budget < 0)
                  return;
               else
                  continue;
            }

            // block.ReadByte instead of &block[ ptr[lo] + d ]
            Byte med = mmed3(block.ReadByte((Int32)ptr[lo] + d), block.ReadByte((Int32)ptr[hi] + d), block.ReadByte((Int32)ptr[lo + hi >> 1] + d));

            // Three-way partition on the byte at depth d. Entries equal to the pivot are parked at
            // the left end (below ltLo) and right end (above gtHi), smaller ones end up left of
            // unLo, and larger ones right of unHi.
            unLo = ltLo = lo;
            unHi = gtHi = hi;

            Int32 dd;

            while (true)
            {
               // Moves unLo right past smaller entries, parking equal ones at ltLo, and stops at
               // the first larger one.
               while (true)
               {
                  if (unLo > unHi) break;

                  dd = block.ReadByte((Int32)ptr[unLo] + d) - med;

                  if (dd == 0)
                  {
                     mswap(ref ptr[unLo], ref ptr[ltLo]);
                     ltLo++;
                     unLo++;
                     continue;
                  }
                  if (dd > 0) break;
                  unLo++;
               }

               // Moves unHi left past larger entries, parking equal ones at gtHi, and stops at the
               // first smaller one.
               while (true)
               {
                  if (unLo > unHi) break;

                  dd = block.ReadByte((Int32)ptr[unHi] + d) - med;

                  if (dd == 0)
                  {
                     mswap(ref ptr[unHi], ref ptr[gtHi]);
                     gtHi--;
                     unHi--;
                     continue;
                  }
                  if (dd < 0) break;
                  unHi--;
               }

               // The unscanned middle is empty, so partitioning is done; otherwise the misplaced
               // pair is swapped and scanning resumes.
               if (unLo > unHi)
                  break;

               mswap(ref ptr[unLo], ref ptr[unHi]);
               unLo++;
               unHi--;
            }

            BZLibCommon.AssertD(unHi == unLo - 1, "mainQSort3(2)");

            // Nothing was smaller or larger, so every entry shares this byte; the same range is
            // retried one byte deeper.
            if (gtHi < ltLo)
            {
               mpush(lo, hi, d + 1, ref stackLo, ref stackHi, ref stackD, ref stackCount);
               continue;
            }

            // Swaps the parked equal runs into the middle, moving only as many entries as the
            // shorter side needs.
            n = mmin(ltLo - lo, unLo - ltLo);
				mvswap(lo, unLo - n, n, ref ptr);

				m = mmin(hi - gtHi, gtHi - unHi);
				mvswap(unLo, hi - m + 1, m, ref ptr);

				// After the swaps, [lo, n] holds the smaller entries, [m, hi] the larger ones, and
				// [n+1, m-1] the equal ones, which continue at depth d + 1.
				n = lo + unLo - ltLo - 1;
				m = hi - (gtHi - unHi) + 1;

				next_lo[0] = lo;
				next_hi[0] = n;
				next_d[0] = d;
				next_lo[1] = m;
				next_hi[1] = hi;
				next_d[1] = d;
				next_lo[2] = n + 1;
				next_hi[2] = m - 1;
				next_d[2] = d + 1;

				// Three compare-and-swaps order the ranges largest first, so the smallest is
				// pushed last and popped next.
				if (mnextsize(0, ref next_lo, ref next_hi) < mnextsize(1, ref next_lo, ref next_hi)) mnextswap(0, 1, ref next_lo, ref next_hi, ref next_d);
				if (mnextsize(1, ref next_lo, ref next_hi) < mnextsize(2, ref next_lo, ref next_hi)) mnextswap(1, 2, ref next_lo, ref next_hi, ref next_d);
				if (mnextsize(0, ref next_lo, ref next_hi) < mnextsize(1, ref next_lo, ref next_hi)) mnextswap(0, 1, ref next_lo, ref next_hi, ref next_d);

				BZLibCommon.AssertD(mnextsize(0, ref next_lo, ref next_hi) >= mnextsize(1, ref next_lo, ref next_hi), "mainQSort3(8)");
				BZLibCommon.AssertD(mnextsize(1, ref next_lo, ref next_hi) >= mnextsize(2, ref next_lo, ref next_hi), "mainQSort3(9)");

				mpush(next_lo[0], next_hi[0], next_d[0], ref stackLo, ref stackHi, ref stackD, ref stackCount);
				mpush(next_lo[1], next_hi[1], next_d[1], ref stackLo, ref stackHi, ref stackD, ref stackCount);
				mpush(next_lo[2], next_hi[2], next_d[2], ref stackLo, ref stackHi, ref stackD, ref stackCount);
			}

      }

      /*---------------------------------------------------*/

      internal static void mainSort(ref UInt32[] ptr, ref DataStream block, ref Int32 quadrantPos, ref UInt32[] ftab, Int32 nblock, Int32 verb, ref Int32 budget )
      {
         Int32 i, j, k;
         UInt16 c1;
         Boolean[] bigDone = new Boolean[256];
         Int32[] copyStart = new Int32[256];
         Int32[] copyEnd = new Int32[256];

         Int32[] runningOrder = new Int32[256];

         if (verb >= 4)
            BZLibCommon.VPrintf("        main sort initialise ...\n");

         // ftab has 65537 entries: one count per two-byte value plus a final slot that marks where
         // the last bucket ends.
         for (i = 0; i <= 65536; i++)
            ftab[i] = 0;

			// c1 holds a sliding two-byte window, with block[i] in the high byte and the following
			// byte in the low byte. Seeding it with block[0] makes the pair at nblock-1 wrap to
			// the start. The same pass clears every quadrant slot.
			c1 = (UInt16)block.ReadByte( 0 ); 
			c1 <<= 8;

			for (i = nblock - 1; i >= 3; i -= 4)
         {
            block.WriteUInt16( ( i + quadrantPos ), 0 );
				c1 = (UInt16)((UInt32)c1 >> 8);
				c1 |= (UInt16)(block.ReadByte(i) << 8);
            ftab[c1]++;

            block.WriteUInt16((i - 1 + quadrantPos), 0);
            c1 = (UInt16)((UInt32)c1 >> 8);
            c1 |= (UInt16)(block.ReadByte(i - 1) << 8);
            ftab[c1]++;
            block.WriteUInt16((i - 2 + quadrantPos), 0);
            c1 = (UInt16)((UInt32)c1 >> 8);
            c1 |= (UInt16)(block.ReadByte(i - 2) << 8);
            ftab[c1]++;

            block.WriteUInt16((i - 3 + quadrantPos), 0);
            c1 = (UInt16)((UInt32)c1 >> 8);
            c1 |= (UInt16)(block.ReadByte(i - 3) << 8);
            ftab[c1]++;
         }

         for (; i >= 0; i--)
         {
            block.WriteUInt16((i + quadrantPos), 0);
            c1 = (UInt16)((UInt32)c1 >> 8);
   			c1 |= (UInt16)(block.ReadByte(i) << 8);
   			ftab[c1]++;
         }

         // add extra bytes 
         for (i = 0; i < BZ_N_OVERSHOOT; i++)
         {
            // Copies the first BZ_N_OVERSHOOT bytes after the end and zeroes their quadrants, so
            // comparisons can read past nblock without wrapping.
            block.WriteByte( nblock + i, block.ReadByte(i) );
            block.WriteUInt16((nblock + i + quadrantPos), 0);
         }

         if (verb >= 4)
            BZLibCommon.VPrintf("        bucket sorting ...\n");

         // Prefix sums turn counts into exclusive bucket ends. For counts 3, 0, 2 the entries
         // become 3, 3, 5.
         for (i = 1; i <= 65536; i++)
            ftab[i] += ftab[i - 1];

			c1 = (UInt16)( block.ReadByte(0) << 8 );

			for (i = nblock - 1; i >= 3; i -= 4)
			{
				c1 = (UInt16)((UInt32)c1 >> 8 );
				c1 |= (UInt16)(block.ReadByte(i) << 8);
				// Pre-decrementing fills each bucket from its end, so afterwards ftab[x] is where
				// bucket x starts and ftab[x+1] is where it ends.
				j = (Int32)(--ftab[c1] );
				ptr[j] = (UInt32)i;

				c1 = (UInt16)((UInt32)c1 >> 8);
				c1 |= (UInt16)(block.ReadByte(i - 1) << 8);
				j = (Int32)(--ftab[c1]);
				ptr[j] = (UInt32)( i - 1 );

				c1 = (UInt16)((UInt32)c1 >> 8);
				c1 |= (UInt16)(block.ReadByte(i - 2) << 8);
				j = (Int32)(--ftab[c1]);
				ptr[j] = (UInt32)( i - 2 );

				c1 = (UInt16)((UInt32)c1 >> 8);
				c1 |= (UInt16)(block.ReadByte(i - 3) << 8);
				j = (Int32)(--ftab[c1]);
				ptr[j] = (UInt32)(i - 3);
         }

			for (; i >= 0; i--)
			{
				c1 = (UInt16)((UInt32)c1 >> 8);
				c1 |= (UInt16)(block.ReadByte(i) << 8);
				j = (Int32)(--ftab[c1]);
				ptr[j] = (UInt32)i;
			}

         for (i = 0; i <= 255; i++)
         {
            bigDone[i] = false;
            runningOrder[i] = i;
         }

         // Builds the increments 4, 13, 40, 121, 364 and stops once past 256; dividing by 3 then
         // gives 121, 40, 13, 4, 1.
         Int32 h = 1;

         do
         {
            h = 3 * h + 1;
         }
         while (h <= 256);

         Int32 vv;

         // Shell-sorts the 256 leading bytes by big-bucket size, so the smallest big buckets are
         // processed first.
         do
         {
            h = h / 3;
            for (i = h; i <= 255; i++)
            {
               vv = runningOrder[i];
               j = i;
               while (BIGFREQ(runningOrder[j - h], ftab) > BIGFREQ(vv, ftab))
               {
                  runningOrder[j] = runningOrder[j - h];
                  j = j - h;
                  if (j <= (h - 1)) break;
               }
               runningOrder[j] = vv;
            }
         }
         while (h != 1);

         Int32 numQSorted = 0;
         Int32 ll_i, hh_j, hi, lo;

         /*--
            The main sorting loop.
         --*/

         for (i = 0; i <= 255; i++)
         {
				// Each big bucket ll_i covers every position whose first byte is ll_i.
				ll_i = runningOrder[i];

				for (j = 0; j <= 255; j++)
				{
					if (j != ll_i)
					{
						// Small bucket (ll_i, j) holds positions whose first two bytes are ll_i
						// then j. The bucket (ll_i, ll_i) is skipped here and filled by the copy
						// step below.
						hh_j = (ll_i << 8) + j;

						// Buckets already filled by an earlier big bucket's copy step carry
						// SETMASK and need no sort.
						if ((ftab[hh_j] & SETMASK) == 0)
						{
							lo = (Int32)( ftab[hh_j] & CLEARMASK );
							hi = (Int32)( ( ftab[hh_j + 1] & CLEARMASK ) - 1);

							if (hi > lo)
							{
								if (verb >= 4)
									BZLibCommon.VPrintf("        qsort [0x{0:x}, 0x{1:x}   done {2}   this {3}\n", ll_i, j, numQSorted, hi - lo + 1);

							// Depth starts at BZ_N_RADIX because the first two bytes are equal
							// within the bucket.
							mainQSort3(ref ptr, ref block, ref quadrantPos, nblock, lo, hi, BZ_N_RADIX, ref budget);

								numQSorted += ( hi - lo + 1 );
								if (budget < 0)
									return;
							}
						}

						// Marks the small bucket finished even when it held one entry or none.
						ftab[hh_j] |= SETMASK;
					}
				}

            // A big bucket must be handled only once.
            BZLibCommon.AssertH( !bigDone[ll_i], 1006 );

				for (j = 0; j <= 255; j++)
				{
					// Prepares write cursors for every small bucket (j, ll_i), whose second byte
					// is ll_i, using both ends.
					copyStart[j] = (Int32)( ftab[( j << 8) + ll_i] & CLEARMASK );
					copyEnd[j] = (Int32)( ( ftab[( j << 8) + ll_i + 1] & CLEARMASK ) - 1);
				}

				// Walks the sorted entries left of the (ll_i, ll_i) bucket in order. For each one,
				// the position one earlier (wrapping to nblock-1) starts with some byte c1
				// followed by ll_i. It is appended to bucket (c1, ll_i) unless c1's big bucket is
				// already done, so those buckets fill in sorted order.
				for (j = (Int32)ftab[ll_i << 8] & CLEARMASK; j < copyStart[ll_i]; j++)
				{
					if (ptr[j] > 0)
						k = (Int32)( ptr[j]-1 );
					else
						k = (nblock - 1);

					c1 = block.ReadByte(k);
					if (!bigDone[c1])
					{
						ptr[copyStart[c1]] = (UInt32)k;
						copyStart[c1]++;
					}
				}

				// Does the same from the right end backwards, down to the end of (ll_i, ll_i). The
				// check stops j starting at -1 when big bucket ll_i ends at offset 0.
				if ( ( ftab[( ll_i + 1 ) << 8] & CLEARMASK ) > 0L)
				{
					for (j = ((Int32)ftab[( ll_i + 1 ) << 8] & CLEARMASK) - 1; j > copyEnd[ll_i]; j--)
					{
						if (ptr[j] > 0)
							k = (Int32)( ptr[j] - 1 );
						else
							k = (nblock - 1);

						c1 = block.ReadByte(k);
						if (!bigDone[c1])
						{
							ptr[copyEnd[c1]] = (UInt32)k;
							copyEnd[c1]--;
						}
					}
				}

				// Both scans must fill the (ll_i, ll_i) bucket exactly.
				BZLibCommon.AssertH((copyStart[ll_i] - 1 == copyEnd[ll_i]), 1007);

            // Every (j, ll_i) bucket is now sorted, so none of them is quicksorted later.
            for (j = 0; j <= 255; j++)
               ftab[(j << 8) + ll_i] |= SETMASK;

            bigDone[ll_i] = true;

            // Stores each position's rank within the fully sorted big bucket as its quadrant
            // value. mainGtU then settles ties between positions in this bucket by rank. The last
            // big bucket is skipped because nothing is sorted after it.
            if (i < 255)
            {
               Int32 bb = (Int32)ftab[ll_i << 8] & CLEARMASK;
               Int32 bsize = (Int32)( ftab[( ll_i + 1 ) << 8] & CLEARMASK ) - bb;
               Int32 shifts = 0;

               // Picks a shift that keeps ranks within 16 bits. For bsize 200000, 200000>>1 =
               // 100000 is still over 65534, and >>2 = 50000 is not, so shifts = 2.
               while ((bsize >> shifts) > 65534)
                  shifts++;

               if (bsize > 0)
               {
                  for (j = bsize - 1; j >= 0; j--)
                  {
                     Int32 a2update = (Int32)( ptr[bb + j] );
                     UInt16 qVal = (UInt16)(j >> shifts);
                     block.WriteUInt16((a2update + quadrantPos), qVal);
                     // Positions copied into the overshoot area also get their copy's quadrant
                     // updated, so the two stay equal.
                     if (a2update < BZ_N_OVERSHOOT)
                        block.WriteUInt16((a2update + nblock + quadrantPos), qVal);
                  }
               }

               BZLibCommon.AssertH( ( ( ( bsize - 1 ) >> shifts ) <= 65535), 1002);
            }
         }

         // Positions not counted by the quicksort were placed by the copy step.
         if (verb >= 4)
            BZLibCommon.VPrintf("        {0} pointers, {1} sorted, {2} scanned\n", nblock, numQSorted, nblock - numQSorted);
      }


      /*---------------------------------------------*/

		internal static void BZ2_blockSort(ref BZLib.EState s)
		{
			UInt32[] ptr = s.arr1;
			DataStream block = s.block;
			UInt32[] ftab = s.ftab;
			Int32 nblock = s.nblock;
			Int32 verb = s.verbosity;
			Int32 wfact = s.workFactor;
         Int32 quadrantSize;
         Int32 i;

			Int32 workLimit;

			// Small blocks skip the main sort and go straight to the fallback.
			if (nblock < 10000)
			{
            fallbackSort(ref s.arr1, ref s.arr2, ref ftab, nblock, verb);
			}
			else
			{
            // quadrantPos is (nblock + BZ_N_OVERSHOOT) rounded up to even, then halved. For nblock
            // 20001: 20035, then 20036, then 10018.
            quadrantSize = nblock + BZ_N_OVERSHOOT;

            if( (quadrantSize & 1 ) != 0 )
                quadrantSize += 1;

            quadrantSize >>= 1; // divide by 2

				/* (wfact-1) / 3 puts the default-factor-30
				transition point at very roughly the same place as
				with v0.1 and v0.9.0.
				Not that it particularly matters any more, since the
				resulting compressed stream is now the same regardless
				of whether or not we use the main sort or fallback sort.
				*/
				if (wfact < 1) wfact = 1;
				// The work factor is clamped to 1..100. The budget is nblock * ((wfact - 1) / 3)
				// with integer division; the +1 and -1 cancel. For wfact 30 and nblock 20000: 29/3
				// = 9, giving 180000.
				if (wfact > 100) wfact = 100;
				workLimit = (Int32)((nblock * ((wfact - 1) / 3)) + 1);
				workLimit--;

            mainSort(ref ptr, ref block, ref quadrantSize, ref ftab, nblock, verb, ref workLimit);

				if (verb >= 3)
					BZLibCommon.VPrintf("      {0} work, {1} block, ratio {2:f}\n",
								 ( nblock * ( ( wfact - 1 ) / 3 ) ) - workLimit,
											 nblock,
											 (float)( ( nblock * ( ( wfact - 1 ) / 3 ) ) - workLimit ) / ((float)(nblock==0 ? 1 : nblock)));

				// A negative budget means mainSort gave up partway, so ptr is redone in full by
				// the fallback sort.
				if (workLimit < 0)
				{
					if (verb >= 2)
						BZLibCommon.VPrintf("    too repetitive; using fallback sorting algorithm\n");

               fallbackSort(ref s.arr1, ref s.arr2, ref ftab, nblock, verb);
				}
			}

			// Finds where the rotation that starts at position 0 ended up. The assertion below
			// requires every sort path to place it.
			s.origPtr = -1;

         for (i = 0; i < s.nblock; i++)
         {
            if (ptr[i] == 0)
            {
               s.origPtr = i;
               break;
            }
         }

         BZLibCommon.AssertH(s.origPtr != -1, 1003);

		}

		/// <summary>
		/// Ascending 3h+1 increments for mainSimpleSort. It scans for the first entry not below the
		/// range size, so the last entry must exceed any range it is given.
		/// </summary>
		internal static Int32[] incs = new Int32[] { 1, 4, 13, 40, 121, 364, 1093, 3280, 9841, 29524, 88573, 265720, 797161, 2391484 };
		#endregion
	}
}
