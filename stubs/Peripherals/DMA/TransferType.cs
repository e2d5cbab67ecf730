// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Peripherals.DMA
{
    /// <summary>
    /// The access width of a transfer, in bytes.
    /// </summary>
    public enum TransferType
    {
        Byte = 1,
        DoubleWord = 4
    }
}
