using System.Collections;
using HarmonyLib;
using SimpleOptimize.Core;
using SimpleOptimize.Features;
using UnityEngine;

namespace SimpleOptimize.Patches;

// StartOfRound.Start is the reliable "now"; a Scene load can fire before
// another mod's loader has even picked the plugin up.
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
internal static class StartupPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            RenderOptimizer.EnsureRunning();
            TournamentGate.Register();
            RadarNames.StartSession();
            JoinNameSync.StartSession();
            VoiceRelinkFix.StartSession();
            SpectateAvatarFix.StartSession();
            // The delayed announce needs a coroutine host, because a static patch class cannot run
            // coroutines itself.
            CoroutineRunner.Instance.StartCoroutine(Line());
        }
        catch (System.Exception ex) { Plugin.Logger.LogError($"[StartupPatch] {ex}"); }
    }

    private static IEnumerator Line()
    {
        // The announcement waits three seconds after round start.
        yield return new WaitForSeconds(3f);
        SuiteAnnounce.MaybeAnnounce("local.simpleoptimize");
    }
}
