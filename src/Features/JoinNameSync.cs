using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOptimize.Core;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Host name sync: a few seconds after each join the host sends its players' names to the
    /// clients running SimpleOptimize, and can re-send the game's own Steam ids message so every
    /// client looks the names up again. A client writes the host's names only into slots it still
    /// shows unresolved.
    /// </summary>
    internal static class JoinNameSync
    {
        /// <summary>Same name on host and clients; a client only receives messages sent under it.</summary>
        internal const string Msg = "SimpleOptimize.HostNames";
        /// <summary>First byte of every message; a receiver drops any message whose value differs.</summary>
        private const byte Proto = 1;

        /// <summary>Seconds after the join at which the passes run.</summary>
        private static readonly float[] PassTimes = { 2f, 8f, 20f };

        /// <summary>Passes started in this session, stopped when the next one starts.</summary>
        private static readonly List<Coroutine> _passes = new List<Coroutine>();

        /// <summary>Start of a session: forget the last one's passes, and let a client receive the host's names.</summary>
        internal static void StartSession()
        {
            try
            {
                foreach (Coroutine c in _passes)
                {
                    if (c != null)
                    {
                        CoroutineRunner.Instance.StopCoroutine(c);
                    }
                }
                _passes.Clear();

                var nm = NetworkManager.Singleton;
                // Only a pure client listens: the names come from the host.
                if (nm?.CustomMessagingManager != null && nm.IsClient && !nm.IsHost)
                {
                    nm.CustomMessagingManager.RegisterNamedMessageHandler(Msg, OnNames);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[JoinNameSync.StartSession] {e}");
            }
        }

        /// <summary>Host: a client connected; run the passes for it.</summary>
        internal static void OnHostClientConnected(ulong clientId)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (!ModConfig.HostNameSync.Value || nm == null || !nm.IsHost || clientId == nm.LocalClientId)
                {
                    return;
                }
                _passes.Add(CoroutineRunner.Instance.StartCoroutine(Passes(clientId)));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[JoinNameSync.OnHostClientConnected] {e}");
            }
        }

        private static IEnumerator Passes(ulong clientId)
        {
            float done = 0f;
            foreach (float at in PassTimes)
            {
                // Each wait is counted from the join, so the passes land 2, 8 and 20 s after it.
                yield return new WaitForSecondsRealtime(at - done);
                done = at;
                var nm = NetworkManager.Singleton;
                // Stops once the client left or this machine stopped being the host.
                if (nm == null || !nm.IsHost || !nm.ConnectedClientsIds.Contains(clientId))
                {
                    yield break;
                }
                // Caught per pass, so a failing pass does not cancel the later ones.
                try
                {
                    Pass(nm);
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"[JoinNameSync.Pass] {e}");
                }
            }
        }

        /// <summary>One pass: names to the modded clients, then the vanilla Steam ids message.</summary>
        private static void Pass(NetworkManager nm)
        {
            // Read live, so turning the option off mid-join stops the remaining passes' sends.
            if (!ModConfig.HostNameSync.Value)
            {
                return;
            }
            var sor = StartOfRound.Instance;
            if (sor?.allPlayerScripts == null)
            {
                return;
            }

            var to = new List<ulong>();
            foreach (ulong id in nm.ConnectedClientsIds)
            {
                if (id != nm.LocalClientId && SuiteHandshake.ClientRuns(id))
                {
                    to.Add(id);
                }
            }
            if (to.Count > 0)
            {
                SendNames(nm, sor.allPlayerScripts, to);
            }

            if (ModConfig.ResendSteamIds.Value && sor.localPlayerController != null)
            {
                var ids = new ulong[sor.allPlayerScripts.Length];
                for (int i = 0; i < ids.Length; i++)
                {
                    ids[i] = sor.allPlayerScripts[i] != null ? sor.allPlayerScripts[i].playerSteamId : 0;
                }
                sor.localPlayerController.SendNewPlayerValuesClientRpc(ids);
                Plugin.Logger.LogInfo("[Names] host re-sent the players' Steam ids.");
            }
        }

        // Message: protocol byte, entry count, then slot and name for each present player whose
        // name the host knows.
        private static void SendNames(NetworkManager nm, PlayerControllerB[] players, List<ulong> to)
        {
            var rows = new List<(int slot, string name)>();
            for (int i = 0; i < players.Length; i++)
            {
                var p = players[i];
                if (p != null && (p.isPlayerControlled || p.isPlayerDead) && !UnknownNameFix.IsUnresolved(p.playerUsername))
                {
                    rows.Add((i, p.playerUsername));
                }
            }
            if (rows.Count == 0 || nm.CustomMessagingManager == null)
            {
                return;
            }
            using (var w = new FastBufferWriter(256, Allocator.Temp, 4096))
            {
                w.WriteValueSafe(Proto);
                w.WriteValueSafe(rows.Count);
                foreach (var r in rows)
                {
                    w.WriteValueSafe(r.slot);
                    w.WriteValueSafe(r.name);
                }
                foreach (ulong id in to)
                {
                    nm.CustomMessagingManager.SendNamedMessage(Msg, id, w, NetworkDelivery.Reliable);
                }
            }
            Plugin.Logger.LogInfo($"[Names] host sent {rows.Count} name(s) to {to.Count} SimpleOptimize client(s).");
        }

        /// <summary>Client: the host's names; each is written only where this client's slot is still unresolved.</summary>
        private static void OnNames(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Only the server may send names; a message from another client is ignored.
                if (sender != NetworkManager.ServerClientId || !ModConfig.FixUnknownNames.Value)
                {
                    return;
                }
                reader.ReadValueSafe(out byte proto);
                if (proto != Proto)
                {
                    return;
                }
                reader.ReadValueSafe(out int count);
                var players = StartOfRound.Instance?.allPlayerScripts;
                for (int n = 0; n < count; n++)
                {
                    reader.ReadValueSafe(out int slot);
                    reader.ReadValueSafe(out string raw);
                    if (players == null || slot < 0 || slot >= players.Length || players[slot] == null)
                    {
                        continue;
                    }
                    var p = players[slot];
                    if (!UnknownNameFix.IsUnresolved(p.playerUsername))
                    {
                        continue;
                    }
                    string name = UnknownNameFix.Clean(p, raw);
                    if (!UnknownNameFix.IsUnresolved(name))
                    {
                        UnknownNameFix.SetName(p, slot, name, "host");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[JoinNameSync.OnNames] {e}");
            }
        }
    }

    /// <summary>
    /// On the host: a client connected, run the name passes for it.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect))]
    internal static class JoinNameSyncHostConnectPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ulong clientId)
        {
            JoinNameSync.OnHostClientConnected(clientId);
        }
    }
}
