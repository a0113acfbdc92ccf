/*
 * Recolours the hull of Boat objects. Besides the game's own skins 0–13, a boat can take one of 70
 * extra colour slots (14–83), combined with a finish mode such as Metallic, Stripes or a colour
 * fade. Public entry points record per-boat choices in static dictionaries keyed by Boat and move
 * the game to a native base skin through ServerSetSkin. They then call RebuildCustomSkin, which
 * swaps each hull material for a tinted clone built by CreateForcedMaterial and keeps the replaced
 * arrays so RestoreOriginalMaterials can put them back. UpdateCustomSkins re-applies the materials
 * when the game resets the skin and drops destroyed boats. Generated textures stay in shared
 * caches, and the motor and control factories reuse the tinting path by forcing a colour through
 * static fields that they restore afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using FishNet.Managing;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Syrolor.Boats
{
    /// <summary>
    /// There are no instances. Every per-boat setting lives in the static dictionaries below, keyed
    /// by the Boat reference, so a boat's state is found only through that same Boat object.
    /// Entries for a destroyed boat are pruned by UpdateCustomSkins or by an explicit ClearForBoat.
    /// </summary>
    internal static class BoatSkinRouting
    {
        /// <summary>
        /// The flag and colour pair below override the slot colour while one of the ...WithColor
        /// wrappers runs. CreateSolidControlMaterial and CreateMotorFinishMaterial read them in
        /// place of the profile colour. The wrappers save the previous values and restore them in a
        /// finally block, so nested wrappers unwind to the outer override.
        /// </summary>
        private static bool _hasForcedScreenshotColor;
        private static Color _forcedScreenshotColor;
        /// <summary>
        /// This second override pair applies only to the Pearlescent branch of
        /// CreateMotorFinishMaterial. When it is set, it replaces the secondary colour that would
        /// otherwise be derived by lightening the primary 45% toward white.
        /// </summary>
        private static bool _hasForcedPearlescentSecondaryColor;
        private static Color _forcedPearlescentSecondaryColor;

        /// <summary>
        /// Holds the material found by FindReelNeonTemplate once a search succeeds. The float
        /// beside it is the unscaled time before which no new scene-wide search starts, so failed
        /// lookups cost at most one scan every two seconds.
        /// </summary>
        private static Material _reelNeonTemplate;
        private static float _nextReelNeonTemplateSearch;
        /// <summary>
        /// Built on first use by GetHolographicSpectrumTexture and returned on every later call. No
        /// code here destroys it.
        /// </summary>
        private static Texture2D _holographicSpectrumTexture;

        /// <summary>
        /// Indices 0..13 are the game's own skins, applied directly with ServerSetSkin. Indices
        /// above 13 exist only in this class and are realised by replacing hull materials.
        /// </summary>
        private const byte MinimumSkinIndex = 0;
        private const byte MaximumGameSkinIndex = 13;
        /// <summary>
        /// The custom slots run contiguously from 14 to 83. TryGetCycledSkin and
        /// GetNextStripeSecondarySkinIndex step through them by ±1 with wrap-around, and
        /// GetCustomSkinProfile gives each one its colour, so adding a slot requires a matching
        /// profile case.
        /// </summary>
        private const byte RedSkinIndex = 14;
        /// <summary>
        /// Exposes slot 14 to other classes as the fallback palette slot. It is the same value that
        /// the screenshot palette methods here use when a boat is on a native skin.
        /// </summary>
        internal const byte RedSkinIndexForExternalPalette = RedSkinIndex;
        private const byte BlueSkinIndex = 15;
        private const byte GreenSkinIndex = 16;
        private const byte YellowSkinIndex = 17;
        private const byte OrangeSkinIndex = 18;
        private const byte PurpleSkinIndex = 19;
        private const byte PinkSkinIndex = 20;
        private const byte BrownSkinIndex = 21;
        private const byte BlackSkinIndex = 22;
        /// <summary>
        /// Slot 23 has special cases in several places. It cannot be a stripe secondary, it is
        /// swapped for Gray when entering a Stripes finish, and controls and the steering wheel
        /// render it as flat mid-grey unless a colour is forced.
        /// </summary>
        private const byte WhiteSkinIndex = 23;
        private const byte GraySkinIndex = 24;
        private const byte CyanSkinIndex = 25;
        private const byte MagentaSkinIndex = 26;
        private const byte TealSkinIndex = 27;
        private const byte NavySkinIndex = 28;
        private const byte MaroonSkinIndex = 29;
        private const byte BeigeSkinIndex = 30;
        private const byte GoldSkinIndex = 31;
        private const byte SilverSkinIndex = 32;
        private const byte CoralSkinIndex = 33;
        private const byte TurquoiseSkinIndex = 34;
        private const byte LavenderSkinIndex = 35;
        private const byte IndigoSkinIndex = 36;
        private const byte VioletSkinIndex = 37;
        private const byte MintSkinIndex = 38;
        private const byte PeachSkinIndex = 39;
        private const byte CrimsonSkinIndex = 40;
        private const byte ScarletSkinIndex = 41;
        private const byte BurgundySkinIndex = 42;
        private const byte OliveSkinIndex = 43;
        private const byte LimeSkinIndex = 44;
        private const byte AquaSkinIndex = 45;
        private const byte AmberSkinIndex = 46;
        private const byte IvorySkinIndex = 47;
        private const byte KhakiSkinIndex = 48;
        private const byte PlumSkinIndex = 49;
        private const byte RoseSkinIndex = 50;
        private const byte RubySkinIndex = 51;
        private const byte EmeraldSkinIndex = 52;
        private const byte SapphireSkinIndex = 53;
        private const byte MustardSkinIndex = 54;
        private const byte CharcoalSkinIndex = 55;
        private const byte TanSkinIndex = 56;
        private const byte CopperSkinIndex = 57;
        private const byte BronzeSkinIndex = 58;
        private const byte LilacSkinIndex = 59;
        private const byte PeriwinkleSkinIndex = 60;
        private const byte FuchsiaSkinIndex = 61;
        private const byte SlateSkinIndex = 62;
        private const byte MochaSkinIndex = 63;
        private const byte SkyBlueSkinIndex = 64;
        private const byte DeepSeaSkinIndex = 65;
        private const byte IceBlueSkinIndex = 66;
        private const byte SeafoamSkinIndex = 67;
        private const byte ForestSkinIndex = 68;
        private const byte MossSkinIndex = 69;
        private const byte NeonGreenSkinIndex = 70;
        private const byte LemonSkinIndex = 71;
        private const byte TangerineSkinIndex = 72;
        private const byte RustSkinIndex = 73;
        private const byte WineSkinIndex = 74;
        private const byte HotPinkSkinIndex = 75;
        private const byte OrchidSkinIndex = 76;
        private const byte RoyalPurpleSkinIndex = 77;
        private const byte ElectricBlueSkinIndex = 78;
        private const byte SteelBlueSkinIndex = 79;
        private const byte GraphiteSkinIndex = 80;
        private const byte CreamSkinIndex = 81;
        private const byte SandSkinIndex = 82;
        private const byte ChocolateSkinIndex = 83;
        /// <summary>
        /// This is the upper bound that ApplySkin and CopySkinFromBoat accept. Together with
        /// MinimumSkinIndex it gives 84 valid indices.
        /// </summary>
        internal const byte MaximumSkinIndex = ChocolateSkinIndex;
        /// <summary>
        /// Every material built for the hull by CreateForcedMaterial gets a name that starts with
        /// this prefix. DestroyClonedMaterials destroys only prefixed materials, and
        /// EnsureFinishMaterialState and ApplyRainbowPropertyBlock touch only prefixed materials,
        /// so the game's own materials are left alone.
        /// </summary>
        private const string CustomMaterialPrefix = "SyrolorBoatSkin_";
        private const string SkinDumpFolderName = "__DISABLED_SKIN_DUMP__";

        /// <summary>
        /// Finish modes are stored per boat in SkinStyleModes. Several of them exist only for the
        /// motor, controls and wheel factory methods, and NormalizeStyleMode folds those back to
        /// Wood whenever a boat's mode is read.
        /// </summary>
        private const byte FinishModeWood = 0;
        private const byte FinishModeMetallic = 1;
        private const byte FinishModeCamo = 2;
        private const byte FinishModeCamoMetallic = 3;
        private const byte FinishModeStripes = 4;
        private const byte FinishModeStripesMetallic = 5;
        private const byte FinishModeGlass = 6;
        private const byte FinishModeChrome = 7;
        private const byte FinishModeMatte = 8;
        private const byte FinishModeControlsMaterial = 9;
        private const byte FinishModeBrushedMetal = 10;
        private const byte FinishModeSteeringWheelGlass = 11;
        private const byte FinishModeCookedSteak = 12;
        private const byte FinishModeHolographic = 13;
        private const byte FinishModePearlescent = 14;
        private const byte FinishModeLedGrid = 15;
        private const byte FinishModeBlackColorFade = 16;
        private const byte FinishModeBlackColorFadeChrome = 17;
        private const byte FinishModeDualFade = 18;
        private const byte FinishModeDualFadeChrome = 19;
        private const byte FinishModeCamoTwoColor = 20;
        private const byte FinishModeSidePanels = 21;
        private const byte FinishModeCenterStrip = 22;
        /// <summary>
        /// This is set to 20, not 22, so NormalizeStyleMode maps 21 and 22 to Wood and ToggleFinish
        /// wraps after 20.
        /// </summary>
        private const byte MaximumFinishMode = FinishModeCamoTwoColor;

        /// <summary>
        /// Remembers that a boat was on White (23) before a Stripes finish switched it to Gray.
        /// Leaving Stripes can then restore White. The entry is removed on that restore or when the
        /// user cycles to another slot while in Stripes.
        /// </summary>
        private static readonly Dictionary<Boat, byte> PreStripesSkinSlots = new Dictionary<Boat, byte>();
        /// <summary>
        /// An entry here marks a boat as carrying a custom skin. GetSkinIndex prefers it over
        /// boat.CurSkin, which at that point only holds the native base skin. UpdateCustomSkins
        /// iterates these keys.
        /// </summary>
        private static readonly Dictionary<Boat, byte> CustomSkinSlots = new Dictionary<Boat, byte>();
        /// <summary>
        /// An optional hull colour from the screenshot palette. When present, RebuildCustomSkin
        /// uses it instead of the slot's profile colour, with tint strength 0.98.
        /// </summary>
        private static readonly Dictionary<Boat, Color> ScreenshotPaletteHullColors = new Dictionary<Boat, Color>();
        /// <summary>
        /// ApplyScreenshotStripeSecondaryColor writes this dictionary, and the two Clear methods
        /// remove from it. The tint lookups read the Dual Fade dictionary below instead.
        /// </summary>
        private static readonly Dictionary<Boat, Color> ScreenshotPaletteStripeSecondaryColors = new Dictionary<Boat, Color>();
        /// <summary>
        /// The secondary tint for Dual Fade, both Camo modes and Stripes. Without an entry,
        /// GetDualFadeSecondaryTintColor returns black.
        /// </summary>
        private static readonly Dictionary<Boat, Color> ScreenshotPaletteDualFadeSecondaryColors = new Dictionary<Boat, Color>();
        /// <summary>
        /// The four Applied dictionaries record the colour and style of the last successful palette
        /// rebuild. A repeated palette call with the same colour and style can then return early if
        /// the materials are still in place.
        /// </summary>
        private static readonly Dictionary<Boat, Color> ScreenshotPaletteStripeAppliedColors = new Dictionary<Boat, Color>();
        private static readonly Dictionary<Boat, byte> ScreenshotPaletteStripeAppliedStyles = new Dictionary<Boat, byte>();
        private static readonly Dictionary<Boat, Color> ScreenshotPaletteHullAppliedColors = new Dictionary<Boat, Color>();
        private static readonly Dictionary<Boat, byte> ScreenshotPaletteHullAppliedStyles = new Dictionary<Boat, byte>();
        /// <summary>
        /// These three dictionaries remember the last custom slot, finish and stripe secondary that
        /// were successfully applied. TryPrepareRememberedCustomSelection copies them back into the
        /// active dictionaries. ClearForBoat, the native-skin branch of ApplySkin and the stale
        /// cleanup in UpdateCustomSkins do not remove them.
        /// </summary>
        private static readonly Dictionary<Boat, byte> LastCustomSkinSlots = new Dictionary<Boat, byte>();
        private static readonly Dictionary<Boat, byte> LastCustomStyleModes = new Dictionary<Boat, byte>();
        private static readonly Dictionary<Boat, byte> LastCustomStripeSecondarySkinSlots = new Dictionary<Boat, byte>();
        /// <summary>
        /// Holds the finish mode per boat. GetStyleMode normalizes on every read, so a stored value
        /// such as 20 is reported as Camo (2).
        /// </summary>
        private static readonly Dictionary<Boat, byte> SkinStyleModes = new Dictionary<Boat, byte>();
        /// <summary>
        /// Holds the stripe secondary slot per boat. RebuildCustomSkin inserts Red (14) if a boat
        /// has no entry when a rebuild starts.
        /// </summary>
        private static readonly Dictionary<Boat, byte> StripeSecondarySkinSlots = new Dictionary<Boat, byte>();
        /// <summary>
        /// For each boat, maps every renderer that RebuildCustomSkin changed to a copy of its
        /// sharedMaterials array from before the change. Renderers left untouched are absent.
        /// RestoreOriginalMaterials writes these arrays back and then removes the boat's entry.
        /// </summary>
        private static readonly Dictionary<Boat, Dictionary<Renderer, Material[]>> OriginalMaterials =
            new Dictionary<Boat, Dictionary<Renderer, Material[]>>();
        /// <summary>
        /// Keyed by source texture instance, colours, style, secondary slot, property and tint
        /// strength. Textures are therefore shared across boats and materials, and they are never
        /// freed by the per-boat cleanup.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TintedTextureCache =
            new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        /// <summary>
        /// Two-colour camo textures keyed by both slot numbers and both byte-quantized colours.
        /// Like the tinted cache, these textures are shared and are not freed per boat.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> ProceduralCamoTextureCache =
            new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        /// <summary>
        /// The unscaled time before which UpdateCustomSkins returns immediately.
        /// </summary>
        private static float _nextCustomRefresh;
        /// <summary>
        /// Set while RebuildCustomSkin runs so the Controls branch of CreateForcedMaterial can
        /// fetch control templates for this boat without another parameter. It is null again once
        /// the rebuild finishes.
        /// </summary>
        private static Boat _activeMaterialBuildBoat;
        /// <summary>
        /// The renderer and material slot currently being rebuilt, set just before each
        /// CreateForcedMaterial call and reset to null and -1 right after it. GetTintedTexture
        /// reads them for its cache key.
        /// </summary>
        private static Renderer _activeHullTextureRenderer;
        private static int _activeHullTextureMaterialIndex = -1;
        private static readonly Dictionary<string, byte[]> TwoToneGeometryMaskCache =
            new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>
        /// The LED grid cache key packs the byte-quantized RGB of the colour into 24 bits, so alpha
        /// does not affect it. The two ulong caches pack two RGB triples into 48 bits.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> LedGridTextureCache = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<ulong, Texture2D> PearlescentTextureCache = new Dictionary<ulong, Texture2D>();
        private static readonly Dictionary<ulong, Texture2D> DualLedGridTextureCache = new Dictionary<ulong, Texture2D>();

        /// <summary>
        /// Builds a control material tinted with an arbitrary colour instead of the slot's profile
        /// colour. The forced colour also sets tint strength to 0.98 inside
        /// CreateSolidControlMaterial. templateSkinIndex must still be a valid custom slot (14–83),
        /// because that method checks the slot and looks up its profile before applying the
        /// override.
        /// </summary>
        internal static Material CreateSolidControlMaterialWithColor(Material source, byte templateSkinIndex, int rendererIndex, int materialIndex, Color color)
        {
            bool previousForced = _hasForcedScreenshotColor;
            Color previousColor = _forcedScreenshotColor;
            _hasForcedScreenshotColor = true;
            _forcedScreenshotColor = color;
            try
            {
                return CreateSolidControlMaterial(source, templateSkinIndex, rendererIndex, materialIndex);
            }
            finally
            {
                _hasForcedScreenshotColor = previousForced;
                _forcedScreenshotColor = previousColor;
            }
        }

        /// <summary>
        /// Builds a standalone transparent URP Lit material for the steering wheel. It returns null
        /// if that shader cannot be found. Any exception destroys the partly built material and
        /// returns null, while failures in the optional keyword and flag steps are ignored.
        /// </summary>
        internal static Material CreateSteeringWheelGlassMaterialWithColor(Material source, Color color, int rendererIndex, int materialIndex)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) return null;

            Material material = null;
            try
            {
                material = new Material(shader);
                material.name = "Syrolor SteeringWheel Glass R" + rendererIndex + " M" + materialIndex;
                // Starts from an empty keyword set, so only the keywords enabled further down are
                // active.
                try { material.shaderKeywords = new string[0]; } catch { }

                // Translucent chrome glass: the selected colour at 65% alpha with a
                // faint emissive glow so the wheel stays readable.
                Color glassTint = color;
                glassTint.a = 0.65f;
                // The chrome tone is the clamped colour scaled up by 5%. For example, red (0.8,
                // 0.1, 0.1) becomes (0.84, 0.105, 0.105). The emission below multiplies that by
                // 0.22, giving about (0.185, 0.023, 0.023), so the glow stays faint.
                Color chrome = new Color(
                    Mathf.Clamp01(color.r) * 1.05f,
                    Mathf.Clamp01(color.g) * 1.05f,
                    Mathf.Clamp01(color.b) * 1.05f,
                    1f);

                SetTextureIfPresent(material, "_BaseMap", Texture2D.whiteTexture);
                SetTextureIfPresent(material, "_MainTex", Texture2D.whiteTexture);
                SetColorIfPresent(material, "_BaseColor", glassTint);
                SetColorIfPresent(material, "_Color", glassTint);
                // Surface 1 plus these blend factors makes URP draw the material alpha-blended.
                // ZWrite 0 keeps the translucent wheel from hiding what is drawn behind it later
                // in the transparent queue.
                SetFloatIfPresent(material, "_Surface", 1f);
                SetFloatIfPresent(material, "_Blend", 0f);
                SetFloatIfPresent(material, "_SrcBlend", 5f);
                SetFloatIfPresent(material, "_DstBlend", 10f);
                SetFloatIfPresent(material, "_SrcBlendAlpha", 1f);
                SetFloatIfPresent(material, "_DstBlendAlpha", 10f);
                SetFloatIfPresent(material, "_ZWrite", 0f);
                SetFloatIfPresent(material, "_AlphaClip", 0f);
                SetFloatIfPresent(material, "_Metallic", 1f);
                SetFloatIfPresent(material, "_MetallicMetallicness", 1f);
                SetFloatIfPresent(material, "_Smoothness", 1f);
                SetFloatIfPresent(material, "_Glossiness", 1f);
                SetFloatIfPresent(material, "_GlossMapScale", 1f);
                SetFloatIfPresent(material, "_SpecularHighlights", 1f);
                SetFloatIfPresent(material, "_EnvironmentReflections", 1f);
                SetColorIfPresent(material, "_SpecColor", Color.white);
                SetColorIfPresent(material, "_EmissionColor", chrome * 0.22f);
                SetColorIfPresent(material, "_EmissiveColor", chrome * 0.22f);
                SetFloatIfPresent(material, "_EmissionScaleUI", 0.45f);
                SetFloatIfPresent(material, "_EmissionStrength", 0.45f);
                SetFloatIfPresent(material, "_EmissiveIntensity", 0.45f);
                SetFloatIfPresent(material, "_EmissionIntensity", 0.45f);
                // The keyword and queue changes sit in their own try block, so a failure here
                // still returns a usable material. Queue 3000 is the standard Transparent queue,
                // which matches the blend settings above.
                try
                {
                    material.EnableKeyword("_EMISSION");
                    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.SetOverrideTag("RenderType", "Transparent");
                    material.renderQueue = 3000;
                }
                catch { }
                try { material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; }
                catch { }
                return material;
            }
            catch
            {
                if (material != null)
                {
                    try { UnityEngine.Object.Destroy(material); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Same save, force and restore pattern as CreateSolidControlMaterialWithColor, applied to
        /// the finish dispatcher. Every branch of CreateMotorFinishMaterial that reads a colour
        /// then uses this colour instead of the slot profile.
        /// </summary>
        internal static Material CreateMotorFinishMaterialWithColor(Material source, Material controlTemplate, byte templateSkinIndex, byte finishMode, int rendererIndex, int materialIndex, Color color)
        {
            bool previousForced = _hasForcedScreenshotColor;
            Color previousColor = _forcedScreenshotColor;
            _hasForcedScreenshotColor = true;
            _forcedScreenshotColor = color;
            try
            {
                return CreateMotorFinishMaterial(source, controlTemplate, templateSkinIndex, finishMode, rendererIndex, materialIndex);
            }
            finally
            {
                _hasForcedScreenshotColor = previousForced;
                _forcedScreenshotColor = previousColor;
            }
        }

        /// <summary>
        /// Forces only the Pearlescent secondary colour. The primary still comes from the slot
        /// profile, or from a colour override that an outer wrapper has already set.
        /// </summary>
        internal static Material CreateMotorFinishMaterialWithPearlescentSecondary(
            Material source,
            Material controlTemplate,
            byte templateSkinIndex,
            byte finishMode,
            int rendererIndex,
            int materialIndex,
            Color secondaryColor)
        {
            bool previousForced = _hasForcedPearlescentSecondaryColor;
            Color previousColor = _forcedPearlescentSecondaryColor;
            _hasForcedPearlescentSecondaryColor = true;
            _forcedPearlescentSecondaryColor = secondaryColor;

            try
            {
                return CreateMotorFinishMaterial(
                    source,
                    controlTemplate,
                    templateSkinIndex,
                    finishMode,
                    rendererIndex,
                    materialIndex);
            }
            finally
            {
                _hasForcedPearlescentSecondaryColor = previousForced;
                _forcedPearlescentSecondaryColor = previousColor;
            }
        }

        /// <summary>
        /// Sets the secondary override first and then calls the colour wrapper, which sets the
        /// primary override. The finally blocks unwind in reverse order, so both fields get back
        /// their values from before this call.
        /// </summary>
        internal static Material CreateMotorFinishMaterialWithColorAndPearlescentSecondary(
            Material source,
            Material controlTemplate,
            byte templateSkinIndex,
            byte finishMode,
            int rendererIndex,
            int materialIndex,
            Color color,
            Color secondaryColor)
        {
            bool previousSecondaryForced = _hasForcedPearlescentSecondaryColor;
            Color previousSecondaryColor = _forcedPearlescentSecondaryColor;

            _hasForcedPearlescentSecondaryColor = true;
            _forcedPearlescentSecondaryColor = secondaryColor;

            try
            {
                return CreateMotorFinishMaterialWithColor(
                    source,
                    controlTemplate,
                    templateSkinIndex,
                    finishMode,
                    rendererIndex,
                    materialIndex,
                    color);
            }
            finally
            {
                _hasForcedPearlescentSecondaryColor = previousSecondaryForced;
                _forcedPearlescentSecondaryColor = previousSecondaryColor;
            }
        }

        /// <summary>
        /// Resolves a boat's visible skin. A recorded custom slot wins, because boat.CurSkin then
        /// only holds the native base skin. For example, a Stripes boat on slot 30 has CurSkin 9
        /// and reports 30. A native value above 13 without a custom entry is reported as 0.
        /// </summary>
        internal static byte GetSkinIndex(Boat boat)
        {
            if (boat == null) return MinimumSkinIndex;
            if (CustomSkinSlots.TryGetValue(boat, out byte slot)) return slot;
            byte current = boat.CurSkin;
            return current <= MaximumGameSkinIndex ? current : MinimumSkinIndex;
        }

        /// <summary>
        /// The display name is just the resolved index as an invariant-culture number, such as
        /// "30".
        /// </summary>
        internal static string GetSkinDisplayName(Boat boat)
        {
            return GetSkinIndex(boat).ToString(CultureInfo.InvariantCulture);
        }

        internal static bool IsRainbowSkin(Boat boat)
        {
            return false;
        }

        internal static bool IsStripeStyle(Boat boat)
        {
            if (boat == null) return false;
            return IsStripesStyle(GetStyleMode(boat));
        }

        /// <summary>
        /// Succeeds only for custom slots 14–83 and returns their profile colour. Native skins and
        /// out-of-range values return false with the colour left white.
        /// </summary>
        internal static bool TryGetHudSkinColor(byte skinIndex, out Color color)
        {
            color = Color.white;
            if (skinIndex < RedSkinIndex || skinIndex > ChocolateSkinIndex) return false;

            byte baseGameSkin;
            float tintStrength;
            return GetCustomSkinProfile(skinIndex, out color, out baseGameSkin, out tintStrength);
        }

        /// <summary>
        /// A missing entry and a null boat both read as Wood. Stored values go through
        /// NormalizeStyleMode, so callers never see the motor-only modes or values above 20.
        /// </summary>
        internal static byte GetStyleMode(Boat boat)
        {
            if (boat == null) return FinishModeWood;
            return SkinStyleModes.TryGetValue(boat, out byte mode) ? NormalizeStyleMode(mode) : FinishModeWood;
        }

        /// <summary>
        /// Falls back to Red (14) when there is no entry. A stored value that is invalid or White
        /// is also reported as 14.
        /// </summary>
        internal static byte GetStripeSecondarySkinIndex(Boat boat)
        {
            if (boat == null) return RedSkinIndex;
            return StripeSecondarySkinSlots.TryGetValue(boat, out byte skin) ? NormalizeStripeSecondarySkinIndex(skin) : RedSkinIndex;
        }

        internal static bool IsStripesFinish(Boat boat)
        {
            if (boat == null) return false;
            return IsStripesStyle(GetStyleMode(boat));
        }

        /// <summary>
        /// Checks the same seven modes that EnsureFinishMaterialState tests locally. Keep the two
        /// lists in step, or a rebuild and the periodic refresh will disagree on the metallic
        /// values.
        /// </summary>
        internal static bool IsMetallicFinish(Boat boat)
        {
            byte mode = GetStyleMode(boat);
            return mode == FinishModeMetallic ||
                   mode == FinishModeCamoMetallic ||
                   mode == FinishModeStripesMetallic ||
                   mode == FinishModeChrome ||
                   mode == FinishModeBrushedMetal ||
                   // Active chrome custom variants: same factory chrome treatment.
                   mode == FinishModeBlackColorFadeChrome ||
                   mode == FinishModeDualFadeChrome;
        }

        /// <summary>
        /// Returns text meant to be appended to a HUD line, with a leading space, and only for
        /// custom slots. For example, slot 30 on Chrome gives " Chrome".
        /// </summary>
        internal static string GetFinishHudText(Boat boat)
        {
            if (boat == null || GetSkinIndex(boat) <= MaximumGameSkinIndex) return string.Empty;
            return " " + GetFinishModeName(GetStyleMode(boat));
        }

        /// <summary>
        /// Adds " / N" with the secondary slot number, but only while a custom slot uses Stripes or
        /// Stripes Metallic. Otherwise it returns an empty string.
        /// </summary>
        internal static string GetStripeSecondaryHudText(Boat boat)
        {
            if (boat == null || GetSkinIndex(boat) <= MaximumGameSkinIndex) return string.Empty;
            byte mode = GetStyleMode(boat);
            if (!IsStripesStyle(mode)) return string.Empty;
            return " / " + GetStripeSecondarySkinIndex(boat).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only records the mode, normalized. No materials are rebuilt, so the caller must apply
        /// the skin afterwards, as CopySkinFromBoat does through ApplySkin.
        /// </summary>
        internal static void SetSavedFinish(Boat boat, byte styleMode)
        {
            if (boat == null) return;
            SkinStyleModes[boat] = NormalizeStyleMode(styleMode);
        }

        /// <summary>
        /// Only records the secondary slot. 23 and out-of-range values are stored as 14. Nothing is
        /// rebuilt here.
        /// </summary>
        internal static void SetSavedStripeSecondarySkin(Boat boat, byte skinIndex)
        {
            if (boat == null) return;
            StripeSecondarySkinSlots[boat] = NormalizeStripeSecondarySkinIndex(skinIndex);
        }

        internal static string GetFinishModeNameForEditor(byte mode)
        {
            return GetFinishModeName(mode);
        }

        /// <summary>
        /// Switches a custom-slot boat to a requested finish and rebuilds its hull. It returns
        /// false for modes outside the twelve listed below, for native skins, for the mode already
        /// active and when the base skin or the rebuild fails, so callers can tell whether anything
        /// changed.
        /// </summary>
        internal static bool SetFinishModeFromEditor(Boat boat, byte requestedMode, ManualLogSource logger)
        {
            if (boat == null) return false;

            switch (requestedMode)
            {
                case FinishModeWood:
                case FinishModeMetallic:
                case FinishModeCamo:
                case FinishModeCamoMetallic:
                case FinishModeStripes:
                case FinishModeStripesMetallic:
                case FinishModeChrome:
                case FinishModeBrushedMetal:
                case FinishModeBlackColorFade:
                case FinishModeBlackColorFadeChrome:
                case FinishModeDualFade:
                case FinishModeDualFadeChrome:
                    break;
                default:
                    return false;
            }

            byte skinIndex = GetSkinIndex(boat);
            // Finishes exist only for custom slots. A boat on native skin 0–13 has no replaced
            // materials to restyle.
            if (skinIndex <= MaximumGameSkinIndex)
            {
                logger?.LogInfo("Hull material requires a custom Hull color/skin.");
                return false;
            }

            byte currentMode = GetStyleMode(boat);
            if (currentMode == requestedMode) return false;
            // Entering Stripes from White switches the primary to Gray (24) and remembers White.
            // Leaving Stripes while White is remembered switches back. For example: White on Wood,
            // then Stripes (now Gray), then Metallic (White again).
            bool enteringStripes = IsStripesStyle(requestedMode) && !IsStripesStyle(currentMode);
            bool leavingStripes = !IsStripesStyle(requestedMode) && IsStripesStyle(currentMode);
            if (enteringStripes && skinIndex == WhiteSkinIndex)
            {
                PreStripesSkinSlots[boat] = WhiteSkinIndex;
                skinIndex = GraySkinIndex;
            }
            else if (leavingStripes && PreStripesSkinSlots.TryGetValue(boat, out byte remembered) && remembered == WhiteSkinIndex)
            {
                skinIndex = WhiteSkinIndex;
                PreStripesSkinSlots.Remove(boat);
            }

            // The mode must be stored before GetStyleBaseGameSkin, which reads it. The replaced
            // materials are restored before ServerSetSkin so the native skin change applies to the
            // game's own material arrays, and only then is the custom skin rebuilt on top.
            SkinStyleModes[boat] = requestedMode;
            RestoreOriginalMaterials(boat);
            byte baseGameSkin = GetStyleBaseGameSkin(boat);
            if (!SetNativeBaseSkin(boat, baseGameSkin))
            {
                return false;
            }

            // The slot is recorded before the rebuild so that GetSkinIndex and the palette lookups
            // see the new slot during RebuildCustomSkin.
            CustomSkinSlots[boat] = skinIndex;
            bool ok = RebuildCustomSkin(boat, skinIndex, true);
            if (ok)
            {
                RememberLastCustomSelection(boat);
                logger?.LogInfo("Custom skin finish: " + GetFinishModeName(requestedMode) + ".");
            }
            return ok;
        }

        /// <summary>
        /// Steps the finish forward or back and rebuilds. Direction 0 counts as forward. Going
        /// forward from Wood, the cycle is Wood, Metallic, Camo, Camo Metallic, Stripes, Stripes
        /// Metallic, Chrome, Brushed Metal, Black &amp; Fade, Black &amp; Fade Chrome, Dual Fade,
        /// Dual Fade Chrome, then back to Wood. Modes 6, 8, 9, 11–15 and 20 are skipped.
        /// </summary>
        internal static bool ToggleFinish(Boat boat, int direction, ManualLogSource logger)
        {
            if (boat == null) return false;

            byte skinIndex = GetSkinIndex(boat);
            if (skinIndex <= MaximumGameSkinIndex)
            {
                logger?.LogInfo("J finish toggle works on custom skins 14-83.");
                return false;
            }

            // The current mode has already been normalized, so the loop starts from one of the
            // selectable modes. The skip list leaves several modes reachable, so the loop ends.
            int current = GetStyleMode(boat);
            int next = current;
            do
            {
                next += direction < 0 ? -1 : 1;
                if (next > MaximumFinishMode) next = FinishModeWood;
                else if (next < FinishModeWood) next = MaximumFinishMode;
            }
            while (next == FinishModeCamoTwoColor || next == FinishModeGlass || next == FinishModeMatte ||
                   next == FinishModeControlsMaterial || next == FinishModeSteeringWheelGlass ||
                   next == FinishModeCookedSteak || next == FinishModeHolographic ||
                   next == FinishModePearlescent || next == FinishModeLedGrid);

            byte nextMode = (byte)next;
            bool enteringStripes = IsStripesStyle(nextMode) && !IsStripesStyle((byte)current);
            bool leavingStripes = !IsStripesStyle(nextMode) && IsStripesStyle((byte)current);
            if (enteringStripes && skinIndex == WhiteSkinIndex)
            {
                PreStripesSkinSlots[boat] = WhiteSkinIndex;
                skinIndex = GraySkinIndex;
            }
            else if (leavingStripes && PreStripesSkinSlots.TryGetValue(boat, out byte remembered) && remembered == WhiteSkinIndex)
            {
                skinIndex = WhiteSkinIndex;
                PreStripesSkinSlots.Remove(boat);
            }

            SkinStyleModes[boat] = nextMode;
            RestoreOriginalMaterials(boat);
            byte baseGameSkin = GetStyleBaseGameSkin(boat);
            if (!SetNativeBaseSkin(boat, baseGameSkin))
            {
                return false;
            }

            CustomSkinSlots[boat] = skinIndex;
            bool ok = RebuildCustomSkin(boat, skinIndex, true);
            if (ok)
            {
                RememberLastCustomSelection(boat);
                logger?.LogInfo("Custom skin finish: " + GetFinishModeName(nextMode) + ".");
            }
            return ok;
        }

        /// <summary>
        /// Copies the visible skin of one boat onto another. A native skin goes straight through
        /// ApplySkin, which clears the target's custom state. For a custom slot, the finish and
        /// stripe secondary are stored first, because ApplySkin reads them while rebuilding.
        /// Palette colours of the source are not copied.
        /// </summary>
        internal static bool CopySkinFromBoat(Boat source, Boat target)
        {
            if (source == null || target == null) return false;

            byte skinIndex = GetSkinIndex(source);
            if (skinIndex < MinimumSkinIndex || skinIndex > MaximumSkinIndex) return false;

            if (skinIndex <= MaximumGameSkinIndex)
            {
                return ApplySkin(target, skinIndex);
            }

            byte sourceMode = GetStyleMode(source);
            byte sourceSecondary = GetStripeSecondarySkinIndex(source);
            SetSavedFinish(target, sourceMode);
            SetSavedStripeSecondarySkin(target, sourceSecondary);
            return ApplySkin(target, skinIndex);
        }

        /// <summary>
        /// Rebuilds a custom slot with whatever finish is already stored, for example after a boat
        /// respawns. It keeps the same restore, base-skin and rebuild order as
        /// SetFinishModeFromEditor, so the result matches a manual choice.
        /// </summary>
        internal static bool RebuildSavedFinishLikeManualSelection(Boat boat, byte skinIndex)
        {
            if (boat == null || skinIndex <= MaximumGameSkinIndex) return false;

            // Keep the saved finish state; restore the base skin and rebuild in the
            // same order as a manual editor switch.
            RestoreOriginalMaterials(boat);
            byte baseGameSkin = GetStyleBaseGameSkin(boat);
            if (!SetNativeBaseSkin(boat, baseGameSkin))
            {
                return false;
            }

            CustomSkinSlots[boat] = skinIndex;
            return RebuildCustomSkin(boat, skinIndex, true);
        }

        /// <summary>
        /// Re-applies a Glass or Matte custom finish on a freshly spawned boat using the
        /// same base-skin-then-rebuild order as the manual skin picker. No-op for other finishes.
        /// </summary>
        internal static bool RebuildSavedSpecialFinishLikeManualSelection(Boat boat, byte skinIndex)
        {
            if (boat == null || skinIndex <= MaximumGameSkinIndex) return false;

            byte mode = GetStyleMode(boat);
            if (mode != FinishModeGlass && mode != FinishModeMatte) return false;

            RestoreOriginalMaterials(boat);
            byte baseGameSkin = GetStyleBaseGameSkin(boat);
            if (!SetNativeBaseSkin(boat, baseGameSkin))
            {
                return false;
            }

            CustomSkinSlots[boat] = skinIndex;
            return RebuildCustomSkin(boat, skinIndex, true);
        }

        /// <summary>
        /// Steps the stripe secondary slot and rebuilds. It is allowed only on custom slots in a
        /// Stripes mode. The new slot shows on the hull only while no palette secondary colour is
        /// stored, because GetStripeSecondaryTintColor returns a stored palette colour first.
        /// </summary>
        internal static bool ToggleStripeSecondaryColor(Boat boat, int direction, ManualLogSource logger)
        {
            if (boat == null) return false;

            byte skinIndex = GetSkinIndex(boat);
            if (skinIndex <= MaximumGameSkinIndex)
            {
                logger?.LogInfo("Ö stripe color toggle works on custom skins 14-83.");
                return false;
            }

            byte styleMode = GetStyleMode(boat);
            if (!IsStripesStyle(styleMode))
            {
                logger?.LogInfo("Ö changes the second color only in Stripes / Stripes Metallic.");
                return false;
            }

            // The step skips 23 and wraps between 83 and 14. See GetNextStripeSecondarySkinIndex.
            byte next = GetNextStripeSecondarySkinIndex(GetStripeSecondarySkinIndex(boat), direction);
            StripeSecondarySkinSlots[boat] = next;
            bool ok = RebuildCustomSkin(boat, skinIndex, false);
            if (ok)
            {
                logger?.LogInfo("Second pattern color slot: " + next + ".");
            }
            return ok;
        }

        internal static byte NormalizeStyleModeForSave(byte mode)
        {
            return NormalizeStyleMode(mode);
        }

        /// <summary>
        /// Examples: 20 (Camo Two Color) becomes 2 (Camo); 6, 8, 9 and 11–15 become Wood; 21, 22
        /// and anything else above 20 also become Wood. Values 0–5, 7, 10 and 16–19 are returned
        /// unchanged.
        /// </summary>
        private static byte NormalizeStyleMode(byte mode)
        {
            if (mode == FinishModeCamoTwoColor) return FinishModeCamo;
            if (mode == FinishModeGlass || mode == FinishModeMatte ||
                mode == FinishModeControlsMaterial || mode == FinishModeSteeringWheelGlass ||
                mode == FinishModeCookedSteak || mode == FinishModeHolographic ||
                mode == FinishModePearlescent || mode == FinishModeLedGrid) return FinishModeWood;
            return mode <= MaximumFinishMode ? mode : FinishModeWood;
        }

        /// <summary>
        /// The name is looked up after normalization, so the result matches what GetStyleMode would
        /// report for the same stored value. CreateSpecialOpaqueMaterial and HasForcedSkinMaterials
        /// both build name prefixes from this text with the spaces removed.
        /// </summary>
        private static string GetFinishModeName(byte mode)
        {
            switch (NormalizeStyleMode(mode))
            {
                case FinishModeMetallic: return "Metallic";
                case FinishModeCamo:
                case FinishModeCamoTwoColor: return "Camo";
                case FinishModeCamoMetallic: return "Camo Metallic";
                case FinishModeStripes: return "Stripes";
                case FinishModeStripesMetallic: return "Stripes Metallic";
                case FinishModeGlass: return "Glass";
                case FinishModeChrome: return "Chrome";
                case FinishModeBrushedMetal: return "Brushed Metal";
                case FinishModeBlackColorFade: return "Black & Fade";
                case FinishModeBlackColorFadeChrome: return "Black & Fade Chrome";
                case FinishModeDualFade: return "Dual Fade";
                case FinishModeDualFadeChrome: return "Dual Fade Chrome";
                case FinishModeMatte: return "Matte";
                case FinishModeControlsMaterial: return "Controls";
                default: return "Wood";
            }
        }

        /// <summary>
        /// Picks the native skin whose textures the custom tint is painted over: 5 for the Camo
        /// modes, 9 for Stripes, 10 for the four fade modes and 0 for everything else.
        /// UpdateCustomSkins compares boat.CurSkin with this value to detect that the game has
        /// changed the skin underneath.
        /// </summary>
        private static byte GetStyleBaseGameSkin(Boat boat)
        {
            switch (GetStyleMode(boat))
            {
                case FinishModeCamo:
                case FinishModeCamoMetallic:
                case FinishModeCamoTwoColor:
                    return 5;
                case FinishModeStripes:
                case FinishModeStripesMetallic:
                    return 9;
                case FinishModeBlackColorFade:
                case FinishModeBlackColorFadeChrome:
                case FinishModeDualFade:
                case FinishModeDualFadeChrome:
                    return 10;
            }
            return 0;
        }

        private static bool IsStripesStyle(byte mode)
        {
            return mode == FinishModeStripes || mode == FinishModeStripesMetallic;
        }

        /// <summary>
        /// Covers both Black &amp; Fade and Dual Fade, with and without chrome. GetTintedTexture
        /// gives all four the blue-contour fade branch, then IsDualFadeStyle picks the two-colour
        /// variant.
        /// </summary>
        private static bool IsBlackColorFadeStyle(byte mode)
        {
            return mode == FinishModeBlackColorFade || mode == FinishModeBlackColorFadeChrome ||
                   mode == FinishModeDualFade || mode == FinishModeDualFadeChrome;
        }

        private static bool IsDualFadeStyle(byte mode)
        {
            return mode == FinishModeDualFade || mode == FinishModeDualFadeChrome;
        }

        private static bool IsTwoToneLayoutStyle(byte mode)
        {
            return false;
        }

        /// <summary>
        /// True for the two Dual Fade modes and both Camo modes. RebuildCustomSkin then takes the
        /// secondary tint only from the palette dictionary, which defaults to black, instead of
        /// falling back to the stripe slot colour.
        /// </summary>
        private static bool UsesFadeSecondaryPaletteStyle(byte mode)
        {
            return IsDualFadeStyle(mode) || IsCamoTwoColorStyle(mode);
        }

        private static bool IsCamoStyle(byte mode)
        {
            return mode == FinishModeCamo || mode == FinishModeCamoMetallic;
        }

        /// <summary>
        /// Reports true for Camo and Camo Metallic, the same set as IsCamoStyle. Both camo modes
        /// therefore take the two-colour texture path and the camo Shader Graph handling in
        /// CreateForcedMaterial.
        /// </summary>
        private static bool IsCamoTwoColorStyle(byte mode)
        {
            return mode == FinishModeCamo || mode == FinishModeCamoMetallic;
        }

        private static bool UsesSecondaryColorStyle(byte mode)
        {
            return IsStripesStyle(mode);
        }

        /// <summary>
        /// Values outside 14–83 and 23 both become 14. For example, 23 becomes 14, 90 becomes 14,
        /// and 40 stays 40.
        /// </summary>
        private static byte NormalizeStripeSecondarySkinIndex(byte skinIndex)
        {
            if (skinIndex < RedSkinIndex || skinIndex > ChocolateSkinIndex || skinIndex == WhiteSkinIndex)
            {
                return RedSkinIndex;
            }
            return skinIndex;
        }

        /// <summary>
        /// Direction below 0 steps back and anything else steps forward, wrapping between 14 and 83
        /// and skipping 23. For example, 22 forward gives 24, 24 back gives 22, and 14 back gives
        /// 83.
        /// </summary>
        private static byte GetNextStripeSecondarySkinIndex(byte current, int direction)
        {
            current = NormalizeStripeSecondarySkinIndex(current);
            byte next = current;
            do
            {
                if (direction < 0)
                {
                    next = next <= RedSkinIndex ? ChocolateSkinIndex : (byte)(next - 1);
                }
                else
                {
                    next = next >= ChocolateSkinIndex ? RedSkinIndex : (byte)(next + 1);
                }
            }
            while (next == WhiteSkinIndex);
            return next;
        }

        /// <summary>
        /// The stripe tint deliberately reads the same dictionary as Dual Fade.
        /// ApplyScreenshotStripeSecondaryColor writes both, so either style finds the colour.
        /// Without a palette colour the stripe takes its secondary slot's colour.
        /// </summary>
        internal static Color GetStripeSecondaryTintColor(Boat boat)
        {
            // Uses the secondary slot's profile colour only when no palette colour is stored for
            // the boat. With a stored palette colour, the fallthrough returns that colour instead.
            if (boat != null
                && !ScreenshotPaletteDualFadeSecondaryColors.ContainsKey(boat)
                && GetCustomSkinProfile(GetStripeSecondarySkinIndex(boat), out Color slotColor, out _, out _))
            {
                return slotColor;
            }

            return GetDualFadeSecondaryTintColor(boat);
        }

        /// <summary>
        /// Returns the palette secondary colour stored by either palette setter. With none stored,
        /// it returns black, which becomes the dark side of Dual Fade and Camo.
        /// </summary>
        internal static Color GetDualFadeSecondaryTintColor(Boat boat)
        {
            if (boat != null && ScreenshotPaletteDualFadeSecondaryColors.TryGetValue(boat, out Color color))
            {
                return color;
            }
            return Color.black;
        }

        /// <summary>
        /// Snapshots the slot, mode and secondary after a successful custom apply. It does nothing
        /// unless the recorded slot is 14–83.
        /// </summary>
        private static void RememberLastCustomSelection(Boat boat)
        {
            if (boat == null) return;
            if (!CustomSkinSlots.TryGetValue(boat, out byte slot) || slot < RedSkinIndex || slot > ChocolateSkinIndex) return;

            LastCustomSkinSlots[boat] = slot;
            LastCustomStyleModes[boat] = GetStyleMode(boat);
            LastCustomStripeSecondarySkinSlots[boat] = GetStripeSecondarySkinIndex(boat);
        }

        /// <summary>
        /// Writes the remembered mode and secondary back into the active dictionaries, normalized,
        /// and returns the remembered slot. It does not apply the skin, so the caller still has to.
        /// It returns false with 14 when nothing valid was remembered.
        /// </summary>
        private static bool TryPrepareRememberedCustomSelection(Boat boat, out byte skinIndex)
        {
            skinIndex = RedSkinIndex;
            if (boat == null) return false;
            if (!LastCustomSkinSlots.TryGetValue(boat, out byte slot) || slot < RedSkinIndex || slot > ChocolateSkinIndex) return false;

            if (LastCustomStyleModes.TryGetValue(boat, out byte mode))
            {
                SkinStyleModes[boat] = NormalizeStyleMode(mode);
            }
            if (LastCustomStripeSecondarySkinSlots.TryGetValue(boat, out byte secondary))
            {
                StripeSecondarySkinSlots[boat] = NormalizeStripeSecondarySkinIndex(secondary);
            }

            skinIndex = slot;
            return true;
        }

        /// <summary>
        /// Computes the next custom slot without applying it. From a native skin it starts at 14
        /// going forward or 83 going back. In Stripes it skips White, so 22 forward gives 24. It
        /// returns false for direction 0 and when the result equals the current slot.
        /// </summary>
        internal static bool TryGetCycledSkin(Boat boat, int direction, out byte skinIndex)
        {
            skinIndex = RedSkinIndex;
            if (boat == null || direction == 0) return false;

            bool stripesStyle = IsStripesStyle(GetStyleMode(boat));
            int current = GetSkinIndex(boat);
            if (current < RedSkinIndex || current > ChocolateSkinIndex)
            {
                skinIndex = direction > 0 ? RedSkinIndex : ChocolateSkinIndex;
                if (stripesStyle && skinIndex == WhiteSkinIndex)
                {
                    skinIndex = direction > 0 ? GraySkinIndex : BlackSkinIndex;
                }
                // A manual slot choice while in Stripes replaces any White remembered from
                // entering Stripes, so leaving Stripes later keeps the chosen slot.
                if (stripesStyle) PreStripesSkinSlots.Remove(boat);
                return true;
            }

            int next = current;
            do
            {
                next += direction > 0 ? 1 : -1;
                if (next > ChocolateSkinIndex) next = RedSkinIndex;
                else if (next < RedSkinIndex) next = ChocolateSkinIndex;
            }
            while (stripesStyle && next == WhiteSkinIndex);

            skinIndex = (byte)next;
            if (stripesStyle) PreStripesSkinSlots.Remove(boat);
            return skinIndex != GetSkinIndex(boat);
        }

        /// <summary>
        /// Lets callers wait until the boat's hull renderers exist and each has at least one
        /// material assigned. A boat with no matching hull renderer, or with a hull renderer whose
        /// material slots are all empty, reports false.
        /// </summary>
        internal static bool AreSkinRenderersReady(Boat boat)
        {
            if (boat == null) return false;

            Renderer[] renderers;
            try
            {
                renderers = boat.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                return false;
            }

            if (renderers == null || renderers.Length == 0)
            {
                return false;
            }

            HashSet<Renderer> targetRenderers = FindHullRenderers(renderers);
            if (targetRenderers == null || targetRenderers.Count == 0)
            {
                return false;
            }

            foreach (Renderer renderer in targetRenderers)
            {
                if (renderer == null) return false;
                Material[] mats;
                try
                {
                    mats = renderer.sharedMaterials;
                }
                catch
                {
                    return false;
                }
                if (mats == null || mats.Length == 0)
                {
                    return false;
                }
                bool hasAnyMaterial = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null)
                    {
                        hasAnyMaterial = true;
                        break;
                    }
                }
                if (!hasAnyMaterial) return false;
            }

            return true;
        }

        /// <summary>
        /// Applies any skin 0–83. Native skins clear the custom state and call ServerSetSkin;
        /// success means CurSkin reads back the requested value. Custom slots check the profile,
        /// move to the style's base skin, record the slot, default the finish to Wood and rebuild.
        /// If the rebuild fails, the slot is removed so GetSkinIndex falls back to CurSkin.
        /// </summary>
        internal static bool ApplySkin(Boat boat, byte skinIndex)
        {
            if (boat == null) return false;
            if (skinIndex < MinimumSkinIndex || skinIndex > MaximumSkinIndex) return false;

            if (skinIndex <= MaximumGameSkinIndex)
            {
                // The restore has to come before the custom dictionaries are removed, because it
                // is the only path that destroys the prefixed clones still assigned to the
                // renderers.
                RestoreOriginalMaterials(boat);
                CustomSkinSlots.Remove(boat);
                SkinStyleModes.Remove(boat);
                StripeSecondarySkinSlots.Remove(boat);
                try
                {
                    boat.ServerSetSkin(skinIndex);
                    return boat.CurSkin == skinIndex;
                }
                catch
                {
                    return false;
                }
            }

            Color color;
            byte baseGameSkin;
            float tintStrength;
            if (!GetCustomSkinProfile(skinIndex, out color, out baseGameSkin, out tintStrength))
            {
                return false;
            }

            // The profile lookup only validates the slot. The base skin it returns is replaced by
            // the one the current finish needs.
            baseGameSkin = GetStyleBaseGameSkin(boat);
            RestoreOriginalMaterials(boat);
            if (!SetNativeBaseSkin(boat, baseGameSkin))
            {
                return false;
            }

            CustomSkinSlots[boat] = skinIndex;
            if (!SkinStyleModes.ContainsKey(boat))
            {
                SkinStyleModes[boat] = FinishModeWood;
            }
            bool ok = RebuildCustomSkin(boat, skinIndex, true);
            if (!ok)
            {
                CustomSkinSlots.Remove(boat);
            }
            else
            {
                RememberLastCustomSelection(boat);
            }
            return ok;
        }

        internal static void UpdateRainbowSkins()
        {
        }

        /// <summary>
        /// Writes the colour into both base colour names and sets metallic 0.85 and smoothness 0.68
        /// for metallic, or 0 and 0.28 otherwise. Properties the shader lacks are skipped, and
        /// exceptions are swallowed.
        /// </summary>
        private static void ApplyRainbowColorToMaterial(Material material, Color rainbow, bool metallic)
        {
            if (material == null) return;

            try
            {
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", rainbow);
                if (material.HasProperty("_Color")) material.SetColor("_Color", rainbow);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic ? 0.85f : 0.0f);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", metallic ? 0.68f : 0.28f);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", metallic ? 0.68f : 0.28f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overrides colours per material slot through a MaterialPropertyBlock, so the shared
        /// material assets are left unchanged. Only prefixed materials are touched. Every Color
        /// property is set except names containing emission, emissive, glow, cook or burn, so
        /// lighting and cooking effects keep their values.
        /// </summary>
        private static void ApplyRainbowPropertyBlock(Renderer renderer, Material[] materials, Color rainbow)
        {
            if (renderer == null || materials == null)
            {
                return;
            }

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null || material.shader == null || string.IsNullOrWhiteSpace(material.name))
                {
                    continue;
                }
                if (!material.name.StartsWith(CustomMaterialPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // Starts from the slot's current block so other per-renderer overrides survive. If
                // reading it fails, the reused block is cleared instead of carrying the previous
                // slot's values.
                try { renderer.GetPropertyBlock(block, i); } catch { block.Clear(); }

                try
                {
                    block.SetColor("_BaseColor", rainbow);
                    block.SetColor("_Color", rainbow);
                }
                catch
                {
                }

                Shader shader = material.shader;
                int propertyCount;
                try { propertyCount = shader.GetPropertyCount(); } catch { propertyCount = 0; }

                for (int propertyIndex = 0; propertyIndex < propertyCount; propertyIndex++)
                {
                    ShaderPropertyType type;
                    string propertyName;
                    try
                    {
                        type = shader.GetPropertyType(propertyIndex);
                        if (type != ShaderPropertyType.Color) continue;
                        propertyName = shader.GetPropertyName(propertyIndex);
                    }
                    catch
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(propertyName)) continue;
                    string lowered = propertyName.ToLowerInvariant();
                    if (lowered.Contains("emission") || lowered.Contains("emissive") || lowered.Contains("glow") || lowered.Contains("cook"))
                    {
                        continue;
                    }
                    if (lowered.Contains("burn")) continue;

                    try { block.SetColor(propertyName, rainbow); } catch { }
                }

                try { renderer.SetPropertyBlock(block, i); } catch { }
                // The block object is reused across slots, so it is cleared after each write to
                // keep one slot's colours out of the next.
                block.Clear();
            }
        }

        internal static void EnsureSavedFinishMaterialState(Boat boat)
        {
            EnsureFinishMaterialState(boat);
        }


        /// <summary>
        /// Re-applies custom skins that the game has undone. It runs at most once per 0.2 s of
        /// unscaled time; at 60 frames per second that is about every twelfth call. Destroyed boats
        /// are pruned, and inactive boats are skipped until they are active again.
        /// </summary>
        internal static void UpdateCustomSkins()
        {
            if (CustomSkinSlots.Count == 0) return;
            if (Time.unscaledTime < _nextCustomRefresh) return;
            _nextCustomRefresh = Time.unscaledTime + 0.20f;

            List<Boat> stale = null;
            foreach (KeyValuePair<Boat, byte> pair in CustomSkinSlots)
            {
                Boat boat = pair.Key;
                // Destroyed boats are collected and removed after the loop, because the dictionary
                // cannot be modified while it is enumerated. Inactive boats keep their skin and are
                // checked again once active.
                if (boat == null || boat.gameObject == null)
                {
                    if (stale == null) stale = new List<Boat>();
                    stale.Add(boat);
                    continue;
                }
                // Inactive boats keep their entries and are checked on a later pass, once active
                // again.
                if (!boat.gameObject.activeInHierarchy) continue;

                Color color;
                byte baseGameSkin;
                float tintStrength;
                // A slot with no profile is skipped. It keeps its entry and is neither rebuilt nor
                // pruned.
                if (!GetCustomSkinProfile(pair.Value, out color, out baseGameSkin, out tintStrength))
                {
                    continue;
                }

                baseGameSkin = GetStyleBaseGameSkin(boat);
                // A CurSkin different from the style's base skin means something outside this
                // class changed the skin. The replaced materials are then restored and the base
                // skin is set again before rebuilding.
                bool skinResetByGame = boat.CurSkin != baseGameSkin;
                if (skinResetByGame)
                {
                    RestoreOriginalMaterials(boat);
                    SetNativeBaseSkin(boat, baseGameSkin);
                }

                // Rebuilds when the base skin was reset or when some hull renderer lacks a
                // prefixed material for the current slot and finish. Otherwise the existing clones
                // stay. The finish values are then rewritten on every pass.
                if (skinResetByGame || !HasForcedSkinMaterials(boat, pair.Value))
                {
                    RebuildCustomSkin(boat, pair.Value, false);
                }
                EnsureFinishMaterialState(boat);
            }

            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    Boat boat = stale[i];
                    CustomSkinSlots.Remove(boat);
                    SkinStyleModes.Remove(boat);
                    StripeSecondarySkinSlots.Remove(boat);
                    ScreenshotPaletteHullColors.Remove(boat);
                    ScreenshotPaletteStripeSecondaryColors.Remove(boat);
                    ScreenshotPaletteDualFadeSecondaryColors.Remove(boat);
                    ScreenshotPaletteStripeAppliedColors.Remove(boat);
                    ScreenshotPaletteStripeAppliedStyles.Remove(boat);
                    ScreenshotPaletteHullAppliedColors.Remove(boat);
                    ScreenshotPaletteHullAppliedStyles.Remove(boat);
                    // A destroyed boat's renderers are gone, so only its record of originals is
                    // dropped.
                    OriginalMaterials.Remove(boat);
                }
            }
        }

        /// <summary>
        /// Puts the boat's own materials back and forgets its slot, finish and secondary. Palette
        /// colours and the remembered last selection stay. Nothing calls ServerSetSkin here, so the
        /// boat keeps whatever native skin it is on.
        /// </summary>
        internal static void ClearForBoat(Boat boat)
        {
            if (boat == null) return;
            RestoreOriginalMaterials(boat);
            CustomSkinSlots.Remove(boat);
            SkinStyleModes.Remove(boat);
            StripeSecondarySkinSlots.Remove(boat);
            OriginalMaterials.Remove(boat);
        }

        /// <summary>
        /// Maps a custom slot to its colour and tint strength. baseGameSkin is always returned as
        /// 0; callers that need a base skin take it from GetStyleBaseGameSkin. Tint strength is
        /// 0.90 unless a case raises it, up to 0.94 for Black and Graphite. Slots 0–13 and values
        /// above 83 return false with white.
        /// </summary>
        private static bool GetCustomSkinProfile(
            byte skinIndex,
            out Color color,
            out byte baseGameSkin,
            out float tintStrength)
        {
            color = Color.white;
            baseGameSkin = 0;
            tintStrength = 0.90f;

            switch (skinIndex)
            {
                case RedSkinIndex: color = new Color(0.800f, 0.100f, 0.100f, 1.00f); break;       // clear red
                case BlueSkinIndex: color = new Color(0.100f, 0.280f, 0.800f, 1.00f); break;      // clear blue
                case GreenSkinIndex: color = new Color(0.100f, 0.550f, 0.180f, 1.00f); break;     // clear green
                case YellowSkinIndex: color = new Color(0.920f, 0.780f, 0.100f, 1.00f); break;    // clear yellow
                case OrangeSkinIndex: color = new Color(0.950f, 0.420f, 0.080f, 1.00f); break;    // clear orange
                case PurpleSkinIndex: color = new Color(0.450f, 0.160f, 0.620f, 1.00f); break;    // clear purple
                case PinkSkinIndex: color = new Color(0.920f, 0.420f, 0.620f, 1.00f); break;      // clear pink
                case BrownSkinIndex: color = new Color(0.400f, 0.240f, 0.120f, 1.00f); break;     // clear brown
                case BlackSkinIndex: color = new Color(0.010f, 0.010f, 0.015f, 1.00f); tintStrength = 0.94f; break;    // near-black
                case WhiteSkinIndex: color = new Color(1.000f, 1.000f, 1.000f, 1.00f); tintStrength = 0.90f; break;    // white
                case GraySkinIndex: color = new Color(0.480f, 0.500f, 0.520f, 1.00f); break;      // clear gray
                case CyanSkinIndex: color = new Color(0.100f, 0.780f, 0.820f, 1.00f); break;      // clear cyan
                case MagentaSkinIndex: color = new Color(0.820f, 0.100f, 0.650f, 1.00f); break;  // clear magenta
                case TealSkinIndex: color = new Color(0.060f, 0.480f, 0.460f, 1.00f); break;      // clear teal
                case NavySkinIndex: color = new Color(0.050f, 0.100f, 0.280f, 1.00f); tintStrength = 0.90f; break;    // clear navy
                case MaroonSkinIndex: color = new Color(0.360f, 0.060f, 0.100f, 1.00f); tintStrength = 0.90f; break;   // clear maroon

                case BeigeSkinIndex: color = new Color(0.780f, 0.700f, 0.560f, 1.00f); break;     // clear beige
                case GoldSkinIndex: color = new Color(0.840f, 0.620f, 0.120f, 1.00f); break;      // gold
                case SilverSkinIndex: color = new Color(0.660f, 0.680f, 0.720f, 1.00f); break;    // silver gray
                case CoralSkinIndex: color = new Color(0.900f, 0.380f, 0.300f, 1.00f); break;     // coral red
                case TurquoiseSkinIndex: color = new Color(0.140f, 0.700f, 0.660f, 1.00f); break; // turquoise
                case LavenderSkinIndex: color = new Color(0.680f, 0.580f, 0.820f, 1.00f); break;  // lavender
                case IndigoSkinIndex: color = new Color(0.220f, 0.160f, 0.560f, 1.00f); tintStrength = 0.90f; break; // indigo
                case VioletSkinIndex: color = new Color(0.550f, 0.280f, 0.780f, 1.00f); break;    // violet
                case MintSkinIndex: color = new Color(0.500f, 0.820f, 0.640f, 1.00f); break;      // mint green
                case PeachSkinIndex: color = new Color(0.920f, 0.640f, 0.460f, 1.00f); break;     // peach
                case CrimsonSkinIndex: color = new Color(0.620f, 0.060f, 0.140f, 1.00f); tintStrength = 0.90f; break; // crimson
                case ScarletSkinIndex: color = new Color(0.780f, 0.080f, 0.080f, 1.00f); tintStrength = 0.90f; break; // scarlet
                case BurgundySkinIndex: color = new Color(0.340f, 0.050f, 0.120f, 1.00f); tintStrength = 0.90f; break; // burgundy
                case OliveSkinIndex: color = new Color(0.380f, 0.400f, 0.100f, 1.00f); break;     // olive
                case LimeSkinIndex: color = new Color(0.460f, 0.820f, 0.120f, 1.00f); break;      // lime green
                case AquaSkinIndex: color = new Color(0.120f, 0.720f, 0.720f, 1.00f); break;      // aqua
                case AmberSkinIndex: color = new Color(0.900f, 0.580f, 0.060f, 1.00f); break;     // amber
                case IvorySkinIndex: color = new Color(0.900f, 0.880f, 0.740f, 1.00f); tintStrength = 0.90f; break; // ivory
                case KhakiSkinIndex: color = new Color(0.620f, 0.580f, 0.340f, 1.00f); break;     // khaki
                case PlumSkinIndex: color = new Color(0.420f, 0.160f, 0.380f, 1.00f); tintStrength = 0.90f; break; // plum
                case RoseSkinIndex: color = new Color(0.820f, 0.340f, 0.480f, 1.00f); break;      // rose
                case RubySkinIndex: color = new Color(0.620f, 0.050f, 0.180f, 1.00f); tintStrength = 0.90f; break; // ruby
                case EmeraldSkinIndex: color = new Color(0.040f, 0.480f, 0.260f, 1.00f); tintStrength = 0.90f; break; // emerald
                case SapphireSkinIndex: color = new Color(0.060f, 0.240f, 0.620f, 1.00f); tintStrength = 0.90f; break; // sapphire
                case MustardSkinIndex: color = new Color(0.700f, 0.560f, 0.100f, 1.00f); break;   // mustard
                case CharcoalSkinIndex: color = new Color(0.180f, 0.200f, 0.220f, 1.00f); tintStrength = 0.90f; break; // charcoal
                case TanSkinIndex: color = new Color(0.640f, 0.460f, 0.300f, 1.00f); break;       // tan
                case CopperSkinIndex: color = new Color(0.660f, 0.320f, 0.160f, 1.00f); break;    // copper
                case BronzeSkinIndex: color = new Color(0.520f, 0.380f, 0.180f, 1.00f); break;    // bronze

                // Additional accent colours.
                case LilacSkinIndex: color = new Color(0.720f, 0.580f, 0.820f, 1.00f); break;      // lilac
                case PeriwinkleSkinIndex: color = new Color(0.520f, 0.600f, 0.880f, 1.00f); break; // periwinkle
                case FuchsiaSkinIndex: color = new Color(0.880f, 0.120f, 0.620f, 1.00f); break;   // fuchsia
                case SlateSkinIndex: color = new Color(0.320f, 0.380f, 0.460f, 1.00f); break;     // slate
                case MochaSkinIndex: color = new Color(0.380f, 0.260f, 0.200f, 1.00f); break;     // mocha brown
                case SkyBlueSkinIndex: color = new Color(0.300f, 0.660f, 0.950f, 1.00f); break;   // sky blue
                case DeepSeaSkinIndex: color = new Color(0.020f, 0.200f, 0.340f, 1.00f); tintStrength = 0.92f; break; // deep sea
                case IceBlueSkinIndex: color = new Color(0.660f, 0.880f, 0.960f, 1.00f); break;   // ice blue
                case SeafoamSkinIndex: color = new Color(0.380f, 0.820f, 0.720f, 1.00f); break;   // seafoam
                case ForestSkinIndex: color = new Color(0.050f, 0.300f, 0.120f, 1.00f); tintStrength = 0.92f; break; // forest green
                case MossSkinIndex: color = new Color(0.340f, 0.460f, 0.180f, 1.00f); break;      // moss
                case NeonGreenSkinIndex: color = new Color(0.240f, 1.000f, 0.080f, 1.00f); break; // neon green
                case LemonSkinIndex: color = new Color(1.000f, 0.900f, 0.180f, 1.00f); break;     // lemon
                case TangerineSkinIndex: color = new Color(1.000f, 0.340f, 0.040f, 1.00f); break; // tangerine
                case RustSkinIndex: color = new Color(0.580f, 0.200f, 0.080f, 1.00f); tintStrength = 0.92f; break; // rust
                case WineSkinIndex: color = new Color(0.280f, 0.030f, 0.100f, 1.00f); tintStrength = 0.93f; break; // deep wine red
                case HotPinkSkinIndex: color = new Color(1.000f, 0.120f, 0.520f, 1.00f); break;   // hot pink
                case OrchidSkinIndex: color = new Color(0.740f, 0.340f, 0.780f, 1.00f); break;    // orchid
                case RoyalPurpleSkinIndex: color = new Color(0.280f, 0.080f, 0.520f, 1.00f); tintStrength = 0.92f; break; // royal purple
                case ElectricBlueSkinIndex: color = new Color(0.020f, 0.380f, 1.000f, 1.00f); break; // electric blue
                case SteelBlueSkinIndex: color = new Color(0.260f, 0.420f, 0.560f, 1.00f); break; // steel blue
                case GraphiteSkinIndex: color = new Color(0.100f, 0.120f, 0.140f, 1.00f); tintStrength = 0.94f; break; // graphite
                case CreamSkinIndex: color = new Color(0.960f, 0.900f, 0.720f, 1.00f); break;     // cream
                case SandSkinIndex: color = new Color(0.760f, 0.620f, 0.420f, 1.00f); break;      // sand
                case ChocolateSkinIndex: color = new Color(0.240f, 0.100f, 0.050f, 1.00f); tintStrength = 0.93f; break; // chocolate brown

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Lets other classes read a slot's colour and tint strength. It returns false outside
        /// 14–83, like the private lookup.
        /// </summary>
        internal static bool TryGetCustomSkinProfileForExternalMaterial(
            byte skinIndex,
            out Color color,
            out byte baseGameSkin,
            out float tintStrength)
        {
            return GetCustomSkinProfile(skinIndex, out color, out baseGameSkin, out tintStrength);
        }


        /// <summary>
        /// Builds the tinted control material and then applies the generic metallic values: 0.82
        /// for properties named like metal, 0.58 for smooth or gloss, and 0.28 for rough. The
        /// controlTemplate argument is not read.
        /// </summary>
        internal static Material CreateMetallicMotorMaterial(
            Material source,
            Material controlTemplate,
            byte skinIndex,
            int rendererIndex,
            int materialIndex)
        {
            Material result = CreateSolidControlMaterial(source, skinIndex, rendererIndex, materialIndex);
            if (result == null)
                return null;

            ApplyFinishProperties(result, true);
            return result;
        }

        /// <summary>
        /// Builds one motor or control material for a finish. Holographic and Steering Wheel Glass
        /// get standalone materials. All other modes start from a tinted clone; Camo Metallic
        /// clones controlTemplate when one is given. Pearlescent and LED Grid then replace that
        /// clone with a generated material when they can. Returns null if the tinted clone cannot
        /// be built.
        /// </summary>
        internal static Material CreateMotorFinishMaterial(
            Material source,
            Material controlTemplate,
            byte skinIndex,
            byte finishMode,
            int rendererIndex,
            int materialIndex)
        {
            // Holographic builds a reel neon material from the source texture, not the spectrum
            // texture of CreateHolographicMaterial. Without a forced colour, a slot with no
            // profile is tinted white.
            if (finishMode == FinishModeHolographic)
            {
                Color neonTint;
                if (_hasForcedScreenshotColor)
                {
                    neonTint = _forcedScreenshotColor;
                }
                else
                {
                    byte neonBaseSkin;
                    float neonStrength;
                    if (!GetCustomSkinProfile(skinIndex, out neonTint, out neonBaseSkin, out neonStrength))
                        neonTint = Color.white;
                }
                return CreateReelNeonMaterial(source, neonTint, skinIndex, rendererIndex, materialIndex);
            }

            if (finishMode == FinishModeSteeringWheelGlass)
            {
                Color wheelTint;
                if (_hasForcedScreenshotColor)
                {
                    wheelTint = _forcedScreenshotColor;
                }
                else
                {
                    byte wheelBaseSkin;
                    float wheelStrength;
                    // Unlike the holographic branch, a slot with no profile returns null here
                    // instead of falling back to white.
                    if (!GetCustomSkinProfile(skinIndex, out wheelTint, out wheelBaseSkin, out wheelStrength))
                        return null;
                }
                if (!_hasForcedScreenshotColor && skinIndex == WhiteSkinIndex)
                {
                    // Slot 23: use a flat mid grey so the glass does not wash out.
                    wheelTint = new Color(0.42f, 0.42f, 0.42f, 1f);
                }
                return CreateSteeringWheelGlassMaterialWithColor(source, wheelTint, rendererIndex, materialIndex);
            }

            Material painted = finishMode == FinishModeCamoMetallic &&
                               controlTemplate != null ? controlTemplate : source;

            Material result = CreateSolidControlMaterial(painted, skinIndex, rendererIndex, materialIndex);
            if (result == null)
                return null;

            switch (finishMode)
            {
                // Wood keeps the native metallic and smoothness values of the cloned material.
                // Only its colours have changed.
                case FinishModeWood:
                    // Native Wood look: leave metallic/smoothness untouched.
                    break;
                case FinishModeMetallic:
                    ApplyFinishProperties(result, true);
                    break;
                // Camo first receives the generic metallic values, then the Chrome values
                // (metallic 1.0, smoothness 0.95) on top. This also resets the surface to opaque
                // with the shader's default queue.
                case FinishModeCamo:
                    ApplyFinishProperties(result, true);
                    ApplyMaterialStyleProperties(result, FinishModeChrome);
                    break;
                case FinishModeBrushedMetal:
                    ApplyFinishProperties(result, true);
                    ApplyMaterialStyleProperties(result, FinishModeBrushedMetal);
                    break;
                case FinishModeCookedSteak:
                    ApplyCookedFinishProperties(result);
                    break;
                case FinishModePearlescent:
                    Color pearlPrimary;
                    if (_hasForcedScreenshotColor)
                    {
                        pearlPrimary = _forcedScreenshotColor;
                    }
                    else
                    {
                        byte pearlSkin;
                        float pearlStrength;
                        if (!GetCustomSkinProfile(skinIndex, out pearlPrimary, out pearlSkin, out pearlStrength))
                            pearlPrimary = Color.white;
                    }

                    // Without a forced secondary, the secondary is the primary lightened 45%
                    // toward white. For example, red (0.8, 0.1, 0.1) gives (0.89, 0.505, 0.505).
                    Color secondaryPearly = _hasForcedPearlescentSecondaryColor
                        ? _forcedPearlescentSecondaryColor
                        : Color.Lerp(pearlPrimary, Color.white, 0.45f);

                    Material pearlMat = CreatePearlescentMaterial(
                        source, pearlPrimary, secondaryPearly, skinIndex,
                        rendererIndex, materialIndex);
                    // The generated pearlescent material replaces the tinted clone, which is
                    // destroyed. Only if generation fails does the clone stay, with pearlescent
                    // colours written onto it instead.
                    if (pearlMat != null)
                    {
                        try { UnityEngine.Object.Destroy(result); } catch { }
                        return pearlMat;
                    }
                    ApplyPearlescentProperties(result, pearlPrimary, secondaryPearly);
                    break;
                case FinishModeLedGrid:
                    Color ledTint;
                    if (_hasForcedScreenshotColor)
                    {
                        ledTint = _forcedScreenshotColor;
                    }
                    else
                    {
                        byte ledSkin;
                        float ledStrength;
                        if (!GetCustomSkinProfile(skinIndex, out ledTint, out ledSkin, out ledStrength))
                            ledTint = Color.white;
                    }
                    // As with Pearlescent, a successful LED grid material replaces the clone. On
                    // failure the plain tinted clone is returned with no LED styling.
                    Material ledMat = CreateLedGridMaterial(source, ledTint, skinIndex, rendererIndex, materialIndex);
                    if (ledMat != null)
                    {
                        try
                        {
                            UnityEngine.Object.Destroy(result);
                        }
                        catch
                        {
                        }
                        return ledMat;
                    }
                    break;
                case FinishModeCamoMetallic:
                    break;
                case FinishModeSteeringWheelGlass:
                    break;
                case FinishModeHolographic:
                    break;
            }

            return result;
        }



        /// <summary>
        /// Builds a 256×32 rainbow strip in which each row shifts the hue a little further. Row y
        /// adds y/32 × 0.12 to the hue, so row 16 starts 0.06 along the wheel. Hue wraps with
        /// Mathf.Repeat, which keeps the strip seamless under Repeat wrapping.
        /// </summary>
        private static Texture2D GetHolographicSpectrumTexture()
        {
            if (_holographicSpectrumTexture != null) return _holographicSpectrumTexture;

            Texture2D texture = new Texture2D(256, 32, TextureFormat.RGBA32, false);
            texture.name = "Syrolor Holographic Spectrum";
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;

            Color32[] pixels = new Color32[256 * 32];
            for (int y = 0; y < 32; y++)
            {
                float bandShift = y / 32f * 0.12f;
                for (int x = 0; x < 256; x++)
                {
                    float u = Mathf.Repeat((x / 255f) + bandShift, 1.0f);

                    // High-saturation rainbow.
                    Color color = Color.HSVToRGB(u, 0.82f, 1.0f);
                    color.a = 1.0f;
                    pixels[y * 256 + x] = color;
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            _holographicSpectrumTexture = texture;
            return texture;
        }

        /// <summary>
        /// Builds an opaque, emissive material that shows the spectrum texture. It tries Standard,
        /// then URP Lit, then the source's own shader, and returns null for a null source or on an
        /// exception.
        /// </summary>
        internal static Material CreateHolographicMaterial(Material source, Color tint, byte skinIndex, int rendererIndex, int materialIndex)
        {
            if (source == null) return null;
            tint.a = 1.0f;

            Material material = null;
            try
            {
                // Prefer Standard, then URP Lit, then the source shader.
                Shader shader = Shader.Find("Standard");
                if (shader == null || !shader.isSupported)
                {
                    shader = Shader.Find("Universal Render Pipeline/Lit");
                }
                if (shader == null || !shader.isSupported)
                {
                    shader = source.shader;
                }

                material = new Material(shader);
                material.name = "Syrolor Holographic " + skinIndex + " R" + rendererIndex + " M" + materialIndex;

                Texture2D rainbow = GetHolographicSpectrumTexture();
                SetTextureIfPresent(material, "_MainTex", rainbow);
                SetTextureIfPresent(material, "_BaseMap", rainbow);

                // Lift the colour slightly toward white so it does not print black,
                // but keep the pixel alpha at 1 so the material stays fully opaque.
                Color diffuseTint = Color.Lerp(Color.white, tint, 0.58f);
                diffuseTint.a = 1.0f;
                SetColorIfPresent(material, "_Color", diffuseTint);
                SetColorIfPresent(material, "_BaseColor", diffuseTint);

                // Emissive look; the material stays opaque.
                Color emission = Color.Lerp(tint, Color.white, 0.35f) * 1.12f;
                emission.a = 1.0f;
                SetColorIfPresent(material, "_EmissionColor", emission);
                SetFloatIfPresent(material, "_Metallic", 0.62f);
                SetFloatIfPresent(material, "_Smoothness", 0.94f);
                SetFloatIfPresent(material, "_Glossiness", 0.94f);
                SetFloatIfPresent(material, "_ClearCoatMask", 1.0f);
                SetFloatIfPresent(material, "_ClearCoatSmoothness", 1.0f);

                // An X scale of 2.2 repeats the spectrum a little over twice across each UV width.
                // Queue 2000 is the Geometry queue, which matches the opaque setup.
                try
                {
                    if (material.HasProperty("_MainTex")) material.SetTextureScale("_MainTex", new Vector2(2.2f, 1f));
                    if (material.HasProperty("_BaseMap")) material.SetTextureScale("_BaseMap", new Vector2(2.2f, 1f));
                    material.EnableKeyword("_EMISSION");
                    material.renderQueue = 2000;
                }
                catch
                {
                }

                return material;
            }
            catch
            {
                if (material != null)
                {
                    try { UnityEngine.Object.Destroy(material); }
                    catch { }
                }
                return null;
            }
        }

        private static Texture2D GetPearlescentTexture(Color primary, Color secondary)
        {
            // Converting to Color32 clamps each channel to 0..1 and rounds it to a byte, so values
            // above 1, such as HDR colours, produce the same key as 1.0.
            Color32 a = primary;
            Color32 b = secondary;
            // The cache key packs the primary channels high and the secondary channels low, six
            // bytes in 48 bits. Colours are quantized to bytes first, so near-equal floats share
            // one texture.
            ulong key = ((ulong)a.r << 40) | ((ulong)a.g << 32) | ((ulong)a.b << 24) | ((ulong)b.r << 16) | ((ulong)b.g << 8) | b.b;

            Texture2D cached;
            if (PearlescentTextureCache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            const int TextureSize = 64;
            Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false);
            texture.name = "Syrolor Pearlescent " + a.r.ToString("X2") + a.g.ToString("X2") + a.b.ToString("X2") +
                           "-" + b.r.ToString("X2") + b.g.ToString("X2") + b.b.ToString("X2");
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;

            Color32[] pixels = new Color32[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    // The sine runs about 5.3 cycles across U and 3.7 cycles across V, giving
                    // diagonal bands that do not line up exactly with the 64-pixel tile edge.
                    float u = x / (float)TextureSize;
                    float v = y / (float)TextureSize;

                    // Smooth sinusoidal interference, sharpened so the secondary
                    // colour lands on thin bands.
                    float wave = 0.5f + 0.5f * Mathf.Sin((u * 5.3f + v * 3.7f) * Mathf.PI * 2f);
                    // Raising the wave to the power 4.2 narrows its peaks. A mid value of 0.5
                    // drops to about 0.054, while 1.0 stays 1.0, so only thin bands approach the
                    // secondary.
                    wave = Mathf.Pow(wave, 4.2f);

                    // Blend between a small floor and a partial peak so every pixel
                    // keeps some of the primary colour.
                    float blend = 0.08f + wave * 0.42f;

                    Color color = Color.Lerp(primary, secondary, blend);
                    color.a = 1.0f;
                    pixels[y * TextureSize + x] = color;
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            PearlescentTextureCache[key] = texture;
            return texture;
        }

        /// <summary>
        /// Builds an opaque material that shows the pearlescent texture, with white base colours so
        /// the texture's colours pass through unchanged. It tries the specular Standard shader
        /// first, then Standard, URP Lit and finally the source's shader. Returns null for a null
        /// source or on an exception.
        /// </summary>
        internal static Material CreatePearlescentMaterial(
            Material source,
            Color primary,
            Color secondary,
            byte skinIndex,
            int rendererIndex,
            int materialIndex)
        {
            if (source == null) return null;
            primary.a = 1.0f;
            secondary.a = 1.0f;

            Material material = null;
            try
            {
                // Prefer the specular Standard setup, then Standard, URP Lit and the source shader.
                Shader shader = Shader.Find("Standard (Specular setup)");
                if (shader == null || !shader.isSupported)
                {
                    shader = Shader.Find("Standard");
                }
                if (shader == null || !shader.isSupported)
                {
                    shader = Shader.Find("Universal Render Pipeline/Lit");
                }
                if (shader == null || !shader.isSupported)
                {
                    shader = source.shader;
                }

                material = new Material(shader);
                material.name = "Syrolor Pearlescent " + skinIndex + " R" + rendererIndex + " M" + materialIndex;

                Texture2D pearl = GetPearlescentTexture(primary, secondary);
                SetTextureIfPresent(material, "_BaseMap", pearl);
                SetTextureIfPresent(material, "_MainTex", pearl);

                SetColorIfPresent(material, "_Color", Color.white);
                SetColorIfPresent(material, "_BaseColor", Color.white);

                // The secondary colour drives a broad specular sheen instead of emission.
                Color specularColor = Color.Lerp(Color.white, secondary, 0.55f);
                specularColor.a = 1.0f;

                SetColorIfPresent(material, "_SpecColor", specularColor);
                SetColorIfPresent(material, "_SpecularColor", specularColor);
                SetColorIfPresent(material, "_CoatColor", specularColor);
                SetColorIfPresent(material, "_ClearCoatColor", specularColor);
                SetColorIfPresent(material, "_FresnelColor", specularColor);
                SetColorIfPresent(material, "_RimColor", specularColor);
                SetColorIfPresent(material, "_EmissionColor", Color.black);

                // Low metallic with a high-gloss specular response.
                SetFloatIfPresent(material, "_Metallic", 0.18f);
                SetFloatIfPresent(material, "_Glossiness", 0.96f);
                SetFloatIfPresent(material, "_Smoothness", 0.96f);
                SetFloatIfPresent(material, "_ClearCoatMask", 1.0f);
                SetFloatIfPresent(material, "_ClearCoatSmoothness", 1.0f);

                try
                {
                    material.EnableKeyword("_SPECGLOSSMAP");
                    material.DisableKeyword("_EMISSION");
                    if (material.HasProperty("_MainTex")) material.SetTextureScale("_MainTex", new Vector2(1.7f, 1.7f));
                    if (material.HasProperty("_BaseMap")) material.SetTextureScale("_BaseMap", new Vector2(1.7f, 1.7f));
                    material.renderQueue = 2000;
                }
                catch
                {
                }

                return material;
            }
            catch
            {
                if (material != null)
                {
                    try { UnityEngine.Object.Destroy(material); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Used when CreatePearlescentMaterial fails. It writes the primary as the base colour onto
        /// the existing material, with a weaker 35% pull toward the secondary for the specular
        /// colours and no texture change.
        /// </summary>
        private static void ApplyPearlescentProperties(Material material, Color primary, Color secondary)
        {
            if (material == null) return;
            primary.a = 1.0f;
            secondary.a = 1.0f;
            SetColorIfPresent(material, "_Color", primary);
            SetColorIfPresent(material, "_BaseColor", primary);

            Color specularColor = Color.Lerp(Color.white, secondary, 0.35f);
            specularColor.a = 1.0f;
            SetColorIfPresent(material, "_SpecColor", specularColor);
            SetColorIfPresent(material, "_SpecularColor", specularColor);
            SetColorIfPresent(material, "_FresnelColor", specularColor);
            SetColorIfPresent(material, "_RimColor", specularColor);
            SetColorIfPresent(material, "_EmissionColor", Color.black);

            // Low metallic with a high-gloss specular response.
            SetFloatIfPresent(material, "_Metallic", 0.18f);
            SetFloatIfPresent(material, "_Smoothness", 0.96f);
            SetFloatIfPresent(material, "_Glossiness", 0.96f);
        }

        /// <summary>
        /// Builds a 32×32 tile with lines every 8 pixels, so columns and rows 0, 8, 16 and 24, plus
        /// a dot at each cell centre (4, 4). Point filtering keeps the pixels hard-edged.
        /// </summary>
        private static Texture2D GetLedGridTexture(Color color)
        {
            Color32 c = color;
            int key = (c.r << 16) | (c.g << 8) | c.b;
            Texture2D cached;
            if (LedGridTextureCache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            const int size = 32;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "Syrolor LED Grid #" + c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Point;

            Color background = Color.Lerp(Color.black, color, 0.10f);
            // Multiplying by 2.4 pushes bright channels past 1, and the Color32 conversion then
            // clamps them. Red (0.8, 0.1, 0.1) gives line bytes of about (255, 61, 61) and a
            // background of 10%, about (20, 3, 3).
            Color gridLine = color * 2.4f;
            gridLine.a = 1.0f;

            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool line = (x % 8 == 0) || (y % 8 == 0);
                    bool node = (x % 8 == 4) && (y % 8 == 4);
                    pixels[y * size + x] = (line || node) ? (Color32)gridLine : (Color32)background;
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            LedGridTextureCache[key] = texture;
            return texture;
        }

        /// <summary>
        /// The same grid layout, but with both colours taken directly from the caller and no
        /// brightening. The key packs grid RGB into the high 24 bits and background RGB into the
        /// low 24 bits.
        /// </summary>
        private static Texture2D GetDualLedGridTexture(Color gridColor, Color backgroundColor)
        {
            Color32 gridKey = gridColor;
            Color32 backgroundKey = backgroundColor;
            ulong key =
                ((ulong)gridKey.r << 40) |
                ((ulong)gridKey.g << 32) |
                ((ulong)gridKey.b << 24) |
                ((ulong)backgroundKey.r << 16) |
                ((ulong)backgroundKey.g << 8) |
                backgroundKey.b;

            Texture2D cached;
            if (DualLedGridTextureCache.TryGetValue(key, out cached) && cached != null)
                return cached;

            const int size = 32;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "Syrolor Dual LED Grid " +
                           gridKey.r.ToString("X2") + gridKey.g.ToString("X2") + gridKey.b.ToString("X2") +
                           "-" + backgroundKey.r.ToString("X2") + backgroundKey.g.ToString("X2") + backgroundKey.b.ToString("X2");
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Point;

            // No emission, just a crisp texture with palette-selected colours and
            // an 8px LED grid layout.
            gridColor.a = 1.0f;
            backgroundColor.a = 1.0f;

            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool gridLine = (x % 8 == 0) || (y % 8 == 0);
                    bool node = (x % 8 == 4) && (y % 8 == 4);
                    pixels[y * size + x] = (gridLine || node) ? (Color32)gridColor : (Color32)backgroundColor;
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            DualLedGridTextureCache[key] = texture;
            return texture;
        }

        /// <summary>
        /// Builds an opaque, non-emissive material that shows the two-colour grid. Metallic true
        /// gives metallic 0.75 and smoothness 0.35; otherwise 0 and 0.20. Returns null for a null
        /// source or on an exception.
        /// </summary>
        internal static Material CreateDualLedGridMaterial(
            Material source,
            Color gridColor,
            Color backgroundColor,
            byte skinIndex,
            int rendererIndex,
            int materialIndex,
            bool metallic = false)
        {
            if (source == null) return null;

            Material material = null;
            try
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null || !shader.isSupported)
                {
                    shader = Shader.Find("Standard");
                }
                if (shader == null || !shader.isSupported)
                {
                    shader = source.shader;
                }

                material = new Material(shader);
                material.name = "Syrolor Dual LED Grid " + (metallic ? "Metallic" : "Matte") + " " + skinIndex + " R" + rendererIndex + " M" + materialIndex;

                Texture2D grid = GetDualLedGridTexture(gridColor, backgroundColor);
                SetTextureIfPresent(material, "_BaseMap", grid);
                SetTextureIfPresent(material, "_MainTex", grid);
                // SetTextureIfPresent returns early for a null value, so this call leaves any
                // emission map as it is. The emission colour and intensities below are zeroed
                // instead.
                SetTextureIfPresent(material, "_EmissionMap", null);
                SetColorIfPresent(material, "_BaseColor", Color.white);
                SetColorIfPresent(material, "_Color", Color.white);
                SetColorIfPresent(material, "_EmissionColor", Color.black);
                SetFloatIfPresent(material, "_Metallic", metallic ? 0.75f : 0f);
                SetFloatIfPresent(material, "_Smoothness", metallic ? 0.35f : 0.20f);
                SetFloatIfPresent(material, "_Glossiness", metallic ? 0.35f : 0.20f);
                SetColorIfPresent(material, "_EmissiveColor", Color.black);
                SetFloatIfPresent(material, "_EmissionIntensity", 0f);
                SetFloatIfPresent(material, "_EmissiveIntensity", 0f);
                SetFloatIfPresent(material, "_EmissionStrength", 0f);
                SetFloatIfPresent(material, "_EmissionEnabled", 0f);
                material.DisableKeyword("_EMISSION_ON");

                try
                {
                    material.DisableKeyword("_EMISSION");
                    material.renderQueue = 2000;
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                }
                catch
                {
                }

                return material;
            }
            catch
            {
                if (material != null)
                {
                    try { UnityEngine.Object.Destroy(material); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// The LED look comes mostly from emission. The grid texture is also the emission map, and
        /// the emission colour is the tint × 2.2, while the base colour is only 12% of the tint.
        /// Returns null for a null source or on an exception.
        /// </summary>
        internal static Material CreateLedGridMaterial(Material source, Color color, byte skinIndex, int rendererIndex, int materialIndex)
        {
            if (source == null) return null;

            Material material = null;
            try
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null || !shader.isSupported)
                {
                    shader = Shader.Find("Standard");
                }
                if (shader == null || !shader.isSupported)
                {
                    shader = source.shader;
                }

                material = new Material(shader);
                material.name = "Syrolor LED Grid " + skinIndex + " R" + rendererIndex + " M" + materialIndex;

                Texture2D grid = GetLedGridTexture(color);
                SetTextureIfPresent(material, "_BaseMap", grid);
                SetTextureIfPresent(material, "_MainTex", grid);
                SetTextureIfPresent(material, "_EmissionMap", grid);

                Color background = Color.Lerp(Color.black, color, 0.12f);
                background.a = 1.0f;
                // A material colour is not clamped, so red at 0.8 gives an HDR emission channel of
                // 1.76, which lets bloom pick the lines up where it is enabled.
                Color emission = color * 2.2f;
                emission.a = 1.0f;
                SetColorIfPresent(material, "_BaseColor", background);
                SetColorIfPresent(material, "_Color", background);
                SetColorIfPresent(material, "_EmissionColor", emission);
                SetFloatIfPresent(material, "_Metallic", 0.18f);
                SetFloatIfPresent(material, "_Smoothness", 0.72f);
                SetFloatIfPresent(material, "_Glossiness", 0.72f);

                try
                {
                    material.EnableKeyword("_EMISSION");
                    material.renderQueue = 2000;
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                catch
                {
                }

                return material;
            }
            catch
            {
                if (material != null)
                {
                    try { UnityEngine.Object.Destroy(material); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Looks for a loaded material named SlotMachineBackground, or one using the shader of that
        /// name, compared case-insensitively. A hit is cached for later calls. Between failed
        /// searches it returns null for two seconds of unscaled time, because each search scans
        /// every loaded material.
        /// </summary>
        private static Material FindReelNeonTemplate()
        {
            if (_reelNeonTemplate != null) return _reelNeonTemplate;
            if (Time.unscaledTime < _nextReelNeonTemplateSearch) return null;
            _nextReelNeonTemplateSearch = Time.unscaledTime + 2.0f;

            try
            {
                Material[] allMaterials = Resources.FindObjectsOfTypeAll<Material>();
                if (allMaterials != null)
                {
                    for (int i = 0; i < allMaterials.Length; i++)
                    {
                        Material m = allMaterials[i];
                        if (m == null) continue;
                        string name = m.name ?? string.Empty;
                        string shaderName = m.shader != null ? (m.shader.name ?? string.Empty) : string.Empty;
                        if (string.Equals(name, "SlotMachineBackground", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(shaderName, "Shader Graphs/SlotMachineBackground", StringComparison.OrdinalIgnoreCase))
                        {
                            _reelNeonTemplate = m;
                            return m;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Builds an opaque, strongly emissive material. The source's base texture is kept and the
        /// colour is driven through the base and emission colours. The shader falls back from URP
        /// Lit to HDRP Lit, Standard and finally the source's shader.
        /// </summary>
        private static Material CreateReelNeonMaterial(Material source, Color color, byte skinIndex, int rendererIndex, int materialIndex)
        {
            if (source == null) return null;

            // Keep the exact source texture assignments and drive colour through
            // the base colour and emission only.
            color.a = 1.0f;
            Material material = null;
            try
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null || !shader.isSupported)
                {
                    shader = Shader.Find("HDRP/Lit");
                }
                if (shader == null || !shader.isSupported)
                {
                    shader = Shader.Find("Standard");
                }
                if (shader == null || !shader.isSupported)
                {
                    shader = source.shader;
                }

                material = new Material(shader);
                material.name = "Syrolor Reel Neon Material " + skinIndex + " R" + rendererIndex + " M" + materialIndex;

                Texture sourceTexture = null;
                try
                {
                    if (source.HasProperty("_BaseMap")) sourceTexture = source.GetTexture("_BaseMap");
                    if (sourceTexture == null && source.HasProperty("_MainTex")) sourceTexture = source.GetTexture("_MainTex");
                }
                catch { sourceTexture = null; }

                if (sourceTexture != null)
                {
                    try
                    {
                        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", sourceTexture);
                        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", sourceTexture);
                    }
                    catch { }
                }

                SetColorIfPresent(material, "_BaseColor", color);
                SetColorIfPresent(material, "_Color", color);
                // A factor of 3.25 puts most channels well above 1. Red (0.8, 0.1, 0.1) gives
                // (2.6, 0.325, 0.325), so the glow reads as neon rather than flat paint.
                Color emission = color * 3.25f;
                emission.a = 1.0f;
                SetColorIfPresent(material, "_EmissionColor", emission);
                SetColorIfPresent(material, "_EmissiveColor", emission);

                // Emission on, opaque surface, Metallic 0.08, Smoothness 0.62.
                SetFloatIfPresent(material, "_Emission", 5f);
                SetFloatIfPresent(material, "_EmissionStrength", 5f);
                SetFloatIfPresent(material, "_EmissionIntensity", 5f);
                SetFloatIfPresent(material, "_Surface", 0f);
                SetFloatIfPresent(material, "_Blend", 0f);
                SetFloatIfPresent(material, "_AlphaClip", 0f);
                // Cull 2 is back-face culling in Unity's CullMode enum, written under both common
                // property names.
                SetFloatIfPresent(material, "_Cull", 2f);
                SetFloatIfPresent(material, "_CullMode", 2f);
                SetFloatIfPresent(material, "_Metallic", 0.08f);
                SetFloatIfPresent(material, "_Smoothness", 0.62f);
                SetFloatIfPresent(material, "_Glossiness", 0.62f);

                try
                {
                    material.EnableKeyword("_EMISSION");
                    material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = 2000;
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                catch
                {
                }

                return material;
            }
            catch
            {
                if (material != null)
                {
                    try { UnityEngine.Object.Destroy(material); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Writes the same colours, emission values and keyword as CreateReelNeonMaterial onto an
        /// existing material, without changing textures or surface settings.
        /// </summary>
        private static void ApplyReelNeonProperties(Material material, Color color)
        {
            if (material == null) return;
            color.a = 1.0f;
            Color emission = color * 3.25f;
            emission.a = 1.0f;
            SetColorIfPresent(material, "_BaseColor", color);
            SetColorIfPresent(material, "_Color", color);
            SetColorIfPresent(material, "_EmissionColor", emission);
            SetColorIfPresent(material, "_EmissiveColor", emission);
            SetFloatIfPresent(material, "_Emission", 5f);
            SetFloatIfPresent(material, "_EmissionStrength", 5f);
            SetFloatIfPresent(material, "_EmissionIntensity", 5f);
            try
            {
                material.EnableKeyword("_EMISSION");
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the shader's _Cookness to 1.5 where the property exists, then pulls both base
        /// colour properties 82% toward dark brown while keeping their alpha. For example, red 0.8
        /// becomes about 0.308 in the red channel.
        /// </summary>
        private static void ApplyCookedFinishProperties(Material material)
        {
            if (material == null) return;

            // Primary interface: the game's own per-material Cook Level variable.
            // Keep this above 1 so its fully cooked threshold is always reached.
            int cookProperty = Shader.PropertyToID("_Cookness");
            if (material.HasProperty(cookProperty))
            {
                material.SetFloat(cookProperty, 1.5f);
            }

            // Also mix the existing paint toward a cooked brown.
            Color cookedTint = new Color(0.200f, 0.075f, 0.020f, 1f);
            int colorProperty = Shader.PropertyToID("_Color");
            int baseColorProperty = Shader.PropertyToID("_BaseColor");
            if (material.HasProperty(colorProperty))
            {
                Color baseTint = material.GetColor(colorProperty);
                Color darkened = Color.Lerp(baseTint, cookedTint, 0.82f);
                darkened.a = baseTint.a;
                material.SetColor(colorProperty, darkened);
            }
            if (material.HasProperty(baseColorProperty))
            {
                Color baseTint = material.GetColor(baseColorProperty);
                Color darkened = Color.Lerp(baseTint, cookedTint, 0.82f);
                darkened.a = baseTint.a;
                material.SetColor(baseColorProperty, darkened);
            }
        }

        /// <summary>
        /// Clones source and recolours it for a custom slot. Each colour texture is tinted with the
        /// Wood rules, and every non-emission colour property is set to the slot colour. Returns
        /// null for a null source, a slot outside 14–83, a slot with no profile, or when nothing on
        /// the clone changed. The clone is named without the hull prefix, so the hull cleanup never
        /// destroys it.
        /// </summary>
        internal static Material CreateSolidControlMaterial(Material source, byte skinIndex, int rendererIndex, int materialIndex)
        {
            if (source == null || skinIndex < RedSkinIndex || skinIndex > ChocolateSkinIndex)
            {
                return null;
            }

            Color color;
            byte baseGameSkin;
            float tintStrength;
            if (!GetCustomSkinProfile(skinIndex, out color, out baseGameSkin, out tintStrength))
            {
                return null;
            }

            if (_hasForcedScreenshotColor)
            {
                color = _forcedScreenshotColor;
                // A forced colour also raises tint strength to 0.98. For example, a slot at 0.90
                // tints almost fully when a palette colour is supplied.
                tintStrength = 0.98f;
            }

            // White controls become flat grey 0.42. Tint strength drops to min(0.90, 0.42) = 0.42,
            // so the authored texture still shows through more than half.
            if (!_hasForcedScreenshotColor && skinIndex == WhiteSkinIndex)
            {
                // Slot 23: drive white controls to one flat mid-grey value.
                color = new Color(0.42f, 0.42f, 0.42f, 1f);
                tintStrength = Mathf.Min(tintStrength, 0.42f);
            }

            Material material = null;
            try
            {
                material = new Material(source);
                material.name = source.name + " Syrolor Control " + skinIndex;

                bool changedTexture = false;
                string[] texProperties = null;
                try { texProperties = source.GetTexturePropertyNames(); }
                catch { texProperties = null; }

                if (texProperties != null)
                {
                    for (int p = 0; p < texProperties.Length; p++)
                    {
                        string prop = texProperties[p];
                        // Normal, mask, metal, emission and similar data textures are skipped,
                        // because tinting them would corrupt lighting data instead of changing the
                        // colour.
                        if (string.IsNullOrWhiteSpace(prop) || ShouldSkipTintTextureProperty(prop)) continue;

                        Texture tex = null;
                        try { tex = source.GetTexture(prop); }
                        catch { tex = null; }
                        if (tex == null || tex.width <= 0 || tex.height <= 0) continue;

                        // The Wood style and slot 14 are passed only to fill the cache key and the
                        // unused secondary inputs. With Wood, GetTintedTexture uses the
                        // single-colour branch.
                        Texture2D tinted = GetTintedTexture(tex, color, skinIndex, FinishModeWood, RedSkinIndex, color, prop, tintStrength);
                        if (tinted == null) continue;

                        try
                        {
                            material.SetTexture(prop, tinted);
                            if (source.HasProperty(prop) && material.HasProperty(prop))
                            {
                                // The tinted texture has the source's size, so copying scale and
                                // offset keeps the same UV mapping as the source material.
                                material.SetTextureScale(prop, source.GetTextureScale(prop));
                                material.SetTextureOffset(prop, source.GetTextureOffset(prop));
                            }
                            changedTexture = true;
                        }
                        catch { }
                    }
                }

                // Shader Graph colour properties also take the selected colour.
                changedTexture |= ApplyShaderGraphColorProperties(material, color);

                // Slot 23: knock emission-like colours down so they cannot mask the tint.
                if (!_hasForcedScreenshotColor && skinIndex == WhiteSkinIndex)
                {
                    ReduceWhiteControlGlow(material);
                }

                // A clone with no tinted texture and no colour property would look exactly like
                // the source, so it is destroyed and null tells the caller nothing was built.
                if (!changedTexture)
                {
                    UnityEngine.Object.Destroy(material);
                    return null;
                }
            }
            catch
            {
                if (material != null) UnityEngine.Object.Destroy(material);
                return null;
            }

            return material;
        }

        /// <summary>
        /// Moves the boat to a native skin 0–13 and calls ServerSetSkin only when CurSkin differs.
        /// Success means CurSkin reads back the requested value straight after the call. Values
        /// above 13 and exceptions return false.
        /// </summary>
        private static bool SetNativeBaseSkin(Boat boat, byte baseGameSkin)
        {
            if (boat == null || baseGameSkin > MaximumGameSkinIndex)
            {
                return false;
            }

            try
            {
                if (boat.CurSkin != baseGameSkin)
                {
                    boat.ServerSetSkin(baseGameSkin);
                }
                return boat.CurSkin == baseGameSkin;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets Float and Range shader properties by substring of the lower-cased name. Metal is
        /// tested first: 0.82 metallic or 0.02. Then smooth or gloss: 0.58 or 0.24. Then rough:
        /// 0.28 or 0.72. Because of that order, _MetallicSmoothness gets the metal value 0.82, not
        /// 0.58. Returns true if any property was written.
        /// </summary>
        private static bool ApplyFinishProperties(Material material, bool metallic)
        {
            if (material == null || material.shader == null)
            {
                return false;
            }

            bool changed = false;
            Shader shader = material.shader;
            int count;
            try { count = shader.GetPropertyCount(); }
            catch { return false; }

            for (int i = 0; i < count; i++)
            {
                ShaderPropertyType type;
                string name;
                try
                {
                    type = shader.GetPropertyType(i);
                    name = shader.GetPropertyName(i);
                }
                catch
                {
                    continue;
                }

                if (type != ShaderPropertyType.Float && type != ShaderPropertyType.Range)
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(name)) continue;

                string lowered = name.ToLowerInvariant();
                float value;
                bool matched = true;
                if (lowered.Contains("metal"))
                {
                    value = metallic ? 0.82f : 0.02f;
                }
                else if (lowered.Contains("smooth") || lowered.Contains("gloss"))
                {
                    value = metallic ? 0.58f : 0.24f;
                }
                else if (lowered.Contains("rough"))
                {
                    value = metallic ? 0.28f : 0.72f;
                }
                else
                {
                    matched = false;
                    value = 0f;
                }
                if (!matched) continue;

                try
                {
                    material.SetFloat(name, value);
                    changed = true;
                }
                catch
                {
                }
            }

            return changed;
        }

        /// <summary>
        /// Writes metallic and smoothness for Glass, Chrome, Matte, Brushed Metal and the two
        /// chrome fades. Other styles return false without touching the material. Glass is then
        /// made transparent. The other listed styles are forced opaque with the shader's default
        /// queue, which undoes any earlier Glass setup on the same material.
        /// </summary>
        private static bool ApplyMaterialStyleProperties(Material material, byte styleMode)
        {
            if (material == null) return false;

            bool changed = false;
            float metallic = 0.02f;
            float smoothness = 0.24f;

            switch (styleMode)
            {
                case FinishModeGlass:
                    metallic = 0.0f;
                    smoothness = 0.96f;
                    break;
                case FinishModeChrome:
                    metallic = 1.0f;
                    smoothness = 0.95f;
                    break;
                case FinishModeMatte:
                    metallic = 0.0f;
                    smoothness = 0.1f;
                    break;
                case FinishModeBrushedMetal:
                    metallic = 1.0f;
                    smoothness = 0.9f;
                    break;
                case FinishModeBlackColorFadeChrome:
                    metallic = 1.0f;
                    smoothness = 0.95f;
                    break;
                case FinishModeDualFadeChrome:
                    metallic = 0.72f;
                    smoothness = 0.68f;
                    break;
                default:
                    return false;
            }

            // Styles are authored directly on the mesh material, not through a
            // MaterialPropertyBlock.
            string[] metallicProps = new string[] { "_Metallic", "_MetallicMetallicness" };
            string[] smoothnessProps = new string[] { "_Smoothness", "_MetallicSmoothness", "_PlasticSmoothness", "_Glossiness", "_GlossMapScale" };

            for (int i = 0; i < metallicProps.Length; i++)
            {
                try { if (material.HasProperty(metallicProps[i])) { material.SetFloat(metallicProps[i], metallic); changed = true; } } catch { }
            }
            for (int i = 0; i < smoothnessProps.Length; i++)
            {
                try { if (material.HasProperty(smoothnessProps[i])) { material.SetFloat(smoothnessProps[i], smoothness); changed = true; } } catch { }
            }

            // The Glass block writes metallic 0.02 and smoothness 0.98 over the 0.0 and 0.96 set
            // just above. Alpha 0.99 with standard alpha blending leaves the surface almost opaque
            // while it is drawn in the transparent queue.
            if (styleMode == FinishModeGlass)
            {
                // Glass: near-opaque alpha on a transparent surface with full gloss.
                try
                {
                    if (material.HasProperty("_BaseColor"))
                    {
                        Color baseColor = material.GetColor("_BaseColor");
                        baseColor.a = 0.99f;
                        material.SetColor("_BaseColor", baseColor);
                        changed = true;
                    }
                    if (material.HasProperty("_Color"))
                    {
                        Color mainColor = material.GetColor("_Color");
                        mainColor.a = 0.99f;
                        material.SetColor("_Color", mainColor);
                        changed = true;
                    }
                    if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
                    if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0f);
                    if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.02f);
                    if (material.HasProperty("_Smoothness")) { material.SetFloat("_Smoothness", 0.98f); changed = true; }
                    if (material.HasProperty("_Glossiness")) { material.SetFloat("_Glossiness", 0.98f); changed = true; }
                    if (material.HasProperty("_SpecColor")) { material.SetColor("_SpecColor", new Color(1f, 1f, 1f, 1f)); changed = true; }
                    if (material.HasProperty("_SpecularHighlights")) material.SetFloat("_SpecularHighlights", 1f);
                    if (material.HasProperty("_EnvironmentReflections")) material.SetFloat("_EnvironmentReflections", 1f);
                    if (material.HasProperty("_BlendModePreserveSpecular")) material.SetFloat("_BlendModePreserveSpecular", 1f);
                    if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", 5f);
                    if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", 10f);
                    if (material.HasProperty("_SrcBlendAlpha")) material.SetFloat("_SrcBlendAlpha", 1f);
                    if (material.HasProperty("_DstBlendAlpha")) material.SetFloat("_DstBlendAlpha", 10f);
                    if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
                    if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 2f);
                    if (material.HasProperty("_AlphaClip")) material.SetFloat("_AlphaClip", 0f);
                    if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0f);
                    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.SetOverrideTag("RenderType", "Transparent");
                    material.renderQueue = 3000;
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    // A render queue of -1 tells Unity to use the queue the shader declares, which
                    // undoes the 3000 set for Glass.
                    if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 0f);
                    if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
                    material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    material.renderQueue = -1;
                }
                catch
                {
                }
            }

            return changed;
        }

        /// <summary>
        /// Replaces every replaceable material on the boat's hull renderers with a clone for the
        /// slot and current finish, and stores the previous arrays in OriginalMaterials. Returns
        /// false if the slot has no profile, no hull renderer is found, or no renderer was changed;
        /// in that case no OriginalMaterials entry is left for the boat.
        /// </summary>
        private static bool RebuildCustomSkin(Boat boat, byte skinIndex, bool captureOriginals)
        {
            if (boat == null)
            {
                return false;
            }

            // Any earlier clones are restored and destroyed first. Without that, the new clones
            // would be built from the previous clones and their tint would compound.
            if (OriginalMaterials.ContainsKey(boat))
            {
                RestoreOriginalMaterials(boat);
            }

            Color color;
            byte baseGameSkin;
            float tintStrength;
            if (!GetCustomSkinProfile(skinIndex, out color, out baseGameSkin, out tintStrength))
            {
                return false;
            }

            if (ScreenshotPaletteHullColors.TryGetValue(boat, out Color screenshotHullColor))
            {
                color = screenshotHullColor;
                tintStrength = 0.98f;
            }

            baseGameSkin = GetStyleBaseGameSkin(boat);
            byte styleMode = GetStyleMode(boat);
            bool metallicFinish = IsMetallicFinish(boat);
            // Makes sure the boat has a secondary slot before the tint is chosen, so Stripes
            // without an explicit choice uses Red (14).
            if (!StripeSecondarySkinSlots.ContainsKey(boat))
            {
                StripeSecondarySkinSlots[boat] = RedSkinIndex;
            }
            byte stripeSecondarySkinIndex = GetStripeSecondarySkinIndex(boat);
            // Both branches read the same palette dictionary; only Stripes falls back to the slot.
            Color stripeSecondaryTint = UsesFadeSecondaryPaletteStyle(styleMode)
                ? GetDualFadeSecondaryTintColor(boat)
                : GetStripeSecondaryTintColor(boat);
            Renderer[] renderers;
            try
            {
                renderers = boat.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                return false;
            }

            if (renderers == null || renderers.Length == 0)
            {
                return false;
            }

            Dictionary<Renderer, Material[]> originals = new Dictionary<Renderer, Material[]>();
            HashSet<Renderer> targetRenderers = FindHullRenderers(renderers);
            if (targetRenderers.Count == 0) return false;
            _activeMaterialBuildBoat = boat;
            int changedRenderers = 0;
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                Renderer renderer = renderers[ri];
                if (renderer == null || renderer.gameObject == null || !targetRenderers.Contains(renderer))
                {
                    continue;
                }

                Material[] materials;
                try { materials = renderer.sharedMaterials; }
                catch { continue; }

                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                // The copy is taken before any replacement, so OriginalMaterials holds the
                // renderer's own array even if the live array is reassigned below.
                Material[] originalCopy = new Material[materials.Length];
                Array.Copy(materials, originalCopy, materials.Length);

                Material[] replacements = new Material[materials.Length];
                bool changed = false;
                for (int mi = 0; mi < materials.Length; mi++)
                {
                    Material sourceMaterial = materials[mi];
                    if (sourceMaterial == null)
                    {
                        replacements[mi] = null;
                        continue;
                    }

                    // Materials named like glass, window, transparent or water keep their place in
                    // the array unchanged and are never cloned.
                    if (ShouldKeepOriginalMaterial(sourceMaterial))
                    {
                        replacements[mi] = sourceMaterial;
                        continue;
                    }

                    _activeHullTextureRenderer = renderer;
                    _activeHullTextureMaterialIndex = mi;
                    Material forced = CreateForcedMaterial(sourceMaterial, color, skinIndex, styleMode, stripeSecondarySkinIndex, stripeSecondaryTint, ri, mi, tintStrength, metallicFinish);
                    _activeHullTextureRenderer = null;
                    _activeHullTextureMaterialIndex = -1;
                    if (forced == null)
                    {
                        replacements[mi] = sourceMaterial;
                    }
                    else
                    {
                        replacements[mi] = forced;
                        changed = true;
                    }
                }

                // If no slot was replaced, the replacements hold only source materials or nulls.
                // DestroyClonedMaterials then finds nothing to destroy, and the renderer is not
                // recorded.
                if (!changed)
                {
                    DestroyClonedMaterials(replacements, materials);
                    continue;
                }

                try
                {
                    originals[renderer] = originalCopy;
                    bool oldReceiveShadows = renderer.receiveShadows;
                    UnityEngine.Rendering.ShadowCastingMode oldShadowCasting = renderer.shadowCastingMode;

                    // The property block is cleared so per-renderer colour overrides, such as
                    // those from ApplyRainbowPropertyBlock, cannot mask the new materials. The
                    // shadow settings are read before the swap and written back after it. Toggling
                    // enabled makes the renderer pick up the new array at once.
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = replacements;
                    renderer.shadowCastingMode = oldShadowCasting;
                    renderer.receiveShadows = oldReceiveShadows;
                    renderer.enabled = false;
                    renderer.enabled = true;
                    changedRenderers++;
                }
                catch
                {
                    // If assigning the array throws, the renderer is dropped from the record and
                    // its new clones are destroyed, so nothing half-applied is tracked.
                    originals.Remove(renderer);
                    DestroyClonedMaterials(replacements, materials);
                }
            }

            _activeMaterialBuildBoat = null;
            _activeHullTextureRenderer = null;
            _activeHullTextureMaterialIndex = -1;
            // OriginalMaterials is written only here, once at least one renderer changed. The
            // earlier restore already removed the previous entry.
            if (changedRenderers == 0) return false;
            OriginalMaterials[boat] = originals;
            return true;
        }

        /// <summary>
        /// Builds one hull material for a style. Glass and Matte get standalone URP Lit materials
        /// and Controls uses a control template. Every other style clones the source, tints its
        /// colour textures for the style and adjusts colour and finish properties. Every material
        /// it returns carries CustomMaterialPrefix, so the hull cleanup can destroy it. Returns
        /// null when nothing changed or on an exception.
        /// </summary>
        private static Material CreateForcedMaterial(
            Material source,
            Color color,
            byte skinIndex,
            byte styleMode,
            byte stripeSecondarySkinIndex,
            Color stripeSecondaryTint,
            int rendererIndex,
            int materialIndex,
            float tintStrength,
            bool metallicFinish)
        {
            if (source == null) return null;

            // Glass and Matte use standalone URP Lit materials instead of clones
            // of the native materials.
            if (styleMode == FinishModeGlass)
            {
                return CreateGlassMaterial(source, color, skinIndex, rendererIndex, materialIndex, tintStrength);
            }

            if (styleMode == FinishModeMatte)
            {
                return CreateSpecialOpaqueMaterial(source, color, skinIndex, styleMode, rendererIndex, materialIndex, tintStrength);
            }

            if (styleMode == FinishModeControlsMaterial)
            {
                Material[] controlTemplates = BoatControlSkinRouting.GetControlTemplateMaterials(_activeMaterialBuildBoat);
                Material controlSource = null;
                if (controlTemplates != null && controlTemplates.Length != 0)
                {
                    // The hull material slot is clamped to the template count. For example, slot 5
                    // with three templates uses template 2, so extra hull slots repeat the last
                    // template.
                    int controlIndex = Mathf.Clamp(materialIndex, 0, controlTemplates.Length - 1);
                    controlSource = controlTemplates[controlIndex];
                }

                // Use the control template material (tinted) for every hull part.
                Material solid = CreateSolidControlMaterial(controlSource != null ? controlSource : source, skinIndex, rendererIndex, materialIndex);
                if (solid != null)
                {
                    solid.name = CustomMaterialPrefix + skinIndex + "_CONTROLS_R" + rendererIndex + "_M" + materialIndex;
                }
                return solid;
            }

            Material result = null;
            try
            {
                // Clone the actual authored material first, then tint its colour
                // textures and shader colour properties.
                result = new Material(source);
                // The name encodes slot, style, renderer and material index, such as
                // SyrolorBoatSkin_30_S4_R2_M0. HasForcedSkinMaterials looks for the
                // "<prefix><slot>_S<style>_" part to tell whether the boat still carries the
                // current look.
                result.name = CustomMaterialPrefix + skinIndex + "_S" + styleMode + "_R" + rendererIndex + "_M" + materialIndex;

                bool changedTexture = false;
                string[] texProperties = null;
                try { texProperties = source.GetTexturePropertyNames(); }
                catch { texProperties = null; }

                if (texProperties != null)
                {
                    for (int p = 0; p < texProperties.Length; p++)
                    {
                        string prop = texProperties[p];
                        if (string.IsNullOrWhiteSpace(prop) || ShouldSkipTintTextureProperty(prop)) continue;

                        Texture tex = null;
                        try { tex = source.GetTexture(prop); }
                        catch { tex = null; }
                        if (tex == null || tex.width <= 0 || tex.height <= 0) continue;
                        // Stripes and Camo tint only textures that look like palettes, judged by
                        // name or by a size of at most 64×64. Large detail textures on those
                        // materials keep their authored look.
                        if ((IsStripesStyle(styleMode) || IsCamoTwoColorStyle(styleMode)) &&
                            !IsStripePaletteTexture(prop, tex))
                        {
                            continue;
                        }

                        Texture2D tinted = GetTintedTexture(tex, color, skinIndex, styleMode, stripeSecondarySkinIndex, stripeSecondaryTint, prop, tintStrength);
                        if (tinted == null) continue;

                        try
                        {
                            result.SetTexture(prop, tinted);
                            if (source.HasProperty(prop) && result.HasProperty(prop))
                            {
                                result.SetTextureScale(prop, source.GetTextureScale(prop));
                                result.SetTextureOffset(prop, source.GetTextureOffset(prop));
                            }
                            changedTexture = true;
                        }
                        catch { }
                    }
                }

                // If a Shader Graph stores colour in non-texture properties too, also drive those.
                if (IsCamoTwoColorStyle(styleMode))
                {
                    changedTexture |= ApplyCamoShaderGraphColorProperties(result, color, stripeSecondaryTint);
                }
                else if (IsStripesStyle(styleMode) || IsDualFadeStyle(styleMode))
                {
                    changedTexture |= ApplyNonEmissiveStripesShaderGraphProperties(result);
                }
                else if (IsBlackColorFadeStyle(styleMode))
                {
                    changedTexture |= NeutralizeFadeShaderColorProperties(result);
                }
                else
                {
                    changedTexture |= ApplyShaderGraphColorProperties(result, color);
                }
                // Generic metallic values come first. The style-specific values are then written
                // over them, so Chrome's 1.0 metallic replaces the generic 0.82.
                changedTexture |= ApplyFinishProperties(result, metallicFinish);
                changedTexture |= ApplyMaterialStyleProperties(result, styleMode);
                if (styleMode == FinishModeBrushedMetal)
                {
                    // Brushed Metal: full metallic with high gloss and reflections.
                    SetFloatIfPresent(result, "_Metallic", 1.0f);
                    SetFloatIfPresent(result, "_MetallicMetallicness", 1.0f);
                    SetFloatIfPresent(result, "_Smoothness", 0.9f);
                    SetFloatIfPresent(result, "_MetallicSmoothness", 0.9f);
                    SetFloatIfPresent(result, "_PlasticSmoothness", 0.9f);
                    SetFloatIfPresent(result, "_Glossiness", 0.9f);
                    SetFloatIfPresent(result, "_SpecularHighlights", 1.0f);
                    SetFloatIfPresent(result, "_EnvironmentReflections", 1.0f);
                    changedTexture = true;
                }

                if (!changedTexture)
                {
                    try { UnityEngine.Object.Destroy(result); } catch { }
                    return null;
                }

                return result;
            }
            catch
            {
                if (result != null)
                {
                    try { UnityEngine.Object.Destroy(result); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Builds an opaque URP Lit material in a fixed red, HSV (0, 0.92, 1), which is (1, 0.08,
        /// 0.08) in RGB. It takes over the source's first colour texture and render settings. Its
        /// name uses the slot 83 prefix, so DestroyClonedMaterials treats it like the other hull
        /// clones.
        /// </summary>
        private static Material CreateRainbowMaterial(Material source, byte styleMode, int rendererIndex, int materialIndex)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                shader = FindForcedShader(source != null ? source.shader : null);
            }
            if (shader == null) return null;

            Material material = null;
            try
            {
                material = new Material(shader);
                material.name = CustomMaterialPrefix + MaximumSkinIndex + "_RAINBOW_S" + styleMode + "_R" + rendererIndex + "_M" + materialIndex;

                Color rainbowColor = Color.HSVToRGB(0f, 0.92f, 1f);
                SetColorIfPresent(material, "_BaseColor", rainbowColor);
                SetColorIfPresent(material, "_Color", rainbowColor);

                Texture texture = null;
                string texturePropertyName = GetFirstVisibleColorTextureProperty(source);
                if (!string.IsNullOrWhiteSpace(texturePropertyName))
                {
                    try { texture = source.GetTexture(texturePropertyName); }
                    catch { texture = null; }
                }
                if (texture != null)
                {
                    SetTextureIfPresent(material, "_BaseMap", texture);
                    SetTextureIfPresent(material, "_MainTex", texture);
                }

                bool metallic = styleMode == FinishModeMetallic;
                try
                {
                    if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic ? 0.85f : 0.0f);
                    if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", metallic ? 0.68f : 0.28f);
                    if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", metallic ? 0.68f : 0.28f);
                    if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 0f);
                }
                catch
                {
                }

                CopyMaterialRenderSettings(source, material);
                return material;
            }
            catch
            {
                if (material != null)
                {
                    try { UnityEngine.Object.Destroy(material); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// HDR channels above 1 become 1 and negative channels become 0. Alpha passes through
        /// unchanged.
        /// </summary>
        private static Color GetSpecialFinishSurfaceColor(Color authoredColor)
        {
            // Clamp the colour channels to 0..1 and keep the authored alpha.
            Color result = authoredColor;
            result.r = Mathf.Clamp01(result.r);
            result.g = Mathf.Clamp01(result.g);
            result.b = Mathf.Clamp01(result.b);
            result.a = authoredColor.a;
            return result;
        }

        /// <summary>
        /// Builds a standalone opaque URP Lit material in the chosen colour. For Matte it uses a
        /// plain white texture, smoothness 0.1 and reflections 0.18, and the source texture is not
        /// used. Other styles get the source's colour texture tinted at a strength capped at 0.38.
        /// Returns null when URP Lit is unavailable or on an exception.
        /// </summary>
        private static Material CreateSpecialOpaqueMaterial(
            Material source,
            Color selectedColor,
            byte skinIndex,
            byte styleMode,
            int rendererIndex,
            int materialIndex,
            float tintStrength)
        {
            // Standalone opaque URP Lit material driven by the selected colour.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");

            if (shader == null) return null;

            Material material = null;
            try
            {
                material = new Material(shader);
                try { material.shaderKeywords = new string[0]; }
                catch { }

                // The style segment comes from GetFinishModeName without spaces.
                // HasForcedSkinMaterials builds its styled prefix the same way, so the two names
                // stay in step.
                string finishName = GetFinishModeName(styleMode).Replace(" ", string.Empty);
                material.name = CustomMaterialPrefix + skinIndex + "_" + finishName + "_R" + rendererIndex + "_M" + materialIndex;

                Color customColor = GetSpecialFinishSurfaceColor(selectedColor);

                float metallic = 0.0f;
                float smoothness = 0.15f;
                float reflectionStrength = 0.35f;
                if (styleMode == FinishModeMatte)
                {
                    metallic = 0.0f;
                    smoothness = 0.1f;
                    reflectionStrength = 0.18f;
                }

                SetTextureIfPresent(material, "_BaseMap", Texture2D.whiteTexture);
                SetTextureIfPresent(material, "_MainTex", Texture2D.whiteTexture);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                material.DisableKeyword("_EMISSION");

                string texturePropertyName = GetFirstVisibleColorTextureProperty(source);
                Texture sourceTexture = null;
                if (!string.IsNullOrWhiteSpace(texturePropertyName))
                {
                    try { sourceTexture = source.GetTexture(texturePropertyName); }
                    catch { sourceTexture = null; }
                }

                if (sourceTexture != null && styleMode != FinishModeMatte)
                {
                    Texture2D tinted = GetTintedTexture(
                        sourceTexture,
                        customColor,
                        skinIndex,
                        styleMode,
                        RedSkinIndex,
                        Color.red,
                        texturePropertyName,
                        Mathf.Min(tintStrength, 0.38f));
                    if (tinted != null)
                    {
                        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", tinted);
                        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", tinted);
                    }
                }

                customColor.a = 1.0f;
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", customColor);
                if (material.HasProperty("_Color")) material.SetColor("_Color", customColor);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
                if (material.HasProperty("_EnvironmentReflections")) material.SetFloat("_EnvironmentReflections", reflectionStrength);
                if (material.HasProperty("_SpecularHighlights")) material.SetFloat("_SpecularHighlights", styleMode == FinishModeMatte ? 0.35f : 1.0f);
                if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 0.0f);
                if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1.0f);

                material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.SetOverrideTag("RenderType", "Opaque");
                material.renderQueue = -1;
                return material;
            }
            catch
            {
                if (material != null)
                {
                    try { UnityEngine.Object.Destroy(material); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Builds a transparent URP Lit material. The source's colour texture is tinted and shown
        /// at 65% alpha. Returns null when URP Lit is unavailable or on an exception.
        /// </summary>
        private static Material CreateGlassMaterial(Material source, Color color, byte skinIndex, int rendererIndex, int materialIndex, float tintStrength)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                return null;
            }

            Material material = null;
            try
            {
                material = new Material(shader);
                try { material.shaderKeywords = new string[0]; }
                catch { }
                material.name = CustomMaterialPrefix + skinIndex + "_WOOD_GLASS_R" + rendererIndex + "_M" + materialIndex;

                // Transparent URP Lit material: the tinted source texture (when
                // present) carries the wood structure, the selected colour goes into
                // _BaseColor/_Color at 65% alpha.
                Color customColor = GetSpecialFinishSurfaceColor(color);
                Color glassTint = new Color(
                    customColor.r,
                    customColor.g,
                    customColor.b,
                    0.65f);

                SetTextureIfPresent(material, "_BaseMap", Texture2D.whiteTexture);
                SetTextureIfPresent(material, "_MainTex", Texture2D.whiteTexture);

                string textureProperty = GetFirstVisibleColorTextureProperty(source);
                Texture sourceTexture = null;
                if (!string.IsNullOrWhiteSpace(textureProperty))
                {
                    try { sourceTexture = source.GetTexture(textureProperty); }
                    catch { sourceTexture = null; }
                }

                if (sourceTexture != null)
                {
                    // Tint strength is clamped to 0.72–0.96. A profile 0.90 stays 0.90, and a
                    // palette 0.98 becomes 0.96. If tinting fails, the untinted source texture is
                    // used.
                    Texture2D tintedTexture = GetTintedTexture(
                        sourceTexture,
                        customColor,
                        skinIndex,
                        FinishModeWood,
                        RedSkinIndex,
                        customColor,
                        textureProperty,
                        Mathf.Clamp(tintStrength, 0.72f, 0.96f));
                    Texture colorTexture = tintedTexture != null
                        ? tintedTexture
                        : sourceTexture;
                    SetTextureIfPresent(material, "_BaseMap", colorTexture);
                    SetTextureIfPresent(material, "_MainTex", colorTexture);

                    try
                    {
                        // The tinted texture has the source's size, so the source's scale and
                        // offset are copied to keep the mapping the same.
                        if (source != null && source.HasProperty(textureProperty))
                        {
                            Vector2 scale = source.GetTextureScale(textureProperty);
                            Vector2 offset = source.GetTextureOffset(textureProperty);
                            if (material.HasProperty("_BaseMap")) { material.SetTextureScale("_BaseMap", scale); material.SetTextureOffset("_BaseMap", offset); }
                            if (material.HasProperty("_MainTex")) { material.SetTextureScale("_MainTex", scale); material.SetTextureOffset("_MainTex", offset); }
                        }
                    }
                    catch { }
                }

                SetColorIfPresent(material, "_BaseColor", glassTint);
                SetColorIfPresent(material, "_Color", glassTint);

                // Transparent surface settings; inert for shaders that do not expose them.
                SetFloatIfPresent(material, "_Surface", 1.0f);
                SetFloatIfPresent(material, "_Blend", 0.0f);
                SetFloatIfPresent(material, "_SrcBlend", 5.0f);     // SrcAlpha for URP
                SetFloatIfPresent(material, "_DstBlend", 10.0f);    // OneMinusSrcAlpha for URP
                SetFloatIfPresent(material, "_SrcBlendAlpha", 1f);
                SetFloatIfPresent(material, "_DstBlendAlpha", 10f);
                SetFloatIfPresent(material, "_ZWrite", 0.0f);
                SetFloatIfPresent(material, "_AlphaClip", 0.0f);

                // Glossy without any emission.
                SetFloatIfPresent(material, "_Metallic", 0.18f);
                SetFloatIfPresent(material, "_Smoothness", 0.94f);
                SetFloatIfPresent(material, "_Glossiness", 0.94f);
                SetFloatIfPresent(material, "_SpecularHighlights", 1.0f);
                SetFloatIfPresent(material, "_EnvironmentReflections", 1.0f);
                SetColorIfPresent(material, "_SpecColor", Color.white);
                SetColorIfPresent(material, "_EmissionColor", Color.black);

                try
                {
                    material.DisableKeyword("_EMISSION");
                    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.SetOverrideTag("RenderType", "Transparent");
                    material.renderQueue = 3000;
                }
                catch
                {
                }

                return material;
            }
            catch
            {
                if (material != null)
                {
                    try { UnityEngine.Object.Destroy(material); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Builds an opaque URP Lit material that shows the procedural two-colour camo texture. It
        /// reuses the source's normal map and normal strength, floored at 0.05. Returns null when
        /// URP Lit or the texture is unavailable, or on an exception.
        /// </summary>
        private static Material CreateProceduralCamoMaterial(
            Material source,
            Color primaryColor,
            byte primarySkinIndex,
            byte secondarySkinIndex,
            Color secondaryColor,
            int rendererIndex,
            int materialIndex,
            bool metallicFinish)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                return null;
            }

            Material material = null;
            try
            {
                material = new Material(shader);
                material.name = CustomMaterialPrefix + primarySkinIndex + "_CAMO_" + secondarySkinIndex + "_R" + rendererIndex + "_M" + materialIndex;

                Texture2D texture = GetProceduralCamoTexture(primaryColor, primarySkinIndex, secondaryColor, secondarySkinIndex);
                if (texture == null)
                {
                    UnityEngine.Object.Destroy(material);
                    return null;
                }

                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);

                string uvProperty = GetFirstVisibleColorTextureProperty(source);
                // The source property is only checked for presence. When it exists, the camo is
                // tiled at a fixed 2.6× with zero offset, regardless of the source's own scale.
                if (!string.IsNullOrWhiteSpace(uvProperty))
                {
                    try
                    {
                        Vector2 scale = new Vector2(2.6f, 2.6f);
                        Vector2 offset = Vector2.zero;
                        if (material.HasProperty("_BaseMap")) { material.SetTextureScale("_BaseMap", scale); material.SetTextureOffset("_BaseMap", offset); }
                        if (material.HasProperty("_MainTex")) { material.SetTextureScale("_MainTex", scale); material.SetTextureOffset("_MainTex", offset); }
                    }
                    catch { }
                }

                Texture normalTexture = GetFirstTexture(source, "_Normal_Map", "_BumpMap");
                if (normalTexture != null && material.HasProperty("_BumpMap"))
                {
                    material.SetTexture("_BumpMap", normalTexture);
                    if (material.HasProperty("_BumpScale"))
                    {
                        float normalScale = 1.0f;
                        try
                        {
                            if (source.HasProperty("_Normal_Strength"))
                            {
                                normalScale = source.GetFloat("_Normal_Strength");
                            }
                            else if (source.HasProperty("_BumpScale"))
                            {
                                normalScale = source.GetFloat("_BumpScale");
                            }
                        }
                        catch { normalScale = 1.0f; }
                        material.SetFloat("_BumpScale", Mathf.Max(0.05f, normalScale));
                    }
                    material.EnableKeyword("_NORMALMAP");
                }

                if (material.HasProperty("_Metallic"))
                {
                    material.SetFloat("_Metallic", metallicFinish ? 0.82f : 0.02f);
                }
                if (material.HasProperty("_Smoothness"))
                {
                    material.SetFloat("_Smoothness", metallicFinish ? 0.58f : 0.24f);
                }

                return material;
            }
            catch
            {
                if (material != null)
                {
                    try { UnityEngine.Object.Destroy(material); }
                    catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the first of _BaseMap, _Colors and _MainTex that exists and holds a texture, or
        /// null. The order makes URP's _BaseMap win over the legacy _MainTex on materials that
        /// expose both.
        /// </summary>
        private static string GetFirstVisibleColorTextureProperty(Material material)
        {
            if (material == null) return null;
            string[] candidates = new string[] { "_BaseMap", "_Colors", "_MainTex" };
            for (int i = 0; i < candidates.Length; i++)
            {
                string prop = candidates[i];
                try
                {
                    if (material.HasProperty(prop) && material.GetTexture(prop) != null)
                    {
                        return prop;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-null texture among the given property names, in order, or null.
        /// Lookups that throw are treated as empty.
        /// </summary>
        private static Texture GetFirstTexture(Material material, params string[] propertyNames)
        {
            if (material == null || propertyNames == null) return null;
            for (int i = 0; i < propertyNames.Length; i++)
            {
                string prop = propertyNames[i];
                try
                {
                    if (!string.IsNullOrWhiteSpace(prop) && material.HasProperty(prop))
                    {
                        Texture tex = material.GetTexture(prop);
                        if (tex != null) return tex;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Generates a 256×256 camo tile from two Perlin scales: 78% large blobs at 3.4× and 22%
        /// detail at 7.6×. The noise offsets are fixed, so every colour pair shares the same patch
        /// layout. A narrow smoothstep between 0.48 and 0.56 gives sharp edges between the two
        /// colours.
        /// </summary>
        private static Texture2D GetProceduralCamoTexture(
            Color primaryColor,
            byte primarySkinIndex,
            Color secondaryColor,
            byte secondarySkinIndex)
        {
            Color32 primary = primaryColor;
            Color32 secondary = secondaryColor;
            string key =
                "dual_" +
                primarySkinIndex.ToString(CultureInfo.InvariantCulture) + "_" +
                secondarySkinIndex.ToString(CultureInfo.InvariantCulture) + "_" +
                primary.r.ToString() + "_" + primary.g.ToString() + "_" + primary.b.ToString() + "_" +
                secondary.r.ToString() + "_" + secondary.g.ToString() + "_" + secondary.b.ToString();
            Texture2D cached;
            if (ProceduralCamoTextureCache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            const int TextureSize = 256;
            Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[TextureSize * TextureSize];

            float seedA = 13.73f;
            float seedB = 41.29f;
            for (int y = 0; y < TextureSize; y++)
            {
                float v = y / (float)TextureSize;
                for (int x = 0; x < TextureSize; x++)
                {
                    float u = x / (float)TextureSize;

                    // Two noise scales blended into one camo pattern.
                    float big = Mathf.PerlinNoise(seedA + u * 3.4f, seedB + v * 3.4f);
                    float small = Mathf.PerlinNoise(seedA * 1.71f + u * 7.6f, seedB * 1.37f + v * 7.6f);
                    float pattern = big * 0.78f + small * 0.22f;
                    float mask = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.48f, 0.56f, pattern));

                    float patchNoise = Mathf.PerlinNoise(91.7f + u * 18f, 27.3f + v * 18f);
                    // A separate, finer noise varies brightness inside each patch: 0.72–0.90 for
                    // the primary and 0.78–1.02 for the secondary.
                    float primaryShade = Mathf.Lerp(0.72f, 0.90f, patchNoise);

                    Color pc = ApplyPatternShade(primaryColor, primarySkinIndex, primaryShade);
                    Color sc = ApplyPatternShade(secondaryColor, secondarySkinIndex, Mathf.Lerp(0.78f, 1.02f, patchNoise));
                    pixels[y * TextureSize + x] = Color.Lerp(pc, sc, mask);
                }
            }

            texture.SetPixels(pixels);
            // The second true makes the texture no longer readable and frees its CPU copy. It is
            // generated once and only sampled afterwards.
            texture.Apply(false, true);
            texture.name = "SyrolorCamoDual_" + primarySkinIndex + "_" + secondarySkinIndex;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 4;
            ProceduralCamoTextureCache[key] = texture;
            return texture;
        }

        /// <summary>
        /// Scales a colour by a shade factor, with fixed grey ramps for Black and White because
        /// scaling does nothing useful for them. Black uses 0.008–0.045 over shades 0.90–1.04, so
        /// primary shades up to 0.90 stay at 0.008. White maps the same range to 0.86–1.0.
        /// </summary>
        private static Color ApplyPatternShade(Color color, byte skinIndex, float shade)
        {
            if (skinIndex == BlackSkinIndex)
            {
                // Black multiplied by a shade stays black, so give dark slots a
                // tiny lift so the noise still reads as a faint camo tone.
                float k = Mathf.Lerp(0.008f, 0.045f, Mathf.InverseLerp(0.90f, 1.04f, shade));
                return new Color(k, k, k, 1f);
            }

            if (skinIndex == WhiteSkinIndex)
            {
                // Slot 23: a light grey to white band.
                float k = Mathf.Lerp(0.86f, 1.00f, Mathf.InverseLerp(0.90f, 1.04f, shade));
                return new Color(k, k, k, 1f);
            }

            return new Color(
                Mathf.Clamp01(color.r * shade),
                Mathf.Clamp01(color.g * shade),
                Mathf.Clamp01(color.b * shade),
                1f);
        }

        /// <summary>
        /// Treats a texture as a palette if its property name contains color, palette, lookup or
        /// lut, or if it is at most 64×64. For example, _BaseColorMap matches by name, while a
        /// 1024×1024 _BaseMap does not.
        /// </summary>
        private static bool IsStripePaletteTexture(string propertyName, Texture texture)
        {
            if (texture == null) return false;
            string name = string.IsNullOrWhiteSpace(propertyName) ? string.Empty : propertyName.ToLowerInvariant();
            bool explicitPaletteName = name.Contains("color") || name.Contains("palette") || name.Contains("lookup") || name.Contains("lut");
            bool tinyPaletteTexture = texture.width <= 64 && texture.height <= 64;
            return explicitPaletteName || tinyPaletteTexture;
        }

        /// <summary>
        /// Matching is by substring of the lower-cased name, so any name containing ao, spec or
        /// mask is skipped, whatever else it contains.
        /// </summary>
        private static bool ShouldSkipTintTextureProperty(string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName)) return true;
            string name = propertyName.ToLowerInvariant();
            return name.Contains("normal") ||
                   name.Contains("bump") ||
                   name.Contains("mask") ||
                   name.Contains("metal") ||
                   name.Contains("rough") ||
                   name.Contains("smooth") ||
                   name.Contains("gloss") ||
                   name.Contains("spec") ||
                   name.Contains("occlusion") ||
                   name.Contains("ao") ||
                   name.Contains("height") ||
                   name.Contains("parallax") ||
                   name.Contains("emission") ||
                   name.Contains("emissive") ||
                   name.Contains("noise") ||
                   name.Contains("foam") ||
                   name.Contains("distort") ||
                   name.Contains("flow");
        }

        /// <summary>
        /// Hue wraps at 1, so the distance is the shorter way round. For example, 0.95 gives 0.05.
        /// </summary>
        private static float GetHueDistanceToRed(float hue)
        {
            float a = Mathf.Abs(hue);
            float b = Mathf.Abs(1f - hue);
            return Mathf.Min(a, b);
        }

        /// <summary>
        /// Scores a pixel by its distance to the authored stripe red (244, 25, 51) and to white,
        /// each compared in both sRGB and linear form. The score is redDistance / (redDistance +
        /// whiteDistance), so red gives 0 (secondary) and white gives 1 (primary). A pixel equally
        /// far from both gives 0.5.
        /// </summary>
        private static float GetStripesPrimaryWeight(Color pixel, float luminance)
        {
            // Weight by distance to the authored red and white palette colours
            // rather than by luminance alone.
            Color redSrgb = new Color32(244, 25, 51, byte.MaxValue);
            Color whiteSrgb = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);
            Color redLinear = redSrgb.linear;
            Color whiteLinear = whiteSrgb.linear;

            float redDistance = Mathf.Min(ColorDistanceSquared(pixel, redSrgb), ColorDistanceSquared(pixel, redLinear));
            float whiteDistance = Mathf.Min(ColorDistanceSquared(pixel, whiteSrgb), ColorDistanceSquared(pixel, whiteLinear));
            float total = redDistance + whiteDistance;
            if (total <= 0.0000001f)
            {
                return 0.5f;
            }
            return Mathf.Clamp01(redDistance / total);
        }

        private static float ColorDistanceSquared(Color a, Color b)
        {
            float dr = a.r - b.r;
            float dg = a.g - b.g;
            float db = a.b - b.b;
            return dr * dr + dg * dg + db * db;
        }

        /// <summary>
        /// Scores a pixel between two authored greens as lightDistance / total. A pixel matching
        /// the dark reference returns 1 and one matching the light reference returns 0.
        /// GetTintedTexture lerps from the secondary toward the selected colour by this weight.
        /// </summary>
        private static float GetCamoPrimaryWeight(Color pixel)
        {
            Color darkGreenSrgb = new Color32(74, 91, 86, byte.MaxValue);
            Color lightGreenSrgb = new Color32(108, 138, 118, byte.MaxValue);
            Color darkGreenLinear = darkGreenSrgb.linear;
            Color lightGreenLinear = lightGreenSrgb.linear;

            float darkDistance = Mathf.Min(ColorDistanceSquared(pixel, darkGreenSrgb), ColorDistanceSquared(pixel, darkGreenLinear));
            float lightDistance = Mathf.Min(ColorDistanceSquared(pixel, lightGreenSrgb), ColorDistanceSquared(pixel, lightGreenLinear));
            float total = darkDistance + lightDistance;
            if (total <= 0.0000001f)
            {
                return 0.5f;
            }
            return Mathf.Clamp01(lightDistance / total);
        }

        /// <summary>
        /// Scales a target colour by luminance, with darker regions getting a lower range
        /// (0.34–0.88 against 0.48–1.0). Black returns pure black, and White returns grey shades
        /// between 0.70 and 1.0.
        /// </summary>
        private static Color BuildPatternColor(
            Color target,
            byte targetSkinIndex,
            float luminance,
            float alpha,
            bool darkerRegion)
        {
            if (targetSkinIndex == BlackSkinIndex)
            {
                return new Color(0.0f, 0.0f, 0.0f, alpha);
            }

            if (targetSkinIndex == WhiteSkinIndex)
            {
                float shade = darkerRegion ? Mathf.Lerp(0.70f, 0.94f, luminance) : Mathf.Lerp(0.78f, 1.0f, luminance);
                return new Color(shade, shade, shade, alpha);
            }

            float multiplier = darkerRegion ? Mathf.Lerp(0.34f, 0.88f, luminance) : Mathf.Lerp(0.48f, 1.0f, luminance);
            return new Color(Mathf.Clamp01(target.r * multiplier), Mathf.Clamp01(target.g * multiplier), Mathf.Clamp01(target.b * multiplier), alpha);
        }

        private static byte[] GetTwoToneGeometryMask(Renderer renderer, int materialIndex, int width, int height, byte styleMode)
        {
            return null;
        }

        /// <summary>
        /// Returns a cached, recoloured copy of a texture. The source is blitted through a
        /// temporary RenderTexture so even non-readable textures can be read back. Each pixel is
        /// then recoloured by the style's rule and blended toward the result by tint strength.
        /// Returns null for a null source or on an exception; the temporary RenderTexture and the
        /// active target are cleaned up either way.
        /// </summary>
        private static Texture2D GetTintedTexture(
            Texture source,
            Color tint,
            byte skinIndex,
            byte styleMode,
            byte stripeSecondarySkinIndex,
            Color stripeSecondaryTint,
            string propertyName,
            float tintStrength)
        {
            if (source == null) return null;

            Color32 tintKey = tint;
            Color32 secondaryKey = stripeSecondaryTint;
            // The key includes the source instance, both byte colours, slot, style, secondary slot,
            // property and tint strength. Any input that changes the pixels must be part of this
            // key, or a stale texture is reused.
            string key = source.GetInstanceID().ToString(CultureInfo.InvariantCulture) + "_" + skinIndex + "_" + styleMode.ToString(CultureInfo.InvariantCulture) + "_" + stripeSecondarySkinIndex.ToString(CultureInfo.InvariantCulture) + "_T" + tintKey.r.ToString(CultureInfo.InvariantCulture) + "_" + tintKey.g.ToString(CultureInfo.InvariantCulture) + "_" + tintKey.b.ToString(CultureInfo.InvariantCulture) + "_S" + secondaryKey.r.ToString(CultureInfo.InvariantCulture) + "_" + secondaryKey.g.ToString(CultureInfo.InvariantCulture) + "_" + secondaryKey.b.ToString(CultureInfo.InvariantCulture) + "_" + propertyName + "_K" + tintStrength.ToString(CultureInfo.InvariantCulture) + (IsTwoToneLayoutStyle(styleMode) ? "_G" + (_activeHullTextureRenderer != null ? _activeHullTextureRenderer.GetInstanceID().ToString(CultureInfo.InvariantCulture) : "0") + "_M" + _activeHullTextureMaterialIndex.ToString(CultureInfo.InvariantCulture) : string.Empty);
            Texture2D cached;
            if (TintedTextureCache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            RenderTexture source_rt = null;
            RenderTexture previousRT = RenderTexture.active;
            Texture2D result = null;
            try
            {
                int width = Mathf.Max(1, source.width);
                int height = Mathf.Max(1, source.height);

                // Copy the source through a temporary render texture so it can be read back.
                source_rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                Graphics.Blit(source, source_rt);
                RenderTexture.active = source_rt;

                result = new Texture2D(width, height, TextureFormat.RGBA32, false);
                result.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                result.Apply(false, false);

                Color[] pixels = result.GetPixels();
                byte[] twoToneMask = IsTwoToneLayoutStyle(styleMode) ? GetTwoToneGeometryMask(_activeHullTextureRenderer, _activeHullTextureMaterialIndex, width, height, styleMode) : null;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color p = pixels[i];

                    // Preserve the authored light/dark values.
                    float luminance = p.r * 0.299f + p.g * 0.587f + p.b * 0.114f;
                    float shade = Mathf.Lerp(0.55f, 1.18f, luminance);

                    bool stripesStyle = IsStripesStyle(styleMode);
                    bool glassStyle = styleMode == FinishModeGlass;
                    bool twoToneStyle = IsTwoToneLayoutStyle(styleMode);
                    bool fadeStyle = IsBlackColorFadeStyle(styleMode);
                    bool camoTwoColorStyle = IsCamoTwoColorStyle(styleMode);

                    Color newColor;
                    if (twoToneStyle)
                    {
                        // Blend between the primary and secondary tint using the geometry mask.
                        float t = Mathf.Lerp(0.3f, 1.08f, luminance);
                        Color tintHalf = new Color(Mathf.Clamp01(tint.r * t), Mathf.Clamp01(tint.g * t), Mathf.Clamp01(tint.b * t), p.a);
                        Color secondaryHalf = new Color(Mathf.Clamp01(stripeSecondaryTint.r * t), Mathf.Clamp01(stripeSecondaryTint.g * t), Mathf.Clamp01(stripeSecondaryTint.b * t), p.a);
                        float halfFade = (twoToneMask != null && i >= 0 && i < twoToneMask.Length) ? twoToneMask[i] / 255f : 0f;
                        newColor = Color.Lerp(tintHalf, secondaryHalf, halfFade);
                    }
                    else if (camoTwoColorStyle)
                    {
                        // Camo: light authored patches take the selected colour,
                        // dark ones the secondary colour.
                        float camoWeight = GetCamoPrimaryWeight(p);
                        Color selected = new Color(tint.r, tint.g, tint.b, p.a);
                        Color secondary = new Color(stripeSecondaryTint.r, stripeSecondaryTint.g, stripeSecondaryTint.b, p.a);
                        newColor = Color.Lerp(secondary, selected, camoWeight);
                    }
                    else if (fadeStyle)
                    {
                        // The contour measures how far blue exceeds the larger of red and green,
                        // ramping from 0.035 to 0.22, gated by brightness ramping from 0.06 to
                        // 0.30. A pixel of (0.1, 0.1, 0.4) scores 1 and takes the target colour.
                        // Neutral grey scores 0; Black & Fade leaves it as authored and Dual Fade
                        // gives it the secondary.
                        float warmDominance = Mathf.Max(p.r, p.g);
                        float blueExcess = p.b - warmDominance;
                        float authoredBrightness = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                        float blueContour = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.035f, 0.220f, blueExcess));
                        blueContour *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.060f, 0.300f, authoredBrightness));
                        if (IsDualFadeStyle(styleMode))
                        {
                            Color target = new Color(tint.r, tint.g, tint.b, p.a);
                            Color secondary = new Color(stripeSecondaryTint.r, stripeSecondaryTint.g, stripeSecondaryTint.b, p.a);
                            newColor = Color.Lerp(secondary, target, blueContour);
                        }
                        else
                        {
                            // Black & Fade scales the tint from 0.48 to 1.08 by the authored
                            // brightness, so bright blue areas stay bright after recolouring.
                            float fadeBrightness = Mathf.Lerp(0.48f, 1.08f, Mathf.Clamp01(authoredBrightness));
                            Color fadeTint = new Color(
                                Mathf.Clamp01(tint.r * fadeBrightness),
                                Mathf.Clamp01(tint.g * fadeBrightness),
                                Mathf.Clamp01(tint.b * fadeBrightness),
                                p.a);
                            newColor = Color.Lerp(p, fadeTint, blueContour);
                        }
                    }
                    else if (stripesStyle)
                    {
                        // Stripes: blend between the secondary and primary colour by
                        // palette weight.
                        float stripeWeight = GetStripesPrimaryWeight(p, luminance);
                        Color target = new Color(tint.r, tint.g, tint.b, p.a);
                        Color secondary = new Color(stripeSecondaryTint.r, stripeSecondaryTint.g, stripeSecondaryTint.b, p.a);
                        newColor = Color.Lerp(secondary, target, stripeWeight);
                    }
                    else if (skinIndex == BlackSkinIndex)
                    {
                        // Black maps luminance to greys from 0.015 to 0.18, with blue 3% higher,
                        // so wood grain still shows faintly.
                        float k = Mathf.Lerp(0.015f, 0.18f, luminance);
                        newColor = new Color(k, k, k * 1.03f, p.a);
                    }
                    else if (skinIndex == WhiteSkinIndex)
                    {
                        float k = Mathf.Lerp(0.62f, 1.00f, luminance);
                        newColor = new Color(k, k, k, p.a);
                    }
                    else
                    {
                        // Example for the default branch: luminance 0.5 gives a shade of 0.68, so
                        // red (0.8, 0.1, 0.1) becomes (0.544, 0.068, 0.068). With strength 0.90
                        // applied below, a mid-grey pixel ends up at about (0.54, 0.11, 0.11).
                        float saturatedShade = Mathf.Lerp(0.28f, 1.08f, luminance);
                        newColor = new Color(Mathf.Clamp01(tint.r * saturatedShade), Mathf.Clamp01(tint.g * saturatedShade), Mathf.Clamp01(tint.b * saturatedShade), p.a);
                    }

                    // Stripes, the fades and Camo replace the pixel completely. Only the
                    // single-colour branches are softened by tint strength.
                    Color adjusted = Color.Lerp(p, newColor, (stripesStyle || fadeStyle || camoTwoColorStyle) ? 1.0f : Mathf.Clamp01(tintStrength));
                    if (glassStyle)
                    {
                        // Glass keeps most of the authored alpha.
                        adjusted.a = Mathf.Clamp01(p.a * 0.95f);
                    }
                    pixels[i] = adjusted;
                }

                result.SetPixels(pixels);
                // The second true drops the CPU copy. The cached texture cannot be read back after
                // this point.
                result.Apply(false, true);
                result.name = "SyrolorSkin" + skinIndex + "_" + propertyName + "_" + source.name;
                result.wrapMode = source.wrapMode;
                result.filterMode = source.filterMode;
                result.anisoLevel = source.anisoLevel;

                // The cache now owns the texture, and clearing the local keeps the finally block
                // from destroying it.
                TintedTextureCache[key] = result;
                result = null; // ownership moved to cache
                return TintedTextureCache[key];
            }
            catch
            {
                return null;
            }
            finally
            {
                RenderTexture.active = previousRT;
                if (source_rt != null)
                {
                    RenderTexture.ReleaseTemporary(source_rt);
                }
                if (result != null)
                {
                    try { UnityEngine.Object.Destroy(result); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Zeroes every emission, emissive or glow property (colours to black keeping alpha,
        /// numbers to 0, textures to black). Every other colour becomes white with its alpha kept,
        /// so the tinted textures show unaltered. Returns true if any property was written.
        /// </summary>
        private static bool ApplyNonEmissiveStripesShaderGraphProperties(Material material)
        {
            if (material == null || material.shader == null)
            {
                return false;
            }

            Shader shader = material.shader;
            int count;
            try
            {
                count = shader.GetPropertyCount();
            }
            catch
            {
                return false;
            }

            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    ShaderPropertyType type = shader.GetPropertyType(i);
                    string name = shader.GetPropertyName(i);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    string lowered = name.ToLowerInvariant();
                    bool emissionProperty = lowered.Contains("emission") || lowered.Contains("emissive") || lowered.Contains("glow");
                    if (emissionProperty)
                    {
                        if (type == ShaderPropertyType.Color)
                        {
                            Color c = material.GetColor(name);
                            material.SetColor(name, new Color(0f, 0f, 0f, c.a));
                            changed = true;
                        }
                        else if (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range)
                        {
                            material.SetFloat(name, 0f);
                            changed = true;
                        }
                        else if (type == ShaderPropertyType.Texture)
                        {
                            material.SetTexture(name, Texture2D.blackTexture);
                            changed = true;
                        }
                        continue;
                    }

                    if (type != ShaderPropertyType.Color)
                    {
                        continue;
                    }

                    // Keep alpha/transparency out of the colour writes too.
                    Color authored = material.GetColor(name);
                    material.SetColor(name, new Color(1f, 1f, 1f, authored.a));
                    changed = true;
                }
                catch
                {
                }
            }

            try { material.DisableKeyword("_EMISSION"); } catch { }
            try { material.DisableKeyword("_EMISSIVE_COLOR_MAP"); } catch { }
            try { material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None; } catch { }
            return changed;
        }

        /// <summary>
        /// Neutralizes colours and emission the same way as the Stripes version, then also zeroes a
        /// fixed list of emission and glow properties and turns off four emission keywords. The two
        /// tint arguments are not written into the material.
        /// </summary>
        private static bool ApplyCamoShaderGraphColorProperties(Material material, Color primaryTint, Color secondaryTint)
        {
            if (material == null || material.shader == null)
            {
                return false;
            }

            Shader shader = material.shader;
            int count;
            try
            {
                count = shader.GetPropertyCount();
            }
            catch
            {
                return false;
            }

            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    ShaderPropertyType type = shader.GetPropertyType(i);
                    string name = shader.GetPropertyName(i);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    string lowered = name.ToLowerInvariant();
                    bool emissionProperty = lowered.Contains("emission") || lowered.Contains("emissive") || lowered.Contains("glow");
                    if (emissionProperty)
                    {
                        if (type == ShaderPropertyType.Color)
                        {
                            Color c = material.GetColor(name);
                            material.SetColor(name, new Color(0f, 0f, 0f, c.a));
                            changed = true;
                        }
                        else if (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range)
                        {
                            material.SetFloat(name, 0f);
                            changed = true;
                        }
                        else if (type == ShaderPropertyType.Texture)
                        {
                            material.SetTexture(name, Texture2D.blackTexture);
                            changed = true;
                        }
                        continue;
                    }

                    if (type != ShaderPropertyType.Color)
                    {
                        continue;
                    }

                    // Neutral white colour properties; the tinted textures carry the colours.
                    Color authored = material.GetColor(name);
                    material.SetColor(name, new Color(1f, 1f, 1f, authored.a));
                    changed = true;
                }
                catch
                {
                }
            }

            SetColorIfPresent(material, "_EmissionColor", Color.black);
            SetColorIfPresent(material, "_EmissiveColor", Color.black);
            SetColorIfPresent(material, "_GlowColor", Color.black);
            SetFloatIfPresent(material, "_EmissionScaleUI", 0f);
            SetFloatIfPresent(material, "_EmissionStrength", 0f);
            SetFloatIfPresent(material, "_EmissiveIntensity", 0f);
            SetFloatIfPresent(material, "_EmissionIntensity", 0f);
            SetFloatIfPresent(material, "_GlowStrength", 0f);
            SetFloatIfPresent(material, "_GlowIntensity", 0f);
            try
            {
                material.DisableKeyword("_EMISSION");
                material.DisableKeyword("EMISSION");
                material.DisableKeyword("_EMISSIVE_COLOR_MAP");
                material.DisableKeyword("_EMISSIVE_COLOR_MAP_ON");
            }
            catch
            {
            }
            return changed;
        }

        /// <summary>
        /// Sets _EmissionColor and every colour property named like emission, emissive or glow to
        /// black, and disables the _EMISSION keyword.
        /// </summary>
        private static void ReduceWhiteControlGlow(Material material)
        {
            if (material == null || material.shader == null) return;

            Color dim = new Color(0f, 0f, 0f, 1f);
            try
            {
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", dim);
                material.DisableKeyword("_EMISSION");
            }
            catch
            {
            }

            Shader shader = material.shader;
            int count;
            try { count = shader.GetPropertyCount(); } catch { return; }
            for (int i = 0; i < count; i++)
            {
                try
                {
                    if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                    string name = shader.GetPropertyName(i);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    string lowered = name.ToLowerInvariant();
                    if (!lowered.Contains("emission") && !lowered.Contains("emissive") && !lowered.Contains("glow")) continue;
                    material.SetColor(name, dim);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sets every non-emission colour property to white with its alpha kept. Unlike the Stripes
        /// and Camo versions, emission properties and keywords are left alone.
        /// </summary>
        private static bool NeutralizeFadeShaderColorProperties(Material material)
        {
            if (material == null || material.shader == null)
            {
                return false;
            }

            Shader shader = material.shader;
            int count;
            try
            {
                count = shader.GetPropertyCount();
            }
            catch
            {
                return false;
            }

            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                ShaderPropertyType type;
                string name;
                try
                {
                    type = shader.GetPropertyType(i);
                    if (type != ShaderPropertyType.Color)
                    {
                        continue;
                    }
                    name = shader.GetPropertyName(i);
                }
                catch
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                string lowered = name.ToLowerInvariant();
                bool emissionProperty = lowered.Contains("emission") || lowered.Contains("emissive") || lowered.Contains("glow");
                if (emissionProperty)
                {
                    continue;
                }

                try
                {
                    Color c = material.GetColor(name);
                    material.SetColor(name, new Color(1f, 1f, 1f, c.a));
                    changed = true;
                }
                catch
                {
                }
            }
            return changed;
        }

        /// <summary>
        /// Writes the tint, alpha included, into every Color property whose name lacks emission,
        /// emissive or glow. That includes properties such as specular or rim colours if the shader
        /// has them. Returns true if at least one write succeeded.
        /// </summary>
        private static bool ApplyShaderGraphColorProperties(Material material, Color tint)
        {
            if (material == null || material.shader == null)
            {
                return false;
            }

            Shader shader = material.shader;
            int count;
            try
            {
                count = shader.GetPropertyCount();
            }
            catch
            {
                return false;
            }

            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                ShaderPropertyType type;
                string name;
                try
                {
                    type = shader.GetPropertyType(i);
                    if (type != ShaderPropertyType.Color)
                    {
                        continue;
                    }
                    name = shader.GetPropertyName(i);
                }
                catch
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                string lowered = name.ToLowerInvariant();
                bool emissionProperty = lowered.Contains("emission") || lowered.Contains("emissive") || lowered.Contains("glow");
                if (emissionProperty)
                {
                    continue;
                }

                try
                {
                    material.SetColor(name, tint);
                    changed = true;
                }
                catch
                {
                }
            }

            return changed;
        }

        /// <summary>
        /// Like SetColorIfPresent, but reports whether the property existed and the write
        /// succeeded.
        /// </summary>
        private static bool SetColorIfPresentReturning(Material material, string property, Color value)
        {
            if (material == null) return false;
            try
            {
                if (!material.HasProperty(property))
                {
                    return false;
                }
                material.SetColor(property, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies queue, instancing, double-sided GI and GI flags one by one, so a failure on one
        /// setting does not stop the rest.
        /// </summary>
        private static void CopyMaterialRenderSettings(Material source, Material destination)
        {
            if (source == null || destination == null) return;
            try { destination.renderQueue = source.renderQueue; } catch { }
            try { destination.enableInstancing = source.enableInstancing; } catch { }
            try { destination.doubleSidedGI = source.doubleSidedGI; } catch { }
            try { destination.globalIlluminationFlags = source.globalIlluminationFlags; } catch { }
        }

        /// <summary>
        /// Returns the source shader if it is supported. Otherwise it returns the first supported
        /// shader from the list, which runs from lit to unlit, or null.
        /// </summary>
        private static Shader FindForcedShader(Shader sourceShader)
        {
            if (sourceShader != null && sourceShader.isSupported)
            {
                return sourceShader;
            }

            string[] candidates = new string[]
            {
                "Universal Render Pipeline/Lit",
                "HDRP/Lit",
                "Standard",
                "Universal Render Pipeline/Unlit",
                "HDRP/Unlit",
                "Unlit/Color"
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                Shader shader = null;
                try { shader = Shader.Find(candidates[i]); }
                catch { shader = null; }
                if (shader != null && shader.isSupported)
                {
                    return shader;
                }
            }

            return null;
        }

        private static void SetColorIfPresent(Material material, string property, Color value)
        {
            if (material == null) return;
            try
            {
                if (material.HasProperty(property))
                {
                    material.SetColor(property, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null value returns without touching the material, so this helper cannot clear a
        /// texture property.
        /// </summary>
        private static void SetTextureIfPresent(Material material, string property, Texture value)
        {
            if (material == null || value == null) return;
            try
            {
                if (material.HasProperty(property))
                {
                    material.SetTexture(property, value);
                }
            }
            catch
            {
            }
        }

        private static void SetFloatIfPresent(Material material, string property, float value)
        {
            if (material == null) return;
            try
            {
                if (material.HasProperty(property))
                {
                    material.SetFloat(property, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rewrites metallic, smoothness and related values on the boat's prefixed hull materials
        /// to match the current finish. UpdateCustomSkins calls it on every pass, so changes made
        /// to those materials elsewhere are overwritten within 0.2 s. Other boats are unaffected,
        /// because each boat has its own clones.
        /// </summary>
        private static void EnsureFinishMaterialState(Boat boat)
        {
            if (boat == null) return;

            byte mode = GetStyleMode(boat);
            bool metallicFinish = mode == FinishModeMetallic
                || mode == FinishModeCamoMetallic
                || mode == FinishModeStripesMetallic
                || mode == FinishModeChrome
                || mode == FinishModeBrushedMetal
                // Active chrome custom variants reuse the chrome finish path.
                || mode == FinishModeBlackColorFadeChrome
                || mode == FinishModeDualFadeChrome;

            Renderer[] renderers;
            try
            {
                renderers = boat.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                return;
            }
            if (renderers == null || renderers.Length == 0) return;

            HashSet<Renderer> targetRenderers = FindHullRenderers(renderers);
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                Renderer renderer = renderers[ri];
                if (renderer == null || !targetRenderers.Contains(renderer)) continue;

                Material[] materials;
                try { materials = renderer.sharedMaterials; }
                catch { continue; }
                if (materials == null) continue;

                for (int mi = 0; mi < materials.Length; mi++)
                {
                    Material material = materials[mi];
                    if (material == null || string.IsNullOrWhiteSpace(material.name)) continue;
                    if (!material.name.StartsWith(CustomMaterialPrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Brushed Metal and the two chrome fades use fixed values written straight to
                    // the known property names. Dual Fade Chrome is deliberately softer: metallic
                    // 0.72, smoothness 0.68, reflections 0.70.
                    if (mode == FinishModeBrushedMetal)
                    {
                        // Full metallic, high smoothness, specular and reflections on.
                        SetFloatIfPresent(material, "_Metallic", 1.0f);
                        SetFloatIfPresent(material, "_MetallicMetallicness", 1.0f);
                        SetFloatIfPresent(material, "_Smoothness", 0.90f);
                        SetFloatIfPresent(material, "_MetallicSmoothness", 0.90f);
                        SetFloatIfPresent(material, "_PlasticSmoothness", 0.90f);
                        SetFloatIfPresent(material, "_Glossiness", 0.90f);
                        SetFloatIfPresent(material, "_SpecularHighlights", 1.0f);
                        SetFloatIfPresent(material, "_EnvironmentReflections", 1.0f);
                    }
                    else if (mode == FinishModeDualFadeChrome)
                    {
                        // Keep the dual-colour pattern textures and add a
                        // partially metallic chrome response.
                        SetFloatIfPresent(material, "_Metallic", 0.72f);
                        SetFloatIfPresent(material, "_MetallicMetallicness", 0.72f);
                        SetFloatIfPresent(material, "_PlasticMetallicness", 0.72f);
                        SetFloatIfPresent(material, "_Smoothness", 0.68f);
                        SetFloatIfPresent(material, "_MetallicSmoothness", 0.68f);
                        SetFloatIfPresent(material, "_PlasticSmoothness", 0.68f);
                        SetFloatIfPresent(material, "_Glossiness", 0.68f);
                        SetFloatIfPresent(material, "_GlossMapScale", 0.68f);
                        SetFloatIfPresent(material, "_SpecularHighlights", 1.0f);
                        SetFloatIfPresent(material, "_EnvironmentReflections", 0.70f);
                        SetColorIfPresent(material, "_SpecColor", new Color(0.72f, 0.72f, 0.72f, 1f));
                    }
                    else if (mode == FinishModeBlackColorFadeChrome)
                    {
                        SetFloatIfPresent(material, "_Metallic", 1.0f);
                        SetFloatIfPresent(material, "_MetallicMetallicness", 1.0f);
                        SetFloatIfPresent(material, "_PlasticMetallicness", 1.0f);
                        SetFloatIfPresent(material, "_Smoothness", 0.95f);
                        SetFloatIfPresent(material, "_MetallicSmoothness", 0.95f);
                        SetFloatIfPresent(material, "_PlasticSmoothness", 0.95f);
                        SetFloatIfPresent(material, "_Glossiness", 0.95f);
                        SetFloatIfPresent(material, "_GlossMapScale", 0.95f);
                        SetFloatIfPresent(material, "_SpecularHighlights", 1.0f);
                        SetFloatIfPresent(material, "_EnvironmentReflections", 1.0f);
                        SetColorIfPresent(material, "_SpecColor", Color.white);
                    }
                    else
                    {
                        // Every other mode, Wood included, gets 0.82 metallic and 0.58 smoothness
                        // for metallic finishes, otherwise 0.02 and 0.24. Wood clones therefore
                        // lose their authored values on the first refresh pass.
                        ApplyFinishProperties(material, metallicFinish);
                        try
                        {
                            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallicFinish ? 0.82f : 0.02f);
                            if (material.HasProperty("_MetallicMetallicness")) material.SetFloat("_MetallicMetallicness", metallicFinish ? 0.82f : 0.02f);
                            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", metallicFinish ? 0.58f : 0.24f);
                            if (material.HasProperty("_MetallicSmoothness")) material.SetFloat("_MetallicSmoothness", metallicFinish ? 0.58f : 0.24f);
                            if (material.HasProperty("_PlasticSmoothness")) material.SetFloat("_PlasticSmoothness", metallicFinish ? 0.58f : 0.24f);
                            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", metallicFinish ? 0.58f : 0.24f);
                        }
                        catch
                        {
                        }
                        // Chrome, Glass and Matte values go on last, over the generic pair above.
                        if (mode == FinishModeChrome || mode == FinishModeGlass || mode == FinishModeMatte)
                        {
                            ApplyMaterialStyleProperties(material, mode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when every hull renderer with at least one replaceable material carries a material
        /// named for this slot and finish. Renderers holding only keep-original or null materials
        /// are not counted. For example, three counted renderers with only two matching gives
        /// false, and UpdateCustomSkins rebuilds.
        /// </summary>
        private static bool HasForcedSkinMaterials(Boat boat, byte skinIndex)
        {
            if (boat == null) return false;

            Renderer[] renderers;
            try
            {
                renderers = boat.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                return false;
            }

            if (renderers == null) return false;

            byte styleMode = GetStyleMode(boat);
            string prefix = CustomMaterialPrefix + skinIndex + "_S" + styleMode + "_";
            string camoPrefix = CustomMaterialPrefix + "CAMO_" + skinIndex + "_";

            HashSet<Renderer> targetRenderers = FindHullRenderers(renderers);
            int targetCount = 0;
            int targetForced = 0;

            for (int ri = 0; ri < renderers.Length; ri++)
            {
                Renderer renderer = renderers[ri];
                if (renderer == null || !targetRenderers.Contains(renderer)) continue;

                Material[] materials;
                try { materials = renderer.sharedMaterials; }
                catch { continue; }

                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                bool touchedRenderer = false;
                bool forcedRenderer = false;
                for (int mi = 0; mi < materials.Length; mi++)
                {
                    Material material = materials[mi];
                    if (material == null || ShouldKeepOriginalMaterial(material))
                    {
                        continue;
                    }

                    touchedRenderer = true;
                    if (string.IsNullOrWhiteSpace(material.name))
                    {
                        continue;
                    }

                    // Glass and the special finishes use other name patterns than the clone path,
                    // so several prefixes are accepted. A renderer counts as forced when any one
                    // of its materials matches any one of them.
                    string finishName = GetFinishModeName(styleMode).Replace(" ", string.Empty);
                    string styledPrefix = CustomMaterialPrefix + skinIndex + "_" + finishName + "_";
                    string glassPrefix = CustomMaterialPrefix + skinIndex + "_GLASS_";
                    if (material.name.StartsWith(prefix, StringComparison.Ordinal) ||
                        material.name.StartsWith(styledPrefix, StringComparison.Ordinal) ||
                        material.name.StartsWith(glassPrefix, StringComparison.Ordinal) ||
                        material.name.StartsWith(camoPrefix, StringComparison.Ordinal))
                    {
                        forcedRenderer = true;
                    }
                }

                if (!touchedRenderer) continue;
                targetCount++;
                if (forcedRenderer) targetForced++;
            }

            // Only consider a boat complete when every touched target renderer
            // carries a material for the current skin/finish.
            return targetCount > 0 && targetForced == targetCount;
        }

        internal static void DumpCustomSkinTargets(Boat boat, ManualLogSource logger)
        {
        }

        /// <summary>
        /// Writes a text report of one native skin into the builder and exports each hull texture
        /// as PNG into a subfolder. ServerSetSkin is called to show that skin, and the previous
        /// skin is not restored afterwards.
        /// </summary>
        private static void DumpNativePatternSkin(Boat boat, byte nativeSkinIndex, string label, string runFolder, StringBuilder builder)
        {
            builder.AppendLine("===== " + label + " | NATIVE SKIN " + nativeSkinIndex + " =====");
            string textureFolder = Path.Combine(runFolder, "Skin" + nativeSkinIndex + "_" + label + "_Textures");
            try { Directory.CreateDirectory(textureFolder); } catch { }
            if (boat == null)
            {
                builder.AppendLine("<boat null>");
                return;
            }

            try
            {
                boat.ServerSetSkin(nativeSkinIndex);
            }
            catch (Exception ex)
            {
                builder.AppendLine("ServerSetSkin(" + nativeSkinIndex + ") failed: " + ex);
                return;
            }

            builder.AppendLine("boat.CurSkin=" + boat.CurSkin);
            Renderer[] renderers;
            try { renderers = boat.GetComponentsInChildren<Renderer>(true); }
            catch (Exception ex)
            {
                builder.AppendLine("Renderer read failed: " + ex);
                return;
            }

            HashSet<Renderer> targetRenderers = FindHullRenderers(renderers);
            int targetRendererIndex = 0;
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                Renderer renderer = renderers[ri];
                if (renderer == null || renderer.gameObject == null || !targetRenderers.Contains(renderer)) continue;

                targetRendererIndex++;
                builder.AppendLine();
                // Indices in the report count only hull renderers, starting at 1, so they differ
                // from the positions in the full renderer array.
                builder.AppendLine("[RENDERER " + targetRendererIndex + "] " + GetRendererPath(renderer.transform, boat.transform));
                builder.AppendLine("GameObject=" + renderer.gameObject.name);
                builder.AppendLine("RendererType=" + renderer.GetType().FullName);
                Vector3 size = renderer.bounds.size;
                builder.AppendLine("BoundsSize=" + size.x.ToString("R") + "," + size.y.ToString("R") + "," + size.z.ToString("R"));

                Material[] materials;
                try { materials = renderer.sharedMaterials; }
                catch (Exception ex)
                {
                    builder.AppendLine("sharedMaterials read failed: " + ex);
                    continue;
                }

                if (materials == null || materials.Length == 0)
                {
                    builder.AppendLine("<no materials>");
                    continue;
                }

                for (int mi = 0; mi < materials.Length; mi++)
                {
                    DumpMaterialDetails(materials[mi], nativeSkinIndex, label, targetRendererIndex, mi, textureFolder, builder);
                }
            }

            builder.AppendLine();
            builder.AppendLine("TargetRendererCount=" + targetRendererIndex);
        }

        /// <summary>
        /// Appends one material's textures, each with size, format, scale and offset and exported
        /// as PNG, followed by every shader property with its current value. Floats use round-trip
        /// "R" formatting so values can be compared exactly.
        /// </summary>
        private static void DumpMaterialDetails(Material material, byte nativeSkinIndex, string label, int rendererIndex, int materialIndex, string textureFolder, StringBuilder builder)
        {
            builder.AppendLine();
            builder.AppendLine("  [MATERIAL " + materialIndex + "]");
            if (material == null)
            {
                builder.AppendLine("  <null>");
                return;
            }

            builder.AppendLine("  Name=" + material.name);
            Shader shader = material.shader;
            builder.AppendLine("  Shader=" + (shader == null ? "<null>" : shader.name));

            string[] textureNames = null;
            try { textureNames = material.GetTexturePropertyNames(); }
            catch { textureNames = null; }

            builder.AppendLine("  TEXTURES:");
            if (textureNames == null || textureNames.Length == 0)
            {
                builder.AppendLine("    <none>");
            }
            else
            {
                for (int i = 0; i < textureNames.Length; i++)
                {
                    string propertyName = textureNames[i];
                    Texture texture = null;
                    try { texture = material.GetTexture(propertyName); }
                    catch { }

                    if (texture == null)
                    {
                        builder.AppendLine("    " + propertyName + "=<null>");
                        continue;
                    }

                    string textureType = texture.GetType().FullName;
                    string extra = string.Empty;
                    Texture2D texture2D = texture as Texture2D;
                    if (texture2D != null)
                    {
                        extra = " format=" + texture2D.format + " readable=" + texture2D.isReadable;
                    }
                    Vector2 scale = Vector2.one;
                    Vector2 offset = Vector2.zero;
                    try
                    {
                        scale = material.GetTextureScale(propertyName);
                        offset = material.GetTextureOffset(propertyName);
                    }
                    catch { }
                    builder.AppendLine("    " + propertyName +
                                       " | name=" + texture.name +
                                       " | type=" + textureType +
                                       " | size=" + texture.width + "x" + texture.height + extra +
                                       " | scale=" + scale.x.ToString("R") + "," + scale.y.ToString("R") +
                                       " | offset=" + offset.x.ToString("R") + "," + offset.y.ToString("R"));

                    string exported = ExportTextureAsPng(texture, nativeSkinIndex, label, rendererIndex, materialIndex, propertyName, textureFolder);
                    if (!string.IsNullOrWhiteSpace(exported))
                    {
                        builder.AppendLine("      PNG=" + exported);
                    }
                }
            }

            builder.AppendLine("  SHADER_PROPERTIES:");
            if (shader == null)
            {
                builder.AppendLine("    <shader null>");
                return;
            }

            int count;
            try { count = shader.GetPropertyCount(); }
            catch (Exception ex)
            {
                builder.AppendLine("    GetPropertyCount failed: " + ex);
                return;
            }

            for (int i = 0; i < count; i++)
            {
                string name;
                string description;
                ShaderPropertyType type;
                try
                {
                    name = shader.GetPropertyName(i);
                    description = shader.GetPropertyDescription(i);
                    type = shader.GetPropertyType(i);
                }
                catch (Exception ex)
                {
                    builder.AppendLine("    P" + i + " read failed: " + ex);
                    continue;
                }

                builder.Append("    P" + i + " | " + type + " | " + name);
                if (!string.IsNullOrWhiteSpace(description))
                {
                    builder.Append(" | desc=" + description);
                }

                try
                {
                    switch (type)
                    {
                        case ShaderPropertyType.Color:
                            Color c = material.GetColor(name);
                            builder.Append(" | value=RGBA(" +
                                           c.r.ToString("R") + "," +
                                           c.g.ToString("R") + "," +
                                           c.b.ToString("R") + "," +
                                           c.a.ToString("R") + ")");
                            break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            float f = material.GetFloat(name);
                            builder.Append(" | value=" + f.ToString("R"));
                            break;
                        case ShaderPropertyType.Vector:
                            Vector4 v = material.GetVector(name);
                            builder.Append(" | value=(" +
                                           v.x.ToString("R") + "," +
                                           v.y.ToString("R") + "," +
                                           v.z.ToString("R") + "," +
                                           v.w.ToString("R") + ")");
                            break;
                        case ShaderPropertyType.Texture:
                            Texture tex = material.GetTexture(name);
                            builder.Append(" | value=" + (tex == null ? "<null>" : tex.name));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    builder.Append(" | value-read-failed=" + ex.GetType().Name + ": " + ex.Message);
                }

                builder.AppendLine();
            }
        }

        /// <summary>
        /// Exports a texture as PNG using the same blit and ReadPixels approach as
        /// GetTintedTexture, so non-readable textures work too. Returns the written path, or null
        /// on any failure. The temporary texture is freed and the active target is restored either
        /// way.
        /// </summary>
        private static string ExportTextureAsPng(Texture source, byte nativeSkinIndex, string label, int rendererIndex, int materialIndex, string propertyName, string textureFolder)
        {
            if (source == null || string.IsNullOrWhiteSpace(textureFolder))
            {
                return null;
            }

            RenderTexture temp = null;
            RenderTexture previous = RenderTexture.active;
            Texture2D readable = null;
            try
            {
                int width = Mathf.Max(1, source.width);
                int height = Mathf.Max(1, source.height);

                temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                readable = new Texture2D(width, height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                readable.Apply(false, false);

                byte[] png = readable.EncodeToPNG();
                if (png == null || png.Length == 0)
                {
                    return null;
                }

                string safeLabel = SanitizeDumpFileName(label);
                string safeProperty = SanitizeDumpFileName(propertyName);
                string safeTextureName = SanitizeDumpFileName(source.name);
                string fileName = "Skin" + nativeSkinIndex + "_" + safeLabel + "_R" + rendererIndex + "_M" + materialIndex + "_" + safeProperty + "_" + safeTextureName + ".png";
                string path = Path.Combine(textureFolder, fileName);
                File.WriteAllBytes(path, png);
                return path;
            }
            catch
            {
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                if (temp != null)
                {
                    RenderTexture.ReleaseTemporary(temp);
                }
                if (readable != null)
                {
                    try { UnityEngine.Object.Destroy(readable); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name on the running platform with
        /// '_'. Empty or whitespace input becomes "unnamed".
        /// </summary>
        private static string SanitizeDumpFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unnamed";
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool bad = false;
                for (int j = 0; j < invalid.Length; j++)
                {
                    if (c == invalid[j]) { bad = true; break; }
                }
                sb.Append(bad ? '_' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Drops the palette hull colour, the shared Dual Fade and Stripes secondary colour, and
        /// all applied records, so the next palette call rebuilds. Nothing is rebuilt here. Stripes
        /// falls back to its slot colour on the next rebuild, because the secondary lookup reads
        /// the Dual Fade dictionary cleared here.
        /// </summary>
        internal static void ClearScreenshotPaletteColor(Boat boat)
        {
            if (boat == null) return;
            ScreenshotPaletteHullColors.Remove(boat);
            ScreenshotPaletteDualFadeSecondaryColors.Remove(boat);
            ScreenshotPaletteHullAppliedColors.Remove(boat);
            ScreenshotPaletteHullAppliedStyles.Remove(boat);
            ScreenshotPaletteStripeAppliedColors.Remove(boat);
            ScreenshotPaletteStripeAppliedStyles.Remove(boat);
        }

        /// <summary>
        /// Clears the stripe secondary entry and the stripe applied records. The Dual Fade
        /// dictionary, which the stripe tint actually reads, keeps its colour until
        /// ClearScreenshotPaletteColor.
        /// </summary>
        internal static void ClearScreenshotStripeSecondaryColor(Boat boat)
        {
            if (boat == null) return;
            ScreenshotPaletteStripeSecondaryColors.Remove(boat);
            ScreenshotPaletteStripeAppliedColors.Remove(boat);
            ScreenshotPaletteStripeAppliedStyles.Remove(boat);
        }

        // Palette secondary (stripe) colour. It is stored for both the Stripes and
        // Dual Fade paths so whichever style is active picks it up on rebuild.
        internal static bool ApplyScreenshotStripeSecondaryColor(Boat boat, Color color)
        {
            if (boat == null) return false;

            ScreenshotPaletteDualFadeSecondaryColors[boat] = color;
            ScreenshotPaletteStripeSecondaryColors[boat] = color;

            byte styleMode = GetStyleMode(boat);
            // Outside Stripes the colour is only stored and picked up by the next rebuild.
            // Clearing the applied records makes a later call in Stripes rebuild instead of
            // returning early.
            if (!IsStripesStyle(styleMode))
            {
                ScreenshotPaletteStripeAppliedColors.Remove(boat);
                ScreenshotPaletteStripeAppliedStyles.Remove(boat);
                return true;
            }

            Color lastAppliedColor;
            byte lastAppliedStyle;
            // Channels within 0.0001 count as the same colour. An identical colour, the same style
            // and intact materials return true without rebuilding.
            bool sameAppliedState = ScreenshotPaletteStripeAppliedColors.TryGetValue(boat, out lastAppliedColor) &&
                                    Mathf.Abs(lastAppliedColor.r - color.r) < 0.0001f &&
                                    Mathf.Abs(lastAppliedColor.g - color.g) < 0.0001f &&
                                    Mathf.Abs(lastAppliedColor.b - color.b) < 0.0001f &&
                                    Mathf.Abs(lastAppliedColor.a - color.a) < 0.0001f;
            bool sameAppliedStyle = ScreenshotPaletteStripeAppliedStyles.TryGetValue(boat, out lastAppliedStyle) && lastAppliedStyle == styleMode;
            byte skinIndex = GetSkinIndex(boat);
            // A boat still on a native skin is moved to slot 14 here without calling
            // SetNativeBaseSkin. If its CurSkin differs from the style's base skin, the next
            // UpdateCustomSkins pass sets the base skin and rebuilds.
            if (skinIndex <= MaximumGameSkinIndex || skinIndex > MaximumSkinIndex)
            {
                skinIndex = RedSkinIndex;
            }
            CustomSkinSlots[boat] = skinIndex;
            if (sameAppliedState && sameAppliedStyle && HasForcedSkinMaterials(boat, skinIndex))
            {
                return true;
            }

            bool ok = RebuildCustomSkin(boat, skinIndex, true);
            if (ok)
            {
                ScreenshotPaletteStripeAppliedColors[boat] = color;
                ScreenshotPaletteStripeAppliedStyles[boat] = styleMode;
                RememberLastCustomSelection(boat);
            }
            return ok;
        }

        /// <summary>
        /// Stores the secondary for the fade and Camo styles. Stripes defers to the stripe setter,
        /// and any other style just stores the colour for later and returns true. Fade and Camo
        /// rebuild on every call, with no applied-state shortcut.
        /// </summary>
        internal static bool ApplyScreenshotDualFadeSecondaryColor(Boat boat, Color color)
        {
            if (boat == null) return false;

            ScreenshotPaletteDualFadeSecondaryColors[boat] = color;

            byte styleMode = GetStyleMode(boat);
            if (IsStripesStyle(styleMode))
            {
                return ApplyScreenshotStripeSecondaryColor(boat, color);
            }

            if (!UsesFadeSecondaryPaletteStyle(styleMode))
            {
                return true;
            }

            byte skinIndex = GetSkinIndex(boat);
            if (skinIndex <= MaximumGameSkinIndex || skinIndex > MaximumSkinIndex)
            {
                skinIndex = RedSkinIndex;
            }

            CustomSkinSlots[boat] = skinIndex;
            return RebuildCustomSkin(boat, skinIndex, captureOriginals: true);
        }

        /// <summary>
        /// Sets the palette hull colour and rebuilds with it at tint strength 0.98. A native-skin
        /// boat becomes slot 14 with a Wood finish if it has none. The same colour within 0.0001,
        /// the same style and intact materials skip the rebuild.
        /// </summary>
        internal static bool ApplyScreenshotPaletteColor(Boat boat, Color color)
        {
            if (boat == null) return false;

            ScreenshotPaletteHullColors[boat] = color;
            byte skinIndex = GetSkinIndex(boat);
            if (skinIndex <= MaximumGameSkinIndex || skinIndex > MaximumSkinIndex)
            {
                skinIndex = RedSkinIndex;
            }
            CustomSkinSlots[boat] = skinIndex;
            if (!SkinStyleModes.ContainsKey(boat))
            {
                SkinStyleModes[boat] = FinishModeWood;
            }
            byte styleMode = GetStyleMode(boat);
            Color lastAppliedHullColor;
            byte lastAppliedHullStyle;
            bool sameAppliedState =
                ScreenshotPaletteHullAppliedColors.TryGetValue(boat, out lastAppliedHullColor) &&
                Mathf.Abs(lastAppliedHullColor.r - color.r) < 0.0001f &&
                Mathf.Abs(lastAppliedHullColor.g - color.g) < 0.0001f &&
                Mathf.Abs(lastAppliedHullColor.b - color.b) < 0.0001f &&
                Mathf.Abs(lastAppliedHullColor.a - color.a) < 0.0001f;
            bool sameAppliedStyle = ScreenshotPaletteHullAppliedStyles.TryGetValue(boat, out lastAppliedHullStyle) && lastAppliedHullStyle == styleMode;
            if (sameAppliedState && sameAppliedStyle && HasForcedSkinMaterials(boat, skinIndex))
            {
                return true;
            }

            bool ok = RebuildCustomSkin(boat, skinIndex, true);
            if (ok)
            {
                ScreenshotPaletteHullAppliedColors[boat] = color;
                ScreenshotPaletteHullAppliedStyles[boat] = styleMode;
                RememberLastCustomSelection(boat);
            }
            return ok;
        }

        /// <summary>
        /// Selects renderers whose GameObject is named exactly Plank, Boat, Boat.001 or Boat2,
        /// ignoring case, after dropping any that ShouldSkipRenderer rejects. For example, a "Boat"
        /// mesh under a parent named "Motor" is excluded. Returns an empty set, never null.
        /// </summary>
        private static HashSet<Renderer> FindHullRenderers(Renderer[] renderers)
        {
            HashSet<Renderer> matches = new HashSet<Renderer>();
            if (renderers == null || renderers.Length == 0)
            {
                return matches;
            }

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.gameObject == null || ShouldSkipRenderer(renderer)) continue;

                string objectName = string.IsNullOrWhiteSpace(renderer.gameObject.name) ? string.Empty : renderer.gameObject.name;

                // Hull parts: Plank, Boat, Boat.001 and Boat2.
                if (string.Equals(objectName, "Plank", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(objectName, "Boat", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(objectName, "Boat.001", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(objectName, "Boat2", StringComparison.OrdinalIgnoreCase))
                {
                    matches.Add(renderer);
                }
            }

            return matches;
        }

        /// <summary>
        /// Joins the lower-cased names of the renderer and up to four ancestors, followed by its
        /// material names, each followed by a space.
        /// </summary>
        private static string GetRendererSearchName(Renderer renderer)
        {
            if (renderer == null) return string.Empty;

            StringBuilder builder = new StringBuilder();
            Transform current = renderer.transform;
            int depth = 0;
            while (current != null && depth < 5)
            {
                if (!string.IsNullOrWhiteSpace(current.name))
                {
                    builder.Append(current.name.ToLowerInvariant());
                    builder.Append(" ");
                }
                current = current.parent;
                depth++;
            }

            Material[] materials = renderer.sharedMaterials;
            if (materials != null)
            {
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null || string.IsNullOrWhiteSpace(material.name)) continue;
                    builder.Append(material.name.ToLowerInvariant());
                    builder.Append(" ");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds a slash path from root down to the renderer. If root is not an ancestor, the walk
        /// runs to the scene root instead.
        /// </summary>
        private static string GetRendererPath(Transform transform, Transform root)
        {
            if (transform == null) return "<null>";
            List<string> parts = new List<string>();
            Transform current = transform;
            while (current != null)
            {
                parts.Add(current.name);
                if (current == root) break;
                current = current.parent;
            }
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Rejects a renderer if it or any of its five nearest ancestors has a name containing one
        /// of these words. Matching is by substring, so names such as "Highlight" (light) or
        /// "Trail" (rail) are rejected too.
        /// </summary>
        private static bool ShouldSkipRenderer(Renderer renderer)
        {
            if (renderer == null || renderer.gameObject == null)
            {
                return true;
            }

            Transform current = renderer.transform;
            int depth = 0;
            while (current != null && depth < 6)
            {
                string lowered = string.IsNullOrWhiteSpace(current.name) ? string.Empty : current.name.ToLowerInvariant();
                if (lowered.Contains("radar") ||
                    lowered.Contains("gps") ||
                    lowered.Contains("motor") ||
                    lowered.Contains("engine") ||
                    lowered.Contains("propeller") ||
                    lowered.Contains("propellor") ||
                    lowered.Contains("audio") ||
                    lowered.Contains("light") ||
                    lowered.Contains("seat") ||
                    lowered.Contains("chair") ||
                    lowered.Contains("steer") ||
                    lowered.Contains("wheel") ||
                    lowered.Contains("console") ||
                    lowered.Contains("rail") ||
                    lowered.Contains("rope") ||
                    lowered.Contains("canopy") ||
                    lowered.Contains("roof"))
                {
                    return true;
                }
                current = current.parent;
                depth++;
            }
            return false;
        }

        /// <summary>
        /// Names containing glass, window, transparent or water are left in place by every rebuild
        /// and are not counted by HasForcedSkinMaterials.
        /// </summary>
        private static bool ShouldKeepOriginalMaterial(Material material)
        {
            if (material == null) return true;
            string lowered = string.IsNullOrWhiteSpace(material.name) ? string.Empty : material.name.ToLowerInvariant();
            return lowered.Contains("glass") ||
                   lowered.Contains("window") ||
                   lowered.Contains("transparent") ||
                   lowered.Contains("water");
        }

        /// <summary>
        /// Writes the recorded arrays back onto each renderer, then destroys the prefixed clones
        /// that were on it. Destroyed renderers and renderers that throw are skipped. The boat's
        /// entry is removed in every case, so a second call does nothing.
        /// </summary>
        private static void RestoreOriginalMaterials(Boat boat)
        {
            if (boat == null) return;
            Dictionary<Renderer, Material[]> originals;
            if (!OriginalMaterials.TryGetValue(boat, out originals) || originals == null)
            {
                return;
            }

            foreach (KeyValuePair<Renderer, Material[]> pair in originals)
            {
                Renderer renderer = pair.Key;
                if (renderer == null) continue;
                Material[] current = null;
                try
                {
                    current = renderer.sharedMaterials;
                    renderer.SetPropertyBlock(null);
                    renderer.sharedMaterials = pair.Value;
                    renderer.enabled = false;
                    renderer.enabled = true;
                }
                catch
                {
                    continue;
                }
                // Destruction happens only after the array swap has succeeded, so a renderer that
                // failed to restore never has its current materials destroyed.
                DestroyClonedMaterials(current, pair.Value);
            }

            OriginalMaterials.Remove(boat);
        }

        /// <summary>
        /// Destroys only materials that carry the hull prefix and are not in the given array.
        /// Source materials and materials named without the prefix, such as the control and motor
        /// materials, are never destroyed here. Textures are not touched, because they belong to
        /// the shared caches.
        /// </summary>
        private static void DestroyClonedMaterials(Material[] candidates, Material[] originals)
        {
            if (candidates == null) return;
            for (int i = 0; i < candidates.Length; i++)
            {
                Material candidate = candidates[i];
                if (candidate == null) continue;

                bool original = false;
                if (originals != null)
                {
                    for (int j = 0; j < originals.Length; j++)
                    {
                        if (candidate == originals[j]) { original = true; break; }
                    }
                }
                if (original) continue;

                if (string.IsNullOrWhiteSpace(candidate.name) || !candidate.name.StartsWith(CustomMaterialPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                try { UnityEngine.Object.Destroy(candidate); }
                catch { }
            }
        }
    }
}
