// Stand-in for the desktop Companion app's WebSocket bridge (not the real app): holds the BLE link to an ION (an IonDeviceModel) and relays GATT as JSON on loopback.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IonSimulator
{
    /// <summary>
    /// Serves ws://127.0.0.1:PORT/. The Companion keeps every notification of its ION on, so a new client
    /// gets "hello" (device name and id), then the current ready, error and battery values. Requests
    /// gatt.write / gatt.read / gatt.subscribe carry an id and get gatt.write.result, gatt.read.result or
    /// "error"; the device's output goes out as gatt.notification. Writes to the SMP characteristic go to an
    /// SmpServer, whose replies go out as its notifications. Characteristics are taken in full or
    /// short form and reported in the 8-digit short form; payloads are base64.
    /// </summary>
    public sealed class CompanionBridgeServer : IDisposable
    {
        public const string PortSetting = "SELDEREX_COMPANION_BRIDGE_PORT";
        private const string WriteChar = "6e400002";
        private const string SmpChar = "da2e7828";

        private static readonly (string Uuid, IonOutputKind Kind)[] Notified =
        {
            ("6e400003", IonOutputKind.Response), ("6e400005", IonOutputKind.Ready),
            ("6e400006", IonOutputKind.Errors), ("00002a19", IonOutputKind.Battery)
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<WebSocket> _sessions = new List<WebSocket>();
        private readonly System.Diagnostics.Stopwatch _sinceTick = System.Diagnostics.Stopwatch.StartNew();
        private readonly Timer _clock;

        /// <summary>Listens on the port (0 = a free one) until disposed.</summary>
        public CompanionBridgeServer(IonDeviceModel device, int port = 0)
        {
            Device = device;
            Port = port > 0 ? port : FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            _ = AcceptAsync();
            _clock = new Timer(_ => Forward(d => d.Advance((float)_sinceTick.Elapsed.TotalSeconds), restartClock: true), null, 50, 50);
        }

        public IonDeviceModel Device { get; }
        public SmpServer Smp { get; } = new SmpServer();
        public int Port { get; }
        public string Url => $"ws://127.0.0.1:{Port}";

        /// <summary>When set, a client must send "Authorization: Bearer TOKEN".</summary>
        public string PairingToken { get; set; }

        /// <summary>The BLE identifier the Companion reports (as the BLE stand-in makes it from the name).</summary>
        public string DeviceId => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Device.Name))).ToString().ToUpperInvariant();

        /// <summary>
        /// Starts a bridge to a new device on the port in SELDEREX_COMPANION_BRIDGE_PORT (null when unset). Its socket
        /// runs in real time, so from then on each frame of the player also lasts its FrameTime in real time.
        /// </summary>
        public static CompanionBridgeServer StartFromSetting()
        {
            string port = Environment.GetEnvironmentVariable(PortSetting);
            if (string.IsNullOrEmpty(port))
            {
                return null;
            }

            System.Diagnostics.Stopwatch frame = System.Diagnostics.Stopwatch.StartNew();
            UnityEngine.StandInRunner.Current.Add(() =>
            {
                Thread.Sleep(Math.Max(0, (int)(UnityEngine.Player.FrameTime * 1000 - frame.ElapsedMilliseconds)));
                frame.Restart();
                return false;
            });
            return new CompanionBridgeServer(new IonDeviceModel(), int.Parse(port));
        }

        /// <summary>Changes the device and sends what it reports, e.g. Notify(d => d.SetBattery(40)).</summary>
        public void Notify(Func<IonDeviceModel, IonOutput> change) => Forward(d => new List<IonOutput> { change(d) });

        /// <summary>The bridge goes away: listener closed, every client dropped without a close handshake.</summary>
        public void Dispose()
        {
            _clock.Dispose();
            _listener.Close();
            lock (Device)
            {
                _sessions.ForEach(s => s.Abort());
                _sessions.Clear();
            }
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }

                _ = ServeAsync(context);
            }
        }

        private async Task ServeAsync(HttpListenerContext context)
        {
            string token = PairingToken;
            if (!context.Request.IsWebSocketRequest || (!string.IsNullOrEmpty(token) && context.Request.Headers["Authorization"] != "Bearer " + token))
            {
                context.Response.StatusCode = context.Request.IsWebSocketRequest ? 401 : 400;
                context.Response.Close();
                return;
            }

            WebSocket socket = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
            lock (Device)
            {
                _sessions.Add(socket);
                Send(socket, new JObject { ["type"] = "hello", ["deviceName"] = Device.Name, ["deviceId"] = DeviceId });
                foreach (IonOutputKind kind in new[] { IonOutputKind.Ready, IonOutputKind.Errors, IonOutputKind.Battery })
                {
                    Send(socket, Notification(Device.Status(kind)));
                }
            }

            try
            {
                JObject request;
                while ((request = await ReceiveAsync(socket).ConfigureAwait(false)) != null)
                {
                    lock (Device)
                    {
                        Handle(socket, request);
                    }
                }
            }
            catch (Exception)
            {
            }

            lock (Device)
            {
                _sessions.Remove(socket);
            }

            socket.Dispose();
        }

        private void Handle(WebSocket socket, JObject request)
        {
            int id = (int?)request["id"] ?? 0;
            string characteristic = (string)request["characteristic"];
            string shortUuid = Short(characteristic);
            IonOutputKind kind = Notified.FirstOrDefault(n => n.Uuid == shortUuid).Kind;
            bool notifies = Notified.Any(n => n.Uuid == shortUuid);
            switch ((string)request["type"])
            {
                case "gatt.write":
                    bool writable = shortUuid == WriteChar || shortUuid == SmpChar;
                    Send(socket, new JObject { ["type"] = "gatt.write.result", ["id"] = id, ["ok"] = writable, ["error"] = writable ? null : "Characteristic is not writable: " + characteristic });
                    if (shortUuid == SmpChar)
                    {
                        // The Companion links the ION again after its reset, so the app's session stays.
                        Smp.Receive(Convert.FromBase64String((string)request["payload"]), reply => _sessions.ForEach(s => Send(s, new JObject
                        {
                            ["type"] = "gatt.notification", ["characteristic"] = SmpChar, ["payload"] = Convert.ToBase64String(reply)
                        })), () => { });
                    }
                    else if (writable)
                    {
                        int played = Device.PlayedOdors.Count;
                        Device.Receive(Convert.FromBase64String((string)request["payload"])).ForEach(Broadcast);
                        foreach (var (odor, intensity) in Device.PlayedOdors.Skip(played))
                        {
                            UnityEngine.Debug.Log($"[Companion bridge: {Device.Name}] plays {odor} at intensity {intensity}");
                        }
                    }

                    break;
                case "gatt.read":
                    bool readable = notifies && kind != IonOutputKind.Response;
                    Send(socket, new JObject
                    {
                        ["type"] = "gatt.read.result", ["id"] = id, ["ok"] = readable, ["characteristic"] = characteristic,
                        ["payload"] = readable ? Convert.ToBase64String(Device.Status(kind).Data) : null,
                        ["error"] = readable ? null : "Characteristic is not readable: " + characteristic
                    });
                    break;
                case "gatt.subscribe":
                    // Notifications of the ION's characteristics are already on.
                    if (!notifies && shortUuid != SmpChar)
                    {
                        Send(socket, new JObject { ["type"] = "error", ["id"] = id, ["error"] = "No notifications on " + characteristic });
                    }

                    break;
                default:
                    Send(socket, new JObject { ["type"] = "error", ["id"] = id, ["error"] = "Unknown message type " + request["type"] });
                    break;
            }
        }

        private void Forward(Func<IonDeviceModel, List<IonOutput>> step, bool restartClock = false)
        {
            lock (Device)
            {
                step(Device).ForEach(Broadcast);
                if (restartClock)
                {
                    _sinceTick.Restart();
                }
            }
        }

        private void Broadcast(IonOutput output) => _sessions.ForEach(s => Send(s, Notification(output)));

        private static JObject Notification(IonOutput output) => new JObject
        {
            ["type"] = "gatt.notification",
            ["characteristic"] = Notified.First(n => n.Kind == output.Kind).Uuid,
            ["payload"] = Convert.ToBase64String(output.Data)
        };

        /// <summary>"6E400002-B5A3-...", "6e400002" and "2A19" become 6e400002 and 00002a19.</summary>
        private static string Short(string uuid)
        {
            string hex = (uuid ?? "").Replace("-", "").ToLowerInvariant();
            hex = hex.Length == 4 ? "0000" + hex : hex;
            return hex.Length >= 8 ? hex.Substring(0, 8) : hex;
        }

        /// <summary>Sent under the device lock, so messages keep their order; a dead client is left to its receive loop.</summary>
        private static void Send(WebSocket socket, JObject message)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
                socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
        }

        private static async Task<JObject> ReceiveAsync(WebSocket socket)
        {
            byte[] buffer = new byte[8192];
            List<byte> text = new List<byte>();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }

                text.AddRange(buffer.Take(result.Count));
            }
            while (!result.EndOfMessage);

            return JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
        }
    }
}
