// Stand-in for the Unity engine (AudioSource, AudioClip, AudioListener, AudioSettings): plain working replacement, not Unity's code.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    // Nothing is heard: a source counts as playing until its clip's length has passed (unscaled time), or for good when looping.
    public class AudioSource : Behaviour
    {
        private double _playingUntil = -1;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool isPlaying => Time.s_unscaled < _playingUntil;

        public void Play()
        {
            if (clip == null) return;
            _playingUntil = loop ? double.PositiveInfinity : Time.s_unscaled + clip.length;
        }

        public void Stop() => _playingUntil = -1;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            double until = Time.s_unscaled + clip.length;
            if (until > _playingUntil) _playingUntil = until;
        }
    }

    public class AudioListener : Behaviour
    {
    }

    public struct AudioConfiguration
    {
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public static class AudioSettings
    {
        private static AudioConfiguration s_config = Defaults();

        public static AudioConfiguration GetConfiguration() => s_config;

        // Always accepted here.
        public static bool Reset(AudioConfiguration config)
        {
            s_config = config;
            return true;
        }

        // Unity's default project settings.
        private static AudioConfiguration Defaults() => new AudioConfiguration
        {
            dspBufferSize = 1024,
            sampleRate = 48000,
            numRealVoices = 32,
            numVirtualVoices = 512
        };

        internal static void ResetToDefaults() => s_config = Defaults();
    }
}
