/*
 * Builds the in-game colour editor's material dropdown, mode tabs and HSB, RGB and HEX entry rows
 * for a boat's parts, and picks random colours. A colour "selection" is one int that is either an
 * index into ScreenshotPalette1024 or a packed RGB or HSB value, and the Encode/TryDecode helpers
 * convert between the forms. Each draw method reads the current selection, shows it, and passes
 * any edit to SelectBoatColorEditorActiveIndex with a source-mode tag ("1024", "RGB", "HSB",
 * "HEX"). The tag is stored per boat and target, so labels keep showing the form the colour was
 * entered in. Material changes go through the skin routing classes and end in SaveBoats.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using FishNet.Object;
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Linq;
using Unity.Mathematics;

namespace Syrolor.Boats;
public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Palette indices run 0 to 1023: 30 listed colours, then 994 copies of opaque white.
    /// InferBoatColorEditorColorSourceMode and random mode 0 both use Length as the limit, so every
    /// index below 1024 counts as a palette pick.
    /// </summary>
    private static readonly Color32[] ScreenshotPalette1024 = new[]
    {
        new Color32(216, 216, 216, 255), new Color32(191, 191, 191, 255), new Color32(166, 166, 166, 255), new Color32(127, 127, 127, 255), new Color32(64, 64, 64, 255), new Color32(0, 0, 0, 255),
        new Color32(227, 82, 63, 255), new Color32(217, 146, 55, 255), new Color32(212, 201, 59, 255), new Color32(168, 189, 63, 255), new Color32(80, 209, 65, 255), new Color32(65, 194, 94, 255),
        new Color32(56, 181, 126, 255), new Color32(57, 182, 153, 255), new Color32(49, 196, 191, 255), new Color32(55, 229, 247, 255), new Color32(58, 173, 214, 255), new Color32(50, 114, 207, 255),
        new Color32(55, 83, 181, 255), new Color32(52, 49, 191, 255), new Color32(56, 50, 208, 255), new Color32(97, 50, 207, 255), new Color32(124, 59, 207, 255), new Color32(201, 58, 189, 255),
        new Color32(204, 58, 143, 255), new Color32(196, 63, 94, 255), new Color32(213, 77, 73, 255), new Color32(216, 100, 84, 255), new Color32(217, 124, 72, 255), new Color32(230, 178, 62, 255),
    }.Concat(Enumerable.Repeat(new Color32(255, 255, 255, 255), 1024 - 30)).ToArray(); // colours 30-1023: blank placeholders
    private void DrawBoatColorEditorMaterialDropdown(Boat? boat, string target)
    {
        // Only these six targets have finish modes, so any other target, or no boat, closes the
        // dropdown instead of drawing an empty list.
        if (boat == null ||
            (target != "HULL" && target != "MOTOR" && target != "RADAR" &&
             target != "STEERING_WHEEL" && target != "THROTTLE" && target != "MOTOR_MOUNT"))
        {
            _boatColorEditorMaterialDropdownOpen = false;
            return;
        }

        // labels[i] and modes[i] are parallel arrays: the button at row i applies modes[i], so
        // both must keep the same order and length.
        string[] labels;
        byte[] modes;
        if (target == "HULL")
        {
            labels = new[] { "Wood", "Metallic", "Camo", "Camo Metallic", "Stripes", "Stripes Metallic", "Chrome", "Brushed Metal", "Black & Fade", "Black & Fade Chrome", "Dual Fade", "Dual Fade Chrome" };
            modes = new byte[] { 0, 1, 2, 3, 4, 5, 7, 10, 16, 17, 18, 19 };
        }
        else if (target == "STEERING_WHEEL")
        {
            labels = new[] { "Default", "Metallic", "Chrome", "Brushed Metal", "Glass", "Cooked", "Reel Neon", "Pearlescent" };
            modes = new byte[] { 0, 1, 2, 10, 11, 12, 13, 14 };
        }
        else if (target == "RADAR" ||
                 target == "THROTTLE" ||
                 target == "MOTOR_MOUNT")
        {
            labels = new[] { "Default", "Metallic", "Chrome", "Brushed Metal", "Glass", "Cooked", "Reel Neon", "Pearlescent" };
            modes = new byte[] { 0, 1, 2, 10, 11, 12, 13, 14 };
        }
        else
        {
            labels = new[] { "Default", "Metallic", "Chrome", "Brushed Metal", "Glass", "Cooked", "Reel Neon", "LED Grid", "Dual LED Grid", "Dual LED Grid Metallic" };
            modes = new byte[] { 0, 1, 2, 10, 11, 12, 13, 15, 18, 19 };
        }

        // The popup opens above the material button, 32 px per row plus a 2 px gap; with the 12
        // hull rows it is 384 px tall and its top is 386 px above the button.
        var rect = new Rect(_boatColorEditorMaterialButtonRect.x, _boatColorEditorMaterialButtonRect.y - (labels.Length * 32f) - 2f, _boatColorEditorMaterialButtonRect.width, labels.Length * 32f);
        rect.width = Mathf.Max(240f, rect.width);
        // Keeps the popup inside the editor window with a 48 px margin on the right; the following
        // line stops it going above the top edge.
        rect.x = Mathf.Clamp(rect.x, 0f, _boatColorEditorRect.width - 48f - rect.width);
        rect.y = Mathf.Max(0f, rect.y);
        var current = Event.current;
        // A mouse press outside both the popup and its button closes the popup and consumes the
        // event, so that click does not also reach controls underneath.
        if (current.type == EventType.MouseDown && !rect.Contains(current.mousePosition) && !_boatColorEditorMaterialButtonRect.Contains(current.mousePosition))
        {
            _boatColorEditorMaterialDropdownOpen = false;
            current.Use();
            return;
        }

        GUI.DrawTexture(rect, _boatColorEditorBlackSelectionTexture!);
        DrawBoatColorEditorInspectBorder(rect, 1f);

        if (_boatNativeEditorUi != null)
        {
            // Native game UI under the popup is hidden for this frame; if that call throws, the
            // native UI is turned off instead of breaking the editor draw.
            try { _boatNativeEditorUi.HideBehindPopup(rect); } catch (Exception ex) { DisableBoatNativeEditorUi(ex); }
        }

        for (var i = 0; i < labels.Length; i++)
        {
            var itemRect = new Rect(rect.x + 2f, rect.y + 2f + (i * 32f), rect.width - 4f, 30f);
            var itemStyle = new GUIStyle(_boatColorEditorButtonStyle!) { fontSize = 14, fixedHeight = 0f, clipping = TextClipping.Clip, wordWrap = false };
            if (GUI.Button(itemRect, labels[i], itemStyle))
            {
                // Returning right after a pick stops the remaining rows from drawing on a frame
                // where the popup is already closed.
                SelectBoatColorEditorMaterial(boat, target, modes[i]);
                _boatColorEditorMaterialDropdownOpen = false;
                return;
            }
        }
    }
    /// <summary>
    /// Applies one finish mode to one part and saves only when something changed. For every part
    /// except the hull, the current mode is compared first, so picking the mode already in use does
    /// nothing and does not save. The hull relies on the bool returned by SetFinishModeFromEditor.
    /// </summary>
    private void SelectBoatColorEditorMaterial(Boat boat, string target, byte materialMode)
    {
        if (boat == null) return;
        var changed = false;
        if (target == "HULL")
        {
            changed = BoatSkinRouting.SetFinishModeFromEditor(boat, materialMode, Logger);
            if (changed) { RememberSelectedSkin(boat); }
        }
        else if (target == "MOTOR")
        {
            if (BoatMotorSkinRouting.GetFinishMode(boat) != materialMode)
            {
                // Modes 18 and 19 are the two dual LED grid finishes. If the motor has no valid
                // secondary colour yet, both the motor colour and its secondary are set to white
                // and applied. The palette is then marked dirty with a debounced save time, so the
                // finish does not start with a missing second colour.
                if (materialMode == 18 || materialMode == 19)
                {
                    var boatKey = GetPalette1024BoatKey(boat);
                    if (!string.IsNullOrEmpty(boatKey) && (!_palette1024Selections.TryGetValue(boatKey + "|MOTOR_LEDSECONDARY", out var secondarySelection) || !IsValidColorSelection(secondarySelection)))
                    {
                        var defaultSel = EncodeRgbSelection(255, 255, 255);
                        _palette1024Selections[boatKey + "|MOTOR"] = defaultSel;
                        _palette1024Selections[boatKey + "|MOTOR_LEDSECONDARY"] = defaultSel;
                        ApplyPalette1024ToTarget(boat, "MOTOR_LEDSECONDARY", defaultSel);
                        ApplyPalette1024ToTarget(boat, "MOTOR", defaultSel);
                        _palette1024Dirty = true;
                        _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;
                    }
                }
                BoatMotorSkinRouting.SetFinishMode(boat, materialMode, true);
                changed = true; RememberSelectedMotorSkin(boat); RememberMotorFinish(boat);
            }
        }
        else if (target == "RADAR")
        {
            if (BoatRadarSkinRouting.GetFinishMode(boat) != materialMode)
            {
                BoatRadarSkinRouting.SetFinishMode(boat, materialMode, true); changed = true;
                RememberAccessoryFinish(boat, "RADAR", materialMode);
            }
        }
        else if (target == "STEERING_WHEEL")
        {
            if (BoatControlSkinRouting.GetSteeringWheelFinishMode(boat) != materialMode)
            {
                BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, materialMode, true); changed = true;
                RememberAccessoryFinish(boat, "STEERING_WHEEL", materialMode);
            }
        }
        else if (target == "THROTTLE")
        {
            if (BoatControlSkinRouting.GetThrottleFinishMode(boat) != materialMode)
            {
                BoatControlSkinRouting.SetThrottleFinishMode(boat, materialMode, true); changed = true;
                RememberAccessoryFinish(boat, "THROTTLE", materialMode);
            }
        }
        else if (target == "MOTOR_MOUNT")
        {
            if (BoatControlSkinRouting.GetMotorMountFinishMode(boat) != materialMode)
            {
                BoatControlSkinRouting.SetMotorMountFinishMode(boat, materialMode, true); changed = true;
                RememberMotorMountMode(boat);
                RememberAccessoryFinish(boat, "MOTOR_MOUNT", materialMode);
            }
        }
        // After a change, the HUD refresh time is zeroed, the HUD text is rewritten if it exists,
        // and the boat list is saved.
        if (!changed) return;
        _nextBoostHudRefresh = 0f;
        if (_boostTextComponent != null) { SetBoostHudText(boat); }
        SaveBoats();
    }
    /// <summary>
    /// Maps the random-mode number to the source tag used for randomised colours. 0 gives "1024", 1
    /// gives "RGB", 3 gives "HEX", and 2 or any other value gives "HSB".
    /// </summary>
    private string GetBoatColorEditorRandomSourceMode()
    {
        if (_boatColorEditorRandomMode == 0) return "1024";
        if (_boatColorEditorRandomMode == 1) return "RGB";
        if (_boatColorEditorRandomMode == 3) return "HEX";
        return "HSB";
    }
    /// <summary>
    /// Guesses how a selection was entered when no tag is stored. A palette index gives "1024" and
    /// an HSB value gives "HSB". An RGB value gives "HEX" only while the HEX slider tab (2) is
    /// open, and "RGB" otherwise. Anything else falls back to "1024".
    /// </summary>
    private string InferBoatColorEditorColorSourceMode(int selection)
    {
        if (selection >= 0 && selection < ScreenshotPalette1024.Length)
        {
            return "1024";
        }
        if (IsHsbSelection(selection))
        {
            return "HSB";
        }
        if (IsRgbSelection(selection))
        {
            return _boatColorEditorSliderMode == 2 ? "HEX" : "RGB";
        }
        return "1024";
    }
    /// <summary>
    /// Tags are keyed by "boatKey|target", for example a key plus "|MOTOR". An empty boat key or
    /// argument stores nothing.
    /// </summary>
    private void SetBoatColorEditorColorSourceMode(Boat? boat, string target, string sourceMode)
    {
        if (boat == null || string.IsNullOrEmpty(target) || string.IsNullOrEmpty(sourceMode)) return;

        var boatKey = GetPalette1024BoatKey(boat);
        if (string.IsNullOrEmpty(boatKey)) return;

        _boatColorEditorColorSourceModes[boatKey + "|" + target] = sourceMode;
    }
    /// <summary>
    /// A stored tag wins over inference. Without one, or with an empty one, the selection's own
    /// encoding decides the tag.
    /// </summary>
    private string GetBoatColorEditorColorSourceMode(Boat? boat, string target, int selection)
    {
        if (boat != null && !string.IsNullOrEmpty(target))
        {
            var boatKey = GetPalette1024BoatKey(boat);
            if (!string.IsNullOrEmpty(boatKey) &&
                _boatColorEditorColorSourceModes.TryGetValue(boatKey + "|" + target, out var storedMode) &&
                !string.IsNullOrEmpty(storedMode))
            {
                return storedMode;
            }
        }

        return InferBoatColorEditorColorSourceMode(selection);
    }
    /// <summary>
    /// Formats the selection in the given source form, or "Default" if it resolves to no colour.
    /// For RGB 255,128,0 this gives "#FF8000" for HEX and "R: 255 G: 128 B: 0" for RGB.
    /// </summary>
    private string GetBoatColorEditorSelectedColorTextForSource(int selection, string sourceMode)
    {
        if (!TryGetColorFromSelection(selection, out var currentColor))
        {
            return "Default";
        }

        var c = (Color32)currentColor;

        if (string.Equals(sourceMode, "HEX", StringComparison.Ordinal))
        {
            return $"#{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        if (string.Equals(sourceMode, "RGB", StringComparison.Ordinal))
        {
            return $"R: {c.r} G: {c.g} B: {c.b}";
        }

        if (string.Equals(sourceMode, "HSB", StringComparison.Ordinal))
        {
            // HSB-encoded selections show their stored numbers exactly; converting back from RGB
            // could round them differently.
            if (TryDecodeHsbSelection(selection, out var encodedHueDeg, out var encodedSaturation, out var encodedBrightness))
            {
                return $"H: {encodedHueDeg}° S: {encodedSaturation}% B: {encodedBrightness}%";
            }

            float hue, sat, bright;
            // Other selections are converted: RGBToHSV returns 0 to 1 values, scaled to degrees
            // and percent. Pure red becomes H 0, S 100, B 100 before the clamps to the HSB maxima.
            Color.RGBToHSV(currentColor, out hue, out sat, out bright);
            var hueDeg = Mathf.Clamp(Mathf.RoundToInt(hue * 360f), 0, HsbHueMaximum);
            var saturation = Mathf.Clamp(Mathf.RoundToInt(sat * 100f), 0, HsbSaturationMaximum);
            var brightness = Mathf.Clamp(Mathf.RoundToInt(bright * 100f), 0, HsbBrightnessMaximum);
            return $"H: {hueDeg}° S: {saturation}% B: {brightness}%";
        }

        // With the "1024" tag, a palette index is shown 1-based, so index 0 reads "Skin 1". A
        // non-palette value falls through to the slider-tab formatting below.
        if (selection >= 0 && selection < ScreenshotPalette1024.Length)
        {
            return $"Skin {selection + 1}";
        }

        return GetBoatColorEditorSelectedColorText(selection);
    }
    /// <summary>
    /// Same formats as the source-based version, but the open slider tab decides: 2 gives hex, 1
    /// gives RGB, and anything else gives HSB.
    /// </summary>
    private string GetBoatColorEditorSelectedColorText(int selection)
    {
        if (!TryGetColorFromSelection(selection, out var currentColor))
        {
            return "Default";
        }

        var c = (Color32)currentColor;
        if (_boatColorEditorSliderMode == 2)
        {
            return $"#{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        if (_boatColorEditorSliderMode == 1)
        {
            return $"R: {c.r} G: {c.g} B: {c.b}";
        }

        if (TryDecodeHsbSelection(selection, out var encodedHueDeg, out var encodedSaturation, out var encodedBrightness))
        {
            return $"H: {encodedHueDeg}° S: {encodedSaturation}% B: {encodedBrightness}%";
        }

        float hue, sat, bright;
        Color.RGBToHSV(currentColor, out hue, out sat, out bright);
        var hueDeg = Mathf.Clamp(Mathf.RoundToInt(hue * 360f), 0, HsbHueMaximum);
        var saturation = Mathf.Clamp(Mathf.RoundToInt(sat * 100f), 0, HsbSaturationMaximum);
        var brightness = Mathf.Clamp(Mathf.RoundToInt(bright * 100f), 0, HsbBrightnessMaximum);
        return $"H: {hueDeg}° S: {saturation}% B: {brightness}%";
    }

    /// <summary>
    /// Unknown targets, such as secondary colour keys other than the hull stripe, are shown as
    /// their raw target string.
    /// </summary>
    private static string GetBoatColorEditorTargetLabel(string target)
    {
        if (target == "HULL") return "Hull Color";
        if (target == "CONTROLS") return "Controls Color";
        if (target == "STEERING_WHEEL") return "Steering Wheel Color";
        if (target == "THROTTLE") return "Throttle Color";
        if (target == "MOTOR") return "Motor Color";
        if (target == "MOTOR_MOUNT") return "Motor Mount Color";
        if (target == "RADAR") return "Radar Color";
        if (target == "HULL_FADESECONDARY") return "Stripe Secondary";
        return target;
    }

    /// <summary>
    /// The left group sets the slider tab (0 HSB, 1 RGB, 2 HEX). The right group sets the
    /// random mode (0 1024, 1 RGB, 2 HSB, 3 HEX), and these numbers must match
    /// CreateBoatColorEditorRandomSelection.
    /// </summary>
    private void DrawBoatColorEditorModeSelectors()
    {
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();

        var hueStyle = _boatColorEditorSliderMode == 0 ? _boatColorEditorSelectedTabStyle : _boatColorEditorButtonStyle;
        if (BoatEditorButton("HSB", hueStyle!, GUILayout.Width(70f)))
        {
            _boatColorEditorSliderMode = 0;
        }

        GUILayout.Space(4f);
        var rgbStyle = _boatColorEditorSliderMode == 1 ? _boatColorEditorSelectedTabStyle : _boatColorEditorButtonStyle;
        if (BoatEditorButton("RGB", rgbStyle!, GUILayout.Width(70f)))
        {
            _boatColorEditorSliderMode = 1;
        }

        GUILayout.Space(4f);
        var hexStyle = _boatColorEditorSliderMode == 2 ? _boatColorEditorSelectedTabStyle : _boatColorEditorButtonStyle;
        if (BoatEditorButton("HEX", hexStyle!, GUILayout.Width(70f)))
        {
            _boatColorEditorSliderMode = 2;
        }

        GUILayout.Space(18f);
        var paletteStyle = _boatColorEditorRandomMode == 0 ? _boatColorEditorRandomSelectedModeStyle : _boatColorEditorRandomModeStyle;
        if (BoatEditorButton("1024", paletteStyle!, GUILayout.Width(64f)))
        {
            _boatColorEditorRandomMode = 0;
        }

        GUILayout.Space(4f);
        var rgbModeStyle = _boatColorEditorRandomMode == 1 ? _boatColorEditorRandomSelectedModeStyle : _boatColorEditorRandomModeStyle;
        if (BoatEditorButton("RGB", rgbModeStyle!, GUILayout.Width(64f)))
        {
            _boatColorEditorRandomMode = 1;
        }

        GUILayout.Space(4f);
        var hueModeStyle = _boatColorEditorRandomMode == 2 ? _boatColorEditorRandomSelectedModeStyle : _boatColorEditorRandomModeStyle;
        if (BoatEditorButton("HSB", hueModeStyle!, GUILayout.Width(64f)))
        {
            _boatColorEditorRandomMode = 2;
        }

        GUILayout.Space(4f);
        var hexModeStyle = _boatColorEditorRandomMode == 3 ? _boatColorEditorRandomSelectedModeStyle : _boatColorEditorRandomModeStyle;
        if (BoatEditorButton("HEX", hexModeStyle!, GUILayout.Width(64f)))
        {
            _boatColorEditorRandomMode = 3;
        }

        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }
    /// <summary>
    /// Draws the six-digit hex field. Text is reseeded from the current colour only when the
    /// selection changed and the field is not focused, so typing is never overwritten mid-edit.
    /// Missing colours show as FFFFFF.
    /// </summary>
    private void DrawBoatColorEditorHexControls(int selectedSelection)
    {
        if (!TryGetColorFromSelection(selectedSelection, out var currentColor))
        {
            currentColor = Color.white;
        }

        var current = (Color32)currentColor;
        var focusedControl = GUI.GetNameOfFocusedControl();

        if (_boatColorEditorHexInputSelection != selectedSelection && focusedControl != "SyrolorF10HexInput")
        {
            _boatColorEditorHexInput = $"{current.r:X2}{current.g:X2}{current.b:X2}";
            _boatColorEditorHexInputSelection = selectedSelection;
        }

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        BoatEditorLabel("#", _boatColorEditorSmallStyle!, GUILayout.Width(18f));
        GUI.SetNextControlName("SyrolorF10HexInput");

        // Key filtering runs before the TextField sees the event. Enter drops focus, and any key
        // that is not a hex digit or Backspace is consumed, so it never reaches the field.
        if (GUI.GetNameOfFocusedControl() == "SyrolorF10HexInput" && Event.current != null && Event.current.type == EventType.KeyDown)
        {
            var ch = Event.current.character;
            var isHexChar = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
            var isBackspace = Event.current.keyCode == KeyCode.Backspace;
            var isEnter = Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter;

            if (isEnter)
            {
                GUI.FocusControl(null);
                _boatColorEditorHexInputFocused = false;
                Event.current.Use();
            }
            else if (!isHexChar && !isBackspace)
            {
                Event.current.Use();
            }
        }

        var hexText = GUILayout.TextField(_boatColorEditorHexInput, _boatColorEditorHueInputStyle!, GUILayout.Width(100f), GUILayout.Height(26f));
        _boatColorEditorHexInputFocused = GUI.GetNameOfFocusedControl() == "SyrolorF10HexInput";

        // While focused, caret and selection are pinned to the end of the text each frame, so
        // edits always append or delete at the end. Any failure to get the text editor state is
        // ignored.
        if (_boatColorEditorHexInputFocused)
        {
            try
            {
                var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                if (editor != null)
                {
                    var len = hexText == null ? 0 : hexText.Length;
                    editor.cursorIndex = len;
                    editor.selectIndex = len;
                }
            }
            catch
            {
            }
        }

        if (hexText != _boatColorEditorHexInput)
        {
            // Pasted or typed text is reduced to its first six hex digits and uppercased, so
            // "#1a-2b3c" becomes "1A2B3C".
            var filtered = new StringBuilder();
            if (!string.IsNullOrEmpty(hexText))
            {
                for (var i = 0; i < hexText.Length && filtered.Length < 6; i++)
                {
                    var ch = hexText[i];
                    var isHexChar = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                    if (isHexChar)
                    {
                        filtered.Append(char.ToUpperInvariant(ch));
                    }
                }
            }

            _boatColorEditorHexInput = filtered.ToString();

            // Only a full six digits changes the colour: "1A2B3C" parses to 0x1A2B3C and splits
            // into R 26, G 43, B 60. Storing the new selection as the field's own stops the reseed
            // check from rewriting the text next frame.
            if (_boatColorEditorHexInput.Length == 6 &&
                int.TryParse(_boatColorEditorHexInput, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var encodedRgb))
            {
                var r = (encodedRgb >> 16) & 0xFF;
                var g = (encodedRgb >> 8) & 0xFF;
                var b = encodedRgb & 0xFF;
                var fullSelection = EncodeRgbSelection(r, g, b);
                _boatColorEditorHexInputSelection = fullSelection;
                SelectBoatColorEditorActiveIndex(fullSelection, "HEX");
            }
        }

        GUILayout.Space(12f);
        BoatEditorLabel("RRGGBB", _boatColorEditorSmallStyle!, GUILayout.Width(70f));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }
    /// <summary>
    /// Uses packed RGB values directly. Other selections are converted through their colour, and
    /// white is used when there is none.
    /// </summary>
    private void DrawBoatColorEditorRgbControls(int selectedSelection)
    {
        if (!TryDecodeRgbSelection(selectedSelection, out var r, out var g, out var b))
        {
            if (!TryGetColorFromSelection(selectedSelection, out var currentColor))
            {
                currentColor = Color.white;
            }

            var current = (Color32)currentColor;
            r = current.r;
            g = current.g;
            b = current.b;
        }

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        BoatEditorLabel($"R {r}", _boatColorEditorSmallStyle!, GUILayout.Width(54f));
        var red = BoatEditorSlider("R", r, 0f, 255f, GUILayout.Width(130f));
        GUILayout.Space(12f);
        BoatEditorLabel($"G {g}", _boatColorEditorSmallStyle!, GUILayout.Width(54f));
        var green = BoatEditorSlider("G", g, 0f, 255f, GUILayout.Width(130f));
        GUILayout.Space(12f);
        BoatEditorLabel($"B {b}", _boatColorEditorSmallStyle!, GUILayout.Width(54f));
        var blue = BoatEditorSlider("B", b, 0f, 255f, GUILayout.Width(130f));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        // Slider floats are rounded and clamped to 0 to 255. If all three match the starting
        // values, nothing is selected, so an idle frame does not reapply the colour.
        var newR = Mathf.Clamp(Mathf.RoundToInt(red), 0, 255);
        var newG = Mathf.Clamp(Mathf.RoundToInt(green), 0, 255);
        var newB = Mathf.Clamp(Mathf.RoundToInt(blue), 0, 255);
        if (newR == r && newG == g && newB == b)
        {
            return;
        }

        SelectBoatColorEditorActiveIndex(EncodeRgbSelection(newR, newG, newB), "RGB");
    }
    /// <summary>
    /// Range(int, int) excludes its upper bound, so mode 0 picks palette indices 0 to 1023 and mode
    /// 1 picks each channel from 0 to RgbChannelSize - 1.
    /// </summary>
    private int CreateBoatColorEditorRandomSelection()
    {
        if (_boatColorEditorRandomMode == 0)
        {
            return UnityEngine.Random.Range(0, ScreenshotPalette1024.Length);
        }
        if (_boatColorEditorRandomMode == 1)
        {
            return EncodeRgbSelection(
                UnityEngine.Random.Range(0, RgbChannelSize),
                UnityEngine.Random.Range(0, RgbChannelSize),
                UnityEngine.Random.Range(0, RgbChannelSize));
        }
        if (_boatColorEditorRandomMode == 3)
        {
            // HEX mode draws one 24-bit number and splits it into bytes, for example 0x12AB34 into
            // R 18, G 171, B 52.
            var randomRgb = UnityEngine.Random.Range(0, 0x1000000);
            return EncodeRgbSelection((randomRgb >> 16) & 0xFF, (randomRgb >> 8) & 0xFF, randomRgb & 0xFF);
        }

        // Mode 2, or any unknown mode, gives HSB. Hue runs from 0 up to and including
        // HsbHueMaximum, and saturation and brightness run from 0 to HsbAxisSize - 1.
        return EncodeHsbSelection(
            UnityEngine.Random.Range(0, HsbHueMaximum + 1),
            UnityEngine.Random.Range(0, HsbAxisSize),
            UnityEngine.Random.Range(0, HsbAxisSize));
    }
    /// <summary>
    /// Randomize All: each of the six main parts gets its own CreateBoatColorEditorRandomSelection
    /// pick in the current random mode. The edited target is switched for each pick and put back.
    /// </summary>
    private void RandomizeBoatColorEditorMainColors()
    {
        var previousTarget = _boatColorEditorTarget;
        var targets = new[] { "HULL", "STEERING_WHEEL", "THROTTLE", "MOTOR", "MOTOR_MOUNT", "RADAR" };
        for (var i = 0; i < targets.Length; i++)
        {
            _boatColorEditorTarget = targets[i];
            SelectBoatColorEditorIndex(CreateBoatColorEditorRandomSelection(), GetBoatColorEditorRandomSourceMode());
        }
        // The user's own target is restored after the loop, so the editor stays on the part it
        // showed before.
        _boatColorEditorTarget = previousTarget;
    }
    /// <summary>
    /// Draws the hue text field and slider plus the saturation and brightness sliders. HSB-encoded
    /// selections use their stored numbers. Others are converted from their colour, and red is used
    /// when there is none.
    /// </summary>
    private void DrawBoatColorEditorHsbControls(int selectedSelection)
    {
        if (!TryDecodeHsbSelection(selectedSelection, out var encodedHueDeg, out var encodedSaturation, out var encodedBrightness))
        {
            if (!TryGetColorFromSelection(selectedSelection, out var currentColor))
            {
                currentColor = Color.red;
            }
            Color.RGBToHSV(currentColor, out var hue, out var sat, out var bright);
            encodedHueDeg = Mathf.Clamp(Mathf.RoundToInt(hue * 360f), 0, HsbHueMaximum);
            encodedSaturation = Mathf.Clamp(Mathf.RoundToInt(sat * 100f), 0, HsbSaturationMaximum);
            encodedBrightness = Mathf.Clamp(Mathf.RoundToInt(bright * 100f), 0, HsbBrightnessMaximum);
        }

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        BoatEditorLabel("H", _boatColorEditorSmallStyle!, GUILayout.Width(18f));
        var focusedControl = GUI.GetNameOfFocusedControl();
        // Same reseed rule as the hex field: the hue text follows the selection only while the
        // user is not typing in it.
        if (_boatColorEditorHueInputSelection != selectedSelection && focusedControl != "SyrolorF10HueInput")
        {
            _boatColorEditorHueInput = encodedHueDeg.ToString(CultureInfo.InvariantCulture);
            _boatColorEditorHueInputSelection = selectedSelection;
        }

        GUI.SetNextControlName("SyrolorF10HueInput");

        // Only digits and Backspace reach the hue field. Enter drops focus and is consumed.
        if (GUI.GetNameOfFocusedControl() == "SyrolorF10HueInput" && Event.current != null && Event.current.type == EventType.KeyDown)
        {
            var isDigit = Event.current.character >= '0' && Event.current.character <= '9';
            var isBackspace = Event.current.keyCode == KeyCode.Backspace;
            var isEnter = Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter;
            if (isEnter)
            {
                GUI.FocusControl(null);
                _boatColorEditorHueInputFocused = false;
                Event.current.Use();
            }
            else if (!isDigit && !isBackspace)
            {
                Event.current.Use();
            }
        }

        var hueText = GUILayout.TextField(
            _boatColorEditorHueInput,
            _boatColorEditorHueInputStyle!,
            GUILayout.Width(52f),
            GUILayout.Height(26f));
        _boatColorEditorHueInputFocused = GUI.GetNameOfFocusedControl() == "SyrolorF10HueInput";
        if (GUI.GetNameOfFocusedControl() == "SyrolorF10HueInput")
        {
            try
            {
                var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                if (editor != null)
                {
                    var len = hueText == null ? 0 : hueText.Length;
                    editor.cursorIndex = len;
                    editor.selectIndex = len;
                }
            }
            catch
            {
            }
        }
        if (hueText != _boatColorEditorHueInput)
        {
            var filtered = new StringBuilder();
            for (var i = 0; i < hueText.Length; i++)
            {
                var ch = hueText[i];
                if (ch >= '0' && ch <= '9')
                {
                    filtered.Append(ch);
                }
            }
            var normalized = filtered.ToString();
            if (!string.IsNullOrEmpty(normalized))
            {
                // Entries with a leading zero, such as "045", and numbers above HsbHueMaximum are
                // rejected. The field then reverts to its previous text instead of accepting or
                // clamping the value.
                if (normalized.Length > 1 && normalized[0] == '0')
                {
                    normalized = _boatColorEditorHueInput;
                }
                else if (!int.TryParse(normalized, NumberStyles.None, CultureInfo.InvariantCulture, out var probe) || probe > HsbHueMaximum)
                {
                    normalized = _boatColorEditorHueInput;
                }
            }
            _boatColorEditorHueInput = normalized;

            // An emptied field counts as hue 0 and is applied at once, keeping the current
            // saturation and brightness.
            var parsed = 0;
            var empty = string.IsNullOrEmpty(normalized);
            if (empty || int.TryParse(normalized, NumberStyles.None, CultureInfo.InvariantCulture, out parsed))
            {
                if (empty)
                {
                    parsed = 0;
                }
                var fullSelection = EncodeHsbSelection(parsed, encodedSaturation, encodedBrightness);
                _boatColorEditorHueInputSelection = fullSelection;
                SelectBoatColorEditorActiveIndex(fullSelection, "HSB");
                // The typed hue is copied into encodedHueDeg, so the slider below draws it. The
                // later change check then sees the slider at the same value and does not select a
                // second time.
                encodedHueDeg = parsed;
            }
        }
        BoatEditorLabel("°", _boatColorEditorSmallStyle!, GUILayout.Width(12f));

        // The hue slider runs to 360, but its result is clamped to HsbHueMaximum below.
        var hueValue = BoatEditorSlider("H", encodedHueDeg, 0f, 360f, GUILayout.Width(420f));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        BoatEditorLabel($"S {encodedSaturation}%", _boatColorEditorSmallStyle!, GUILayout.Width(68f));
        var satValue = BoatEditorSlider("S", encodedSaturation, 0f, 100f, GUILayout.Width(180f));
        GUILayout.Space(20f);
        BoatEditorLabel($"B {encodedBrightness}%", _boatColorEditorSmallStyle!, GUILayout.Width(68f));
        var brightValue = BoatEditorSlider("V", encodedBrightness, 0f, 100f, GUILayout.Width(180f));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        var newHue = Mathf.Clamp(Mathf.RoundToInt(hueValue), 0, HsbHueMaximum);
        var newSat = Mathf.Clamp(Mathf.RoundToInt(satValue), 0, HsbSaturationMaximum);
        var newBright = Mathf.Clamp(Mathf.RoundToInt(brightValue), 0, HsbBrightnessMaximum);
        if (newHue == encodedHueDeg && newSat == encodedSaturation && newBright == encodedBrightness)
        {
            return;
        }

        var selection = EncodeHsbSelection(newHue, newSat, newBright);
        // A hue change from the slider rewrites the hue text and marks it as matching the new
        // selection, so the field shows the dragged value at once.
        if (newHue != encodedHueDeg)
        {
            _boatColorEditorHueInput = newHue.ToString(CultureInfo.InvariantCulture);
            _boatColorEditorHueInputSelection = selection;
        }
        SelectBoatColorEditorActiveIndex(selection, "HSB");
    }
}
