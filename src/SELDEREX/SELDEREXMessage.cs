// Frame layout (both directions, BLE 6e400002/6e400003 and serial alike):
//   [0]      0x5A start byte
//   [1]      MessageTypes code
//   [2]      channel 0-15, 0xFF = none (-1)
//   [3]      payload length N (0-255)
//   [4..4+N) payload
//   [4+N]    checksum: sum of bytes 1..3+N, low 8 bits
// Payloads: strings are UTF-8; ints (frequency, maxT, burst count, sMaxT) are 3 bytes big-endian;
// DEVICE_SET_STATE is 1 byte (0 idle, 1 BLE session, 2 serial session); DEVICE_SAVE_CSV_FILE is the
// ASCII line "name,odor,intensity,...". ODORANT_COMMANDS: [count], then per command
// [algorithm][intensity 0-255][name length][odor name UTF-8].
// The device answers every frame with one frame of the same type and channel (scent-name requests
// with CARTRIDGE_SCENT_NAME_RESPONSE) whose payload is the current value: the value read, the value
// now stored after a set, 1 byte battery 0-255, 1 byte state, or 1 byte status (0 = ok) for
// ODORANT_COMMANDS and DEVICE_SAVE_CSV_FILE. Replies may arrive split over several notifications.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Events;

namespace SELDEREX
{
    /// <summary>
    /// Builds outbound frames and reassembles inbound ones. ReceiveMessage must run on the main
    /// thread, since it raises Unity events.
    /// </summary>
    public static class SELDEREXMessage
    {
        public const byte FrameStart = 0x5A;
        public const byte NoChannel = 0xFF;
        private const int HeaderLength = 4;

        public static UnityEvent OnCSVCanUpload = new UnityEvent();
        public static UnityEvent<string, int> OnScentNameReceived = new UnityEvent<string, int>();

        private static readonly List<byte> _receiveBuffer = new List<byte>();

        public static byte[] CreateMessage(MessageTypes type, int tube, string str)
        {
            return CreateMessage(type, tube, string.IsNullOrEmpty(str) ? null : Encoding.UTF8.GetBytes(str));
        }

        public static byte[] CreateMessage(MessageTypes type, int tube, byte[] payload)
        {
            if (type == MessageTypes.ODORANT_COMMANDS && payload == null)
            {
                payload = BuildOdorantPayload();
            }

            payload = payload ?? Array.Empty<byte>();
            if (payload.Length > byte.MaxValue)
            {
                throw new ArgumentException($"{type} payload of {payload.Length} bytes exceeds {byte.MaxValue}.");
            }

            byte[] frame = new byte[HeaderLength + payload.Length + 1];
            frame[0] = FrameStart;
            frame[1] = (byte)type;
            frame[2] = tube < 0 ? NoChannel : (byte)tube;
            frame[3] = (byte)payload.Length;
            Buffer.BlockCopy(payload, 0, frame, HeaderLength, payload.Length);
            frame[frame.Length - 1] = Checksum(frame, frame.Length - 1);
            return frame;
        }

        /// <summary>
        /// Appends notification bytes and handles every complete frame. Bytes before a start byte
        /// and frames with a bad checksum are skipped.
        /// </summary>
        public static void ReceiveMessage(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            _receiveBuffer.AddRange(data);

            while (_receiveBuffer.Count > 0)
            {
                if (_receiveBuffer[0] != FrameStart)
                {
                    _receiveBuffer.RemoveAt(0);
                    continue;
                }

                if (_receiveBuffer.Count < HeaderLength)
                {
                    return;
                }

                int frameLength = HeaderLength + _receiveBuffer[3] + 1;
                if (_receiveBuffer.Count < frameLength)
                {
                    return;
                }

                byte[] frame = _receiveBuffer.GetRange(0, frameLength).ToArray();
                if (frame[frameLength - 1] != Checksum(frame, frameLength - 1))
                {
                    _receiveBuffer.RemoveAt(0);
                    continue;
                }

                _receiveBuffer.RemoveRange(0, frameLength);
                HandleFrame(frame);
            }
        }

        public static int GetChannel(byte[] frame)
        {
            return frame[2] == NoChannel ? -1 : frame[2];
        }

        public static byte[] GetPayload(byte[] frame)
        {
            byte[] payload = new byte[frame[3]];
            Buffer.BlockCopy(frame, HeaderLength, payload, 0, payload.Length);
            return payload;
        }

        /// <summary>
        /// The type code the device answers the given outbound frame with.
        /// </summary>
        internal static byte GetReplyType(byte[] frame)
        {
            return frame[1] == (byte)MessageTypes.CARTRIDGE_SCENT_NAME_REQUEST
                ? (byte)MessageTypes.CARTRIDGE_SCENT_NAME_RESPONSE
                : frame[1];
        }

        internal static void ClearReceiveBuffer()
        {
            _receiveBuffer.Clear();
        }

        private static void HandleFrame(byte[] frame)
        {
            MessageQueueManager.HandleResponse(frame);

            switch ((MessageTypes)frame[1])
            {
                case MessageTypes.CARTRIDGE_SCENT_NAME_RESPONSE:
                    OnScentNameReceived.Invoke(Encoding.UTF8.GetString(GetPayload(frame)), GetChannel(frame));
                    break;
                case MessageTypes.DEVICE_SAVE_CSV_FILE:
                    OnCSVCanUpload.Invoke();
                    break;
            }
        }

        private static byte[] BuildOdorantPayload()
        {
            List<byte> payload = new List<byte>();
            IReadOnlyList<OdorantCommand> commands = OdorantManager.instance != null
                ? OdorantManager.instance.Commands
                : Array.Empty<OdorantCommand>();

            payload.Add((byte)commands.Count);
            foreach (OdorantCommand command in commands)
            {
                byte[] name = Encoding.UTF8.GetBytes(command.odor.odorName ?? "");
                payload.Add((byte)command.algorithm);
                payload.Add(command.intensity);
                payload.Add((byte)name.Length);
                payload.AddRange(name);
            }

            return payload.ToArray();
        }

        private static byte Checksum(byte[] frame, int end)
        {
            int sum = 0;
            for (int i = 1; i < end; i++)
            {
                sum += frame[i];
            }

            return (byte)sum;
        }
    }
}
