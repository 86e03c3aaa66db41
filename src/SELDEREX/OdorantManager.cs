/*
 * Keeps odor commands in a scene-wide instance until an ODORANT_COMMANDS frame is built from them.
 * Each added command also starts a latency measurement.
 */
using System.Collections.Generic;
using SELDEREX.Helper;
using UnityEngine;

namespace SELDEREX
{
    /// <summary>
    /// Holds the odor commands that the next ODORANT_COMMANDS frame carries.
    /// </summary>
    public class OdorantManager : MonoBehaviour
    {
        public static OdorantManager instance;

        private readonly List<OdorantCommand> _commands = new List<OdorantCommand>();

        internal IReadOnlyList<OdorantCommand> Commands => _commands;

        private void Awake()
        {
            // The most recently awakened instance replaces any earlier one.
            instance = this;
        }

        public void AddCommand(OdorantCommand command)
        {
            _commands.Add(command);
            OdorLatencyMetrics.BeginCommand();
        }

        public void ClearCommands()
        {
            // The list is not emptied when a frame is built from it, so commands stay until this
            // is called.
            _commands.Clear();
        }
    }
}
