using HarmonyLib;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Silences Debug.Log output while the vehicle collects items into the truck.
    ///
    /// A prefix sets a flag for the duration of CollectItemsInTruck and a
    /// finalizer clears it; a prefix on Debug.Log(object) skips the call while
    /// the flag is set.
    /// </summary>
    [HarmonyPatch(typeof(VehicleController), "CollectItemsInTruck")]
    internal static class TruckCollectDespam
    {
        // Main thread only.
        private static bool _inCollect;

        internal static int SuppressedCalls { get; private set; }

        [HarmonyPrefix]
        private static void Prefix()
        {
            if (ModConfig.MuteTruckCollectSpam.Value)
            {
                // Set only when the setting is on, so the Debug.Log prefix has nothing to skip
                // otherwise.
                _inCollect = true;
            }
        }

        /// <summary>
        /// A finalizer runs even if CollectItemsInTruck throws, so the flag can never stay on and
        /// mute logging for good.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer()
        {
            if (_inCollect)
            {
                _inCollect = false;
                // Counts muted collect runs, not individual muted log lines.
                SuppressedCalls++;
            }
        }

        [HarmonyPatch(typeof(Debug), "Log", new System.Type[] { typeof(object) })]
        private static class LogPatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                try
                {
                    // Returning false skips the original Debug.Log.
                    return !_inCollect;
                }
                catch
                {
                    return true;
                }
            }
        }
    }
}
