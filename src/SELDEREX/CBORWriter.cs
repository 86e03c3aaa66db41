using PeterO.Cbor;

namespace SELDEREX
{
    /// <summary>
    /// CBOR bodies of the MCUmgr (SMP) requests used for firmware updates.
    /// </summary>
    public static class CBORWriter
    {
        /// <summary>
        /// Image upload chunk: {image, off, data}, plus {len, sha} on the first chunk only.
        /// </summary>
        public static byte[] BuildImageUploadRequest(int offset, byte[] data, int totalLen, byte[] sha256, int imageNum, bool isFirstChunk)
        {
            CBORObject request = CBORObject.NewMap()
                .Add("image", imageNum)
                .Add("off", offset)
                .Add("data", data);

            if (isFirstChunk)
            {
                request.Add("len", totalLen);
                if (sha256 != null)
                {
                    request.Add("sha", sha256);
                }
            }

            return request.EncodeToBytes();
        }

        public static byte[] BuildImageConfirmRequest(byte[] hash)
        {
            return CBORObject.NewMap().Add("hash", hash).Add("confirm", true).EncodeToBytes();
        }

        public static byte[] BuildImageConfirmFalseRequest(byte[] hash)
        {
            return CBORObject.NewMap().Add("hash", hash).Add("confirm", false).EncodeToBytes();
        }

        public static byte[] BuildResetRequest()
        {
            return CBORObject.NewMap().EncodeToBytes();
        }
    }
}
