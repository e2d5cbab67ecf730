// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

using Pelvito.Renode.Peripherals.Bus;

namespace Pelvito.Renode.Peripherals.DMA
{
    /// <summary>
    /// Copies between bus addresses and local arrays in one go; addresses go through the bus.
    /// </summary>
    public class DmaEngine
    {
        public DmaEngine(SystemBus bus)
        {
            this.bus = bus;
        }

        /// <summary>
        /// Both callers increment both addresses, so a transfer is one contiguous run.
        /// </summary>
        public void IssueCopy(Request request)
        {
            var source = request.Source;
            var destination = request.Destination;
            if(source.Array != null && destination.Array != null)
            {
                Array.Copy(source.Array, source.StartIndex, destination.Array, destination.StartIndex, request.Size);
            }
            else if(source.Array != null)
            {
                bus.WriteBytes(source.Array, destination.Address, source.StartIndex, request.Size);
            }
            else if(destination.Array != null)
            {
                bus.ReadBytes(source.Address, request.Size, destination.Array, destination.StartIndex);
            }
            else
            {
                bus.WriteBytes(bus.ReadBytes(source.Address, request.Size), destination.Address);
            }
        }

        private readonly SystemBus bus;
    }
}
