/*
 * A byte-sized device state; no member has the value 2.
 */
namespace SELDEREX.API
{
    public enum DeviceState : byte
    {
        UNKNOWN = 0,
        BLE_STATE = 1,
        SERIAL_STATE = 3
    }
}
