// Stand-in for the host emulation framework, not the framework itself: only what the
// peripherals in src/ use.
using System;

using Pelvito.Renode.Core;

namespace Pelvito.Renode.Logging
{
    /// <summary>
    /// Writes log lines to standard error as "LEVEL TypeName: message".
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Checks the threshold before formatting, since debug calls sit on hot paths. Interpolated
        /// messages come with no arguments and are printed as they are, braces included.
        /// </summary>
        public static void Log(this IEmulationElement element, LogLevel level, string message, params object[] args)
        {
            if(level < MinimumLevel)
            {
                return;
            }
            var text = args == null || args.Length == 0 ? message : string.Format(message, args);
            Console.Error.WriteLine("{0} {1}: {2}", level.ToString().ToUpperInvariant(), element.GetType().Name, text);
        }

        public static void NoisyLog(this IEmulationElement element, string message, params object[] args)
        {
            element.Log(LogLevel.Noisy, message, args);
        }

        public static void DebugLog(this IEmulationElement element, string message, params object[] args)
        {
            element.Log(LogLevel.Debug, message, args);
        }

        public static void WarningLog(this IEmulationElement element, string message, params object[] args)
        {
            element.Log(LogLevel.Warning, message, args);
        }

        public static void ErrorLog(this IEmulationElement element, string message, params object[] args)
        {
            element.Log(LogLevel.Error, message, args);
        }

        public static LogLevel MinimumLevel { get; set; } = LogLevel.Warning;
    }
}
