// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

namespace Pelvito.Renode.Exceptions
{
    /// <summary>
    /// Thrown for a refused operation after which the emulation can go on.
    /// </summary>
    public class RecoverableException : Exception
    {
        public RecoverableException(string message) : base(message)
        {
        }
    }
}
