// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Core
{
    /// <summary>
    /// An interrupt line: it only remembers its level, for whoever polls it.
    /// </summary>
    public class GPIO
    {
        public void Set(bool value = true)
        {
            IsSet = value;
        }

        public bool IsSet { get; private set; }
    }
}
