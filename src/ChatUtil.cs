/*
 * Wraps a message in rich-text colour tags behind a fixed label and posts it to chat, locally by
 * default or through the HUD's server RPC when broadcast is set; errors are logged, never thrown.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace SimpleOptimize;

internal static class ChatUtil
{
    internal static void Send(string message, bool broadcast = false)
    {
        try
        {
            var hud = HUDManager.Instance;
            if (hud == null) return;
            string formatted = "<color=#7dc47a>Optimize</color>: <color=#e8e86a>" + message + "</color>";
            if (broadcast)
                hud.AddTextMessageServerRpc(formatted);
            else
                hud.AddChatMessage(formatted, "", -1, false);
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogError($"[ChatUtil.Send] {ex}");
        }
    }
}
