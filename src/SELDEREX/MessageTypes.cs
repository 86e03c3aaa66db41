namespace SELDEREX
{
    /// <summary>
    /// Frame type codes (byte 1 of every frame). A reply carries the code of its request, except
    /// CARTRIDGE_SCENT_NAME_REQUEST, which is answered with CARTRIDGE_SCENT_NAME_RESPONSE.
    /// 100 is reserved for the app's local status markers.
    /// </summary>
    public enum MessageTypes : byte
    {
        DEVICE_SET_STATE = 1,
        DEVICE_STATE_REQUEST = 2,
        DEVICE_FIRMWARE_VERSION_REQUEST = 3,
        DEVICE_SERIAL_REQUEST = 4,
        DEVICE_SET_SERIAL = 5,
        DEVICE_VERSION_REQUEST = 6,
        DEVICE_SET_VERSION = 7,
        CARTRIDGE_SERIAL_REQUEST = 8,
        CARTRIDGE_SET_SERIAL = 9,
        CARTRIDGE_FILL_DATE_REQUEST = 10,
        CARTRIDGE_SET_FILL_DATE = 11,
        CARTRIDGE_SET_SCENT_PACK_NAME = 12,
        DEVICE_BATTERY_LEVEL_REQUEST = 13,
        CARTRIDGE_SCENT_NAME_REQUEST = 14,
        CARTRIDGE_SCENT_NAME_RESPONSE = 15,
        CARTRIDGE_SET_SCENT_NAME = 16,
        ION_FREQUENCY_REQUEST = 17,
        ION_SET_FREQUENCY = 18,
        ION_SET_TMAXT = 19,
        ION_SET_BURST_COUNT = 20,
        ION_SET_SMAXT = 21,
        ODORANT_COMMANDS = 22,
        DEVICE_SAVE_CSV_FILE = 23
    }
}
