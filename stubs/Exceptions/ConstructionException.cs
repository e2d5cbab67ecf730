// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

namespace Pelvito.Renode.Exceptions
{
    /// <summary>
    /// Thrown when a peripheral refuses its construction parameters.
    /// </summary>
    public class ConstructionException : Exception
    {
        public ConstructionException(string message) : base(message)
        {
        }
    }
}
