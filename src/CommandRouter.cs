/*
 * Splits a chat line into space-separated words and acts on the first word, which is compared
 * without any prefix. 'opt' and 'optimize' report feature counters or change ModConfig entries,
 * and 'help' prints usage text. Route returns true to claim a message and false to leave it for
 * other handlers. A failure is logged, reported in chat and still claimed. While the tournament
 * gate is active, the opt commands are refused but help still answers. IsSenderTheLocalPlayer
 * decides whether a chat sender id belongs to this machine's player.
 */
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOptimize.Features;
using UnityEngine;

namespace SimpleOptimize;

/// <summary>
/// Chat commands. Printed answers are local (AddChatMessage).
/// </summary>
internal static class CommandRouter
{
    /// <summary>
    /// A negative id is the unknown-sender value and counts as the local player;
    /// otherwise the id is compared with both of the local player's client ids.
    /// </summary>
    internal static bool IsSenderTheLocalPlayer(int playerId)
    {
        // Any exception is logged and answered with false, so a failure never makes a sender look
        // local.
        try
        {
            if (playerId < 0) return true;
            PlayerControllerB lp = GameNetworkManager.Instance?.localPlayerController;
            // Before a local player controller exists no id can match, so only the negative
            // unknown-sender case can return true.
            if (lp == null) return false;
            // Both ids are ulongs narrowed to int. With playerClientId 0 and actualClientId 3, ids
            // 0 and 3 both count as local and every other non-negative id does not.
            return playerId == (int)lp.playerClientId ||
                   playerId == (int)lp.actualClientId;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogError($"[CommandRouter.IsSenderTheLocalPlayer] {ex}");
            return false;
        }
    }

    /// <returns>true if the message was a command (handled or not).</returns>
    internal static bool Route(string raw)
    {
        try
        {
            // Any string that passes this test holds a non-space character, so the split below
            // yields at least one word and a[0] always exists.
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // Only spaces separate words, and runs of them collapse: 'opt   sleep  on' gives opt,
            // sleep, on. A tab stays inside its word.
            string[] a = raw.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Lower-casing makes every command and sub-command case-insensitive, because all
            // comparisons below use the lower-cased words.
            string cmd = a[0].ToLowerInvariant();
            // Only opt and optimize are blocked here; help and unknown words still fall through to
            // the switch below.
            if (Core.TournamentGate.Active)
            {
                if (cmd == "opt" || cmd == "optimize")
                {
                    ChatUtil.Send(
                        "Tournament mode: mod commands are off until the run ends.");
                    return true;
                }
            }
            switch (cmd)
            {
                case "opt":
                case "optimize":
                {
                    // Missing words become empty strings, so '/opt' alone reaches the status case
                    // and a bare sub-command reaches its usage or status branch.
                    string sub = a.Length >= 2 ? a[1].ToLowerInvariant() : "";
                    string arg = a.Length >= 3 ? a[2].ToLowerInvariant() : "";
                    switch (sub)
                    {
                        case "":
                        {
                            // Live metrics: the honest answer to "did it do anything".
                            float ms = Time.smoothDeltaTime * 1000f;
                            // Frame time is Unity's smoothed delta in ms, and FPS is 1000 divided
                            // by it: 16.7 ms prints about 60. A time of 0.01 ms or less prints 0
                            // instead of dividing by almost nothing. save-cap prints '?' while
                            // CurrentCap is 0 or below.
                            string msg =
                                $"Sleeping {ItemSleeper.SleepingCount} item(s) · " +
                                $"{RenderOptimizer.DeshadowedCount} de-shadowed · " +
                                $"{RenderOptimizer.HiddenCount} culled · " +
                                $"frame {ms:0.0}ms (~{(ms > 0.01f ? 1000f / ms : 0f):0} FPS). " +
                                $"sleep={(ModConfig.SleepShipItems.Value ? "on" : "off")} " +
                                $"shadows={(ModConfig.DisableShipItemShadows.Value ? "on" : "off")} " +
                                $"snap={(ModConfig.SnapAboardItems.Value ? "on" : "off")} " +
                                $"cull={(ModConfig.CullDistantShipItems.Value ? "on" : "off")} " +
                                $"save-cap={(ShipCapacityFix.CurrentCap > 0 ? ShipCapacityFix.CurrentCap.ToString() : "?")}" +
                                $" voices={VoiceLimit.Status}";
                            ChatUtil.Send(msg);
                            // The log copy adds two counters that the chat line leaves out.
                            Plugin.Logger.LogInfo(
                                $"[Optimizer] {msg} · truckLogStorms muted={TruckCollectDespam.SuppressedCalls}" +
                                $" · zeroAreaEmitters stopped={ZeroAreaParticleFix.DisabledCount}");
                            break;
                        }
                        // Each on/off toggle takes only the exact words on or off. Anything else,
                        // including no word, prints usage and leaves the entry unchanged.
                        case "sleep":
                            if (arg == "on" || arg == "off")
                            {
                                ModConfig.SleepShipItems.Value = arg == "on";
                                ChatUtil.Send("Item sleeping " + (arg == "on" ? "ON" : "OFF") + ".");
                            }
                            else ChatUtil.Send("Usage: /opt sleep on|off");
                            break;
                        case "snap":
                            if (arg == "on" || arg == "off")
                            {
                                ModConfig.SnapAboardItems.Value = arg == "on";
                                ChatUtil.Send("Instant settle aboard " + (arg == "on" ? "ON" : "OFF") + ".");
                            }
                            else ChatUtil.Send("Usage: /opt snap on|off");
                            break;
                        case "spray":
                        case "paint":
                            // With no argument the current colour status is printed first, then
                            // the usage line.
                            if (arg == "")
                            {
                                ChatUtil.Send(SprayColor.StatusFragment());
                                ChatUtil.Send(
                                    "Usage: /opt spray <index> · /opt spray #RRGGBB · /opt spray off");
                                break;
                            }
                            // Only the mode string changes here, so the stored index and hex
                            // survive for a later switch back to palette or custom.
                            if (arg == "off" || arg == "vanilla")
                            {
                                ModConfig.SprayColorMode.Value = "off";
                                ChatUtil.Send(
                                    "Spray colour back to vanilla (seeded) — " +
                                    Core.SuiteHandshake.PushSpray() +
                                    " can(s) refreshed. New cans only; already-sprayed decals keep their colour.");
                                break;
                            }
                            // Digits are tried as a palette index before any colour parse, so an
                            // all-digit argument never reaches TryParseColor.
                            if (int.TryParse(arg, out int idx))
                            {
                                int count = SprayColor.PaletteSize;
                                // The range check runs only when the palette size is above 0. With
                                // 8 colours, 7 is accepted and 8 or -1 rejected; with a size of 0,
                                // any integer is stored.
                                if (count > 0 && (idx < 0 || idx >= count))
                                {
                                    ChatUtil.Send(
                                        $"Palette index must be 0-{count - 1} ({count} colours on this prefab).");
                                    break;
                                }
                                // Both the index and the mode are written before PushSpray is
                                // called while building the reply.
                                ModConfig.SprayColorIndex.Value = idx;
                                ModConfig.SprayColorMode.Value = "palette";
                                ChatUtil.Send(
                                    $"Spray colour: palette #{idx} — {Core.SuiteHandshake.PushSpray()} can(s) refreshed.");
                                break;
                            }
                            if (SprayColor.TryParseColor(arg, out Color c))
                            {
                                // arg is already lower-cased, so 'FF00FF' is stored as '#ff00ff'.
                                // The hash is added only when it is missing.
                                ModConfig.SprayColorHex.Value = arg.StartsWith("#") ? arg : "#" + arg;
                                ModConfig.SprayColorMode.Value = "custom";
                                // PushSpray runs before LastTintProperty is read for the reply and
                                // for the 'none' check below.
                                int touched = Core.SuiteHandshake.PushSpray();
                                ChatUtil.Send(
                                    $"Spray colour: {ModConfig.SprayColorHex.Value} — {touched} can(s) refreshed " +
                                    $"(tint via {SprayColor.LastTintProperty}).");
                                if (SprayColor.LastTintProperty == "none")
                                    ChatUtil.Send(
                                        "⚠ That material exposes no known colour property — try a palette index instead.");
                                break;
                            }
                            // An argument that is not off or vanilla, not an integer and not a
                            // parseable colour ends here.
                            ChatUtil.Send(
                                "Usage: /opt spray <index> · /opt spray #RRGGBB · /opt spray off");
                            break;
                        case "cargo":
                        case "dropship":
                            // The third word picks the branch: on or off toggles the feature,
                            // wait/hold and speed/s read a fourth word, and anything else,
                            // including no word, prints status and the speed table.
                            if (arg == "on" || arg == "off")
                            {
                                ModConfig.FastDropship.Value = arg == "on";
                                ChatUtil.Send(
                                    "Fast cargo dropship " + (arg == "on" ? "ON" : "OFF") +
                                    " — " + FastDropship.StatusFragment());
                            }
                            else if (arg == "wait" || arg == "hold")
                            {
                                // /opt dropship wait on|off — the hold-until-opened switch.
                                string w = a.Length >= 4 ? a[3].ToLowerInvariant() : "";
                                // Without a valid fourth word the wait setting is shown, not
                                // changed.
                                if (w == "on" || w == "off")
                                {
                                    ModConfig.DropshipWaitForOpen.Value = w == "on";
                                    ChatUtil.Send(w == "on"
                                        ? "Dropship will WAIT until opened before leaving."
                                        : "Dropship leaves on the timer even if unopened — vanilla takes the items AND the credits if you miss it.");
                                }
                                else
                                    ChatUtil.Send(
                                        "Wait-until-opened is " +
                                        (ModConfig.DropshipWaitForOpen.Value ? "ON" : "off") +
                                        ". Usage: /opt dropship wait on|off");
                            }
                            else if (arg == "speed" || arg == "s")
                            {
                                // Only whole numbers 1 to 4 are stored, into a float entry: 'speed
                                // 3' stores 3, while 'speed 5' or 'speed 2.5' prints usage and the
                                // table.
                                string lvl = a.Length >= 4 ? a[3] : "";
                                if (int.TryParse(lvl, out int n) && n >= 1 && n <= 4)
                                {
                                    ModConfig.FastDropshipSpeed.Value = n;
                                    // The level is saved even while the feature is off, and a
                                    // reminder is appended to the reply.
                                    ChatUtil.Send(
                                        $"Dropship speed {n} — {FastDropship.Describe(n)}" +
                                        (ModConfig.FastDropship.Value ? "" : " (feature is OFF — /opt dropship on)"));
                                }
                                else
                                {
                                    ChatUtil.Send(
                                        "Usage: /opt dropship speed 1-4");
                                    ChatUtil.Send(FastDropship.SpeedTable());
                                }
                            }
                            else
                            {
                                // A null status fragment is sent as an empty message rather than
                                // passed on as null.
                                ChatUtil.Send(FastDropship.StatusFragment() ?? "");
                                ChatUtil.Send("Speeds: " + FastDropship.SpeedTable() +
                                              " · /opt dropship speed <#> · /opt dropship on|off");
                            }
                            break;
                        case "transit":
                            if (arg == "on" || arg == "off")
                            {
                                ModConfig.FastCompanyTransit.Value = arg == "on";
                                FastCompanyTransit.SyncAnimatorSpeed();
                                ChatUtil.Send(
                                    "Fast transit " + (arg == "on" ? "ON" : "OFF") +
                                    " — " + Core.SuiteHandshake.StatusFragment());
                            }
                            else
                            {
                                // Without on or off, the full state is reported. The divisor is
                                // printed with at most one decimal (3 prints x3, 2.5 prints x2.5),
                                // followed by the moon scope, the handshake status and the latch
                                // state.
                                ChatUtil.Send(
                                    $"Fast transit is {(ModConfig.FastCompanyTransit.Value ? "ON" : "off")} " +
                                    $"(x{ModConfig.FastTransitSpeed.Value:0.#}, " +
                                    $"{(ModConfig.FastTransitCompanyOnly.Value ? "Company only" : "all moons")}) · " +
                                    Core.SuiteHandshake.StatusFragment() +
                                    " · latched: " + FastCompanyTransit.LatchState);
                            }
                            break;
                        case "cull":
                            if (arg == "on" || arg == "off")
                            {
                                // The reply prints CullDistance rounded to whole metres, so 45.6
                                // prints 46m.
                                ModConfig.CullDistantShipItems.Value = arg == "on";
                                ChatUtil.Send(
                                    $"Distance culling {(arg == "on" ? "ON" : "OFF")} (beyond {ModConfig.CullDistance.Value:0}m).");
                            }
                            else ChatUtil.Send("Usage: /opt cull on|off");
                            break;
                        case "yeet":
                            if (arg == "on" || arg == "off")
                            {
                                ModConfig.FixCruiserYeet.Value = arg == "on";
                                ChatUtil.Send("Cruiser yeet fix " + (arg == "on" ? "ON" : "OFF") + ".");
                            }
                            else
                                ChatUtil.Send("Cruiser yeet fix is " +
                                              (ModConfig.FixCruiserYeet.Value ? "ON" : "off") +
                                              ". Usage: /opt yeet on|off");
                            break;
                        case "shadows":
                            if (arg == "on" || arg == "off")
                            {
                                ModConfig.DisableShipItemShadows.Value = arg == "on";
                                ChatUtil.Send("Shadow killing " + (arg == "on" ? "ON" : "OFF") + ".");
                            }
                            else ChatUtil.Send("Usage: /opt shadows on|off");
                            break;
                        // Unknown sub-words still reach the return true below, so they are claimed
                        // and answered with usage.
                        default:
                            ChatUtil.Send("Usage: /opt [sleep on|off | shadows on|off]");
                            break;
                    }
                    return true;
                }
                case "help":
                {
                    string sub = a.Length >= 2 ? a[1].ToLowerInvariant() : "";
                    // Only the empty topic and the three names below are answered; any other topic
                    // is left unclaimed.
                    switch (sub)
                    {
                        case "":
                            ChatUtil.Send("SimpleOptimize — /help optimize");
                            break;
                        case "optimize":
                        case "opt":
                        case "simpleoptimize":
                            ChatUtil.Send("Ship-item optimizer (your machine only): sleeping settled items + killing their shadows.");
                            ChatUtil.Send("/opt = status (counts + FPS) · /opt sleep on|off · /opt shadows on|off — items wake instantly when grabbed");
                            ChatUtil.Send("Also fixes the vanilla 250-item save cap (items past it despawn on reload) — host-side, automatic.");
                            break;
                        default:
                            return false; // not ours
                    }
                    return true;
                }
                // Any other first word is not handled here and is left unclaimed.
                default:
                    return false;
            }
        }
        catch (System.Exception ex)
        {
            // A failure inside a command is still claimed (true), unlike words that were never
            // commands.
            Plugin.Logger.LogError($"[CommandRouter.Route] {ex}");
            ChatUtil.Send("Command failed — see BepInEx log.");
            return true;
        }
    }
}
