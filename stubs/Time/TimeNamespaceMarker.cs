// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Time
{
    /// <summary>
    /// Keeps this namespace present: AndesLocalMemory imports it though it uses nothing from it.
    /// </summary>
    internal static class TimeNamespaceMarker
    {
    }
}
