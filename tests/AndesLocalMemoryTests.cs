using Pelvito.Renode.Core;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.CPU;
using Pelvito.Renode.Peripherals.Memory;
using Pelvito.Renode.Peripherals.MemoryControllers;
using Xunit;

namespace Pelvito.Peripherals.Tests
{
    /// <summary>
    /// The local-memory controller as a host joins it: machine, Andes CPU, 64 KiB ILM at
    /// InstructionBase, DLM at DataBase and 2 MiB of system memory based at InstructionBase, so the
    /// windows sit at offsets 0 and 0x10_0000 of it. The system memory is also mapped on its own at
    /// SystemAlias, which lets a test see through the bus what a disabled window shows.
    /// </summary>
    public class AndesLocalMemoryTests
    {
        /// <summary>
        /// 64 KiB gives 0x39000 (bit 12, 16 - 9 at bit 15); the second row's DLM differs in size
        /// and ECC, so swapped or misplaced fields show.
        /// </summary>
        [Theory]
        [InlineData(WindowSize, false, 0x39000, 0x39000)]
        [InlineData(0x400, true, 0x439000, 0x409000)]
        public void ConfigurationCsrsDescribeTheMemories(int dataSize, bool ecc, ulong micmCfg, ulong mdcmCfg)
        {
            Build(dataSize, ecc);
            Assert.Equal(micmCfg, cpu.ReadCSR(MicmCfg));
            Assert.Equal(mdcmCfg, cpu.ReadCSR(MdcmCfg));
        }

        /// <summary>
        /// Each row breaks one rule of an otherwise valid layout (ILM 64 KiB at 0x10_0000, DLM 64 KiB
        /// at 0x20_0000); a system size of 0 means no system memory. The negative system address
        /// stands for one near the top, above the ILM, where subtracting it would wrap.
        /// </summary>
        [Theory]
        [InlineData(false, WindowSize, 0x10_0000, WindowSize, 0x20_0000, 0, 0, 0, "Andes extension")]
        [InlineData(true, WindowSize, 0x10_0000, 0x3000, 0x30_0000, 0, 0, 0, "power of two")]
        [InlineData(true, WindowSize, 0x10_8000, WindowSize, 0x20_0000, 0, 0, 0, "power of two")]
        [InlineData(true, 0x200, 0x10_0000, WindowSize, 0x20_0000, 0, 0, 0, "power of two")]
        [InlineData(true, 0x200_0000, 0x200_0000, WindowSize, 0x20_0000, 0, 0, 0, "power of two")]
        [InlineData(true, WindowSize, 0x10_0000, 0x8000, 0x10_8000, 0, 0, 0, "overlap")]
        [InlineData(true, WindowSize, 0x0, WindowSize, 0x20_0000, 0x40_0000, WindowSize, -0x10_0000, "cover")]
        [InlineData(true, WindowSize, 0x10_0000, WindowSize, 0x20_0000, 0x10_0000, WindowSize, 0x10_0000, "cover")]
        [InlineData(true, WindowSize, 0x10_0000, WindowSize, 0x20_0000, 0x8000, 0x8000, 0x10_0000, "cover")]
        [InlineData(true, WindowSize, 0x10_0000, WindowSize, 0x20_0000, 0x20_0000, 0x2_0000, 0x10_0000, "segments")]
        [InlineData(true, WindowSize, 0x10_0000, WindowSize, 0x20_0000, 0x20_0000, WindowSize, 0x0F_8000, "segments")]
        public void ConstructorRefusesBadLayouts(bool andes, int instructionSize, int instructionAddress, int dataSize, int dataAddress,
            int systemSize, int segmentSize, int systemAddress, string reason)
        {
            var machine = new Machine();
            var system = systemSize == 0 ? null : new MappedMemory(machine, systemSize, segmentSize);
            var exception = Assert.Throws<ConstructionException>(() => new AndesLocalMemory(machine,
                new MappedMemory(machine, instructionSize), new MappedMemory(machine, dataSize), new BaseRiscV(machine, andes),
                (ulong)instructionAddress, (ulong)dataAddress, system, systemAddress: (ulong)systemAddress));
            Assert.Contains(reason, exception.Message);
        }

        /// <summary>
        /// BPA is read-only, so writing 0 clears EN and leaves the base.
        /// </summary>
        [Theory]
        [InlineData(false, 0x1)]
        [InlineData(true, 0x7)]
        public void ControlCsrsReadBaseWithEnable(bool ecc, ulong flags)
        {
            Build(ecc: ecc);
            Assert.Equal(InstructionBase | flags, cpu.ReadCSR(Milmb));
            Assert.Equal(DataBase | flags, cpu.ReadCSR(Mdlmb));
            cpu.WriteCSR(Mdlmb, 0);
            Assert.Equal(DataBase, cpu.ReadCSR(Mdlmb));
        }

        /// <summary>
        /// A disabled window shows system memory at the window's own offset into it.
        /// </summary>
        [Theory]
        [InlineData(Milmb, InstructionBase)]
        [InlineData(Mdlmb, DataBase)]
        public void EnableSwapsLocalAndSystemMemory(ulong csr, ulong window)
        {
            Build();
            bus.WriteDoubleWord(window + 4, LocalValue);
            bus.WriteDoubleWord(SystemAlias + window - InstructionBase + 4, SystemValue);
            cpu.WriteCSR(csr, 0);
            Assert.Equal(SystemValue, bus.ReadDoubleWord(window + 4));
            cpu.WriteCSR(csr, 1);
            Assert.Equal(LocalValue, bus.ReadDoubleWord(window + 4));
        }

        [Fact]
        public void WithoutSystemMemoryADisabledWindowIsUnmapped()
        {
            Build(withSystemMemory: false);
            cpu.WriteCSR(Milmb, 0);
            Assert.Null(bus.WhatIsAt(InstructionBase));
            cpu.WriteCSR(Milmb, 1);
            Assert.NotNull(bus.WhatIsAt(InstructionBase));
        }

        /// <summary>
        /// The windows are mapped as EN reads from construction on, so the values written before
        /// the first reset are there after it.
        /// </summary>
        [Fact]
        public void ResetRestoresTheEnabledMapping()
        {
            Build(reset: false);
            bus.WriteDoubleWord(InstructionBase, LocalValue);
            bus.WriteDoubleWord(DataBase, LocalValue);
            cpu.WriteCSR(Milmb, 0);
            cpu.WriteCSR(Mdlmb, 0);
            machine.Reset();
            Assert.Equal(InstructionBase | 1, cpu.ReadCSR(Milmb));
            Assert.Equal(DataBase | 1, cpu.ReadCSR(Mdlmb));
            Assert.Equal(LocalValue, bus.ReadDoubleWord(InstructionBase));
            Assert.Equal(LocalValue, bus.ReadDoubleWord(DataBase));
        }

        /// <summary>
        /// Whatever else the host left in a window (another memory, system memory at the wrong
        /// offset, local memory over part of it) is refused rather than unmapped. The ILM window
        /// sits at offset 0 of system memory, so only the peripheral tells another memory there apart.
        /// </summary>
        [Theory]
        [InlineData(Milmb, InstructionBase, "other memory")]
        [InlineData(Mdlmb, DataBase, "wrong offset")]
        [InlineData(Mdlmb, DataBase, "part of window")]
        public void ForeignMappingInWindowIsRefused(ulong csr, ulong window, string kind)
        {
            Build();
            bus.Unregister(bus.WhatIsAt(window));
            var intruder = kind == "other memory" ? new MappedMemory(machine, WindowSize) : kind == "wrong offset" ? systemMemory : dataMemory;
            bus.Register(intruder, new BusRangeRegistration(window, kind == "part of window" ? WindowSize / 2UL : WindowSize));
            Assert.Throws<RecoverableException>(() => cpu.WriteCSR(csr, 0));
            Assert.Same(intruder, bus.WhatIsAt(window).Peripheral);
        }

        private void Build(int dataSize = WindowSize, bool ecc = false, bool withSystemMemory = true, bool reset = true)
        {
            machine = new Machine();
            bus = machine.SystemBus;
            cpu = new BaseRiscV(machine, andesExtension: true);
            dataMemory = new MappedMemory(machine, dataSize);
            // 1 KiB segments suit every window size used here.
            systemMemory = withSystemMemory ? new MappedMemory(machine, SystemSize, 0x400) : null;
            var localMemory = new AndesLocalMemory(machine, new MappedMemory(machine, WindowSize), dataMemory, cpu,
                InstructionBase, DataBase, systemMemory, ecc, InstructionBase);
            if(withSystemMemory)
            {
                bus.Register(systemMemory, new BusRangeRegistration(SystemAlias, SystemSize));
            }
            bus.Register(cpu, NullRegistrationPoint.Instance);
            bus.Register(localMemory, NullRegistrationPoint.Instance);
            if(reset)
            {
                machine.Reset();
            }
        }

        private const int WindowSize = 0x1_0000;
        private const ulong InstructionBase = 0x10_0000;
        private const ulong DataBase = 0x20_0000;
        private const int SystemSize = 0x20_0000;
        private const ulong SystemAlias = 0x8000_0000;
        private const ulong Milmb = 0x7C0;
        private const ulong Mdlmb = 0x7C1;
        private const ulong MicmCfg = 0xFC0;
        private const ulong MdcmCfg = 0xFC1;
        private const uint LocalValue = 0x11223344;
        private const uint SystemValue = 0x55667788;

        private Machine machine;
        private SystemBus bus;
        private BaseRiscV cpu;
        private MappedMemory dataMemory;
        private MappedMemory systemMemory;
    }
}
