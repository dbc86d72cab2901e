// Stand-in for UnityEngine's audio objects. Nothing is heard: clips keep their length and a
// source tracks whether it is playing from its clip length, pitch and Time.unscaledTime.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioRolloffMode { Logarithmic }

    public sealed class AudioClip : Object
    {
        int _samples, _frequency;
        public float length => _frequency > 0 ? _samples / (float)_frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            return new AudioClip { name = name, _samples = lengthSamples, _frequency = frequency };
        }
        /// <summary>
        /// No samples are kept. Unity's SetData copies the data into the clip; this only reports
        /// whether an array is given and the offset lies inside the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => data != null && offsetSamples >= 0 && offsetSamples < _samples;
    }

    public sealed class AudioSource : Behaviour
    {
        bool _played;
        float _start;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public int priority { get; set; } = 128;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => _played && clip && isActiveAndEnabled && pitch != 0 && (loop || Time.unscaledTime - _start < clip.length / MathF.Abs(pitch));
        public void Play() { _played = true; _start = Time.unscaledTime; }
        public void Stop() => _played = false;
    }
}
