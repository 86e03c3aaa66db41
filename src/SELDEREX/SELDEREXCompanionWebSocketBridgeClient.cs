/*
 * Connects to the desktop bridge over a WebSocket, sends GATT requests as JSON and turns its
 * replies into C# events. Connect starts RunAsync without awaiting it: RunAsync connects, waits
 * for the hello, then loops over incoming messages. Each result goes back through Post, which
 * drops it once _socket has changed, so callbacks from an old socket never fire. Outgoing messages
 * are chained on _sendTail so they go out in call order. Disconnect, whether called directly or
 * from RunAsync's final step, resets the flags that the next Connect checks.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELDEREX.Helper;

namespace SELDEREX
{
    /// <summary>
    /// WebSocket client of the desktop Companion app, which owns the BLE link and relays GATT
    /// writes, reads, subscriptions and notifications as JSON text messages (payloads in base64).
    /// Events are raised on the main thread through MainThreadDispatcher.
    /// </summary>
    public class SELDEREXCompanionWebSocketBridgeClient : IDisposable
    {
        public event Action Connected;
        public event Action<string> ConnectionFailed;
        public event Action<string> Closed;
        public event Action<string, byte[]> NotificationReceived;
        /// <summary>
        /// Arguments are request id, success flag and error text.
        /// </summary>
        public event Action<int, bool, string> WriteResultReceived;
        /// <summary>
        /// Arguments are request id, success flag, characteristic, decoded payload and error text.
        /// </summary>
        public event Action<int, bool, string, byte[], string> ReadResultReceived;
        public event Action<int, string> ErrorReceived;

        public bool IsConnected { get; private set; }
        public bool IsConnecting { get; private set; }
        public string DeviceName { get; private set; }
        public string DeviceId { get; private set; }

        private ClientWebSocket _socket;
        private CancellationTokenSource _cancel;
        /// <summary>
        /// Last send in the chain; each new send waits for it, starting from an already completed
        /// task.
        /// </summary>
        private Task _sendTail = Task.CompletedTask;
        /// <summary>
        /// Incremented before use, so the first message gets id 1; it is not reset on reconnect.
        /// </summary>
        private int _nextRequestId;

        /// <summary>
        /// Opens the socket and waits for the bridge's "hello" naming its connected device; both
        /// must happen within the timeout. Then Connected is raised, otherwise ConnectionFailed.
        /// </summary>
        public void Connect(string url, string pairingToken, float timeoutSeconds)
        {
            // A second Connect while one is running or open is ignored, not queued.
            if (IsConnected || IsConnecting)
            {
                return;
            }

            ClientWebSocket socket = new ClientWebSocket();
            if (!string.IsNullOrWhiteSpace(pairingToken))
            {
                // A blank token sends no Authorization header at all.
                socket.Options.SetRequestHeader("Authorization", "Bearer " + pairingToken);
            }

            _socket = socket;
            _cancel = new CancellationTokenSource();
            IsConnecting = true;
            // The returned task is discarded; RunAsync reports its outcome only through events.
            _ = RunAsync(socket, _cancel.Token, url, timeoutSeconds);
        }

        /// <summary>
        /// Closes the socket without raising Closed: the caller tears its session down itself.
        /// </summary>
        public void Disconnect()
        {
            // Clearing _socket first makes Post drop any callback still queued for this socket.
            ClientWebSocket socket = _socket;
            _socket = null;
            IsConnected = false;
            IsConnecting = false;
            if (socket == null)
            {
                // A repeated call only resets the flags.
                return;
            }

            // Cancel ends RunAsync's pending connect or receive; Abort closes without the close
            // handshake.
            _cancel.Cancel();
            socket.Abort();
            socket.Dispose();
        }

        public bool SendGattWrite(string characteristicUuid, byte[] data)
        {
            // Null data is sent as an empty payload.
            return Send(new JObject { ["type"] = "gatt.write", ["characteristic"] = characteristicUuid, ["payload"] = Convert.ToBase64String(data ?? Array.Empty<byte>()) });
        }

        public bool SendGattRead(string characteristicUuid)
        {
            return Send(new JObject { ["type"] = "gatt.read", ["characteristic"] = characteristicUuid });
        }

        public bool SendGattSubscribe(string characteristicUuid, bool indicate)
        {
            return Send(new JObject { ["type"] = "gatt.subscribe", ["characteristic"] = characteristicUuid, ["indicate"] = indicate });
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Gives the message the next request id and queues it behind earlier sends, since a
        /// WebSocket carries one send at a time. A failed send surfaces as Closed from the receive loop.
        /// </summary>
        private bool Send(JObject message)
        {
            ClientWebSocket socket = _socket;
            if (!IsConnected || socket == null || socket.State != WebSocketState.Open)
            {
                return false;
            }

            message["id"] = ++_nextRequestId;
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            _sendTail = SendAfterAsync(_sendTail, socket, bytes);
            return true;
        }

        private static async Task SendAfterAsync(Task previous, ClientWebSocket socket, byte[] bytes)
        {
            // Waits for the previous send; a failed one never faults the chain, because each link
            // catches its own exceptions.
            await previous.ConfigureAwait(false);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        private async Task RunAsync(ClientWebSocket socket, CancellationToken cancel, string url, float timeoutSeconds)
        {
            string reason;
            try
            {
                JObject hello;
                // Linked to the cancel token, so a Disconnect also ends the connect and hello
                // waits.
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                    try
                    {
                        // Only a cancellation from the timeout becomes a TimeoutException; one
                        // from Disconnect passes on to the outer catch.
                        await socket.ConnectAsync(new Uri(url), timeout.Token).ConfigureAwait(false);
                        hello = await ReceiveAsync(socket, timeout.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    {
                        // For example, timeoutSeconds 2.5 gives "did not answer within 2.5 s."
                        throw new TimeoutException($"Companion bridge did not answer within {timeoutSeconds:0.##} s.");
                    }
                }

                // A close before any message gives a null hello; a first message of another type
                // is rejected too.
                if (hello == null || (string)hello["type"] != "hello")
                {
                    throw new WebSocketException("Companion bridge did not send hello.");
                }

                // The flags change on the main thread, right before Connected is raised.
                Post(socket, () =>
                {
                    DeviceName = (string)hello["deviceName"];
                    DeviceId = (string)hello["deviceId"];
                    IsConnecting = false;
                    IsConnected = true;
                    Connected?.Invoke();
                });

                JObject message;
                // Uses the outer token with no timeout; ends when ReceiveAsync returns null on a
                // close frame, or by exception.
                while ((message = await ReceiveAsync(socket, cancel).ConfigureAwait(false)) != null)
                {
                    // A fresh local per pass, so each posted lambda keeps its own message instead
                    // of the reassigned loop variable.
                    JObject received = message;
                    Post(socket, () => Dispatch(received));
                }

                reason = "Companion bridge closed the connection.";
            }
            catch (Exception e)
            {
                // Any failure, including bad JSON or cancellation by Disconnect, becomes the
                // reason text.
                reason = e.Message;
            }

            // After a deliberate Disconnect, _socket no longer matches, so Post drops this and
            // neither event is raised.
            Post(socket, () =>
            {
                // IsConnected tells whether the hello step succeeded: failures before it raise
                // ConnectionFailed, failures after it raise Closed.
                bool wasConnected = IsConnected;
                Disconnect();
                if (wasConnected)
                {
                    Closed?.Invoke(reason);
                }
                else
                {
                    ConnectionFailed?.Invoke(reason);
                }
            });
        }

        /// <summary>
        /// Returns the next text message as JSON, or null when the bridge closes the socket.
        /// </summary>
        private static async Task<JObject> ReceiveAsync(ClientWebSocket socket, CancellationToken cancel)
        {
            // A message longer than 8192 bytes arrives in several chunks, joined in the stream.
            byte[] buffer = new byte[8192];
            using (System.IO.MemoryStream text = new System.IO.MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame returns null even if part of a message was already read.
                        return null;
                    }

                    text.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // Text that is not a JSON object throws, which ends RunAsync's receive loop.
                return JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
            }
        }

        /// <summary>
        /// Runs the action on the main thread unless the socket was replaced or closed meanwhile.
        /// </summary>
        private void Post(ClientWebSocket socket, Action action)
        {
            MainThreadDispatcher.ExecuteOnMainThread(() =>
            {
                if (_socket == socket)
                {
                    action();
                }
            });
        }

        private void Dispatch(JObject message)
        {
            // Missing fields get defaults: id 0, ok false, and null strings and data.
            int id = (int?)message["id"] ?? 0;
            bool ok = (bool?)message["ok"] ?? false;
            string characteristic = (string)message["characteristic"];
            string error = (string)message["error"];
            string payload = (string)message["payload"];
            byte[] data = payload == null ? null : Convert.FromBase64String(payload);

            // Unknown message types are ignored.
            switch ((string)message["type"])
            {
                case "gatt.notification":
                    NotificationReceived?.Invoke(characteristic, data);
                    break;
                case "gatt.write.result":
                    WriteResultReceived?.Invoke(id, ok, error);
                    break;
                case "gatt.read.result":
                    ReadResultReceived?.Invoke(id, ok, characteristic, data, error);
                    break;
                case "error":
                    ErrorReceived?.Invoke(id, error);
                    break;
            }
        }
    }
}
