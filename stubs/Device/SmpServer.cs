// Stand-in for the ION firmware's MCUmgr SMP server (not the real firmware): SMP v1 header and CBOR body, image state, upload, test/confirm and reset.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace IonSimulator
{
    /// <summary>
    /// Slot 0 holds the running image, slot 1 takes uploads. A slot's hash is the MCUboot image hash
    /// (SHA-256 of header, image and protected TLVs), as img_mgmt reports it.
    /// </summary>
    public sealed class SmpServer
    {
        private const int EInval = 3, ENoEnt = 5, ENotSup = 8;
        private const uint ImageMagic = 0x96f3b83d;

        public byte[] Slot0 = MakeImage(2, 4, 1, new byte[256]);
        public byte[] Slot1;
        public bool Slot0Confirmed = true, Slot1Pending, Slot1Permanent;
        public int Resets;
        /// <summary>Silent answers no request (a hung server); of an upload chunk's data only the first ChunkLimit bytes are taken.</summary>
        public bool Silent;
        public int ChunkLimit = int.MaxValue;
        private byte[] _upload;
        private int _uploadOff;

        /// <summary>An MCUboot image: 32-byte header (magic, sizes, version), then the body.</summary>
        public static byte[] MakeImage(byte major, byte minor, ushort revision, byte[] body)
        {
            byte[] image = new byte[32 + body.Length];
            BitConverter.GetBytes(ImageMagic).CopyTo(image, 0);
            BitConverter.GetBytes((ushort)32).CopyTo(image, 8);
            BitConverter.GetBytes(body.Length).CopyTo(image, 12);
            image[20] = major;
            image[21] = minor;
            BitConverter.GetBytes(revision).CopyTo(image, 22);
            body.CopyTo(image, 32);
            return image;
        }

        public static byte[] ImageHash(byte[] image)
        {
            int length = BitConverter.ToUInt16(image, 8) + BitConverter.ToInt32(image, 12) + BitConverter.ToUInt16(image, 10);
            // The hash is computed here from the header, body and protected TLVs, while img_mgmt
            // reports the SHA-256 stored in the image's TLV area, which MakeImage never writes.
            return SHA256.HashData(image.AsSpan(0, Math.Min(length, image.Length)));
        }

        /// <summary>One SMP request written by the central; the response goes to notify, and a reset reboots (drops the link) a frame later.</summary>
        public void Receive(byte[] packet, Action<byte[]> notify, Action reboot)
        {
            if (packet.Length < 8 || Silent)
            {
                return;
            }

            int op = packet[0] & 7, group = packet[4] << 8 | packet[5], id = packet[7];
            Dictionary<string, object> request = null;
            try
            {
                int at = 8;
                request = Read(packet, ref at) as Dictionary<string, object>;
            }
            catch (IndexOutOfRangeException)
            {
            }

            Dictionary<string, object> response = request == null ? Error(EInval)
                : group == 1 && id == 0 && op == 0 ? ImageState()
                : group == 1 && id == 0 && op == 2 ? SetState(request)
                : group == 1 && id == 1 && op == 2 ? Upload(request)
                : group == 0 && id == 5 && op == 2 ? new Dictionary<string, object>()
                : Error(ENotSup);

            List<byte> body = new List<byte>();
            Write(body, response);
            byte[] header = { (byte)(packet[0] & 0xF8 | op + 1), 0, (byte)(body.Count >> 8), (byte)body.Count, packet[4], packet[5], packet[6], packet[7] };
            notify(header.Concat(body).ToArray());
            if (group == 0 && id == 5 && op == 2)
            {
                Resets++;
                // Only a pending slot 1 is swapped in on reset. MCUboot in swap mode also swaps an
                // unconfirmed test image back out on the next reset, but this stub leaves it
                // running.
                if (Slot1Pending)
                {
                    // MCUboot swaps an image marked for test into slot 0 and boots it; it stays unconfirmed unless made permanent.
                    (Slot0, Slot1) = (Slot1, Slot0);
                    Slot0Confirmed = Slot1Permanent;
                    Slot1Pending = Slot1Permanent = false;
                }

                StandInRunner.Current.Post(reboot);
            }
        }

        private static Dictionary<string, object> Error(int rc) => new Dictionary<string, object> { ["rc"] = rc };

        private Dictionary<string, object> ImageState()
        {
            List<object> images = new List<object> { Entry(0, Slot0, false, Slot0Confirmed, true, false) };
            if (Slot1 != null)
            {
                images.Add(Entry(1, Slot1, Slot1Pending, false, false, Slot1Permanent));
            }

            return new Dictionary<string, object> { ["images"] = images.ToArray(), ["splitStatus"] = 0 };
        }

        private static Dictionary<string, object> Entry(int slot, byte[] image, bool pending, bool confirmed, bool active, bool permanent)
        {
            return new Dictionary<string, object>
            {
                ["slot"] = slot, ["version"] = $"{image[20]}.{image[21]}.{BitConverter.ToUInt16(image, 22)}", ["hash"] = ImageHash(image),
                ["bootable"] = true, ["pending"] = pending, ["confirmed"] = confirmed, ["active"] = active, ["permanent"] = permanent
            };
        }

        /// <summary>{hash, confirm}: confirm:false marks that image for a test boot, confirm:true makes it permanent (or confirms the running one).</summary>
        private Dictionary<string, object> SetState(Dictionary<string, object> request)
        {
            bool confirm = request.GetValueOrDefault("confirm") is bool c && c;
            byte[] hash = request.GetValueOrDefault("hash") as byte[];
            if (hash == null ? confirm : hash.SequenceEqual(ImageHash(Slot0)))
            {
                Slot0Confirmed |= confirm;
            }
            else if (hash != null && Slot1 != null && hash.SequenceEqual(ImageHash(Slot1)))
            {
                Slot1Pending = true;
                Slot1Permanent = confirm;
            }
            else
            {
                return Error(hash == null ? EInval : ENoEnt);
            }

            return ImageState();
        }

        /// <summary>{off, data}, with len on the first chunk; a chunk at another offset than the next one gets that offset back.</summary>
        private Dictionary<string, object> Upload(Dictionary<string, object> request)
        {
            if (!(request.GetValueOrDefault("off") is long off) || !(request.GetValueOrDefault("data") is byte[] data))
            {
                return Error(EInval);
            }

            if (off == 0)
            {
                // Any "sha" field on the first chunk is ignored here. img_mgmt uses that field to
                // recognise an upload already under way and resume it at the current offset.
                if (!(request.GetValueOrDefault("len") is long len) || data.Length < 32 || BitConverter.ToUInt32(data, 0) != ImageMagic)
                {
                    return Error(EInval);
                }

                _upload = new byte[len];
                _uploadOff = 0;
                Slot1 = null;
                Slot1Pending = Slot1Permanent = false;
            }
            else if (_upload == null || off != _uploadOff)
            {
                return new Dictionary<string, object> { ["rc"] = 0, ["off"] = _uploadOff };
            }

            data = data.Take(ChunkLimit).ToArray();
            if (off + data.Length > _upload.Length)
            {
                return Error(EInval);
            }

            data.CopyTo(_upload, _uploadOff);
            _uploadOff += data.Length;
            if (_uploadOff == _upload.Length)
            {
                Slot1 = _upload;
                Debug.Log($"[SMP] Image of {_upload.Length} bytes received in slot 1.");
            }

            return new Dictionary<string, object> { ["rc"] = 0, ["off"] = _uploadOff };
        }

        private static object Read(byte[] b, ref int at)
        {
            int major = b[at] >> 5, info = b[at++] & 31;
            long n = info < 24 ? info : 0;
            for (int i = info < 24 ? 0 : 1 << (info - 24); i > 0; i--)
            {
                n = n << 8 | b[at++];
            }

            switch (major)
            {
                case 0:
                    return n;
                case 1:
                    return -1 - n;
                case 2:
                case 3:
                    byte[] bytes = b.AsSpan(at, (int)n).ToArray();
                    at += (int)n;
                    return major == 2 ? bytes : Encoding.UTF8.GetString(bytes);
                case 4:
                    object[] items = new object[n];
                    for (int i = 0; i < n; i++)
                    {
                        items[i] = Read(b, ref at);
                    }

                    return items;
                case 5:
                    Dictionary<string, object> map = new Dictionary<string, object>();
                    for (int i = 0; i < n; i++)
                    {
                        map[Read(b, ref at).ToString()] = Read(b, ref at);
                    }

                    return map;
                default:
                    return n == 21 ? true : n == 20 ? false : null;
            }
        }

        private static void Write(List<byte> o, object value)
        {
            switch (value)
            {
                case bool flag:
                    o.Add((byte)(flag ? 0xF5 : 0xF4));
                    break;
                case int number:
                    Head(o, 0, number);
                    break;
                case byte[] bytes:
                    Head(o, 2, bytes.Length);
                    o.AddRange(bytes);
                    break;
                case string text:
                    byte[] utf8 = Encoding.UTF8.GetBytes(text);
                    Head(o, 3, utf8.Length);
                    o.AddRange(utf8);
                    break;
                case object[] items:
                    Head(o, 4, items.Length);
                    Array.ForEach(items, item => Write(o, item));
                    break;
                case Dictionary<string, object> map:
                    Head(o, 5, map.Count);
                    foreach (KeyValuePair<string, object> pair in map)
                    {
                        Write(o, pair.Key);
                        Write(o, pair.Value);
                    }

                    break;
            }
        }

        private static void Head(List<byte> o, int major, int n)
        {
            int size = n < 24 ? 0 : n < 256 ? 1 : n < 65536 ? 2 : 4;
            o.Add((byte)(major << 5 | (size == 0 ? n : size == 4 ? 26 : 23 + size)));
            for (int i = size - 1; i >= 0; i--)
            {
                o.Add((byte)(n >> (8 * i)));
            }
        }
    }
}
