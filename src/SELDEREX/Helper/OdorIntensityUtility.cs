using UnityEngine;

namespace SELDEREX.Helper
{
    public static class OdorIntensityUtility
    {
        /// <summary>
        /// A value already on the 0-255 scale, rounded and clamped to a byte.
        /// </summary>
        public static byte ByteScaleFloatToByte(float value)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(value), 0, 255);
        }

        public static byte NormalizedToByte(float value)
        {
            return ByteScaleFloatToByte(value * 255f);
        }
    }
}
