using System;
using System.Linq;

using Xunit;

namespace Pelvito.Peripherals.Tests
{
    /// <summary>
    /// The Ethos-U55 operations other than convolution, run as a driver runs them: maps in RAM,
    /// registers set by a command stream, results read back from RAM and STATUS. Maps are packed
    /// NHWC int8 in region 1 unless a test says otherwise.
    /// </summary>
    public class U55OperationTests
    {
        [Fact]
        public void DmaCopiesLengthBytesBetweenRegions()
        {
            var bench = Bench();
            bench.SetRegions(NpuBench.RamBase, DataBase, DataBase + 0x800);
            bench.Load(DataBase + 0x10, 1, 2, 3, 4, 5, 6, 7, 8);
            bench.Load(DataBase + 0x820, Enumerable.Repeat((byte)0xEE, 8).ToArray());
            bench.Run(new CommandStream()
                .Cmd0(SetDma0SrcRegion, 1).Cmd0(SetDma0DstRegion, 2)
                .Cmd1(SetDma0Src, 0x10).Cmd1(SetDma0Dst, 0x20).Cmd1(SetDma0Len, 6)
                .Cmd0(OpDmaStart).Stop());

            Assert.Equal(Done, bench.Status);
            // Six bytes land at region 2 + 0x20, and the two after them keep their old contents.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0xEE, 0xEE }, bench.Dump(DataBase + 0x820, 8));
        }

        /// <summary>
        /// The U55 cannot read its shared buffer by DMA, and copies into it must be 16-byte
        /// aligned and fit in its 48 KB.
        /// </summary>
        [Theory]
        [InlineData(0x101, 0xB800u, 0x100u)]
        [InlineData(0x001, 0xB808u, 0x100u)]
        [InlineData(0x001, 0xBF00u, 0x200u)]
        public void InternalDmaBreakingItsRulesIsAParseError(int sourceRegion, uint destination, uint length)
        {
            var bench = Bench();
            bench.Run(new CommandStream()
                .Cmd0(SetDma0SrcRegion, sourceRegion).Cmd0(SetDma0DstRegion, 0x100)
                .Cmd1(SetDma0Src, TableOffset).Cmd1(SetDma0Dst, destination).Cmd1(SetDma0Len, length)
                .Cmd0(OpDmaStart).Stop());

            Assert.Equal(NpuBench.ParseError, bench.Status);
            Assert.False(bench.Irq);
        }

        /// <summary>
        /// A 2x2 kernel over the 2x2x2 IFM (0,0)=[1,-8] (0,1)=[6,-2] (1,0)=[-3,5] (1,1)=[4,11],
        /// with OFM scale 1 and shift 2. Max: [6, 11]. Average: sums 8 and 6, 8/4 = 2 and
        /// 6/4 = 1.5 rounds away to 2. Reduce-sum adds the channels of each pixel, -7, 4, 2 and
        /// 15, and only shifts: -1.75, 1, 0.5 and 3.75 round to -2, 1, 1 and 4. With OFM
        /// precision bit 8 clear it takes bias 3 and shift 1 from the stream instead: -4, 7, 5
        /// and 18 halve to -2, 4, 3 and 9.
        /// </summary>
        [Theory]
        [InlineData(0, 1, 1, 2, Int8 | GlobalScale, new sbyte[] { 6, 11 })]
        [InlineData(1, 1, 1, 2, Int8 | GlobalScale, new sbyte[] { 2, 2 })]
        [InlineData(2, 2, 2, 1, Int8 | GlobalScale, new sbyte[] { -2, 1, 1, 4 })]
        [InlineData(2, 2, 2, 1, Int8, new sbyte[] { -2, 4, 3, 9 })]
        public void PoolMaxAverageAndReduceSum(int mode, int ofmWidth, int ofmHeight, int ofmDepth, int ofmPrecision, sbyte[] expected)
        {
            var bench = Bench(Bytes(1, -8, 6, -2, -3, 5, 4, 11));
            var scales = new BitWriter();
            scales.Write(3, 40);
            scales.Write(7, 32);
            scales.Write(1, 6);
            bench.Load(DataBase + TableOffset, scales.ToArray());
            bench.Run(Setup((2, 2, 2), (ofmWidth, ofmHeight, ofmDepth), Int8, ofmPrecision)
                .Cmd0(SetKernelWidthM1, 1).Cmd0(SetKernelHeightM1, 1).Cmd1(SetOfmScale, 1, 2)
                .Cmd0(SetScaleRegion, 1).Cmd1(SetScaleBase, TableOffset).Cmd1(SetScaleLength, 10)
                .Cmd0(OpPool, mode).Stop());

            Assert.Equal(Done, bench.Status);
            Assert.Equal(expected, Ofm(bench, expected.Length));
        }

        /// <summary>
        /// IFM a = [1,-2, 3,-4, 5,-6, 7,-8] and IFM2 b = [11,-21, 6,5, -9,4, -3,10] by pixel
        /// (0,0) (0,1) (1,0) (1,1). OPA_SCALE 2, OPB_SCALE 1 and OFM scale 1 shift 1 make ADD
        /// (2a + b) / 2 and MUL a * b / 2, halves rounding away from zero: ADD of 1 and 11 is
        /// 13 / 2 = 6.5, giving 7, and of -2 and -21 is -25 / 2, giving -13. MIN and MAX are not
        /// scaled. Broadcast bit 0 reads IFM2 row 0 for every row, bit 1 column 0 and bit 2
        /// channel 0. Bit 7 uses the scalar -5: ADD (2a - 5) / 2, and with bit 6 swapping the
        /// operands SUB gives (2 * -5 - a) / 2, -11 / 2 = -5.5 giving -6 for a = 1.
        /// </summary>
        [Theory]
        [InlineData(0, 0x00, new sbyte[] { 6, 21, 9, -10, -23, -12, -11, -40 })]
        [InlineData(1, 0x00, new sbyte[] { 7, -13, 6, -2, 1, -4, 6, -3 })]
        [InlineData(3, 0x00, new sbyte[] { 1, -21, 3, -4, -9, -6, -3, -8 })]
        [InlineData(4, 0x00, new sbyte[] { 11, -2, 6, 5, 5, 4, 7, 10 })]
        [InlineData(4, 0x01, new sbyte[] { 11, -2, 6, 5, 11, -6, 7, 5 })]
        [InlineData(4, 0x02, new sbyte[] { 11, -2, 11, -4, 5, 4, 7, 4 })]
        [InlineData(4, 0x04, new sbyte[] { 11, 11, 6, 6, 5, -6, 7, -3 })]
        [InlineData(1, 0x80, new sbyte[] { -2, -5, 1, -7, 3, -9, 5, -11 })]
        [InlineData(2, 0xC0, new sbyte[] { -6, -4, -7, -3, -8, -2, -9, -1 })]
        public void ElementwiseModesBroadcastAndScalar(int mode, int broadcast, sbyte[] expected)
        {
            var bench = Bench(Bytes(1, -2, 3, -4, 5, -6, 7, -8), Bytes(11, -21, 6, 5, -9, 4, -3, 10));
            bench.Run(Setup((2, 2, 2), (2, 2, 2))
                .Cmd1(SetOpaScale, 2).Cmd1(SetOpbScale, 1).Cmd1(SetOfmScale, 1, 1)
                .Cmd0(SetIfm2Broadcast, broadcast).Cmd0(SetIfm2Scalar, 0xFFFB)
                .Cmd0(OpElementwise, mode).Stop());

            Assert.Equal(Done, bench.Status);
            Assert.Equal(expected, Ofm(bench, 8));
        }

        /// <summary>
        /// A 1x1 average pool with OFM scale 64 feeds 0, +-128, +-512 and +-1280000 to the
        /// activation; SigmoidTable starts 32768, 33451, 34133. Tanh has 8 fraction bits: 128 is
        /// entry 0 plus half the step, ((33451 - 32768) * 128 + 128) >> 8 = 342, and 512 is
        /// entry 2, 34133 - 32768 = 1365. Sigmoid has 9: 128 gives (32768 * 512 + 128 * 683 +
        /// 512) >> 10 = 16865152 >> 10 = 16469, and 512 gives (33451 * 512 + 512) >> 10 = 16726.
        /// Negative inputs mirror: -tanh(x) and 32768 - sigmoid(x). Past the table both saturate.
        /// </summary>
        [Theory]
        [InlineData(3, new short[] { 0, 342, -342, 1365, -1365, 32767, -32767 })]
        [InlineData(4, new short[] { 16384, 16469, 16299, 16726, 16042, 32767, 1 })]
        public void TanhAndSigmoidToInt16(int function, short[] expected)
        {
            var bench = Bench(Bytes16(0, 2, -2, 8, -8, 20000, -20000));
            bench.Run(Setup((1, 1, 7), (1, 1, 7), Int16In, Int16Out | GlobalScale)
                .Cmd1(SetOfmScale, 64).Cmd0(SetActivation, function)
                .Cmd0(OpPool, 1).Stop());

            Assert.Equal(Done, bench.Status);
            Assert.Equal(expected, Ofm16(bench, 7));
        }

        /// <summary>
        /// ACTIVATION_MIN -2 and MAX 3 clamp a 1x1 max pool of [-100, -1, 2, 100] to [-2, -1, 2,
        /// 3]. With ACTIVATION 0x12 the clamped value indexes LUT 2, copied by DMA into its slot
        /// at 48 KB - 2 KB + 2 * 256 = 0xBA00 of the shared buffer. Entry i is 255 - i and the
        /// int8 index v reads entry v + 128, so v gives 127 - v: 129, 128, 125 and 124 as int8.
        /// </summary>
        [Theory]
        [InlineData(0x00, new sbyte[] { -2, -1, 2, 3 })]
        [InlineData(0x12, new sbyte[] { -127, -128, 125, 124 })]
        public void ClipBoundsAndDmaLoadedLookupTable(int activation, sbyte[] expected)
        {
            var bench = Bench(Bytes(-100, -1, 2, 100));
            bench.Load(DataBase + TableOffset, Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray());
            bench.Run(Setup((1, 1, 4), (1, 1, 4))
                .Cmd0(SetDma0SrcRegion, 1).Cmd0(SetDma0DstRegion, 0x100)
                .Cmd1(SetDma0Src, TableOffset).Cmd1(SetDma0Dst, 0xBA00).Cmd1(SetDma0Len, 256)
                .Cmd0(OpDmaStart)
                .Cmd0(SetActivation, activation).Cmd0(SetActivationMin, 0xFFFE).Cmd0(SetActivationMax, 3)
                .Cmd0(OpPool, 0).Stop());

            Assert.Equal(Done, bench.Status);
            Assert.Equal(expected, Ofm(bench, 4));
        }

        /// <summary>
        /// NHCWB16 keeps channels 0-15 of a pixel in a brick of 16 elements and steps STRIDE_C to
        /// the brick of channels 16-31. A 1x1 max pool copies 2 pixels of 18 int16 channels from
        /// an IFM with bricks by channel group (STRIDE_X 32, STRIDE_C 64) to an OFM with bricks
        /// by pixel (STRIDE_X 64, STRIDE_C 32). IFM element n holds n, so OFM pixel 0 gets IFM
        /// 0..15 and 32, 33, pixel 1 gets 16..31 and 48, 49, and unused brick channels keep
        /// 0xEEEE.
        /// </summary>
        [Fact]
        public void Nhcwb16ChannelsStepByStrideCBetweenBricks()
        {
            var bench = Bench(Bytes16(Enumerable.Range(0, 64).Select(i => (short)i).ToArray()));
            bench.Load(DataBase + OfmOffset, Enumerable.Repeat((byte)0xEE, 128).ToArray());
            bench.Run(Setup((2, 1, 18), (2, 1, 18), Int16In | Nhcwb16, Int16Out | Nhcwb16 | GlobalScale)
                .Cmd1(SetIfmStrideX, 32).Cmd1(SetIfmStrideY, 128).Cmd1(SetIfmStrideC, 64)
                .Cmd1(SetOfmStrideX, 64).Cmd1(SetOfmStrideY, 128).Cmd1(SetOfmStrideC, 32)
                .Cmd0(OpPool, 0).Stop());

            Assert.Equal(Done, bench.Status);
            var padding = Enumerable.Repeat(unchecked((short)0xEEEE), 14);
            var expected = Enumerable.Range(0, 16).Concat(new[] { 32, 33 }).Select(i => (short)i).Concat(padding)
                .Concat(Enumerable.Range(16, 16).Concat(new[] { 48, 49 }).Select(i => (short)i)).Concat(padding);
            Assert.Equal(expected, Ofm16(bench, 64));
        }

        /// <summary>
        /// A 2-wide, 3-high NHCWB16 IFM split with WIDTH0 1, HEIGHT0 1 and HEIGHT1 2: tile 0 holds
        /// (0,0), tile 1 (0,1) and (1,1), tile 2 (1,0) and (2,0), and tile 3 (2,1). Each tile
        /// sits at its own BASE with one 16-byte brick per row. MAX against the scalar -128
        /// copies it into NHWC as [1, 2, 4, 3, 5, 6].
        /// </summary>
        [Fact]
        public void Nhcwb16IfmSplitOverFourTiles()
        {
            var tiles = new byte[0x100];
            tiles[0x00] = 1;
            tiles[0x40] = 2;
            tiles[0x50] = 3;
            tiles[0x80] = 4;
            tiles[0x90] = 5;
            tiles[0xC0] = 6;
            var bench = Bench(tiles);
            bench.Run(Setup((2, 3, 1), (2, 3, 1), Int8 | Nhcwb16)
                .Cmd0(SetIfmWidth0M1, 0).Cmd0(SetIfmHeight0M1, 0).Cmd0(SetIfmHeight1M1, 1)
                .Cmd1(SetIfmStrideX, 16).Cmd1(SetIfmStrideY, 16).Cmd1(SetIfmStrideC, 16)
                .Cmd1(SetIfmBase1, IfmOffset + 0x40).Cmd1(SetIfmBase2, IfmOffset + 0x80).Cmd1(SetIfmBase3, IfmOffset + 0xC0)
                .Cmd0(SetIfm2Broadcast, 0x80).Cmd0(SetIfm2Scalar, 0xFF80)
                .Cmd0(OpElementwise, 4).Stop());

            Assert.Equal(Done, bench.Status);
            Assert.Equal(new sbyte[] { 1, 2, 4, 3, 5, 6 }, Ofm(bench, 6));
        }

        /// <summary>
        /// A 1x1 pool reads the 2x1 IFM [3, -7] upscaled to 4x2. Nearest repeats each element
        /// over a 2x2 block. Inserting zeros keeps it only at even rows and columns.
        /// </summary>
        [Theory]
        [InlineData(1, 0, new sbyte[] { 3, 3, -7, -7, 3, 3, -7, -7 })]
        [InlineData(2, 1, new sbyte[] { 3, 0, -7, 0, 0, 0, 0, 0 })]
        public void PoolReadsUpscaledIfm(int upscale, int mode, sbyte[] expected)
        {
            var bench = Bench(Bytes(3, -7));
            bench.Run(Setup((2, 1, 1), (4, 2, 1))
                .Cmd0(SetIfmUpscale, upscale)
                .Cmd0(OpPool, mode).Stop());

            Assert.Equal(Done, bench.Status);
            Assert.Equal(expected, Ofm(bench, 8));
        }

        /// <summary>
        /// One register of a valid 2x2x2 pool or elementwise setup is changed to break a rule.
        /// The operation must stop the stream with a parse error and write nothing. ACTIVATION 0
        /// is no change.
        /// </summary>
        [Theory]
        [InlineData(OpPool, 3, SetActivation, 0)]                 // reserved pool mode
        [InlineData(OpElementwise, 10, SetActivation, 0)]         // reserved elementwise mode
        [InlineData(OpElementwise, 1, SetAbStart, 44)]            // elementwise needs AB_START 46 of 48 KB
        [InlineData(OpPool, 0, SetIfmIbEnd, 7)]                   // odd kilobyte boundary
        [InlineData(OpElementwise, 1, SetIfm2Precision, Int16In)] // IFM2 type differs from IFM
        [InlineData(OpElementwise, 1, SetOfmPrecision, Int8)]     // ADD without global OFM scale
        [InlineData(OpElementwise, 4, SetIfmHeight0M1, 0)]        // NHWC reaching past tile 0
        [InlineData(OpElementwise, 4, SetIfmUpscale, 1)]          // elementwise with upscale
        [InlineData(OpPool, 0, SetIfmUpscale, 2)]                 // max pool inserting zeros
        [InlineData(OpPool, 1, SetIfmUpscale, 3)]                 // reserved upscale mode
        [InlineData(OpPool, 2, SetIfmUpscale, 1)]                 // reduce-sum with upscale
        [InlineData(OpPool, 0, SetActivation, 3)]                 // tanh to int8
        [InlineData(OpPool, 0, SetActivation, 0x3000)]            // int8 clip range without a LUT
        [InlineData(OpPool, 0, SetActivation, 0x18)]              // LUT index 8
        [InlineData(OpPool, 0, SetActivation, 0x5010)]            // int16 LUT index to int8
        public void OperationBreakingARuleIsAParseError(int operation, int mode, int register, int value)
        {
            var bench = Bench(Bytes(1, -2, 3, -4, 5, -6, 7, -8), Bytes(1, 1, 1, 1, 1, 1, 1, 1));
            bench.Run(Setup((2, 2, 2), (2, 2, 2)).Cmd0(register, value).Cmd0(operation, mode).Stop());

            Assert.Equal(NpuBench.ParseError, bench.Status);
            Assert.Equal(new byte[8], bench.Dump(DataBase + OfmOffset, 8));
        }

        private static NpuBench Bench(byte[] ifm = null, byte[] ifm2 = null)
        {
            var bench = NpuBench.U55();
            bench.SetRegions(NpuBench.RamBase, DataBase);
            bench.Load(DataBase + IfmOffset, ifm ?? Array.Empty<byte>());
            bench.Load(DataBase + Ifm2Offset, ifm2 ?? Array.Empty<byte>());
            return bench;
        }

        /// <summary>
        /// What a driver sets before a pool or elementwise operation: packed NHWC IFM, IFM2 (with
        /// the IFM shape) and OFM in region 1, each map whole in tile 0, a 1x1 kernel, OFM scale
        /// 1 with shift 0, clip bounds that pass any int16, and a shared buffer layout that
        /// elementwise accepts too (IFM2 from 4 KB, IFM to 8 KB, accumulators from 46 KB of 48).
        /// </summary>
        private static CommandStream Setup((int W, int H, int D) ifm, (int W, int H, int D) ofm,
            int ifmPrecision = Int8, int ofmPrecision = Int8 | GlobalScale)
        {
            var ifmBytes = 1u << ((ifmPrecision >> 2) & 0x3);
            var ofmBytes = 1u << ((ofmPrecision >> 1) & 0x3);
            var stream = new CommandStream();
            // The IFM2 registers sit 0x80 above their IFM counterparts: region, base, tile 0 size,
            // strides X, Y and C, and precision.
            foreach(var (ifm2, offset) in new[] { (0x00, IfmOffset), (0x80, Ifm2Offset) })
            {
                stream.Cmd0(0x10F + ifm2, 1).Cmd1(0x000 + ifm2, offset)
                    .Cmd0(0x10A + ifm2, ifm.W - 1).Cmd0(0x10B + ifm2, ifm.H - 1).Cmd0(0x10C + ifm2, ifm.H - 1)
                    .Cmd1(0x004 + ifm2, (uint)ifm.D * ifmBytes).Cmd1(0x005 + ifm2, (uint)(ifm.W * ifm.D) * ifmBytes)
                    .Cmd1(0x006 + ifm2, ifmBytes).Cmd0(0x105 + ifm2, ifmPrecision);
            }

            return stream.Cmd0(0x104, ifm.D - 1)
                .Cmd0(0x11F, 1).Cmd1(0x010, OfmOffset)
                .Cmd0(0x111, ofm.W - 1).Cmd0(0x112, ofm.H - 1).Cmd0(0x113, ofm.D - 1)
                .Cmd0(0x11A, ofm.W - 1).Cmd0(0x11B, ofm.H - 1).Cmd0(0x11C, ofm.H - 1)
                .Cmd1(0x014, (uint)ofm.D * ofmBytes).Cmd1(0x015, (uint)(ofm.W * ofm.D) * ofmBytes)
                .Cmd1(0x016, ofmBytes).Cmd0(SetOfmPrecision, ofmPrecision)
                .Cmd1(SetOfmScale, 1).Cmd0(SetActivationMin, 0x8000).Cmd0(SetActivationMax, 0x7FFF)
                .Cmd0(0x18D, 4).Cmd0(SetIfmIbEnd, 8).Cmd0(SetAbStart, 46);
        }

        private static sbyte[] Ofm(NpuBench bench, int count)
        {
            return bench.Dump(DataBase + OfmOffset, count).Select(b => (sbyte)b).ToArray();
        }

        private static short[] Ofm16(NpuBench bench, int count)
        {
            var bytes = bench.Dump(DataBase + OfmOffset, 2 * count);
            return Enumerable.Range(0, count).Select(i => BitConverter.ToInt16(bytes, 2 * i)).ToArray();
        }

        private static byte[] Bytes(params sbyte[] values)
        {
            return values.Select(v => (byte)v).ToArray();
        }

        private static byte[] Bytes16(params short[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        private const ulong DataBase = NpuBench.RamBase + 0x1000;
        private const uint IfmOffset = 0x000;
        private const uint Ifm2Offset = 0x100;
        private const uint OfmOffset = 0x200;
        private const uint TableOffset = 0x300;
        private const uint Done = NpuBench.EndReached | NpuBench.IrqRaised;

        // Precision: bit 0 signed, bits 2-3 (IFM) or 1-2 (OFM) the size, bits 6-7 the layout,
        // OFM bit 8 global scaling.
        private const int Int8 = 0x01;
        private const int Int16In = 0x05;
        private const int Int16Out = 0x03;
        private const int Nhcwb16 = 0x40;
        private const int GlobalScale = 0x100;

        // CMD0 opcodes.
        private const int OpPool = 0x005;
        private const int OpElementwise = 0x006;
        private const int OpDmaStart = 0x010;
        private const int SetIfmUpscale = 0x107;
        private const int SetIfmWidth0M1 = 0x10A;
        private const int SetIfmHeight0M1 = 0x10B;
        private const int SetIfmHeight1M1 = 0x10C;
        private const int SetIfmIbEnd = 0x10D;
        private const int SetOfmPrecision = 0x114;
        private const int SetKernelWidthM1 = 0x120;
        private const int SetKernelHeightM1 = 0x121;
        private const int SetActivation = 0x125;
        private const int SetActivationMin = 0x126;
        private const int SetActivationMax = 0x127;
        private const int SetScaleRegion = 0x129;
        private const int SetAbStart = 0x12D;
        private const int SetDma0SrcRegion = 0x130;
        private const int SetDma0DstRegion = 0x131;
        private const int SetIfm2Broadcast = 0x180;
        private const int SetIfm2Scalar = 0x181;
        private const int SetIfm2Precision = 0x185;
        // CMD1 opcodes, whose payload word carries the value.
        private const int SetIfmBase1 = 0x001;
        private const int SetIfmBase2 = 0x002;
        private const int SetIfmBase3 = 0x003;
        private const int SetIfmStrideX = 0x004;
        private const int SetIfmStrideY = 0x005;
        private const int SetIfmStrideC = 0x006;
        private const int SetOfmStrideX = 0x014;
        private const int SetOfmStrideY = 0x015;
        private const int SetOfmStrideC = 0x016;
        private const int SetScaleBase = 0x022;
        private const int SetScaleLength = 0x023;
        private const int SetOfmScale = 0x024;
        private const int SetOpaScale = 0x025;
        private const int SetOpbScale = 0x026;
        private const int SetDma0Src = 0x030;
        private const int SetDma0Dst = 0x031;
        private const int SetDma0Len = 0x032;
    }
}
