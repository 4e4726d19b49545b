using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

// The plug-in's state is static and Harmony's patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleOptimize.Tests;

/// <summary>
/// Loads the plug-in once through the BepInEx stand-in, as the game does; each test then starts from a fresh scene
/// with the config back at its defaults.
/// </summary>
public abstract class GameTest
{
    internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "simpleoptimize-tests-" + Environment.ProcessId);
    /// <summary>What the console showed while BepInEx loaded the plug-in.</summary>
    internal static readonly string LoadOutput;
    protected static readonly List<string> Log = new List<string>();

    static GameTest()
    {
        Paths.ConfigPath = ConfigDir;
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        Chainloader.LoadPlugin(typeof(Plugin));
        Console.SetOut(console);
        LoadOutput = output.ToString();
        Application.logMessageReceived += (condition, stack, type) => Log.Add(condition);
        Plugin.Logger.LogEvent += (sender, e) => Log.Add(e.Data?.ToString());
    }

    protected GameTest()
    {
        StandInLoop.LoadScene();
        // What the last test's round left pending on the plug-in's kept coroutine runner runs out with no HUD.
        StandInLoop.Run(4f);
        Steamworks.SteamFriends.StandInReset();
        foreach (PropertyInfo p in typeof(ModConfig).GetProperties(BindingFlags.Static | BindingFlags.NonPublic))
        {
            var entry = (ConfigEntryBase)p.GetValue(null);
            entry.BoxedValue = entry.DefaultValue;
        }
        Log.Clear();
    }

    /// <summary>Starts a round as host (or as the client in slot 1) and runs its first frame.</summary>
    protected static StartOfRound Round(bool asHost = true, int shipItems = 3) => StandInGame.Begin(asHost, shipItems: shipItems);

    /// <summary>Types a line into the chat as the local player, as the chat box does, and runs a frame.</summary>
    protected static void Type(string line)
    {
        HUDManager.Instance.AddTextToChatOnServer(line, (int)StartOfRound.Instance.localPlayerController.playerClientId);
        StandInLoop.Frame();
    }

    protected static List<string> Chat => HUDManager.Instance.ChatMessageHistory;

    protected static string LastChat => Chat.Count > 0 ? Chat[Chat.Count - 1] : "";

    protected static bool Logged(string part) => Log.Exists(l => l.Contains(part));
}
