using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SimpleOptimize.Features;
using Unity.Collections;
using Unity.Netcode;

namespace SimpleOptimize.Core;

// Which players in the lobby run SimpleOptimize: each client says so to the host, and the host
// sends every client the lobby's count. The spray choices travel alongside (SprayOwners).
internal static class SuiteHandshake
{
    // Client -> host, no payload: the name is the message.
    internal const string HelloMsg = "SimpleSuite.Hello";
    // Host -> all clients: int players running SimpleOptimize (host included), int players connected.
    internal const string CountMsg = "SimpleSuite.Count";

    // Host: the client ids that said they run SimpleOptimize.
    private static readonly HashSet<ulong> _modded = new HashSet<ulong>();

    // Client: the host's last count; 0 players means none received yet.
    private static int _hostModded, _hostPlayers;

    /// <summary>
    /// Every player in the lobby runs SimpleOptimize: the host is alone (or there is no network),
    /// every connected client said so (on the host), or the host's last count says so (on a client).
    /// </summary>
    internal static bool EveryoneRuns
    {
        get
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null) return true;
            if (nm.IsHost) return ModdedOnHost(nm) == nm.ConnectedClientsIds.Count;
            return _hostPlayers > 0 && _hostModded >= _hostPlayers;
        }
    }

    /// <summary>Host: that client said it runs SimpleOptimize.</summary>
    internal static bool ClientRuns(ulong clientId) => _modded.Contains(clientId);

    internal static void Reset()
    {
        _modded.Clear();
        _hostModded = _hostPlayers = 0;
        // The spray table too: client ids start again in each session, so old entries would colour new players' cans.
        SprayOwners.Reset();
    }

    // Called at each round start, after Reset.
    internal static void Register()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm?.CustomMessagingManager == null) return;
        if (nm.IsHost)
        {
            nm.CustomMessagingManager.RegisterNamedMessageHandler(HelloMsg, OnHello);
        }
        else if (nm.IsClient)
        {
            nm.CustomMessagingManager.RegisterNamedMessageHandler(CountMsg, OnCount);
            using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
            {
                nm.CustomMessagingManager.SendNamedMessage(HelloMsg, NetworkManager.ServerClientId, w,
                    NetworkDelivery.Reliable);
            }
        }
        SprayOwners.Register();
    }

    /// <summary>
    /// Sends this player's spray choice and re-colours the cans; returns how many cans were refreshed.
    /// </summary>
    internal static int PushSpray()
    {
        SprayOwners.SendMine();
        return SprayColor.ReapplyAll();
    }

    internal static string StatusFragment()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || (nm.IsHost && nm.ConnectedClientsIds.Count <= 1)) return "solo";
        if (nm.IsHost) return $"{ModdedOnHost(nm)}/{nm.ConnectedClientsIds.Count} players run SimpleOptimize";
        if (_hostPlayers == 0) return "no SimpleOptimize count from the host yet";
        return $"{_hostModded}/{_hostPlayers} players run SimpleOptimize (host's count)";
    }

    // The host itself plus every connected client that said so.
    private static int ModdedOnHost(NetworkManager nm)
    {
        int n = 0;
        foreach (ulong id in nm.ConnectedClientsIds)
        {
            if (id == nm.LocalClientId || _modded.Contains(id)) n++;
        }
        return n;
    }

    private static void OnHello(ulong sender, FastBufferReader reader)
    {
        try
        {
            // A repeated hello changes nothing and sends nothing.
            if (!_modded.Add(sender)) return;
            Plugin.Logger.LogInfo($"[Handshake] client {sender} runs SimpleOptimize.");
            SendCount();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[Handshake.OnHello] {e}");
        }
    }

    // Host: sends every client the lobby's count, on each hello and whenever a client connects or leaves.
    internal static void SendCount()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm?.CustomMessagingManager == null || !nm.IsHost) return;
        int modded = ModdedOnHost(nm);
        int players = nm.ConnectedClientsIds.Count;
        Plugin.Logger.LogInfo($"[Handshake] {modded}/{players} players run SimpleOptimize.");
        using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
        {
            w.WriteValueSafe(modded);
            w.WriteValueSafe(players);
            nm.CustomMessagingManager.SendNamedMessageToAll(CountMsg, w, NetworkDelivery.Reliable);
        }
    }

    private static void OnCount(ulong sender, FastBufferReader reader)
    {
        try
        {
            // The count is accepted only from the server.
            if (sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out int modded);
            reader.ReadValueSafe(out int players);
            _hostModded = modded;
            _hostPlayers = players;
            Plugin.Logger.LogInfo($"[Handshake] host: {modded}/{players} players run SimpleOptimize.");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[Handshake.OnCount] {e}");
        }
    }
}

/// <summary>
/// On the host: a client connected or left, so every client gets the lobby's new count.
/// </summary>
[HarmonyPatch]
internal static class SuiteHandshakeLobbyPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => new[]
    {
        AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect)),
        AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.OnClientDisconnect)),
    };

    [HarmonyPostfix]
    private static void Postfix() => SuiteHandshake.SendCount();
}
