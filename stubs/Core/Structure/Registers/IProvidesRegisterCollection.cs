// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Core.Structure.Registers
{
    /// <summary>
    /// Lets the Define extensions find where a peripheral keeps its registers.
    /// </summary>
    public interface IProvidesRegisterCollection<T>
    {
        T RegistersCollection { get; }
    }
}
