using System;
using System.Collections.Generic;

using Pelvito.Renode.Core;
using Pelvito.Renode.Peripherals.ARM_Ethos;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.Memory;

namespace Pelvito.Peripherals.Tests
{
    /// <summary>
    /// The platform a host builds for one NPU: RAM and the NPU mapped on the bus of a reset
    /// machine. Tests reach it only through bus accesses, as driver software does.
    /// </summary>
    internal sealed class NpuBench
    {
        public NpuBench(Func<IMachine, ARM_EthosBase> create)
        {
            Machine = new Machine();
            Bus = Machine.SystemBus;
            Bus.Register(new MappedMemory(Machine, (long)RamSize), new BusRangeRegistration(RamBase, RamSize, 0));
            Npu = create(Machine);
            Bus.Register(Npu, new BusRangeRegistration(NpuBase, (ulong)Npu.Size, 0));
            Machine.Reset();
        }

        public static NpuBench U55(int macsPerCycle = 256)
        {
            return new NpuBench(machine => new ARM_EthosU55(machine, macsPerCycle));
        }

        public static NpuBench U85(int macsPerCycle = 256)
        {
            return new NpuBench(machine => new ARM_EthosU85(machine, macsPerCycle));
        }

        public uint Read(long register)
        {
            return Bus.ReadDoubleWord(NpuBase + (ulong)register);
        }

        public void Write(long register, uint value)
        {
            Bus.WriteDoubleWord(NpuBase + (ulong)register, value);
        }

        public void Load(ulong address, params byte[] bytes)
        {
            Bus.WriteBytes(bytes, address);
        }

        public byte[] Dump(ulong address, int count)
        {
            return Bus.ReadBytes(address, count);
        }

        /// <summary>
        /// Points region 0 and up at the given addresses through the BASEP pairs.
        /// </summary>
        public void SetRegions(params ulong[] bases)
        {
            for(var region = 0; region < bases.Length; region++)
            {
                Write(BasePointer + 8 * region, (uint)bases[region]);
                Write(BasePointer + 8 * region + 4, (uint)(bases[region] >> 32));
            }
        }

        /// <summary>
        /// Places the stream at QueueAddress, sets QBASE and QSIZE and starts the NPU, which runs
        /// the whole stream inside the CMD write.
        /// </summary>
        public void Run(CommandStream stream, ulong queueAddress = QueueAddress)
        {
            var bytes = stream.ToArray();
            Run(bytes, queueAddress, (uint)bytes.Length);
        }

        /// <summary>
        /// The same with QSIZE chosen by the caller, for queues a test sizes wrongly on purpose.
        /// </summary>
        public void Run(byte[] queue, ulong queueAddress, uint queueSize)
        {
            Load(queueAddress, queue);
            Write(QueueBase0, (uint)queueAddress);
            Write(QueueBase1, (uint)(queueAddress >> 32));
            Write(QueueSize, queueSize);
            Write(Command, 1);
        }

        public bool Irq => Npu.IRQ.IsSet;

        public uint Status => Read(StatusRegister);

        public Machine Machine { get; }
        public SystemBus Bus { get; }
        public ARM_EthosBase Npu { get; }

        public const ulong RamBase = 0x1000_0000;
        public const ulong RamSize = 0x10_0000;
        public const ulong QueueAddress = RamBase;
        public const ulong NpuBase = 0x4000_0000;

        public const long Id = 0x0;
        public const long StatusRegister = 0x4;
        public const long Command = 0x8;
        public const long Reset = 0xC;
        public const long QueueBase0 = 0x10;
        public const long QueueBase1 = 0x14;
        public const long QueueRead = 0x18;
        public const long QueueSize = 0x20;
        public const long Protection = 0x24;
        public const long Config = 0x28;
        public const long Lock = 0x2C;
        public const long BasePointer = 0x80;

        public const uint StateRunning = 1 << 0;
        public const uint IrqRaised = 1 << 1;
        public const uint ParseError = 1 << 4;
        public const uint EndReached = 1 << 5;
        public const uint BranchFault = 1 << 9;
    }

    /// <summary>
    /// Builds a command stream: a CMD0 is one word (opcode in bits 0-9, parameter in 16-31), a
    /// CMD1 sets bit 14 and carries a payload word.
    /// </summary>
    internal sealed class CommandStream
    {
        public CommandStream Cmd0(int opcode, int parameter = 0)
        {
            words.Add((uint)opcode | (uint)parameter << 16);
            return this;
        }

        public CommandStream Cmd1(int opcode, uint payload, int parameter = 0)
        {
            words.Add((uint)opcode | 0x4000u | (uint)parameter << 16);
            words.Add(payload);
            return this;
        }

        public CommandStream Stop(int irqMask = 0)
        {
            return Cmd0(0x000, irqMask);
        }

        public int Length => 4 * words.Count;

        public byte[] ToArray()
        {
            var bytes = new byte[4 * words.Count];
            for(var i = 0; i < words.Count; i++)
            {
                BitConverter.GetBytes(words[i]).CopyTo(bytes, 4 * i);
            }
            return bytes;
        }

        private readonly List<uint> words = new List<uint>();
    }
}
