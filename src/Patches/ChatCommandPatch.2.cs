using HarmonyLib;
using SimpleOptimize.Core;

namespace SimpleOptimize.Patches;

// Intercepts /... chat text before the server broadcasts it. The chat box
// normally broadcasts every message through AddTextToChatOnServer — a
// prefix that returns false eats the line instead. Only the local player's
// own messages are consumed, so the server owner can't forge commands by
// chatting on someone's behalf.
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.AddTextToChatOnServer))]
internal static class ChatCommandPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(string chatMessage, int playerId)
    {
        try
        {
            if (string.IsNullOrEmpty(chatMessage))
                return true;

            string matched = MatchPrefix(chatMessage);
            if (matched == null)
                return true;

            // Checked after the prefix match so ordinary chat never pays for the sender lookup.
            if (!CommandRouter.IsSenderTheLocalPlayer(playerId))
                return true;

            // Strips the matched prefix by its own length, so a multi-character prefix leaves no
            // stray characters in the command.
            string command = chatMessage.Substring(matched.Length).Trim();
            bool handled = CommandRouter.Route(command);
            // Returning false skips the vanilla broadcast, so a routed command never reaches other
            // players; an unhandled command falls through and is sent as normal chat.
            return !handled;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogError($"[ChatCommandPatch] {ex}");
            // On any error the message goes through as normal chat rather than being lost.
            return true;
        }
    }

    /// <summary>
    /// Returns the actual prefix string the message began with, so the route
    /// can be peeled off without assuming both prefixes are one char wide.
    /// </summary>
    private static string MatchPrefix(string message)
    {
        // The primary prefix is tried first, so when one prefix starts with the other the primary
        // wins.
        string primary = ModConfig.CommandPrefix.Value;
        if (!string.IsNullOrEmpty(primary) && message.StartsWith(primary))
            return primary;

        string alt = ModConfig.AltCommandPrefix.Value;
        if (!string.IsNullOrEmpty(alt) && message.StartsWith(alt))
            return alt;

        return null;
    }
}
