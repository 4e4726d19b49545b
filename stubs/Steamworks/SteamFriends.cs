// Stand-in for Facepunch Steamworks (SteamClient, SteamFriends): plain working replacement of the sign-in service's name directory, not Facepunch's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamClient
    {
        /// <summary>Stand-in: settable; false until a test or the example signs in.</summary>
        public static bool IsValid { get; set; }

        /// <summary>Raises the persona-change events for requested names the directory can now answer.</summary>
        public static void RunCallbacks() => SteamFriends.RunCallbacks();
    }

    /// <summary>
    /// Names this machine knows, and names Steam knows but this machine has to ask for. A request
    /// for an unknown name is answered (the name becomes known and OnPersonaStateChange is raised)
    /// at the next SteamClient.RunCallbacks once Steam has the name.
    /// </summary>
    public static class SteamFriends
    {
        private static readonly Dictionary<ulong, string> Known = new Dictionary<ulong, string>();
        private static readonly Dictionary<ulong, string> Remote = new Dictionary<ulong, string>();
        // In request order, each id once.
        private static readonly List<ulong> Requested = new List<ulong>();

        public static event Action<Friend> OnPersonaStateChange;

        /// <summary>False when the name is already known here; true when it is being fetched (an event follows).</summary>
        public static bool RequestUserInformation(SteamId steamid, bool nameonly = true)
        {
            if (Known.ContainsKey(steamid.Value)) return false;
            if (!Requested.Contains(steamid.Value)) Requested.Add(steamid.Value);
            return true;
        }

        /// <summary>Stand-in: this machine already knows the name.</summary>
        public static void StandInKnown(ulong id, string name) => Known[id] = name;

        /// <summary>Stand-in: Steam knows the name; this machine gets it only by asking.</summary>
        public static void StandInRemote(ulong id, string name) => Remote[id] = name;

        /// <summary>Stand-in: forgets every name and request (event subscribers are kept).</summary>
        public static void StandInReset()
        {
            Known.Clear();
            Remote.Clear();
            Requested.Clear();
        }

        internal static string KnownName(ulong id) => Known.TryGetValue(id, out var name) ? name : null;

        internal static void RunCallbacks()
        {
            foreach (ulong id in Requested.Where(Remote.ContainsKey).ToList())
            {
                Requested.Remove(id);
                Known[id] = Remote[id];
                OnPersonaStateChange?.Invoke(new Friend(id));
            }
        }
    }
}
