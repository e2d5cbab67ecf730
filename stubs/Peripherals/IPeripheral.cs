// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using Pelvito.Renode.Core;

namespace Pelvito.Renode.Peripherals
{
    /// <summary>
    /// Anything the machine resets.
    /// </summary>
    public interface IPeripheral : IEmulationElement
    {
        void Reset();
    }
}
