/*
 * Runs the boat color editor. It builds the HUD and inspect text for palette selections, keeps
 * each boat's selections in memory under "boatKey|target" keys, and persists them in a
 * pipe-separated text file. It also handles the F10 toggle with arrow-key navigation, a reset
 * snapshot, and the IMGUI window that can be mirrored by a native overlay. Edits mark
 * _palette1024Dirty and push _palette1024SaveNotBefore forward, so writes are debounced until a
 * forced save, such as the one on close. Opening the editor captures the snapshot that Reset
 * restores. Every OnGUI pass draws the window between BeginPass and EndPass of the native overlay
 * when it exists.
 */
using BepInEx;
using BepInEx.Configuration;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Random = System.Random;
using DateTime = System.DateTime;

namespace Syrolor.Boats;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// With a motor palette selection, the 1-based palette number comes before the finish name, so
    /// selection 0 shows as "Custom Skin 1 " plus the finish; otherwise the motor routing's own HUD
    /// name is returned.
    /// </summary>
    private string GetMotorPaletteHudText(Boat boat)
    {
        if (TryGetPalette1024Selection(boat, "MOTOR", out var selection))
        {
            return string.Format("Custom Skin {0} {1}", selection + 1, BoatMotorSkinRouting.GetFinishName(boat));
        }

        return BoatMotorSkinRouting.GetHudDisplayName(boat);
    }

    /// <summary>
    /// Indexes inside ScreenshotPalette1024 always show as a 1-based number. Other selections are
    /// formatted by the source mode stored for this boat, target and selection, and fall back to
    /// the generic display name when no mode matches or decoding fails.
    /// </summary>
    private string GetInspectColorSelectionText(Boat boat, string target, int selection)
    {
        string sourceMode = GetBoatColorEditorColorSourceMode(boat, target, selection);
        // This check runs before any mode check, so a palette index ignores a HEX, RGB or HSB mode
        // that may be stored for it.
        if (selection >= 0 && selection < ScreenshotPalette1024.Length)
        {
            return string.Format("{0}", selection + 1);
        }
        if (string.Equals(sourceMode, "HEX", System.StringComparison.Ordinal))
        {
            if (TryDecodeRgbSelection(selection, out int red, out int green, out int blue))
            {
                // Two uppercase hex digits per channel, so red 255, green 128, blue 0 gives
                // "#FF8000".
                return string.Format("#{0:X2}{1:X2}{2:X2}", red, green, blue);
            }
        }
        if (string.Equals(sourceMode, "RGB", System.StringComparison.Ordinal))
        {
            if (TryDecodeRgbSelection(selection, out int red, out int green, out int blue))
            {
                return string.Format("R:{0} G:{1} B:{2}", red, green, blue);
            }
        }
        if (string.Equals(sourceMode, "HSB", System.StringComparison.Ordinal))
        {
            if (TryDecodeHsbSelection(selection, out int hue, out int saturation, out int brightness))
            {
                return string.Format("{0}° {1}% {2}%", hue, saturation, brightness);
            }
            // In HSB mode, a selection that is not HSB-encoded (for example an RGB one) is still
            // shown as HSB by converting its color; RGBToHSV gives 0..1 components, which are
            // scaled to the HSB maximums, rounded and clamped.
            if (TryGetColorFromSelection(selection, out Color color))
            {
                Color.RGBToHSV(color, out float floatHue, out float floatSaturation, out float floatValue);
                hue = Mathf.Clamp(Mathf.RoundToInt(floatHue * HsbHueMaximum), 0, HsbHueMaximum);
                saturation = Mathf.Clamp(Mathf.RoundToInt(floatSaturation * HsbSaturationMaximum), 0, HsbSaturationMaximum);
                brightness = Mathf.Clamp(Mathf.RoundToInt(floatValue * HsbBrightnessMaximum), 0, HsbBrightnessMaximum);
                return string.Format("{0}° {1}% {2}%", hue, saturation, brightness);
            }
        }
        // Reached when the mode is none of the three, or when the mode's decoder and the color
        // lookup both fail.
        return GetColorSelectionDisplayName(selection);
    }

    /// <summary>
    /// Without a palette selection for the target, the caller's fallback text is returned
    /// unchanged. Otherwise the color text gets that target's finish name, and the hull gets its
    /// stripe secondary and finish HUD text instead.
    /// </summary>
    internal string GetInspectPaletteText(Boat boat, string target, string fallback)
    {
        if (TryGetPalette1024Selection(boat, target, out int selection))
        {
            string colorText = GetInspectColorSelectionText(boat, target, selection);
            if (target == "MOTOR")
            {
                return colorText + " " + BoatMotorSkinRouting.GetFinishName(boat);
            }
            if (target == "HULL")
            {
                string hudText = colorText;
                if (BoatSkinRouting.IsStripesFinish(boat))
                {
                    // Stripes show primary/secondary; the secondary is formatted like the primary.
                    if (TryGetPalette1024Selection(boat, "HULL_FADESECONDARY", out int secondarySelection))
                    {
                        // The secondary goes through the same formatter, so a palette secondary
                        // shows as a number and a custom one in its own source mode.
                        hudText += "/" + GetInspectColorSelectionText(boat, "HULL_FADESECONDARY", secondarySelection);
                    }
                    else
                    {
                        // No "/" is added on this path; the routing's stripe text is appended
                        // exactly as it comes back.
                        hudText += BoatSkinRouting.GetStripeSecondaryHudText(boat);
                    }
                }
                // Appended with no separator added here, for both stripe and non-stripe hulls.
                hudText += BoatSkinRouting.GetFinishHudText(boat);
                return hudText;
            }
            if (target == "RADAR")
            {
                return colorText + " " + BoatRadarSkinRouting.GetFinishName(boat);
            }
            if (target == "STEERING_WHEEL")
            {
                return colorText + " " + BoatControlSkinRouting.GetSteeringWheelFinishName(boat);
            }
            if (target == "THROTTLE")
            {
                return colorText + " " + BoatControlSkinRouting.GetThrottleFinishName(boat);
            }
            if (target == "MOTOR_MOUNT")
            {
                return colorText + " " + BoatControlSkinRouting.GetMotorMountFinishName(boat);
            }
            // Any other target, such as a secondary key, gets the bare color text with no finish
            // name.
            return colorText;
        }
        return fallback;
    }

    /// <summary>
    /// Copies the stored selection of each listed target from the source boat's key to the target
    /// boat's key and applies it to the target boat at once. Targets with no entry or an invalid
    /// entry on the source leave the target boat's existing entry unchanged.
    /// </summary>
    private void CopyPalette1024Selections(Boat sourceBoat, Boat targetBoat)
    {
        if (sourceBoat == null || targetBoat == null)
        {
            return;
        }

        string sourceKey = GetPalette1024BoatKey(sourceBoat);
        string targetKey = GetPalette1024BoatKey(targetBoat);
        if (string.IsNullOrEmpty(sourceKey) || string.IsNullOrEmpty(targetKey))
        {
            return;
        }

        // CONTROLS and the *_FINISH names are copied here, but LoadPalette1024 drops them and
        // SavePalette1024 skips them, so those copies live only in memory.
        string[] targets = new string[]
        {
            "HULL",
            "HULL_FADESECONDARY",
            "CONTROLS",
            "STEERING_WHEEL",
            "STEERING_WHEEL_PEARLSECONDARY",
            "STEERING_WHEEL_FINISH",
            "THROTTLE",
            "THROTTLE_PEARLSECONDARY",
            "THROTTLE_FINISH",
            "MOTOR",
            "MOTOR_PEARLSECONDARY",
            "MOTOR_LEDSECONDARY",
            "MOTOR_MOUNT",
            "MOTOR_MOUNT_PEARLSECONDARY",
            "MOTOR_MOUNT_FINISH",
            "RADAR",
            "RADAR_PEARLSECONDARY",
            "RADAR_FINISH"
        };

        // Set only when at least one entry was copied, so a source with no valid selections does
        // not mark the store dirty.
        bool copied = false;
        for (int i = 0; i < targets.Length; i++)
        {
            string sourceSelectionKey = sourceKey + "|" + targets[i];
            if (!_palette1024Selections.TryGetValue(sourceSelectionKey, out int selection))
            {
                continue;
            }
            if (!IsValidColorSelection(selection))
            {
                continue;
            }

            _palette1024Selections[targetKey + "|" + targets[i]] = selection;
            ApplyPalette1024ToTarget(targetBoat, targets[i], selection);
            copied = true;
        }

        if (copied)
        {
            _palette1024Dirty = true;
            // The deadline has just been pushed forward, so the non-forced save below returns
            // early unless the debounce constant is not positive. The dirty flag carries the write
            // to a later save, such as the forced one in CloseBoatColorEditor.
            _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;
            SavePalette1024(false);
        }
    }

    /// <summary>
    /// Rebuilds the selection map from lines of the form "boatId|target|selection". Lines that are
    /// blank, not exactly three fields, unparsable or invalid are skipped. A later line for the
    /// same key overwrites an earlier one.
    /// </summary>
    private void LoadPalette1024()
    {
        _palette1024Selections.Clear();
        // A missing path or missing file leaves the map empty without logging.
        if (string.IsNullOrEmpty(_palette1024SavePath) || !System.IO.File.Exists(_palette1024SavePath))
        {
            return;
        }

        try
        {
            string[] lines = System.IO.File.ReadAllLines(_palette1024SavePath);
            for (int i = 0; i < lines.Length; i++)
            {
                // A blank separator line splits into one field and is skipped by the count check;
                // an id or target containing '|' would give more than three fields and is skipped
                // too.
                string[] parts = lines[i].Split('|');
                if (parts.Length != 3)
                {
                    continue;
                }

                // Parsed with the invariant culture so the file reads the same on any system
                // locale.
                if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int selection))
                {
                    continue;
                }
                if (!IsValidColorSelection(selection))
                {
                    continue;
                }
                // CONTROLS and *_FINISH entries are discarded, and the store is marked dirty so
                // the next save rewrites the file without them.
                if (string.Equals(parts[1], "CONTROLS", System.StringComparison.OrdinalIgnoreCase)
                    || parts[1].EndsWith("_FINISH", System.StringComparison.OrdinalIgnoreCase))
                {
                    _palette1024Dirty = true;
                    continue;
                }
                // Legacy STRIPESECONDARY lines migrate to HULL_FADESECONDARY. They lose to a
                // HULL_FADESECONDARY line read earlier, and a HULL_FADESECONDARY line read later
                // overwrites the migrated value.
                if (string.Equals(parts[1], "STRIPESECONDARY", System.StringComparison.OrdinalIgnoreCase))
                {
                    string migratedKey = parts[0] + "|HULL_FADESECONDARY";
                    if (!_palette1024Selections.ContainsKey(migratedKey))
                        _palette1024Selections[migratedKey] = selection;
                    _palette1024Dirty = true;
                    continue;
                }
                _palette1024Selections[parts[0] + "|" + parts[1]] = selection;
            }
        }
        catch (System.Exception error)
        {
            // Entries read before the failure stay in the map.
            Logger.LogWarning("Could not load 1024-color palette: " + error.Message);
        }
    }

    /// <summary>
    /// Drops every selection of one boat id. Matching keys are gathered first so the map is not
    /// changed while its keys are being enumerated.
    /// </summary>
    private void RemovePalette1024ForBoatId(string boatId)
    {
        if (string.IsNullOrEmpty(boatId))
        {
            return;
        }

        // The prefix includes the separator, so id "A" does not match "AB|HULL".
        string prefix = boatId + "|";
        List<string> removedKeys = new List<string>();
        foreach (string key in _palette1024Selections.Keys)
        {
            if (key.StartsWith(prefix, System.StringComparison.Ordinal))
            {
                removedKeys.Add(key);
            }
        }
        // Nothing matched, so nothing is marked dirty or rescheduled.
        if (removedKeys.Count == 0)
        {
            return;
        }

        for (int i = 0; i < removedKeys.Count; i++)
        {
            _palette1024Selections.Remove(removedKeys[i]);
        }
        _palette1024Dirty = true;
        // As in CopyPalette1024Selections, the fresh deadline makes the non-forced call below
        // return early; the dirty flag keeps the removal for a later save.
        _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;
        SavePalette1024(false);
    }

    /// <summary>
    /// Skips the write when there is no path, when nothing is dirty and the file already exists (a
    /// missing file is written even when clean), or, unless forced, when the debounce deadline has
    /// not passed. Force bypasses only the deadline.
    /// </summary>
    private void SavePalette1024(bool force = false)
    {
        if (string.IsNullOrEmpty(_palette1024SavePath))
        {
            return;
        }
        if (!_palette1024Dirty && System.IO.File.Exists(_palette1024SavePath))
        {
            return;
        }
        if (!force && Time.unscaledTime < _palette1024SaveNotBefore)
        {
            return;
        }

        try
        {
            string directory = System.IO.Path.GetDirectoryName(_palette1024SavePath);
            if (!string.IsNullOrEmpty(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            List<string> lines = new List<string>();
            // Only these targets are written, in this fixed order per boat; in-memory entries for
            // any other target are left out of the file.
            string[] selectedTargets = new string[]
            {
                "HULL",
                "HULL_FADESECONDARY",
                "STEERING_WHEEL",
                "STEERING_WHEEL_PEARLSECONDARY",
                "THROTTLE",
                "THROTTLE_PEARLSECONDARY",
                "MOTOR",
                "MOTOR_PEARLSECONDARY",
                "MOTOR_LEDSECONDARY",
                "MOTOR_MOUNT",
                "MOTOR_MOUNT_PEARLSECONDARY",
                "RADAR",
                "RADAR_PEARLSECONDARY"
            };

            // Boat ids come from the text before the last '|'. Keys with the separator at the
            // start or end are ignored, and a boat whose only entries are CONTROLS or *_FINISH
            // gets no record.
            HashSet<string> boatIdsWithEntries = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> entry in _palette1024Selections)
            {
                int separator = entry.Key.LastIndexOf('|');
                if (separator <= 0 || separator >= entry.Key.Length - 1)
                {
                    continue;
                }
                string target = entry.Key.Substring(separator + 1);
                if (string.Equals(target, "CONTROLS", System.StringComparison.OrdinalIgnoreCase)
                    || target.EndsWith("_FINISH", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                boatIdsWithEntries.Add(entry.Key.Substring(0, separator));
            }

            List<string> boatIds = new List<string>();
            // "ORIGINAL" is written first and the remaining ids follow in ordinal order, so {"b2",
            // "ORIGINAL", "a1"} is written as ORIGINAL, a1, b2.
            if (boatIdsWithEntries.Remove("ORIGINAL"))
            {
                boatIds.Add("ORIGINAL");
            }
            List<string> customBoatIds = new List<string>(boatIdsWithEntries);
            customBoatIds.Sort(System.StringComparer.Ordinal);
            boatIds.AddRange(customBoatIds);

            for (int boatIndex = 0; boatIndex < boatIds.Count; boatIndex++)
            {
                string boatId = boatIds[boatIndex];
                int boatRecordStart = lines.Count;
                for (int targetIndex = 0; targetIndex < selectedTargets.Length; targetIndex++)
                {
                    string target = selectedTargets[targetIndex];
                    if (!_palette1024Selections.TryGetValue(boatId + "|" + target, out int selection))
                    {
                        continue;
                    }

                    // Same "boatId|target|selection" shape and invariant formatting that
                    // LoadPalette1024 parses.
                    lines.Add(boatId + "|" + target + "|" + selection.ToString(CultureInfo.InvariantCulture));
                }
                // Blank separator lines are ignored when reading and make the local file easy to scan.
                if (lines.Count > boatRecordStart && boatIndex < boatIds.Count - 1)
                {
                    // A blank line follows a boat only if that boat wrote at least one line and is
                    // not the last in the order, so the file never ends with a blank line.
                    lines.Add(string.Empty);
                }
            }

            // Replaces the whole file, so entries removed from memory vanish from disk on this
            // write.
            System.IO.File.WriteAllLines(_palette1024SavePath, lines.ToArray());
            // The dirty flag clears only after a successful write; after an exception it stays
            // set, so a later call tries again.
            _palette1024Dirty = false;
            _palette1024SaveNotBefore = Time.unscaledTime + Palette1024SaveDebounceSeconds;
        }
        catch (System.Exception error)
        {
            Logger.LogWarning("Could not save 1024-color palette: " + error.Message);
        }
    }

    /// <summary>
    /// While the editor is open, each call checks auto-close, keeps the cursor unlocked and
    /// visible, and handles arrows and Escape. If F10 opens the editor in this call, those steps
    /// run in the same call.
    /// </summary>
    private void UpdateBoatColorEditorToggle()
    {
        if (Input.GetKeyDown(KeyCode.F10))
        {
            if (_boatColorEditorOpen)
            {
                CloseBoatColorEditor();
            }
            else
            {
                OpenBoatColorEditor();
            }
        }

        if (!_boatColorEditorOpen)
        {
            return;
        }
        if (ShouldAutoCloseBoatColorEditor())
        {
            CloseBoatColorEditor();
            return;
        }

        if (Cursor.lockState != CursorLockMode.None)
        {
            Cursor.lockState = CursorLockMode.None;
        }
        if (!Cursor.visible)
        {
            Cursor.visible = true;
        }
        // Arrow keys are left alone while the material dropdown is open.
        if (!_boatColorEditorMaterialDropdownOpen)
        {
            UpdateBoatColorEditorArrowKeys();
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape closes with keepCursorForPauseMenu set, so the cursor stays free instead of
            // going back to its state before the editor opened.
            CloseBoatColorEditor(true);
        }
    }

    /// <summary>
    /// Moves the selection on a 32-wide, 1024-entry grid with one arrow at a time, checked in the
    /// order left, right, up, down. A first press or a switch to another arrow steps at once and
    /// waits ColorHoldInitialDelay. Holding the same arrow then steps every
    /// ColorHoldRepeatInterval.
    /// </summary>
    private void UpdateBoatColorEditorArrowKeys()
    {
        if (!_boatColorEditorOpen || _boatColorEditorBoat == null)
        {
            _boatColorEditorHeldArrow = KeyCode.None;
            _boatColorEditorArrowRepeatAt = 0f;
            return;
        }

        KeyCode pressedArrow = KeyCode.None;
        int delta = 0;
        if (Input.GetKey(KeyCode.LeftArrow))
        {
            pressedArrow = KeyCode.LeftArrow;
            delta = -1;
        }
        else if (Input.GetKey(KeyCode.RightArrow))
        {
            pressedArrow = KeyCode.RightArrow;
            delta = 1;
        }
        else if (Input.GetKey(KeyCode.UpArrow))
        {
            pressedArrow = KeyCode.UpArrow;
            delta = -32;
        }
        else if (Input.GetKey(KeyCode.DownArrow))
        {
            pressedArrow = KeyCode.DownArrow;
            delta = 32;
        }

        if (pressedArrow == KeyCode.None)
        {
            _boatColorEditorHeldArrow = KeyCode.None;
            _boatColorEditorArrowRepeatAt = 0f;
            return;
        }

        bool arrowChanged = pressedArrow != _boatColorEditorHeldArrow;
        bool pressedThisFrame = Input.GetKeyDown(pressedArrow);
        // Repeat applies only to the arrow that was already held; a new press or a switch is
        // handled by the other two flags.
        bool repeatDue = !pressedThisFrame && !arrowChanged && Time.unscaledTime >= _boatColorEditorArrowRepeatAt;
        if (!pressedThisFrame && !arrowChanged && !repeatDue)
        {
            return;
        }

        _boatColorEditorHeldArrow = pressedArrow;
        _boatColorEditorArrowRepeatAt = Time.unscaledTime + ((pressedThisFrame || arrowChanged) ? ColorHoldInitialDelay : ColorHoldRepeatInterval);

        int currentSelection = -1;
        TryGetPalette1024Selection(_boatColorEditorBoat, _boatColorEditorTarget, out currentSelection);
        // With no stored selection, any arrow just selects index 0 without moving from it.
        if (currentSelection < 0)
        {
            SelectBoatColorEditorIndex(0);
            return;
        }
        // Custom HSB or RGB colors first snap to the nearest palette index, so arrows always move
        // within the palette; if no color can be read, the move starts from 0.
        if (IsHsbSelection(currentSelection) || IsRgbSelection(currentSelection))
        {
            if (TryGetColorFromSelection(currentSelection, out Color sourceColor))
            {
                currentSelection = FindNearestPalette1024Index(sourceColor);
            }
            else
            {
                currentSelection = 0;
            }
        }

        int nextSelection;
        bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (shiftHeld && (pressedArrow == KeyCode.LeftArrow || pressedArrow == KeyCode.RightArrow))
        {
            // Shift+left/right wraps within the current row of 32 colors.
            int rowStart = (currentSelection / 32) * 32;
            int columnWithinRow = currentSelection - rowStart;
            columnWithinRow += pressedArrow == KeyCode.RightArrow ? 1 : -1;
            if (columnWithinRow < 0)
            {
                columnWithinRow = 31;
            }
            else if (columnWithinRow >= 32)
            {
                columnWithinRow = 0;
            }
            nextSelection = rowStart + columnWithinRow;
        }
        else
        {
            // Without Shift, moves wrap across the whole grid: Up from 5 gives -27, which becomes
            // 997; Down from 1000 gives 1032, which becomes 8.
            nextSelection = currentSelection + delta;
            while (nextSelection < 0)
            {
                nextSelection += 1024;
            }
            while (nextSelection >= 1024)
            {
                nextSelection -= 1024;
            }
        }

        SelectBoatColorEditorIndex(nextSelection);
    }

    /// <summary>
    /// Closes when the edited boat is gone, unspawned or inactive, or when the player drives a
    /// different boat. It stays open while the player drives or stands on the edited boat.
    /// Otherwise it stays open only while the cached nearby boat is the edited one.
    /// </summary>
    private bool ShouldAutoCloseBoatColorEditor()
    {
        Boat editedBoat = _boatColorEditorBoat;
        if (editedBoat == null || !editedBoat.IsSpawned || editedBoat.gameObject == null
            || !editedBoat.gameObject.activeInHierarchy)
        {
            return true;
        }

        Boat drivenBoat = GetLocallyDrivenBoat();
        if (drivenBoat == editedBoat)
        {
            return false;
        }
        if (drivenBoat != null && drivenBoat != editedBoat)
        {
            return true;
        }

        Boat standingBoat = GetBoatPlayerIsStandingOn();
        if (standingBoat == editedBoat)
        {
            return false;
        }

        Boat nearbyBoat = GetCachedNearbyBoat();
        return nearbyBoat != editedBoat;
    }

    /// <summary>
    /// Casts down from 0.35 above the player for 2.25, reaching 1.9 below the player's position,
    /// and includes triggers. Returns the boat of the nearest hit that is not a collision proxy and
    /// belongs to a spawned, active Boat; any raycast exception yields null.
    /// </summary>
    private static Boat GetBoatPlayerIsStandingOn()
    {
        Player player = Player.LocalPlayer;
        if (player == null || player.Transform == null)
        {
            return null;
        }

        Vector3 rayOrigin = player.Transform.position + Vector3.up * 0.35f;
        RaycastHit[] hits;
        try
        {
            hits = Physics.RaycastAll(rayOrigin, Vector3.down, 2.25f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);
        }
        catch
        {
            return null;
        }
        if (hits == null || hits.Length == 0)
        {
            return null;
        }
        // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first before
        // the first match is taken.
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));

        for (int i = 0; i < hits.Length; i++)
        {
            Collider collider = hits[i].collider;
            if (collider == null || BoatHitboxRouting.IsCollisionProxy(collider.transform))
            {
                continue;
            }

            Boat boat = collider.GetComponentInParent<Boat>();
            if (boat != null && boat.IsSpawned && boat.gameObject != null
                && boat.gameObject.activeInHierarchy)
            {
                return boat;
            }
        }

        return null;
    }

    /// <summary>
    /// A driven boat wins over the boat underfoot; the nearby-boat cache is not used for opening.
    /// </summary>
    private void OpenBoatColorEditor()
    {
        Boat boat = GetLocallyDrivenBoat();
        if (boat == null)
        {
            boat = GetBoatPlayerIsStandingOn();
        }
        if (boat == null)
        {
            Logger.LogWarning("Boat Color Editor: you must be driving a boat or physically standing on one.");
            return;
        }

        _boatColorEditorBoat = boat;
        CaptureBoatColorEditorResetSnapshot(boat);
        // Keeps at least 80 px of the window reachable: x stays between -width+80 and the screen
        // width minus 80, and y stays between 0 and the screen height minus 58. On a 1920-wide
        // screen x is at most 1840, with floors of 40 and 20 for tiny screens.
        float maximumEditorX = Mathf.Max(40f, Screen.width - 80f);
        float maximumEditorY = Mathf.Max(20f, Screen.height - 58f);
        _boatColorEditorRect.x = Mathf.Clamp(_boatColorEditorRect.x, -_boatColorEditorRect.width + 80f, maximumEditorX);
        _boatColorEditorRect.y = Mathf.Clamp(_boatColorEditorRect.y, 0f, maximumEditorY);
        // The cursor state from before opening is kept so a normal close can put it back.
        _boatColorEditorPreviousCursorLock = Cursor.lockState;
        _boatColorEditorPreviousCursorVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        _boatColorEditorOpen = true;
    }

    /// <summary>
    /// The native overlay is disposed and its retry timer cleared even if the editor is already
    /// closed; this is what lifts the infinite retry set by DisableBoatNativeEditorUi. The
    /// remaining state is reset only on a real close. That close stores the window position in the
    /// position settings, restores or frees the cursor, then runs a forced palette save and
    /// SaveBoats.
    /// </summary>
    private void CloseBoatColorEditor(bool keepCursorForPauseMenu = false)
    {
        if (_boatNativeEditorUi != null)
        {
            _boatNativeEditorUi.Dispose();
            _boatNativeEditorUi = null;
        }
        _boatNativeEditorRetryAt = 0f;
        if (!_boatColorEditorOpen)
        {
            return;
        }

        _boatColorEditorOpen = false;
        _boatColorEditorMaterialDropdownOpen = false;
        _boatColorEditorHueInputFocused = false;
        _boatColorEditorHexInputFocused = false;
        _boatColorEditorBoat = null;
        if (_boatColorEditorPositionX != null)
        {
            _boatColorEditorPositionX.Value = _boatColorEditorRect.x;
        }
        if (_boatColorEditorPositionY != null)
        {
            _boatColorEditorPositionY.Value = _boatColorEditorRect.y;
        }
        if (keepCursorForPauseMenu)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else
        {
            Cursor.lockState = _boatColorEditorPreviousCursorLock;
            Cursor.visible = _boatColorEditorPreviousCursorVisible;
        }
        SavePalette1024(true);
        SaveBoats();
    }

    /// <summary>
    /// Taken when the editor opens: the boat's skins, finishes and motor-mount mode, and its
    /// palette selections and color source modes, so Reset can put them back.
    /// </summary>
    private void CaptureBoatColorEditorResetSnapshot(Boat boat)
    {
        // Validity is cleared first, so a null boat or an early return leaves no usable snapshot.
        _boatColorEditorResetSnapshotValid = false;
        _boatColorEditorResetSnapshotBoat = null;
        _boatColorEditorResetPalette.Clear();
        _boatColorEditorResetSourceModes.Clear();
        if (boat == null)
        {
            return;
        }

        _boatColorEditorResetHullSkin = BoatSkinRouting.GetSkinIndex(boat);
        _boatColorEditorResetHullFinish = BoatSkinRouting.GetStyleMode(boat);
        _boatColorEditorResetStripeSecondarySkin = BoatSkinRouting.GetStripeSecondarySkinIndex(boat);
        _boatColorEditorResetControlSkin = BoatControlSkinRouting.GetSkinIndex(boat);
        _boatColorEditorResetMotorSkin = BoatMotorSkinRouting.GetSkinIndex(boat);
        _boatColorEditorResetRadarSkin = BoatRadarSkinRouting.GetSkinIndex(boat);
        _boatColorEditorResetMotorFinish = BoatMotorSkinRouting.GetFinishMode(boat);
        _boatColorEditorResetRadarFinish = BoatRadarSkinRouting.GetFinishMode(boat);
        _boatColorEditorResetSteeringFinish = BoatControlSkinRouting.GetSteeringWheelFinishMode(boat);
        _boatColorEditorResetThrottleFinish = BoatControlSkinRouting.GetThrottleFinishMode(boat);
        _boatColorEditorResetMotorMountFinish = BoatControlSkinRouting.GetMotorMountFinishMode(boat);
        _boatColorEditorResetMotorMountUsesControls = BoatControlSkinRouting.IsMotorMountUsingControls(boat);

        // The palette entries are copied under their full "boatKey|target" keys.
        string boatKey = GetPalette1024BoatKey(boat);
        // With no palette key the skins and finishes are still captured and the snapshot is still
        // marked valid; only palette entries and source modes are left empty.
        if (!string.IsNullOrEmpty(boatKey))
        {
            string prefix = boatKey + "|";
            foreach (KeyValuePair<string, int> entry in _palette1024Selections)
            {
                if (entry.Key.StartsWith(prefix, System.StringComparison.Ordinal))
                {
                    _boatColorEditorResetPalette[entry.Key] = entry.Value;
                }
            }
            foreach (KeyValuePair<string, string> entry in _boatColorEditorColorSourceModes)
            {
                if (entry.Key.StartsWith(prefix, System.StringComparison.Ordinal))
                {
                    _boatColorEditorResetSourceModes[entry.Key] = entry.Value;
                }
            }
        }

        _boatColorEditorResetSnapshotBoat = boat;
        _boatColorEditorResetSnapshotValid = true;
    }

    /// <summary>
    /// Reset: the edited boat goes back to the snapshot taken when the editor opened, in the order
    /// RestoreSavedBoats uses (finishes, skins, palette, finishes again), and is then saved.
    /// </summary>
    private void RestoreBoatColorEditorResetSnapshot()
    {
        Boat boat = _boatColorEditorBoat;
        // Runs only for the same boat the snapshot was taken from; any other boat, or a missing
        // snapshot, leaves everything unchanged.
        if (!_boatColorEditorResetSnapshotValid || boat == null || boat != _boatColorEditorResetSnapshotBoat)
        {
            return;
        }

        _boatColorEditorEditingSecondaryColor = false;
        string boatKey = GetPalette1024BoatKey(boat);
        string prefix = boatKey + "|";
        if (!string.IsNullOrEmpty(boatKey))
        {
            // Targets picked since the editor opened go back to their defaults.
            List<string> addedTargets = new List<string>();
            foreach (string key in _palette1024Selections.Keys)
            {
                if (key.StartsWith(prefix, System.StringComparison.Ordinal) && !_boatColorEditorResetPalette.ContainsKey(key))
                {
                    // Only the target part after "boatKey|" is kept, because
                    // SelectDefaultPaletteTarget takes the key and the target separately.
                    addedTargets.Add(key.Substring(prefix.Length));
                }
            }
            for (int i = 0; i < addedTargets.Count; i++)
            {
                SelectDefaultPaletteTarget(boat, boatKey, addedTargets[i]);
            }
        }

        // Palette-set hull and pearlescent colors are dropped here; the snapshot's own entries
        // are applied again below.
        BoatSkinRouting.ClearScreenshotPaletteColor(boat);
        BoatPearlescentRouting.ClearBoat(boat);
        BoatSkinRouting.SetSavedFinish(boat, _boatColorEditorResetHullFinish);
        BoatSkinRouting.SetSavedStripeSecondarySkin(boat, _boatColorEditorResetStripeSecondarySkin);
        BoatSkinRouting.ApplySkin(boat, _boatColorEditorResetHullSkin);
        BoatMotorSkinRouting.SetFinishMode(boat, _boatColorEditorResetMotorFinish, false);
        BoatMotorSkinRouting.ApplySkin(boat, _boatColorEditorResetMotorSkin);
        BoatRadarSkinRouting.SetFinishMode(boat, _boatColorEditorResetRadarFinish, false);
        BoatRadarSkinRouting.ApplySkin(boat, _boatColorEditorResetRadarSkin);
        BoatControlSkinRouting.SetMotorMountMode(boat, _boatColorEditorResetMotorMountUsesControls, false);
        BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, _boatColorEditorResetSteeringFinish, false);
        BoatControlSkinRouting.SetThrottleFinishMode(boat, _boatColorEditorResetThrottleFinish, false);
        BoatControlSkinRouting.SetMotorMountFinishMode(boat, _boatColorEditorResetMotorMountFinish, false);
        BoatControlSkinRouting.ApplySkin(boat, _boatColorEditorResetControlSkin);

        if (!string.IsNullOrEmpty(boatKey))
        {
            foreach (KeyValuePair<string, int> entry in _boatColorEditorResetPalette)
            {
                _palette1024Selections[entry.Key] = entry.Value;
            }
            // All of this boat's current source modes are removed before the snapshot's are
            // written back, so modes chosen since opening do not survive.
            List<string> modeKeys = new List<string>();
            foreach (string key in _boatColorEditorColorSourceModes.Keys)
            {
                if (key.StartsWith(prefix, System.StringComparison.Ordinal))
                {
                    modeKeys.Add(key);
                }
            }
            for (int i = 0; i < modeKeys.Count; i++)
            {
                _boatColorEditorColorSourceModes.Remove(modeKeys[i]);
            }
            foreach (KeyValuePair<string, string> entry in _boatColorEditorResetSourceModes)
            {
                _boatColorEditorColorSourceModes[entry.Key] = entry.Value;
            }
            ApplyPalette1024ForBoatKey(boat, boatKey);
        }

        // The finish modes are set a second time, now with the flag true, after the palette has
        // been applied.
        BoatMotorSkinRouting.SetFinishMode(boat, _boatColorEditorResetMotorFinish, true);
        BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, _boatColorEditorResetSteeringFinish, true);
        BoatControlSkinRouting.SetThrottleFinishMode(boat, _boatColorEditorResetThrottleFinish, true);
        BoatControlSkinRouting.SetMotorMountFinishMode(boat, _boatColorEditorResetMotorMountFinish, true);
        BoatRadarSkinRouting.SetFinishMode(boat, _boatColorEditorResetRadarFinish, true);
        BoatSkinRouting.EnsureSavedFinishMaterialState(boat);

        // The original boat's global selections follow the restored state; a custom boat's
        // record is refreshed from the live boat by SaveBoats.
        RememberSelectedSkin(boat);
        RememberSelectedMotorSkin(boat);
        RememberMotorFinish(boat);
        RememberSelectedRadarSkin(boat);
        RememberSelectedControlSkin(boat);
        RememberMotorMountMode(boat);
        RememberAccessoryFinish(boat, "STEERING_WHEEL", _boatColorEditorResetSteeringFinish);
        RememberAccessoryFinish(boat, "THROTTLE", _boatColorEditorResetThrottleFinish);
        RememberAccessoryFinish(boat, "MOTOR_MOUNT", _boatColorEditorResetMotorMountFinish);
        RememberAccessoryFinish(boat, "RADAR", _boatColorEditorResetRadarFinish);
        _nextBoostHudRefresh = 0f;
        if (_boostTextComponent != null)
        {
            SetBoostHudText(boat);
        }
        // Marked dirty explicitly so the forced save below writes even when the restored state
        // looks unchanged.
        _palette1024Dirty = true;
        SavePalette1024(true);
        SaveBoats();
        Logger.LogInfo("Boat Color Editor: colors reset to how they were when the editor opened.");
    }

    /// <summary>
    /// Tries to create the native overlay at most once every 2 seconds while it is missing. Success
    /// clears the cached HUD font search and title style so they are rebuilt. A failure is logged
    /// and drawing continues in IMGUI. BeginPass runs on each GUI pass while the overlay exists.
    /// </summary>
    void BeginBoatNativeEditorUi()
    {
        if (_boatNativeEditorUi == null && Time.unscaledTime >= _boatNativeEditorRetryAt)
        {
            _boatNativeEditorRetryAt = Time.unscaledTime + 2f;
            try
            {
                _boatNativeEditorUi = BoatNativeEditorUi.TryCreate();
                if (_boatNativeEditorUi != null)
                {
                    _boatColorEditorHudFontSearched = false;
                    _boatColorEditorTitleStyle = null;
                }
            }
            catch (System.Exception error)
            {
                Logger.LogWarning("F10 native UI unavailable; using IMGUI: " + error.Message);
            }
        }

        if (_boatNativeEditorUi != null)
        {
            _boatNativeEditorUi.BeginPass();
        }
    }

    /// <summary>
    /// Called by the drawing wrappers when an overlay call throws, so every later draw in the same
    /// pass falls back to IMGUI.
    /// </summary>
    void DisableBoatNativeEditorUi(System.Exception error)
    {
        if (_boatNativeEditorUi != null)
        {
            _boatNativeEditorUi.Dispose();
        }
        _boatNativeEditorUi = null;
        // Native UI stays off until the editor is closed; reopening F10 retries.
        _boatNativeEditorRetryAt = float.PositiveInfinity;
        Logger.LogWarning("F10 switched to IMGUI until reopened: " + error.Message);
    }

    /// <summary>
    /// Reserves a layout rect sized from the text and style, then uses the rect-based overload.
    /// </summary>
    bool BoatEditorButton(string text, GUIStyle style, params GUILayoutOption[] options)
    {
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(text), style, options);
        return BoatEditorButton(rect, text, style);
    }

    /// <summary>
    /// With the overlay, the visible button is drawn natively and an invisible IMGUI button on the
    /// same rect takes the click, so the return value keeps IMGUI semantics. "Selected" means the
    /// style is one of the two selected styles.
    /// </summary>
    bool BoatEditorButton(Rect rect, string text, GUIStyle style)
    {
        if (_boatNativeEditorUi == null)
        {
            return GUI.Button(rect, text, style);
        }

        bool selected = style == _boatColorEditorSelectedTabStyle
            || style == _boatColorEditorRandomSelectedModeStyle;
        try
        {
            // The native overlay owns the visible label; IMGUI still owns the click control.
            _boatNativeEditorUi.Button(rect, text, selected, GUI.enabled, style.fontSize);
        }
        catch (System.Exception error)
        {
            DisableBoatNativeEditorUi(error);
            // After the overlay fails, this button is drawn as a normal IMGUI button so the click
            // is not lost in this pass.
            return GUI.Button(rect, text, style);
        }
        return GUI.Button(rect, GUIContent.none, GUIStyle.none);
    }

    void BoatEditorLabel(string text, GUIStyle style, params GUILayoutOption[] options)
    {
        // The rect is reserved before branching, so layout is the same whether the label is drawn
        // natively or by IMGUI.
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(text), style, options);
        if (_boatNativeEditorUi == null)
        {
            GUI.Label(rect, text, style);
            return;
        }

        try
        {
            _boatNativeEditorUi.Label(rect, text, style.fontSize, GUI.enabled);
        }
        catch (System.Exception error)
        {
            DisableBoatNativeEditorUi(error);
            GUI.Label(rect, text, style);
        }
    }

    /// <summary>
    /// Falls back to a plain GUILayout slider when there is no overlay or it has no slider support.
    /// Otherwise an invisible 26 px IMGUI slider with a 14 px thumb takes the drag. The overlay
    /// draws the result under the given key, and the IMGUI value is returned either way.
    /// </summary>
    float BoatEditorSlider(string key, float value, float min, float max,
        params GUILayoutOption[] options)
    {
        if (_boatNativeEditorUi == null || !_boatNativeEditorUi.HasSlider)
        {
            return GUILayout.HorizontalSlider(value, min, max, options);
        }

        Rect rect = GUILayoutUtility.GetRect(0, 26, options);
        // The invisible hit styles are built once and then reused.
        if (_boatSliderHitTrack == null)
        {
            _boatSliderHitTrack = new GUIStyle(GUIStyle.none) { fixedHeight = 26f };
            _boatSliderHitThumb = new GUIStyle(GUIStyle.none) { fixedWidth = 14f, fixedHeight = 26f };
        }
        float newValue = GUI.HorizontalSlider(rect, value, min, max,
            _boatSliderHitTrack, _boatSliderHitThumb);
        try
        {
            _boatNativeEditorUi.Slider(key, rect, newValue, min, max, GUI.enabled);
        }
        catch (System.Exception error)
        {
            DisableBoatNativeEditorUi(error);
        }
        return newValue;
    }

    /// <summary>
    /// Unity calls OnGUI for several event types per frame. The height only changes on Layout so
    /// Layout and Repaint agree, and it never drops below 850. The scale only shrinks to fit an 8
    /// px margin: with screen height 768 and height 850, uiScale is 752 / 850 ≈ 0.885. Position
    /// limits are divided by the scale because the window is placed in unscaled coordinates.
    /// </summary>
    private void OnGUI()
    {
        if (!_boatColorEditorOpen)
        {
            return;
        }

        if (_boatColorEditorBoat == null)
        {
            // An open editor whose boat reference has become null closes before drawing anything.
            CloseBoatColorEditor();
            return;
        }

        BeginBoatNativeEditorUi();
        EnsureBoatColorEditorStyles();
        if (Event.current.type == EventType.Layout)
            _boatColorEditorRect.height = Mathf.Max(850f, _boatColorEditorRequiredHeight);
        float uiScale = Mathf.Min(1f,
            Mathf.Min(Mathf.Max(1f, Screen.width - 16f) / _boatColorEditorRect.width,
                Mathf.Max(1f, Screen.height - 16f) / _boatColorEditorRect.height));
        _boatColorEditorRect.x = Mathf.Clamp(_boatColorEditorRect.x, 8f / uiScale,
            Mathf.Max(8f / uiScale, Screen.width / uiScale - _boatColorEditorRect.width - 8f / uiScale));
        _boatColorEditorRect.y = Mathf.Clamp(_boatColorEditorRect.y, 8f / uiScale,
            Mathf.Max(8f / uiScale, Screen.height / uiScale - _boatColorEditorRect.height - 8f / uiScale));

        Matrix4x4 previousMatrix = GUI.matrix;
        Color previousColor = GUI.color;
        Color previousContentColor = GUI.contentColor;
        try
        {
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
            // The fixed window id lets IMGUI match this window across passes; the returned rect
            // carries any drag back into the stored position.
            _boatColorEditorRect = GUI.Window(817240, _boatColorEditorRect, DrawBoatColorEditorWindow,
                string.Empty, GUIStyle.none);
            if (_boatNativeEditorUi != null)
            {
                _boatNativeEditorUi.EndPass();
            }
        }
        finally
        {
            // The matrix and colors are restored in finally so later GUI code is not left scaled
            // or tinted, even if drawing throws.
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
            GUI.contentColor = previousContentColor;
        }
    }
}
