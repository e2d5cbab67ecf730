using System;

using Xunit;

namespace Pelvito.Peripherals.Tests
{
    /// <summary>
    /// The Ethos-U55 host registers and the command stream loop, driven through the bus as a
    /// driver does: the stream sits in RAM, QBASE, QSIZE and CMD start it, and STATUS, QREAD and
    /// the IRQ line tell the outcome.
    /// </summary>
    public class U55RegisterAndStreamTests
    {
        [Theory]
        [InlineData(256, 48u, 8u)]
        [InlineData(128, 24u, 7u)]
        public void IdAndConfigReportTheProductAndMacConfiguration(int macsPerCycle, uint shramKilobytes, uint log2Macs)
        {
            var bench = NpuBench.U55(macsPerCycle);

            var config = bench.Read(NpuBench.Config);

            Assert.Equal(0x1010_4201u, bench.Read(NpuBench.Id));
            Assert.Equal(shramKilobytes, (config >> 8) & 0xFF);
            Assert.Equal(log2Macs, config & 0xF);
        }

        /// <summary>
        /// A non-zero value locks: another non-zero write is ignored, 0 unlocks, and an unlocked
        /// LOCK takes any value again.
        /// </summary>
        [Fact]
        public void LockChangesOnlyThroughZeroOnceSet()
        {
            var bench = NpuBench.U55();

            bench.Write(NpuBench.Lock, 5);
            bench.Write(NpuBench.Lock, 7);
            Assert.Equal(5u, bench.Read(NpuBench.Lock));

            bench.Write(NpuBench.Lock, 0);
            Assert.Equal(0u, bench.Read(NpuBench.Lock));

            bench.Write(NpuBench.Lock, 7);
            Assert.Equal(7u, bench.Read(NpuBench.Lock));
        }

        /// <summary>
        /// clear_irq_history clears only the bits written and leaves the line alone; clear_irq
        /// drops the line and irq_raised but keeps the history.
        /// </summary>
        [Fact]
        public void ClearIrqAndClearIrqHistoryClearTheirOwnState()
        {
            var bench = NpuBench.U55();
            bench.Run(new CommandStream().Stop(0x8005));

            bench.Write(NpuBench.Command, 0x0004u << 16);
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised | 0x8001u << 16, bench.Status);
            Assert.True(bench.Irq);

            bench.Write(NpuBench.Command, ClearIrq);
            Assert.Equal(NpuBench.EndReached | 0x8001u << 16, bench.Status);
            Assert.False(bench.Irq);
        }

        /// <summary>
        /// RESET bit 1 is the pending CSL and bit 0 the pending CPL. The reset clears the finished
        /// stream's STATUS and IRQ, and the pending levels become PROT's read-only active levels.
        /// </summary>
        [Theory]
        [InlineData(0b10u)]
        [InlineData(0b01u)]
        public void ResetLatchesPendingLevelsIntoProtection(uint levels)
        {
            var bench = NpuBench.U55();
            bench.Run(new CommandStream().Stop(1));

            bench.Write(NpuBench.Reset, levels);
            Assert.Equal(levels, bench.Read(NpuBench.Protection));
            Assert.Equal(0u, bench.Status);
            Assert.False(bench.Irq);

            bench.Write(NpuBench.Protection, ~levels & 0x3);
            Assert.Equal(levels, bench.Read(NpuBench.Protection));
        }

        /// <summary>
        /// QREAD is left at the STOP, which must lie past the CMD1 payloads, and STOP's parameter
        /// is ORed into the history that earlier streams left.
        /// </summary>
        [Fact]
        public void RegisterSetsRunToStopWhichRaisesIrqWithItsMask()
        {
            var bench = NpuBench.U55();
            var stream = new CommandStream()
                .Cmd0(SetIfmRegion, 1)
                .Cmd1(SetDma0Src, 0x100)
                .Cmd0(SetOfmRegion, 2)
                .Cmd1(SetDma0Len, 0x40);
            var stopOffset = (uint)stream.Length;

            bench.Run(stream.Stop(0x8001));

            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised | 0x8001u << 16, bench.Status);
            Assert.Equal(stopOffset, bench.Read(NpuBench.QueueRead));
            Assert.True(bench.Irq);

            bench.Run(new CommandStream().Stop(0x0002));
            Assert.Equal(0x8003u, bench.Status >> 16);
            Assert.Equal(0u, bench.Read(NpuBench.QueueRead));
        }

        /// <summary>
        /// The stream is cut short of its STOP, and a U55 parse error leaves the line alone, so
        /// only the two OP_IRQs can have raised it and filled the history.
        /// </summary>
        [Fact]
        public void OpIrqRaisesIrqMidStreamAndCarriesOn()
        {
            var bench = NpuBench.U55();

            bench.Run(new CommandStream().Cmd0(OpIrq, 0x0010).Cmd0(SetIfmRegion).Cmd0(OpIrq, 0x0004));

            Assert.Equal(NpuBench.ParseError | NpuBench.IrqRaised | 0x0014u << 16, bench.Status);
            Assert.Equal(12u, bench.Read(NpuBench.QueueRead));
            Assert.True(bench.Irq);
        }

        /// <summary>
        /// Each fault stops the stream with only cmd_parse_error set and the IRQ line low, and
        /// QREAD at the failing command (0 for queue faults, the stream end for a missing STOP).
        /// </summary>
        [Theory]
        // Bits 10-15 hold 0b000001, neither CMD0 nor CMD1.
        [InlineData(new[] { SetIfmRegion, 1 << 10, Stop }, 0, 12, 4)]
        // An unknown operation, CMD0 register set and CMD1 opcode.
        [InlineData(new[] { SetIfmRegion, UnknownOperation, Stop }, 0, 12, 4)]
        [InlineData(new[] { SetIfmRegion, UnknownSet, Stop }, 0, 12, 4)]
        [InlineData(new[] { SetIfmRegion, Cmd1 | UnknownPayload, 0x1234, Stop }, 0, 16, 4)]
        // The CMD1 header is the last word, with no payload after it.
        [InlineData(new[] { SetIfmRegion, Cmd1 | SetDma0Src }, 0, 8, 4)]
        // The stream runs out without a STOP.
        [InlineData(new[] { SetIfmRegion, Cmd1 | SetDma0Src, 0x100 }, 0, 12, 12)]
        // QBASE off a word boundary, then QSIZE of 0, not a multiple of 4 and over 16 MiB.
        [InlineData(new[] { Stop }, 2, 4, 0)]
        [InlineData(new[] { Stop }, 0, 0, 0)]
        [InlineData(new[] { Stop, Stop }, 0, 6, 0)]
        [InlineData(new[] { Stop }, 0, 16 * 1024 * 1024 + 4, 0)]
        // Region 8 is one past the last region, for the DMA source and then the destination.
        [InlineData(new[] { SetDma0SrcRegion | 8 << 16, Cmd1 | SetDma0Len, 16, OpDmaStart, Stop }, 0, 20, 12)]
        [InlineData(new[] { SetDma0DstRegion | 8 << 16, Cmd1 | SetDma0Len, 16, OpDmaStart, Stop }, 0, 20, 12)]
        public void FaultSetsParseErrorWithoutIrq(int[] words, int queueMisalignment, int queueSize, int expectedQueueRead)
        {
            var bench = NpuBench.U55();
            bench.SetRegions(NpuBench.RamBase);

            Start(bench, words, NpuBench.QueueAddress + (ulong)queueMisalignment, (uint)queueSize);

            Assert.Equal(NpuBench.ParseError, bench.Status);
            Assert.Equal((uint)expectedQueueRead, bench.Read(NpuBench.QueueRead));
            Assert.False(bench.Irq);
        }

        /// <summary>
        /// While in error a new submission leaves STATUS and QREAD as the failure left them. A soft
        /// reset through RESET, or a machine reset, lets the next stream run.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StreamIsIgnoredAfterParseErrorUntilReset(bool resetThroughRegister)
        {
            var bench = NpuBench.U55();
            bench.Run(new CommandStream().Cmd0(SetIfmRegion).Cmd0(UnknownOperation));

            bench.Run(new CommandStream().Stop(1));
            Assert.Equal(NpuBench.ParseError, bench.Status);
            Assert.Equal(4u, bench.Read(NpuBench.QueueRead));

            if(resetThroughRegister)
            {
                bench.Write(NpuBench.Reset, 0);
            }
            else
            {
                bench.Machine.Reset();
            }
            Assert.Equal(0u, bench.Status);

            bench.Run(new CommandStream().Stop(1));
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised | 1u << 16, bench.Status);
            Assert.True(bench.Irq);
        }

        /// <summary>
        /// Raw words, so a test can write encodings CommandStream does not build.
        /// </summary>
        private static void Start(NpuBench bench, int[] words, ulong queueAddress, uint queueSize)
        {
            var bytes = new byte[4 * words.Length];
            Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
            bench.Run(bytes, queueAddress, queueSize);
        }

        private const uint ClearIrq = 1 << 1;
        /// <summary>
        /// Bit 14 marks a CMD1, whose payload word follows.
        /// </summary>
        private const int Cmd1 = 0x4000;

        private const int Stop = 0x000;
        private const int OpIrq = 0x001;
        private const int OpDmaStart = 0x010;
        private const int SetIfmRegion = 0x10F;
        private const int SetOfmRegion = 0x11F;
        private const int SetDma0SrcRegion = 0x130;
        private const int SetDma0DstRegion = 0x131;
        private const int SetDma0Src = 0x030;
        private const int SetDma0Len = 0x032;
        /// <summary>
        /// Gaps in the opcode maps: an operation, a CMD0 register set and a CMD1 register set.
        /// </summary>
        private const int UnknownOperation = 0x004;
        private const int UnknownSet = 0x106;
        private const int UnknownPayload = 0x007;
    }
}
