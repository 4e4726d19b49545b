using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using SimpleOptimize.Core;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Speeds up the player ship's landing and takeoff: the waits of both coroutines are divided
    /// and the ship's animator runs faster. Decided (latched) once per transition, and only when
    /// every player runs SimpleOptimize or the game is solo.
    /// </summary>
    internal static class FastCompanyTransit
    {
        /// <summary>Scene name of the Company's moon.</summary>
        private const string CompanyScene = "CompanyBuilding";

        private static bool _engaged;
        private static float _speed = 1f;

        /// <summary>What the last latch decided, for /opt transit.</summary>
        internal static string LatchState { get; private set; } = "nothing yet";

        /// <summary>
        /// The latched speed while engaged and the option is on, else 1, so turning the option off
        /// takes effect at once.
        /// </summary>
        private static float Current => _engaged && ModConfig.FastCompanyTransit.Value ? _speed : 1f;

        /// <summary>Called by the patched IL on every wait literal; returns it divided by the current speed.</summary>
        public static float Wait(float seconds) => seconds / Current;

        /// <summary>
        /// The state-machine MoveNext of the ship's landing and takeoff coroutines.
        /// </summary>
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "ShipLandingSequence", "ShipTakeoffSequence" })
            {
                MethodInfo m = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(StartOfRound), name));
                if (m != null) yield return m;
                else Plugin.Logger.LogWarning($"[FastTransit] StartOfRound.{name} not found (game update?); its pacing stays vanilla.");
            }
        }

        private static readonly ConstructorInfo WaitCtor =
            AccessTools.Constructor(typeof(WaitForSeconds), new[] { typeof(float) });
        private static readonly MethodInfo WaitMethod =
            AccessTools.Method(typeof(FastCompanyTransit), nameof(Wait));

        /// <summary>
        /// Splices the Wait call after every float literal that is directly handed to
        /// new WaitForSeconds(float).
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes)
        {
            var list = new List<CodeInstruction>(codes);
            int n = 0;
            // Stops one short because each step also reads list[i + 1].
            for (int i = 0; i < list.Count - 1; i++)
            {
                // Stack is the literal; the inserted call consumes it and pushes the divided value
                // for the constructor, so `new WaitForSeconds(6f)` waits Wait(6f).
                if (list[i].opcode == OpCodes.Ldc_R4 && list[i + 1].Is(OpCodes.Newobj, WaitCtor))
                {
                    list.Insert(i + 1, new CodeInstruction(OpCodes.Call, WaitMethod));
                    n++;
                    // Skips the inserted call and the constructor.
                    i += 2;
                }
            }
            // Warns once per patched coroutine that had no match; its waits stay vanilla.
            if (n == 0)
                Plugin.Logger.LogWarning("[FastTransit] no WaitForSeconds literal found in a ship transit coroutine (game update?); vanilla pacing kept there.");
            return list;
        }

        /// <summary>
        /// Decides one transition ("landing" after the level is generated, "departure" at the
        /// end-of-game RPC), then syncs the animator.
        /// </summary>
        internal static void Latch(string phase)
        {
            try
            {
                float speed = Mathf.Max(1f, ModConfig.FastTransitSpeed.Value);
                string why = null;
                if (!ModConfig.FastCompanyTransit.Value) why = "option off";
                else if (!SuiteHandshake.EveryoneRuns) why = "not every player runs SimpleOptimize";
                else if (ModConfig.FastTransitCompanyOnly.Value && !AtCompany()) why = "not the Company's moon";
                _engaged = why == null;
                _speed = _engaged ? speed : 1f;
                LatchState = _engaged ? $"{phase} x{speed:0.#}" : $"{phase} vanilla ({why})";
                Plugin.Logger.LogInfo($"[FastTransit] {phase}: {(_engaged ? $"engaged at x{speed:0.#}" : $"vanilla ({why})")}.");
                SyncAnimatorSpeed();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[FastTransit.Latch] {e}");
            }
        }

        private static bool AtCompany()
        {
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && sor.currentLevel != null && sor.currentLevel.sceneName == CompanyScene;
        }

        /// <summary>
        /// The ship's animator runs at the latched speed while engaged and the option is on, else at 1.
        /// </summary>
        internal static void SyncAnimatorSpeed()
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || sor.shipAnimator == null) return;
                sor.shipAnimator.speed = Current;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[FastTransit.SyncAnimatorSpeed] {e}");
            }
        }
    }
}
