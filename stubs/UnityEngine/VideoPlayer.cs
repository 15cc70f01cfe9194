/*
 * Stand-in for the Unity engine's VideoPlayer. It decodes nothing: Prepare reads the MP4's boxes
 * on a later frame and raises prepareCompleted with the length from the movie header (mvhd) and the
 * size from the track header (tkhd), or errorReceived for a file it cannot read as an MP4. After
 * Play its time follows game time; frameReady fires for each new frame at a fixed rate and
 * loopPointReached at the end. The target texture keeps the pixels it holds. Written for this
 * project's plug-in; it is not Unity's code.
 */
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1
    }

    public enum VideoRenderMode
    {
        CameraFarPlane = 0,
        CameraNearPlane = 1,
        RenderTexture = 2,
        MaterialOverride = 3,
        APIOnly = 4
    }

    public enum VideoAudioOutputMode
    {
        None = 0,
        AudioSource = 1,
        Direct = 2,
        APIOnly = 3
    }

    public enum VideoTimeUpdateMode
    {
        DSPTime = 0,
        GameTime = 1,
        UnscaledGameTime = 2
    }

    public sealed class VideoPlayer : Behaviour
    {
        /// <summary>
        /// The rate at which frames are reported; no frame is decoded to find the file's own.
        /// </summary>
        private const float FramesPerSecond = 30f;

        public delegate void EventHandler(VideoPlayer source);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event FrameReadyEventHandler frameReady;
        public event ErrorEventHandler errorReceived;

        private bool preparing;
        private long lastFrame = -1;

        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; }
        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; }
        public bool skipOnDrop { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        public VideoTimeUpdateMode timeUpdateMode { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public double time { get; private set; }
        public double length { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        public float frameRate => isPrepared ? FramesPerSecond : 0f;
        public ulong frameCount => (ulong)Math.Round(length * frameRate);

        public void Prepare()
        {
            preparing = !isPrepared;
        }

        public void Play()
        {
            if (!isPrepared)
            {
                Prepare();
            }
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0;
            lastFrame = -1;
        }

        /// <summary>
        /// Called by the engine loop once a frame.
        /// </summary>
        internal void Advance()
        {
            if (preparing)
            {
                preparing = false;
                string error = ReadMovie();
                if (error != null)
                {
                    errorReceived?.Invoke(this, error);
                    return;
                }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                return;
            }
            if (!isPlaying || !isPrepared)
            {
                return;
            }
            time = Math.Min(length, time + Time.deltaTime);
            long frame = Math.Min((long)frameCount - 1, (long)Math.Floor(time * FramesPerSecond));
            if (frame > lastFrame)
            {
                lastFrame = frame;
                if (sendFrameReadyEvents)
                {
                    frameReady?.Invoke(this, frame);
                }
            }
            if (time >= length)
            {
                if (isLooping)
                {
                    time = 0;
                    lastFrame = -1;
                }
                else
                {
                    isPlaying = false;
                }
                loopPointReached?.Invoke(this);
            }
        }

        /// <summary>
        /// Walks the MP4's boxes for moov/mvhd (length) and the first tkhd with a size; returns
        /// the error message, or null when the file reads as a movie.
        /// </summary>
        private string ReadMovie()
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(new Uri(url).LocalPath);
            }
            catch (Exception exception)
            {
                return "Cannot read file " + url + ": " + exception.Message;
            }
            if (!FindMovieHeader(data, 0, data.Length))
            {
                return "Cannot read file " + url + ": it has no MP4 movie header.";
            }
            return null;
        }

        private bool FindMovieHeader(byte[] data, int start, int end)
        {
            bool found = false;
            int offset = start;
            while (offset + 8 <= end)
            {
                long size = ReadUInt32(data, offset);
                string type = Encoding.ASCII.GetString(data, offset + 4, 4);
                int header = 8;
                if (size == 1 && offset + 16 <= end)
                {
                    size = (long)ReadUInt32(data, offset + 8) << 32 | ReadUInt32(data, offset + 12);
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - offset;
                }
                if (size < header || offset + size > end)
                {
                    return found;
                }
                int body = offset + header;
                if (type == "moov" || type == "trak")
                {
                    found |= FindMovieHeader(data, body, (int)(offset + size));
                }
                else if (type == "mvhd" && size >= header + 24)
                {
                    bool version1 = data[body] == 1;
                    uint timescale = ReadUInt32(data, body + (version1 ? 20 : 12));
                    ulong duration = version1 ? (ulong)ReadUInt32(data, body + 24) << 32 | ReadUInt32(data, body + 28) : ReadUInt32(data, body + 16);
                    length = timescale == 0 ? 0 : (double)duration / timescale;
                    found = true;
                }
                else if (type == "tkhd" && width == 0 && size >= header + 84)
                {
                    width = ReadUInt32(data, (int)(offset + size) - 8) >> 16;
                    height = ReadUInt32(data, (int)(offset + size) - 4) >> 16;
                }
                offset += (int)size;
            }
            return found;
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }
    }
}
