using Xunit;

namespace Pelvito.Peripherals.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void StopRaisesIrq()
        {
            var bench = NpuBench.U55();
            Assert.Equal(0x10104201u, bench.Read(NpuBench.Id));
            bench.Run(new CommandStream().Stop(5));
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised | 5u << 16, bench.Status);
            Assert.True(bench.Irq);
            bench.Write(NpuBench.Command, 2);
            Assert.False(bench.Irq);
            var u85 = NpuBench.U85();
            Assert.Equal(0x20007001u, u85.Read(NpuBench.Id));
            u85.Run(new CommandStream().Stop(5));
            Assert.Equal(NpuBench.EndReached | NpuBench.IrqRaised | 5u << 16, u85.Status);
            bench.Run(new CommandStream().Cmd0(0x3FF));
        }
    }
}
