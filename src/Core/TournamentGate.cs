using System;
using System.Collections;
using SimpleOptimize.Features;
using Unity.Netcode;

namespace SimpleOptimize.Core;

// The tournament flag, raised and lowered by the host: while it is up, /opt is refused, Juggle
// pauses and EarlyGrabFix's flips are reverted.
internal static class TournamentGate
{
    // One byte: 1 raised, 0 lowered.
    internal const string Msg = "SimpleSuite.Tournament";

    /// <summary>
    /// The last value received from the host. It is kept across rounds until the host sends another.
    /// </summary>
    internal static bool Active { get; private set; }

    // Called at each round start (host and clients).
    internal static void Register()
    {
        try
        {
            // EarlyGrabFix flips the new round's items in its own Start postfix, which Harmony may
            // run before or after this one; syncing a frame later reverts them either way while
            // the flag is still up.
            CoroutineRunner.Instance.StartCoroutine(SyncNextFrame());

            NetworkManager nm = NetworkManager.Singleton;
            if (nm?.CustomMessagingManager == null) return;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(Msg, OnFlag);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[TournamentGate.Register] {e}");
        }
    }

    private static IEnumerator SyncNextFrame()
    {
        yield return null;
        EarlyGrabFix.Sync();
    }

    private static void OnFlag(ulong sender, FastBufferReader reader)
    {
        try
        {
            // The flag is accepted only from the server, as the other suite messages are.
            if (sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out byte flag);
            bool on = flag != 0;
            if (on == Active) return;
            Active = on;
            Plugin.Logger.LogInfo($"[TournamentGate] tournament mode {(on ? "raised" : "lowered")} by the host.");
            EarlyGrabFix.Sync();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[TournamentGate.OnFlag] {e}");
        }
    }
}
