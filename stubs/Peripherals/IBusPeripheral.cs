// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Peripherals
{
    /// <summary>
    /// A peripheral that can be mapped on the bus, over this many bytes.
    /// </summary>
    public interface IBusPeripheral : IPeripheral
    {
        long Size { get; }
    }
}
