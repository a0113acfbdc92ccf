/*
 * Keeps a per-boat wish for a radar skin index, a finish and an optional palette color. It applies
 * the wish by swapping the sharedMaterials of the renderers under the boat's radar holder for
 * materials built by BoatSkinRouting. ApplySkin first restores any materials it swapped earlier,
 * then builds a replacement for each material slot, leaving screen-like materials alone. It
 * records the originals so a later restore can put them back and destroy the generated copies.
 * Every half second, Update clears boats that are destroyed or unspawned and reapplies the wish
 * wherever the live renderers no longer carry the tagged material name. Skin 255 means the boat's
 * own materials, and real skins run from 14 to 83.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Syrolor.Boats;

internal static class BoatRadarSkinRouting
{
    /// <summary>
    /// Together with MaximumSkinIndex, this bounds the usable skin numbers; both ends are
    /// inclusive.
    /// </summary>
    private const byte MinimumSkinIndex = 14;
    private const byte MaximumSkinIndex = 83;
    private const byte FinishDefault = 0;
    private const byte FinishMetallic = 1;
    private const byte FinishChrome = 2;
    private const byte FinishBrushedMetal = 10;
    private const byte FinishGlass = 11;
    private const byte FinishCooked = 12;
    private const byte FinishReelNeon = 13;
    private const byte FinishPearlescent = 14;
    private const byte FinishLedGrid = 15;
    /// <summary>
    /// Sits outside 14–83, so NormalizeSkinIndex passes it through unchanged, and it means "no
    /// generated materials".
    /// </summary>
    internal const byte OriginalSkinIndex = 255;
    /// <summary>
    /// The unscaled time before which Update returns at once.
    /// </summary>
    private static float _nextRefresh;
    /// <summary>
    /// Each of the per-boat tables is keyed by the Boat reference. A missing entry reads as the
    /// default finish, the original skin, or no palette color.
    /// </summary>
    private static readonly Dictionary<Boat, byte> DesiredFinishes = new Dictionary<Boat, byte>();
    private static readonly Dictionary<Boat, byte> DesiredSkins = new Dictionary<Boat, byte>();
    private static readonly Dictionary<Boat, Color> ScreenshotPaletteColors = new Dictionary<Boat, Color>();

    /// <summary>
    /// For each boat, each swapped renderer maps to a copy of the sharedMaterials it had before
    /// ApplySkin replaced them.
    /// </summary>
    private static readonly Dictionary<Boat, Dictionary<Renderer, Material[]>> OriginalMaterials =
        new Dictionary<Boat, Dictionary<Renderer, Material[]>>();

    /// <summary>
    /// Out-of-range values fall back to the minimum, not the nearest end: 5 gives 14 and 90 gives
    /// 14, while 255 stays 255.
    /// </summary>
    internal static byte NormalizeSkinIndex(byte skinIndex)
    {
        if (skinIndex == OriginalSkinIndex) return OriginalSkinIndex;
        return skinIndex < MinimumSkinIndex || skinIndex > MaximumSkinIndex
            ? MinimumSkinIndex
            : skinIndex;
    }

    /// <summary>
    /// Text that is not a byte parses to Original: "abc" or "300" give 255. A parsed number is then
    /// normalized, so "5" gives 14.
    /// </summary>
    internal static byte ParseSavedSkinIndex(string value)
    {
        return byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? NormalizeSkinIndex(parsed)
            : OriginalSkinIndex;
    }

    /// <summary>
    /// A boat with no stored wish reads as Original, and stored values are normalized again on the
    /// way out.
    /// </summary>
    internal static byte GetSkinIndex(Boat boat)
    {
        if (boat == null) return OriginalSkinIndex;
        var hasSkin = DesiredSkins.TryGetValue(boat, out var skinIndex);
        return hasSkin ? NormalizeSkinIndex(skinIndex) : OriginalSkinIndex;
    }

    internal static string GetSkinDisplayName(Boat boat)
    {
        var skinIndex = GetSkinIndex(boat);
        return skinIndex == OriginalSkinIndex
            ? "Original"
            : "Skin " + skinIndex.ToString(CultureInfo.InvariantCulture);
    }

    internal static byte GetFinishMode(Boat boat)
    {
        if (boat == null) return FinishDefault;
        if (!DesiredFinishes.TryGetValue(boat, out var finish)) return FinishDefault;
        // Any byte outside the nine known finishes, for example 3, reads as the default finish.
        return finish is FinishDefault or FinishMetallic or FinishChrome or FinishBrushedMetal or FinishGlass or FinishCooked or FinishReelNeon or FinishPearlescent or FinishLedGrid
            ? finish
            : FinishDefault;
    }

    internal static string GetFinishName(Boat boat)
    {
        return GetFinishMode(boat) switch
        {
            FinishChrome => "Chrome",
            FinishMetallic => "Metallic",
            FinishBrushedMetal => "Brushed Metal",
            FinishGlass => "Glass",
            FinishCooked => "Cooked",
            FinishReelNeon => "Reel Neon",
            FinishPearlescent => "Pearlescent",
            FinishLedGrid => "LED Grid",
            _ => "Default"
        };
    }

    /// <summary>
    /// With reapplySkin false, only the wish changes. Since the finish name is part of the tag
    /// IsSkinActuallyApplied looks for, the next Update pass sees a mismatch and rebuilds anyway.
    /// </summary>
    internal static void SetFinishMode(Boat boat, byte finish, bool reapplySkin)
    {
        if (boat == null) return;
        DesiredFinishes[boat] = finish is FinishDefault or FinishMetallic or FinishChrome or FinishBrushedMetal or FinishGlass or FinishCooked or FinishReelNeon or FinishPearlescent or FinishLedGrid
            ? finish
            : FinishDefault;
        if (reapplySkin)
        {
            ApplySkin(boat, GetSkinIndex(boat));
        }
    }

    /// <summary>
    /// Cycles Original → 14 → … → 83 → Original going forward, and the reverse going back. For
    /// example, 83 with direction +1 gives 255, and 14 with −1 gives 255. Returns false for a null
    /// boat or a zero direction.
    /// </summary>
    internal static bool TryGetCycledSkin(Boat boat, int direction, out byte skinIndex)
    {
        skinIndex = GetSkinIndex(boat);
        if (boat == null || direction == 0)
        {
            return false;
        }

        int next;
        if (skinIndex == OriginalSkinIndex)
        {
            next = direction > 0 ? MinimumSkinIndex : MaximumSkinIndex;
        }
        else if (direction > 0)
        {
            next = skinIndex >= MaximumSkinIndex ? OriginalSkinIndex : skinIndex + 1;
        }
        else
        {
            next = skinIndex <= MinimumSkinIndex ? OriginalSkinIndex : skinIndex - 1;
        }

        // The cast is lossless because next is 14–83 or 255.
        skinIndex = (byte)next;
        return skinIndex != GetSkinIndex(boat);
    }

    /// <summary>
    /// Records the wish but rebuilds materials only when the live renderers lack the tag. Repeated
    /// calls with the same skin therefore do not create new materials each time.
    /// </summary>
    internal static void EnsureDesiredSkin(Boat boat, byte skinIndex)
    {
        if (boat == null) return;
        skinIndex = NormalizeSkinIndex(skinIndex);
        DesiredSkins[boat] = skinIndex;
        if (!IsSkinActuallyApplied(boat, skinIndex))
        {
            ApplySkin(boat, skinIndex);
        }
    }

    /// <summary>
    /// Returns true when Original is asked for (after restoring) or when at least one renderer
    /// received replacements. Returns false when no radar renderers are found or none could be
    /// changed.
    /// </summary>
    internal static bool ApplySkin(Boat boat, byte skinIndex)
    {
        if (boat == null) return false;
        skinIndex = NormalizeSkinIndex(skinIndex);
        DesiredSkins[boat] = skinIndex;
        // Restoring first puts the real originals back and destroys the earlier generated
        // materials. Without it, the loop below would read earlier replacements as originals and
        // stack copies.
        RestoreOriginalMaterials(boat);
        // For Original, nothing more is needed: the restore above already reverted the renderers.
        if (skinIndex == OriginalSkinIndex) return true;

        var renderers = FindRadarRenderers(boat);
        if (renderers.Count == 0) return false;

        // Built per call and stored only if something was replaced; RestoreOriginalMaterials
        // removed any older record.
        var originals = new Dictionary<Renderer, Material[]>();
        var replacedCount = 0;
        for (var rendererIndex = 0; rendererIndex < renderers.Count; rendererIndex++)
        {
            var renderer = renderers[rendererIndex];
            // Destroyed renderers and particle renderers are skipped; reading sharedMaterials can
            // throw, so such a renderer is passed over too.
            if (renderer == null || renderer.gameObject == null || renderer is ParticleSystemRenderer) continue;
            Material[] originalShared;
            try
            {
                originalShared = renderer.sharedMaterials;
            }
            catch
            {
                continue;
            }

            if (originalShared == null || originalShared.Length == 0)
            {
                continue;
            }

            // The stored restore record is a separate array, so later edits to the array being
            // assigned cannot change it.
            var originalArray = new Material[originalShared.Length];
            Array.Copy(originalShared, originalArray, originalShared.Length);

            var replacements = new Material[originalShared.Length];
            var any = false;
            for (var materialIndex = 0; materialIndex < originalShared.Length; materialIndex++)
            {
                var original = originalShared[materialIndex];
                if (original == null)
                {
                    replacements[materialIndex] = null;
                    continue;
                }

                // Screen materials (an unlit _MainTex or a RenderTexture bound) keep their
                // original so the live radar picture is not painted over.
                if (IsRadarScreenMaterial(original))
                {
                    replacements[materialIndex] = original;
                    continue;
                }

                // Default uses a solid control material and pearlescent a two-color material. LED
                // grid uses a grid material, and every other finish goes to the motor finish
                // builder. A stored palette color is used when present.
                var finishMode = GetFinishMode(boat);
                Material replacement;
                if (finishMode == FinishDefault)
                {
                    replacement = ScreenshotPaletteColors.TryGetValue(boat, out var color)
                        ? BoatSkinRouting.CreateSolidControlMaterialWithColor(
                            original,
                            skinIndex,
                            rendererIndex,
                            materialIndex,
                            color)
                        : BoatSkinRouting.CreateSolidControlMaterial(
                            original,
                            skinIndex,
                            rendererIndex,
                            materialIndex);
                }
                else if (finishMode == FinishPearlescent)
                {
                    // The primary color comes from the palette color, else from the skin's custom
                    // profile, else white.
                    var hasPalette = ScreenshotPaletteColors.TryGetValue(boat, out var primary);
                    if (!hasPalette)
                    {
                        if (!BoatSkinRouting.TryGetCustomSkinProfileForExternalMaterial(
                                skinIndex,
                                out primary,
                                out _,
                                out _))
                        {
                            primary = Color.white;
                        }
                    }

                    // "RADAR" selects the radar's own secondary color for this boat.
                    var secondary = BoatPearlescentRouting.GetSecondaryColor(boat, "RADAR", primary);
                    replacement = BoatSkinRouting.CreatePearlescentMaterial(
                        original,
                        primary,
                        secondary,
                        skinIndex,
                        rendererIndex,
                        materialIndex);
                }
                else if (finishMode == FinishLedGrid)
                {
                    var hasPalette = ScreenshotPaletteColors.TryGetValue(boat, out var primary);
                    if (!hasPalette)
                    {
                        if (!BoatSkinRouting.TryGetCustomSkinProfileForExternalMaterial(
                                skinIndex,
                                out primary,
                                out _,
                                out _))
                        {
                            primary = Color.white;
                        }
                    }

                    replacement = BoatSkinRouting.CreateLedGridMaterial(
                        original,
                        primary,
                        skinIndex,
                        rendererIndex,
                        materialIndex);
                }
                else
                {
                    replacement = ScreenshotPaletteColors.TryGetValue(boat, out var finishColor)
                        ? BoatSkinRouting.CreateMotorFinishMaterialWithColor(
                            original,
                            null,
                            skinIndex,
                            finishMode,
                            rendererIndex,
                            materialIndex,
                            finishColor)
                        : BoatSkinRouting.CreateMotorFinishMaterial(
                            original,
                            null,
                            skinIndex,
                            finishMode,
                            rendererIndex,
                            materialIndex);
                }
                if (replacement != null)
                {
                    // The tag is what later lookups search for: an original "Panel" with skin 20
                    // and Chrome becomes "Panel Syrolor Radar 20 Chrome".
                    replacement.name = string.Format(
                        "{0} Syrolor Radar {1} {2}",
                        original.name,
                        skinIndex,
                        GetFinishName(boat));
                }

                // A slot whose builder returned null keeps its original, and any records whether
                // at least one slot changed.
                replacements[materialIndex] = replacement != null ? replacement : original;
                any |= replacement != null;
            }

            // A renderer with no changed slot gets no restore record and keeps its materials.
            if (!any) continue;

            try
            {
                originals[renderer] = originalArray;
                renderer.sharedMaterials = replacements;
                replacedCount++;
            }
            catch
            {
            }
        }

        // When nothing changed, the boat has no restore record but DesiredSkins still holds the
        // wish, so Update tries again later.
        if (replacedCount == 0) return false;
        OriginalMaterials[boat] = originals;
        return true;
    }

    /// <summary>
    /// Checks the live renderers, not the stored wish: true if any non-screen material name
    /// contains "Syrolor Radar &lt;skin&gt; &lt;finish&gt;", for example "Syrolor Radar 20 Chrome".
    /// </summary>
    internal static bool IsSkinActuallyApplied(Boat boat, byte skinIndex)
    {
        // An unspawned boat reports false, so EnsureDesiredSkin still calls ApplySkin for it.
        if (boat == null || !boat.IsSpawned)
        {
            return false;
        }

        skinIndex = NormalizeSkinIndex(skinIndex);
        // Original counts as applied without looking at renderers.
        if (skinIndex == OriginalSkinIndex) return true;

        var expectedName =
            "Syrolor Radar " + skinIndex.ToString(CultureInfo.InvariantCulture) + " " + GetFinishName(boat);
        var renderers = FindRadarRenderers(boat);
        if (renderers.Count == 0) return false;

        for (var rendererIndex = 0; rendererIndex < renderers.Count; rendererIndex++)
        {
            var renderer = renderers[rendererIndex];
            if (renderer == null) continue;

            Material[] materials;
            try
            {
                materials = renderer.sharedMaterials;
            }
            catch
            {
                // A renderer whose materials cannot be read makes the whole check fail, which
                // leads callers to rebuild.
                return false;
            }

            if (materials == null) continue;
            for (var materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                var material = materials[materialIndex];
                if (material == null || IsRadarScreenMaterial(material)) continue;
                // The match is a case-insensitive substring, and one matching slot on any renderer
                // is enough.
                if (string.IsNullOrEmpty(material.name)
                    || material.name.IndexOf(expectedName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                return true;
            }
        }

        return false;
    }

    internal static void Update()
    {
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + 0.5f;
        // Only boats that have ever had a skin wish are visited.
        if (DesiredSkins.Count == 0) return;

        // A snapshot of the keys lets ClearForBoat and ApplySkin change the tables while this loop
        // runs.
        var boats = new List<Boat>(DesiredSkins.Keys);
        for (var index = 0; index < boats.Count; index++)
        {
            var boat = boats[index];
            // Unity's null check also catches destroyed boats, whose entries are then dropped.
            if (boat == null || !boat.IsSpawned)
            {
                ClearForBoat(boat);
                continue;
            }

            var skinIndex = GetSkinIndex(boat);
            if (!IsSkinActuallyApplied(boat, skinIndex))
            {
                ApplySkin(boat, skinIndex);
            }
        }
    }

    internal static void ClearForBoat(Boat boat)
    {
        // Materials are restored only for a live boat, but the table entries are removed either
        // way.
        if (boat != null) RestoreOriginalMaterials(boat);
        OriginalMaterials.Remove(boat);
        DesiredSkins.Remove(boat);
        DesiredFinishes.Remove(boat);
    }

    /// <summary>
    /// Two tests: the unlit _MainTex rule below, then any texture property that currently holds a
    /// RenderTexture.
    /// </summary>
    private static bool IsRadarScreenMaterial(Material material)
    {
        if (material == null) return false;
        try
        {
            // A material with _MainTex that takes no light (no smoothness or glossiness) is taken
            // to be a screen material and left untouched.
            if (material.HasProperty("_MainTex")
                && !material.HasProperty("_Smoothness")
                && !material.HasProperty("_Glossiness"))
            {
                return true;
            }
        }
        catch
        {
        }

        // Second test: walk the shader's texture properties looking for a bound RenderTexture.
        var shader = material.shader;
        if (shader == null) return false;
        int propertyCount;
        try
        {
            propertyCount = shader.GetPropertyCount();
        }
        catch
        {
            return false;
        }

        for (var propertyIndex = 0; propertyIndex < propertyCount; propertyIndex++)
        {
            try
            {
                // Non-texture properties cannot hold a RenderTexture, so they are skipped before
                // the texture lookup.
                if (shader.GetPropertyType(propertyIndex) != UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    continue;
                }

                var propertyName = shader.GetPropertyName(propertyIndex);
                if (material.GetTexture(propertyName) is RenderTexture) return true;
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Drops the palette color and reverts to the boat's own materials, returning true through
    /// ApplySkin's Original path.
    /// </summary>
    internal static bool ApplyOriginalColor(Boat boat)
    {
        if (boat == null) return false;
        ScreenshotPaletteColors.Remove(boat);
        DesiredSkins[boat] = OriginalSkinIndex;
        return ApplySkin(boat, OriginalSkinIndex);
    }

    /// <summary>
    /// A palette color needs generated materials to show on, so a boat still at Original is moved
    /// to skin 14 first; any other skin keeps its index.
    /// </summary>
    internal static bool ApplyScreenshotPaletteColor(Boat boat, Color color)
    {
        if (boat == null) return false;

        ScreenshotPaletteColors[boat] = color;
        var skinIndex = GetSkinIndex(boat);
        if (skinIndex == OriginalSkinIndex)
        {
            skinIndex = MinimumSkinIndex;
        }

        DesiredSkins[boat] = skinIndex;
        return ApplySkin(boat, skinIndex);
    }

    /// <summary>
    /// The HashSet removes duplicates, and inactive children are included. A null boat or holder
    /// gives an empty list, which ApplySkin treats as failure.
    /// </summary>
    private static List<Renderer> FindRadarRenderers(Boat boat)
    {
        var renderers = new HashSet<Renderer>();
        if (boat == null) return new List<Renderer>();
        var holder = BoatGpsRouting.GetRadarHolderObjectForSkin(boat);
        if (holder == null) return new List<Renderer>();

        Renderer[] holderRenderers;
        try
        {
            holderRenderers = holder.GetComponentsInChildren<Renderer>(true);
        }
        catch
        {
            holderRenderers = null;
        }

        if (holderRenderers != null)
        {
            for (var rendererIndex = 0; rendererIndex < holderRenderers.Length; rendererIndex++)
            {
                var renderer = holderRenderers[rendererIndex];
                if (renderer == null) continue;
                if (renderer is ParticleSystemRenderer) continue;
                renderers.Add(renderer);
            }
        }

        return new List<Renderer>(renderers);
    }

    /// <summary>
    /// For each recorded renderer, puts the stored originals back, then destroys what had been on
    /// it. The boat's record is removed afterwards.
    /// </summary>
    private static void RestoreOriginalMaterials(Boat boat)
    {
        if (boat == null || !OriginalMaterials.TryGetValue(boat, out var originals) || originals == null)
        {
            return;
        }

        foreach (var pair in originals)
        {
            var renderer = pair.Key;
            if (renderer == null) continue;

            Material[] currentMaterials = null;
            try
            {
                currentMaterials = renderer.sharedMaterials;
                renderer.sharedMaterials = pair.Value;
            }
            catch
            {
            }

            // Runs even if the swap threw, using whatever array was read before the failure.
            DestroyRadarMaterials(currentMaterials, pair.Value);
        }

        OriginalMaterials.Remove(boat);
    }

    /// <summary>
    /// Destroys only materials that match none of the originals and carry the tag, so shared
    /// original materials are never destroyed.
    /// </summary>
    private static void DestroyRadarMaterials(Material[] candidates, Material[] originals)
    {
        if (candidates == null) return;
        for (var materialIndex = 0; materialIndex < candidates.Length; materialIndex++)
        {
            var material = candidates[materialIndex];
            if (material == null) continue;
            var stillReferenced = false;
            if (originals != null)
            {
                for (var originalIndex = 0; originalIndex < originals.Length; originalIndex++)
                {
                    // One match with an original is enough to keep the material.
                    if (material == originals[originalIndex])
                    {
                        stillReferenced = true;
                        break;
                    }
                }
            }

            if (stillReferenced) continue;
            // Only materials named with "Syrolor Radar " are destroyed; a material with a null
            // name passes this check.
            if (material.name != null && material.name.IndexOf("Syrolor Radar ", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            try
            {
                Object.Destroy(material);
            }
            catch
            {
            }
        }
    }
}
