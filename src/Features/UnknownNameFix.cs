using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;

namespace SimpleOptimize.Features;

// A player's name comes from Steam, and Steam can fill it in late. Until then the player keeps the placeholder "unknown".
// The name is cleaned the same way the game cleans names, then written everywhere the game shows it.
internal static class UnknownNameFix
{
    /// <summary>
    /// Steam ids with a name request in flight; an id leaves the set when its change event arrives,
    /// so each request is applied at most once.
    /// </summary>
    private static readonly HashSet<ulong> _pending = new();
    private static bool _subscribed;

    internal static int Fixed { get; private set; }

    /// <summary>
    /// Empty, "unknown" and "Nameless" all count as unresolved, so a cleaned name that comes out
    /// empty is never written.
    /// </summary>
    internal static bool IsUnresolved(string name) => string.IsNullOrEmpty(name) || name == "unknown" || name == "Nameless";

    // Asks Steam for the name of every present player whose name is still unresolved.
    private static void RequestMissing()
    {
        try
        {
            if (!ModConfig.FixUnknownNames.Value || !SteamClient.IsValid) return;
            var sor = StartOfRound.Instance;
            if (sor?.allPlayerScripts == null) return;
            // Subscribes once for the life of the process; the flag keeps repeated RPCs from
            // stacking duplicate handlers.
            if (!_subscribed) { SteamFriends.OnPersonaStateChange += OnPersonaChanged; _subscribed = true; }
            foreach (var p in sor.allPlayerScripts)
            {
                if (p == null || p.playerSteamId == 0) continue;
                if (!IsUnresolved(p.playerUsername)) continue;
                // Only a player who is actually in the game.
                bool present = p.isPlayerControlled || p.isPlayerDead;
                if (!present) continue;
                // A true result means the data is being fetched and a change event will follow;
                // false means Steam already holds it.
                if (SteamFriends.RequestUserInformation(p.playerSteamId, true))
                {
                    if (_pending.Add(p.playerSteamId)) Plugin.Logger.LogInfo($"[Names] asking Steam for the name of player {p.playerClientId} ({p.playerSteamId})");
                }
                else
                {
                    // Steam already has the name, so no change event will come.
                    Apply(p.playerSteamId);
                }
            }
        }
        catch (Exception ex) { Plugin.Logger.LogError($"[UnknownNameFix.RequestMissing] {ex}"); }
    }

    // Steam answers a name request with a change event; only requested players are handled.
    private static void OnPersonaChanged(Friend friend)
    {
        try
        {
            // Change events fire for every friend update, so anything not requested here is
            // ignored.
            if (!_pending.Remove(friend.Id.Value)) return;
            Apply(friend.Id.Value);
        }
        catch (Exception ex) { Plugin.Logger.LogError($"[UnknownNameFix.OnPersonaChanged] {ex}"); }
    }

    // Writes the Steam name of the first player with that Steam id whose name is still unresolved.
    private static void Apply(ulong steamId)
    {
        var sor = StartOfRound.Instance;
        if (sor?.allPlayerScripts == null) return;
        for (int i = 0; i < sor.allPlayerScripts.Length; i++)
        {
            var p = sor.allPlayerScripts[i];
            if (p == null || p.playerSteamId != steamId || !IsUnresolved(p.playerUsername)) continue;
            string name = Clean(p, new Friend(steamId).Name);
            // Stops at the first matching slot even when the Steam name is unusable; the id stays
            // unpending until a later request.
            if (IsUnresolved(name)) return; // Steam gave us nothing usable - leave it rather than write garbage
            SetName(p, i, name, "Steam");
            return;
        }
    }

    // Sanitise the way the game does, so names look the same whichever way they were set.
    internal static string Clean(PlayerControllerB p, string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        string name = p.NoPunctuation(raw);
        // Strips everything but word characters, dots and underscores, after the game's own
        // punctuation removal.
        name = Regex.Replace(name, @"[^\w\._]", "");
        if (name.Length > 32) name = name.Substring(0, 32);
        // Example: "Al" becomes "Al0"; a 40-character name is cut to 32 first, so the result never
        // exceeds 32.
        if (name.Length > 0 && name.Length <= 2) name += "0";    // short names get a trailing "0", as the game does
        return name;
    }

    // Writes the name to the player, the head billboard, the player list and the radar monitor.
    internal static void SetName(PlayerControllerB p, int i, string name, string source)
    {
        var sor = StartOfRound.Instance;
        p.playerUsername = name;
        if (p.usernameBillboardText != null) p.usernameBillboardText.text = name;
        if (p.quickMenuManager != null) p.quickMenuManager.AddUserToPlayerList(p.playerSteamId, name, i);
        if (sor != null && sor.mapScreen != null) sor.mapScreen.ChangeNameOfTargetTransform(p.transform, name);
        // Counts every write, including repeats for the same player.
        Fixed++;
        Plugin.Logger.LogInfo($"[Names] player {p.playerClientId} is {name} (from {source})");
    }

    /// <summary>
    /// Runs after the game pushes new player values, when Steam ids are known but names may still
    /// be placeholders.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "SendNewPlayerValuesClientRpc")]
    private static class NewPlayerValuesPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => RequestMissing();
    }
}
