// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

namespace Pelvito.Renode.Core
{
    /// <summary>
    /// Returned where the host would hold a state until disposal and the stand-in has none to hold.
    /// </summary>
    internal sealed class EmptyDisposable : IDisposable
    {
        public void Dispose()
        {
        }

        public static EmptyDisposable Instance { get; } = new EmptyDisposable();
    }
}
