// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Peripherals.Bus
{
    /// <summary>
    /// One mapping on the bus, as WhatIsAt returns it and Unregister takes it back.
    /// </summary>
    public sealed class BusRegistration
    {
        internal BusRegistration(IPeripheral peripheral, BusRangeRegistration registrationPoint)
        {
            Peripheral = peripheral;
            RegistrationPoint = registrationPoint;
        }

        public IPeripheral Peripheral { get; }
        public BusRangeRegistration RegistrationPoint { get; }
    }
}
