// Stand-in for the Unity engine (UnityEngine.Video): VideoPlayer keeps its state (prepared, playing, time, speed, loop)
// and decodes no frame; only the members the project's scripts call.
#pragma warning disable CS0067
namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoTimeUpdateMode { DSPTime = 0, GameTime = 1, UnscaledGameTime = 2 }

    public sealed class VideoClip : Object
    {
        internal VideoClip(string path) { originalPath = path; name = System.IO.Path.GetFileNameWithoutExtension(path); }
        public string originalPath { get; }
        /// <summary>
        /// Always 0 here, unlike Unity, which gives the clip's duration, so EngineUpdate never
        /// reaches a loop point for a clip.
        /// </summary>
        public double length => 0;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        /// <summary>
        /// errorReceived and frameReady are never raised in this stub, unlike Unity.
        /// </summary>
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        bool m_preparePending;
        string m_url = "";
        VideoClip m_clip;

        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public string url { get => m_url; set { m_url = value ?? ""; Unprepare(); } }
        public VideoClip clip { get => m_clip; set { m_clip = value; Unprepare(); } }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public VideoTimeUpdateMode timeUpdateMode { get; set; } = VideoTimeUpdateMode.GameTime;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public RenderTexture targetTexture { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public double time { get; set; }
        public double length => source == VideoSource.VideoClip && m_clip ? m_clip.length : 0;
        // No frame is ever decoded.
        public Texture texture => null;

        void Unprepare() { isPrepared = false; isPlaying = false; m_preparePending = false; }

        // Prepared at once when a source is set; prepareCompleted fires on the next frame, as Unity's preparation is asynchronous.
        public void Prepare()
        {
            // Any non-blank URL counts as prepared here, even one that can't be opened, where
            // Unity would report an error.
            if (isPrepared || (source == VideoSource.Url ? string.IsNullOrWhiteSpace(m_url) : !m_clip)) return;
            isPrepared = true;
            m_preparePending = true;
        }
        public void Play() { Prepare(); isPlaying = isPrepared; }
        public void Pause() => isPlaying = false;
        public void Stop() { Unprepare(); time = 0; }

        internal override void EngineUpdate()
        {
            if (m_preparePending) { m_preparePending = false; prepareCompleted?.Invoke(this); }
            if (!isPlaying) return;
            time += Time.deltaTime * playbackSpeed;
            if (length > 0 && time >= length)
            {
                if (isLooping) time %= length;
                else { time = length; isPlaying = false; }
                loopPointReached?.Invoke(this);
            }
        }
    }
}
