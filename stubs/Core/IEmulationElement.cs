// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Core
{
    /// <summary>
    /// Anything that can log: the logging extensions hang off this.
    /// </summary>
    public interface IEmulationElement
    {
    }
}
