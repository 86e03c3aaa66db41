/*
 * Measures, per command id, the real time from the end of a dispatch to the device's busy report.
 * BeginCommand advances the id, and MarkPluginDispatchEnd stamps the time once per id.
 * MarkNotReadyReceived logs the gap for the matching id, then clears the stamp, so each dispatch
 * is logged at most once.
 */
using UnityEngine;

namespace SELDEREX.Helper
{
    /// <summary>
    /// Logs (verbose) how long after its dispatch the device reported busy for an odor command.
    /// </summary>
    public static class OdorLatencyMetrics
    {
        private static int _currentCommandId;
        /// <summary>
        /// Starting at -1 lets id 0 be stamped on its first call.
        /// </summary>
        private static int _dispatchedCommandId = -1;
        private static float _dispatchEndRealtime;

        internal static void BeginCommand()
        {
            _currentCommandId++;
        }

        public static int GetCurrentCommandId()
        {
            return _currentCommandId;
        }

        public static void MarkPluginDispatchEnd(int commandId)
        {
            // A repeat call for the same id keeps the first timestamp.
            if (commandId == _dispatchedCommandId)
            {
                return;
            }

            _dispatchedCommandId = commandId;
            _dispatchEndRealtime = Time.realtimeSinceStartup;
        }

        public static void MarkNotReadyReceived(int commandId)
        {
            // -1 marks a stamp already used; other ids are ignored.
            if (commandId != _dispatchedCommandId || _dispatchEndRealtime < 0f)
            {
                return;
            }

            // E.g. a dispatch ending at 10.200 s and a busy report at 10.245 s give 45 ms.
            float ms = (Time.realtimeSinceStartup - _dispatchEndRealtime) * 1000f;
            SELDEREXLog.Verbose(SELDEREXLogCategory.Messages, $"Odor command {commandId}: device busy {ms:F0} ms after dispatch.", null);
            _dispatchEndRealtime = -1f;
        }
    }
}
