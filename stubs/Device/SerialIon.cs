// Stand-in for an ION plugged in over USB serial (not the real device): an IonDeviceModel behind a Linux pseudo-terminal.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace IonSimulator
{
    /// <summary>
    /// The app opens PortName (the pseudo-terminal's slave side) as a serial port; this side serves the
    /// model on the master side on its own thread. Reply frames go out as they are; ready states and
    /// error codes go out as frames of type 0xF5 and 0xF6 (no channel), the serial link's stand-ins for
    /// the BLE ready and error characteristics.
    /// </summary>
    public sealed class SerialIon : IDisposable
    {
        public const string PortSetting = "SELDEREX_SERIAL_ION";
        public const byte ReadyFrame = 0xF5, ErrorsFrame = 0xF6;

        private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1, POLLHUP = 0x10;

        private readonly int _master;
        private readonly string _link;
        private readonly Thread _thread;
        private volatile bool _stopped;

        /// <summary>Opens a pseudo-terminal; with a link path, the port is also reachable under that name.</summary>
        public SerialIon(IonDeviceModel model = null, string linkPath = null)
        {
            Model = model ?? new IonDeviceModel();
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }

            byte[] termios = new byte[256];
            tcgetattr(_master, termios);
            cfmakeraw(termios);
            tcsetattr(_master, 0, termios);
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
            if (!string.IsNullOrEmpty(linkPath))
            {
                File.Delete(linkPath);
                File.CreateSymbolicLink(linkPath, PortName);
                _link = PortName = linkPath;
            }

            _thread = new Thread(Serve) { IsBackground = true, Name = "SerialIon" };
            _thread.Start();
        }

        public IonDeviceModel Model { get; }

        public string PortName { get; }

        /// <summary>False: the device takes bytes in and drops them, answering nothing.</summary>
        public bool Answering { get; set; } = true;

        /// <summary>Whether the app holds the port open (the slave side has an open file).</summary>
        public bool PortOpen { get; private set; }

        /// <summary>
        /// Starts a device whose port is linked at the path in SELDEREX_SERIAL_ION (null when unset). Its port runs in
        /// real time, so from then on each frame of the player also lasts its FrameTime in real time.
        /// </summary>
        public static SerialIon StartFromSetting()
        {
            string path = Environment.GetEnvironmentVariable(PortSetting);
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            Stopwatch frame = Stopwatch.StartNew();
            UnityEngine.StandInRunner.Current.Add(() =>
            {
                Thread.Sleep(Math.Max(0, (int)(UnityEngine.Player.FrameTime * 1000 - frame.ElapsedMilliseconds)));
                frame.Restart();
                return false;
            });
            return new SerialIon(new IonDeviceModel(), path);
        }

        /// <summary>Sets the error codes and sends them, e.g. SetErrors(IonDeviceModel.SleepError).</summary>
        public void SetErrors(params byte[] codes)
        {
            lock (Model)
            {
                Write(Model.SetErrors(codes));
            }
        }

        /// <summary>The device goes away: the port closes under the app.</summary>
        public void Dispose()
        {
            _stopped = true;
            _thread.Join();
            close(_master);
            if (_link != null)
            {
                File.Delete(_link);
            }
        }

        private void Serve()
        {
            byte[] buffer = new byte[512];
            Stopwatch clock = Stopwatch.StartNew();
            while (!_stopped)
            {
                PollFd fd = new PollFd { Fd = _master, Events = POLLIN };
                poll(ref fd, 1, 20);
                PortOpen = (fd.Revents & POLLHUP) == 0;
                int n = (fd.Revents & POLLIN) != 0 ? (int)read(_master, buffer, buffer.Length) : 0;
                if (n <= 0 && !PortOpen)
                {
                    Thread.Sleep(20);
                }

                lock (Model)
                {
                    if (n > 0 && Answering)
                    {
                        byte[] data = new byte[n];
                        Array.Copy(buffer, data, n);
                        int before = Model.PlayedOdors.Count;
                        Model.Receive(data).ForEach(Write);
                        foreach (var (odor, intensity) in Model.PlayedOdors.Skip(before))
                        {
                            UnityEngine.Debug.Log($"[Serial {Model.Name}] plays {odor} at intensity {intensity}");
                        }
                    }

                    Model.Advance((float)clock.Elapsed.TotalSeconds).ForEach(Write);
                    clock.Restart();
                }
            }
        }

        private void Write(IonOutput output)
        {
            byte[] bytes;
            switch (output.Kind)
            {
                case IonOutputKind.Response:
                    bytes = output.Data;
                    break;
                case IonOutputKind.Ready:
                    bytes = IonDeviceModel.Frame(ReadyFrame, -1, output.Data);
                    break;
                case IonOutputKind.Errors:
                    bytes = IonDeviceModel.Frame(ErrorsFrame, -1, output.Data);
                    break;
                default:
                    // Over serial the battery is read with DEVICE_BATTERY_LEVEL_REQUEST only.
                    return;
            }

            if (Answering)
            {
                write(_master, bytes, bytes.Length);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int actions, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        private static extern int poll(ref PollFd fd, uint count, int timeoutMs);

        [DllImport("libc")]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern int close(int fd);
    }
}
