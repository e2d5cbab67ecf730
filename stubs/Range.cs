// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

namespace Pelvito.Renode
{
    /// <summary>
    /// An address range. It sits in this namespace so code below it binds <c>Range</c> here and
    /// not to <see cref="System.Range"/>.
    /// </summary>
    public readonly struct Range : IEquatable<Range>
    {
        public Range(ulong start, ulong size)
        {
            StartAddress = start;
            Size = size;
        }

        /// <summary>
        /// Compares last addresses rather than ends, so a range reaching the top of the address
        /// space does not wrap. An empty range holds no address and so meets nothing.
        /// </summary>
        public bool Intersects(Range other)
        {
            return Size != 0 && other.Size != 0
                && StartAddress <= other.StartAddress + (other.Size - 1)
                && other.StartAddress <= StartAddress + (Size - 1);
        }

        public bool Equals(Range other)
        {
            return StartAddress == other.StartAddress && Size == other.Size;
        }

        public override bool Equals(object obj)
        {
            return obj is Range other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(StartAddress, Size);
        }

        public static bool operator ==(Range left, Range right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Range left, Range right)
        {
            return !left.Equals(right);
        }

        public ulong StartAddress { get; }
        public ulong Size { get; }
    }
}
