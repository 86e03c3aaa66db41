/*
 * Decodes SMP response packets into a return code and an error text, plus the received offset for
 * image uploads. Both public parsers go through Decode, which checks the 8-byte header, reads the
 * payload length and decodes that many bytes as a CBOR map. Any failure there gives -1 with a
 * message. ReadReturnCode and ReadError then read the map, and ReadError falls back to the return
 * code.
 */
using System;
using PeterO.Cbor;

namespace SELDEREX
{
    /// <summary>
    /// Reads MCUmgr (SMP) responses: the CBOR map after the 8-byte header. A missing or unreadable
    /// response gives returnCode -1.
    /// </summary>
    public static class CBORReader
    {
        private const int SmpHeaderLength = 8;

        public static (int returnCode, int receivedBytes, string errorMsg) ParseImageUploadResponse(byte[] smpPacket)
        {
            CBORObject map = Decode(smpPacket, out string error);
            if (map == null)
            {
                return (-1, 0, error);
            }

            // A response without "off" reports 0 received bytes.
            int off = map.ContainsKey("off") ? map["off"].AsInt32Value() : 0;
            return (ReadReturnCode(map), off, ReadError(map));
        }

        public static (int returnCode, string errorMsg) ParseSimpleResponse(byte[] smpPacket)
        {
            CBORObject map = Decode(smpPacket, out string error);
            if (map == null)
            {
                return (-1, error);
            }

            return (ReadReturnCode(map), ReadError(map));
        }

        private static CBORObject Decode(byte[] smpPacket, out string error)
        {
            error = null;
            if (smpPacket == null || smpPacket.Length < SmpHeaderLength)
            {
                error = "No SMP response.";
                return null;
            }

            // Bytes 2 and 3 hold the payload length, big-endian; e.g. 0x00 0x2A means 42 bytes
            // follow the header. Extra trailing bytes are ignored.
            int length = (smpPacket[2] << 8) | smpPacket[3];
            if (smpPacket.Length < SmpHeaderLength + length)
            {
                error = "Truncated SMP response.";
                return null;
            }

            try
            {
                // Only the declared length is decoded. A valid non-map value falls through to the
                // error below.
                CBORObject map = CBORObject.DecodeFromBytes(smpPacket.AsSpan(SmpHeaderLength, length).ToArray());
                if (map.Type == CBORType.Map)
                {
                    return map;
                }

                error = "SMP response is not a CBOR map.";
            }
            catch (CBORException e)
            {
                error = "Bad CBOR in SMP response: " + e.Message;
            }

            return null;
        }

        /// <summary>
        /// "rc" (SMP v1) or "err": {group, rc} (SMP v2); 0 when neither is present.
        /// </summary>
        private static int ReadReturnCode(CBORObject map)
        {
            if (map.ContainsKey("rc"))
            {
                return map["rc"].AsInt32Value();
            }

            // The v1 "rc" wins when both forms are present.
            if (map.ContainsKey("err") && map["err"].ContainsKey("rc"))
            {
                return map["err"]["rc"].AsInt32Value();
            }

            return 0;
        }

        private static string ReadError(CBORObject map)
        {
            if (map.ContainsKey("rsn"))
            {
                return map["rsn"].AsString();
            }

            if (map.ContainsKey("err"))
            {
                return "SMP error " + map["err"].ToString();
            }

            // Without "rsn" or "err", a nonzero rc still yields a message, while zero gives null.
            int rc = ReadReturnCode(map);
            return rc != 0 ? "SMP error rc=" + rc : null;
        }
    }
}
