// Stand-in for the Unity engine (AudioSource, AudioClip, AudioListener, AudioSettings): plain working replacement, not Unity's code.
namespace UnityEngine
{
    // Nothing creates a clip here.
    public sealed class AudioClip : Object
    {
    }

    // Nothing is heard.
    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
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
    }
}
