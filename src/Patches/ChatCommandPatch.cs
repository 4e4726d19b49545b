using System;
using HarmonyLib;
using SimpleOptimize.Core;

namespace SimpleOptimize.Patches
{
    // Claims SimpleOptimize's own chat commands before the message reaches the chat. When the router
    // handles the command the original is skipped; otherwise the message goes through untouched.
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.AddTextToChatOnServer))]
    internal static class ChatCommandPatch
    {
        /// <summary>
        /// Runs before other prefixes on this method, so a claimed command is decided before they
        /// act on the message.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix(string chatMessage, int playerId)
        {
            // A prefix that throws must never swallow chat or stop game code from running.
            try
            {
                // Null or empty messages go through to the vanilla chat.
                if (string.IsNullOrEmpty(chatMessage)) return true;

                string prefix = MatchPrefix(chatMessage);
                if (prefix == null) return true;

                // Only handle the command the local player typed.
                if (!CommandRouter.IsSenderTheLocalPlayer(playerId)) return true;

                // Only the matched prefix is cut off. For example, "<prefix> help " gives args
                // "help".
                string args = chatMessage.Substring(prefix.Length).Trim();
                // Route returns true when it handled the command, and returning false then skips
                // the vanilla send.
                return !CommandRouter.Route(args);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[ChatCommandPatch] {e}");
                return true;
            }
        }

        /// <summary>The configured prefix this message opens with, or null.</summary>
        static string MatchPrefix(string message)
        {
            string cmd = ModConfig.CommandPrefix.Value;
            // The main prefix is tried before the alternate one. If one prefix starts with the
            // other, this order decides how much is cut off.
            if (!string.IsNullOrEmpty(cmd) && message.StartsWith(cmd)) return cmd;

            string alt = ModConfig.AltCommandPrefix.Value;
            if (!string.IsNullOrEmpty(alt) && message.StartsWith(alt)) return alt;

            return null;
        }
    }
}
