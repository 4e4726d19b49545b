/*
 * Drives the mod through chat as the local player: each test starts a round, types commands, and
 * checks the chat lines, the saved config file, ModConfig values and the log. ConfigText rereads
 * the file on every call, so an assertion sees what the last command wrote to disk. SprayCan is an
 * internal static helper that spawns a spray item with four materials per array, each with a
 * single colour property. The last test swaps the config file for a directory so that saving
 * fails, and its finally block puts the file back so the saved settings survive.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using SimpleOptimize.Features;
using UnityEngine;
using Xunit;

namespace SimpleOptimize.Tests;

/// <summary>Load, the suite announcement, the chat commands and their routing (jobs 1 to 9).</summary>
public class ChatTests : GameTest
{
    private static string ConfigText => File.ReadAllText(Path.Combine(ConfigDir, "local.simpleoptimize.cfg"));

    [Fact]
    public void LoadBindsEveryEntryRaisesVoicesAndAppliesEveryPatch()
    {
        Assert.Contains("SimpleOptimize v0.1.16 loaded", LoadOutput);
        // Counts the static non-public properties on ModConfig and expects that many "key = value"
        // lines in the saved file, skipping lines that start with #. A ModConfig property that is
        // not a bound entry would break this count.
        int entries = typeof(ModConfig).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Length;
        Assert.Equal(entries, ConfigText.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        Assert.Equal(128, AudioSettings.GetConfiguration().numRealVoices);
        Assert.Contains(AccessTools.Method(typeof(HUDManager), nameof(HUDManager.AddTextToChatOnServer)), Harmony.GetAllPatchedMethods());
    }

    [Fact]
    public void SuiteAnnouncesThreeSecondsAfterRoundStart()
    {
        Round();
        // After 2.5 s the announcement must not be there yet. One more second takes the clock to
        // 3.5 s, past the three-second mark.
        StandInLoop.Run(2.5f);
        Assert.DoesNotContain(Chat, l => l.Contains("Simple Suite"));
        StandInLoop.Run(1f);
        Assert.Contains(Chat, l => l.Contains("Simple Suite by LannoDor: 1/4 plugins loaded (missing: SimpleSell, SimpleWeather, SimpleBlackBox)"));
    }

    [Fact]
    public void OptPrintsStatusAndLogLine()
    {
        Round();
        Type("/optimize");
        // The status line must show all four switches on, a save cap of 9999, and a voices field.
        Assert.Matches(@"Sleeping \d+ item\(s\) · \d+ de-shadowed · \d+ culled · frame .*sleep=on shadows=on snap=on cull=on save-cap=9999 voices=", LastChat);
        Assert.True(Logged("[Optimizer] Sleeping"));
        Assert.True(Logged("truckLogStorms muted="));
    }

    [Fact]
    public void TogglesAreSavedAndBadArgumentsPrintUsage()
    {
        Round();
        Type("/opt sleep off");
        Assert.Contains("Item sleeping OFF.", LastChat);
        // The toggle is written to the config file straight away, not only held in memory.
        Assert.Contains("SleepShipItems = false", ConfigText);
        Type("/opt shadows maybe");
        Assert.Contains("Usage: /opt shadows on|off", LastChat);
    }

    [Fact]
    public void SprayCommandChecksItsArguments()
    {
        Round();
        Type("/opt spray");
        // The current mode is printed one line before the usage line, hence Chat.Count - 2.
        Assert.Contains("spray: vanilla (seeded per save)", Chat[Chat.Count - 2]);
        Assert.Contains("Usage: /opt spray <index>", LastChat);
        SprayCan();
        StandInLoop.Frame();
        Type("/opt spray 7");
        // The can has four sprayCanMats, so the valid range is 0-3 and index 7 is refused.
        Assert.Contains("Palette index must be 0-3 (4 colours on this prefab).", LastChat);
        Type("/opt spray #00ff00");
        // A hex colour switches the mode to custom and recolours the single spawned can.
        Assert.Equal("custom", ModConfig.SprayColorMode.Value);
        Assert.Contains("Spray colour: #00ff00 — 1 can(s) refreshed", LastChat);
        Type("/opt spray bogus");
        Assert.Contains("Usage: /opt spray <index>", LastChat);
        Type("/opt spray off");
        Assert.Equal("off", ModConfig.SprayColorMode.Value);
    }

    internal static SprayPaintItem SprayCan(Transform parent = null)
    {
        var props = new Item { itemName = "Spray paint", itemId = 4 };
        var can = StandInGame.SpawnItem<SprayPaintItem>(props, new Vector3(20f, 0f, 0f), parent);
        can.sprayCanMats = Enumerable.Range(0, 4).Select(i => new Material("Spray" + i, "_BaseColor")).ToArray();
        can.particleMats = Enumerable.Range(0, 4).Select(i => new Material("Particle" + i, "_BaseColor")).ToArray();
        return can;
    }

    [Fact]
    public void DropshipCommandSetsSpeedWaitAndToggle()
    {
        Round();
        Type("/opt dropship speed 3");
        // Speed 3 gives 13 s to arrive and 10 s parked, against 40 s and 30 s at speed 1.
        Assert.Contains("Dropship speed 3 — 13s arrive, 10s parked", LastChat);
        Type("/opt dropship speed 9");
        // Speed 9 is out of range: the usage line sits two lines back, and the earlier speed of 3
        // is kept.
        Assert.Contains("Usage: /opt dropship speed 1-4", Chat[Chat.Count - 2]);
        Assert.Equal(3f, ModConfig.FastDropshipSpeed.Value);
        Type("/opt dropship wait off");
        Assert.False(ModConfig.DropshipWaitForOpen.Value);
        Type("/opt dropship off");
        Assert.Contains("Fast cargo dropship OFF", LastChat);
        Type("/opt cargo");
        Assert.Contains("Speeds: 1 = 40s/30s (vanilla)", LastChat);
    }

    [Fact]
    public void TransitCommandTogglesAndReportsTheLatch()
    {
        Round();
        Type("/opt transit on");
        Assert.True(ModConfig.FastCompanyTransit.Value);
        Assert.Contains("Fast transit ON — ", LastChat);
        Type("/opt transit");
        Assert.Contains("Fast transit is ON (x3, Company only) · ", LastChat);
        Assert.Contains(" · latched: ", LastChat);
    }

    [Fact]
    public void HelpAnswersItsTopicsAndLetsOthersThrough()
    {
        Round();
        Type("/help");
        Assert.Contains("SimpleOptimize — /help optimize", LastChat);
        Type("!help simpleoptimize");
        Assert.Contains("Also fixes the vanilla 250-item save cap", LastChat);
        Type("/help weather");
        // Topics this mod does not own, and plain text, reach chat unchanged as the host's line.
        Assert.Equal("Host: /help weather", LastChat);
        Type("hello");
        Assert.Equal("Host: hello", LastChat);
        Type("/opt bogus");
        Assert.Contains("Usage: /opt [sleep on|off | shadows on|off]", LastChat);
    }

    [Fact]
    public void OnlyTheLocalPlayersCommandsRunAndAreNotBroadcast()
    {
        StartOfRound round = Round();
        StandInGame.Join(5, StandInGame.SteamIdBase + 1);
        Type("!opt sleep off");
        // The "!" prefix also runs the command, and the typed command never appears in chat.
        Assert.DoesNotContain(Chat, l => l.Contains("!opt sleep off"));
        Assert.False(ModConfig.SleepShipItems.Value);
        // A command arriving under player index 1 is shown as ordinary chat and is not run, so
        // sleeping stays off.
        HUDManager.Instance.AddTextToChatOnServer("/opt sleep on", 1);
        Assert.EndsWith(": /opt sleep on", LastChat);
        Assert.False(ModConfig.SleepShipItems.Value);

        string cfg = Path.Combine(ConfigDir, "local.simpleoptimize.cfg");
        string saved = ConfigText;
        File.Delete(cfg);
        // A directory at the config path makes the save fail, and the failure must come back as a
        // chat message.
        Directory.CreateDirectory(cfg);
        try
        {
            Type("/opt snap off");
            Assert.Contains("Command failed — see BepInEx log.", LastChat);
        }
        finally
        {
            // The directory has to be removed before the file can be written back to the same
            // path.
            Directory.Delete(cfg);
            File.WriteAllText(cfg, saved);
        }
    }
}
