/*
 * Declares one static BepInEx config entry per option and binds every one of them in Init, grouped
 * into sections such as General, Optimizer, Fixes, Names, Radar, Spray, Dropship, Transit, Audio
 * and Juggle. Each property starts as a null-forgiven placeholder and is assigned only in Init, so
 * Init has to run before anything reads an entry. Bind returns the value already saved under a
 * section and key, and writes the default when the key is missing, so the defaults here apply only
 * to fresh keys. Chat commands later change some entries by assigning Value directly.
 */
using BepInEx.Configuration;

namespace SimpleOptimize;

/// <summary>
/// Every option is a config entry; each key's description documents it
/// in the config file.
/// </summary>
internal static class ModConfig
{
    /// <summary>
    /// Both prefixes are plain strings. Per its description, an empty AltCommandPrefix is the
    /// disabled value.
    /// </summary>
    internal static ConfigEntry<string> CommandPrefix { get; private set; } = null!;
    internal static ConfigEntry<string> AltCommandPrefix { get; private set; } = null!;
    /// <summary>
    /// The bool entries that chat commands flip (sleep, shadows, snap, cull, yeet, dropship, wait
    /// and transit) are only ever set from the exact words on and off. With BepInEx's default
    /// save-on-set, each change is written back to the config file.
    /// </summary>
    internal static ConfigEntry<bool> SleepShipItems { get; private set; } = null!;
    internal static ConfigEntry<bool> DisableShipItemShadows { get; private set; } = null!;
    /// <summary>
    /// An int where, per its description, 0 leaves the vanilla cap. The /opt status line prints
    /// ShipCapacityFix.CurrentCap, not this entry.
    /// </summary>
    internal static ConfigEntry<int> ShipItemCapacity { get; private set; } = null!;
    internal static ConfigEntry<bool> FixSpiderWebSlow { get; private set; } = null!;
    internal static ConfigEntry<bool> FixStuckInteract { get; private set; } = null!;
    internal static ConfigEntry<bool> FixCruiserYeet { get; private set; } = null!;
    internal static ConfigEntry<bool> FixCadaverKillLag { get; private set; } = null!;
    internal static ConfigEntry<bool> MuteThrowRpcSpam { get; private set; } = null!;
    internal static ConfigEntry<bool> SnapAboardItems { get; private set; } = null!;
    internal static ConfigEntry<bool> CullDistantShipItems { get; private set; } = null!;
    /// <summary>
    /// Metres. The cull toggle's reply prints it rounded with no decimals.
    /// </summary>
    internal static ConfigEntry<float> CullDistance { get; private set; } = null!;
    internal static ConfigEntry<bool> MuteTruckCollectSpam { get; private set; } = null!;
    internal static ConfigEntry<bool> FixWeedKillerIndexSpam { get; private set; } = null!;
    internal static ConfigEntry<bool> FixExactScan { get; private set; } = null!;
    internal static ConfigEntry<bool> FixUnknownNames { get; private set; } = null!;
    internal static ConfigEntry<bool> HostNameSync { get; private set; } = null!;
    internal static ConfigEntry<bool> ResendSteamIds { get; private set; } = null!;
    internal static ConfigEntry<bool> FixRadarNames { get; private set; } = null!;
    internal static ConfigEntry<bool> SyncRadarOrder { get; private set; } = null!;
    internal static ConfigEntry<bool> FixZeroAreaParticleSpam { get; private set; } = null!;
    /// <summary>
    /// Holds off, palette or custom, and the spray command writes only these three strings. No
    /// allowed-value list is attached, so a hand-edited file can hold anything.
    /// </summary>
    internal static ConfigEntry<string> SprayColorMode { get; private set; } = null!;
    /// <summary>
    /// Set from chat only after the range check, and only when the palette size is known.
    /// </summary>
    internal static ConfigEntry<int> SprayColorIndex { get; private set; } = null!;
    /// <summary>
    /// The spray command stores it lower-cased with a leading hash, such as #ff00ff. The default,
    /// by contrast, is upper-case.
    /// </summary>
    internal static ConfigEntry<string> SprayColorHex { get; private set; } = null!;
    internal static ConfigEntry<bool> SprayAcceptHostColor { get; private set; } = null!;
    internal static ConfigEntry<bool> GrabBeforeStart { get; private set; } = null!;
    internal static ConfigEntry<bool> JuggleEnabled { get; private set; } = null!;
    internal static ConfigEntry<bool> JuggleBuffer { get; private set; } = null!;
    internal static ConfigEntry<bool> JuggleInTournaments { get; private set; } = null!;
    internal static ConfigEntry<float> JuggleScrollCooldown { get; private set; } = null!;
    internal static ConfigEntry<float> JuggleAfterSwitch { get; private set; } = null!;
    internal static ConfigEntry<float> JuggleWindow { get; private set; } = null!;
    internal static ConfigEntry<float> JuggleGrabSettleScale { get; private set; } = null!;
    internal static ConfigEntry<bool> JuggleDebugLog { get; private set; } = null!;
    internal static ConfigEntry<bool> FastDropship { get; private set; } = null!;
    /// <summary>
    /// A float, although the speed command stores only whole levels 1 to 4. A file value such as
    /// 2.5 is not rejected when bound.
    /// </summary>
    internal static ConfigEntry<float> FastDropshipSpeed { get; private set; } = null!;
    internal static ConfigEntry<bool> DropshipWaitForOpen { get; private set; } = null!;
    internal static ConfigEntry<bool> FastCompanyTransit { get; private set; } = null!;
    internal static ConfigEntry<bool> FastTransitCompanyOnly { get; private set; } = null!;
    /// <summary>
    /// Shares the key name Speed with the dropship entry. That works because an entry is identified
    /// by its section and key together.
    /// </summary>
    internal static ConfigEntry<float> FastTransitSpeed { get; private set; } = null!;
    internal static ConfigEntry<bool> FixJoinScrapValues { get; private set; } = null!;
    /// <summary>
    /// A count of items, not bytes. The description's size follows from about 8 bytes per item:
    /// 4000 × 8 = 32,000 bytes, roughly 32 KB.
    /// </summary>
    internal static ConfigEntry<int> JoinSyncMaxItems { get; private set; } = null!;
    internal static ConfigEntry<bool> FixCruiserSeatDisconnect { get; private set; } = null!;
    internal static ConfigEntry<bool> FixLateJoinVoice { get; private set; } = null!;
    internal static ConfigEntry<bool> FixSpectatorAvatars { get; private set; } = null!;
    internal static ConfigEntry<bool> RaiseVoiceLimit { get; private set; } = null!;
    /// <summary>
    /// The declared limits (RealVoices 32 to 255, VirtualVoices at least RealVoices and at most
    /// 4095) appear only in the description text.
    /// </summary>
    internal static ConfigEntry<int> RealVoices { get; private set; } = null!;
    internal static ConfigEntry<int> VirtualVoices { get; private set; } = null!;

    /// <summary>
    /// Each Bind both registers its key and returns the live entry. Passing a plain description
    /// string attaches no AcceptableValue range, so the ranges named in descriptions are not
    /// enforced by these calls.
    /// </summary>
    internal static void Init(ConfigFile file)
    {
        CommandPrefix = file.Bind("General", "CommandPrefix", "/",
            "Prefix for chat commands (e.g. /opt).");
        AltCommandPrefix = file.Bind("General", "AltCommandPrefix", "!",
            "Second prefix that always works, e.g. !opt. Other chat-command mods (ChatCommandAPI and similar) often claim every '/' message and reply 'unknown command' before SimpleOptimize ever sees it. They ignore '!', so this gets through. Empty to disable.");

        // An entry is identified by section and key. Renaming either one, or moving an entry to
        // another section, makes it start from its default, and the value saved under the old name
        // is no longer read.
        SleepShipItems = file.Bind("Optimizer", "SleepShipItems", true,
            "Skip per-frame Update() for items resting on the ship (not held, settled). They wake instantly when grabbed or moved. Toggle in-game: /opt sleep on|off.");

        DisableShipItemShadows = file.Bind("Optimizer", "DisableShipItemShadows", true,
            "Turn off shadow casting for items resting on the ship (restored when picked up or off the ship). Toggle in-game: /opt shadows on|off.");

        // The default of 9999 is far above the 250 vanilla cap. As an int, 0 is the only sentinel,
        // and negative values are not rejected here.
        ShipItemCapacity = file.Bind("Optimizer", "ShipItemCapacity", 9999,
            "Vanilla only SAVES the first 250 ship items (StartOfRound.maxShipItemCapacity) — the rest silently despawn on the next load. This raises the cap (0 = leave vanilla). Matters on the host, who writes the save.");
        FixSpiderWebSlow = file.Bind("Fixes", "FixSpiderWebSlow", true,
            "Fix the vanilla bug where a spider web broken/removed while you're in it leaves you permanently slowed (RemoveWeb uses the wrong cleanup factor and double-cleans via OnDestroy). Also self-heals already-corrupted hindered state.");
        FixStuckInteract = file.Bind("Fixes", "FixStuckInteract", true,
            "Fix the vanilla 'interact glitch' (can't interact or scroll-swap until relog): the throwingObject flag is only reset by a server RPC round trip; if that's lost it sticks forever. Watchdog clears it after 2s.");
        FixCruiserYeet = file.Bind("Fixes", "FixCruiserYeet", true,
            "Stop the cruiser being launched by physics depenetration when a player capsule ends up inside it (door-exit teleports, TZP-drunk movement). Overlapping players briefly ghost through the truck instead — vanilla's own seated-player collision toggle.");
        SnapAboardItems = file.Bind("Optimizer", "SnapAboardItems", true,
            "Skip the fall animation for items dropped/moved aboard the ship or cruiser — they settle instantly and start sleeping the same frame (falling items can't sleep). Items dropped outside still fall normally. Toggle: /opt snap on|off.");
        CullDistantShipItems = file.Bind("Optimizer", "CullDistantShipItems", true,
            "Stop rendering aboard items entirely while you're far from them (draw calls are the big hoard cost while farming away from the ship); restored as you approach. Toggle: /opt cull on|off.");
        CullDistance = file.Bind("Optimizer", "CullDistance", 45f,
            "Distance (meters) beyond which aboard items stop rendering.");
        MuteThrowRpcSpam = file.Bind("Fixes", "MuteThrowRpcSpam", true,
            "Mute the vanilla 'ThrowObjectClientRpc called for an object...' error spam from desynced client drops (thousands of log lines per session = real frame cost; vanilla already ignores the bad request).");
        FixCadaverKillLag = file.Bind("Fixes", "FixCadaverKillLag", true,
            "Fix the FPS collapse when killing Cadaver growth plants: vanilla throws an exception per kill (logged twice with stack traces) plus ~5 debug log lines per kill. Swallows the exceptions and mutes exactly those log lines.");
        FixWeedKillerIndexSpam = file.Bind("Fixes", "FixWeedKillerIndexSpam", true,
            "Stop the weed killer throwing an exception EVERY FRAME after the plant or mold it was killing gets destroyed (stale cached index in SprayPaintItem.LateUpdate). Measured at 25,691 exceptions with stack traces in one session. Clears the stale target so it fails once instead of thousands of times.");
        FixExactScan = file.Bind("Fixes", "FixExactScan", true,
            "Make the terminal 'scan' command exact: vanilla adds a random guess per item instead of its real value after landing, and before the doors open it counts the whole moon's scrap as 'in the ship'. Counts real values of scrap not in the ship (on the moon), or in the ship while in orbit. Your terminal only, no network messages.");
        FixUnknownNames = file.Bind("Fixes", "FixUnknownNames", true,
            "Show real names instead of 'unknown' for players who joined late. The game looks names up through Steam, which only knows friends and people in the same Steam lobby, and everyone leaves that lobby when the ship first lands. This asks Steam for the missing names directly, and takes the names a SimpleOptimize host sends ([Names] HostNameSync). Only fixes what YOUR screen shows.");
        // The pass times (2, 8 and 20 s) live only in this text. ResendSteamIds below describes
        // itself as part of these passes.
        HostNameSync = file.Bind("Names", "HostNameSync", true,
            "Host: fix late joiners seeing 'unknown' for everyone but the host. Names never travel over the network: each game asks its own Steam, and Steam only names friends and people in the same Steam lobby, which after the first landing holds only the host. A few seconds after each join (2, 8 and 20 s) the host sends its own names to players running SimpleOptimize, who apply them at once. Players without SimpleOptimize keep the names their own Steam knows (see ResendSteamIds).");
        ResendSteamIds = file.Bind("Names", "ResendSteamIds", true,
            "Host, part of HostNameSync: on each of those passes also re-send the game's own 'player Steam IDs' message (the one vanilla sends on every join), so every player, modded or not, looks the names up again once their Steam has caught up. Only helps vanilla players with names their Steam can know (friends, people in the same Steam lobby).");
        FixRadarNames = file.Bind("Radar", "FixRadarNames", true,
            "Fix the ship monitor showing one player's name while it is really following someone else (so the teleporter beams the wrong person). Vanilla bug, happens in any lobby: turning on a radar booster re-sorts the monitor's list, and the next time anyone joins the game writes names by player slot number into the re-sorted list. Names are put back on the right players; two players with the same name show as Name and Name2. Fixes your own screen; other players need SimpleOptimize 0.1.14 too.");
        SyncRadarOrder = file.Bind("Radar", "SyncRadarOrder", true,
            "Host: send the monitor's player/booster order to players who also run SimpleOptimize, so pressing 'switch' shows the same person on everyone's monitor. Players without it are unaffected. As a player: follow the host's order when it is sent.");
        FixZeroAreaParticleSpam = file.Bind("Fixes", "FixZeroAreaParticleSpam", true,
            "Stop the 'Particle System is trying to spawn on a mesh with zero surface area' flood. A dead body's blood effect can be pointed at a mesh with no surface, and the game then warns every single frame: 57,398 lines in one measured session, which costs real frames. Switches off just that emitter, which could never have drawn anything.");
        MuteTruckCollectSpam = file.Bind("Fixes", "MuteTruckCollectSpam", true,
            "Mute the Debug.Log flood inside VehicleController.CollectItemsInTruck. Vanilla logs THREE lines per collider inside its 25m sweep, so a few hundred items aboard is ~700 formatted log writes per magnet event — measured at 772ms with 237 items, and it is the whole cost of StartMagneting. Only that method's own logging is dropped.");
        SprayColorMode = file.Bind("Spray", "ColorMode", "off",
            "off | palette | custom. Vanilla rolls a spray can's colour from the map seed, so overriding it is LOCAL to your screen — vanilla friends still see the seeded colour for the same can and the same decals (nothing desyncs). Set with /opt spray.");
        SprayColorIndex = file.Bind("Spray", "ColorIndex", 0,
            "Which of the game's own spray materials to use in palette mode (and which slot custom mode tints). Range depends on the prefab — /opt spray reports how many exist.");
        SprayColorHex = file.Bind("Spray", "ColorHex", "#FF00FF",
            "Colour for custom mode, e.g. #FF00FF. The decals are HDRP DecalProjector materials, so the shader's colour property varies; every known name is tried and /opt spray reports which one took.");
        SprayAcceptHostColor = file.Bind("Spray", "AcceptHostColor", true,
            "As a client, adopt the host's spray colour so the lobby matches. Set false to keep your own. Has no effect when you ARE the host. Players without SimpleOptimize always see the vanilla seeded colour — the colour never travels in vanilla netcode.");
        FastDropship = file.Bind("Dropship", "FastDropship", true,
            "Speed up the CARGO dropship that delivers items bought at the terminal. Vanilla makes you wait 40s for it to arrive and 30s before it leaves. Host-authoritative, so only the host needs this — vanilla clients see the early arrival with no desync. Toggle: /opt dropship on|off.");
        // The level table roughly divides vanilla's 40 s and 30 s by the level: 40/2 = 20 and 30/2
        // = 15, 40/3 ≈ 13, and 30/4 = 7.5, shown as 8.
        FastDropshipSpeed = file.Bind("Dropship", "Speed", 4f,
            "Speed level 1-4 for the dropship's countdown and landing animation. Set in-game with /opt dropship speed <#>. 1 = vanilla (40s arrive, 30s parked), 2 = 20s/15s, 3 = 13s/10s, 4 = 10s/8s.");
        DropshipWaitForOpen = file.Bind("Dropship", "WaitForOpen", true,
            "Hold the landed dropship until someone opens it, instead of leaving on vanilla's 30s timer. Vanilla takes your items AND your credits if it leaves unopened (\"Items missed! ... delivery fee cannot be refunded\"), and speeding the countdown up made that window too short to reach. Once opened, Speed applies and it leaves quickly. Toggle: /opt dropship wait on|off.");
        // Defaults to false, unlike most bool entries here.
        FastCompanyTransit = file.Bind("Transit", "FastCompanyTransit", false,
            "Speed up the PLAYER SHIP's landing and takeoff. OFF by default (Round 12) — Minotro wanted the cargo dropship, not this; see [Dropship] FastDropship. ONLY engages when every player in the lobby is running SimpleOptimize (or you're solo) — the sequences are local on each machine, so a lone fast client would get control before everyone else. Toggle: /opt transit on|off.");
        FastTransitCompanyOnly = file.Bind("Transit", "CompanyOnly", true,
            "Restrict the speed-up to Gordion (The Company). Other moons keep vanilla pacing so normal runs feel untouched.");
        // A divisor: 21 s / 3 = 7 s, as the text states, and a value of 1 would leave the pacing
        // unchanged.
        FastTransitSpeed = file.Bind("Transit", "Speed", 3f,
            "Divisor for transit waits and matching animator speed. 3 turns the ~21s landing into ~7s. Higher values risk audio/animation popping, since some sounds run on their own timers.");
        FixJoinScrapValues = file.Bind("Fixes", "FixJoinScrapValues", true,
            "When someone joins, the host sends them the value of every item on the map, but vanilla stops after the first ~500 items (nearest the map centre first, scrap and gear alike), so on a big hoard the rest show $0 for the joiner. This lifts that cap. Host-side only; vanilla joiners get the right values too.");
        // The 500 to 20000 range is declared in text only.
        JoinSyncMaxItems = file.Bind("Fixes", "JoinSyncMaxItems", 4000,
            "Upper limit for FixJoinScrapValues (500-20000). The values go in ONE vanilla message (it can't be split: vanilla joiners read it in one go), about 8 bytes per item, so 4000 items is ~32 KB. Raise it only if you really have more items than this.");
        FixCruiserSeatDisconnect = file.Bind("Fixes", "FixCruiserSeatDisconnect", true,
            "When a player disconnects or is kicked while sitting in the cruiser (driver or passenger), vanilla keeps their seat taken forever: nobody can drive or sit there until the lobby is restarted. This frees the seat on your own machine when the disconnect happens. No network messages; the host also takes the truck back if the leaver was driving. Works best when everyone has it (each machine frees its own copy of the seat).");
        FixLateJoinVoice = file.Bind("Fixes", "FixLateJoinVoice", true,
            "Vanilla bug: when someone joins into a slot a kicked or disconnected player had, the game can keep that slot tied to the old player's voice, so once you are dead you can't hear the new player (alive you hear them normally). This re-checks every player's voice link a few seconds after a join, after a disconnect, when you die or switch spectate (and every few seconds while dead), and re-links any wrong one with the game's own voice refresh. Your machine only, no network messages; does nothing when every link is right. Logged as [Voice].");
        FixSpectatorAvatars = file.Bind("Fixes", "FixSpectatorAvatars", true,
            "Vanilla bug: the dead players' boxes (left side while spectating) are made once per player slot, so a player who joined into someone else's old slot shows the previous player's Steam picture. This redraws the picture and name when the slot's player changed. Your screen only. Logged as [Avatars].");
        RaiseVoiceLimit = file.Bind("Audio", "RaiseVoiceLimit", true,
            "Raise how many sounds Unity plays at once on your machine (the game's limit is low, so in busy moments footsteps, doors and enemies drop out). Applied once at startup, before the menu. Your machine only.");
        // The default of 128 lies inside the declared 32 to 255 range, and the VirtualVoices
        // default of 512 keeps the rule that it is at least RealVoices.
        RealVoices = file.Bind("Audio", "RealVoices", 128,
            "Sounds actually played at the same time (32-255). Only ever raised, never lowered.");
        VirtualVoices = file.Bind("Audio", "VirtualVoices", 512,
            "Sounds tracked at once (the quietest beyond RealVoices are silenced but kept in time), at least RealVoices, up to 4095. Only ever raised.");
        GrabBeforeStart = file.Bind("Fixes", "GrabBeforeStart", true,
            "Make every item type grabbable before the game starts when the round loads. Tournament mode hands the game back untouched.");
        JuggleEnabled = file.Bind("Juggle", "JuggleEnabled", true,
            "Close grabs/drops/switches that vanilla eats while its switch cooldown or a grab/throw animation is running.");
        JuggleBuffer = file.Bind("Juggle", "JuggleBuffer", true,
            "Queue every E / G / scroll / utility press made while the player is still busy; it runs in order once the cooldown and animation are over.");
        JuggleInTournaments = file.Bind("Juggle", "JuggleInTournaments", false,
            "Keep Juggle running in tournament mode instead of pausing it.");
        // Both switch cooldowns share a floor of 0.05 s and a ceiling at the vanilla value. The
        // 0.3 default equals the scroll ceiling and the 0.2 default below equals the grab/drop
        // one, so the defaults give vanilla timing.
        JuggleScrollCooldown = file.Bind("Juggle", "JuggleScrollCooldown", 0.3f,
            "Switch cooldown after a scroll or utility switch (vanilla 0.25s/0.3s), never below 0.05s and never above the vanilla value.");
        JuggleAfterSwitch = file.Bind("Juggle", "JuggleAfterSwitch", 0.2f,
            "Switch cooldown for grabs and drops (vanilla 0.2s), never below 0.05s and never above the vanilla value.");
        JuggleWindow = file.Bind("Juggle", "JuggleWindow", 0.3f,
            "Seconds a queued press stays valid (0.05-1).");
        // At 1 the part of the grab animation past 0.2 s is left at vanilla length. Smaller values
        // down to 0 shorten only that part.
        JuggleGrabSettleScale = file.Bind("Juggle", "JuggleGrabSettleScale", 1f,
            "Scale for the part of the grab animation beyond 0.2s (0-1; 1 = vanilla).");
        JuggleDebugLog = file.Bind("Juggle", "JuggleDebugLog", false,
            "Log every buffered, run, expired and dropped press.");
    }
}
