/*
 * Says whether Bluetooth LE can be used and, if not, why.
 */
namespace SELDEREX
{
    public enum SELDEREXBleAvailabilityState
    {
        Unknown,
        Available,
        Unsupported,
        Unauthorized,
        PoweredOff,
        Resetting
    }
}
