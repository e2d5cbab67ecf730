// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

namespace Pelvito.Renode.Core.Structure.Registers
{
    /// <summary>
    /// Fluent field definitions. Each returns the register so definitions chain. Names are taken
    /// for the call shape only. Callbacks get (old value, new value).
    /// </summary>
    public static class RegisterExtensions
    {
        public static T WithValueField<T>(this T register, int position, int width, out IValueRegisterField field,
            FieldMode mode = FieldMode.Read | FieldMode.Write, Action<ulong, ulong> writeCallback = null,
            Action<ulong, ulong> changeCallback = null, Func<ulong, ulong> valueProviderCallback = null, string name = null)
            where T : PeripheralRegister
        {
            // No check is made for a field that overlaps another field or reaches past the
            // register's width. Renode's registers throw an ArgumentException in either case.
            field = register.AddField(new RegisterField(position, width, mode, writeCallback, changeCallback, valueProviderCallback));
            return register;
        }

        public static T WithValueField<T>(this T register, int position, int width,
            FieldMode mode = FieldMode.Read | FieldMode.Write, Action<ulong, ulong> writeCallback = null,
            Action<ulong, ulong> changeCallback = null, Func<ulong, ulong> valueProviderCallback = null, string name = null)
            where T : PeripheralRegister
        {
            return register.WithValueField(position, width, out _, mode, writeCallback, changeCallback, valueProviderCallback, name);
        }

        public static T WithFlag<T>(this T register, int position, out IFlagRegisterField field,
            FieldMode mode = FieldMode.Read | FieldMode.Write, Action<bool, bool> writeCallback = null,
            Action<bool, bool> changeCallback = null, Func<bool, bool> valueProviderCallback = null, string name = null)
            where T : PeripheralRegister
        {
            field = register.AddField(new RegisterField(position, 1, mode, ToValueCallback(writeCallback),
                ToValueCallback(changeCallback), ToValueProvider(valueProviderCallback)));
            return register;
        }

        public static T WithFlag<T>(this T register, int position,
            FieldMode mode = FieldMode.Read | FieldMode.Write, Action<bool, bool> writeCallback = null,
            Action<bool, bool> changeCallback = null, Func<bool, bool> valueProviderCallback = null, string name = null)
            where T : PeripheralRegister
        {
            return register.WithFlag(position, out _, mode, writeCallback, changeCallback, valueProviderCallback, name);
        }

        public static T WithEnumField<T, TEnum>(this T register, int position, int width, out IEnumRegisterField<TEnum> field,
            FieldMode mode = FieldMode.Read | FieldMode.Write, string name = null)
            where T : PeripheralRegister
            where TEnum : struct, Enum
        {
            field = register.AddField(new EnumRegisterField<TEnum>(position, width, mode));
            return register;
        }

        /// <summary>
        /// Bits the model leaves unimplemented: they read 0 and ignore writes.
        /// </summary>
        public static T WithTag<T>(this T register, string name, int position, int width) where T : PeripheralRegister
        {
            // Tags are not checked against fields or other tags here, unlike Renode, which refuses
            // overlapping ranges when a register is defined.
            register.AddUnusedBits(position, width);
            return register;
        }

        public static T WithTaggedFlag<T>(this T register, string name, int position) where T : PeripheralRegister
        {
            register.AddUnusedBits(position, 1);
            return register;
        }

        public static T WithReservedBits<T>(this T register, int position, int width) where T : PeripheralRegister
        {
            register.AddUnusedBits(position, width);
            return register;
        }

        /// <summary>
        /// Runs after the field callbacks of every write, with the old and new register value.
        /// </summary>
        public static T WithWriteCallback<T>(this T register, Action<ulong, ulong> callback) where T : PeripheralRegister
        {
            register.AddWriteCallback(callback);
            return register;
        }

        private static Action<ulong, ulong> ToValueCallback(Action<bool, bool> callback)
        {
            return callback == null ? null : (oldValue, newValue) => callback(oldValue != 0, newValue != 0);
        }

        private static Func<ulong, ulong> ToValueProvider(Func<bool, bool> provider)
        {
            return provider == null ? null : value => provider(value != 0) ? 1UL : 0UL;
        }
    }
}
