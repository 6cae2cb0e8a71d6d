// Stand-in for the Unity engine's audio: clips hold real samples and length; a source plays nothing but
// the host prints one line when a sound starts.
using System;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] source, int offsetSamples)
        {
            if (source == null || offsetSamples < 0 || offsetSamples * channels + source.Length > data.Length) return false;
            Array.Copy(source, 0, data, offsetSamples * channels, source.Length);
            return true;
        }

        public bool GetData(float[] target, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, target, 0, Math.Min(target.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public partial class AudioSource : Behaviour
    {
        float startedAt;
        public static event Action<AudioSource, AudioClip> Started;

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool spatialize { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        public bool isPlaying => clip != null && isActiveAndEnabled && playing && (loop || Time.time - startedAt < clip.length / Math.Max(0.01f, Math.Abs(pitch)));
        bool playing;

        public void Play()
        {
            playing = true;
            startedAt = Time.time;
            if (clip != null) Started?.Invoke(this, clip);
        }
        public void Stop() => playing = false;
        public void PlayOneShot(AudioClip oneShot) { if (oneShot != null) Started?.Invoke(this, oneShot); }
        /// <summary>
        /// The volumeScale argument is ignored in this stub, unlike Unity, which scales the
        /// one-shot's loudness by it.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale) => PlayOneShot(oneShot);
    }
}
