// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
namespace Pelvito.Renode.Logging
{
    /// <summary>
    /// Ordered by severity, so a level passes the threshold when it is not below it.
    /// </summary>
    public enum LogLevel
    {
        Noisy,
        Debug,
        Warning,
        Error
    }
}
