// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

using Pelvito.Renode.Peripherals.Bus;

namespace Pelvito.Renode.Core
{
    /// <summary>
    /// A machine with one system bus and no CPU thread, so it never runs on its own.
    /// </summary>
    public class Machine : IMachine
    {
        public Machine()
        {
            SystemBus = new SystemBus(this);
        }

        /// <summary>
        /// Nothing runs in the stand-in, so there is nothing to pause.
        /// </summary>
        public IDisposable ObtainPausedState(bool internalPause)
        {
            return EmptyDisposable.Instance;
        }

        /// <summary>
        /// Resets every peripheral the bus knows. It walks a snapshot because a reset may re-map
        /// the bus.
        /// </summary>
        public void Reset()
        {
            foreach(var peripheral in SystemBus.GetKnownPeripherals())
            {
                peripheral.Reset();
            }
        }

        public SystemBus SystemBus { get; }
    }
}
