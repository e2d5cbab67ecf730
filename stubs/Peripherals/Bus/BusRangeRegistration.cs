// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Peripherals.Bus
{
    /// <summary>
    /// Maps a bus range onto a peripheral starting at Offset within it, so a window can show a
    /// slice of a larger memory.
    /// </summary>
    public sealed class BusRangeRegistration
    {
        public BusRangeRegistration(ulong address, ulong size, ulong offset = 0)
        {
            Range = new Range(address, size);
            Offset = offset;
        }

        public Range Range { get; }
        public ulong Offset { get; }
    }
}
