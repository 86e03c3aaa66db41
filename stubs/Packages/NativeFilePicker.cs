// Stand-in for the NativeFilePicker plug-in (not the real package): on this desktop host permission is always granted and file types are extensions.
public static class NativeFilePicker
{
    public enum Permission
    {
        Denied = 0,
        Granted = 1,
        ShouldAsk = 2
    }

    public static Permission CheckPermission(bool readPermissionOnly = false) => Permission.Granted;

    public static string ConvertExtensionToFileType(string extension) => extension;
}

namespace NativeFilePickerNamespace
{
    internal static class NativeFilePickerHost
    {
    }
}
