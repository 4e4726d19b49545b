using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Fix player names and avatars on the spectator HUD.
    ///
    /// A spectator box can be reused for a different player. After the game
    /// updates the spectator boxes, each box is checked against the Steam id it
    /// was drawn for; when the player changed, the name and avatar are redrawn.
    /// </summary>
    internal static class SpectateAvatarFix
    {
        private static bool On
        {
            // A missing config entry counts as on.
            get { return ModConfig.FixSpectatorAvatars == null || ModConfig.FixSpectatorAvatars.Value; }
        }

        // box GetInstanceID() -> steam id we drew it for. GetInstanceID
        // rather than a reference so the map does not extend the box's lifetime.
        // A MISSING entry means "never drawn".
        private static readonly Dictionary<int, ulong> _drawnFor = new Dictionary<int, ulong>();

        /// <summary>
        /// Instance ids from an earlier session could be reused by new boxes; clearing makes each
        /// first sight a fresh baseline.
        /// </summary>
        internal static void StartSession() { _drawnFor.Clear(); }

        internal static void Reconcile(string why)
        {
            try
            {
                if (!On)
                {
                    return;
                }
                HUDManager hud = HUDManager.Instance;
                if (hud == null || hud.spectatingPlayerBoxes == null || hud.spectatingPlayerBoxes.Count == 0)
                {
                    return;
                }

                foreach (KeyValuePair<Animator, PlayerControllerB> kv in hud.spectatingPlayerBoxes)
                {
                    Animator box = kv.Key;
                    PlayerControllerB target = kv.Value;
                    // A Steam id of 0 is skipped, so a player not yet identified never becomes a
                    // baseline or triggers a redraw.
                    if (box == null || target == null || target.playerSteamId == 0)
                    {
                        continue;
                    }

                    // A FRESH map entry is a BASELINE, not a mismatch: the first
                    // Reconcile on an existing box records who it was drawn for.
                    int key = box.GetInstanceID();
                    if (!_drawnFor.TryGetValue(key, out ulong drawn))
                    {
                        _drawnFor[key] = target.playerSteamId;
                        continue;
                    }

                    TextMeshProUGUI tmp = box.GetComponentInChildren<TextMeshProUGUI>(true);
                    // The avatar is redrawn only when the Steam id changed; a name that merely
                    // drifted is fixed by the cheaper branch below.
                    if (drawn != target.playerSteamId)
                    {
                        _drawnFor[key] = target.playerSteamId;

                        if (tmp != null)
                        {
                            tmp.text = target.playerUsername;
                        }
                        RawImage img = box.GetComponent<RawImage>();
                        // Avatars are only fetched when Steam is enabled; the name is still
                        // corrected without it.
                        if (img != null && GameNetworkManager.Instance != null && !GameNetworkManager.Instance.disableSteam)
                        {
                            HUDManager.FillImageWithSteamProfile(img, target.playerSteamId, true);
                        }
                        Plugin.Logger.LogInfo("[Avatars] spectator box for slot " + target.playerClientId
                            + " was drawn for Steam " + drawn + "; now " + target.playerUsername
                            + " (" + target.playerSteamId + ") [" + why + "]");
                    }
                    else if (tmp != null && !string.IsNullOrEmpty(target.playerUsername) && tmp.text != target.playerUsername)
                    {
                        tmp.text = target.playerUsername;
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError("[Avatars] " + e);
            }
        }

        // ONE postfix, run where UpdateBoxesSpectateUI has just finished.
        [HarmonyPatch(typeof(HUDManager), "UpdateBoxesSpectateUI")]
        private static class BoxesPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                SpectateAvatarFix.Reconcile("spectator list updated");
            }
        }
    }
}
