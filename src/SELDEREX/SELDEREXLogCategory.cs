/*
 * Bit flags, so several categories can be enabled together; All combines all five.
 */
using System;

namespace SELDEREX
{
    [Flags]
    public enum SELDEREXLogCategory
    {
        None = 0,
        General = 1,
        Connection = 2,
        BLE = 4,
        Serial = 8,
        Messages = 16,
        All = General | Connection | BLE | Serial | Messages
    }
}
