using System.Collections.Generic;

namespace Pelvito.Peripherals.Tests
{
    /// <summary>
    /// Packs bit fields least significant bit first, the order the NPU streams are read in: stream
    /// bit 0 is bit 0 of byte 0, and bit 0 of a value is written first.
    /// </summary>
    internal sealed class BitWriter
    {
        /// <summary>
        /// Appends the low bits of value. Zero bits append nothing.
        /// </summary>
        public void Write(ulong value, int bits)
        {
            for(var bit = 0; bit < bits; bit++)
            {
                if(length % 8 == 0)
                {
                    bytes.Add(0);
                }
                if(((value >> bit) & 1) != 0)
                {
                    bytes[length / 8] |= (byte)(1 << (length % 8));
                }
                length++;
            }
        }

        /// <summary>
        /// Pads with zero bits up to the next multiple of bits from the stream start.
        /// </summary>
        public void AlignTo(int bits)
        {
            while(length % bits != 0)
            {
                Write(0, 1);
            }
        }

        public byte[] ToArray()
        {
            return bytes.ToArray();
        }

        private readonly List<byte> bytes = new List<byte>();
        private int length;
    }
}
