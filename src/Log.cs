/*
 * Forwards info, warning and error messages to a BepInEx log source set through Init; messages
 * sent before Init are silently dropped.
 */
using BepInEx.Logging;

namespace MachinimaTools
{
    internal static class Log
    {
        private static ManualLogSource _log;

        public static void Init(ManualLogSource log) { _log = log; }

        public static void Info(string msg) => _log?.LogInfo(msg);
        public static void Warn(string msg) => _log?.LogWarning(msg);
        public static void Error(string msg) => _log?.LogError(msg);
    }
}
