// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Core
{
    /// <summary>
    /// Marks an element the host may inspect. The stand-in inspects nothing.
    /// </summary>
    public interface IAnalyzable
    {
    }
}
