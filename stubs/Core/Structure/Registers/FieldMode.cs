// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

namespace Pelvito.Renode.Core.Structure.Registers
{
    /// <summary>
    /// Whether software can read a field, write it, or both.
    /// </summary>
    [Flags]
    public enum FieldMode
    {
        Read = 1,
        Write = 2
    }
}
