// Stand-in for the Unity engine's VideoPlayer: prepares a file:// URL whose file exists, and "plays" it
// for its length (the stand-in reads no frames, so a prepared clip plays until stopped). Draws nothing.
using System;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }

    public partial class VideoPlayer : Behaviour
    {
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoSource source { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public ushort controlledAudioTrackCount { get; set; }
        public bool waitForFirstFrame { get; set; }
        public bool skipOnDrop { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public RenderTexture targetTexture { get; set; }
        public string url { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Both do nothing here; in Unity they choose which audio tracks play and where their sound
        /// goes.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }

        /// <summary>
        /// This succeeds or fails at once here, while Unity prepares in the background and signals
        /// prepareCompleted later.
        /// </summary>
        public void Prepare()
        {
            string path = url != null && url.StartsWith("file:") ? new Uri(url).LocalPath : url;
            if (path != null && File.Exists(path)) isPrepared = true;
            else errorReceived?.Invoke(this, "Can't open " + url);
        }

        public void Play()
        {
            if (!isPrepared) Prepare();
            isPlaying = isPrepared;
            if (isPlaying) Debug.Log("[video] playing " + Path.GetFileName(url));
        }

        public void Stop() => isPlaying = false;
    }
}
