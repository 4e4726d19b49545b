/*
 * BepInEx entry point: Awake publishes the instance and logger, binds the config, applies the
 * voice limit and then installs every Harmony patch in the assembly.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SimpleOptimize.Features;

namespace SimpleOptimize;

[BepInPlugin("local.simpleoptimize", "SimpleOptimize", "0.1.16")]
public class Plugin : BaseUnityPlugin
{
    public static Plugin Instance { get; private set; } = null!;
    internal static ManualLogSource Logger { get; private set; } = null!;
    private readonly Harmony _harmony = new("local.simpleoptimize");

    private void Awake()
    {
        Instance = this;
        Logger = base.Logger;
        // Runs before the patches are installed, since ModConfig entries stay null until Init
        // assigns them.
        ModConfig.Init(Config);
        VoiceLimit.Apply();
        _harmony.PatchAll();
        Logger.LogInfo("SimpleOptimize v0.1.16 loaded. Ship-item optimizer armed.");
    }
}
