using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.Memory;

using Xunit;

namespace Pelvito.Peripherals.Tests
{
    /// <summary>
    /// The Ethos-U85 as a host joins it: region 0 at the start of RAM, the command stream at
    /// QueueAddress, inputs loaded into RAM and results read back over the bus.
    /// </summary>
    public class U85Tests
    {
        [Fact]
        public void RegistersKeepIdentityRegionConfigAndMemoryAttributes()
        {
            var bench = NpuBench.U85();
            Assert.Equal(0x20007001u, bench.Read(NpuBench.Id));
            bench.Write(RegionConfig, 0xFFFF_A5C3);
            Assert.Equal(0xA5C3u, bench.Read(RegionConfig));
            var attributes = new uint[] { 0x31, 0x52, 0x93, 0xF4 };
            for(var i = 0; i < attributes.Length; i++)
            {
                // Bits 3 and 8-31 are reserved.
                bench.Write(MemoryAttribute0 + 4 * i, attributes[i] | 0xFFFF_FF08);
            }
            for(var i = 0; i < attributes.Length; i++)
            {
                Assert.Equal(attributes[i], bench.Read(MemoryAttribute0 + 4 * i));
            }
        }

        /// <summary>
        /// product 2, cmd_stream_version 1 and the log2 fields of the MAC configuration.
        /// </summary>
        [Theory]
        [InlineData(128, 0x2000_0117u)]
        [InlineData(256, 0x2000_0118u)]
        [InlineData(512, 0x2000_1119u)]
        [InlineData(1024, 0x2000_251Au)]
        [InlineData(2048, 0x2000_261Bu)]
        public void ConfigReportsTheMacConfiguration(int macs, uint expected)
        {
            Assert.Equal(expected, NpuBench.U85(macs).Read(NpuBench.Config));
        }

        /// <summary>
        /// The odd BASEP register holds address bits 39..32 and drops the rest, so region 1 at
        /// 0x1_0000_0020 takes a DMA above 4 GiB.
        /// </summary>
        [Fact]
        public void BasePointerHighBitsReachAboveFourGiB()
        {
            var bench = NpuBench.U85();
            bench.Bus.Register(new MappedMemory(bench.Machine, 0x1000), new BusRangeRegistration(HighMemory, 0x1000, 0));
            bench.SetRegions(NpuBench.RamBase);
            bench.Write(NpuBench.BasePointer + 8, 0x20);
            bench.Write(NpuBench.BasePointer + 12, 0xFFFF_FF01);
            Assert.Equal(0x01u, bench.Read(NpuBench.BasePointer + 12));
            bench.Load(NpuBench.RamBase + IfmAt, 1, 2, 3, 4);
            bench.Run(Copy(new CommandStream(), 0, IfmAt, 1, 0x10, 4));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, bench.Dump(HighMemory + 0x30, 4));
        }

        /// <summary>
        /// A STOP in mid-stream leaves QREAD past it, and the next start without touching QBASE
        /// or QSIZE goes on from there.
        /// </summary>
        [Fact]
        public void StopInMidStreamResumesAfterItOnTheNextStart()
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, 0x10, 0x11, 0x12, 0x13);
            var stream = Copy(new CommandStream(), 0, IfmAt, 0, OfmAt, 2).Stop(1);
            var afterStop = (uint)stream.Length;
            Copy(stream, 0, IfmAt + 2, 0, OfmAt + 2, 2).Stop(2);
            bench.Run(stream);
            Assert.Equal(NpuBench.IrqRaised | 1u << 16, bench.Status);
            Assert.Equal(afterStop, bench.Read(NpuBench.QueueRead));
            Assert.True(bench.Irq);
            Assert.Equal(new byte[] { 0x10, 0x11, 0, 0 }, Ofm(bench, 4));

            bench.Write(NpuBench.Command, 2);
            bench.Write(NpuBench.Command, 1);
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised | 3u << 16, bench.Status);
            Assert.Equal((uint)stream.Length, bench.Read(NpuBench.QueueRead));
            Assert.Equal(new byte[] { 0x10, 0x11, 0x12, 0x13 }, Ofm(bench, 4));
        }

        [Fact]
        public void RunningOffTheEndStopsWithEmptyIrqMask()
        {
            var bench = NewBench();
            var stream = new CommandStream().Cmd0(OpDmaWait);
            bench.Run(stream);
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised, bench.Status);
            Assert.Equal((uint)stream.Length, bench.Read(NpuBench.QueueRead));
            Assert.True(bench.Irq);
        }

        /// <summary>
        /// A 1x1x1 IFM &gt; 0 comparison without OFM storage sets result_flag; the branch jumps
        /// over an OP_IRQ whose mask bit 2 shows in STATUS when it runs.
        /// </summary>
        [Theory]
        [InlineData(false, 0, true)]
        [InlineData(true, 1, true)]
        [InlineData(true, 0, false)]
        public void BranchFollowsTheResultFlagWhenConditional(bool conditional, byte ifm, bool taken)
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, ifm);
            var stream = Elementwise(1, 1, 1).Cmd0(SetOfmPrecision, 0xC101).Cmd0(OpElementwise, CmpGt);
            stream.Cmd1(OpBranch, (uint)stream.Length + 12, conditional ? 1 : 0).Cmd0(OpIrq, 4).Stop(1);
            bench.Run(stream);
            Assert.Equal((uint)ifm, bench.Read(Condition));
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised | (taken ? 1u : 5u) << 16, bench.Status);
        }

        /// <summary>
        /// A target equal to QSIZE is outside the queue: branch_fault and the IRQ, with QREAD left
        /// on the branch and the OP_IRQ after it not run.
        /// </summary>
        [Fact]
        public void BranchToQueueSizeFaults()
        {
            var bench = NewBench();
            bench.Run(new CommandStream().Cmd1(OpBranch, 16).Cmd0(OpIrq, 4).Stop(1));
            Assert.Equal(NpuBench.BranchFault | NpuBench.IrqRaised, bench.Status);
            Assert.Equal(0u, bench.Read(NpuBench.QueueRead));
            Assert.True(bench.Irq);
        }

        /// <summary>
        /// IFM x 3/2 and IFM2 x 2 (natural rounding) feed ADD and SUB; MUL takes the raw inputs.
        /// The result is then scaled by 3/4 with natural rounding.
        /// </summary>
        [Theory]
        [InlineData(Add, new sbyte[] { 13, 5, 1, 4 })]
        [InlineData(Sub, new sbyte[] { 10, 11, -11, 4 })]
        [InlineData(Mul, new sbyte[] { 8, -10, -15, 0 })]
        public void ArithmeticAppliesInputAndOutputScales(int mode, sbyte[] expected)
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, Bytes(10, 7, -5, 3));
            bench.Load(NpuBench.RamBase + Ifm2At, Bytes(1, -2, 4, 0));
            bench.Run(Elementwise(1, 1, 4)
                .Cmd1(SetIfmScale, 3, 1)
                .Cmd1(SetIfm2Scale, 2)
                .Cmd1(SetOfmScale, 3, 2 | 1 << 13)
                .Cmd0(OpElementwise, mode));
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised, bench.Status);
            Assert.Equal(Bytes(expected), Ofm(bench, 4));
        }

        /// <summary>
        /// True is stored as -1, and bit 0 of a 1x1x1 output becomes result_flag.
        /// </summary>
        [Theory]
        [InlineData(CmpEq, 3, 3, true)]
        [InlineData(CmpNe, 3, 3, false)]
        [InlineData(CmpGe, 3, 3, true)]
        [InlineData(CmpGt, 1, -2, true)]
        public void ComparisonStoresMaskAndSetsResultFlag(int mode, sbyte ifm, sbyte ifm2, bool result)
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, (byte)ifm);
            bench.Load(NpuBench.RamBase + Ifm2At, (byte)ifm2);
            bench.Load(NpuBench.RamBase + OfmAt, 0x55);
            bench.Run(Elementwise(1, 1, 1).Cmd0(OpElementwise, mode));
            Assert.Equal(new byte[] { result ? (byte)0xFF : (byte)0 }, Ofm(bench, 1));
            Assert.Equal(result ? 1u : 0u, bench.Read(Condition));
        }

        [Theory]
        [InlineData(And, 0x08, 0x0A)]
        [InlineData(Or, 0x0E, 0x5F)]
        [InlineData(Xor, 0x06, 0x55)]
        [InlineData(AndNot, 0x04, 0x50)]
        public void LogicalModesCombineBits(int mode, byte first, byte second)
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, 0x0C, 0x5A);
            bench.Load(NpuBench.RamBase + Ifm2At, 0x0A, 0x0F);
            bench.Run(Elementwise(1, 1, 2).Cmd0(OpElementwise, mode));
            Assert.Equal(new[] { first, second }, Ofm(bench, 2));
        }

        /// <summary>
        /// SHL narrows to the input width with the IFM's sign, so a negative result survives the
        /// clip to the OFM's range (ACTIVATION bit 12 clear) and 1000 << 3 stays as it was.
        /// </summary>
        [Theory]
        [InlineData(1, 0x1, 0x1, new[] { -1, -2, -8, -3, -128, -16 }, new[] { 4, 6, 4, 5, 0, 3 }, new[] { -16, -128, -128, -96, -128, -128 })]
        [InlineData(2, 0x5, 0x3, new[] { -1, -300, 1000, -32768 }, new[] { 4, 1, 3, 0 }, new[] { -16, -600, 8000, -32768 })]
        public void ShlKeepsTheSignOfSignedInputs(int byteLength, int ifmPrecision, int ofmPrecision, int[] ifm, int[] shifts, int[] expected)
        {
            var clipMaximum = (1 << (8 * byteLength - 1)) - 1;
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, Elements(byteLength, ifm));
            bench.Load(NpuBench.RamBase + Ifm2At, Elements(byteLength, shifts));
            bench.Run(Elementwise(1, 1, ifm.Length)
                .Cmd0(SetIfmPrecision, ifmPrecision).Cmd0(SetIfm2Precision, ifmPrecision).Cmd0(SetOfmPrecision, GlobalScale | ofmPrecision)
                .Cmd0(SetActivation, 0).Cmd0(SetActivationMin, -clipMaximum - 1).Cmd0(SetActivationMax, clipMaximum)
                .Cmd0(OpElementwise, Shl));
            Assert.Equal(Elements(byteLength, expected), Ofm(bench, expected.Length * byteLength));
        }

        [Fact]
        public void DivisionTruncatesTowardZero()
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, Bytes(-7, 9, 100));
            bench.Load(NpuBench.RamBase + Ifm2At, Bytes(2, -4, 7));
            bench.Run(Elementwise(1, 1, 3).Cmd0(OpElementwise, Div));
            Assert.Equal(Bytes(-3, -2, 14), Ofm(bench, 3));
        }

        /// <summary>
        /// A 2x2 ADD whose IFM2 is pinned to row 0 (1), to column 0 (2), or replaced by the
        /// scalar 5 (8, with IFM2 storage disabled).
        /// </summary>
        [Theory]
        [InlineData(1, new byte[] { 11, 22, 31, 42 })]
        [InlineData(2, new byte[] { 11, 21, 33, 43 })]
        [InlineData(8, new byte[] { 15, 25, 35, 45 })]
        public void Ifm2BroadcastPinsAxesOrTakesTheScalar(int broadcast, byte[] expected)
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, 10, 20, 30, 40);
            bench.Load(NpuBench.RamBase + Ifm2At, 1, 2, 3, 4);
            var stream = Elementwise(2, 2, 1).Cmd0(SetIfm2Broadcast, broadcast).Cmd1(SetOpScalar, 5);
            if(broadcast == 8)
            {
                stream.Cmd0(SetIfm2Precision, 0xC001);
            }
            bench.Run(stream.Cmd0(OpElementwise, Add));
            Assert.Equal(expected, Ofm(bench, 4));
        }

        /// <summary>
        /// Each row breaks one rule of an otherwise valid 1x1x1 operation on IFM 4: IFM2 not
        /// matching the IFM type, a scalar IFM2 with storage, reserved broadcast 9, no global OFM
        /// scale, division with a zero point, division by zero, and the unassigned mode 12.
        /// </summary>
        [Theory]
        [InlineData(Add, 2, SetIfm2Precision, 0x0009)]
        [InlineData(Add, 2, SetIfm2Broadcast, 8)]
        [InlineData(Add, 2, SetIfm2Broadcast, 9)]
        [InlineData(Add, 2, SetOfmPrecision, 0x0001)]
        [InlineData(Div, 2, SetIfmZeroPoint, 1)]
        [InlineData(Div, 0, SetIfmZeroPoint, 0)]
        [InlineData(12, 2, SetIfmZeroPoint, 0)]
        public void ElementwiseRefusesInvalidSetups(int mode, byte ifm2, int opcode, int parameter)
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, 4);
            bench.Load(NpuBench.RamBase + Ifm2At, ifm2);
            bench.Load(NpuBench.RamBase + OfmAt, 0x55);
            bench.Run(Elementwise(1, 1, 1).Cmd0(opcode, parameter).Cmd0(OpElementwise, mode));
            Assert.Equal(NpuBench.ParseError | NpuBench.IrqRaised, bench.Status);
            Assert.Equal(new byte[] { 0x55 }, Ofm(bench, 1));
        }

        /// <summary>
        /// Two bytes at a time: once (mode 0), Size0 = 2 times (mode 1), or 2 x 2 times (mode 2),
        /// reading with strides 4 and 16 and writing with strides 2 and 4.
        /// </summary>
        [Theory]
        [InlineData(0, new byte[] { 0x10, 0x11, 0, 0, 0, 0, 0, 0 })]
        [InlineData(1, new byte[] { 0x10, 0x11, 0x14, 0x15, 0, 0, 0, 0 })]
        [InlineData(2, new byte[] { 0x10, 0x11, 0x14, 0x15, 0x20, 0x21, 0x24, 0x25 })]
        public void DmaCopiesLinearAndStrided(int strideMode, byte[] expected)
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, Sequence(0x10, 32));
            var stream = new CommandStream()
                .Cmd0(SetDma0Size0, 2).Cmd0(SetDma0Size1, 2)
                .Cmd1(SetDma0SrcStride0, 4).Cmd1(SetDma0SrcStride1, 16)
                .Cmd1(SetDma0DstStride0, 2).Cmd1(SetDma0DstStride1, 4);
            bench.Run(Copy(stream, strideMode << 9, IfmAt, 0, OfmAt, 2));
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised, bench.Status);
            Assert.Equal(expected, Ofm(bench, 8));
        }

        /// <summary>
        /// Source indices 3, -1, 4 and 1 against DMA0_IDX_MAX 3: the second and third copies are
        /// skipped (their destination keeps 0xEE), and 3 itself is in range.
        /// </summary>
        [Fact]
        public void DmaIndexModeSkipsOutOfRangeIndices()
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt - 2, Sequence(0x0E, 16));
            bench.Load(NpuBench.RamBase + Ifm2At, Words(3, -1, 4, 1));
            bench.Load(NpuBench.RamBase + OfmAt, 0xEE, 0xEE, 0xEE, 0xEE, 0xEE, 0xEE, 0xEE, 0xEE);
            var stream = new CommandStream()
                .Cmd0(SetDma0Size0, 4).Cmd0(SetDma0IdxRegion, 0)
                .Cmd1(SetDma0Idx, Ifm2At).Cmd1(SetDma0IdxMax, 3)
                .Cmd1(SetDma0SrcStride0, 2).Cmd1(SetDma0DstStride0, 2);
            bench.Run(Copy(stream, 1 << 9 | 1 << 11, IfmAt, 0, OfmAt, 2));
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised, bench.Status);
            Assert.Equal(new byte[] { 0x16, 0x17, 0xEE, 0xEE, 0xEE, 0xEE, 0x12, 0x13 }, Ofm(bench, 8));
        }

        /// <summary>
        /// The LUT is not on the bus, so an accepted copy shows only as a clean end.
        /// </summary>
        [Theory]
        [InlineData(0u, 16u, true)]
        [InlineData(2047u, 1u, true)]
        [InlineData(2048u, 1u, false)]
        public void DmaIntoTheLookupTableChecksTheStartOffset(uint offset, uint length, bool accepted)
        {
            var bench = NewBench();
            bench.Run(Copy(new CommandStream(), 0, IfmAt, 1 << 8, offset, length));
            Assert.Equal(accepted ? NpuBench.EndReached | NpuBench.IrqRaised : NpuBench.ParseError | NpuBench.IrqRaised, bench.Status);
        }

        /// <summary>
        /// A 2x2 IFM {0, 40; 80, 120} to a 4x4 OFM with scale 2 and step 1/2. Bilinear weights sum
        /// to 4, so its shift is 16 + 2.
        /// </summary>
        [Theory]
        [InlineData(0, 18, new byte[] { 0, 20, 40, 40, 40, 60, 80, 80, 80, 100, 120, 120, 80, 100, 120, 120 })]
        [InlineData(1, 16, new byte[] { 0, 0, 40, 40, 0, 0, 40, 40, 80, 80, 120, 120, 80, 80, 120, 120 })]
        [InlineData(2, 16, new byte[] { 0, 40, 40, 40, 80, 120, 120, 120, 80, 120, 120, 120, 80, 120, 120, 120 })]
        public void ResizeUpscalesTwice(int mode, int shift, byte[] expected)
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, 0, 40, 80, 120);
            bench.Run(Resize(shift).Cmd0(OpResize, mode));
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised, bench.Status);
            Assert.Equal(expected, Ofm(bench, 16));
        }

        /// <summary>
        /// Each row breaks one rule of a valid 2x2 to 2x2 nearest resize: X offset not below the
        /// scale, a step fraction not below a Y scale of 1, an OFM running past the IFM, a last
        /// column short of the last IFM column, no global scale, an IFM zero point.
        /// </summary>
        [Theory]
        [InlineData(SetResizeXOffset, 2)]
        [InlineData(SetResizeYScaleNM1, 0)]
        [InlineData(SetOfmWidthM1, 4)]
        [InlineData(SetKernelWidthM1, 3)]
        [InlineData(SetOfmPrecision, 0x0000)]
        [InlineData(SetIfmZeroPoint, 1)]
        public void ResizeRefusesInvalidSetups(int opcode, int parameter)
        {
            var bench = NewBench();
            var stream = Resize(16).Cmd0(SetOfmWidthM1, 1).Cmd0(SetOfmHeightM1, 1);
            bench.Run(stream.Cmd0(opcode, parameter).Cmd0(OpResize, 2));
            Assert.Equal(NpuBench.ParseError | NpuBench.IrqRaised, bench.Status);
        }

        /// <summary>
        /// Unlike the U55, a parse error raises the IRQ; later starts are ignored until a reset.
        /// </summary>
        [Fact]
        public void ParseErrorRaisesIrqAndBlocksStartsUntilReset()
        {
            var bench = NewBench();
            bench.Run(new CommandStream().Cmd0(0x3FF));
            Assert.Equal(NpuBench.ParseError | NpuBench.IrqRaised, bench.Status);
            Assert.True(bench.Irq);
            bench.Run(new CommandStream().Stop(1));
            Assert.Equal(NpuBench.ParseError | NpuBench.IrqRaised, bench.Status);

            bench.Write(NpuBench.Reset, 0);
            Assert.Equal(0u, bench.Status);
            Assert.False(bench.Irq);
            bench.Run(new CommandStream().Stop(1));
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised | 1u << 16, bench.Status);
        }

        /// <summary>
        /// 10 and -10 pass an identity ADD, then the OFM scale 1 shifts them right: by 2 they are
        /// ±2.5. By 3 they are ±1.25; with double round 1 the double modes first drop 2 bits
        /// (±2.5 to 3 and -3, or -2 when asymmetric), then 1, and the other modes ignore it.
        /// </summary>
        [Theory]
        [InlineData(0, 2, 0, 3, -3)]
        [InlineData(1, 2, 0, 3, -2)]
        [InlineData(2, 2, 0, 3, -2)]
        [InlineData(3, 2, 0, 3, -3)]
        [InlineData(4, 2, 0, 2, -2)]
        [InlineData(5, 2, 0, 2, -3)]
        [InlineData(0, 3, 0, 1, -1)]
        [InlineData(0, 3, 1, 2, -2)]
        [InlineData(2, 3, 1, 2, -1)]
        [InlineData(1, 3, 1, 1, -1)]
        [InlineData(3, 3, 1, 1, -1)]
        public void OfmRoundModeRoundsTheShift(int roundMode, int shift, int doubleRound, sbyte positive, sbyte negative)
        {
            var bench = NewBench();
            bench.Load(NpuBench.RamBase + IfmAt, Bytes(10, -10));
            bench.Run(Elementwise(1, 1, 2)
                .Cmd1(SetOfmScale, 1, shift | doubleRound << 6 | roundMode << 13)
                .Cmd0(OpElementwise, Add));
            Assert.Equal(Bytes(positive, negative), Ofm(bench, 2));
        }

        private static NpuBench NewBench()
        {
            var bench = NpuBench.U85();
            bench.SetRegions(NpuBench.RamBase);
            return bench;
        }

        private static byte[] Ofm(NpuBench bench, int count)
        {
            return bench.Dump(NpuBench.RamBase + OfmAt, count);
        }

        /// <summary>
        /// The registers a driver writes for a height x width x depth elementwise on signed 8-bit
        /// NHWC maps in region 0 (IFM at IfmAt, IFM2 at Ifm2At, OFM at OfmAt), with unit scales
        /// and clipping off, so a test adds only what it is about.
        /// </summary>
        private static CommandStream Elementwise(int height, int width, int depth)
        {
            var stream = new CommandStream()
                .Cmd0(SetIfmDepthM1, depth - 1).Cmd0(SetIfmPrecision, 1).Cmd0(SetIfm2Precision, 1)
                .Cmd0(SetOfmWidthM1, width - 1).Cmd0(SetOfmHeightM1, height - 1).Cmd0(SetOfmDepthM1, depth - 1)
                .Cmd0(SetOfmPrecision, GlobalScale | 1).Cmd0(SetActivation, NoClip)
                .Cmd1(SetOfmScale, 1).Cmd1(SetIfmScale, 1).Cmd1(SetIfm2Scale, 1);
            Map(stream, IfmRegisters, IfmAt, height, width, depth);
            Map(stream, Ifm2Registers, Ifm2At, height, width, depth);
            return Map(stream, OfmRegisters, OfmAt, height, width, depth);
        }

        /// <summary>
        /// Resize of a 2x2 unsigned 8-bit IFM at IfmAt to a 4x4 OFM at OfmAt: scale 2, step 0 +
        /// 1/2, offset 0 in both directions.
        /// </summary>
        private static CommandStream Resize(int shift)
        {
            var stream = new CommandStream()
                .Cmd0(SetKernelWidthM1, 1).Cmd0(SetKernelHeightM1, 1)
                .Cmd0(SetIfmDepthM1, 0).Cmd0(SetIfmPrecision, 0)
                .Cmd0(SetOfmWidthM1, 3).Cmd0(SetOfmHeightM1, 3).Cmd0(SetOfmDepthM1, 0)
                .Cmd0(SetOfmPrecision, GlobalScale).Cmd0(SetActivation, NoClip)
                .Cmd0(SetResizeXScaleNM1, 1).Cmd0(SetResizeYScaleNM1, 1)
                .Cmd1(SetResizeXStep, 1).Cmd1(SetResizeYStep, 1)
                .Cmd1(SetOfmScale, 1, shift);
            Map(stream, IfmRegisters, IfmAt, 2, 2, 1);
            return Map(stream, OfmRegisters, OfmAt, 4, 4, 1);
        }

        /// <summary>
        /// One map as a single tile in region 0. The WIDTH0, HEIGHT0 and REGION opcodes sit at
        /// +0xA, +0xB and +0xF from the map's CMD0 group, BASE0 and STRIDE_X/Y at +0, +4 and +5
        /// of its CMD1 group.
        /// </summary>
        private static CommandStream Map(CommandStream stream, (int Cmd0, int Cmd1) registers, uint offset, int height, int width, int depth)
        {
            return stream
                .Cmd0(registers.Cmd0 + 0xA, width - 1).Cmd0(registers.Cmd0 + 0xB, height - 1).Cmd0(registers.Cmd0 + 0xF, 0)
                .Cmd1(registers.Cmd1, offset).Cmd1(registers.Cmd1 + 4, (uint)depth).Cmd1(registers.Cmd1 + 5, (uint)(width * depth));
        }

        private static CommandStream Copy(CommandStream stream, int sourceRegion, uint source, int destinationRegion, uint destination, uint length)
        {
            return stream
                .Cmd0(SetDma0SrcRegion, sourceRegion).Cmd0(SetDma0DstRegion, destinationRegion)
                .Cmd1(SetDma0Src, source).Cmd1(SetDma0Dst, destination).Cmd1(SetDma0Len, length)
                .Cmd0(OpDmaStart);
        }

        private static byte[] Bytes(params sbyte[] values)
        {
            return (byte[])(System.Array)values;
        }

        private static byte[] Elements(int byteLength, int[] values)
        {
            var bytes = new byte[byteLength * values.Length];
            for(var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(values[i / byteLength] >> 8 * (i % byteLength));
            }
            return bytes;
        }

        private static byte[] Sequence(byte first, int count)
        {
            var bytes = new byte[count];
            for(var i = 0; i < count; i++)
            {
                bytes[i] = (byte)(first + i);
            }
            return bytes;
        }

        private static byte[] Words(params int[] values)
        {
            var bytes = new byte[4 * values.Length];
            System.Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private static readonly (int, int) IfmRegisters = (0x100, 0x000);
        private static readonly (int, int) Ifm2Registers = (0x180, 0x080);
        private static readonly (int, int) OfmRegisters = (0x110, 0x010);

        private const ulong HighMemory = 0x1_0000_0000;
        private const uint IfmAt = 0x1000;
        private const uint Ifm2At = 0x2000;
        private const uint OfmAt = 0x3000;
        private const int GlobalScale = 0x100;
        private const int NoClip = 0x1000;

        private const long Condition = 0x30;
        private const long RegionConfig = 0x3C;
        private const long MemoryAttribute0 = 0x40;

        private const int Mul = 0;
        private const int Add = 1;
        private const int Sub = 2;
        private const int Shl = 9;
        private const int Div = 11;
        private const int CmpEq = 16;
        private const int CmpNe = 17;
        private const int CmpGe = 18;
        private const int CmpGt = 19;
        private const int And = 33;
        private const int Or = 34;
        private const int Xor = 35;
        private const int AndNot = 42;

        private const int OpIrq = 0x001;
        private const int OpElementwise = 0x006;
        private const int OpResize = 0x007;
        private const int OpDmaStart = 0x010;
        private const int OpDmaWait = 0x011;
        private const int SetIfmDepthM1 = 0x104;
        private const int SetIfmPrecision = 0x105;
        private const int SetIfmZeroPoint = 0x109;
        private const int SetOfmWidthM1 = 0x111;
        private const int SetOfmHeightM1 = 0x112;
        private const int SetOfmDepthM1 = 0x113;
        private const int SetOfmPrecision = 0x114;
        private const int SetKernelWidthM1 = 0x120;
        private const int SetKernelHeightM1 = 0x121;
        private const int SetActivation = 0x125;
        private const int SetActivationMin = 0x126;
        private const int SetActivationMax = 0x127;
        private const int SetResizeXScaleNM1 = 0x12A;
        private const int SetResizeYScaleNM1 = 0x12B;
        private const int SetResizeXOffset = 0x12C;
        private const int SetDma0SrcRegion = 0x130;
        private const int SetDma0DstRegion = 0x131;
        private const int SetDma0Size0 = 0x132;
        private const int SetDma0Size1 = 0x133;
        private const int SetDma0IdxRegion = 0x134;
        private const int SetIfm2Broadcast = 0x180;
        private const int SetIfm2Precision = 0x185;
        private const int SetIfm2ZeroPoint = 0x189;

        private const int SetOfmScale = 0x024;
        private const int SetIfmScale = 0x025;
        private const int SetIfm2Scale = 0x026;
        private const int SetOpScalar = 0x027;
        private const int SetDma0Src = 0x030;
        private const int SetDma0Dst = 0x031;
        private const int SetDma0Len = 0x032;
        private const int SetDma0SrcStride0 = 0x033;
        private const int SetDma0SrcStride1 = 0x034;
        private const int SetDma0DstStride0 = 0x035;
        private const int SetDma0DstStride1 = 0x036;
        private const int SetDma0Idx = 0x037;
        private const int SetDma0IdxMax = 0x038;
        private const int SetResizeXStep = 0x096;
        private const int SetResizeYStep = 0x097;
        private const int OpBranch = 0x100;
    }
}
