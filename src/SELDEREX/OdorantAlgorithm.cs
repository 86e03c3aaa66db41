namespace SELDEREX
{
    /// <summary>
    /// How the device mixes an odor's formula (byte in the ODORANT_COMMANDS payload).
    /// </summary>
    public enum OdorantAlgorithm : byte
    {
        AVERAGE = 0
    }
}
