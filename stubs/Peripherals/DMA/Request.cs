// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Peripherals.DMA
{
    /// <summary>
    /// A copy of Size bytes from Source to Destination. Transfer widths and increments are taken
    /// for the call shape: the stand-in always copies one contiguous run.
    /// </summary>
    public class Request
    {
        public Request(Place source, Place destination, int size, TransferType readTransferType, TransferType writeTransferType,
            bool incrementReadAddress = true, bool incrementWriteAddress = true)
        {
            Source = source;
            Destination = destination;
            Size = size;
        }

        public override string ToString()
        {
            return $"{Source} -> {Destination}, {Size} bytes";
        }

        internal Place Source { get; }
        internal Place Destination { get; }
        internal int Size { get; }
    }
}
