// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

using Pelvito.Renode.Peripherals;

namespace Pelvito.Renode.Core.Structure.Registers
{
    /// <summary>
    /// Lets a peripheral's register-offset enum define its registers, one member per offset.
    /// </summary>
    public static class EnumRegisterExtensions
    {
        /// <summary>
        /// Defines a register at the offset the enum member stands for.
        /// </summary>
        public static DoubleWordRegister Define(this Enum offset, IProvidesRegisterCollection<DoubleWordRegisterCollection> provider,
            ulong resetValue = 0)
        {
            var register = new DoubleWordRegister(provider as IPeripheral, resetValue);
            provider.RegistersCollection.AddRegister(Convert.ToInt64(offset), register);
            return register;
        }

        /// <summary>
        /// Defines count registers 4 bytes apart from the enum member's offset, letting setup
        /// shape each one by index.
        /// </summary>
        public static void DefineMany(this Enum offset, IProvidesRegisterCollection<DoubleWordRegisterCollection> provider,
            uint count, Action<DoubleWordRegister, int> setup)
        {
            var start = Convert.ToInt64(offset);
            for(var i = 0; i < count; i++)
            {
                var register = new DoubleWordRegister(provider as IPeripheral, 0);
                provider.RegistersCollection.AddRegister(start + 4 * i, register);
                setup(register, i);
            }
        }
    }
}
