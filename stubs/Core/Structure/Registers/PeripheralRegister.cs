// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;
using System.Collections.Generic;

using Pelvito.Renode.Peripherals;

namespace Pelvito.Renode.Core.Structure.Registers
{
    /// <summary>
    /// Holds the fields of a register. Bits that no field, tag or reserved range declares read
    /// their reset value, so a register defined with only a reset value (an ID register) reads it.
    /// </summary>
    public abstract class PeripheralRegister
    {
        protected PeripheralRegister(ulong resetValue)
        {
            this.resetValue = resetValue;
        }

        /// <summary>
        /// Puts every field back to its bits of the reset value. No callback runs, as on a
        /// machine reset.
        /// </summary>
        public void Reset()
        {
            foreach(var field in fields)
            {
                field.Value = resetValue >> field.Position;
            }
        }

        internal TField AddField<TField>(TField field) where TField : RegisterField
        {
            field.Value = resetValue >> field.Position;
            fields.Add(field);
            declaredBits |= field.Mask << field.Position;
            return field;
        }

        /// <summary>
        /// Tagged and reserved bits read 0 and ignore writes.
        /// </summary>
        internal void AddUnusedBits(int position, int width)
        {
            declaredBits |= (width >= 64 ? ulong.MaxValue : (1UL << width) - 1) << position;
        }

        internal void AddWriteCallback(Action<ulong, ulong> callback)
        {
            writeCallback += callback;
        }

        /// <summary>
        /// Readable fields go through their value providers, which get the stored value.
        /// </summary>
        protected ulong ReadValue()
        {
            var result = resetValue & ~declaredBits;
            foreach(var field in fields)
            {
                if((field.Mode & FieldMode.Read) == 0)
                {
                    continue;
                }
                var value = field.ValueProviderCallback == null ? field.Value : field.ValueProviderCallback(field.Value);
                result |= (value & field.Mask) << field.Position;
            }
            return result;
        }

        /// <summary>
        /// All writable fields are stored before any callback runs, so a callback sees the whole
        /// write. Field callbacks run in definition order, then the register's write callback.
        /// </summary>
        protected void WriteValue(ulong value)
        {
            var oldRegisterValue = GetStoredValue();
            var oldValues = new ulong[fields.Count];
            var newValues = new ulong[fields.Count];
            for(var i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                oldValues[i] = field.Value;
                if((field.Mode & FieldMode.Write) != 0)
                {
                    field.Value = value >> field.Position;
                }
                newValues[i] = field.Value;
            }
            var newRegisterValue = GetStoredValue();
            for(var i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                if((field.Mode & FieldMode.Write) == 0)
                {
                    continue;
                }
                field.WriteCallback?.Invoke(oldValues[i], newValues[i]);
                if(oldValues[i] != newValues[i])
                {
                    field.ChangeCallback?.Invoke(oldValues[i], newValues[i]);
                }
            }
            writeCallback?.Invoke(oldRegisterValue, newRegisterValue);
        }

        /// <summary>
        /// The register as stored, without value providers: reading them could have side effects.
        /// </summary>
        private ulong GetStoredValue()
        {
            var result = resetValue & ~declaredBits;
            foreach(var field in fields)
            {
                result |= field.Value << field.Position;
            }
            return result;
        }

        private readonly List<RegisterField> fields = new List<RegisterField>();
        private readonly ulong resetValue;
        private ulong declaredBits;
        private Action<ulong, ulong> writeCallback;
    }

    /// <summary>
    /// A 32-bit register. The parent is taken for the host's call shape; these registers do not log.
    /// </summary>
    public sealed class DoubleWordRegister : PeripheralRegister
    {
        public DoubleWordRegister(IPeripheral parent, ulong resetValue = 0) : base(resetValue)
        {
        }

        public uint Read()
        {
            return (uint)ReadValue();
        }

        public void Write(long offset, uint value)
        {
            WriteValue(value);
        }
    }

    /// <summary>
    /// A 64-bit register. Read takes no parameters so it can serve as a Func&lt;ulong&gt;.
    /// </summary>
    public sealed class QuadWordRegister : PeripheralRegister
    {
        public QuadWordRegister(IPeripheral parent, ulong resetValue = 0) : base(resetValue)
        {
        }

        public ulong Read()
        {
            return ReadValue();
        }

        public void Write(long offset, ulong value)
        {
            WriteValue(value);
        }
    }
}
