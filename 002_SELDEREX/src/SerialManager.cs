using System;
using UnityEngine;

namespace SELDEREX
{
    /// <summary>
    /// USB-serial transport to the device (115200 baud).
    /// </summary>
    public class SerialManager : MonoBehaviour
    {
        public ConnectionManager ConnectionManagerRef { get; set; }

        public bool IsConnected { get; private set; }
        public string ActivePort { get; private set; }
        public string LastAutoConnectFailureReason { get; private set; } = "";

        public bool DebugLogging { get; set; }
        public bool RawBufferLogging { get; set; }
        public bool RawFileLogging { get; set; }

        public bool HeartbeatWatchdogEnabled { get; set; }
        public int HeartbeatStartupGraceMs { get; set; }
        public int HeartbeatTimeoutMs { get; set; }

        public bool AutoConnect(int baudRate, bool probeAllPorts)
        {
            throw new NotImplementedException("serial transport: issue 11");
        }

        public bool Connect(string portName, int baudRate)
        {
            throw new NotImplementedException("serial transport: issue 11");
        }

        public bool SendRaw(byte[] packet)
        {
            throw new NotImplementedException("serial transport: issue 11");
        }

        public string[] GetAvailablePorts()
        {
            throw new NotImplementedException("serial transport: issue 11");
        }

        public string[] GetAvailableSupportedPorts()
        {
            throw new NotImplementedException("serial transport: issue 11");
        }

        /// <summary>
        /// ConnectionManager calls this on every disconnect; with no port open there is nothing to
        /// close.
        /// </summary>
        public void Disconnect()
        {
            if (IsConnected)
            {
                throw new NotImplementedException("serial transport: issue 11");
            }
        }
    }
}
