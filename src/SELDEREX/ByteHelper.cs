/*
 * Packs an int into three big-endian bytes and back.
 */
namespace SELDEREX
{
    public static class ByteHelper
    {
        /// <summary>
        /// Low 24 bits, big-endian.
        /// </summary>
        public static byte[] ConvertIntTo3Bytes(int value)
        {
            return new byte[] { (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static int Convert3BytesToInt(byte[] bytes)
        {
            // The bytes are read as unsigned, so -1 packed comes back as 16777215.
            return (bytes[0] << 16) | (bytes[1] << 8) | bytes[2];
        }
    }
}
