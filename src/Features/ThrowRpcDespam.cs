using System;
using HarmonyLib;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Drops the vanilla "ThrowObjectClientRpc called for an object..." error lines that desynced client drops
    /// produce (vanilla already ignores the bad request). Every other error line goes through.
    /// </summary>
    [HarmonyPatch(typeof(Debug), "LogError", new Type[] { typeof(object) })]
    internal static class ThrowRpcDespam
    {
        private const string SpamPrefix = "ThrowObjectClientRpc called for an object";

        [HarmonyPrefix]
        private static bool Prefix(object message)
        {
            try
            {
                if (!ModConfig.MuteThrowRpcSpam.Value || !(message is string text)) return true;
                if (!text.StartsWith(SpamPrefix, StringComparison.Ordinal)) return true;
                // Returning false skips the original Debug.LogError.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[ThrowRpcDespam] " + e);
                return true;
            }
        }
    }
}
