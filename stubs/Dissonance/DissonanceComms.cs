// Stand-in for Dissonance voice chat (DissonanceComms, VoicePlayerState): plain working replacement, not Dissonance's code.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    /// <summary>A voice player Dissonance knows, by its player id.</summary>
    public class VoicePlayerState
    {
        public string Name { get; }

        public VoicePlayerState(string name)
        {
            Name = name;
        }
    }

    /// <summary>The voice session: the players present, looked up by id.</summary>
    public class DissonanceComms : MonoBehaviour
    {
        private readonly List<VoicePlayerState> _players = new List<VoicePlayerState>();

        /// <summary>The state of the player with that id, or null when no such player is present.</summary>
        public VoicePlayerState FindPlayer(string playerId) => _players.Find(p => p.Name == playerId);

        /// <summary>Stand-in: a player joins voice (an id already present keeps its state).</summary>
        public VoicePlayerState AddPlayer(string playerId)
        {
            var state = FindPlayer(playerId);
            if (state == null)
            {
                state = new VoicePlayerState(playerId);
                _players.Add(state);
            }
            return state;
        }
    }
}
