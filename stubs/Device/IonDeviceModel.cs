// Stand-in for the ION device's firmware (not the real firmware): decodes the app's frames, keeps the device state and answers, with no transport of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IonSimulator
{
    /// <summary>What the device sends: a response frame, a ready state (0 busy, 1 ready), its error codes or its battery percent.</summary>
    public enum IonOutputKind
    {
        Response,
        Ready,
        Errors,
        Battery
    }

    public readonly struct IonOutput
    {
        public IonOutput(IonOutputKind kind, byte[] data)
        {
            Kind = kind;
            Data = data;
        }

        public IonOutputKind Kind { get; }
        public byte[] Data { get; }
    }

    /// <summary>
    /// Frames: 0x5A, type, channel (0xFF none), payload length, payload, checksum (low byte of the sum of
    /// type..payload). Each frame gets one reply frame of its type (a scent-name request gets a scent-name
    /// response) carrying the current value, framed by busy and ready states. A sleeping device (error
    /// code 2) only takes DEVICE_SET_STATE, which wakes it.
    /// </summary>
    public sealed class IonDeviceModel
    {
        public const byte SetState = 1, StateRequest = 2, FirmwareVersionRequest = 3, SerialRequest = 4, SetSerial = 5,
            VersionRequest = 6, SetVersion = 7, CartridgeSerialRequest = 8, SetCartridgeSerial = 9, FillDateRequest = 10,
            SetFillDate = 11, SetScentPackName = 12, BatteryRequest = 13, ScentNameRequest = 14, ScentNameResponse = 15,
            SetScentName = 16, FrequencyRequest = 17, SetFrequency = 18, SetTMaxT = 19, SetBurstCount = 20, SetSMaxT = 21,
            OdorantCommands = 22, SaveCsvFile = 23;

        public const byte NoCartridgeError = 1, SleepError = 2;
        public const int Channels = 16;

        private readonly List<byte> _buffer = new List<byte>();
        private readonly List<(float Due, IonOutput Output)> _later = new List<(float, IonOutput)>();
        private float _clock;

        public string Name = "ION-0001";
        public string FirmwareVersion = "2.4.1";
        public string DeviceSerial = "SN-0001";
        public string DeviceVersion = "ION-2";
        public string CartridgeSerial = "CART-0001";
        public string CartridgeFillDate = "2026-01-15";
        public string ScentPackName = "Explorer Pack";
        public byte State;
        public int BatteryPercent = 87;
        public List<byte> Errors = new List<byte>();
        public string[] ChannelNames =
        {
            "Lavender", "Citrus", "Pine", "Ocean", "Vanilla", "Smoke", "Rose", "Mint",
            "Coffee", "Rain", "Leather", "Cedar", "Jasmine", "Apple", "Grass", "Musk"
        };
        public int[] Frequencies = Enumerable.Repeat(108000, Channels).ToArray();
        public int[] TMaxT = new int[Channels], BurstCounts = new int[Channels], SMaxT = new int[Channels];

        /// <summary>Seconds the device stays busy playing an odor command.</summary>
        public float OdorPlaySeconds = 1f;

        /// <summary>Every well-formed frame received, in order.</summary>
        public readonly List<byte[]> Received = new List<byte[]>();
        public readonly List<(string Odor, byte Intensity)> PlayedOdors = new List<(string, byte)>();
        public readonly List<string> SavedCsv = new List<string>();

        public bool Sleeping => Errors.Contains(SleepError);

        /// <summary>Takes bytes as they arrive (frames may be split or joined) and returns what the device sends at once.</summary>
        public List<IonOutput> Receive(byte[] data)
        {
            List<IonOutput> outputs = new List<IonOutput>();
            _buffer.AddRange(data);
            while (_buffer.Count > 0)
            {
                if (_buffer[0] != 0x5A)
                {
                    _buffer.RemoveAt(0);
                    continue;
                }

                if (_buffer.Count < 5 || _buffer.Count < 5 + _buffer[3])
                {
                    break;
                }

                byte[] frame = _buffer.GetRange(0, 5 + _buffer[3]).ToArray();
                if (Checksum(frame) != frame[frame.Length - 1])
                {
                    _buffer.RemoveAt(0);
                    continue;
                }

                _buffer.RemoveRange(0, frame.Length);
                Received.Add(frame);
                Handle(frame, outputs);
            }

            return outputs;
        }

        /// <summary>Moves the device clock on and returns the outputs that came due (ready after an odor plays).</summary>
        public List<IonOutput> Advance(float seconds)
        {
            _clock += seconds;
            List<IonOutput> due = _later.Where(l => l.Due <= _clock).Select(l => l.Output).ToList();
            _later.RemoveAll(l => l.Due <= _clock);
            return due;
        }

        public IonOutput SetBattery(int percent)
        {
            BatteryPercent = Math.Clamp(percent, 0, 100);
            return Status(IonOutputKind.Battery);
        }

        public IonOutput SetErrors(params byte[] codes)
        {
            Errors = codes.ToList();
            return Status(IonOutputKind.Errors);
        }

        /// <summary>The current ready state, error codes or battery percent, as sent when the app subscribes.</summary>
        public IonOutput Status(IonOutputKind kind)
        {
            switch (kind)
            {
                case IonOutputKind.Ready:
                    return new IonOutput(kind, new[] { (byte)(_later.Count == 0 ? 1 : 0) });
                case IonOutputKind.Errors:
                    return new IonOutput(kind, Errors.ToArray());
                default:
                    return new IonOutput(kind, new[] { (byte)BatteryPercent });
            }
        }

        /// <summary>A reply frame built as the firmware builds it.</summary>
        public static byte[] Frame(byte type, int channel, byte[] payload)
        {
            byte[] frame = new byte[5 + payload.Length];
            frame[0] = 0x5A;
            frame[1] = type;
            frame[2] = channel < 0 ? (byte)0xFF : (byte)channel;
            frame[3] = (byte)payload.Length;
            payload.CopyTo(frame, 4);
            frame[frame.Length - 1] = Checksum(frame);
            return frame;
        }

        private void Handle(byte[] frame, List<IonOutput> outputs)
        {
            byte type = frame[1];
            int channel = frame[2] == 0xFF ? -1 : frame[2];
            byte[] payload = frame.Skip(4).Take(frame[3]).ToArray();
            string text = Encoding.UTF8.GetString(payload);
            bool hasChannel = channel >= 0 && channel < Channels;
            if (Sleeping && type != SetState)
            {
                return;
            }

            outputs.Add(new IonOutput(IonOutputKind.Ready, new byte[] { 0 }));
            float busySeconds = 0f;
            byte[] reply;
            switch (type)
            {
                case SetState:
                    State = payload.Length > 0 ? payload[0] : (byte)0;
                    if (State != 0 && Sleeping)
                    {
                        Errors.Remove(SleepError);
                        outputs.Add(Status(IonOutputKind.Errors));
                    }

                    reply = new[] { State };
                    break;
                case StateRequest:
                    reply = new[] { State };
                    break;
                case BatteryRequest:
                    reply = new[] { (byte)Math.Round(BatteryPercent * 255 / 100.0) };
                    break;
                case FirmwareVersionRequest:
                    reply = Utf8(FirmwareVersion);
                    break;
                case SerialRequest:
                    reply = Utf8(DeviceSerial);
                    break;
                case SetSerial:
                    reply = Utf8(DeviceSerial = text);
                    break;
                case VersionRequest:
                    reply = Utf8(DeviceVersion);
                    break;
                case SetVersion:
                    reply = Utf8(DeviceVersion = text);
                    break;
                case CartridgeSerialRequest:
                    reply = Utf8(CartridgeSerial);
                    break;
                case SetCartridgeSerial:
                    reply = Utf8(CartridgeSerial = text);
                    break;
                case FillDateRequest:
                    reply = Utf8(CartridgeFillDate);
                    break;
                case SetFillDate:
                    reply = Utf8(CartridgeFillDate = text);
                    break;
                case SetScentPackName:
                    reply = Utf8(ScentPackName = text);
                    break;
                case ScentNameRequest:
                    type = ScentNameResponse;
                    reply = hasChannel ? Utf8(ChannelNames[channel]) : Array.Empty<byte>();
                    break;
                case SetScentName:
                    reply = hasChannel ? Utf8(ChannelNames[channel] = text) : Array.Empty<byte>();
                    break;
                case FrequencyRequest:
                case SetFrequency:
                case SetTMaxT:
                case SetBurstCount:
                case SetSMaxT:
                    reply = hasChannel ? ChannelInt(type, channel, payload) : Array.Empty<byte>();
                    break;
                case OdorantCommands:
                    reply = new[] { PlayOdors(payload) };
                    busySeconds = reply[0] == 0 ? OdorPlaySeconds : 0f;
                    break;
                case SaveCsvFile:
                    SavedCsv.Add(Encoding.ASCII.GetString(payload));
                    string[] csv = SavedCsv.Last().Split(',');
                    UnityEngine.Debug.Log($"[{Name}] stores {csv[0]}: "
                        + string.Join(", ", Enumerable.Range(0, csv.Length / 2).Select(i => csv[2 * i + 1] + " " + csv[2 * i + 2])));
                    reply = new byte[] { 0 };
                    break;
                default:
                    reply = Array.Empty<byte>();
                    break;
            }

            outputs.Add(new IonOutput(IonOutputKind.Response, Frame(type, channel, reply)));
            IonOutput ready = new IonOutput(IonOutputKind.Ready, new byte[] { 1 });
            if (busySeconds > 0f)
            {
                _later.Add((_clock + busySeconds, ready));
            }
            else
            {
                outputs.Add(ready);
            }
        }

        /// <summary>A frequency, maxT, burst count or sMaxT: a set (3 bytes big-endian) stores it; both answer the stored value.</summary>
        private byte[] ChannelInt(byte type, int channel, byte[] payload)
        {
            int[] values = type == SetTMaxT ? TMaxT : type == SetBurstCount ? BurstCounts : type == SetSMaxT ? SMaxT : Frequencies;
            if (type != FrequencyRequest && payload.Length == 3)
            {
                values[channel] = (payload[0] << 16) | (payload[1] << 8) | payload[2];
            }

            int v = values[channel];
            return new[] { (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        /// <summary>[count], then per command [algorithm][intensity][name length][name]; 0 = played, 1 = malformed.</summary>
        private byte PlayOdors(byte[] payload)
        {
            List<(string, byte)> commands = new List<(string, byte)>();
            int at = 1;
            for (int i = 0; i < (payload.Length > 0 ? payload[0] : 0); i++)
            {
                if (at + 3 > payload.Length || at + 3 + payload[at + 2] > payload.Length)
                {
                    return 1;
                }

                commands.Add((Encoding.UTF8.GetString(payload, at + 3, payload[at + 2]), payload[at + 1]));
                at += 3 + payload[at + 2];
            }

            PlayedOdors.AddRange(commands);
            return commands.Count > 0 ? (byte)0 : (byte)1;
        }

        private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text ?? "");

        private static byte Checksum(byte[] frame)
        {
            int sum = 0;
            for (int i = 1; i < frame.Length - 1; i++)
            {
                sum += frame[i];
            }

            return (byte)sum;
        }
    }
}
