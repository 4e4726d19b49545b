// Stand-in for Dissonance voice chat (Audio.Playback.VoicePlayback): plain working replacement, not Dissonance's code.
using UnityEngine;

namespace Dissonance.Audio.Playback
{
    /// <summary>Plays one player's voice; PlayerName is the id of the player it plays.</summary>
    public class VoicePlayback : MonoBehaviour
    {
        public string PlayerName { get; set; }
    }
}
