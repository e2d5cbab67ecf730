// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

namespace Pelvito.Migrant
{
    /// <summary>
    /// Marks a field as left out of saved state. Nothing is saved in the stand-in, so it is only a marker.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TransientAttribute : Attribute
    {
    }
}
