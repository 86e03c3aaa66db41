/*
 * Finds, opens and watches a serial port to the device. AutoConnect and Connect go through
 * TryOpen, which opens a port, runs Handshake and, if the attempt's session number still matches,
 * adopts the port and starts ReadLoop on its own thread. ReadLoop cuts input into frames with
 * TakeFrames and posts them to Deliver, which routes them to ConnectionManager or SELDEREXMessage.
 * Disconnect bumps _session, so open attempts and deliveries begun earlier are dropped; _gate
 * guards every swap of _port. A watchdog in ReadLoop closes the link when a sent frame goes
 * unanswered too long.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using SELDEREX.Helper;
using UnityEngine;

namespace SELDEREX
{
    /// <summary>
    /// USB-serial transport to the device (115200 baud). Frames travel as over BLE; the device's ready
    /// state and error codes arrive as frames of type 0xF5 and 0xF6. A reader thread splits the input
    /// into frames and hands them to the main thread. Callable from any thread.
    /// </summary>
    public class SerialManager : MonoBehaviour
    {
        /// <summary>Ports to list besides the system's, separated by the path separator; named ports count as ION adapters.</summary>
        public const string ExtraPortsSetting = "SELDEREX_SERIAL_PORTS";
        private const byte ReadyStateFrame = 0xF5;
        private const byte ErrorStatusFrame = 0xF6;
        /// <summary>
        /// The device must answer the probe within one second.
        /// </summary>
        private const int HandshakeTimeoutMs = 1000;
        /// <summary>
        /// Each Read gives up after 100 ms with no data, so the read loop checks the watchdog about
        /// ten times a second.
        /// </summary>
        private const int ReadPollMs = 100;
        /// <summary>
        /// Compared with the start of the file name, e.g. /dev/ttyUSB0 or /dev/cu.usbmodem1101.
        /// </summary>
        private static readonly string[] UsbAdapterNames = { "ttyACM", "ttyUSB", "cu.usbmodem", "cu.usbserial" };

        private readonly object _gate = new object();
        private SerialPort _port;
        /// <summary>
        /// Incremented by each Disconnect; an open attempt and its read loop carry the value they
        /// started with.
        /// </summary>
        private int _session;
        /// <summary>
        /// Tick count when the port was adopted; the watchdog's grace period counts from it.
        /// </summary>
        private long _openedAt;
        /// <summary>
        /// 0 means no reply is awaited. SendRaw sets it only when it is 0, so it holds the time of
        /// the earliest unanswered send, and any input resets it.
        /// </summary>
        private long _awaitingReplySince;

        public ConnectionManager ConnectionManagerRef { get; set; }

        public bool IsConnected { get; private set; }
        public string ActivePort { get; private set; }
        public string LastAutoConnectFailureReason { get; private set; } = "";

        public bool DebugLogging { get; set; }
        public bool RawBufferLogging { get; set; }
        public bool RawFileLogging { get; set; }

        public bool HeartbeatWatchdogEnabled { get; set; }
        /// <summary>
        /// Both are in milliseconds, read only by HeartbeatLost, and apply only when
        /// HeartbeatWatchdogEnabled is set.
        /// </summary>
        public int HeartbeatStartupGraceMs { get; set; }
        public int HeartbeatTimeoutMs { get; set; }

        /// <summary>
        /// Tries the supported ports (then the others when probeAllPorts) until one answers the
        /// handshake.
        /// </summary>
        public bool AutoConnect(int baudRate, bool probeAllPorts)
        {
            // Read before the slow probing; a Disconnect meanwhile makes TryOpen drop the port it
            // opens.
            int session = Volatile.Read(ref _session);
            string[] all;
            string[] supported;
            try
            {
                all = GetAvailablePorts();
                supported = GetAvailableSupportedPorts();
            }
            catch (Exception ex)
            {
                return Fail(ConnectionManager.SerialFailureEnumerationFailed, ex.Message);
            }

            if (all.Length == 0)
            {
                return Fail(ConnectionManager.SerialFailureNoPortsFound, "no serial ports");
            }

            // With probeAllPorts, supported ports come first, then each other port once; e.g.
            // supported [ttyUSB0] and all [ttyS0, ttyUSB0] give [ttyUSB0, ttyS0].
            string[] candidates = probeAllPorts ? supported.Concat(all.Except(supported)).ToArray() : supported;
            if (candidates.Length == 0)
            {
                return Fail(ConnectionManager.SerialFailureNoSupportedAdapter, "ports: " + string.Join(", ", all));
            }

            // Becomes HandshakeFailed once any port opened but did not answer; ports that fail to
            // open leave it as is.
            string reason = ConnectionManager.SerialFailurePortOpenFailed;
            foreach (string portName in candidates)
            {
                // The first port that handshakes is kept; later candidates are not opened.
                if (TryOpen(portName, baudRate, session, ref reason))
                {
                    return true;
                }
            }

            return Fail(reason, "ports tried: " + string.Join(", ", candidates));
        }

        public bool Connect(string portName, int baudRate)
        {
            if (string.IsNullOrWhiteSpace(portName))
            {
                return Fail(ConnectionManager.SerialFailureInvalidPort, "no port name");
            }

            // Closing first also bumps the session, so the session read right after belongs to
            // this attempt.
            Disconnect();
            string reason = ConnectionManager.SerialFailurePortOpenFailed;
            // Fail always returns false, so this returns TryOpen's result and records the reason
            // only on failure.
            return TryOpen(portName, baudRate, Volatile.Read(ref _session), ref reason) || Fail(reason, portName);
        }

        public bool SendRaw(byte[] packet)
        {
            // The field is read once; a port closed after this read makes Write throw, which is
            // caught below.
            SerialPort port = _port;
            if (port == null || packet == null)
            {
                return false;
            }

            try
            {
                port.Write(packet, 0, packet.Length);
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is TimeoutException)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Serial, $"Write to {ActivePort} failed: {ex.Message}", this);
                return false;
            }

            // Every frame is answered, so the watchdog waits for input from now on.
            Interlocked.CompareExchange(ref _awaitingReplySince, Environment.TickCount64, 0);
            return true;
        }

        public string[] GetAvailablePorts()
        {
            // System ports plus those named in SELDEREX_SERIAL_PORTS, with duplicates dropped.
            return SerialPort.GetPortNames().Concat(NamedPorts()).Distinct().ToArray();
        }

        /// <summary>
        /// The ports named in SELDEREX_SERIAL_PORTS, then USB CDC and USB-serial adapters.
        /// </summary>
        public string[] GetAvailableSupportedPorts()
        {
            // Path.GetFileName keeps Windows names such as COM3 whole, and those match none of the
            // prefixes.
            IEnumerable<string> usb = SerialPort.GetPortNames()
                .Where(p => UsbAdapterNames.Any(n => Path.GetFileName(p).StartsWith(n, StringComparison.Ordinal)));
            // Named ports come first and count as supported even without a known prefix.
            return NamedPorts().Concat(usb).Distinct().ToArray();
        }

        public void Disconnect()
        {
            SerialPort port;
            lock (_gate)
            {
                // Bumping the session makes pending deliveries and any TryOpen already under way
                // drop their results.
                _session++;
                port = _port;
                _port = null;
                IsConnected = false;
                ActivePort = null;
            }

            if (port != null)
            {
                // Closed outside the lock; the read loop's next Read then throws, and LoseLink
                // sees _port no longer matches and returns.
                port.Close();
                Log($"Closed {port.PortName}.");
            }
        }

        private static IEnumerable<string> NamedPorts()
        {
            // For example, on Linux "/dev/ttyS4 : /dev/ttyS5" yields both names trimmed; an unset
            // variable yields none.
            return (Environment.GetEnvironmentVariable(ExtraPortsSetting) ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// Always returns false, so callers can return its result directly.
        /// </summary>
        private bool Fail(string reason, string detail)
        {
            LastAutoConnectFailureReason = reason;
            Log($"{reason} ({detail}).");
            return false;
        }

        /// <summary>
        /// Opens the port and handshakes; adopts it unless a Disconnect since `session` superseded
        /// the attempt. On failure, sets reason to what went wrong.
        /// </summary>
        private bool TryOpen(string portName, int baudRate, int session, ref string reason)
        {
            // Reads return every 100 ms even without data; writes give up after one second.
            SerialPort port = new SerialPort(portName, baudRate) { ReadTimeout = ReadPollMs, WriteTimeout = 1000 };
            List<byte> pending;
            try
            {
                port.Open();
                // Drops bytes received before the probe, so the handshake sees only what follows
                // it.
                port.DiscardInBuffer();
            }
            catch (Exception ex)
            {
                // An open failure leaves reason unchanged.
                port.Dispose();
                Log($"Cannot open {portName}: {ex.Message}");
                return false;
            }

            try
            {
                pending = Handshake(port);
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is TimeoutException)
            {
                // Read or write errors during the handshake count as no reply.
                pending = null;
            }

            if (pending == null)
            {
                port.Close();
                reason = ConnectionManager.SerialFailureHandshakeFailed;
                Log($"No handshake reply on {portName}.");
                return false;
            }

            lock (_gate)
            {
                // A Disconnect since the attempt began wins: the port is closed and not adopted,
                // and reason is left unchanged.
                if (session != _session)
                {
                    port.Close();
                    return false;
                }

                _port = port;
                IsConnected = true;
                ActivePort = portName;
                LastAutoConnectFailureReason = "";
                _openedAt = Environment.TickCount64;
                // The watchdog starts idle, since the handshake reply is already consumed.
                _awaitingReplySince = 0;
            }

            Log($"Connected on {portName} at {baudRate} baud.");
            // The bytes read past the handshake reply go to the reader first, so nothing that came
            // with it is lost; the background flag keeps the thread from holding the process open.
            new Thread(() => ReadLoop(port, pending, session)) { IsBackground = true, Name = "SerialManager " + portName }.Start();
            return true;
        }

        /// <summary>
        /// Sends DEVICE_STATE_REQUEST and reads until its reply; returns the bytes after it, or null
        /// when none came in time.
        /// </summary>
        private static List<byte> Handshake(SerialPort port)
        {
            // With no channel and no payload the probe is 5A 02 FF 00 01: the checksum is (2 + 255
            // + 0) & 0xFF = 1.
            byte[] probe = SELDEREXMessage.CreateMessage(MessageTypes.DEVICE_STATE_REQUEST, -1, (byte[])null);
            port.Write(probe, 0, probe.Length);
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[256];
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < HandshakeTimeoutMs)
            {
                try
                {
                    // Read returns how many bytes arrived; Take copies just those.
                    pending.AddRange(buffer.Take(port.Read(buffer, 0, buffer.Length)));
                }
                catch (TimeoutException)
                {
                    // A read timeout retries until the overall deadline, which a last read can
                    // overrun by up to 100 ms.
                    continue;
                }

                // Frames before the reply, such as stray notifications, are discarded.
                List<byte[]> frames = TakeFrames(pending);
                // The reply carries the request's type code, 2.
                int reply = frames.FindIndex(f => f[1] == (byte)MessageTypes.DEVICE_STATE_REQUEST);
                if (reply >= 0)
                {
                    // Frames after the reply are flattened back to bytes and placed ahead of the
                    // unframed rest, for ReadLoop to parse again.
                    return frames.Skip(reply + 1).SelectMany(f => f).Concat(pending).ToList();
                }
            }

            return null;
        }

        private void ReadLoop(SerialPort port, List<byte> pending, int session)
        {
            byte[] buffer = new byte[512];
            // Starts with the handshake's leftover bytes, as if just read.
            byte[] chunk = pending.ToArray();
            pending.Clear();
            while (true)
            {
                if (chunk.Length > 0)
                {
                    // Any input, not only a matching reply, clears the watchdog.
                    Interlocked.Exchange(ref _awaitingReplySince, 0);
                    pending.AddRange(chunk);
                    // Incomplete frames stay in pending until the next chunk completes them.
                    List<byte[]> frames = TakeFrames(pending);
                    // A separate local, because chunk is reassigned before the posted lambda runs.
                    byte[] raw = chunk;
                    // Carries this loop's session so that Deliver can ignore it after a
                    // Disconnect.
                    MainThreadDispatcher.ExecuteOnMainThread(() => Deliver(raw, frames, session));
                    if (RawFileLogging)
                    {
                        // One line per read, with the bytes as hyphenated hex such as
                        // 5A-02-FF-00-01.
                        File.AppendAllText(Path.Combine(Application.persistentDataPath, "serial_rx.log"), BitConverter.ToString(raw) + "\n");
                    }
                }

                if (HeartbeatLost())
                {
                    LoseLink(port, "the device stopped answering");
                    return;
                }

                try
                {
                    chunk = buffer.Take(port.Read(buffer, 0, buffer.Length)).ToArray();
                }
                catch (TimeoutException)
                {
                    // No data within 100 ms is not an error; the loop comes round to check the
                    // watchdog.
                    chunk = Array.Empty<byte>();
                }
                catch (Exception ex)
                {
                    // Any other error, including the one after Disconnect closed the port, ends
                    // the thread.
                    LoseLink(port, ex.Message);
                    return;
                }
            }
        }

        /// <summary>After the startup grace, a frame left unanswered for the timeout means the link is dead.</summary>
        private bool HeartbeatLost()
        {
            // For example, with grace 2000 and timeout 3000, a send at 10000 ms with no input
            // since counts as lost at any check from 13000 on, if the port opened by 11000.
            long since = Interlocked.Read(ref _awaitingReplySince);
            long now = Environment.TickCount64;
            return HeartbeatWatchdogEnabled
                && since != 0
                && now - _openedAt >= HeartbeatStartupGraceMs
                && now - since >= HeartbeatTimeoutMs;
        }

        /// <summary>Closes a port that failed under the session; a port Disconnect already took is left alone.</summary>
        private void LoseLink(SerialPort port, string why)
        {
            lock (_gate)
            {
                if (_port != port)
                {
                    return;
                }

                _port = null;
                IsConnected = false;
                ActivePort = null;
            }

            // Closed outside the lock, as in Disconnect.
            port.Close();
            SELDEREXLog.Warning(SELDEREXLogCategory.Serial, $"Serial link on {port.PortName} lost: {why}.", this);
        }

        private void Deliver(byte[] raw, List<byte[]> frames, int session)
        {
            ConnectionManager connection = ConnectionManagerRef;
            // Drops chunks from an older session, or any that arrive before a ConnectionManager is
            // attached.
            if (session != _session || connection == null)
            {
                return;
            }

            if (RawBufferLogging)
            {
                SELDEREXLog.Info(SELDEREXLogCategory.Serial, "RX " + BitConverter.ToString(raw), this);
            }

            // Every chunk counts as activity, even one without a complete frame.
            connection.NotifySerialInboundActivity();
            foreach (byte[] frame in frames)
            {
                byte[] payload = SELDEREXMessage.GetPayload(frame);
                // 0xF5 and 0xF6 frames go to ConnectionManager and never reach the message queue;
                // all other frames go to SELDEREXMessage, which parses them again.
                switch (frame[1])
                {
                    case ReadyStateFrame:
                        connection.OnDeviceReadyStateNotify(payload.ToList());
                        break;
                    case ErrorStatusFrame:
                        connection.RaiseErrorUpdateResponse(payload);
                        break;
                    default:
                        SELDEREXMessage.ReceiveMessage(frame);
                        break;
                }
            }
        }

        /// <summary>Removes and returns the complete frames in the buffer, skipping bytes that start none.</summary>
        private static List<byte[]> TakeFrames(List<byte> buffer)
        {
            List<byte[]> frames = new List<byte[]>();
            while (buffer.Count > 0)
            {
                if (buffer[0] != SELDEREXMessage.FrameStart)
                {
                    buffer.RemoveAt(0);
                    continue;
                }

                // 5 is the 4-byte header plus the checksum; e.g. a length byte of 3 needs 8 bytes
                // before a frame is cut.
                if (buffer.Count < 5 || buffer.Count < 5 + buffer[3])
                {
                    break;
                }

                byte[] frame = buffer.GetRange(0, 5 + buffer[3]).ToArray();
                int sum = 0;
                for (int i = 1; i < frame.Length - 1; i++)
                {
                    sum += frame[i];
                }

                // On a bad checksum only the start byte is dropped, so a real frame beginning
                // inside the bad one can still be found.
                if ((byte)sum != frame[frame.Length - 1])
                {
                    buffer.RemoveAt(0);
                    continue;
                }

                buffer.RemoveRange(0, frame.Length);
                frames.Add(frame);
            }

            return frames;
        }

        private void Log(string message)
        {
            if (DebugLogging)
            {
                SELDEREXLog.Info(SELDEREXLogCategory.Serial, message, this);
            }
        }
    }
}
