/*
 * Sets the colour a spray paint can uses. After SprayPaintItem.Start it records the can's vanilla
 * colour and then calls ApplyForHolder. Before each AddSprayPaintLocal it calls ApplyForHolder
 * again, so whoever holds the can at that moment decides the colour.
 */
using HarmonyLib;
using SimpleOptimize.Features;
using UnityEngine;

namespace SimpleOptimize.Patches
{
    /// <summary>
    /// Applies the spray colour for whoever holds the can, remembering the vanilla colour first.
    /// </summary>
    [HarmonyPatch(typeof(SprayPaintItem), "Start")]
    internal static class SprayColorStartPatch
    {
        [HarmonyPostfix]
        static void Postfix(SprayPaintItem __instance)
        {
            try
            {
                // The vanilla colour is stored before ApplyForHolder can change it.
                SprayColor.RememberVanilla(__instance);
                SprayColor.ApplyForHolder(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError($"[SprayColorStartPatch] {e}");
            }
        }
    }

    [HarmonyPatch(typeof(SprayPaintItem), "AddSprayPaintLocal")]
    internal static class SprayColorPerPlayerPatch
    {
        /// <summary>
        /// As a prefix this runs before the paint is added. Errors are logged, and the spray still
        /// goes ahead.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(SprayPaintItem __instance)
        {
            try
            {
                SprayColor.ApplyForHolder(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError($"[SprayColorPerPlayerPatch] {e}");
            }
        }
    }
}
