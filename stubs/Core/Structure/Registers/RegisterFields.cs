// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

namespace Pelvito.Renode.Core.Structure.Registers
{
    /// <summary>
    /// A multi-bit field. Setting Value from code stores it without calling any callback.
    /// </summary>
    public interface IValueRegisterField
    {
        ulong Value { get; set; }
    }

    /// <summary>
    /// A one-bit field. Setting Value from code stores it without calling any callback.
    /// </summary>
    public interface IFlagRegisterField
    {
        bool Value { get; set; }
    }

    /// <summary>
    /// A field read as an enum. Setting Value from code stores it without calling any callback.
    /// </summary>
    public interface IEnumRegisterField<TEnum>
    {
        TEnum Value { get; set; }
    }

    /// <summary>
    /// One field of a register. Flags are one-bit fields, so one type serves both interfaces.
    /// </summary>
    internal class RegisterField : IValueRegisterField, IFlagRegisterField
    {
        public RegisterField(int position, int width, FieldMode mode, Action<ulong, ulong> writeCallback,
            Action<ulong, ulong> changeCallback, Func<ulong, ulong> valueProviderCallback)
        {
            Position = position;
            Mask = width >= 64 ? ulong.MaxValue : (1UL << width) - 1;
            Mode = mode;
            WriteCallback = writeCallback;
            ChangeCallback = changeCallback;
            ValueProviderCallback = valueProviderCallback;
        }

        /// <summary>
        /// Masked on store, so a field never holds bits beyond its width.
        /// </summary>
        public ulong Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value & Mask;
            }
        }

        bool IFlagRegisterField.Value
        {
            get
            {
                return value != 0;
            }
            set
            {
                Value = value ? 1UL : 0UL;
            }
        }

        public int Position { get; }
        public ulong Mask { get; }
        public FieldMode Mode { get; }
        public Action<ulong, ulong> WriteCallback { get; }
        public Action<ulong, ulong> ChangeCallback { get; }
        public Func<ulong, ulong> ValueProviderCallback { get; }

        private ulong value;
    }

    /// <summary>
    /// Stores the raw bits like any field and converts them to and from the enum on access.
    /// </summary>
    internal sealed class EnumRegisterField<TEnum> : RegisterField, IEnumRegisterField<TEnum>
        where TEnum : struct, Enum
    {
        public EnumRegisterField(int position, int width, FieldMode mode)
            : base(position, width, mode, null, null, null)
        {
        }

        TEnum IEnumRegisterField<TEnum>.Value
        {
            get
            {
                return (TEnum)Enum.ToObject(typeof(TEnum), Value);
            }
            set
            {
                Value = unchecked((ulong)Convert.ToInt64(value));
            }
        }
    }
}
