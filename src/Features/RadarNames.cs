using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOptimize.Core;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Keeps the monitor labels attached to the right player, and puts the host's list order on the joiners'
    /// monitors.
    /// </summary>
    internal static class RadarNames
    {
        /// <summary>
        /// The message name must be the same on host and joiners; a joiner only receives messages
        /// sent under this name.
        /// </summary>
        internal const string Msg = "SimpleOptimize.RadarOrder";
        /// <summary>
        /// This is the first byte of every message, and a receiver drops any message whose value
        /// differs.
        /// </summary>
        private const byte Proto = 1;
        private const byte KindPlayer = 0;
        private const byte KindOther = 1;

        /// <summary>
        /// Name of each player slot as the host knows it, refreshed from every order it sends. Used for
        /// players this client could not name itself.
        /// </summary>
        private static readonly Dictionary<int, string> _hostNames = new Dictionary<int, string>();

        /// <summary>Last fingerprint sent, to repeat only when the order really changed.</summary>
        private static string _lastSent = "";

        /// <summary>
        /// Set by the radar patches; the host's Tick clears it and broadcasts.
        /// </summary>
        private static bool _dirty;

        private static bool On => ModConfig.FixRadarNames != null && ModConfig.FixRadarNames.Value;
        private static bool SyncOn => On && ModConfig.SyncRadarOrder != null && ModConfig.SyncRadarOrder.Value;

        /// <summary>Start of a session (host and joiner): reset the state, let a joiner receive the host's
        /// order, and start the relabel loop.</summary>
        internal static void StartSession()
        {
            try
            {
                _hostNames.Clear();
                _lastSent = "";
                _dirty = true;

                var nm = NetworkManager.Singleton;
                // Only a pure client registers for the message: the host is where the order comes
                // from, and it never applies one.
                if (nm?.CustomMessagingManager != null && nm.IsClient && !nm.IsHost)
                {
                    nm.CustomMessagingManager.RegisterNamedMessageHandler(Msg, OnOrder);
                }

                // A second session would otherwise run two relabel loops at once.
                if (_tick != null)
                {
                    CoroutineRunner.Instance.StopCoroutine(_tick);
                }
                _tick = CoroutineRunner.Instance.StartCoroutine(Tick());
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RadarNames.StartSession] {e}");
            }
        }

        internal static void MarkDirty() => _dirty = true;

        private static Coroutine _tick;

        /// <summary>
        /// Every second: relabel the monitor, and on the host send the joiners the order of the list when
        /// something asked for it (<see cref="_dirty"/>), or every 10 ticks anyway.
        /// </summary>
        private static IEnumerator Tick()
        {
            var wait = new WaitForSecondsRealtime(1f);
            int n = 0;
            while (true)
            {
                yield return wait;
                // Until StartOfRound exists, this skips the tick and also leaves the host's
                // counter alone.
                if (StartOfRound.Instance == null)
                {
                    continue;
                }
                Relabel(StartOfRound.Instance.mapScreen);

                var nm = NetworkManager.Singleton;
                if (nm != null && nm.IsHost)
                {
                    // Unconditionally every 10 ticks, so a broadcast skipped earlier is still repeated.
                    if (!_dirty && ++n % 10 != 0)
                    {
                        continue;
                    }
                    _dirty = false;
                    // Even when forced, this sends nothing if the fingerprint has not changed
                    // since the last send.
                    Broadcast(force: false);
                }
            }
        }

        private static bool Unresolved(string n) =>
            string.IsNullOrEmpty(n) || n == "unknown" || n == "Nameless";

        /// <summary>
        /// The name to show for a player: the game's own, or, on a joiner where that one was never resolved,
        /// the host's.
        /// </summary>
        private static string NameFor(PlayerControllerB p)
        {
            string n = p.playerUsername;
            var nm = NetworkManager.Singleton;
            // The host's name is used only when this client's own name is unresolved, and only for
            // a player who is in the game.
            if (Unresolved(n) && nm != null && !nm.IsHost &&
                (p.isPlayerControlled || p.isPlayerDead) &&
                _hostNames.TryGetValue((int)p.playerClientId, out var full) && !Unresolved(full))
            {
                return full;
            }
            return n;
        }

        /// <summary>
        /// Every entry that follows a player gets the right name, with equal names numbered apart in the
        /// list's current order, starting at the second one.
        /// </summary>
        internal static void Relabel(ManualCameraRenderer map)
        {
            try
            {
                if (!On || map?.radarTargets == null)
                {
                    return;
                }
                var list = map.radarTargets;
                var taken = new Dictionary<string, int>();
                bool changed = false;

                for (int i = 0; i < list.Count; i++)
                {
                    var t = list[i];
                    // Entries that are not players, such as radar boosters, keep the name the game
                    // gave them.
                    if (t == null || t.isNonPlayer || t.transform == null)
                    {
                        continue;
                    }
                    var p = t.transform.GetComponent<PlayerControllerB>();
                    if (p == null)
                    {
                        continue;
                    }

                    string correct = NameFor(p);
                    if (string.IsNullOrEmpty(correct))
                    {
                        continue;
                    }

                    // Only players in the game are numbered.
                    if (p.isPlayerControlled || p.isPlayerDead)
                    {
                        // The first holder of a name keeps it as is; later ones get a number, so a
                        // second "Sam" becomes "Sam2" and a third becomes "Sam3".
                        taken.TryGetValue(correct, out int seen);
                        taken[correct] = ++seen;
                        if (seen > 1)
                        {
                            correct += seen;
                        }
                    }

                    // An entry is renamed only when its label differs, so a correct list logs
                    // nothing and marks nothing changed.
                    if (t.name != correct)
                    {
                        Plugin.Logger.LogInfo($"[Radar] monitor entry #{i} follows {p.gameObject.name} (slot {p.playerClientId}) " +
                            $"but was labelled '{t.name}'; now '{correct}'.");
                        t.name = correct;
                        changed = true;
                    }
                }

                // This still runs when nothing changed, so a label set by some other path is
                // brought back in line.
                RefreshLabel(map, changed);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RadarNames.Relabel] {e}");
            }
        }

        /// <summary>
        /// Shows the name of the entry at the followed index on the monitor's name label.
        /// </summary>
        private static void RefreshLabel(ManualCameraRenderer map, bool changed)
        {
            var sor = StartOfRound.Instance;
            // Only the main ship monitor has a player-name label; any other renderer is left
            // alone.
            if (sor == null || map != sor.mapScreen || sor.mapScreenPlayerName == null)
            {
                return;
            }
            int idx = map.targetTransformIndex;
            // The followed index can point past the end of the list just after an entry is
            // removed, so it is checked before use.
            if (idx < 0 || idx >= map.radarTargets.Count || map.radarTargets[idx] == null)
            {
                return;
            }
            string label = map.radarTargets[idx].name ?? "";
            if (changed || sor.mapScreenPlayerName.text != label)
            {
                sor.mapScreenPlayerName.text = label;
            }
        }

        // --------------------------------------------------------------------------------------------
        // Host: sending the order of the list to the joiners.
        // --------------------------------------------------------------------------------------------

        /// <summary>
        /// A client connected: send it the order a few times while it finishes joining.
        /// </summary>
        internal static void OnHostClientConnected(ulong clientId)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (!SyncOn || nm == null || !nm.IsHost || clientId == nm.LocalClientId)
                {
                    return;
                }
                // This is started in addition to the broadcasts, because a client that is still
                // loading may receive the order before it has a list to sort.
                CoroutineRunner.Instance.StartCoroutine(SendLater(clientId));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RadarNames.OnHostClientConnected] {e}");
            }
        }

        private static IEnumerator SendLater(ulong clientId)
        {
            // Each delay counts from the previous send, so the sends land about 3, 11 and 31
            // seconds after connecting.
            foreach (float delay in new[] { 3f, 8f, 20f })
            {
                yield return new WaitForSecondsRealtime(delay);
                var nm = NetworkManager.Singleton;
                // Stops as soon as the client leaves or this machine stops being the host.
                if (nm == null || !nm.IsHost || !nm.ConnectedClientsIds.Contains(clientId))
                {
                    break;
                }
                Send(new[] { clientId }, Build(out _));
            }
        }

        /// <summary>Current order as seen from the host: one row per entry, plus the fingerprint for change detection.</summary>
        private static List<(byte kind, ulong key, string name)> Build(out string fingerprint)
        {
            var rows = new List<(byte kind, ulong key, string name)>();
            var sb = new StringBuilder();
            var list = StartOfRound.Instance?.mapScreen?.radarTargets;
            if (list != null)
            {
                foreach (var t in list)
                {
                    if (t?.transform == null)
                    {
                        continue;
                    }
                    // Players are keyed by their slot, everything else by its network object.
                    var p = t.isNonPlayer ? null : t.transform.GetComponent<PlayerControllerB>();
                    if (p != null)
                    {
                        rows.Add((KindPlayer, p.playerClientId, t.name ?? ""));
                    }
                    else if (t.transform.GetComponent<NetworkObject>() is NetworkObject o)
                    {
                        rows.Add((KindOther, o.NetworkObjectId, t.name ?? ""));
                    }
                    else
                    {
                        continue;
                    }
                    var r = rows[rows.Count - 1];
                    // The fingerprint covers kind, key and name, so a rename alone also triggers a
                    // resend.
                    sb.Append(r.kind).Append(':').Append(r.key).Append(':').Append(r.name).Append('|');
                }
            }
            fingerprint = sb.ToString();
            return rows;
        }

        private static void Broadcast(bool force)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (!SyncOn || nm == null || !nm.IsHost)
                {
                    return;
                }
                var rows = Build(out var fp);
                // With force false, an unchanged order is never sent again; SendLater bypasses
                // this check by calling Send directly.
                if (!force && fp == _lastSent)
                {
                    return;
                }
                _lastSent = fp;

                // The host does not send to itself.
                var others = new List<ulong>();
                foreach (ulong id in nm.ConnectedClientsIds)
                {
                    if (id != nm.LocalClientId)
                    {
                        others.Add(id);
                    }
                }
                if (others.Count > 0)
                {
                    Send(others, rows);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RadarNames.Broadcast] {e}");
            }
        }

        // Message: protocol byte, row count, then kind, key and name for each row.
        private static void Send(
            IReadOnlyList<ulong> to, List<(byte kind, ulong key, string name)> rows)
        {
            var nm = NetworkManager.Singleton;
            // An empty list is never sent, so a joiner's list is not reordered to nothing.
            if (nm?.CustomMessagingManager == null || rows.Count == 0)
            {
                return;
            }
            // Starts with 256 bytes and may grow to 16384; a larger message makes WriteValueSafe
            // throw, and Broadcast catches that and logs it.
            using (var w = new FastBufferWriter(256, Allocator.Temp, 16384))
            {
                w.WriteValueSafe(Proto);
                w.WriteValueSafe(rows.Count);
                foreach (var r in rows)
                {
                    w.WriteValueSafe(r.kind);
                    w.WriteValueSafe(r.key);
                    w.WriteValueSafe(r.name);
                }
                foreach (var id in to)
                {
                    // The same writer is sent to each recipient, so the message is built once.
                    nm.CustomMessagingManager.SendNamedMessage(Msg, id, w, NetworkDelivery.Reliable);
                }
            }
        }

        private static void OnOrder(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Only the server may set the order; a message from another client is ignored.
                if (sender != NetworkManager.ServerClientId || !SyncOn)
                {
                    return;
                }
                reader.ReadValueSafe(out byte proto);
                if (proto != Proto)
                {
                    return;
                }
                reader.ReadValueSafe(out int count);
                // This bounds the list capacity taken from the message before it is allocated; a
                // negative or very large count drops the message.
                if (count < 0 || count > 1024)
                {
                    return;
                }
                var rows = new List<(byte kind, ulong key, string name)>(count);
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out byte kind);
                    reader.ReadValueSafe(out ulong key);
                    reader.ReadValueSafe(out string name);
                    rows.Add((kind, key, name));
                }
                Apply(rows);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RadarNames.OnOrder] {e}");
            }
        }

        /// <summary>
        /// Put the list into the host's order. Entries the host sent are placed in its order; entries it did
        /// not send keep their relative order after them. Nothing is removed or created, and the followed
        /// entry stays followed at its new index.
        /// </summary>
        private static void Apply(List<(byte kind, ulong key, string name)> rows)
        {
            var map = StartOfRound.Instance?.mapScreen;
            if (map?.radarTargets == null)
            {
                return;
            }

            // Remember the host's player names, for entries this client could not name itself.
            _hostNames.Clear();
            foreach (var r in rows)
            {
                if (r.kind == KindPlayer && !string.IsNullOrEmpty(r.name))
                {
                    // Without the host's duplicate number.
                    _hostNames[(int)r.key] = StripDupSuffix(r.name, (int)r.key);
                }
            }

            var cur = map.radarTargets;
            // The followed entry is tracked by its transform, because its index changes when the
            // list is reordered.
            var followed = map.targetTransformIndex >= 0 && map.targetTransformIndex < cur.Count
                ? cur[map.targetTransformIndex]?.transform
                : null;

            var pool = new List<TransformAndName>(cur);
            var ordered = new List<TransformAndName>(cur.Count);
            foreach (var r in rows)
            {
                // Each entry is taken from the pool at most once, so duplicate or unknown rows
                // from the host add nothing.
                int i = pool.FindIndex(t => Matches(t, r.kind, r.key));
                if (i >= 0)
                {
                    ordered.Add(pool[i]);
                    pool.RemoveAt(i);
                }
            }
            ordered.AddRange(pool);

            bool changed = false;
            // The lists are always the same length, because every entry of cur ends up in ordered
            // exactly once.
            for (int i = 0; i < ordered.Count && !changed; i++)
            {
                changed = ordered[i] != cur[i];
            }
            if (changed)
            {
                // The list is replaced only when the order differs, so the game's list is left
                // untouched when nothing moves.
                map.radarTargets = ordered;
                if (followed != null)
                {
                    int at = ordered.FindIndex(t => t?.transform == followed);
                    if (at >= 0)
                    {
                        map.targetTransformIndex = at;
                    }
                }
                Plugin.Logger.LogInfo($"[Radar] lined up the monitor list with the host's order ({ordered.Count} entries).");
            }
            // This relabels even when nothing moved, since the host names may have changed.
            Relabel(map);
        }

        /// <summary>Removes a duplicate's number suffix ("Name2") when the rest is the slot's own username.</summary>
        private static string StripDupSuffix(string label, int slot)
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players != null && slot >= 0 && slot < players.Length && players[slot] != null)
            {
                string full = players[slot].playerUsername;
                // The number is removed only if the rest of the label is this slot's own username
                // followed by digits, so "Sam2" on Sam's slot becomes "Sam", while a name like
                // "R2" on another slot stays as it is.
                if (!string.IsNullOrEmpty(full) && label.StartsWith(full) && label.Length > full.Length &&
                    int.TryParse(label.Substring(full.Length), out _))
                {
                    return full;
                }
            }
            return label;
        }

        private static bool Matches(TransformAndName t, byte kind, ulong key)
        {
            if (t?.transform == null)
            {
                return false;
            }
            if (kind == KindPlayer)
            {
                if (t.isNonPlayer)
                {
                    return false;
                }
                var p = t.transform.GetComponent<PlayerControllerB>();
                return p != null && p.playerClientId == key;
            }
            var o = t.transform.GetComponent<NetworkObject>();
            // A NetworkObject key must not match a player, because players are matched by slot
            // only.
            return o != null && o.NetworkObjectId == key && t.transform.GetComponent<PlayerControllerB>() == null;
        }
    }

    // ------------------------------------------------------------------------------------------------
    // When the game rebuilds or changes radarTargets, put the labels back right away and ask for the order
    // to be sent again.
    // ------------------------------------------------------------------------------------------------

    [HarmonyPatch(typeof(ManualCameraRenderer), nameof(ManualCameraRenderer.SyncOrderOfRadarBoostersInList))]
    internal static class RadarNamesSortPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ManualCameraRenderer __instance)
        {
            RadarNames.Relabel(__instance);
            RadarNames.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(ManualCameraRenderer), nameof(ManualCameraRenderer.AddTransformAsTargetToRadar))]
    internal static class RadarNamesAddPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ManualCameraRenderer __instance)
        {
            RadarNames.Relabel(__instance);
            RadarNames.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(ManualCameraRenderer), nameof(ManualCameraRenderer.RemoveTargetFromRadar))]
    internal static class RadarNamesRemovePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ManualCameraRenderer __instance)
        {
            RadarNames.Relabel(__instance);
            RadarNames.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(ManualCameraRenderer), nameof(ManualCameraRenderer.ChangeNameOfTargetTransform))]
    internal static class RadarNamesRenamePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ManualCameraRenderer __instance)
        {
            RadarNames.Relabel(__instance);
            RadarNames.MarkDirty();
        }
    }

    /// <summary>
    /// A player's values (his username among them) arrived: relabel.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "SendNewPlayerValuesClientRpc")]
    internal static class RadarNamesValuesPatch
    {
        /// <summary>
        /// Runs after other postfixes, so the username set by the RPC is already there when
        /// relabelling.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            RadarNames.Relabel(StartOfRound.Instance?.mapScreen);
            RadarNames.MarkDirty();
        }
    }

    /// <summary>
    /// A player connected: relabel.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc))]
    internal static class RadarNamesConnectPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            RadarNames.Relabel(StartOfRound.Instance?.mapScreen);
            RadarNames.MarkDirty();
        }
    }

    /// <summary>
    /// A player disconnected: relabel.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerDC))]
    internal static class RadarNamesDcPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            RadarNames.Relabel(StartOfRound.Instance?.mapScreen);
            RadarNames.MarkDirty();
        }
    }

    /// <summary>
    /// Before the terminal matches a player's name, make sure the labels are right.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class RadarNamesTerminalPatch
    {
        /// <summary>
        /// Runs before the terminal looks up a name, so it matches the current labels.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix()
        {
            RadarNames.Relabel(StartOfRound.Instance?.mapScreen);
        }
    }

    /// <summary>
    /// On the host: a client connected, send it the order.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect))]
    internal static class RadarNamesHostConnectPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ulong clientId)
        {
            RadarNames.OnHostClientConnected(clientId);
        }
    }
}
