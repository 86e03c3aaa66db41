namespace SELDEREX
{
    /// <summary>
    /// Second byte of the local marker packets {100, status} that the manufacturing screens queue.
    /// </summary>
    public enum MFG_Status : byte
    {
        LOADING_COMPLETE = 1,
        SEND_COMPLETE_SET_GENERAL = 2,
        LOADING_COMPLETE_FREQUENCY = 3,
        SEND_COMPLETE_UPDATE_FREQS = 4
    }
}
