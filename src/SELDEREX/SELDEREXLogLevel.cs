namespace SELDEREX
{
    /// <summary>
    /// Most detailed level let through; each level includes those above it.
    /// </summary>
    public enum SELDEREXLogLevel
    {
        None,
        Error,
        Warning,
        Info,
        Verbose
    }
}
