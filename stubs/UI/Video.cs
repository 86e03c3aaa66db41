// Stand-in for Unity's VideoPlayer and VideoClip (not the real engine): no decoding; preparing takes one frame and time runs on the simulated clock.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip,
        Url
    }

    public enum VideoRenderMode
    {
        RenderTexture = 2
    }

    public enum VideoAudioOutputMode
    {
        None = 0,
        Direct = 2
    }

    public sealed class VideoClip : Object
    {
        public double length { get; set; }
        public double frameRate { get; set; } = 30.0;
        public ulong frameCount => (ulong)Math.Round(length * frameRate);
        public uint width { get; set; }
        public uint height { get; set; }
        public string originalPath { get; set; }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        private VideoClip _clip;
        private string _url;
        private bool _preparing;
        private bool _playWhenPrepared;
        private double _time;

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public VideoSource source { get; set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public bool isPrepared { get; private set; }
        public bool sendFrameReadyEvents { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.RenderTexture;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public double length { get; private set; }
        public float frameRate { get; private set; }
        public ulong frameCount => (ulong)Math.Round(length * frameRate);
        /// <summary>
        /// For a URL source the stub reports a size of 0 by 0, while Unity reports the size of the
        /// prepared video.
        /// </summary>
        public uint width => source == VideoSource.VideoClip && _clip != null ? _clip.width : 0u;
        public uint height => source == VideoSource.VideoClip && _clip != null ? _clip.height : 0u;
        /// <summary>
        /// Derived here from time and frame rate; Unity reports the index of the frame it last
        /// presented.
        /// </summary>
        public long frame => (long)(_time * frameRate);

        public VideoClip clip
        {
            get => _clip;
            set { _clip = value; source = VideoSource.VideoClip; Unload(); }
        }

        public string url
        {
            get => _url;
            set { _url = value; source = VideoSource.Url; Unload(); }
        }

        public double time
        {
            get => _time;
            set => _time = Math.Max(0.0, value);
        }

        /// <summary>
        /// Unity prepares asynchronously over any number of frames, but here loading always happens
        /// in the very next Update.
        /// </summary>
        public void Prepare()
        {
            if (!isPrepared)
            {
                _preparing = true;
            }
        }

        public void Play()
        {
            if (isPrepared)
            {
                isPlaying = true;
                return;
            }

            _playWhenPrepared = true;
            Prepare();
        }

        public void Pause()
        {
            isPlaying = false;
            _playWhenPrepared = false;
        }

        public void Stop()
        {
            Unload();
        }

        private void Unload()
        {
            isPlaying = false;
            isPrepared = false;
            _preparing = false;
            _playWhenPrepared = false;
            _time = 0.0;
        }

        private void Update()
        {
            if (_preparing)
            {
                _preparing = false;
                string error = Load();
                if (error != null)
                {
                    _playWhenPrepared = false;
                    errorReceived?.Invoke(this, error);
                    return;
                }

                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (_playWhenPrepared)
                {
                    _playWhenPrepared = false;
                    isPlaying = true;
                }

                return;
            }

            if (!isPlaying)
            {
                return;
            }

            // frameReady fires once per Update while playing, with nothing decoded or drawn into
            // targetTexture; Unity sends it for each new decoded frame.
            if (sendFrameReadyEvents)
            {
                frameReady?.Invoke(this, frame);
            }

            if (!isPlaying)
            {
                return;
            }

            _time += Time.deltaTime;
            if (_time >= length)
            {
                if (isLooping && length > 0.0)
                {
                    _time %= length;
                }
                else
                {
                    _time = length;
                    isPlaying = false;
                }

                loopPointReached?.Invoke(this);
            }
        }

        private string Load()
        {
            if (source == VideoSource.VideoClip)
            {
                if (_clip == null)
                {
                    return "VideoPlayer has no clip to play.";
                }

                length = _clip.length;
                frameRate = (float)_clip.frameRate;
                return null;
            }

            string path = _url != null && _url.StartsWith("file://", StringComparison.Ordinal) ? _url.Substring(7) : _url;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return "Cannot read file: " + _url;
            }

            // The length of a URL video comes only from the mp4 header and the frame rate is fixed
            // at 30, where Unity takes both from the stream.
            length = ReadMp4Duration(path);
            frameRate = 30f;
            return null;
        }

        /// <summary>Reads the movie duration from the mp4 'moov/mvhd' box; 0 when there is none.</summary>
        private static double ReadMp4Duration(string path)
        {
            using FileStream stream = File.OpenRead(path);
            using BinaryReader reader = new BinaryReader(stream);
            long end = stream.Length;
            while (stream.Position + 8 <= end)
            {
                long start = stream.Position;
                long size = ReadUInt(reader, 4);
                string type = Encoding.ASCII.GetString(reader.ReadBytes(4));
                if (size == 1)
                {
                    size = ReadUInt(reader, 8);
                }
                else if (size == 0)
                {
                    size = end - start;
                }

                if (type == "moov")
                {
                    end = start + size;
                    continue;
                }

                if (type == "mvhd")
                {
                    int version = reader.ReadByte();
                    reader.ReadBytes(3 + (version == 1 ? 16 : 8));
                    long timescale = ReadUInt(reader, 4);
                    long duration = ReadUInt(reader, version == 1 ? 8 : 4);
                    return timescale > 0 ? (double)duration / timescale : 0.0;
                }

                if (size < 8)
                {
                    break;
                }

                stream.Position = start + size;
            }

            return 0.0;
        }

        private static long ReadUInt(BinaryReader reader, int bytes)
        {
            long value = 0;
            for (int i = 0; i < bytes; i++)
            {
                value = (value << 8) | reader.ReadByte();
            }

            return value;
        }
    }
}
