// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

using Pelvito.Renode.Peripherals.Bus;

namespace Pelvito.Renode.Core
{
    /// <summary>
    /// What a peripheral sees of the machine it belongs to.
    /// </summary>
    public interface IMachine
    {
        /// <summary>
        /// Keeps the machine paused until the result is disposed, so a mapping can be swapped safely.
        /// </summary>
        IDisposable ObtainPausedState(bool internalPause);

        SystemBus SystemBus { get; }
    }
}
