/*
 * Recolours spray cans in two ways: Apply follows the local config, while ApplyForHolder follows
 * the choice SprayOwners holds for whichever player carries the can. A palette choice only moves
 * sprayCanMatsIndex. A custom choice clones the material array and the selected material, tints
 * the copy, and assigns the clone, so the original array and material stay unchanged.
 * RememberVanilla keeps each can's first-seen arrays so every holder change starts from them, and
 * _sets shares one tinted set per index and colour across cans. Each successful path ends in
 * SetParticleMaterials so the spray particles match the mesh.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Re-colours spray cans: either a chosen entry of the can's own palette or
    /// a custom colour tinted onto cloned materials. Cans held by other players
    /// use that player's choice.
    /// </summary>
    internal static class SprayColor
    {
        /// <summary>
        /// Values line up with the byte Mode in SprayOwners.Choice: 0 off, 1 palette, 2 custom.
        /// </summary>
        internal enum Mode { Off = 0, Palette = 1, Custom = 2 }

        internal static Mode CurrentMode
        {
            get
            {
                // Matching ignores case; a null setting or any word other than palette or custom
                // means Off.
                string m = ModConfig.SprayColorMode.Value?.ToLowerInvariant();
                if (m == "palette") { return Mode.Palette; }
                if (m == "custom") { return Mode.Custom; }
                return Mode.Off;
            }
        }

        /// <summary>
        /// Palette length of the last can seen, or -1 before any; StatusFragment reports it.
        /// </summary>
        internal static int PaletteSize { get; private set; } = -1;

        // Which property the shader actually took - 'custom' shows in the
        // status line, so a wrong guess is visible instead of silently vanishing.
        internal static string LastTintProperty { get; private set; } = "?";

        // Colour properties tried on a material, in order.
        private static readonly string[] TintProperties =
        {
            "_BaseColor", "_Color", "_UnlitColor", "_EmissiveColor", "_DecalColor", "_TintColor"
        };

        // "index|rrggbb" -> cloned+tinted material set, cached so every can
        // with the same choice shares one set.
        private static readonly Dictionary<string, (Material[] mats, Material[] particles, int index)> _sets =
            new Dictionary<string, (Material[] mats, Material[] particles, int index)>();

        // ORIGINAL, untinted material sets, one per item, so a holder change
        // re-tints from THIS, not from whatever is currently on the can.
        private static readonly Dictionary<SprayPaintItem, (Material[] mats, Material[] particles, int index)> _vanilla =
            new Dictionary<SprayPaintItem, (Material[] mats, Material[] particles, int index)>();

        /// <summary>
        /// Applies the local config to one can, ignoring who holds it.
        /// </summary>
        internal static void Apply(SprayPaintItem item)
        {
            try
            {
                // Weed-killer bottles share this item type but are left alone.
                if (item == null || item.isWeedKillerSprayBottle)
                {
                    return;
                }
                Material[] mats = item.sprayCanMats;
                if (mats == null || mats.Length == 0)
                {
                    return;
                }
                // Set before the mode check, so the palette size is known even while recolouring
                // is off.
                PaletteSize = mats.Length;
                Mode mode = CurrentMode;
                if (mode == Mode.Off)
                {
                    return;
                }
                // Clamped into the palette: with 8 materials, an index of 12 becomes 7 and -1
                // becomes 0.
                int idx = Mathf.Clamp(ModConfig.SprayColorIndex.Value, 0, mats.Length - 1);
                // When the hex does not parse, custom mode falls through to picking palette entry
                // idx, just as Palette mode does.
                if (mode == Mode.Custom && TryParseColor(ModConfig.SprayColorHex.Value, out Color c))
                {
                    // Cloning the array and copying the one material leaves the original array and
                    // material unchanged for anything else referencing them.
                    Material[] tinted = (Material[])mats.Clone();
                    Material one = new Material(tinted[idx]);
                    LastTintProperty = Tint(one, c) ?? "none";
                    tinted[idx] = one;
                    item.sprayCanMats = tinted;
                    // Particles are tinted only when the particle array has a slot at idx;
                    // otherwise the can keeps its current particle array.
                    if (item.particleMats != null && idx < item.particleMats.Length)
                    {
                        Material[] particles = (Material[])item.particleMats.Clone();
                        Material p = new Material(particles[idx]);
                        Tint(p, c);
                        particles[idx] = p;
                        item.particleMats = particles;
                    }
                }
                // Palette and custom both end here; in custom mode the index selects the tinted
                // copy.
                item.sprayCanMatsIndex = idx;
                SetParticleMaterials(item, idx);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[SprayColor.Apply] " + e);
            }
        }

        // The particle renderers must follow the swap - assigning sprayCanMats
        // alone recolours the mesh but leaves the particles as they were.
        private static void SetParticleMaterials(SprayPaintItem item, int idx)
        {
            try
            {
                Material[] pm = item.particleMats;
                // Skipped when there is no particle material for idx, and both particle renderers
                // then keep their current material.
                if (pm == null || idx >= pm.Length) { return; }
                Material one = pm[idx];
                Renderer p = item.sprayParticle != null ? item.sprayParticle.GetComponent<Renderer>() : null;
                if (p != null) { p.material = one; }
                Renderer n = item.sprayCanNeedsShakingParticle != null
                    ? item.sprayCanNeedsShakingParticle.GetComponent<Renderer>() : null;
                if (n != null) { n.material = one; }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[SprayColor.SetParticleMaterials] " + e);
            }
        }

        /// <summary>
        /// Emptying the cache makes the next ApplyForHolder for each key build fresh clones; cans
        /// keep whatever set they already hold until reapplied.
        /// </summary>
        internal static void ForgetCachedMaterials()
        {
            _sets.Clear();
        }

        internal static void RememberVanilla(SprayPaintItem item)
        {
            if (item == null || item.isWeedKillerSprayBottle || item.sprayCanMats == null || item.sprayCanMats.Length == 0)
            {
                return;
            }
            PaletteSize = item.sprayCanMats.Length;
            // Only the first capture counts, so tints written onto the can later are never taken
            // for its originals.
            if (!_vanilla.ContainsKey(item))
            {
                // Cans destroyed since (in earlier rounds) are dropped, so the map keeps live cans only.
                foreach (SprayPaintItem gone in new List<SprayPaintItem>(_vanilla.Keys))
                {
                    // Iterates a copy of the keys because removing during enumeration would throw;
                    // Unity's == treats destroyed cans as null.
                    if (gone == null) { _vanilla.Remove(gone); }
                }
                // Stores the arrays themselves along with the current index; restoring later
                // reassigns these exact arrays.
                _vanilla[item] = (item.sprayCanMats, item.particleMats, item.sprayCanMatsIndex);
            }
        }

        // Colours a can by the choice of whoever holds it; an unheld can, or a
        // holder without a choice, gets its original materials back.
        internal static void ApplyForHolder(SprayPaintItem item)
        {
            try
            {
                if (item == null || item.isWeedKillerSprayBottle || item.sprayCanMats == null || item.sprayCanMats.Length == 0)
                {
                    return;
                }
                // The guard above matches RememberVanilla's, so after this call the lookup on the
                // next line always finds an entry.
                RememberVanilla(item);
                var vanilla = _vanilla[item];
                PlayerControllerB holder = item.playerHeldBy;
                // No holder, no known choice for the holder's client id, or mode 0 all restore the
                // original arrays and index.
                if (holder == null || !SprayOwners.TryGet(holder.actualClientId, out SprayOwners.Choice choice) || choice.Mode == 0)
                {
                    item.sprayCanMats = vanilla.mats;
                    item.particleMats = vanilla.particles;
                    item.sprayCanMatsIndex = vanilla.index;
                    SetParticleMaterials(item, item.sprayCanMatsIndex);
                    return;
                }

                // Clamped against the vanilla palette, so a remote index of 20 on an 8-colour can
                // becomes 7.
                int idx = Mathf.Clamp(choice.Index, 0, vanilla.mats.Length - 1);
                // A palette choice needs no clones: only the index changes.
                if (choice.Mode == 1)
                {
                    item.sprayCanMats = vanilla.mats;
                    item.particleMats = vanilla.particles;
                    item.sprayCanMatsIndex = idx;
                    SetParticleMaterials(item, idx);
                    return;
                }

                // Any mode other than 0 and 1 is treated as custom. Index 2 with pure red gives
                // the key '2|FF0000', and every can with that choice reuses one cached set.
                string key = idx + "|" + ColorUtility.ToHtmlStringRGB(choice.Colour);
                if (!_sets.TryGetValue(key, out var set))
                {
                    Material[] mats = (Material[])vanilla.mats.Clone();
                    Material one = new Material(mats[idx]);
                    LastTintProperty = Tint(one, choice.Colour) ?? "none";
                    mats[idx] = one;
                    // Without a particle slot at idx, the set keeps the vanilla particle array
                    // uncloned.
                    Material[] particles = vanilla.particles;
                    if (vanilla.particles != null && idx < vanilla.particles.Length)
                    {
                        particles = (Material[])vanilla.particles.Clone();
                        Material p = new Material(particles[idx]);
                        Tint(p, choice.Colour);
                        particles[idx] = p;
                    }
                    set = (mats, particles, idx);
                    _sets[key] = set;
                }
                item.sprayCanMats = set.mats;
                item.particleMats = set.particles;
                item.sprayCanMatsIndex = idx;
                SetParticleMaterials(item, idx);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[SprayColor.ApplyForHolder] " + e);
            }
        }

        /// <summary>
        /// Sets every listed colour property the material has and returns the first one found, or
        /// null when none exist or the material is null; a material with _BaseColor and
        /// _EmissiveColor gets both and yields '_BaseColor'.
        /// </summary>
        private static string Tint(Material mat, Color c)
        {
            string row = null;
            foreach (string prop in TintProperties)
            {
                if (mat == null || !mat.HasProperty(prop))
                {
                    continue;
                }
                mat.SetColor(prop, c);
                if (row == null)
                {
                    row = prop;
                }
            }
            return row;
        }

        internal static bool TryParseColor(string s, out Color c)
        {
            // The colour stays white when the string is null or blank; otherwise Unity's HTML
            // colour parser decides.
            c = Color.white;
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }
            string t = s.Trim();
            // A leading # is added, so 'ff8800' and '#ff8800' parse the same.
            if (!t.StartsWith("#"))
            {
                t = "#" + t;
            }
            return ColorUtility.TryParseHtmlString(t, out c);
        }

        internal static string StatusFragment()
        {
            // With 8 materials this reads '8 colours (0-7)'.
            string size = PaletteSize > 0 ? PaletteSize + " colours (0-" + (PaletteSize - 1) + ")" : "palette unknown until a can spawns";
            switch (CurrentMode)
            {
                case Mode.Palette: return "spray: palette #" + ModConfig.SprayColorIndex.Value + " · " + size;
                case Mode.Custom: return "spray: custom " + ModConfig.SprayColorHex.Value + " (via " + LastTintProperty + ") · " + size;
                // Off mode, which includes unrecognised mode words, reports the game's own
                // colouring.
                default: return "spray: vanilla (seeded per save) · " + size;
            }
        }

        /// <summary>
        /// Recolours every loaded can by its holder's choice and returns how many cans were found,
        /// counting weed-killer bottles that ApplyForHolder skips.
        /// </summary>
        internal static int ReapplyAll()
        {
            int n = 0;
            SprayPaintItem[] cans = UnityEngine.Object.FindObjectsByType<SprayPaintItem>(FindObjectsSortMode.None);
            foreach (SprayPaintItem can in cans)
            {
                ApplyForHolder(can);
                n++;
            }
            return n;
        }
    }
}
