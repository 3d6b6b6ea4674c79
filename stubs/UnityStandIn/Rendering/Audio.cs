// Stand-in for Unity's audio API (not the engine): clips keep their size, sources keep their
// settings and know what they play and for how long. Nothing is audible.

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }

    public sealed class AudioClip : Object
    {
        AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        // An empty clip of the given size; samples are interleaved by channel.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency
            };
        }

        // Samples are not kept; false without data or for an offset outside the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            return data != null && start >= 0 && start <= samples * channels;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float _startedAt;
        bool _playing;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public float spatialBlend { get; set; }
        [field: SerializeField] public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        [field: SerializeField] public float minDistance { get; set; } = 1f;
        [field: SerializeField] public float maxDistance { get; set; } = 500f;
        [field: SerializeField] public bool ignoreListenerVolume { get; set; }
        [field: SerializeField] public bool ignoreListenerPause { get; set; }

        // Playing from Play until the clip's length has passed at this pitch (for ever when
        // looping), while the source is active and enabled.
        public bool isPlaying
        {
            get
            {
                if (!_playing || clip == null || !isActiveAndEnabled) return false;
                if (loop) return true;
                float duration = clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
                return Time.unscaledTime - _startedAt < duration;
            }
        }

        public void Play()
        {
            _playing = true;
            _startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            _playing = false;
        }

        // A one-shot layers over the source's own clip and does not change isPlaying.
        public void PlayOneShot(AudioClip clip)
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        // A source that comes with a clip and playOnAwake starts at once, as in Unity.
        internal override void OnComponentAdded()
        {
            if (playOnAwake && clip != null && isActiveAndEnabled) Play();
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        internal static void ResetAll()
        {
            volume = 1f;
        }
    }
}
