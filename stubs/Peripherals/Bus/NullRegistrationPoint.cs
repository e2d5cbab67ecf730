// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Peripherals.Bus
{
    /// <summary>
    /// Registers a peripheral with the bus, so the machine resets it, without giving it an address.
    /// </summary>
    public sealed class NullRegistrationPoint
    {
        private NullRegistrationPoint()
        {
        }

        public static NullRegistrationPoint Instance { get; } = new NullRegistrationPoint();
    }
}
