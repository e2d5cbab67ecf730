// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

namespace Pelvito.Renode.Utilities
{
    /// <summary>
    /// Reads bit fields least significant bit first: stream bit 0 is bit 0 of byte 0, and the
    /// first bit read becomes bit 0 of the value. Reading past the end throws
    /// ArgumentOutOfRangeException, which decoders treat as a truncated stream.
    /// </summary>
    public class BitStreamReader
    {
        public BitStreamReader(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public uint ReadAsUInt32(uint bits)
        {
            return (uint)Read(bits);
        }

        public byte ReadAsByte(uint bits)
        {
            return (byte)Read(bits);
        }

        public ulong ReadAsUInt64(uint bits)
        {
            return Read(bits);
        }

        public bool ReadAsBool()
        {
            return Read(1) != 0;
        }

        /// <summary>
        /// Skips to the next multiple of bits from the stream start, for example the next 128-bit
        /// boundary between weight streams.
        /// </summary>
        public void AlignTo(uint bits)
        {
            var remainder = position % bits;
            if(remainder != 0)
            {
                position += bits - remainder;
            }
        }

        private ulong Read(uint bits)
        {
            if(position + bits > (ulong)buffer.Length * 8)
            {
                throw new ArgumentOutOfRangeException(nameof(bits), $"Reading {bits} bits at bit {position} runs past the {buffer.Length}-byte stream");
            }
            var result = 0UL;
            var done = 0;
            while(done < bits)
            {
                var bitInByte = (int)(position % 8);
                var count = Math.Min(8 - bitInByte, (int)bits - done);
                var chunk = (ulong)((buffer[position / 8] >> bitInByte) & ((1 << count) - 1));
                result |= chunk << done;
                done += count;
                position += (ulong)count;
            }
            return result;
        }

        private readonly byte[] buffer;
        private ulong position;
    }
}
