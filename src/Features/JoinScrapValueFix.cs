using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Patches the server RPC that sends a joining client the ship state, including the values of
    /// items already on the map.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "SyncShipUnlockablesServerRpc")]
    internal static class JoinScrapValueFix
    {
        private const int Vanilla = 500;

        // One warning per session is plenty.
        private static bool _warned;

        /// <summary>
        /// Limit used by the server's join sync; taken from the config in <see cref="Prefix"/>.
        /// </summary>
        private static int _cap = Vanilla;

        /// <summary>Called by the patched IL right after the server's limit is loaded; returns the larger of it and the cap.</summary>
        public static int Limit(int vanilla) => vanilla > _cap ? vanilla : _cap;

        /// <summary>
        /// Takes the cap from the config, and on the server logs how many items the join sync will send.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix()
        {
            try
            {
                // The clamp keeps the cap between 500 and 20000, so a config of 0 gives 500 and
                // one of 50000 gives 20000; with the fix off the cap stays at 500 and Limit
                // returns the game's own value.
                _cap = ModConfig.FixJoinScrapValues.Value
                    ? Mathf.Clamp(ModConfig.JoinSyncMaxItems.Value, Vanilla, 20000)
                    : Vanilla;

                // Only the server runs the join sync, so only the server counts items and logs.
                if (!ModConfig.FixJoinScrapValues.Value ||
                    NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                {
                    return;
                }
                // This finds every active GrabbableObject in the scene, which is costly, but it
                // runs once per call to this RPC.
                int count = UnityEngine.Object.FindObjectsByType<GrabbableObject>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None).Length;
                // At 500 items or fewer the game's own limit already covers everything, so there
                // is nothing to report.
                if (count <= Vanilla)
                {
                    return;
                }

                Plugin.Logger.LogInfo($"[JoinScrapValues] join sync: {count} item(s) on the map, " +
                    $"sending up to {_cap} (vanilla stops at {Vanilla}).");
                // Items past the cap are still left out, and the warning says which ones are
                // dropped first.
                if (count > _cap && !_warned)
                {
                    _warned = true;
                    Plugin.Logger.LogWarning($"[JoinScrapValues] {count} items is more than " +
                        $"[Fixes] JoinSyncMaxItems = {_cap}: the farthest {count - _cap} from the map centre still " +
                        "show $0 to joiners.");
                }
            }
            catch (Exception e)
            {
                // If reading the config fails, the patched RPC falls back to the game's own limit.
                _cap = Vanilla;
                Plugin.Logger.LogError($"[JoinScrapValues] {e}");
            }
        }

        /// <summary>
        /// Lifts the server's hard limit of 500 by passing it through <see cref="Limit"/>. Warns if the game is
        /// updated and the IL no longer holds exactly one such constant.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes)
        {
            var seq = new List<CodeInstruction>(codes);
            int replaced = 0;
            for (int i = 0; i < seq.Count; i++)
            {
                // Only an ldc.i4 carrying 500 is matched; if the compiler emits a short form such
                // as ldc.i4.s, this match does not happen.
                if (seq[i].opcode == OpCodes.Ldc_I4 && seq[i].operand is int op && op == Vanilla)
                {
                    // The call is inserted after the constant, so Limit takes 500 off the stack
                    // and leaves max(500, _cap) in its place.
                    seq.Insert(i + 1, new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(JoinScrapValueFix), nameof(Limit))));
                    replaced++;
                    // This skips over the inserted call so the loop does not look at it again.
                    i++;
                }
            }
            // Zero matches leave the IL as it was; more than one means every 500 in the method was
            // raised, which may touch code that has nothing to do with the limit.
            if (replaced != 1)
            {
                Plugin.Logger.LogWarning($"[JoinScrapValues] expected one '{Vanilla}' in SyncShipUnlockablesServerRpc, " +
                    $"found {replaced} (game update?)" + (replaced == 0 ? "; vanilla cap kept." : "; all of them were lifted."));
            }
            return seq;
        }
    }
}
