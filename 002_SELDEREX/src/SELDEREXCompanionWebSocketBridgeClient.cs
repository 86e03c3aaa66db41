using System;

namespace SELDEREX
{
    /// <summary>
    /// WebSocket client of the desktop Companion app, which owns the BLE link and relays GATT
    /// writes, reads, subscriptions and notifications.
    /// </summary>
    public class SELDEREXCompanionWebSocketBridgeClient : IDisposable
    {
        public event Action Connected;
        public event Action<string> ConnectionFailed;
        public event Action<string> Closed;
        public event Action<string, byte[]> NotificationReceived;
        public event Action<int, bool, string> WriteResultReceived;
        public event Action<int, bool, string, byte[], string> ReadResultReceived;
        public event Action<int, string> ErrorReceived;

        public bool IsConnected { get; private set; }
        public bool IsConnecting { get; private set; }
        public string DeviceName { get; private set; }
        public string DeviceId { get; private set; }

        /// <summary>
        /// ConnectionManager tries the bridge on every BLE start; until the client exists the
        /// attempt is reported as failed.
        /// </summary>
        public void Connect(string url, string pairingToken, float timeoutSeconds)
        {
            ConnectionFailed?.Invoke("Companion WebSocket bridge is not implemented yet (issue 12).");
        }

        /// <summary>
        /// Called whenever a native path takes over; with no socket open there is nothing to close.
        /// </summary>
        public void Disconnect()
        {
            if (IsConnected || IsConnecting)
            {
                throw new NotImplementedException("companion bridge: issue 12");
            }
        }

        public bool SendGattWrite(string characteristicUuid, byte[] data)
        {
            throw new NotImplementedException("companion bridge: issue 12");
        }

        public bool SendGattRead(string characteristicUuid)
        {
            throw new NotImplementedException("companion bridge: issue 12");
        }

        public bool SendGattSubscribe(string characteristicUuid, bool flag)
        {
            throw new NotImplementedException("companion bridge: issue 12");
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
