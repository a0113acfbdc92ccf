/*
 * Recolours a boat's motor by swapping the shared materials on its renderers for generated skin
 * materials, and puts the original materials back when the skin changes or is cleared. Callers
 * record a wanted skin index and finish for each boat. ApplySkin first restores any earlier
 * originals, then finds the motor renderers, builds one replacement per material slot through
 * BoatSkinRouting, and snapshots what it replaced. Update re-checks every boat in the wanted-skin
 * map at most every half second and reapplies when the motor object changed or the tagged
 * materials are gone. Five static maps keyed by boat hold the shared state, and the material name
 * tag set in ApplySkin is how later checks and cleanup recognise generated materials.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatMotorSkinRouting
    {
        /// <summary>
        /// Usable skins run from 14 to 83 inclusive, which gives 70 indices. Any other value except
        /// OriginalSkinIndex is folded back to 14 by NormalizeSkinIndex.
        /// </summary>
        private const byte MinimumSkinIndex = 14;
        private const byte MaximumSkinIndex = 83;
        /// <summary>
        /// Sentinel meaning the motor keeps its own materials. It sits outside the skin range, so
        /// it can never collide with a real skin.
        /// </summary>
        internal const byte OriginalSkinIndex = 255;

        /// <summary>
        /// Finish codes form a sparse set rather than a range. NormalizeFinishMode accepts only the
        /// values listed here, and ToggleFinish steps through just 0 to 2.
        /// </summary>
        private const byte FinishOriginal = 0;
        internal const byte FinishOriginalForMaterial = 0;
        private const byte FinishMetallic = 1;
        private const byte FinishChrome = 2;
        private const byte FinishBrushedMetal = 10;
        private const byte FinishGlass = 11;
        private const byte FinishCooked = 12;
        private const byte FinishReelNeon = 13;
        private const byte FinishPearlescent = 14;
        private const byte FinishLedGrid = 15;
        private const byte FinishDualLedGrid = 18;
        private const byte FinishDualLedGridMetallic = 19;

        /// <summary>
        /// Wanted finish per boat. A boat with no entry reads as Metallic in GetFinishMode.
        /// </summary>
        private static readonly Dictionary<Boat, byte> DesiredFinishes = new Dictionary<Boat, byte>();
        /// <summary>
        /// Wanted skin per boat. Its keys are the set of boats that Update polls and that
        /// ClearAllRuntime restores.
        /// </summary>
        private static readonly Dictionary<Boat, byte> DesiredSkins = new Dictionary<Boat, byte>();
        /// <summary>
        /// Optional colour per boat that overrides the skin's own colour in every finish branch of
        /// ApplySkin.
        /// </summary>
        private static readonly Dictionary<Boat, Color> ScreenshotPaletteColors = new Dictionary<Boat, Color>();
        /// <summary>
        /// For each boat, the renderers ApplySkin changed, mapped to the material arrays they had
        /// before, so RestoreOriginalMaterials can put them back.
        /// </summary>
        private static readonly Dictionary<Boat, Dictionary<Renderer, Material[]>> OriginalMaterials = new Dictionary<Boat, Dictionary<Renderer, Material[]>>();
        /// <summary>
        /// Motor GameObject that the last apply targeted. A mismatch with the live motor tells
        /// EnsureDesiredSkin and IsSkinActuallyApplied that the motor was swapped and needs
        /// reskinning.
        /// </summary>
        private static readonly Dictionary<Boat, GameObject> AppliedMotorObjects = new Dictionary<Boat, GameObject>();
        /// <summary>
        /// Reflection handle on BoatMotor's private rotating-part array. If the field is not found
        /// this is null, and the `?.` reads below then yield no rotation targets.
        /// </summary>
        private static readonly FieldInfo MotorRotationTargetsField = AccessTools.Field(typeof(BoatMotor), "_toRotate");
        /// <summary>
        /// Unscaled time before which Update returns at once.
        /// </summary>
        private static float _nextRefresh;

        /// <summary>
        /// Keeps 255, keeps 14 to 83, and maps everything else to 14. For example, 5 becomes 14 and
        /// 100 becomes 14.
        /// </summary>
        internal static byte NormalizeSkinIndex(byte skinIndex)
        {
            if (skinIndex == OriginalSkinIndex)
            {
                return OriginalSkinIndex;
            }

            return skinIndex >= MinimumSkinIndex && skinIndex <= MaximumSkinIndex
                ? skinIndex
                : MinimumSkinIndex;
        }

        /// <summary>
        /// Text that does not parse as a byte gives Original rather than a skin. For example, "300"
        /// and "-1" both fail to parse, while "90" parses and is then normalised to 14.
        /// </summary>
        internal static byte ParseSavedSkinIndex(string value)
        {
            byte parsed;
            return byte.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed)
                ? NormalizeSkinIndex(parsed)
                : OriginalSkinIndex;
        }

        /// <summary>
        /// Returns Original for a null boat or one with no recorded skin. Stored values are
        /// normalised again on read.
        /// </summary>
        internal static byte GetSkinIndex(Boat boat)
        {
            if (boat == null)
            {
                return OriginalSkinIndex;
            }

            byte value;
            return DesiredSkins.TryGetValue(boat, out value) ? NormalizeSkinIndex(value) : OriginalSkinIndex;
        }
        /// <summary>
        /// Produces "Original" or "Skin &lt;n&gt;" with invariant-culture digits, such as "Skin
        /// 20".
        /// </summary>
        internal static string GetSkinDisplayName(Boat boat)
        {
            byte skinIndex = GetSkinIndex(boat);
            return skinIndex == OriginalSkinIndex
                ? "Original"
                : "Skin " + skinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any code outside the accepted set becomes Metallic. For example, 5 and 16 both become 1.
        /// </summary>
        internal static byte NormalizeFinishMode(byte finish)
        {
            return finish == FinishOriginal ||
                   finish == FinishMetallic ||
                   finish == FinishChrome ||
                   finish == FinishBrushedMetal ||
                   finish == FinishGlass ||
                   finish == FinishCooked ||
                   finish == FinishReelNeon ||
                   finish == FinishPearlescent ||
                   finish == FinishLedGrid ||
                   finish == FinishDualLedGridMetallic ||
                   finish == FinishDualLedGrid
                ? finish
                : FinishMetallic;
        }

        /// <summary>
        /// Unlike the skin parser, a bad saved finish falls back to Metallic, not to Original.
        /// </summary>
        internal static byte ParseSavedFinishMode(string value)
        {
            byte parsed;
            return byte.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed)
                ? NormalizeFinishMode(parsed)
                : FinishMetallic;
        }

        /// <summary>
        /// When reapplySkin is false, this only records the finish, and the materials change on the
        /// next ApplySkin, which may come from Update through EnsureDesiredSkin once the name tag
        /// no longer matches.
        /// </summary>
        internal static void SetFinishMode(Boat boat, byte finish, bool reapplySkin)
        {
            if (boat == null)
            {
                return;
            }

            DesiredFinishes[boat] = NormalizeFinishMode(finish);
            if (reapplySkin)
            {
                ApplySkin(boat, GetSkinIndex(boat));
            }
        }

        internal static byte GetFinishMode(Boat boat)
        {
            if (boat == null)
            {
                return FinishMetallic;
            }

            byte value;
            return DesiredFinishes.TryGetValue(boat, out value) ? NormalizeFinishMode(value) : FinishMetallic;
        }

        /// <summary>
        /// Code 1 and any unlisted code both fall to "Metallic". These names are also embedded in
        /// generated material names, so changing one changes what IsSkinActuallyApplied searches
        /// for.
        /// </summary>
        internal static string GetFinishName(Boat boat)
        {
            switch (GetFinishMode(boat))
            {
                case FinishOriginal:
                    return "Default";
                case FinishChrome:
                    return "Chrome";
                case FinishBrushedMetal:
                    return "Brushed Metal";
                case FinishGlass:
                    return "Glass";
                case FinishCooked:
                    return "Cooked";
                case FinishReelNeon:
                    return "Reel Neon";
                case FinishPearlescent:
                    return "Pearlescent";
                case FinishLedGrid:
                    return "LED Grid";
                case FinishDualLedGridMetallic:
                    return "Dual LED Grid Metallic";
                case FinishDualLedGrid:
                    return "Dual LED Grid";
                default:
                    return "Metallic";
            }
        }

        /// <summary>
        /// Cycles Original, Metallic and Chrome, then wraps, and reapplies at once. It returns
        /// ApplySkin's result, and returns false for a null boat or a zero direction.
        /// </summary>
        internal static bool ToggleFinish(Boat boat, int direction)
        {
            if (boat == null || direction == 0)
            {
                return false;
            }

            // Starting from a finish above Chrome, such as Glass (11), one step forward gives 12,
            // which is over 2, so the result wraps to Original. One step back gives 10, which also
            // ends on Original.
            int next = GetFinishMode(boat);
            next += direction < 0 ? -1 : 1;
            if (next > FinishChrome)
            {
                next = FinishOriginal;
            }
            else if (next < FinishOriginal)
            {
                next = FinishChrome;
            }

            DesiredFinishes[boat] = (byte)next;
            return ApplySkin(boat, GetSkinIndex(boat));
        }

        /// <summary>
        /// The HUD shows the skin and finish together, such as "Skin 20 Chrome", but only
        /// "Original" when no skin is set, because the finish has no effect then.
        /// </summary>
        internal static string GetHudDisplayName(Boat boat)
        {
            byte skinIndex = GetSkinIndex(boat);
            if (skinIndex == OriginalSkinIndex)
            {
                return "Original";
            }

            return GetSkinDisplayName(boat) + " " + GetFinishName(boat);
        }

        /// <summary>
        /// Computes the neighbouring skin without storing or applying it. The cycle runs 14 through
        /// 83 and then Original. Forward from 83 gives 255 and from 255 gives 14. Backward from 14
        /// gives 255 and from 255 gives 83.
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

            skinIndex = (byte)next;
            // Reports whether the proposed index differs from the current one. For a null boat the
            // out value is Original and the result is false.
            return skinIndex != GetSkinIndex(boat);
        }

        /// <summary>
        /// Records the skin, then reapplies only when needed. This is the cheap path Update uses
        /// every half second.
        /// </summary>
        internal static void EnsureDesiredSkin(Boat boat, byte skinIndex)
        {
            if (boat == null)
            {
                return;
            }

            skinIndex = NormalizeSkinIndex(skinIndex);
            DesiredSkins[boat] = skinIndex;

            GameObject live = GetLiveMotorObject(boat);
            GameObject appliedObject;
            // Reapplies when nothing was applied yet, when the motor object was replaced, when no
            // live motor exists, or when the tagged materials are missing. With no live motor,
            // this condition is true on every call.
            if (!AppliedMotorObjects.TryGetValue(boat, out appliedObject) ||
                appliedObject != live ||
                live == null ||
                !IsSkinActuallyApplied(boat, skinIndex))
            {
                ApplySkin(boat, skinIndex);
            }
        }

        /// <summary>
        /// Rebuilds the motor skin from scratch. It returns true when at least one renderer got new
        /// materials, or when Original was requested. It returns false when no renderer could be
        /// changed, and in that case no snapshot is kept for the boat.
        /// </summary>
        internal static bool ApplySkin(Boat boat, byte skinIndex)
        {
            if (boat == null)
            {
                return false;
            }

            skinIndex = NormalizeSkinIndex(skinIndex);
            DesiredSkins[boat] = skinIndex;
            // Must run before the renderers are read, so that the snapshot taken below holds the
            // game's materials and not a previous skin's. It also destroys those earlier generated
            // materials.
            RestoreOriginalMaterials(boat);

            GameObject motorObject = GetLiveMotorObject(boat);
            // Original needs no material work once the restore is done. Recording the motor lets
            // EnsureDesiredSkin treat this state as applied while no tagged material remains.
            if (skinIndex == OriginalSkinIndex)
            {
                AppliedMotorObjects[boat] = motorObject;
                return true;
            }

            // Returns the rotating motor parts, excluding bracket-like renderers, or, failing
            // those, the whole motor hierarchy. Custom large motors are searched first.
            List<Renderer> renderers = FindMotorAndMountRenderers(boat);
            if (renderers.Count == 0)
            {
                return false;
            }

            // Templates are reused across slots by index, as clamped below. A null or empty result
            // means the finish material is built from the original alone.
            Material[] templates = BoatControlSkinRouting.GetControlTemplateMaterials(boat);

            // Holds only the renderers actually changed, so a restore never touches renderers this
            // pass skipped.
            Dictionary<Renderer, Material[]> restoreSnapshots = new Dictionary<Renderer, Material[]>();
            int appliedRenderers = 0;
            for (int rendererIndex = 0; rendererIndex < renderers.Count; rendererIndex++)
            {
                Renderer renderer = renderers[rendererIndex];
                if (renderer == null ||
                    renderer.gameObject == null ||
                    renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                Material[] sharedOriginals;
                try
                {
                    sharedOriginals = renderer.sharedMaterials;
                }
                catch
                {
                    continue;
                }

                if (sharedOriginals == null || sharedOriginals.Length == 0)
                {
                    continue;
                }

                // Copy of the slot order before replacement. RestoreOriginalMaterials reassigns
                // this exact array.
                Material[] restoreSnapshot = new Material[sharedOriginals.Length];
                Array.Copy(sharedOriginals, restoreSnapshot, sharedOriginals.Length);

                Material[] replacements = new Material[sharedOriginals.Length];
                bool rendererReplaced = false;
                for (int materialIndex = 0; materialIndex < sharedOriginals.Length; materialIndex++)
                {
                    Material sharedOriginal = sharedOriginals[materialIndex];
                    if (sharedOriginal == null)
                    {
                        replacements[materialIndex] = null;
                        continue;
                    }

                    Material template = null;
                    if (templates != null && templates.Length > 0)
                    {
                        // Slots beyond the template count reuse the last template. With two
                        // templates, slot 3 uses templates[1].
                        int templateIndex = Mathf.Clamp(materialIndex, 0, templates.Length - 1);
                        template = templates[templateIndex];
                    }

                    Material replacement;
                    // Primary colour order for Pearlescent and LED Grid: the palette colour first,
                    // then the custom skin profile colour for this skin index, then white.
                    byte finishMode = GetFinishMode(boat);
                    Color paletteColor;
                    bool hasPaletteColor = ScreenshotPaletteColors.TryGetValue(boat, out paletteColor);
                    if (finishMode == FinishPearlescent)
                    {
                        Color primary;
                        if (hasPaletteColor)
                        {
                            primary = paletteColor;
                        }
                        else
                        {
                            byte profileFinish;
                            float profileValue;
                            if (!BoatSkinRouting.TryGetCustomSkinProfileForExternalMaterial(skinIndex, out primary, out profileFinish, out profileValue))
                            {
                                primary = Color.white;
                            }
                        }

                        Color secondary = BoatPearlescentRouting.GetSecondaryColor(boat, "MOTOR", primary);
                        replacement = BoatSkinRouting.CreatePearlescentMaterial(
                            sharedOriginal,
                            primary,
                            secondary,
                            skinIndex,
                            rendererIndex,
                            materialIndex);
                    }
                    else if (finishMode == FinishDualLedGrid || finishMode == FinishDualLedGridMetallic)
                    {
                        // Dual LED Grid finishes skip the skin profile, so without a palette
                        // colour the primary is white.
                        Color primary = hasPaletteColor ? paletteColor : Color.white;
                        Color secondary = BoatDualLedGridRouting.GetSecondaryColor(boat, primary);
                        replacement = BoatSkinRouting.CreateDualLedGridMaterial(
                            sharedOriginal,
                            secondary,
                            primary,
                            skinIndex,
                            rendererIndex,
                            materialIndex,
                            finishMode == FinishDualLedGridMetallic);
                    }
                    else if (finishMode == FinishLedGrid)
                    {
                        Color primary;
                        if (hasPaletteColor)
                        {
                            primary = paletteColor;
                        }
                        else
                        {
                            byte profileFinish;
                            float profileValue;
                            if (!BoatSkinRouting.TryGetCustomSkinProfileForExternalMaterial(skinIndex, out primary, out profileFinish, out profileValue))
                            {
                                primary = Color.white;
                            }
                        }

                        replacement = BoatSkinRouting.CreateLedGridMaterial(
                            sharedOriginal,
                            primary,
                            skinIndex,
                            rendererIndex,
                            materialIndex);
                    }
                    else
                    {
                        // Covers Original, Metallic, Chrome, Brushed Metal, Glass, Cooked and Reel
                        // Neon. These use the control template and pass the finish code through,
                        // with the palette colour when one is set.
                        replacement = hasPaletteColor
                            ? BoatSkinRouting.CreateMotorFinishMaterialWithColor(
                                sharedOriginal,
                                template,
                                skinIndex,
                                finishMode,
                                rendererIndex,
                                materialIndex,
                                paletteColor)
                            : BoatSkinRouting.CreateMotorFinishMaterial(
                                sharedOriginal,
                                template,
                                skinIndex,
                                finishMode,
                                rendererIndex,
                                materialIndex);
                    }

                    if (replacement != null)
                    {
                        // The name tag "<original> Syrolor Motor <skin> <finish>" is what
                        // IsSkinActuallyApplied and DestroyMotorMaterials look for. Changing this
                        // format breaks both the detection of an applied skin and the cleanup of
                        // generated materials.
                        replacement.name = string.Format(
                            "{0} Syrolor Motor {1} {2}",
                            sharedOriginal.name,
                            skinIndex,
                            GetFinishName(boat));
                    }

                    // A slot with no replacement keeps its original material, so a renderer can
                    // end up partly skinned.
                    replacements[materialIndex] = replacement != null ? replacement : sharedOriginal;
                    rendererReplaced |= replacement != null;
                }

                // Renderers where no slot changed are neither assigned nor snapshotted.
                if (!rendererReplaced)
                {
                    continue;
                }

                // The snapshot is recorded before the assignment, so a renderer whose assignment
                // throws still appears in the restore map and simply gets its originals reassigned
                // later.
                try
                {
                    restoreSnapshots[renderer] = restoreSnapshot;
                    // Clears per-renderer property overrides so they do not mask the new
                    // materials' own colours.
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = replacements;
                    appliedRenderers++;
                }
                catch
                {
                }
            }

            if (appliedRenderers == 0)
            {
                return false;
            }

            // Replaces the map entry that RestoreOriginalMaterials removed earlier in this call.
            OriginalMaterials[boat] = restoreSnapshots;
            AppliedMotorObjects[boat] = motorObject;
            return true;
        }

        /// <summary>
        /// Checks live state against the recorded state, not just the maps. It needs the boat to be
        /// spawned, the recorded motor to still be the live one, and, for a skin, at least one
        /// material whose name carries the expected tag.
        /// </summary>
        internal static bool IsSkinActuallyApplied(Boat boat, byte skinIndex)
        {
            if (boat == null || !boat.IsSpawned)
            {
                return false;
            }

            skinIndex = NormalizeSkinIndex(skinIndex);
            GameObject currentMotor = GetLiveMotorObject(boat);
            GameObject appliedObject;
            if (!AppliedMotorObjects.TryGetValue(boat, out appliedObject) || appliedObject != currentMotor ||
                currentMotor == null)
            {
                return false;
            }

            // For Original, success means no generated motor material is left on any motor
            // renderer.
            if (skinIndex == OriginalSkinIndex)
            {
                return !HasSyrolorMotorMaterial(boat);
            }

            // The check matches by substring and ignores case. For skin 20 with the Chrome finish
            // it looks for "Syrolor Motor 20 Chrome". A "Metallic" tag does not match "Dual LED
            // Grid Metallic", because the skin number comes right before it.
            string expectedPrefix = "Syrolor Motor " + skinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + GetFinishName(boat);
            List<Renderer> renderers = FindMotorAndMountRenderers(boat);
            for (int rendererIndex = 0; rendererIndex < renderers.Count; rendererIndex++)
            {
                Renderer renderer = renderers[rendererIndex];
                if (renderer == null)
                {
                    continue;
                }

                Material[] materials;
                try
                {
                    materials = renderer.sharedMaterials;
                }
                catch
                {
                    continue;
                }

                if (materials == null)
                {
                    continue;
                }

                // A single matching slot on any renderer is enough to count the skin as applied.
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null ||
                        string.IsNullOrEmpty(material.name) ||
                        material.name.IndexOf(expectedPrefix, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Polling step that keeps skins attached when motors are respawned or swapped. It runs its
        /// body at most every 0.5 seconds of unscaled time, so it keeps working while the game is
        /// paused or time-scaled.
        /// </summary>
        internal static void Update()
        {
            if (Time.unscaledTime < _nextRefresh)
            {
                return;
            }

            _nextRefresh = Time.unscaledTime + 0.5f;
            if (DesiredSkins.Count == 0)
            {
                return;
            }

            // Iterates over a copy, because ClearForBoat removes keys and ApplySkin rewrites
            // DesiredSkins entries during the loop.
            List<Boat> boats = new List<Boat>(DesiredSkins.Keys);
            for (int index = 0; index < boats.Count; index++)
            {
                Boat boat = boats[index];
                // A destroyed boat compares equal to null under Unity's equality. Its entries are
                // still removed by the reference held as the key.
                if (boat == null || !boat.IsSpawned)
                {
                    ClearForBoat(boat);
                    continue;
                }

                byte skinIndex = GetSkinIndex(boat);
                EnsureDesiredSkin(boat, skinIndex);
            }
        }

        /// <summary>
        /// Restores materials only while the boat object is alive, but always drops its entries
        /// from the skin, finish, snapshot and motor maps.
        /// </summary>
        internal static void ClearForBoat(Boat boat)
        {
            if (boat != null)
            {
                RestoreOriginalMaterials(boat);
            }

            OriginalMaterials.Remove(boat);
            DesiredSkins.Remove(boat);
            DesiredFinishes.Remove(boat);
            AppliedMotorObjects.Remove(boat);
        }

        /// <summary>
        /// Restores every tracked boat and empties the state maps. Resetting the timer lets the
        /// next Update run its body at once.
        /// </summary>
        internal static void ClearAllRuntime()
        {
            List<Boat> boats = new List<Boat>(DesiredSkins.Keys);
            for (int index = 0; index < boats.Count; index++)
            {
                Boat boat = boats[index];
                if (boat != null)
                {
                    RestoreOriginalMaterials(boat);
                }
            }

            DesiredSkins.Clear();
            DesiredFinishes.Clear();
            AppliedMotorObjects.Clear();
            OriginalMaterials.Clear();
            _nextRefresh = 0f;
        }

        /// <summary>
        /// Drops any palette override first, so a later skin starts from the skin's own colour.
        /// </summary>
        internal static bool ApplyOriginalColor(Boat boat)
        {
            if (boat == null)
            {
                return false;
            }

            ScreenshotPaletteColors.Remove(boat);
            DesiredSkins[boat] = OriginalSkinIndex;
            return ApplySkin(boat, OriginalSkinIndex);
        }

        /// <summary>
        /// Sets a colour override and makes sure some skin is active: a boat on Original is moved
        /// to skin 14 so the colour has materials to show on.
        /// </summary>
        internal static bool ApplyScreenshotPaletteColor(Boat boat, Color color)
        {
            if (boat == null)
            {
                return false;
            }

            ScreenshotPaletteColors[boat] = color;

            byte skinIndex = GetSkinIndex(boat);
            if (skinIndex == OriginalSkinIndex)
            {
                skinIndex = MinimumSkinIndex;
            }

            DesiredSkins[boat] = skinIndex;
            return ApplySkin(boat, skinIndex);
        }

        /// <summary>
        /// Super big motors are handled first, and an empty result there falls through to the stock
        /// motor's renderers. The set removes duplicates when the same renderer is reached twice.
        /// </summary>
        private static List<Renderer> FindMotorAndMountRenderers(Boat boat)
        {
            HashSet<Renderer> result = new HashSet<Renderer>();
            if (boat == null)
            {
                return new List<Renderer>();
            }

            if (MotorRouting.HasDualSuperBigMotors(boat))
            {
                AddCustomMotorSiblingRenderers(boat, "Syrolor Dual Super Big Motor Left", result);
                AddCustomMotorSiblingRenderers(boat, "Syrolor Dual Super Big Motor Right", result);
                if (result.Count > 0)
                {
                    return new List<Renderer>(result);
                }
            }
            else if (MotorRouting.HasSuperBigMotor(boat))
            {
                AddCustomMotorSiblingRenderers(boat, "Syrolor Super Big Motor", result);
                if (result.Count > 0)
                {
                    return new List<Renderer>(result);
                }
            }

            // On the stock path, the rotating parts are tried first. Only when they yield nothing
            // is the whole hierarchy used, and both paths skip bracket-like renderers through
            // AddRenderers.
            GameObject motorRoot = GetLiveMotorObject(boat);
            AddNativeMotorModelRenderers(motorRoot, result);
            if (result.Count == 0)
            {
                AddRenderers(motorRoot, result);
            }

            return new List<Renderer>(result);
        }

        /// <summary>
        /// Finds a named custom motor next to the current motor object, falling back to a search of
        /// the whole boat hierarchy including inactive objects, by exact ordinal name.
        /// </summary>
        private static void AddCustomMotorSiblingRenderers(Boat boat, string motorName, HashSet<Renderer> result)
        {
            if (boat == null || string.IsNullOrEmpty(motorName) || result == null)
            {
                return;
            }

            GameObject currentMotor = MotorRouting.GetCurrentMotorObject(boat);
            Transform motorParent = currentMotor != null ? currentMotor.transform.parent : null;
            // Transform.Find looks only at direct children of the motor's parent here, because the
            // name has no path separators.
            Transform customRoot = motorParent != null ? motorParent.Find(motorName) : null;
            if (customRoot == null)
            {
                Transform[] transforms;
                try
                {
                    transforms = boat.GetComponentsInChildren<Transform>(true);
                }
                catch
                {
                    transforms = null;
                }

                if (transforms != null)
                {
                    for (int index = 0; index < transforms.Length; index++)
                    {
                        Transform transform = transforms[index];
                        if (transform != null &&
                            string.Equals(transform.name, motorName, StringComparison.Ordinal))
                        {
                            customRoot = transform;
                            break;
                        }
                    }
                }
            }

            if (customRoot == null || customRoot.gameObject == null)
            {
                return;
            }

            AddNativeMotorModelRenderers(customRoot.gameObject, result);
            // This fallback checks the shared result set, so in the dual case it runs only while
            // nothing at all has been collected yet.
            if (result.Count == 0)
            {
                AddRenderers(customRoot.gameObject, result);
            }
        }

        /// <summary>
        /// Collects renderers under each of the motor's rotating-part transforms, passing them
        /// through AddRenderers so bracket-like parts are left out.
        /// </summary>
        private static void AddNativeMotorModelRenderers(GameObject motorRoot, HashSet<Renderer> result)
        {
            if (motorRoot == null || result == null)
            {
                return;
            }

            BoatMotor motor = motorRoot.GetComponent<BoatMotor>();
            if (motor == null)
            {
                motor = motorRoot.GetComponentInChildren<BoatMotor>(true);
            }

            // The BoatMotor may sit on the root or on any child, inactive children included.
            Transform[] rotationTargets = motor == null
                ? null
                : MotorRotationTargetsField?.GetValue(motor) as Transform[];

            if (rotationTargets == null || rotationTargets.Length == 0)
            {
                return;
            }

            for (int index = 0; index < rotationTargets.Length; index++)
            {
                Transform transform = rotationTargets[index];
                if (transform == null || transform.gameObject == null)
                {
                    continue;
                }

                AddRenderers(transform.gameObject, result);
            }
        }

        /// <summary>
        /// Same target lookup as above, but it keeps every non-particle renderer with no bracket
        /// filter. It is used to learn which renderers belong to the moving parts.
        /// </summary>
        private static void AddRawNativeMotorModelRenderers(GameObject motorRoot, HashSet<Renderer> result)
        {
            if (motorRoot == null || result == null)
            {
                return;
            }

            BoatMotor motor = motorRoot.GetComponent<BoatMotor>();
            if (motor == null)
            {
                motor = motorRoot.GetComponentInChildren<BoatMotor>(true);
            }

            Transform[] rotationTargets = motor == null
                ? null
                : MotorRotationTargetsField?.GetValue(motor) as Transform[];

            if (rotationTargets == null)
            {
                return;
            }

            for (int index = 0; index < rotationTargets.Length; index++)
            {
                Transform transform = rotationTargets[index];
                if (transform == null)
                {
                    continue;
                }

                Renderer[] renderers;
                try
                {
                    renderers = transform.GetComponentsInChildren<Renderer>(true);
                }
                catch
                {
                    continue;
                }

                for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                {
                    Renderer renderer = renderers[rendererIndex];
                    if (renderer != null && !(renderer is ParticleSystemRenderer))
                    {
                        result.Add(renderer);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the full mount set on each call, so its cost grows with the motor's renderer
        /// count.
        /// </summary>
        internal static bool IsMotorMountRenderer(Boat boat, Renderer renderer)
        {
            if (boat == null || renderer == null)
            {
                return false;
            }

            HashSet<Renderer> mountRenderers = new HashSet<Renderer>();
            AddMotorMountRenderers(boat, mountRenderers);
            return mountRenderers.Contains(renderer);
        }

        /// <summary>
        /// Gathers the static parts of the motor, meaning everything except propeller-like moving
        /// parts. It adds nothing for a boat with no motor.
        /// </summary>
        internal static void AddMotorMountRenderers(Boat boat, HashSet<Renderer> result)
        {
            if (boat == null || result == null)
            {
                return;
            }

            if (MotorRouting.HasNoMotor(boat))
            {
                return;
            }

            if (MotorRouting.HasDualSuperBigMotors(boat))
            {
                AddCustomMotorMountSiblingRenderers(boat, "Syrolor Dual Super Big Motor Left", result);
                AddCustomMotorMountSiblingRenderers(boat, "Syrolor Dual Super Big Motor Right", result);
                return;
            }

            if (MotorRouting.HasSuperBigMotor(boat))
            {
                AddCustomMotorMountSiblingRenderers(boat, "Syrolor Super Big Motor", result);
                return;
            }

            GameObject motorRoot = GetLiveMotorObject(boat);
            AddMotorMountRenderersFromRoot(motorRoot, result);
        }

        private static void AddCustomMotorMountSiblingRenderers(Boat boat, string motorName, HashSet<Renderer> result)
        {
            if (boat == null || string.IsNullOrEmpty(motorName) || result == null)
            {
                return;
            }

            GameObject currentMotor = MotorRouting.GetCurrentMotorObject(boat);
            Transform motorParent = currentMotor != null ? currentMotor.transform.parent : null;
            Transform customRoot = motorParent != null ? motorParent.Find(motorName) : null;
            if (customRoot == null)
            {
                Transform[] transforms;
                try
                {
                    transforms = boat.GetComponentsInChildren<Transform>(true);
                }
                catch
                {
                    transforms = null;
                }

                if (transforms != null)
                {
                    for (int index = 0; index < transforms.Length; index++)
                    {
                        Transform transform = transforms[index];
                        if (transform != null &&
                            string.Equals(transform.name, motorName, StringComparison.Ordinal))
                        {
                            customRoot = transform;
                            break;
                        }
                    }
                }
            }

            if (customRoot != null && customRoot.gameObject != null)
            {
                AddMotorMountRenderersFromRoot(customRoot.gameObject, result);
            }
        }

        /// <summary>
        /// Mount renderers are every non-particle renderer under the root, minus the moving-part
        /// renderers. Bracket-like pieces found inside the moving parts are kept.
        /// </summary>
        private static void AddMotorMountRenderersFromRoot(GameObject motorRoot, HashSet<Renderer> result)
        {
            if (motorRoot == null || result == null)
            {
                return;
            }

            HashSet<Renderer> propellerRenderers = new HashSet<Renderer>();
            AddRawNativeMotorModelRenderers(motorRoot, propellerRenderers);

            Renderer[] renderers;
            try
            {
                renderers = motorRoot.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                return;
            }

            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (renderer == null || renderer.gameObject == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                if (propellerRenderers.Contains(renderer) && !LooksLikeMotorMountBracket(renderer))
                {
                    continue;
                }

                result.Add(renderer);
            }
        }

        /// <summary>
        /// Judges a renderer by its transform name first, and by shape only when the name gives no
        /// answer. Propeller words take priority, so a name like "blade mount" counts as not a
        /// bracket.
        /// </summary>
        private static bool LooksLikeMotorMountBracket(Renderer renderer)
        {
            if (renderer == null || renderer.transform == null || renderer is ParticleSystemRenderer)
            {
                return false;
            }

            string lowerName = (renderer.transform.name ?? string.Empty).ToLowerInvariant();
            if (lowerName.Contains("propeller") ||
                lowerName.Contains("propellor") ||
                lowerName.Contains("blade") ||
                lowerName.Contains("fan"))
            {
                return false;
            }

            if (lowerName.Contains("mount") ||
                lowerName.Contains("bracket") ||
                lowerName.Contains("holder") ||
                lowerName.Contains("support"))
            {
                return true;
            }

            // Reading world bounds can throw on a broken renderer, and such a renderer is treated
            // as not a bracket.
            Vector3 size;
            try
            {
                size = renderer.bounds.size;
            }
            catch
            {
                return false;
            }

            float sizeX = Mathf.Abs(size.x);
            float sizeY = Mathf.Abs(size.y);
            float sizeZ = Mathf.Abs(size.z);
            // The middle axis is the sum minus the largest and smallest. For size (0.1, 0.2, 0.5)
            // the middle is 0.2.
            float maximumAxis = Mathf.Max(sizeX, Mathf.Max(sizeY, sizeZ));
            float minimumAxis = Mathf.Min(sizeX, Mathf.Min(sizeY, sizeZ));
            float middleAxis = sizeX + sizeY + sizeZ - maximumAxis - minimumAxis;
            if (middleAxis <= 0.0001f)
            {
                return false;
            }

            // An elongated shape counts as a bracket. For (0.1, 0.2, 0.5), 0.5 is at least 0.45,
            // so it is a bracket. For (0.3, 0.3, 0.4), 0.4 is less than 0.675, so it is not.
            return maximumAxis >= middleAxis * 2.25f;
        }

        /// <summary>
        /// Prefers the motor object that MotorRouting reports as current, and falls back to the one
        /// chosen by the boat's MotorIndex. Either is returned only while active in the hierarchy,
        /// otherwise null.
        /// </summary>
        private static GameObject GetLiveMotorObject(Boat boat)
        {
            if (boat == null)
            {
                return null;
            }

            GameObject currentMotor = MotorRouting.GetCurrentMotorObject(boat);
            if (currentMotor != null && currentMotor.activeInHierarchy)
            {
                return currentMotor;
            }

            GameObject synced = MotorRouting.GetMotorObject(boat, boat.MotorIndex);
            return synced != null && synced.activeInHierarchy ? synced : null;
        }

        /// <summary>
        /// Takes every non-particle renderer under the root, inactive ones included, except those
        /// that look like mount brackets.
        /// </summary>
        private static void AddRenderers(GameObject root, HashSet<Renderer> result)
        {
            if (root == null || result == null)
            {
                return;
            }

            Renderer[] renderers;
            try
            {
                renderers = root.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                return;
            }

            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (renderer == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                if (LooksLikeMotorMountBracket(renderer))
                {
                    continue;
                }

                result.Add(renderer);
            }
        }

        private static string GetLowerPath(Transform transform)
        {
            System.Text.StringBuilder path = new System.Text.StringBuilder();
            Transform current = transform;
            int depth = 0;
            while (current != null && depth < 10)
            {
                if (path.Length > 0)
                {
                    path.Insert(0, '/');
                }

                path.Insert(0, current.name ?? string.Empty);
                current = current.parent;
                depth++;
            }

            return path.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Matches the shared tag only, so any generated motor material counts, whatever its skin
        /// or finish.
        /// </summary>
        private static bool HasSyrolorMotorMaterial(Boat boat)
        {
            List<Renderer> renderers = FindMotorAndMountRenderers(boat);
            for (int index = 0; index < renderers.Count; index++)
            {
                Renderer renderer = renderers[index];
                if (renderer == null)
                {
                    continue;
                }

                Material[] materials;
                try
                {
                    materials = renderer.sharedMaterials;
                }
                catch
                {
                    continue;
                }

                if (materials == null)
                {
                    continue;
                }

                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material != null &&
                        !string.IsNullOrEmpty(material.name) &&
                        material.name.IndexOf("Syrolor Motor ", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Puts the snapshot arrays back on each renderer and destroys the generated materials that
        /// were on them. It does nothing when the boat has no snapshot.
        /// </summary>
        private static void RestoreOriginalMaterials(Boat boat)
        {
            Dictionary<Renderer, Material[]> originals;
            if (boat == null || !OriginalMaterials.TryGetValue(boat, out originals) || originals == null)
            {
                return;
            }

            foreach (KeyValuePair<Renderer, Material[]> entry in originals)
            {
                Renderer renderer = entry.Key;
                if (renderer == null)
                {
                    continue;
                }

                // The current materials are read before reassignment, because after it the
                // generated materials are no longer reachable from the renderer and could not be
                // destroyed.
                Material[] candidates = null;
                try
                {
                    candidates = renderer.sharedMaterials;
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = entry.Value;
                }
                catch
                {
                }

                // Runs even when the assignment threw. It still skips the snapshot originals, so
                // those survive either way.
                DestroyMotorMaterials(candidates, entry.Value);
            }

            // Removing the entry keeps a second restore from reassigning stale arrays or
            // destroying materials twice.
            OriginalMaterials.Remove(boat);
        }

        /// <summary>
        /// Destroys the generated materials among the candidates, comparing against the originals
        /// by reference.
        /// </summary>
        private static void DestroyMotorMaterials(Material[] candidates, Material[] originals)
        {
            if (candidates == null)
            {
                return;
            }

            for (int index = 0; index < candidates.Length; index++)
            {
                Material material = candidates[index];
                if (material == null)
                {
                    continue;
                }

                bool isOriginal = false;
                if (originals != null)
                {
                    for (int originalIndex = 0; originalIndex < originals.Length; originalIndex++)
                    {
                        if (material == originals[originalIndex])
                        {
                            isOriginal = true;
                            break;
                        }
                    }
                }

                // A material is destroyed only when it is not one of the snapshot originals and
                // its name carries the "Syrolor Motor " tag set in ApplySkin. This keeps shared
                // game materials alive. A material with a null name is also destroyed, as long as
                // it is not an original.
                if (isOriginal || (material.name != null && material.name.IndexOf("Syrolor Motor ", StringComparison.OrdinalIgnoreCase) < 0))
                {
                    // Original and untagged materials are kept, because the game or other
                    // renderers may share them.
                    continue;
                }

                try
                {
                    UnityEngine.Object.Destroy(material);
                }
                catch
                {
                }
            }
        }
    }
}
