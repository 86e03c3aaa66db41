namespace SELDEREX
{
    /// <summary>
    /// A device found by a scan; nativeDeviceRef is the transport's own object.
    /// </summary>
    public class CrossPlatformDevice
    {
        public string deviceName;
        public string deviceId;
        public int? signalStrength;
        public object nativeDeviceRef;
    }
}
