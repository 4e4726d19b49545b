/*
 * On each StartOfRound.Start, starts the render optimizer and starts or registers the session
 * features in a fixed order, ending with CruiserDockSync. After three seconds it calls
 * SuiteAnnounce.MaybeAnnounce. All the calls share one try block, so an exception is logged and
 * skips every call after the one that failed.
 */
using HarmonyLib;
using SimpleOptimize.Core;
using SimpleOptimize.Features;
using System.Collections;
using UnityEngine;

namespace SimpleOptimize.Patches
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class StartupPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            try
            {
                RenderOptimizer.EnsureRunning();
                TournamentGate.Register();
                RadarNames.StartSession();
                JoinNameSync.StartSession();
                VoiceRelinkFix.StartSession();
                SpectateAvatarFix.StartSession();
                CruiserDockSync.StartSession();
                // The announcement runs on the shared coroutine runner, three seconds after Start
                // rather than during it.
                CoroutineRunner.Instance.StartCoroutine(Line());
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError($"[StartupPatch] {e}");
            }
        }

        static IEnumerator Line()
        {
            yield return new WaitForSeconds(3f);
            SuiteAnnounce.MaybeAnnounce("local.simpleoptimize");
        }
    }
}
