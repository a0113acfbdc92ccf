/*
 * Repaints a boat's steering wheel, throttle or lever, and motor mount renderers by swapping their
 * shared materials for generated ones. Every per-boat choice is kept in static dictionaries keyed
 * by Boat. ApplySkin is the central pass: it undoes its previous pass, captures stock materials,
 * paints the base skin (or keeps the original look), then lays motor mount and separate wheel or
 * throttle colours and finishes on top. Generated materials carry marker text in their names, and
 * the "applied" checks read those names back. Update polls twice a second and reruns whichever
 * pass no longer matches the stored state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatControlSkinRouting
    {
        /// <summary>
        /// Skinned indices run from 14 to 83 inclusive. NormalizeSkinIndex maps anything else
        /// except 255 down to 14, so 14 is also the default for unknown or unparsable input.
        /// </summary>
        private const byte MinimumControlSkinIndex = 14;
        private const byte MaximumControlSkinIndex = 83;
        /// <summary>
        /// Marker index meaning "leave the controls on their original look". It lies outside the
        /// skinned range and passes through normalization unchanged.
        /// </summary>
        private const byte OriginalControlSkinIndex = 255;
        /// <summary>
        /// Finish mode 0 is a plain solid colour on a separately styled control. Any stored mode
        /// not listed among these constants is normalized back to it.
        /// </summary>
        private const byte SeparateFinishDefault = 0;

        private const byte SeparateFinishMetallic = 1;
        private const byte SeparateFinishChrome = 2;
        private const byte SeparateFinishBrushedMetal = 10;
        private const byte SeparateFinishGlass = 11;
        private const byte SeparateFinishCooked = 12;
        private const byte SeparateFinishReelNeon = 13;
        private const byte SeparateFinishPearlescent = 14;
        private const byte SeparateFinishLedGrid = 15;
        /// <summary>
        /// Skin index each boat should show, normalized on read. Only boats with an entry here are
        /// visited by Update. The entry is written by ApplySkin, EnsureDesiredSkin,
        /// ApplyOriginalColor and ApplyScreenshotPaletteColor.
        /// </summary>
        private static readonly Dictionary<Boat, byte> DesiredSkins
            = new Dictionary<Boat, byte>();
        /// <summary>
        /// Base palette colour that replaces the skin's own colour on every skinned control
        /// renderer. It is ignored while the boat is on the original index, because only the
        /// skinned branch of ApplySkin reads it.
        /// </summary>
        private static readonly Dictionary<Boat, Color> ScreenshotPaletteColors
            = new Dictionary<Boat, Color>();
        /// <summary>
        /// Per-control finish modes for the steering wheel, throttle and motor mount, stored
        /// normalized. A missing entry reads as the default finish.
        /// </summary>
        private static readonly Dictionary<Boat, byte> SteeringWheelFinishModes = new Dictionary<Boat, byte>();
        private static readonly Dictionary<Boat, byte> ThrottleFinishModes = new Dictionary<Boat, byte>();
        private static readonly Dictionary<Boat, byte> MotorMountFinishModes = new Dictionary<Boat, byte>();
        /// <summary>
        /// Colours picked separately for the steering wheel and throttle.
        /// ReapplySeparateControlPaletteColors lays them over the base skin at the end of each
        /// ApplySkin pass.
        /// </summary>
        private static readonly Dictionary<Boat, Color> SteeringWheelScreenshotPaletteColors
            = new Dictionary<Boat, Color>();
        private static readonly Dictionary<Boat, Color> ThrottleScreenshotPaletteColors
            = new Dictionary<Boat, Color>();
        /// <summary>
        /// Boats whose wheel or throttle should show its captured stock materials again, whatever
        /// the base skin is. The flag is cleared whenever a colour or a non-default finish is
        /// chosen for that control.
        /// </summary>
        private static readonly HashSet<Boat> SteeringWheelUsesFactoryDefault = new HashSet<Boat>();
        private static readonly HashSet<Boat> ThrottleUsesFactoryDefault = new HashSet<Boat>();
        /// <summary>
        /// First clean material sets captured per renderer for the wheel and throttle. They are
        /// both the restore target and the source that the separate palette materials are built
        /// from.
        /// </summary>
        private static readonly Dictionary<Boat, Dictionary<Renderer, Material[]>> SteeringWheelStockMaterials
            = new Dictionary<Boat, Dictionary<Renderer, Material[]>>();
        private static readonly Dictionary<Boat, Dictionary<Renderer, Material[]>> ThrottleStockMaterials
            = new Dictionary<Boat, Dictionary<Renderer, Material[]>>();
        /// <summary>
        /// Colour chosen for the motor mount. When present it wins over both the controls template
        /// and the mount's stock look.
        /// </summary>
        private static readonly Dictionary<Boat, Color> MotorMountScreenshotPaletteColors
            = new Dictionary<Boat, Color>();
        /// <summary>
        /// True makes the motor mount take the control template's materials when the boat is on the
        /// original index. False or missing keeps the mount's own stock materials
        /// ("Original/Mount").
        /// </summary>
        private static readonly Dictionary<Boat, bool> MotorMountUsesControls = new Dictionary<Boat, bool>();
        /// <summary>
        /// Index that ApplySkin last finished successfully for each boat. Update compares it with
        /// DesiredSkins to decide whether a repaint is needed.
        /// </summary>
        private static readonly Dictionary<Boat, byte> AppliedSkins
            = new Dictionary<Boat, byte>();
        /// <summary>
        /// Materials each renderer had before the last skinned pass, keyed only by renderers that
        /// pass actually changed. RestoreOriginalMaterials puts them back and destroys whatever
        /// replaced them.
        /// </summary>
        private static readonly Dictionary<Boat, Dictionary<Renderer, Material[]>> OriginalMaterials
            = new Dictionary<Boat, Dictionary<Renderer, Material[]>>();
        /// <summary>
        /// First clean material sets of the motor mount renderers. They are used to return the
        /// mount to its own look and to test whether it still shows it.
        /// </summary>
        private static readonly Dictionary<Boat, Dictionary<Renderer, Material[]>> MotorMountStockMaterials
            = new Dictionary<Boat, Dictionary<Renderer, Material[]>>();
        /// <summary>
        /// Reflected private Boat fields. AddRenderersFromField returns early on a null FieldInfo,
        /// so a Boat type without one of these fields just contributes no renderers from that
        /// source.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SteeringWheelField
            = AccessTools.Field(typeof(Boat), "_steeringWheel");

        private static readonly System.Reflection.FieldInfo WheelField
            = AccessTools.Field(typeof(Boat), "_wheel");

        /// <summary>
        /// Unscaled time before which Update returns at once. Because it uses unscaled time, the
        /// half-second interval holds even when the game's time scale is changed or zero.
        /// </summary>
        private static float _nextRefresh;

        /// <summary>
        /// For example, 13 and 84 both become 14, 50 stays 50, and 255 stays 255.
        /// </summary>
        internal static byte NormalizeSkinIndex(byte skinIndex)
        {
            if (skinIndex == OriginalControlSkinIndex) return OriginalControlSkinIndex;
            return skinIndex < MinimumControlSkinIndex || skinIndex > MaximumControlSkinIndex
                ? MinimumControlSkinIndex
                : skinIndex;
        }

        /// <summary>
        /// NumberStyles.Integer accepts surrounding whitespace and a sign. Values outside 0..255
        /// such as "-1" or "300", null, and non-numeric text all fail to parse and give 14. "255"
        /// selects the original look, and "90" normalizes to 14.
        /// </summary>
        internal static byte ParseSavedSkinIndex(string value)
        {
            return byte.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out byte parsed)
                ? NormalizeSkinIndex(parsed)
                : MinimumControlSkinIndex;
        }

        /// <summary>
        /// Normalizes on read too, so a stored value outside the range still reports as 14. A null
        /// or untracked boat also reads as 14, not as original.
        /// </summary>
        internal static byte GetSkinIndex(Boat boat)
        {
            if (boat == null) return MinimumControlSkinIndex;
            return DesiredSkins.TryGetValue(boat, out byte skinIndex)
                ? NormalizeSkinIndex(skinIndex)
                : MinimumControlSkinIndex;
        }

        /// <summary>
        /// Display label: "Original" for 255, otherwise the index in invariant digits, for example
        /// "27".
        /// </summary>
        internal static string GetSkinDisplayName(Boat boat)
        {
            byte skinIndex = GetSkinIndex(boat);
            return skinIndex == OriginalControlSkinIndex
                ? "Original"
                : skinIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A boat with no recorded mode counts as Original/Mount.
        /// </summary>
        internal static bool IsMotorMountUsingControls(Boat boat)
        {
            return boat != null
                   && MotorMountUsesControls.TryGetValue(boat, out bool useControls)
                   && useControls;
        }

        internal static string GetMotorMountModeName(Boat boat)
        {
            return IsMotorMountUsingControls(boat) ? "Original/Controls" : "Original/Mount";
        }

        /// <summary>
        /// With reapplyControls, the whole ApplySkin pass runs again with the current index. That
        /// switches the mount between controls and stock materials and also re-lays every palette
        /// overlay.
        /// </summary>
        internal static void SetMotorMountMode(Boat boat, bool useControls, bool reapplyControls)
        {
            if (boat == null) return;
            // The mode is stored even without a reapply, and takes effect on the next ApplySkin
            // pass.
            MotorMountUsesControls[boat] = useControls;
            if (reapplyControls)
            {
                ApplySkin(boat, GetSkinIndex(boat));
            }
        }

        /// <summary>
        /// Boats without a motor are refused and keep their mode. Otherwise the flag flips, and the
        /// result is whether ApplySkin patched anything; that result is always true on the original
        /// index.
        /// </summary>
        internal static bool ToggleMotorMountMode(Boat boat)
        {
            if (boat == null || MotorRouting.HasNoMotor(boat)) return false;
            MotorMountUsesControls[boat] = !IsMotorMountUsingControls(boat);
            return ApplySkin(boat, GetSkinIndex(boat));
        }

        /// <summary>
        /// Forward order runs 14, 15, ... 83, then Original, then back to 14; backward runs the
        /// reverse. For example, 83 forward gives 255, 255 forward gives 14, 14 backward gives 255,
        /// and 255 backward gives 83. The out value is only a proposal; nothing is stored here.
        /// </summary>
        internal static bool TryGetCycledSkin(Boat boat, int direction, out byte skinIndex)
        {
            skinIndex = GetSkinIndex(boat);
            // A null boat or a zero direction reports no change, leaving the current index (14 for
            // null) in the out value.
            if (boat == null || direction == 0) return false;

            int next;
            if (skinIndex == OriginalControlSkinIndex)
            {
                next = direction > 0
                    ? MinimumControlSkinIndex
                    : MaximumControlSkinIndex;
            }
            else if (direction > 0)
            {
                next = skinIndex >= MaximumControlSkinIndex
                    ? OriginalControlSkinIndex
                    : skinIndex + 1;
            }
            else
            {
                next = skinIndex <= MinimumControlSkinIndex
                    ? OriginalControlSkinIndex
                    : skinIndex - 1;
            }

            skinIndex = (byte)next;
            // The current index is normalized and every step moves off it, so this is true for
            // every non-null boat with a non-zero direction.
            return skinIndex != GetSkinIndex(boat);
        }

        /// <summary>
        /// Records the wish even when nothing needs painting. Only when the renderers don't already
        /// show it does it drop the applied record, undo the last pass and repaint.
        /// </summary>
        internal static void EnsureDesiredSkin(Boat boat, byte skinIndex)
        {
            if (boat == null) return;

            skinIndex = NormalizeSkinIndex(skinIndex);
            DesiredSkins[boat] = skinIndex;
            if (!IsSkinActuallyApplied(boat, skinIndex))
            {
                // The applied record is removed first, so if ApplySkin patches nothing, Update
                // still sees the boat as not applied on its next pass.
                AppliedSkins.Remove(boat);
                RestoreOriginalMaterials(boat);
                ApplySkin(boat, skinIndex);
            }
        }

        /// <summary>
        /// Any value other than the named finish constants, such as 5 or 200, collapses to the
        /// default finish.
        /// </summary>
        private static byte NormalizeSeparateFinishMode(byte finishMode)
        {
            return finishMode is SeparateFinishDefault
                or SeparateFinishMetallic
                or SeparateFinishChrome
                or SeparateFinishBrushedMetal
                or SeparateFinishGlass
                or SeparateFinishCooked
                or SeparateFinishReelNeon
                or SeparateFinishPearlescent
                or SeparateFinishLedGrid
                ? finishMode
                : SeparateFinishDefault;
        }

        /// <summary>
        /// Null or untracked boats read as the default finish.
        /// </summary>
        internal static byte GetSteeringWheelFinishMode(Boat boat)
        {
            return boat != null
                   && SteeringWheelFinishModes.TryGetValue(boat, out byte finishMode)
                ? NormalizeSeparateFinishMode(finishMode)
                : SeparateFinishDefault;
        }

        internal static byte GetThrottleFinishMode(Boat boat)
        {
            return boat != null
                   && ThrottleFinishModes.TryGetValue(boat, out byte finishMode)
                ? NormalizeSeparateFinishMode(finishMode)
                : SeparateFinishDefault;
        }

        /// <summary>
        /// These names double as markers. They are written into generated material names, and
        /// IsSeparateFinishApplied and IsMotorMountFinishApplied search for them. Renaming one
        /// makes existing materials look unapplied, so Update repaints them.
        /// </summary>
        private static string GetSeparateFinishName(byte finishMode)
        {
            switch (NormalizeSeparateFinishMode(finishMode))
            {
                case SeparateFinishChrome:
                    return "Chrome";
                case SeparateFinishMetallic:
                    return "Metallic";
                case SeparateFinishBrushedMetal:
                    return "Brushed Metal";
                case SeparateFinishGlass:
                    return "Glass";
                case SeparateFinishCooked:
                    return "Cooked";
                case SeparateFinishReelNeon:
                    return "Reel Neon";
                case SeparateFinishPearlescent:
                    return "Pearlescent";
                case SeparateFinishLedGrid:
                    return "LED Grid";
                default:
                    return "Default";
            }
        }

        /// <summary>
        /// Colour used when a finish is chosen without a picked colour: the current custom skin
        /// profile's colour, or white on the original index or when no profile is found.
        /// </summary>
        private static Color GetFallbackSeparateFinishColor(Boat boat)
        {
            byte skinIndex = GetSkinIndex(boat);
            if (skinIndex != OriginalControlSkinIndex
                && BoatSkinRouting.TryGetCustomSkinProfileForExternalMaterial(
                    skinIndex,
                    out Color color,
                    out _,
                    out _))
            {
                // Alpha is forced to 1 so the fallback colour is opaque.
                color.a = 1f;
                return color;
            }

            return Color.white;
        }

        /// <summary>
        /// True only if at least one wheel or throttle renderer has a non-null material, and every
        /// such renderer has one whose name contains "Syrolor Control ", the role and the finish
        /// name. An example name is "Rim Syrolor Control 14 SteeringWheel Chrome".
        /// </summary>
        private static bool IsSeparateFinishApplied(Boat boat, bool steeringWheel, byte finishMode)
        {
            if (boat == null) return false;

            List<Renderer> renderers = steeringWheel
                ? FindSteeringWheelRenderers(boat)
                : FindThrottleRenderers(boat);
            // A boat with no wheel or throttle renderers at all counts as not applied.
            if (renderers == null || renderers.Count == 0) return false;

            string role = steeringWheel ? "SteeringWheel" : "Throttle";
            string finishName = GetSeparateFinishName(finishMode);
            // Any non-null material counts here, not only generated ones, so a renderer still on
            // stock materials makes the check fail.
            bool sawSyrolorPalette = false;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.gameObject == null) continue;

                Material[] materials;
                try
                {
                    materials = renderer.sharedMaterials;
                }
                catch
                {
                    // An unreadable renderer counts as not applied, so Update tries the finish
                    // again.
                    return false;
                }

                if (materials == null) continue;

                bool sawSyrolorMaterial = false;
                bool sawFinishMaterial = false;
                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material == null) continue;

                    sawSyrolorMaterial = true;
                    string name = material.name ?? string.Empty;
                    if (name.IndexOf("Syrolor Control ", StringComparison.OrdinalIgnoreCase) >= 0
                        && name.IndexOf(role, StringComparison.OrdinalIgnoreCase) >= 0
                        && name.IndexOf(finishName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        sawFinishMaterial = true;
                        break;
                    }
                }

                if (!sawSyrolorMaterial) continue;
                sawSyrolorPalette = true;
                // A single renderer with materials but no matching finish material fails the whole
                // check.
                if (!sawFinishMaterial) return false;
            }

            return sawSyrolorPalette;
        }

        /// <summary>
        /// Checks only renderers that BoatMotorSkinRouting reports as motor mount. Each must carry
        /// a material named with the palette marker plus the finish name, and at least one such
        /// renderer must exist.
        /// </summary>
        private static bool IsMotorMountFinishApplied(Boat boat, byte finishMode)
        {
            if (boat == null) return false;

            List<Renderer> renderers = FindControlRenderers(boat);
            if (renderers == null || renderers.Count == 0) return false;

            // For example, "Syrolor MotorMount Palette Glass" for the Glass finish.
            string finishToken = "Syrolor MotorMount Palette " + GetSeparateFinishName(finishMode);
            bool sawMotorMount = false;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null
                    || renderer.gameObject == null
                    || !BoatMotorSkinRouting.IsMotorMountRenderer(boat, renderer)) continue;

                sawMotorMount = true;
                Material[] materials;
                try
                {
                    materials = renderer.sharedMaterials;
                }
                catch
                {
                    return false;
                }

                // Unlike the wheel check, a mount renderer with no material array fails the whole
                // test instead of being skipped.
                if (materials == null) return false;
                bool hasFinish = false;
                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material != null
                        && !string.IsNullOrEmpty(material.name)
                        && material.name.IndexOf(finishToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hasFinish = true;
                        break;
                    }
                }

                if (!hasFinish) return false;
            }

            return sawMotorMount;
        }

        internal static string GetSteeringWheelFinishName(Boat boat)
        {
            return GetSeparateFinishName(GetSteeringWheelFinishMode(boat));
        }

        internal static string GetThrottleFinishName(Boat boat)
        {
            return GetSeparateFinishName(GetThrottleFinishMode(boat));
        }

        /// <summary>
        /// Stores the mode. With reapply, it rebuilds the wheel palette at once using the picked
        /// wheel colour or the fallback colour, even when the mode is the default finish.
        /// </summary>
        internal static void SetSteeringWheelFinishMode(Boat boat, byte finishMode, bool reapply)
        {
            if (boat == null) return;

            SteeringWheelFinishModes[boat] = NormalizeSeparateFinishMode(finishMode);
            if (reapply)
            {
                if (!SteeringWheelScreenshotPaletteColors.TryGetValue(boat, out Color color))
                {
                    color = GetFallbackSeparateFinishColor(boat);
                }

                // Clearing the factory-default flag keeps the flag consistent with a chosen
                // finish. ReapplySeparateControlPaletteColors does the same when it meets a
                // non-default finish.
                if (GetSteeringWheelFinishMode(boat) != SeparateFinishDefault)
                {
                    SteeringWheelUsesFactoryDefault.Remove(boat);
                }

                ApplySeparateControlPaletteColor(boat, true, color);
            }
        }

        /// <summary>
        /// Same flow as the steering wheel setter, using the throttle's colour, flag set and
        /// stores.
        /// </summary>
        internal static void SetThrottleFinishMode(Boat boat, byte finishMode, bool reapply)
        {
            if (boat == null) return;

            ThrottleFinishModes[boat] = NormalizeSeparateFinishMode(finishMode);
            if (reapply)
            {
                if (!ThrottleScreenshotPaletteColors.TryGetValue(boat, out Color color))
                {
                    color = GetFallbackSeparateFinishColor(boat);
                }

                if (GetThrottleFinishMode(boat) != SeparateFinishDefault)
                {
                    ThrottleUsesFactoryDefault.Remove(boat);
                }

                ApplySeparateControlPaletteColor(boat, false, color);
            }
        }

        internal static byte GetMotorMountFinishMode(Boat boat)
        {
            return boat != null
               && MotorMountFinishModes.TryGetValue(boat, out byte finishMode)
                ? NormalizeSeparateFinishMode(finishMode)
                : SeparateFinishDefault;
        }

        internal static string GetMotorMountFinishName(Boat boat)
        {
            return GetSeparateFinishName(GetMotorMountFinishMode(boat));
        }

        /// <summary>
        /// With reapply, a default finish and no picked mount colour send the mount back to
        /// Original/Mount through a full ApplySkin pass. Any other combination rebuilds only the
        /// mount palette, using the fallback colour if none was picked.
        /// </summary>
        internal static void SetMotorMountFinishMode(Boat boat, byte finishMode, bool reapply)
        {
            if (boat == null) return;

            MotorMountFinishModes[boat] = NormalizeSeparateFinishMode(finishMode);
            if (!reapply) return;

            if (!MotorMountScreenshotPaletteColors.TryGetValue(boat, out Color color))
            {
                color = GetFallbackSeparateFinishColor(boat);
            }

            if (GetMotorMountFinishMode(boat) == SeparateFinishDefault
                && !MotorMountScreenshotPaletteColors.ContainsKey(boat))
            {
                SetMotorMountMode(boat, false, true);
            }
            else
            {
                ApplyMotorMountScreenshotPaletteColorInternal(boat, color);
            }
        }

        /// <summary>
        /// Stock materials are captured before the flag is cleared and the skin is reapplied, so
        /// the first clean wheel look is kept as the restore and source set. The colour itself is
        /// painted by ReapplySeparateControlPaletteColors inside ApplySkin.
        /// </summary>
        internal static bool ApplyScreenshotSteeringWheelPaletteColor(Boat boat, Color color)
        {
            if (boat == null) return false;
            // Alpha is forced to 1 so the stored colour is always opaque.
            color.a = 1f;
            CaptureSeparateControlStockMaterials(boat, true);
            SteeringWheelUsesFactoryDefault.Remove(boat);
            SteeringWheelScreenshotPaletteColors[boat] = color;
            return ApplySkin(boat, GetSkinIndex(boat));
        }

        /// <summary>
        /// Throttle counterpart of the steering wheel colour setter, with the same order of steps.
        /// </summary>
        internal static bool ApplyScreenshotThrottlePaletteColor(Boat boat, Color color)
        {
            if (boat == null) return false;
            color.a = 1f;
            CaptureSeparateControlStockMaterials(boat, false);
            ThrottleUsesFactoryDefault.Remove(boat);
            ThrottleScreenshotPaletteColors[boat] = color;
            return ApplySkin(boat, GetSkinIndex(boat));
        }

        /// <summary>
        /// Drops the wheel's colour and finish and marks it for factory default, so the ApplySkin
        /// pass ends by restoring the wheel's stock materials.
        /// </summary>
        internal static bool ApplyDefaultSteeringWheelColor(Boat boat)
        {
            if (boat == null) return false;
            SteeringWheelScreenshotPaletteColors.Remove(boat);
            SteeringWheelFinishModes[boat] = SeparateFinishDefault;
            SteeringWheelUsesFactoryDefault.Add(boat);
            return ApplySkin(boat, GetSkinIndex(boat));
        }

        /// <summary>
        /// Throttle counterpart: the pass ends by restoring the throttle's captured stock
        /// materials.
        /// </summary>
        internal static bool ApplyDefaultThrottleColor(Boat boat)
        {
            if (boat == null) return false;
            ThrottleScreenshotPaletteColors.Remove(boat);
            ThrottleFinishModes[boat] = SeparateFinishDefault;
            ThrottleUsesFactoryDefault.Add(boat);
            return ApplySkin(boat, GetSkinIndex(boat));
        }

        /// <summary>
        /// The old colour is removed before SetMotorMountMode runs ApplySkin, so that pass doesn't
        /// paint the previous colour. The new colour is stored afterwards and painted directly.
        /// </summary>
        internal static bool ApplyScreenshotMotorMountPaletteColor(Boat boat, Color color)
        {
            if (boat == null || MotorRouting.HasNoMotor(boat)) return false;
            color.a = 1f;
            MotorMountScreenshotPaletteColors.Remove(boat);
            SetMotorMountMode(boat, false, true);
            MotorMountScreenshotPaletteColors[boat] = color;
            return ApplyMotorMountScreenshotPaletteColorInternal(boat, color);
        }

        /// <summary>
        /// Clearing the colour and finish before the full ApplySkin pass lets that pass restore the
        /// mount's stock materials. The return is true for any boat that gets past the first check,
        /// since the mode was just set to Original/Mount.
        /// </summary>
        internal static bool ApplyOriginalMotorMountColor(Boat boat)
        {
            if (boat == null || MotorRouting.HasNoMotor(boat)) return false;
            MotorMountScreenshotPaletteColors.Remove(boat);
            MotorMountFinishModes[boat] = SeparateFinishDefault;
            SetMotorMountMode(boat, false, true);
            return !IsMotorMountUsingControls(boat);
        }

        /// <summary>
        /// Builds a replacement for each slot of each motor mount renderer, using the mount's
        /// finish mode and the given colour. The source is the control template, falling back to
        /// the mount's own material. Returns true if any renderer was repainted.
        /// </summary>
        private static bool ApplyMotorMountScreenshotPaletteColorInternal(Boat boat, Color color)
        {
            if (boat == null) return false;
            List<Renderer> renderers = FindControlRenderers(boat);
            if (renderers == null || renderers.Count == 0) return false;

            // Captured first, while the mount may still show clean materials, because the capture
            // skips marked materials.
            CaptureMotorMountStockMaterials(boat, renderers);
            // The template mostly comes from the steering wheel's stock or current materials, with
            // throttle stock as a last resort. It may be null, in which case each slot builds from
            // its own material.
            Material[] controlTemplate = GetControlTemplateMaterials(boat);
            int patched = 0;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null
                    || renderer.gameObject == null
                    || renderer is ParticleSystemRenderer
                    || !BoatMotorSkinRouting.IsMotorMountRenderer(boat, renderer)) continue;

                Material[] materials;
                try
                {
                    materials = renderer.sharedMaterials;
                }
                catch
                {
                    continue;
                }

                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                Material[] replacements = new Material[materials.Length];
                bool changed = false;
                for (int j = 0; j < materials.Length; j++)
                {
                    Material source = materials[j];
                    if (source == null)
                    {
                        replacements[j] = null;
                        continue;
                    }

                    byte finishMode = GetMotorMountFinishMode(boat);
                    Material templateSource = source;
                    if (controlTemplate != null && controlTemplate.Length > 0)
                    {
                        // The template slot is the mount slot index clamped to the template
                        // length. For example, a three-slot mount with a two-slot template uses
                        // template slots 0, 1 and 1.
                        int materialIndex = Mathf.Clamp(j, 0, controlTemplate.Length - 1);
                        Material template = controlTemplate[materialIndex];
                        if (template != null)
                        {
                            templateSource = template;
                        }
                    }

                    Material replacement;
                    // Every mount builder here receives the fixed index 14 rather than the boat's
                    // current skin index.
                    if (finishMode == SeparateFinishDefault)
                    {
                        replacement = BoatSkinRouting.CreateSolidControlMaterialWithColor(
                            templateSource,
                            MinimumControlSkinIndex,
                            i,
                            j,
                            color);
                    }
                    else if (finishMode == SeparateFinishPearlescent)
                    {
                        // The secondary colour is looked up per control role, here "MOTOR_MOUNT".
                        Color secondary = BoatPearlescentRouting.GetSecondaryColor(
                            boat,
                            "MOTOR_MOUNT",
                            color);
                        replacement = BoatSkinRouting.CreatePearlescentMaterial(
                            templateSource,
                            color,
                            secondary,
                            MinimumControlSkinIndex,
                            i,
                            j);
                    }
                    else if (finishMode == SeparateFinishLedGrid)
                    {
                        replacement = BoatSkinRouting.CreateLedGridMaterial(
                            templateSource,
                            color,
                            MinimumControlSkinIndex,
                            i,
                            j);
                    }
                    else
                    {
                        replacement = BoatSkinRouting.CreateMotorFinishMaterialWithColor(
                            templateSource,
                            null,
                            MinimumControlSkinIndex,
                            finishMode,
                            i,
                            j,
                            color);
                    }

                    if (replacement != null)
                    {
                        // IsMotorMountFinishApplied and IsMotorMountScreenshotPaletteApplied look
                        // for this name, for example "Base Syrolor MotorMount Palette Chrome".
                        replacement.name = templateSource.name
                                           + " Syrolor MotorMount Palette "
                                           + GetSeparateFinishName(finishMode);
                    }

                    // A slot the builder couldn't produce keeps its source material. A renderer
                    // with no built slot is left untouched.
                    replacements[j] = replacement != null ? replacement : source;
                    changed |= replacement != null;
                }

                if (!changed) continue;

                try
                {
                    // Clearing the property block drops any per-renderer overrides, so the new
                    // materials' own values show.
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = replacements;
                    patched++;
                }
                catch
                {
                    // Some replicated debug materials reject tiny per-renderer edits.
                }
            }

            return patched > 0;
        }

        /// <summary>
        /// Looser than IsMotorMountFinishApplied: any mount material with the palette marker
        /// counts, whatever its finish. Every mount renderer must have one, and at least one mount
        /// renderer must exist.
        /// </summary>
        private static bool IsMotorMountScreenshotPaletteApplied(Boat boat)
        {
            if (boat == null) return false;
            List<Renderer> renderers = FindControlRenderers(boat);
            bool sawMotorMount = false;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null
                    || renderer.gameObject == null
                    || !BoatMotorSkinRouting.IsMotorMountRenderer(boat, renderer)) continue;

                sawMotorMount = true;
                Material[] materials;
                try
                {
                    materials = renderer.sharedMaterials;
                }
                catch
                {
                    return false;
                }

                bool hasPaletteMaterial = false;
                if (materials != null)
                {
                    for (int j = 0; j < materials.Length; j++)
                    {
                        Material material = materials[j];
                        if (material != null
                            && !string.IsNullOrEmpty(material.name)
                            && material.name.IndexOf(
                                "Syrolor MotorMount Palette",
                                StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            hasPaletteMaterial = true;
                            break;
                        }
                    }
                }

                if (!hasPaletteMaterial) return false;
            }

            return sawMotorMount;
        }

        /// <summary>
        /// For each of wheel and throttle, the order of precedence is: a non-default finish (with
        /// the picked colour or the fallback), then factory default (stock materials back), then a
        /// picked colour on the default finish. With none of these, the control keeps whatever the
        /// base pass gave it.
        /// </summary>
        private static void ReapplySeparateControlPaletteColors(Boat boat)
        {
            if (boat == null) return;

            byte steeringWheelFinishMode = GetSteeringWheelFinishMode(boat);
            bool hasSteeringWheelColor = SteeringWheelScreenshotPaletteColors.TryGetValue(
                boat,
                out Color steeringWheelColor);
            if (steeringWheelFinishMode != SeparateFinishDefault)
            {
                if (!hasSteeringWheelColor)
                {
                    steeringWheelColor = GetFallbackSeparateFinishColor(boat);
                }

                SteeringWheelUsesFactoryDefault.Remove(boat);
                ApplySeparateControlPaletteColor(boat, true, steeringWheelColor);
            }
            else if (SteeringWheelUsesFactoryDefault.Contains(boat))
            {
                RestoreSeparateControlStockMaterials(boat, true);
            }
            else if (hasSteeringWheelColor)
            {
                ApplySeparateControlPaletteColor(boat, true, steeringWheelColor);
            }

            byte throttleFinishMode = GetThrottleFinishMode(boat);
            bool hasThrottleColor = ThrottleScreenshotPaletteColors.TryGetValue(boat, out Color throttleColor);
            if (throttleFinishMode != SeparateFinishDefault)
            {
                if (!hasThrottleColor)
                {
                    throttleColor = GetFallbackSeparateFinishColor(boat);
                }

                ThrottleUsesFactoryDefault.Remove(boat);
                ApplySeparateControlPaletteColor(boat, false, throttleColor);
            }
            else if (ThrottleUsesFactoryDefault.Contains(boat))
            {
                RestoreSeparateControlStockMaterials(boat, false);
            }
            else if (hasThrottleColor)
            {
                ApplySeparateControlPaletteColor(boat, false, throttleColor);
            }
        }

        /// <summary>
        /// Snapshots only materials with no Syrolor marker and never overwrites an existing entry,
        /// so the first clean capture per renderer is kept for the boat's lifetime.
        /// </summary>
        private static void CaptureSeparateControlStockMaterials(Boat boat, bool steeringWheel)
        {
            if (boat == null) return;

            Dictionary<Boat, Dictionary<Renderer, Material[]>> store = steeringWheel
                ? SteeringWheelStockMaterials
                : ThrottleStockMaterials;
            // A boat's per-renderer map is created lazily and then kept; renderers already in it
            // are never captured again.
            if (!store.TryGetValue(boat, out Dictionary<Renderer, Material[]> perBoat) || perBoat == null)
            {
                perBoat = new Dictionary<Renderer, Material[]>();
                store[boat] = perBoat;
            }

            List<Renderer> renderers = steeringWheel
                ? FindSteeringWheelRenderers(boat)
                : FindThrottleRenderers(boat);
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null
                    || renderer.gameObject == null
                    || perBoat.ContainsKey(renderer))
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

                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                bool containsSyrolorPaint = false;
                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material == null
                        || string.IsNullOrEmpty(material.name))
                    {
                        continue;
                    }

                    if (material.name.IndexOf("Syrolor Control ", StringComparison.OrdinalIgnoreCase) >= 0
                        || material.name.IndexOf("Syrolor SteeringWheel Palette", StringComparison.OrdinalIgnoreCase) >= 0
                        || material.name.IndexOf("Syrolor Throttle Palette", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        containsSyrolorPaint = true;
                        break;
                    }
                }

                // A renderer already showing generated paint is skipped, and may be captured on a
                // later call once it shows clean materials.
                if (containsSyrolorPaint) continue;

                // The snapshot is its own array, independent of the array read from the renderer.
                Material[] copy = new Material[materials.Length];
                System.Array.Copy(materials, copy, materials.Length);
                perBoat[renderer] = copy;
            }
        }

        /// <summary>
        /// Puts every captured wheel or throttle renderer back on its stock set. Returns true if at
        /// least one renderer accepted it, and false when nothing was captured.
        /// </summary>
        private static bool RestoreSeparateControlStockMaterials(Boat boat, bool steeringWheel)
        {
            if (boat == null) return false;

            Dictionary<Boat, Dictionary<Renderer, Material[]>> store = steeringWheel
                ? SteeringWheelStockMaterials
                : ThrottleStockMaterials;
            if (!store.TryGetValue(boat, out Dictionary<Renderer, Material[]> perBoat)
                || perBoat == null
                || perBoat.Count == 0)
            {
                return false;
            }

            bool restored = false;
            foreach (KeyValuePair<Renderer, Material[]> item in perBoat)
            {
                Renderer renderer = item.Key;
                Material[] original = item.Value;
                if (renderer == null
                    || renderer.gameObject == null
                    || original == null
                    || original.Length == 0)
                {
                    continue;
                }

                try
                {
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = original;
                    renderer.enabled = false;
                    renderer.enabled = true;
                    restored = true;
                }
                catch
                {
                    // Some replicated debug materials reject renderer edits.
                }
            }

            return restored;
        }

        /// <summary>
        /// Repaints the wheel or throttle renderers (motor mount and particle renderers excluded)
        /// with a palette material in the control's current finish mode. Returns true if any
        /// renderer changed.
        /// </summary>
        private static bool ApplySeparateControlPaletteColor(
            Boat boat,
            bool steeringWheel,
            Color color)
        {
            if (boat == null) return false;

            List<Renderer> renderers = steeringWheel
                ? FindSteeringWheelRenderers(boat)
                : FindThrottleRenderers(boat);
            if (renderers == null || renderers.Count == 0) return false;

            byte skinIndex = GetSkinIndex(boat);
            // On the original index, the builders and the name still get 14, so a generated name
            // always carries a number within the skinned range.
            if (skinIndex == OriginalControlSkinIndex) skinIndex = MinimumControlSkinIndex;
            Dictionary<Boat, Dictionary<Renderer, Material[]>> stockStore = steeringWheel
                ? SteeringWheelStockMaterials
                : ThrottleStockMaterials;
            // The stock map may be missing; in that case every slot is built from its current
            // material.
            stockStore.TryGetValue(boat, out Dictionary<Renderer, Material[]> stockMaterials);

            int patched = 0;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null
                    || renderer.gameObject == null
                    || renderer is ParticleSystemRenderer
                    || BoatMotorSkinRouting.IsMotorMountRenderer(boat, renderer))
                {
                    continue;
                }

                Material[] currentMaterials;
                try
                {
                    currentMaterials = renderer.sharedMaterials;
                }
                catch
                {
                    continue;
                }

                if (currentMaterials == null || currentMaterials.Length == 0) continue;

                Material[] originalMaterials = null;
                if (stockMaterials != null)
                {
                    stockMaterials.TryGetValue(renderer, out originalMaterials);
                }

                var replacements = new Material[currentMaterials.Length];
                bool changed = false;
                for (int j = 0; j < currentMaterials.Length; j++)
                {
                    Material source = currentMaterials[j];
                    if (originalMaterials != null
                        && j < originalMaterials.Length
                        && originalMaterials[j] != null)
                    {
                        // Building from the captured stock slot means switching finish, say from
                        // Chrome to Glass, starts from the clean material instead of layering over
                        // the earlier generated one. Slots beyond the captured length, or with no
                        // capture, fall back to the current material.
                        source = originalMaterials[j];
                    }

                    if (source == null)
                    {
                        replacements[j] = currentMaterials[j];
                        continue;
                    }

                    byte finishMode = steeringWheel
                        ? GetSteeringWheelFinishMode(boat)
                        : GetThrottleFinishMode(boat);
                    Material replacement;
                    if (finishMode == SeparateFinishDefault)
                    {
                        replacement = BoatSkinRouting.CreateSolidControlMaterialWithColor(
                            source,
                            skinIndex,
                            i,
                            j,
                            color);
                    }
                    else if (steeringWheel && finishMode == SeparateFinishGlass)
                    {
                        // Glass has its own builder only for the steering wheel. A throttle set to
                        // Glass goes through the generic finish builder below.
                        replacement = BoatSkinRouting.CreateSteeringWheelGlassMaterialWithColor(
                            source,
                            color,
                            i,
                            j);
                    }
                    else if (finishMode == SeparateFinishPearlescent)
                    {
                        string role = steeringWheel ? "STEERING_WHEEL" : "THROTTLE";
                        Color secondary = BoatPearlescentRouting.GetSecondaryColor(boat, role, color);
                        replacement = BoatSkinRouting.CreatePearlescentMaterial(
                            source,
                            color,
                            secondary,
                            skinIndex,
                            i,
                            j);
                    }
                    else if (finishMode == SeparateFinishLedGrid)
                    {
                        replacement = BoatSkinRouting.CreateLedGridMaterial(
                            source,
                            color,
                            skinIndex,
                            i,
                            j);
                    }
                    else
                    {
                        replacement = BoatSkinRouting.CreateMotorFinishMaterialWithColor(
                            source,
                            null,
                            skinIndex,
                            finishMode,
                            i,
                            j,
                            color);
                    }

                    if (replacement != null)
                    {
                        // For example, "Grip Syrolor Control 14 Throttle Metallic".
                        // IsSeparateFinishApplied matches the role and finish in it, and for a
                        // boat on skin 14, IsSkinActuallyApplied also matches "Syrolor Control
                        // 14".
                        replacement.name = string.Format(
                            "{0} Syrolor Control {1} {2} {3}",
                            source.name,
                            skinIndex,
                            steeringWheel ? "SteeringWheel" : "Throttle",
                            GetSeparateFinishName(finishMode));
                    }

                    // Slots the builder couldn't produce keep their current material.
                    replacements[j] = replacement != null ? replacement : currentMaterials[j];
                    changed |= replacement != null;
                }

                if (!changed) continue;

                try
                {
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = replacements;
                    patched++;
                }
                catch
                {
                    // Some replicated debug materials reject renderer edits.
                }
            }

            return patched > 0;
        }

        /// <summary>
        /// Wheel renderers come first from the two reflected fields, minus anything whose path
        /// mentions throttle or lever. A scan of all children, inactive included, then adds those
        /// whose path mentions steer or wheel, skipping particle and motor mount renderers. Field
        /// renderers are not checked against those two filters.
        /// </summary>
        private static List<Renderer> FindSteeringWheelRenderers(Boat boat)
        {
            var result = new HashSet<Renderer>();
            AddRenderersFromField(boat, SteeringWheelField, result);
            AddRenderersFromField(boat, WheelField, result);

            // The removal loop walks a list copy, because a HashSet cannot be changed while it is
            // being enumerated.
            var currentResult = new List<Renderer>(result);
            for (int i = 0; i < currentResult.Count; i++)
            {
                Renderer renderer = currentResult[i];
                if (renderer == null || renderer.transform == null) continue;
                string path = GetLowerPath(renderer.transform);
                // Field renderers under a throttle or lever path are dropped, even though they
                // came from the wheel fields.
                if (path.Contains("throttle") || path.Contains("lever"))
                {
                    result.Remove(renderer);
                }
            }

            Renderer[] renderers;
            try
            {
                // Passing true to GetComponentsInChildren includes inactive children.
                renderers = boat == null ? null : boat.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                renderers = null;
            }

            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null
                        || renderer.transform == null
                        || renderer is ParticleSystemRenderer
                        || BoatMotorSkinRouting.IsMotorMountRenderer(boat, renderer))
                    {
                        continue;
                    }

                    string path = GetLowerPath(renderer.transform);
                    if (path.Contains("throttle") || path.Contains("lever"))
                    {
                        continue;
                    }

                    if (path.Contains("steer")
                        || path.Contains("steering")
                        || path.Contains("wheel"))
                    {
                        result.Add(renderer);
                    }
                }
            }

            // The set removes duplicates between the two sources. The list order follows the set
            // and carries no meaning.
            return new List<Renderer>(result);
        }

        /// <summary>
        /// Throttle renderers are children whose lowercased path contains throttle or lever,
        /// excluding particle and motor mount renderers. No renderer can be in both this list and
        /// the wheel list, because the wheel list drops exactly those paths.
        /// </summary>
        private static List<Renderer> FindThrottleRenderers(Boat boat)
        {
            var result = new HashSet<Renderer>();
            Renderer[] renderers;
            try
            {
                renderers = boat == null ? null : boat.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                renderers = null;
            }

            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null
                        || renderer.transform == null
                        || renderer is ParticleSystemRenderer
                        || BoatMotorSkinRouting.IsMotorMountRenderer(boat, renderer))
                    {
                        continue;
                    }

                    string path = GetLowerPath(renderer.transform);
                    if (path.Contains("throttle") || path.Contains("lever"))
                    {
                        result.Add(renderer);
                    }
                }
            }

            return new List<Renderer>(result);
        }

        /// <summary>
        /// True when the renderer belongs to a wheel or throttle that has its own colour or a
        /// factory-default request. A finish mode alone does not count here.
        /// </summary>
        private static bool IsSeparateControlPaletteRenderer(Boat boat, Renderer renderer)
        {
            if (boat == null || renderer == null) return false;

            // The full wheel scan runs only when the wheel has its own colour or factory request.
            if (SteeringWheelScreenshotPaletteColors.ContainsKey(boat)
                || SteeringWheelUsesFactoryDefault.Contains(boat))
            {
                List<Renderer> steeringWheelRenderers = FindSteeringWheelRenderers(boat);
                if (steeringWheelRenderers.Contains(renderer))
                {
                    return true;
                }
            }

            if (ThrottleScreenshotPaletteColors.ContainsKey(boat)
                || ThrottleUsesFactoryDefault.Contains(boat))
            {
                List<Renderer> throttleRenderers = FindThrottleRenderers(boat);
                if (throttleRenderers.Contains(renderer))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For a skinned index, every control renderer with at least one material must carry
        /// "Syrolor Control &lt;index&gt;". Motor mount renderers styled on their own and
        /// separately coloured wheel or throttle renderers are exempt. An unspawned boat is never
        /// considered applied.
        /// </summary>
        internal static bool IsSkinActuallyApplied(Boat boat, byte skinIndex)
        {
            if (boat == null || !boat.IsSpawned) return false;
            skinIndex = NormalizeSkinIndex(skinIndex);

            // For the original skin, "applied" means the mount either follows the controls, carries
            // its own palette colour or finish (which Update checks on its own), or still shows
            // exactly its captured stock materials.
            if (skinIndex == OriginalControlSkinIndex)
            {
                List<Renderer> allControlRenderers = FindControlRenderers(boat);
                // Capturing here lets a mount seen for the first time record its current clean
                // materials, which the comparison below then accepts.
                CaptureMotorMountStockMaterials(boat, allControlRenderers);
                if (IsMotorMountUsingControls(boat)
                    || MotorMountScreenshotPaletteColors.ContainsKey(boat)
                    || GetMotorMountFinishMode(boat) != SeparateFinishDefault)
                {
                    return true;
                }

                return AreMotorMountsUsingStockMaterials(boat);
            }

            // For example, index 27 looks for "Syrolor Control 27" anywhere in a material name,
            // ignoring case.
            string expectedName = "Syrolor Control "
                                  + skinIndex.ToString(CultureInfo.InvariantCulture);
            List<Renderer> renderers = FindControlRenderers(boat);
            if (renderers.Count == 0) return false;

            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null
                    || renderer.gameObject == null
                    || renderer is ParticleSystemRenderer)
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
                    // A renderer that can't be read fails the whole check, so Update repaints the
                    // boat.
                    return false;
                }

                if (materials == null || materials.Length == 0) continue;

                bool sawMaterial = false;
                bool sawSkinMaterial = false;
                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material == null) continue;

                    sawMaterial = true;
                    if (!string.IsNullOrEmpty(material.name)
                        && material.name.IndexOf(expectedName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        sawSkinMaterial = true;
                        break;
                    }
                }

                // A renderer whose slots are all null isn't counted either way.
                if (!sawMaterial) continue;

                // Motor mount renderers using a palette colour, a finish or their own mount look
                // carry a different name, so they are left out of the skin check.
                if (BoatMotorSkinRouting.IsMotorMountRenderer(boat, renderer)
                    && (MotorMountScreenshotPaletteColors.ContainsKey(boat)
                        || GetMotorMountFinishMode(boat) != SeparateFinishDefault
                        || !IsMotorMountUsingControls(boat)))
                {
                    // Screenshot palettes and Original/Mount deliberately
                    // behave like MOTOR MOUNT's own colorway instead of the
                    // owner's custom skin.
                    continue;
                }

                // A separately finished wheel or throttle without its own colour or flag still
                // passes below, when its name embeds the same skin index.
                if (IsSeparateControlPaletteRenderer(boat, renderer))
                {
                    continue;
                }

                if (!sawSkinMaterial) return false;
            }

            // Also true when no renderer counted: a boat whose controls are all separately styled
            // has nothing left for the base skin to show.
            return true;
        }

        /// <summary>
        /// Only the index is copied. The target keeps its own palette colours, finishes and motor
        /// mount mode, and ApplySkin reapplies them on it.
        /// </summary>
        internal static bool CopySkinFromBoat(Boat source, Boat target)
        {
            if (source == null || target == null) return false;
            return ApplySkin(target, GetSkinIndex(source));
        }

        /// <summary>
        /// Returns false for a null boat, or on a skinned index when no renderer was patched; then
        /// AppliedSkins isn't updated and Update tries again. For a non-null boat, the original
        /// index always returns true.
        /// </summary>
        internal static bool ApplySkin(Boat boat, byte skinIndex)
        {
            if (boat == null) return false;

            skinIndex = NormalizeSkinIndex(skinIndex);
            // Recorded before painting, so the wish survives a failed pass.
            DesiredSkins[boat] = skinIndex;
            // Undoes and destroys the previous pass's materials first, so the captures and
            // templates below read the recorded renderers' underlying materials.
            RestoreOriginalMaterials(boat);

            List<Renderer> renderers = FindControlRenderers(boat);
            // Capture must happen before any renderer is changed in this call, because the capture
            // methods skip renderers whose names already carry the Syrolor markers and would
            // otherwise record nothing.
            CaptureSeparateControlStockMaterials(boat, true);
            CaptureSeparateControlStockMaterials(boat, false);
            CaptureMotorMountStockMaterials(boat, renderers);

            // On the original index nothing is skinned. The mount goes to the control template or
            // its stock set, its colour or finish is laid on top, and the wheel and throttle
            // overlays come last.
            if (skinIndex == OriginalControlSkinIndex)
            {
                if (IsMotorMountUsingControls(boat))
                {
                    // When following the controls, the mount takes the template materials
                    // unchanged, with no generated material.
                    ApplyMotorMountFromControlTemplate(boat);
                }
                else
                {
                    // Otherwise the mount goes back to its captured stock set.
                    RestoreMotorMountStockMaterials(boat);
                }

                // A picked colour wins over a finish; a finish alone is painted with the fallback
                // colour.
                if (MotorMountScreenshotPaletteColors.TryGetValue(boat, out Color motorMountColor))
                {
                    ApplyMotorMountScreenshotPaletteColorInternal(boat, motorMountColor);
                }
                else if (GetMotorMountFinishMode(boat) != SeparateFinishDefault)
                {
                    ApplyMotorMountScreenshotPaletteColorInternal(
                        boat,
                        GetFallbackSeparateFinishColor(boat));
                }

                ReapplySeparateControlPaletteColors(boat);
                // Recorded as applied. IsSkinActuallyApplied later decides whether the mount still
                // matches.
                AppliedSkins[boat] = OriginalControlSkinIndex;
                return true;
            }

            if (renderers.Count == 0) return false;

            // Used only for motor mount renderers, which take the wheel's base material slot by
            // slot before the skin is built on it.
            Material[] controlTemplate = GetControlTemplateMaterials(boat);
            var changedMaterials = new Dictionary<Renderer, Material[]>();
            int patched = 0;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.gameObject == null) continue;

                bool isMotorMountRenderer = BoatMotorSkinRouting.IsMotorMountRenderer(boat, renderer);
                Material[] materials;
                try
                {
                    materials = renderer.sharedMaterials;
                }
                catch
                {
                    continue;
                }

                if (materials == null || materials.Length == 0) continue;

                // The pre-pass materials are kept per renderer so RestoreOriginalMaterials can
                // undo exactly this pass.
                var originals = new Material[materials.Length];
                System.Array.Copy(materials, originals, materials.Length);
                var replacements = new Material[materials.Length];
                bool changed = false;
                for (int j = 0; j < materials.Length; j++)
                {
                    Material source = materials[j];
                    if (source == null)
                    {
                        replacements[j] = null;
                        continue;
                    }

                    Material templateSource = source;
                    // Only motor mount renderers swap their source for the control template. Wheel
                    // and throttle renderers build from their own current material.
                    if (isMotorMountRenderer
                        && controlTemplate != null
                        && controlTemplate.Length > 0)
                    {
                        int materialIndex = Mathf.Clamp(j, 0, controlTemplate.Length - 1);
                        Material template = controlTemplate[materialIndex];
                        if (template != null)
                        {
                            templateSource = template;
                        }
                    }

                    // A base palette colour replaces the skin's own colour; without one, the
                    // builder produces the skin's own material.
                    Material replacement = ScreenshotPaletteColors.TryGetValue(boat, out Color screenshotColor)
                        ? BoatSkinRouting.CreateSolidControlMaterialWithColor(
                            templateSource,
                            skinIndex,
                            i,
                            j,
                            screenshotColor)
                        : BoatSkinRouting.CreateSolidControlMaterial(
                            templateSource,
                            skinIndex,
                            i,
                            j);
                    // Only motor mount replacements are renamed here; other names are assumed to
                    // already carry "Syrolor Control <index>" from the skin factory, which
                    // IsSkinActuallyApplied searches for.
                    if (replacement != null && isMotorMountRenderer)
                    {
                        // For example, "Base Syrolor Control 27 MotorMount", which
                        // IsSkinActuallyApplied finds when the index is 27.
                        replacement.name = string.Format(
                            "{0} Syrolor Control {1} MotorMount",
                            templateSource.name,
                            skinIndex);
                    }

                    replacements[j] = replacement != null ? replacement : source;
                    changed |= replacement != null;
                }

                // Renderers with no built replacement are also left out of OriginalMaterials.
                if (!changed) continue;

                try
                {
                    changedMaterials[renderer] = originals;
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = replacements;
                    patched++;
                }
                catch
                {
                    // Some replicated vehicle debug materials reject tiny per-renderer edits.
                }
            }

            if (patched == 0) return false;

            // Stored after the loop; any earlier map was already removed by
            // RestoreOriginalMaterials above.
            OriginalMaterials[boat] = changedMaterials;
            // Motor mount precedence after skinning: a picked colour, then a non-default finish
            // with the fallback colour, then stock materials for Original/Mount. A mount that
            // follows the controls keeps the skin just painted.
            if (MotorMountScreenshotPaletteColors.TryGetValue(boat, out Color color))
            {
                ApplyMotorMountScreenshotPaletteColorInternal(boat, color);
            }
            else if (GetMotorMountFinishMode(boat) != SeparateFinishDefault)
            {
                ApplyMotorMountScreenshotPaletteColorInternal(boat, GetFallbackSeparateFinishColor(boat));
            }
            else if (!IsMotorMountUsingControls(boat))
            {
                RestoreMotorMountStockMaterials(boat);
            }
            // Wheel and throttle overlays go last so they sit on top of the freshly skinned
            // renderers. Materials they place on recorded renderers are destroyed by the next
            // RestoreOriginalMaterials.
            ReapplySeparateControlPaletteColors(boat);
            AppliedSkins[boat] = skinIndex;
            return true;
        }

        /// <summary>
        /// For each visited boat: drop state for destroyed or unspawned boats, and repaint the skin
        /// when the applied record or the renderers disagree with it. Then re-lay any missing
        /// wheel, throttle or mount finish, and finally a missing mount colour.
        /// </summary>
        internal static void Update()
        {
            if (Time.unscaledTime < _nextRefresh) return;
            // The next run is set half a second ahead at the start, so passes happen at most twice
            // a second however long each one takes.
            _nextRefresh = Time.unscaledTime + 0.5f;

            if (DesiredSkins.Count == 0) return;

            // Keys are copied because ClearForBoat and EnsureDesiredSkin write to DesiredSkins,
            // which would break enumeration of the live collection.
            var boats = new List<Boat>(DesiredSkins.Keys);
            for (int i = 0; i < boats.Count; i++)
            {
                Boat boat = boats[i];
                // Unity's null check is true for destroyed boats, so their stale entries are
                // cleared here too.
                if (boat == null || !boat.IsSpawned)
                {
                    ClearForBoat(boat);
                    continue;
                }

                byte skinIndex = GetSkinIndex(boat);
                // When the record already differs, the renderer scan in IsSkinActuallyApplied is
                // skipped and the skin is repainted directly.
                bool applied = AppliedSkins.TryGetValue(boat, out byte appliedIndex)
                               && appliedIndex == skinIndex;

                if (!applied || !IsSkinActuallyApplied(boat, skinIndex))
                {
                    EnsureDesiredSkin(boat, skinIndex);
                }

                byte steeringWheelFinishMode = GetSteeringWheelFinishMode(boat);
                if (steeringWheelFinishMode != SeparateFinishDefault
                    && !IsSeparateFinishApplied(boat, true, steeringWheelFinishMode))
                {
                    SetSteeringWheelFinishMode(boat, steeringWheelFinishMode, true);
                }

                byte throttleFinishMode = GetThrottleFinishMode(boat);
                if (throttleFinishMode != SeparateFinishDefault
                    && !IsSeparateFinishApplied(boat, false, throttleFinishMode))
                {
                    SetThrottleFinishMode(boat, throttleFinishMode, true);
                }

                // A missing mount finish is handled first. The colour check only runs when the
                // finish is the default or is already present.
                byte motorMountFinishMode = GetMotorMountFinishMode(boat);
                if (motorMountFinishMode != SeparateFinishDefault
                    && !IsMotorMountFinishApplied(boat, motorMountFinishMode))
                {
                    SetMotorMountFinishMode(boat, motorMountFinishMode, true);
                }
                else if (MotorMountScreenshotPaletteColors.TryGetValue(boat, out Color color)
                         && !IsMotorMountScreenshotPaletteApplied(boat))
                {
                    ApplyMotorMountScreenshotPaletteColorInternal(boat, color);
                }
            }
        }

        /// <summary>
        /// The removals run even for a destroyed boat so its stale entries go; restoring materials
        /// needs a live boat, so only that part is skipped when the boat is null.
        /// </summary>
        internal static void ClearForBoat(Boat boat)
        {
            MotorMountScreenshotPaletteColors.Remove(boat);
            SteeringWheelScreenshotPaletteColors.Remove(boat);
            ThrottleScreenshotPaletteColors.Remove(boat);
            SteeringWheelFinishModes.Remove(boat);
            ThrottleFinishModes.Remove(boat);
            MotorMountFinishModes.Remove(boat);
            SteeringWheelUsesFactoryDefault.Remove(boat);
            ThrottleUsesFactoryDefault.Remove(boat);
            SteeringWheelStockMaterials.Remove(boat);
            ThrottleStockMaterials.Remove(boat);
            if (boat != null)
            {
                RestoreOriginalMaterials(boat);
                RestoreMotorMountStockMaterials(boat);
            }

            // These stores are removed only after the restores above, which read them.
            OriginalMaterials.Remove(boat);
            MotorMountStockMaterials.Remove(boat);
            MotorMountUsesControls.Remove(boat);
            DesiredSkins.Remove(boat);
            AppliedSkins.Remove(boat);
        }

        /// <summary>
        /// Follows the same first-clean-capture rule as the wheel and throttle store, limited to
        /// motor mount renderers. Here "Syrolor Control " and "Syrolor Motor " are the markers that
        /// block a capture.
        /// </summary>
        private static void CaptureMotorMountStockMaterials(Boat boat, List<Renderer> renderers)
        {
            if (boat == null || renderers == null) return;
            if (!MotorMountStockMaterials.TryGetValue(boat, out Dictionary<Renderer, Material[]> perBoat)
                || perBoat == null)
            {
                perBoat = new Dictionary<Renderer, Material[]>();
                MotorMountStockMaterials[boat] = perBoat;
            }

            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null
                    || renderer.gameObject == null
                    || renderer is ParticleSystemRenderer
                    || !BoatMotorSkinRouting.IsMotorMountRenderer(boat, renderer)
                    || perBoat.ContainsKey(renderer))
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

                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                bool containsSyrolorPaint = false;
                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material == null || string.IsNullOrEmpty(material.name)) continue;
                    if (material.name.IndexOf("Syrolor Control ", StringComparison.OrdinalIgnoreCase) >= 0
                        || material.name.IndexOf("Syrolor Motor ", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        containsSyrolorPaint = true;
                        break;
                    }
                }

                if (containsSyrolorPaint) continue;

                Material[] copy = new Material[materials.Length];
                System.Array.Copy(materials, copy, materials.Length);
                perBoat[renderer] = copy;
            }
        }

        /// <summary>
        /// Copies template materials straight onto every motor mount renderer, slot by clamped
        /// slot; a null template slot keeps the renderer's own material.
        /// </summary>
        private static void ApplyMotorMountFromControlTemplate(Boat boat)
        {
            if (boat == null) return;
            var motorMountRenderers = new HashSet<Renderer>();
            BoatMotorSkinRouting.AddMotorMountRenderers(boat, motorMountRenderers);
            Material[] controlTemplate = GetControlTemplateMaterials(boat);
            // With no template at all, the mount is left as it is.
            if (controlTemplate == null || controlTemplate.Length == 0) return;

            foreach (Renderer renderer in motorMountRenderers)
            {
                if (renderer == null || renderer.gameObject == null) continue;
                Material[] currentMaterials;
                try
                {
                    currentMaterials = renderer.sharedMaterials;
                }
                catch
                {
                    continue;
                }

                if (currentMaterials == null || currentMaterials.Length == 0) continue;
                var replacements = new Material[currentMaterials.Length];
                for (int i = 0; i < replacements.Length; i++)
                {
                    // For example, a two-slot template on a three-slot mount gives template slots
                    // 0, 1 and 1.
                    Material template = controlTemplate[Mathf.Clamp(i, 0, controlTemplate.Length - 1)];
                    replacements[i] = template != null ? template : currentMaterials[i];
                }

                try
                {
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = replacements;
                }
                catch
                {
                    // MOTOR MOUNT may keep its own custom/replicated material set.
                }
            }
        }

        /// <summary>
        /// Puts the captured stock sets back on the mount renderers without destroying the
        /// materials they replace.
        /// </summary>
        private static void RestoreMotorMountStockMaterials(Boat boat)
        {
            if (boat == null
                || !MotorMountStockMaterials.TryGetValue(boat, out Dictionary<Renderer, Material[]> perBoat)
                || perBoat == null) return;

            foreach (KeyValuePair<Renderer, Material[]> item in perBoat)
            {
                Renderer renderer = item.Key;
                if (renderer == null || renderer.gameObject == null) continue;
                try
                {
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = item.Value;
                }
                catch
                {
                    // Nothing else to restore. The motor will still work.
                }
            }
        }

        /// <summary>
        /// Compares each active captured mount renderer's current materials with its stock set, by
        /// reference and slot by slot. For example, a two-slot mount with one slot replaced fails.
        /// Inactive or destroyed renderers are skipped.
        /// </summary>
        private static bool AreMotorMountsUsingStockMaterials(Boat boat)
        {
            if (boat == null) return false;
            List<Renderer> renderers = FindControlRenderers(boat);
            CaptureMotorMountStockMaterials(boat, renderers);
            if (!MotorMountStockMaterials.TryGetValue(boat, out Dictionary<Renderer, Material[]> stock)
                || stock == null
                || stock.Count == 0)
            {
                // With no captured mount there is nothing to differ from, so the mount counts as
                // stock.
                return true;
            }

            foreach (KeyValuePair<Renderer, Material[]> item in stock)
            {
                Renderer renderer = item.Key;
                if (renderer == null
                    || renderer.gameObject == null
                    || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Material[] current;
                try
                {
                    current = renderer.sharedMaterials;
                }
                catch
                {
                    return false;
                }

                Material[] original = item.Value;
                // A changed slot count also counts as changed.
                if (current == null || original == null || current.Length != original.Length) return false;
                for (int i = 0; i < current.Length; i++)
                {
                    // This is a reference comparison, so a rebuilt material with identical
                    // settings still counts as different.
                    if (current[i] != original[i]) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a copy of the first material set found, tried in this order: stock captured for
        /// a renderer from the two reflected wheel fields, any captured wheel stock, the current
        /// unmarked materials of a field renderer, then any captured throttle stock. Returns null
        /// if all fail.
        /// </summary>
        internal static Material[] GetControlTemplateMaterials(Boat boat)
        {
            if (boat == null) return null;

            CaptureSeparateControlStockMaterials(boat, true);
            Dictionary<Renderer, Material[]> steeringWheelStock = null;
            SteeringWheelStockMaterials.TryGetValue(boat, out steeringWheelStock);

            var steeringWheelRenderers = new HashSet<Renderer>();
            AddRenderersFromField(boat, SteeringWheelField, steeringWheelRenderers);
            AddRenderersFromField(boat, WheelField, steeringWheelRenderers);

            if (steeringWheelStock != null && steeringWheelStock.Count > 0)
            {
                foreach (Renderer renderer in steeringWheelRenderers)
                {
                    if (renderer == null) continue;
                    if (steeringWheelStock.TryGetValue(renderer, out Material[] materials)
                        && materials != null
                        && materials.Length > 0)
                    {
                        var copy = new Material[materials.Length];
                        System.Array.Copy(materials, copy, materials.Length);
                        return copy;
                    }
                }

                // Different boats can expose different control renderer names.
                // If the exact steering wheel renderer has no stock captured,
                // fall back to any other captured steering wheel stock.
                foreach (KeyValuePair<Renderer, Material[]> item in steeringWheelStock)
                {
                    Material[] materials = item.Value;
                    if (materials == null || materials.Length == 0) continue;

                    var copy = new Material[materials.Length];
                    System.Array.Copy(materials, copy, materials.Length);
                    return copy;
                }
            }

            foreach (Renderer renderer in steeringWheelRenderers)
            {
                if (renderer == null
                    || renderer.gameObject == null
                    || renderer is ParticleSystemRenderer
                    || BoatMotorSkinRouting.IsMotorMountRenderer(boat, renderer))
                {
                    continue;
                }

                Material[] current;
                try
                {
                    current = renderer.sharedMaterials;
                }
                catch
                {
                    continue;
                }

                if (current == null || current.Length == 0) continue;
                // Current materials that already carry generated markers are skipped, so a
                // template is never built from an earlier generated material.
                if (ContainsGeneratedControlMaterial(current)) continue;

                Material[] copy = new Material[current.Length];
                System.Array.Copy(current, copy, current.Length);
                return copy;
            }

            // This may record throttle renderers for the first time just before the throttle store
            // is read.
            CaptureSeparateControlStockMaterials(boat, false);
            Dictionary<Renderer, Material[]> throttleStock = null;
            ThrottleStockMaterials.TryGetValue(boat, out throttleStock);
            if (throttleStock != null)
            {
                foreach (KeyValuePair<Renderer, Material[]> item in throttleStock)
                {
                    Material[] materials = item.Value;
                    if (materials == null || materials.Length == 0) continue;
                    Material[] copy = new Material[materials.Length];
                    System.Array.Copy(materials, copy, materials.Length);
                    return copy;
                }
            }

            return null;
        }

        /// <summary>
        /// True if any material name carries one of the generated markers; null or blank names are
        /// ignored.
        /// </summary>
        private static bool ContainsGeneratedControlMaterial(Material[] materials)
        {
            if (materials == null) return false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null || string.IsNullOrWhiteSpace(material.name)) continue;
                string name = material.name;
                if (name.IndexOf("Syrolor Control ", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Syrolor SteeringWheel", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Syrolor Throttle", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Syrolor MotorMount", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears the base palette colour and returns to the original look. Wheel, throttle and
        /// mount choices stay, and ApplySkin reapplies them.
        /// </summary>
        internal static bool ApplyOriginalColor(Boat boat)
        {
            if (boat == null) return false;
            ScreenshotPaletteColors.Remove(boat);
            DesiredSkins[boat] = OriginalControlSkinIndex;
            return ApplySkin(boat, OriginalControlSkinIndex);
        }

        /// <summary>
        /// The base colour only takes effect on a skinned index, so a boat on the original look is
        /// moved to 14 first. Unlike the other colour setters, the alpha is stored as given.
        /// </summary>
        internal static bool ApplyScreenshotPaletteColor(Boat boat, Color color)
        {
            if (boat == null) return false;
            ScreenshotPaletteColors[boat] = color;
            byte skinIndex = GetSkinIndex(boat);
            if (skinIndex == OriginalControlSkinIndex)
            {
                skinIndex = MinimumControlSkinIndex;
            }
            DesiredSkins[boat] = skinIndex;
            return ApplySkin(boat, skinIndex);
        }

        /// <summary>
        /// Control renderers are: the two reflected fields' renderers; children whose lowercased
        /// path mentions steer, wheel, throttle or lever but not motor or propeller; and whatever
        /// BoatMotorSkinRouting.AddMotorMountRenderers adds afterwards. The path exclusion does not
        /// apply to that last group.
        /// </summary>
        private static List<Renderer> FindControlRenderers(Boat boat)
        {
            var result = new HashSet<Renderer>();
            AddRenderersFromField(boat, SteeringWheelField, result);
            AddRenderersFromField(boat, WheelField, result);

            Renderer[] renderers;
            try
            {
                // For a null boat this call throws and is caught, so only the other sources
                // contribute.
                renderers = boat.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                renderers = null;
            }

            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null || renderer.transform == null) continue;
                    string path = GetLowerPath(renderer.transform);

                    // Keep motors natively rendered.
                    if (path.Contains("motor")
                        || path.Contains("propeller")
                        || path.Contains("propellor"))
                    {
                        continue;
                    }

                    if (path.Contains("steer")
                        || path.Contains("steering")
                        || path.Contains("wheel")
                        || path.Contains("throttle")
                        || path.Contains("lever"))
                    {
                        result.Add(renderer);
                    }
                }
            }

            BoatMotorSkinRouting.AddMotorMountRenderers(boat, result);

            return new List<Renderer>(result);
        }

        /// <summary>
        /// The field may hold a GameObject or any component. All renderers under that object,
        /// inactive ones included, join the set.
        /// </summary>
        private static void AddRenderersFromField(
            Boat boat,
            System.Reflection.FieldInfo field,
            HashSet<Renderer> result)
        {
            if (boat == null || field == null || result == null) return;

            object value;
            try
            {
                value = field.GetValue(boat);
            }
            catch
            {
                return;
            }

            GameObject gameObject = value as GameObject;
            Component component = value as Component;
            Transform transform = value as Transform;
            if (gameObject == null && component != null) gameObject = component.gameObject;
            if (gameObject == null && transform != null) gameObject = transform.gameObject;
            if (gameObject == null) return;

            Renderer[] renderers;
            try
            {
                renderers = gameObject.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                return;
            }

            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null) result.Add(renderers[i]);
            }
        }

        /// <summary>
        /// Builds a lowercase, slash-joined path from at most the last eight names, root side
        /// first. For example, Boat, Helm, Wheel gives "boat/helm/wheel", and a renderer ten levels
        /// deep loses its two topmost ancestors.
        /// </summary>
        private static string GetLowerPath(Transform transform)
        {
            var sb = new StringBuilder();
            Transform current = transform;
            int depth = 0;
            while (current != null && depth < 8)
            {
                if (sb.Length > 0) sb.Insert(0, '/');
                sb.Insert(0, current.name ?? string.Empty);
                current = current.parent;
                depth++;
            }
            return sb.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Puts back each renderer's pre-pass materials and destroys whichever materials it showed
        /// that aren't among those originals. Then it forgets the boat's record, so a second call
        /// does nothing.
        /// </summary>
        private static void RestoreOriginalMaterials(Boat boat)
        {
            if (boat == null
                || !OriginalMaterials.TryGetValue(boat, out Dictionary<Renderer, Material[]> perBoat)
                || perBoat == null) return;

            foreach (KeyValuePair<Renderer, Material[]> item in perBoat)
            {
                Renderer renderer = item.Key;
                if (renderer == null) continue;
                Material[] current = null;
                try
                {
                    // Read before the swap so the generated materials can be destroyed afterwards.
                    // If the read throws, current stays null and nothing is destroyed.
                    current = renderer.sharedMaterials;
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = item.Value;
                }
                catch
                {
                    // Some replicated vehicle materials are owned by the game.
                    // Nothing else to restore for that renderer.
                }
                DestroyControlMaterials(current, item.Value);
            }

            OriginalMaterials.Remove(boat);
        }

        /// <summary>
        /// Destroys each candidate that is not reference-equal to some original. For example,
        /// current [A2, B] with originals [A, B] destroys only A2. Null candidates and a null
        /// originals array are handled.
        /// </summary>
        private static void DestroyControlMaterials(
            Material[] candidates,
            Material[] originals)
        {
            if (candidates == null) return;
            for (int i = 0; i < candidates.Length; i++)
            {
                Material candidate = candidates[i];
                if (candidate == null) continue;

                bool trulyOriginal = false;
                if (originals != null)
                {
                    for (int j = 0; j < originals.Length; j++)
                    {
                        if (candidate == originals[j])
                        {
                            trulyOriginal = true;
                            break;
                        }
                    }
                }
                if (trulyOriginal) continue;

                try
                {
                    UnityEngine.Object.Destroy(candidate);
                }
                catch
                {
                    // A ship/debug replicated material may already be gone.
                }
            }
        }
    }
}
