/*
 * Names the link in use: none, native BLE, serial, or the Companion WebSocket bridge.
 */
namespace SELDEREX
{
    public enum SELDEREXConnectionTransportMode
    {
        None,
        NativeBle,
        Serial,
        CompanionWebSocket
    }
}
