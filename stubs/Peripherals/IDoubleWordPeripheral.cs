// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Peripherals
{
    /// <summary>
    /// A register peripheral the bus reaches one 32-bit word at a time, at offsets from its start.
    /// </summary>
    public interface IDoubleWordPeripheral : IBusPeripheral
    {
        uint ReadDoubleWord(long offset);

        void WriteDoubleWord(long offset, uint value);
    }
}
