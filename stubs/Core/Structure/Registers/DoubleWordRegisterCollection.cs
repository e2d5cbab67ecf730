// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System.Collections.Generic;

using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals;

namespace Pelvito.Renode.Core.Structure.Registers
{
    /// <summary>
    /// The 32-bit registers of a peripheral by offset. An access where no register sits is
    /// logged through the parent, and reads 0.
    /// </summary>
    public sealed class DoubleWordRegisterCollection
    {
        public DoubleWordRegisterCollection(IPeripheral parent)
        {
            this.parent = parent;
        }

        public uint Read(long offset)
        {
            if(registers.TryGetValue(offset, out var register))
            {
                return register.Read();
            }
            parent.WarningLog("Read from unhandled offset 0x{0:X}", offset);
            return 0;
        }

        public void Write(long offset, uint value)
        {
            if(registers.TryGetValue(offset, out var register))
            {
                register.Write(offset, value);
                return;
            }
            parent.WarningLog("Write of 0x{0:X} to unhandled offset 0x{1:X}", value, offset);
        }

        public void Reset()
        {
            foreach(var register in registers.Values)
            {
                register.Reset();
            }
        }

        public void AddRegister(long offset, DoubleWordRegister register)
        {
            registers.Add(offset, register);
        }

        private readonly Dictionary<long, DoubleWordRegister> registers = new Dictionary<long, DoubleWordRegister>();
        private readonly IPeripheral parent;
    }
}
