// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System.Numerics;

namespace Pelvito.Renode.Utilities
{
    /// <summary>
    /// Bit-field helpers for decoding register and command words.
    /// </summary>
    public static class BitHelper
    {
        public static uint GetValue(uint value, int offset, int size)
        {
            var shifted = value >> offset;
            return size >= 32 ? shifted : shifted & ((1u << size) - 1);
        }

        /// <summary>
        /// A ushort argument picks this overload, since ushort converts exactly. The int result
        /// lets callers assign it to int without a cast.
        /// </summary>
        public static int GetValue(ushort value, int offset, int size)
        {
            return (int)GetValue((uint)value, offset, size);
        }

        /// <summary>
        /// Index i holds bit i.
        /// </summary>
        public static bool[] GetBits(uint value)
        {
            var bits = new bool[32];
            for(var i = 0; i < bits.Length; i++)
            {
                bits[i] = ((value >> i) & 1) != 0;
            }
            return bits;
        }

        public static bool IsBitSet(uint value, byte bit)
        {
            return ((value >> bit) & 1) != 0;
        }

        /// <summary>
        /// Copies bit size-1 into all higher bits, so a size-bit two's complement value keeps its sign.
        /// </summary>
        public static ulong SignExtend(ulong value, int size)
        {
            var shift = 64 - size;
            return (ulong)((long)(value << shift) >> shift);
        }

        /// <summary>
        /// The index of the highest set bit, or -1 for 0.
        /// </summary>
        public static int GetMostSignificantSetBitIndex(ulong value)
        {
            return 63 - BitOperations.LeadingZeroCount(value);
        }
    }
}
