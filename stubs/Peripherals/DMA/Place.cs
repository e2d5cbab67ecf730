// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Peripherals.DMA
{
    /// <summary>
    /// One end of a transfer: a bus address, or a position in a local array such as an internal
    /// buffer. A class, so callers can return null for "no valid place".
    /// </summary>
    public class Place
    {
        public Place(ulong address)
        {
            Address = address;
        }

        public Place(byte[] array, int startIndex)
        {
            Array = array;
            StartIndex = startIndex;
        }

        public override string ToString()
        {
            return Array == null ? $"0x{Address:X}" : $"array[{StartIndex}]";
        }

        internal ulong Address { get; }
        internal byte[] Array { get; }
        internal int StartIndex { get; }
    }
}
