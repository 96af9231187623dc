using System;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    /// <summary>
    /// The mod's lines in the BepInEx log. Before Init nothing is written.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _source;
        private static Func<bool> _debugOn;

        public static void Init(ManualLogSource source, Func<bool> debugOn)
        {
            _source = source;
            _debugOn = debugOn;
        }

        public static void Info(string message) => _source?.LogInfo(message);
        public static void Warning(string message) => _source?.LogWarning(message);
        public static void Error(string message) => _source?.LogError(message);

        /// <summary>Written only while General.DebugLogging is on.</summary>
        public static void Debug(string message)
        {
            if (_source != null && _debugOn != null && _debugOn())
            {
                _source.LogDebug(message);
            }
        }
    }
}
