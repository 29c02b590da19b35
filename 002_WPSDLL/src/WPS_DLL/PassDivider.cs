/*
 * Splits bit-packed raster bands into per-pass nozzle rows for a print head that moves down the
 * image by a table of feeds. The constructor derives the head start, the pass cycle and the row
 * sizes from a PassDivCond. ProceedPass then moves the head through feedTable and updates
 * headPosition, feedTableIndex and simplePass. GetPassData reads those to map each lane to an
 * image row, pick the pixels of that pass's carriage offset and AND them with the effect mask.
 * ProceedPass must run before GetPassData, because feedTableIndex starts at -1 and indexes
 * crOffsetTable. The static helpers shift, mask and decimate rows with System.Numerics vectors and
 * use static scratch buffers sized for rasterMaxPixel pixels at 2 bits each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Numerics;
using System.Threading.Tasks;

namespace WPS_DLL
{
    /// <summary>
    /// Low-level raster pass division: CR interleaving, PF/feed management,
    /// bit-slice with NG-nozzle masks.
    /// </summary>
    public class PassDivider
    {
        /// <summary>
        /// Image row of the first usable lane (lane numNgTop). It starts above row 0 and grows by
        /// each feed, so it stays negative until the head reaches the image.
        /// </summary>
        private int headPosition;
        /// <summary>
        /// Head position before the latest ProceedPass call; GetFinalPF measures from it.
        /// </summary>
        private int prev_headPosition;
        private Dictionary<string, PrintEffect> printEffects;
        /// <summary>
        /// Feed per pass in rows. The first addPass entries are used once, and the last basePass
        /// entries repeat for every later pass.
        /// </summary>
        private int[] feedTable;
        /// <summary>
        /// Carriage offset per pass, indexed by feedTableIndex and reduced modulo the pass count in
        /// PickCrPass.
        /// </summary>
        private int[] crOffsetTable;
        private List<string[]> effectIndexTable;   // indexed by effectIndexTable[plane][simplePass]
        public int CurrentPass => currentPass;
        public int FeedTableIndex => feedTableIndex;
        private int totalNozzle;
        private int totalPass;
        private int baseFeed;
        private int passCR;
        private int passPF;
        private Size imageSize;
        private int currentPass;
        /// <summary>
        /// Length of the repeating pass cycle, passCR times passPF.
        /// </summary>
        private int basePass;
        /// <summary>
        /// Number of leading feedTable entries before the repeating cycle; ProceedPass never
        /// returns to them once passed.
        /// </summary>
        private int addPass;
        private int feedTableIndex;
        private int bitPerPixel;
        /// <summary>
        /// Position within the repeating cycle for the current pass, used with the plane to choose
        /// the effect mask.
        /// </summary>
        private int simplePass;
        private ulong bandTotalBit;
        /// <summary>
        /// Bits per lane row in one pass, after the padded print width is divided by the carriage
        /// pass count.
        /// </summary>
        private ulong passBandBit;
        /// <summary>
        /// Bytes of a pass row that carry image data; GetPassData zeroes every byte after these.
        /// </summary>
        private ulong validImageBytes;
        private int nozzleResolution;
        private int numNgTop;
        private int numNgBottom;
        private int outColorMode;
        /// <summary>
        /// Divisor of 2 when expandPass is set, which halves the carriage pass count used for pixel
        /// picking and row sizing.
        /// </summary>
        private int adjustPassCR;
        /// <summary>
        /// One-based plane numbers to print. When null every plane gets its mask; otherwise
        /// unlisted planes are blanked.
        /// </summary>
        private List<int> planeSelection;
        private int moeResolution;
        /// <summary>
        /// Largest raster width in pixels; the static buffers hold this many pixels at 2 bits each,
        /// which is 74892 bytes.
        /// </summary>
        private const int rasterMaxPixel = 299568;

        /// <summary>
        /// Raises the stored height to height when that is larger and never lowers it, so the end
        /// test in ProceedPass follows the tallest height seen.
        /// </summary>
        public Size UpdateImageHeight(int height)
        {
            if (imageSize.Height < height) imageSize.Height = height;
            return imageSize;
        }

        public PassDivider(PassDivCond cond, Size imageSize, int bitPerPixel, int nozzleResolution, int outPrintWidth, int colorMode = -1, List<int> argPlaneSelection = null)
        {
            printEffects = cond.printEffects;
            feedTable = cond.feedTable;
            crOffsetTable = cond.crOffsetTable;
            effectIndexTable = cond.effectIndexTable2;

            passCR = cond.passCR;
            passPF = cond.passPF;
            this.imageSize = imageSize;
            numNgBottom = cond.ngNozzleBottom;
            numNgTop = cond.ngNozzleTop;
            adjustPassCR = cond.expandPass ? 2 : 1;
            outColorMode = colorMode;
            totalNozzle = cond.totalNozzle;
            totalPass = cond.totalPass;
            baseFeed = cond.baseFeed;
            // Example: totalNozzle 180, no NG nozzles and passPF 4 give -(179 × 4 + 1) = -717. The
            // last usable lane then sits at row -1, so the first feed brings lanes into the image.
            headPosition = -(((totalNozzle - numNgBottom) - 1) * passPF + 1);
            basePass = passCR * passPF;
            addPass = totalPass - basePass;
            feedTableIndex = -1;
            this.bitPerPixel = bitPerPixel;
            bandTotalBit = (ulong)(imageSize.Width * bitPerPixel);
            bandTotalBit = ((((bandTotalBit) + 63u) / 64u) * 64u);
            passBandBit = (ulong)(outPrintWidth * bitPerPixel);
            // Example: outPrintWidth 1000 at 2 bpp with passCR 4 and no expansion gives 2000 bits
            // over 4 passes, 500 bits, so validImageBytes is 63. The width padded to 2048 bits
            // gives passBandBit 512, a 64-byte row, so byte 63 is cleared later.
            validImageBytes = (((passBandBit + (uint)((passCR / adjustPassCR) - 1)) / (uint)(passCR / adjustPassCR)) + 7) / 8;
            passBandBit = (((passBandBit) + 63U) / 64U) * 64U;
            passBandBit = passBandBit / (ulong)(passCR / adjustPassCR);
            this.nozzleResolution = nozzleResolution;
            moeResolution = cond.moeResolution;
            // Copies the selection only when it has entries, so an empty list leaves
            // planeSelection null and every plane prints.
            if (argPlaneSelection != null) if (argPlaneSelection.Count > 0) planeSelection = new List<int>(argPlaneSelection);
        }

        /// <summary>
        /// Counts the passes the head needs to cover imageHeight rows. It takes one full run of
        /// feedTable, then whole repeating cycles, then single cycle passes until the height is
        /// reached; the last pass may overshoot.
        /// </summary>
        public int EstimateWholePass(int imageHeight)
        {
            var estimatedPass = totalPass;
            var filledHeight = -(((totalNozzle - numNgBottom) - 1) * passPF + 1);
            var firstCycle = GetTotalPassHeight(0, -1);
            // filledHeight is now the start position plus every feed in the table, which is the
            // head position after totalPass passes.
            filledHeight += firstCycle;

            if (imageHeight > filledHeight)
            {
                var simpleCycle = GetSimplePassHeight(0, -1);
                // Example: 25 rows left with a 10-row cycle give 2 whole cycles (2 × basePass
                // passes), and the 5 remaining rows are covered pass by pass below.
                var restLoopCount = (imageHeight - filledHeight) / simpleCycle;
                var restHeight = (imageHeight - filledHeight) % simpleCycle;
                filledHeight += simpleCycle * restLoopCount;
                estimatedPass += restLoopCount * basePass;
                if (restHeight > 0)
                {
                    int i = 0;
                    // Steps through the cycle entries from the start of the cycle, wrapping i at
                    // basePass and counting one pass per feed until filledHeight reaches
                    // imageHeight.
                    for (; filledHeight < imageHeight; i = (i % basePass), estimatedPass++)
                        filledHeight += feedTable[addPass + i++];
                }
            }

            return estimatedPass;
        }

        /// <summary>
        /// Sums the feeds from start to end inclusive after reducing both modulo totalPass. The
        /// default -1 stays -1 under C# remainder, so start &gt; end and the sum runs to the last
        /// entry. Example with totalPass 10: (7, 2) sums entries 7 to 9 and does not wrap.
        /// </summary>
        public int GetTotalPassHeight(int start, int end = -1)
        {
            int height = 0;
            start = start % totalPass;
            end = end % totalPass;
            if (start > end) end = totalPass - 1;
            for (int i = start; i <= end; height += feedTable[i], ++i) ;
            return height;
        }

        /// <summary>
        /// Same summation over the repeating cycle only, offset by addPass; (0, -1) gives the
        /// height of one full cycle.
        /// </summary>
        public int GetSimplePassHeight(int start, int end)
        {
            int height = 0;
            start = start % basePass;
            end = end % basePass;
            if (start > end) end = basePass - 1;
            for (int i = start; i <= end; height += feedTable[i + addPass], ++i) ;
            return height;
        }

        /// <summary>
        /// Moves the head forward by pass passes and returns true once headPosition reaches the
        /// image height. feed accumulates over every step, while processTop and processBottom
        /// reflect only the last step.
        /// </summary>
        public bool ProceedPass(out int feed, out int processTop, out int processBottom, int pass = 1)
        {
            feed = 0;
            var end = false;
            processTop = 0;
            processBottom = 0;
            prev_headPosition = headPosition;
            for (int i = 0; i < pass; i++)
            {
                currentPass++;
                // Passes inside the table use their own entry, and later passes cycle through the
                // last basePass entries. Example with totalPass 10, basePass 8 and addPass 2: pass
                // 10 uses index 9, and pass 11 uses (11 - 2 - 1) % 8 + 2 = 2.
                if (currentPass <= totalPass)
                    feedTableIndex = currentPass - 1;
                else
                    feedTableIndex = ((currentPass - addPass - 1) % (basePass)) + addPass;
                headPosition += feedTable[feedTableIndex];
                processTop = headPosition;
                // Row of the last usable lane, since lanes lie passPF rows apart starting at
                // processTop.
                processBottom = processTop + (totalNozzle - numNgTop - numNgBottom - 1) * passPF;
                // Converts rows to feed units with integer division. Example: a 5-row feed with
                // moeResolution 1440, nozzleResolution 180 and passPF 4 adds 5 × 2 = 10.
                feed = feed + feedTable[feedTableIndex] * (moeResolution / nozzleResolution / passPF);
            }
            // Cycle position: lead-in entries map by index modulo basePass, and cycle entries map
            // by their offset from addPass.
            simplePass = feedTableIndex < addPass ? feedTableIndex % basePass : (feedTableIndex - addPass) % basePass;

            if (headPosition >= imageSize.Height) end = true;

            return end;
        }

        /// <summary>
        /// Rows between the last lane at the previous head position and the image bottom, in feed
        /// units. Example: prev_headPosition 800, 180 nozzles, no top NG nozzles and passPF 4 put
        /// the last lane at row 1516, so height 1600 with scale 1 returns 84. The result is
        /// negative when that lane already lies past the image.
        /// </summary>
        public int GetFinalPF(int addFeed = 0)
        {
            int num = prev_headPosition + ((totalNozzle - numNgTop - 1) * passPF + 1);

            return -(num - imageSize.Height - 1) * (moeResolution / (nozzleResolution * passPF));
        }

        /// <summary>
        /// Builds one row per lane for each plane at the current head position, taking rows from a
        /// band that starts at image row bandY. passData stays empty (no planes) when no lane
        /// overlaps the band.
        /// </summary>
        public void GetPassData(List<List<byte[]>> bandData, int bandY, out List<List<byte[]>> passData, bool isReverse = false)
        {
            passData = new List<List<byte[]>>();
            int bandHeight = bandData[0].Count;
            // One row past the last lane, used in the band overlap test below.
            int processBottom = headPosition + ((totalNozzle - numNgTop - 1) * passPF + 1);
            bool isFilled = false;
            bool isFinished = false;

            // outColorMode, when it is zero or more, fixes the plane count instead of
            // bandData.Count.
            int channelCount = outColorMode >= 0 ? outColorMode : bandData.Count;
            if (headPosition < bandY + bandHeight && processBottom >= bandY)
            {
                for (int i = 0; i < channelCount; ++i)
                {
                    passData.Add(new List<byte[]>());
                    for (int lane = 0; lane < totalNozzle; ++lane)
                    {
                        // Lane numNgTop sits at headPosition, and the other lanes lie passPF rows
                        // apart, so the NG lanes above it map to earlier rows.
                        int absY = headPosition + (lane - numNgTop) * passPF;
                        // Only lanes that hit a band row inside the image and are not NG nozzles
                        // get image data; every other lane gets a zero row of the same size.
                        if (absY >= bandY && absY < bandY + bandHeight && absY < imageSize.Height && lane >= numNgTop && lane < totalNozzle - numNgBottom)
                        {
                            if (i == 0 && !isFilled)
                                isFilled = true;
                            int relativeAddress = absY - bandY;
                            var band = bandData[i][relativeAddress];
                            // Takes the pixels this pass prints, using the carriage offset of the
                            // current feed entry.
                            byte[] bandToProceed = PickCrPass(band, crOffsetTable[feedTableIndex], passCR / adjustPassCR, bitPerPixel);
                            // The effect mask depends on plane, cycle position and lane. Planes
                            // not in planeSelection are ANDed with a one-byte zero pattern, which
                            // clears the whole row.
                            if (planeSelection == null || planeSelection.IndexOf(i + 1) >= 0)
                                bandToProceed = ByteArrayAnd2(bandToProceed, printEffects[effectIndexTable[i][simplePass]].maskData[lane]);
                            else
                                bandToProceed = ByteArrayAnd2(bandToProceed, new byte[1]);
                            // Pads or trims the row to the pass row size, then zeroes the bytes
                            // beyond validImageBytes so that padding prints nothing.
                            Array.Resize(ref bandToProceed, (int)(passBandBit / 8));

                            if (bandToProceed.Length - (int)validImageBytes > 0)
                                Array.Clear(bandToProceed, (int)validImageBytes, bandToProceed.Length - (int)validImageBytes);
                            passData[i].Add(bandToProceed);
                        }
                        else
                        {
                            if (isFilled && !isFinished)
                                isFinished = true;
                            var bandToProceed = new byte[(int)(passBandBit / 8)];
                            passData[i].Add(bandToProceed);
                        }
                    }
                    if (isFilled && !isFinished) isFinished = true;
                }
            }
        }

        /// <summary>
        /// Builds all-zero rows, one per lane, for each plane of dummyBandData; only its plane
        /// count is used.
        /// </summary>
        public void GetBlankPass(List<List<byte[]>> dummyBandData, out List<List<byte[]>> passData)
        {
            passData = new List<List<byte[]>>();
            for (int i = 0; i < dummyBandData.Count; ++i)
            {
                passData.Add(new List<byte[]>());
                for (int lane = 0; lane < totalNozzle; ++lane)
                {
                    var bandToProceed = new byte[(int)(passBandBit / 8)];
                    passData[i].Add(bandToProceed);
                }
            }
        }

        /// <summary>
        /// Counts 1 bits by zero-padding to a multiple of 4 bytes and summing the popcount of each
        /// 32-bit word. Padding adds no bits, and byte order does not change the count.
        /// </summary>
        private int CountNumberOfSetBits(byte[] data)
        {
            int setBits = 0;
            var arrayCount = (4 - data.Length % 4) % 4;
            byte[] fillArray = new byte[arrayCount + data.Length];
            Array.Copy(data, fillArray, data.Length);
            for (int i = 0; i < fillArray.Length; i += 4)
                setBits += NumberOfSetBits(BitConverter.ToUInt32(fillArray.Skip(i).Take(4).ToArray(), 0));
            return setBits;
        }

        // SWAR-algorithm
        static public int NumberOfSetBits(uint i)
        {
            // 10101010101 =1,431,655,765
            i = i - ((i >> 1) & 1431655765u);
            // 1100110011 = 858,993,459
            i = (i & 858993459u) + ((i >> 2) & 858993459u);
            // Adds neighbouring 4-bit counts and keeps each byte's count with 0x0F0F0F0F.
            // Multiplying by 0x01010101 then sums all four bytes into the top byte, which >> 24
            // returns.
            return ((int)((((i + (i >> 4)) & 252645135) * 16843009) >> 24));
        }

        /// <summary>
        /// Returns true when every byte is zero, and also for an empty array. Workers write only
        /// nonzero bytes into data, so any nonzero byte found leaves data nonzero whatever the
        /// order of writes.
        /// </summary>
        private bool CheckZero(byte[] bytes)
        {
            byte data = 0;
            Parallel.ForEach(bytes, (b, state) =>
            {
                if (b != 0)
                {
                    data = b;
                    state.Break();
                }
            });

            return data == 0;
        }

        /// <summary>
        /// Shifts the array as one big-endian bit string toward higher indices and fills with
        /// zeros, or rotates when wrap is set. Example: {0x81, 0x00} shifted by 1 gives {0x40,
        /// 0x80}. Without wrap, a shift of the full bit width or more returns zeros.
        /// </summary>
        public static byte[] ShiftRight(byte[] array, int shift, bool wrap = false)
        {
            if (shift < 0) throw new ArgumentOutOfRangeException("shift");
            if (shift == 0) return (byte[])array.Clone();
            if (wrap) shift %= (array.Length * 8);
            if (shift >= (array.Length * 8)) return new byte[array.Length];
            int octetShift = shift / 8;
            shift = shift % 8;
            var res = new byte[array.Length];
            for (int i = 0; i < res.Length; i++)
            {
                int index = i - octetShift, index2 = index - 1;
                if (wrap)
                {
                    if (index < 0) index += array.Length;
                    if (index2 < 0) index2 += array.Length;
                }
                if (index >= 0) res[i] = (byte)(array[index] >> shift);
                // The low bits of the previous byte move into the top of this byte, and the byte
                // cast drops the rest. For a whole-byte shift the << 8 contributes nothing.
                if (index2 >= 0) res[i] |= (byte)(array[index2] << (8 - shift));
            }
            return res;
        }

        /// <summary>
        /// Mirror of ShiftRight: bits move toward index 0 and zeros enter at the end. Example:
        /// {0x01, 0x80} shifted by 1 gives {0x03, 0x00}.
        /// </summary>
        public static byte[] ShiftLeft(byte[] array, int shift, bool wrap = false)
        {
            if (shift < 0) throw new ArgumentOutOfRangeException("shift");
            if (shift == 0) return (byte[])array.Clone();
            if (wrap) shift = shift % (array.Length * 8);
            if (shift >= (array.Length * 8)) return new byte[array.Length];
            int octetShift = shift / 8;
            var res = new byte[array.Length];
            shift = shift % 8;
            for (int i = 0; i < res.Length; i++)
            {
                int index = i + octetShift + 1, index2 = i + octetShift;
                if (wrap)
                {
                    if (index >= array.Length) index -= array.Length;
                    if (index2 >= array.Length) index2 -= array.Length;
                }

                if (index < array.Length) res[i] = (byte)(array[index] >> (8 - shift));
                if (index2 < array.Length) res[i] |= (byte)(array[index2] << shift);
            }
            return res;
        }

        /// <summary>
        /// Vector form of ShiftLeft without wrap. octetShift must not exceed array.Length, and the
        /// array must fit in the static returnBytes buffer, which each vector step writes into.
        /// </summary>
        public static byte[] ShiftLeft2(byte[] array, int shift)
        {
            if (shift == 0) return (byte[])array.Clone();

            int octetShift = shift / 8;
            int bitShift = shift % 8;
            var res = new byte[array.Length];
            // Padding to whole vectors plus one byte lets each step read the vector that starts
            // one byte later. Bytes past the copied data stay zero, so zeros enter at the end.
            var resArray = new byte[((array.Length + vectorSize - 1) / vectorSize) * vectorSize + 1];
            Array.Copy(array, octetShift, resArray, 0, array.Length - octetShift);

            if (bitShift != 0)
            {
                // Each lane of the divisor is 2^(8 - bitShift), so the division acts as a right
                // shift by 8 - bitShift. The divisor is held in the static rightShift array and
                // refilled on every call.
                for (int i = 0; i < rightShift.Length; ++i)
                    rightShift[i] = (byte)(1 << (8 - bitShift));

                Vector<byte> tmpRightShift = new Vector<byte>(rightShift);
                for (int i = 0; i < array.Length; i += vectorSize)
                {
                    var chunk = new Vector<byte>(resArray, i);
                    var chunkNext = new Vector<byte>(resArray, i + 1);
                    // Byte multiplication wraps, which matches a left shift by bitShift, and OR
                    // with the top bits of the next byte completes each byte. Example with
                    // bitShift 3: byte × 8 moves up its low 5 bits, and next byte ÷ 32 gives its
                    // top 3.
                    chunk = Vector.Multiply(chunk, (byte)(1 << bitShift));
                    chunkNext = Vector.Divide(chunkNext, tmpRightShift);
                    chunk = Vector.BitwiseOr(chunk, chunkNext);
                    chunk.CopyTo(returnBytes, i);
                }
                Array.Copy(returnBytes, res, array.Length);
            }
            else
            {
                Array.Copy(resArray, res, array.Length);
            }

            return res;
        }

        /// <summary>
        /// ORs array with array2 used as a repeating pattern, one parallel task per pattern-length
        /// tile, and the last tile stops at the end of array. Example: length 5 with a 2-byte
        /// pattern gives 3 tiles, and the third covers one byte.
        /// </summary>
        public static byte[] ByteArrayOr(byte[] array, byte[] array2)
        {
            var returnBytes = new byte[array.Length];
            Parallel.For(0, (array.Length + array2.Length - 1) / array2.Length, i =>
            {
                for (int j = 0; j < array2.Length; ++j)
                {
                    if (i * array2.Length + j >= array.Length)
                    {
                        break;
                    }
                    returnBytes[i * array2.Length + j] = (byte)(array[i * array2.Length + j] | array2[j]);
                }
            });

            return returnBytes;
        }

        /// <summary>
        /// AND counterpart of ByteArrayOr, with the same tiling.
        /// </summary>
        public static byte[] ByteArrayAnd(byte[] array, byte[] array2)
        {
            var returnBytes = new byte[array.Length];
            Parallel.For(0, (array.Length + array2.Length - 1) / array2.Length, i =>
            {
                for (int j = 0; j < array2.Length; ++j)
                {
                    if (i * array2.Length + j >= array.Length)
                    {
                        break;
                    }
                    returnBytes[i * array2.Length + j] = (byte)(array[i * array2.Length + j] & array2[j]);
                }
            });

            return returnBytes;
        }

        /// <summary>
        /// Euclid's algorithm after ordering m ≥ n. Example: Gcd(32, 12) computes 32 % 12 = 8, 12 %
        /// 8 = 4 and 8 % 4 = 0, so it returns 4.
        /// </summary>
        public static Int64 Gcd(Int64 m, Int64 n)
        {
            if (m < n)
            {
                Int64 tmp = m;
                m = n;
                n = tmp;
            }
            while (true)
            {
                Int64 remainder = m % n;
                if (remainder == 0) return n;
                m = n;
                n = remainder;
            }
        }
        /// <summary>
        /// Product over gcd. It gives how many bytes a repeated pattern needs to line up with the
        /// vector width again.
        /// </summary>
        public static Int64 Lcm(Int64 m, Int64 n)
        {
            long gcd = Gcd(m, n);
            return (m * n) / gcd;
        }

        private static int vectorSize = Vector<byte>.Count;
        private static byte[] rightShift = new byte[vectorSize];
        private static byte[] returnBytes = new byte[rasterMaxPixel * 2 / 8];
        /// <summary>
        /// ANDs array with array2 repeated end to end, one vector at a time, and returns a result
        /// as long as array.
        /// </summary>
        public static byte[] ByteArrayAnd2(byte[] array, byte[] array2)
        {
            int length = ((array.Length + vectorSize - 1) / vectorSize) * vectorSize;
            var returnBytes = new byte[length]; // + padding
            var bigArray = array;
            var smallArray = array2;
            var result = new byte[array.Length];
            var tmpArray = new byte[((bigArray.Length + vectorSize - 1) / vectorSize) * vectorSize]; // + padding
            array.CopyTo(tmpArray, 0);
            // A pattern of length L lines up with the vectors again every Lcm(vectorSize, L)
            // bytes, so that many pattern bytes are prebuilt as vectors and reused in turn.
            // Example with 32-byte vectors: a 3-byte pattern needs 96 bytes (3 vectors), and a
            // 1-byte pattern needs one vector. The Min keeps it no longer than the padded input.
            var chunkCount = Math.Min(((int)Lcm(vectorSize, smallArray.Length)), tmpArray.Length) / vectorSize;
            var smallArrayMod = new byte[chunkCount * vectorSize];

            int copyTotal = Math.Min(smallArrayMod.Length, smallArray.Length);
            // Fills the vector pattern with back-to-back copies of array2 and trims the last copy.
            for (int k = 0; k < smallArrayMod.Length; k += smallArray.Length)
                Array.Copy(smallArray, 0, smallArrayMod, k, Math.Min(copyTotal, smallArrayMod.Length - k));

            Vector<byte>[] chunks = new Vector<byte>[chunkCount];
            for (int j = 0; j < chunkCount; ++j)
            {
                var chunk = new Vector<byte>(smallArrayMod, j * vectorSize);
                chunks[j] = chunk;
            }

            int chunkIndex = 0;
            // The padding in tmpArray is zero, so vectors never read past it, and only the first
            // array.Length result bytes are returned.
            for (int i = 0; i < tmpArray.Length; i += vectorSize)
            {
                var chunkWhole = new Vector<byte>(tmpArray, i);
                chunkWhole = Vector.BitwiseAnd(chunkWhole, chunks[chunkIndex++]);
                chunkIndex = chunkIndex % chunkCount;
                chunkWhole.CopyTo(returnBytes, i);
            }
            Array.Copy(returnBytes, result, array.Length);
            return result;
        }

        /// <summary>
        /// Same steps as ByteArrayAnd2 but with OR; padding bytes ORed with the pattern are dropped
        /// when the result is copied out.
        /// </summary>
        public static byte[] ByteArrayOr2(byte[] array, byte[] array2)
        {
            int length = ((array.Length + vectorSize - 1) / vectorSize) * vectorSize;
            var returnBytes = new byte[length]; // + padding
            var bigArray = array;
            var smallArray = array2;
            byte[] result;
            var tmpArray = new byte[((bigArray.Length + vectorSize - 1) / vectorSize) * vectorSize]; // + padding
            array.CopyTo(tmpArray, 0);
            var chunkCount = Math.Min(((int)Lcm(vectorSize, smallArray.Length)), tmpArray.Length) / vectorSize;
            var smallArrayMod = new byte[chunkCount * vectorSize];

            int copyTotal = Math.Min(smallArrayMod.Length, smallArray.Length);
            for (int k = 0; k < smallArrayMod.Length; k += smallArray.Length)
                Array.Copy(smallArray, 0, smallArrayMod, k, Math.Min(copyTotal, smallArrayMod.Length - k));

            Vector<byte>[] chunks = new Vector<byte>[chunkCount];
            for (int j = 0; j < chunkCount; ++j)
            {
                var chunk = new Vector<byte>(smallArrayMod, j * vectorSize);
                chunks[j] = chunk;
            }

            int chunkIndex = 0;
            for (int i = 0; i < tmpArray.Length; i += vectorSize)
            {
                var chunkWhole = new Vector<byte>(tmpArray, i);
                chunkWhole = Vector.BitwiseOr(chunkWhole, chunks[chunkIndex++]);
                chunkIndex = chunkIndex % chunkCount;
                chunkWhole.CopyTo(returnBytes, i);
            }
            result = new byte[array.Length];
            Array.Copy(returnBytes, result, array.Length);
            return result;
        }

        /// <summary>
        /// Extracts the pixels one carriage pass prints: pixels crOffset, crOffset + passCr, and so
        /// on, of a bit-packed row. Shifting left by crOffset pixels first makes the wanted pixel
        /// the first one. passCr 2 uses the 2-pass pickers, and any other count above 1 uses the
        /// 4-pass pickers.
        /// </summary>
        public static byte[] PickCrPass(byte[] array, int crOffset, int passCr, int bitPerPixel)
        {
            crOffset = crOffset % passCr;
            if (passCr == 1)
            {
                // With one pass every pixel prints, so the row is copied into a buffer of its
                // length rounded up to 8 bytes times bitPerPixel. Example: 100 bytes at 2 bpp give
                // 208.
                var res = new byte[(array.Length / passCr + 7) / 8 * 8 * bitPerPixel];
                Array.Copy(array, res, array.Length);
                return res;
            }

            byte[] arrayForCrOffset;
            if (crOffset * bitPerPixel != 0)
                arrayForCrOffset = ShiftLeft2(array, crOffset * bitPerPixel);
            else
                arrayForCrOffset = array;
            switch (bitPerPixel)
            {
                case 1:
                    if (passCr == 2)
                        return Pick2Pass1bpp(arrayForCrOffset);
                    else
                        return Pick4Pass1bpp(arrayForCrOffset);
                case 2:
                    if (passCr == 2)
                        return Pick2Pass2bpp(arrayForCrOffset);
                    else
                        return Pick4Pass2bpp(arrayForCrOffset);

            }
            // Other bit depths yield a zero row of the size the single-pass branch would give.
            return new byte[(array.Length / passCr + 7) / 8 * 8 * bitPerPixel];
        }

        /// <summary>
        /// Shared scratch for the pickers; a row whose output count exceeds its 74892 bytes throws.
        /// </summary>
        private static byte[] bytes = new byte[rasterMaxPixel * 2 / 8];
        /// <summary>
        /// Keeps pixels 0, 2, 4 and so on of a 1-bpp row. Mask 0xAA keeps the even bits, then
        /// OR-with-shift steps of 1, 2 and 4 bits pack the even bits of bytes j and j+1 into byte
        /// j, and the even bytes are collected. Example: {0xAA, 0xAA} gives 0xFF. Output is rounded
        /// up to a multiple of 8 bytes.
        /// </summary>
        public static byte[] Pick2Pass1bpp(byte[] array)
        {
            var count = ((array.Length + 1) / 2 + 7) / 8 * 8;
            if (count > bytes.Length) throw new Exception("Pick2Pass1bpp over default region");
            Array.Clear(bytes, 0, count);
            var array1 = ByteArrayAnd2(array, new byte[] { 170 });
            var array2 = ShiftLeft2(array1, 1);
            var array3 = ByteArrayOr2(array1, array2);
            var mask1 = ByteArrayAnd2(array3, new byte[] { 204 });
            var mask2 = ShiftLeft2(mask1, 2);
            var result = ByteArrayOr2(mask1, mask2);
            var mask = ByteArrayAnd2(result, new byte[] { 240 });
            var mask3 = ShiftLeft2(mask, 4);
            var result2 = ByteArrayOr2(mask, mask3);
            for (int j = 0; j < result2.Length; j += 2)
                bytes[j / 2] = result2[j];
            var return_bytes = new byte[count];
            Array.Copy(bytes, return_bytes, count);
            return return_bytes;
        }

        /// <summary>
        /// Keeps every fourth pixel of a 1-bpp row. Mask 0x88 keeps bits 0 and 4, shifts of 3, 6
        /// and 12 bits gather the kept bits of bytes j to j+3 into byte j, and the bytes at
        /// multiples of 4 are collected. Example: four bytes of 0x88 give 0xFF.
        /// </summary>
        public static byte[] Pick4Pass1bpp(byte[] array)
        {
            var count = ((array.Length + 3) / 4 + 7) / 8 * 8;
            if (count > bytes.Length) throw new Exception("Pick4Pass1bpp over default region");
            Array.Clear(bytes, 0, count);
            var array1 = ByteArrayAnd2(array, new byte[] { 136 });
            var array1_1 = ShiftLeft2(array1, 3);
            var array2 = ByteArrayOr2(array1, array1_1);
            var mask1 = ByteArrayAnd2(array2, new byte[] { 204 });
            var mask1_1 = ShiftLeft2(mask1, 6);
            var mask2 = ByteArrayOr2(mask1, mask1_1);
            var mask3 = ByteArrayAnd2(mask2, new byte[] { 240 });
            var mask3_1 = ShiftLeft2(mask3, 12);
            var result = ByteArrayOr2(mask3, mask3_1);
            var mask = ByteArrayAnd2(result, new byte[] { 255, 0 });
            var mask4 = ShiftLeft2(mask, 8);
            var result2 = ByteArrayOr2(mask, mask4);
            for (int j = 0; j < result2.Length; j += 4)
                bytes[j / 4] = result2[j];
            var return_bytes = new byte[count];
            Array.Copy(bytes, return_bytes, count);
            return return_bytes;
        }

        /// <summary>
        /// Keeps every fourth 2-bit pixel. Mask 0xC0 keeps the first pixel of each byte, and shifts
        /// of 6 and 12 bits place the first pixels of bytes j to j+3 side by side in byte j, which
        /// is collected when j is a multiple of 4.
        /// </summary>
        public static byte[] Pick4Pass2bpp(byte[] array)
        {
            var count = ((array.Length + 3) / 4 + 7) / 8 * 8;
            if (count > bytes.Length) throw new Exception("Pick4Pass2bpp over default region");
            Array.Clear(bytes, 0, count);
            var array1 = ByteArrayAnd2(array, new byte[] { 192 });
            var array1_1 = ShiftLeft2(array1, 6);
            var array2 = ByteArrayOr2(array1, array1_1);
            var array2_1 = ShiftLeft2(array2, 12);
            var result = ByteArrayOr2(array2, array2_1);
            for (int j = 0; j < result.Length; j += 4)
                bytes[j / 4] = result[j];
            var return_bytes = new byte[count];
            Array.Copy(bytes, return_bytes, count);
            return return_bytes;
        }

        /// <summary>
        /// Keeps pixels 0, 2, 4 and so on of a 2-bpp row. Mask 0xCC keeps the first and third
        /// pixels of each byte, shifts of 2 and 4 bits pack those of bytes j and j+1 into byte j,
        /// and the even bytes are collected.
        /// </summary>
        public static byte[] Pick2Pass2bpp(byte[] array)
        {
            var count = ((array.Length + 1) / 2 + 7) / 8 * 8;
            if (count > bytes.Length) throw new Exception("Pick2Pass2bpp over default region");
            Array.Clear(bytes, 0, count);
            var array1 = ByteArrayAnd2(array, new byte[] { 204 });
            var array1_1 = ShiftLeft2(array1, 2);
            var array2 = ByteArrayOr2(array1, array1_1);
            var mask1 = ByteArrayAnd2(array2, new byte[] { 240 });
            var mask1_1 = ShiftLeft2(mask1, 4);
            var mask2 = ByteArrayOr2(mask1, mask1_1);
            for (int j = 0; j < mask2.Length; j += 2)
                bytes[j / 2] = mask2[j];
            var return_bytes = new byte[count];
            Array.Copy(bytes, return_bytes, count);
            return return_bytes;
        }
    }
}
