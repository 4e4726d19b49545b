using System;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Speed levels for the cargo dropship (see FastDropshipUpdatePatch): at level n its countdowns
    /// run n times as fast and its landing animation plays at speed n. Optionally a landed dropship
    /// waits until someone opens it.
    /// </summary>
    internal static class FastDropship
    {
        /// <summary>Vanilla seconds before an order arrives, and parked before it leaves.</summary>
        private const float ArriveSeconds = 40f;
        private const float ParkedSeconds = 30f;

        internal static bool Enabled => ModConfig.FastDropship.Value;

        /// <summary>
        /// The configured speed as a whole level 1-4. The entry is a float, so a hand-edited value
        /// is rounded and clamped.
        /// </summary>
        private static int Level
        {
            get
            {
                int n = (int)Math.Round(ModConfig.FastDropshipSpeed.Value, MidpointRounding.AwayFromZero);
                return n < 1 ? 1 : n > 4 ? 4 : n;
            }
        }

        /// <summary>Landing animation at the level's speed (vanilla 1 while off); written only when it differs.</summary>
        internal static void SyncAnimator(ItemDropship d)
        {
            if (d == null || d.shipAnimator == null)
            {
                return;
            }
            float speed = Enabled ? Level : 1;
            if (d.shipAnimator.speed != speed)
            {
                d.shipAnimator.speed = speed;
            }
        }

        /// <summary>
        /// WaitForOpen is on and the dropship sits landed with its delivery, still unopened: its
        /// timer is frozen so it cannot leave and lose the items.
        /// </summary>
        internal static bool ShouldHold(ItemDropship d) =>
            ModConfig.DropshipWaitForOpen.Value && d != null &&
            d.shipLanded && d.deliveringOrder && !d.shipDoorsOpened;

        /// <summary>
        /// Added on a frame where vanilla advanced the timer by Time.deltaTime, so the timer moves
        /// level times as fast in all (0 at level 1).
        /// </summary>
        internal static float ExtraTime() => Time.deltaTime * (Level - 1);

        /// <summary>The countdowns at level n, e.g. "13s arrive, 10s parked".</summary>
        internal static string Describe(int n) =>
            $"{Seconds(ArriveSeconds, n)}s arrive, {Seconds(ParkedSeconds, n)}s parked" + (n == 1 ? " (vanilla)" : "");

        /// <summary>Every level in one line: "1 = 40s/30s (vanilla) · 2 = 20s/15s · ...".</summary>
        internal static string SpeedTable()
        {
            var parts = new string[4];
            for (int n = 1; n <= 4; n++)
            {
                parts[n - 1] = $"{n} = {Seconds(ArriveSeconds, n)}s/{Seconds(ParkedSeconds, n)}s" + (n == 1 ? " (vanilla)" : "");
            }
            return string.Join(" · ", parts);
        }

        /// <summary>On/off, the level with its countdowns, and wait-until-opened.</summary>
        internal static string StatusFragment() =>
            $"Fast dropship {(Enabled ? "ON" : "off")} · speed {Level} ({Describe(Level)}) · " +
            $"wait until opened {(ModConfig.DropshipWaitForOpen.Value ? "ON" : "off")}";

        /// <summary>Vanilla seconds divided by the level, rounded half up: 30/4 = 7.5 shows as 8.</summary>
        private static int Seconds(float vanilla, int n) =>
            (int)Math.Round(vanilla / n, MidpointRounding.AwayFromZero);
    }
}
