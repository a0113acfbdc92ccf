/*
 * Reads and updates the saved boat state kept in the shared `_save` object. `DeserializeSave`
 * splits each pipe-separated line in turn. Tagged lines set scene-wide selections such as anchor,
 * motor, radar, skins, finishes, scales, cruise power and original stats. Every other line with at
 * least ten columns becomes a per-boat record, and missing trailing columns fall back to defaults.
 * The Remember methods follow one pattern: if the boat is a value in `_savedBoats`, the matching
 * record in `_save.boats` (same id as the key) is updated, otherwise the scene-wide selected
 * fields are. Some of them then call `SaveBoats` when a server is running and `_savePath` is set.
 * `ReapplyControlsAfterMotorChange` is a coroutine that reapplies control skins and finishes over
 * several later frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;

namespace Syrolor.Boats;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Lines are handled one at a time, and the first tagged format that fully parses wins, through
    /// `continue`. A repeated tag therefore overwrites the earlier value, so the last occurrence in
    /// the file counts. Tags are compared exactly and case-sensitively. An empty array gives a save
    /// with no flags set and no boats.
    /// </summary>
    private static BoatSaveFile DeserializeSave(string[] lines)
    {
        var save = new BoatSaveFile();

        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            // Split keeps empty fields, so "MOTOR|" has two parts with an empty value. Such a line
            // fails every tagged test, falls through to the boat-record test, and is dropped only
            // because it has fewer than ten columns.
            var parts = lines[lineIndex].Split('|');

            if (parts.Length == 4
                && parts[0] == "ANCHOR"
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var anchorX)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var anchorY)
                && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var anchorZ))
            {
                // Each has-flag records that the value was present in the file, so a stored value
                // of zero can be told apart from one that was never written.
                save.hasAnchor = true;
                save.anchorX = anchorX;
                save.anchorY = anchorY;
                save.anchorZ = anchorZ;
                continue;
            }

            // `byte.TryParse` rejects negatives and values above 255. For example, "MOTOR|300"
            // matches no tag and the line is discarded.
            if (parts.Length == 2
                && parts[0] == "MOTOR"
                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var motorIndex))
            {
                save.hasSelectedMotor = true;
                save.selectedMotorIndex = motorIndex;
                continue;
            }

            // No parsing is done here, so any two-part RADAR line matches. Only the exact text "1"
            // means visible, and "true" or "2" read as hidden.
            if (parts.Length == 2
                && parts[0] == "RADAR")
            {
                save.hasSelectedRadar = true;
                save.selectedRadarVisible = parts[1] == "1";
                continue;
            }

            // The skin index, style mode and stripe index are stored as read, with no
            // normalisation, unlike the hull finish and the control, motor and radar skins below.
            if (parts.Length == 4
                && parts[0] == "SELECTEDSKIN"
                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var skinIndex)
                && byte.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var styleMode)
                && byte.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var stripeSecondarySkinIndex))
            {
                save.hasSelectedSkin = true;
                save.selectedSkinIndex = skinIndex;
                save.selectedSkinStyleMode = styleMode;
                save.selectedStripeSecondarySkinIndex = stripeSecondarySkinIndex;
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "SELECTEDHULLFINISH"
                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hullFinishMode))
            {
                save.hasSelectedHullFinish = true;
                // The hull finish passes through `BoatSkinRouting.NormalizeStyleModeForSave`
                // before it is stored, so what ends up in `_save` is the normalised value.
                save.selectedHullFinishMode = BoatSkinRouting.NormalizeStyleModeForSave(hullFinishMode);
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "SELECTEDSTRIPESECONDARY"
                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedStripeSecondaryIndex))
            {
                save.hasSelectedStripeSecondary = true;
                save.selectedStripeSecondaryIndex = selectedStripeSecondaryIndex;
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "SELECTEDCONTROLSKIN"
                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedControlSkin))
            {
                save.hasSelectedControlSkin = true;
                // The control, motor and radar skin indices and the motor finish are each passed
                // through their routing class's normaliser before they are kept.
                save.selectedControlSkinIndex = BoatControlSkinRouting.NormalizeSkinIndex(selectedControlSkin);
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "SELECTEDMOTORSKIN"
                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedMotorSkin))
            {
                save.hasSelectedMotorSkin = true;
                save.selectedMotorSkinIndex = BoatMotorSkinRouting.NormalizeSkinIndex(selectedMotorSkin);
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "SELECTEDMOTORFINISH"
                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedMotorFinish))
            {
                save.hasSelectedMotorFinish = true;
                save.selectedMotorFinish = BoatMotorSkinRouting.NormalizeFinishMode(selectedMotorFinish);
                continue;
            }

	            // Like RADAR, this only checks for the exact text "1", so any other value means
	            // the motor mount does not use the controls.
	            if (parts.Length == 2
	                && parts[0] == "SELECTEDMOTORMOUNT")
	            {
                save.hasSelectedMotorMountMode = true;
                save.selectedMotorMountUsesControls = parts[1] == "1";
                continue;
            }

	            if (parts.Length == 2
	                && parts[0] == "STEERING_WHEEL_FINISH"
	                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedSteeringWheelFinish))
	            {
	                save.hasSelectedSteeringWheelFinish = true;
	                // The four accessory finishes share `NormalizeSavedAccessoryFinish`, so an
	                // unknown code read from the file becomes 0.
	                save.selectedSteeringWheelFinish = NormalizeSavedAccessoryFinish(selectedSteeringWheelFinish);
	                continue;
	            }

	            if (parts.Length == 2
	                && parts[0] == "THROTTLE_FINISH"
	                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedThrottleFinish))
	            {
	                save.hasSelectedThrottleFinish = true;
	                save.selectedThrottleFinish = NormalizeSavedAccessoryFinish(selectedThrottleFinish);
	                continue;
	            }

	            if (parts.Length == 2
	                && parts[0] == "MOTOR_MOUNT_FINISH"
	                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedMotorMountFinish))
	            {
	                save.hasSelectedMotorMountFinish = true;
	                save.selectedMotorMountFinish = NormalizeSavedAccessoryFinish(selectedMotorMountFinish);
	                continue;
	            }

	            if (parts.Length == 2
	                && parts[0] == "RADAR_FINISH"
	                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedRadarFinish))
	            {
	                save.hasSelectedRadarFinish = true;
	                save.selectedRadarFinish = NormalizeSavedAccessoryFinish(selectedRadarFinish);
	                continue;
	            }

	            if (parts.Length == 2
	                && parts[0] == "SELECTEDRADARSKIN"
	                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedRadarSkinIndex))
	            {
                save.hasSelectedRadarSkin = true;
                save.selectedRadarSkinIndex = BoatRadarSkinRouting.NormalizeSkinIndex(selectedRadarSkinIndex);
                continue;
            }

            // The radar offset is kept as parsed, with no clamping, while scale and yaw go through
            // `BoatGpsRouting` normalisers.
            if (parts.Length == 4
                && parts[0] == "RADARPOS"
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var selectedRadarOffsetX)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var selectedRadarOffsetY)
                && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var selectedRadarOffsetZ))
            {
                save.hasSelectedRadarPosition = true;
                save.selectedRadarOffsetX = selectedRadarOffsetX;
                save.selectedRadarOffsetY = selectedRadarOffsetY;
                save.selectedRadarOffsetZ = selectedRadarOffsetZ;
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "RADARSCALE"
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var selectedRadarScale))
            {
                save.hasSelectedRadarScale = true;
                save.selectedRadarScale = BoatGpsRouting.NormalizeRadarScale(selectedRadarScale);
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "STEERINGWHEELSCALE"
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var selectedSteeringWheelScale))
            {
                save.hasSelectedSteeringWheelScale = true;
                save.selectedSteeringWheelScale = BoatSteeringWheelScaleRouting.NormalizeScale(selectedSteeringWheelScale);
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "CRUISEPOWER"
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var cruisePower))
            {
                save.hasCruisePower = true;
                // The value is clamped to 0..2 and then rounded to one decimal place. For example,
                // 1.234 becomes 12.34, rounds to 12 and ends as 1.2, and 3.7 clamps to 2 and stays
                // 2.0. `RememberCruisePower` uses the same formula, so loaded and live values
                // match.
                save.cruisePower = Mathf.Round(Mathf.Clamp(cruisePower, 0f, 2f) * 10f) * 0.1f;
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "ORIGINALCOOKNESS"
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var originalCookness))
            {
                save.hasOriginalCookness = true;
                // The original cookness is clamped to 0..1.
                save.originalCookness = Mathf.Clamp01(originalCookness);
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "ORIGINALHEALTH"
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var originalHealth))
            {
                save.hasOriginalHealth = true;
                // Health read from the file is clamped between 0 and
                // `BoatDamageRouting.MaximumHealth`, as `ParseSavedHealth` does for boat records.
                save.originalHealth = Mathf.Clamp(originalHealth, 0f, BoatDamageRouting.MaximumHealth);
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "RADARROT"
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var selectedRadarYaw))
            {
                save.hasSelectedRadarRotation = true;
                save.selectedRadarYaw = BoatGpsRouting.NormalizeRadarYaw(selectedRadarYaw);
                continue;
            }

            if (parts.Length == 2
                && parts[0] == "ORIGINALFUEL"
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var originalFuel))
            {
                save.hasOriginalFuel = true;
                // Fuel is clamped between 0 and `BoatFuelRouting.MaximumFuel`, as in
                // `ParseSavedFuel`.
                save.originalFuel = Mathf.Clamp(originalFuel, 0f, BoatFuelRouting.MaximumFuel);
                continue;
            }

            // Any line that matched none of the tagged formats above is read as a boat record.
            // Columns 3 to 9 hold the position (x, y, z) and the rotation quaternion (qx, qy, qz,
            // qw). If the line has fewer than ten columns or any of these seven floats fails to
            // parse, the whole line is dropped rather than half-loaded.
            if (parts.Length < 10
                || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || !float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
                || !float.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var qx)
                || !float.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out var qy)
                || !float.TryParse(parts[8], NumberStyles.Float, CultureInfo.InvariantCulture, out var qz)
                || !float.TryParse(parts[9], NumberStyles.Float, CultureInfo.InvariantCulture, out var qw))
            {
                // A skipped line adds nothing to `save`, so one bad record never blocks the boats
                // after it.
                continue;
            }

            // Column 0 is kept raw as the id, and columns 1 and 2 are passed through `DecodeText`.
            // Every column from 10 on is read only when the line is long enough, so shorter lines
            // still load with defaults. For example, a 12-column line sets `leftBehind` and
            // `leavingBoatModel`, gets motor index 0, leaves the radar off, and gets full health
            // and fuel.
            save.boats.Add(new BoatSaveRecord
            {
                id = parts[0],
                ownerId = DecodeText(parts[1]),
                boatName = DecodeText(parts[2]),
                x = x,
                y = y,
                z = z,
                qx = qx,
                qy = qy,
                qz = qz,
                qw = qw,
                leftBehind = parts.Length >= 11 && parts[10] == "1",
                leavingBoatModel = parts.Length >= 12 && parts[11] == "1",
                motorIndex = ParseSavedMotorIndex(parts),
                radarVisible = parts.Length >= 14 && parts[13] == "1",
                radarUnlocked = parts.Length >= 15
                    ? parts[14] == "1"
                    : parts.Length >= 14 && parts[13] == "1",
                radarOffsetX = ParseSavedRadarOffset(parts, 15, false),
                radarOffsetY = ParseSavedRadarOffset(parts, 16, false),
                radarOffsetZ = ParseSavedRadarOffset(parts, parts.Length >= 18 ? 17 : 15, true),
                skinIndex = ParseSavedSkinIndex(parts),
                skinStyleMode = ParseSavedSkinStyleMode(parts),
                stripeSecondarySkinIndex = ParseSavedStripeSecondarySkinIndex(parts),
                health = ParseSavedHealth(parts),
                fuel = ParseSavedFuel(parts),
                controlSkinIndex = parts.Length >= 24
                    ? BoatControlSkinRouting.ParseSavedSkinIndex(parts[23])
                    : (byte)14,
                motorSkinIndex = parts.Length >= 25
                    ? BoatMotorSkinRouting.ParseSavedSkinIndex(parts[24])
                    : BoatMotorSkinRouting.OriginalSkinIndex,
                radarSkinIndex = parts.Length >= 26
                    ? BoatRadarSkinRouting.ParseSavedSkinIndex(parts[25])
                    : BoatRadarSkinRouting.OriginalSkinIndex,
                motorMountUsesControls = parts.Length >= 27 && parts[26] == "1",
                motorFinishMode = parts.Length >= 28
                    ? BoatMotorSkinRouting.ParseSavedFinishMode(parts[27])
                    : (byte)0,
                radarYaw = parts.Length >= 29
                    ? ParseSavedRadarYaw(parts[28])
                    : 0f,
                steeringWheelFinishMode = parts.Length >= 30
                    ? ParseSavedAccessoryFinish(parts[29])
                    : (byte)0,
                throttleFinishMode = parts.Length >= 31
                    ? ParseSavedAccessoryFinish(parts[30])
                    : (byte)0,
                motorMountFinishMode = parts.Length >= 32
                    ? ParseSavedAccessoryFinish(parts[31])
                    : (byte)0,
                radarFinishMode = parts.Length >= 33
                    ? ParseSavedAccessoryFinish(parts[32])
                    : (byte)0,
	                radarScale = parts.Length >= 34
	                    ? BoatGpsRouting.ParseSavedRadarScale(parts[33])
	                    : 1f,
	                steeringWheelScale = parts.Length >= 35
	                    ? BoatSteeringWheelScaleRouting.ParseSavedScale(parts[34])
	                    : 1f,
	                cookness = 1f
	            });
        }

        // Scene-wide selections and boat records come back together in one object, and nothing is
        // applied to the scene here.
        return save;
    }

    /// <summary>
    /// Text that does not parse as a byte gives finish 0. Parsed values go through the same
    /// whitelist as the tagged finish lines.
    /// </summary>
    private static byte ParseSavedAccessoryFinish(string value)
    {
        return byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var finish)
            ? NormalizeSavedAccessoryFinish(finish)
            : (byte)0;
    }

    /// <summary>
    /// Only 0, 1, 2 and 10 to 15 are kept, and every other byte becomes 0. For example, 3 and 16
    /// both map to 0, while 12 is returned unchanged. Both loading and `RememberAccessoryFinish`
    /// rely on this mapping.
    /// </summary>
    private static byte NormalizeSavedAccessoryFinish(byte finish)
    {
        return finish switch
        {
            0 => finish,
            1 => finish,
            2 => finish,
            10 => finish,
            11 => finish,
            12 => finish,
            13 => finish,
            14 => finish,
            15 => finish,
            _ => (byte)0
        };
    }

    /// <summary>
    /// A yaw that does not parse gives 0 degrees. A parsed yaw is passed through
    /// `BoatGpsRouting.NormalizeRadarYaw`.
    /// </summary>
    private static float ParseSavedRadarYaw(string value)
    {
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var yaw)
            ? BoatGpsRouting.NormalizeRadarYaw(yaw)
            : 0f;
    }

    /// <summary>
    /// The hull skin index is read from column 18 and defaults to 0 when the column is absent or
    /// not a byte.
    /// </summary>
    private static byte ParseSavedSkinIndex(string[] parts)
    {
        return parts != null
            && parts.Length >= 19
            && byte.TryParse(parts[18], NumberStyles.Integer, CultureInfo.InvariantCulture, out var skinIndex)
            ? skinIndex
            : (byte)0;
    }

    /// <summary>
    /// The style mode is read from column 19 and defaults to 0.
    /// </summary>
    private static byte ParseSavedSkinStyleMode(string[] parts)
    {
        return parts != null
            && parts.Length >= 20
            && byte.TryParse(parts[19], NumberStyles.Integer, CultureInfo.InvariantCulture, out var styleMode)
            ? styleMode
            : (byte)0;
    }

    /// <summary>
    /// The stripe secondary skin is read from column 20. Unlike the two parsers above, it defaults
    /// to 14.
    /// </summary>
    private static byte ParseSavedStripeSecondarySkinIndex(string[] parts)
    {
        return parts != null
            && parts.Length >= 21
            && byte.TryParse(parts[20], NumberStyles.Integer, CultureInfo.InvariantCulture, out var stripeSecondarySkinIndex)
            ? stripeSecondarySkinIndex
            : (byte)14;
    }

    private static float ParseSavedCookness(string[] parts)
    {
        if (parts == null || parts.Length < 23)
        {
            return 0f;
        }

        if (!float.TryParse(parts[22], NumberStyles.Float, CultureInfo.InvariantCulture, out var cookness))
        {
            return 0f;
        }

        return cookness <= 0.001f
            ? 1f
            : Mathf.Clamp(cookness, 0.1f, 1.5f);
    }

    /// <summary>
    /// Health is read from column 21. A missing or unparsable value gives `MaximumHealth`, so
    /// older, shorter lines load at full health instead of zero.
    /// </summary>
    private static float ParseSavedHealth(string[] parts)
    {
        if (parts != null
            && parts.Length >= 22
            && float.TryParse(parts[21], NumberStyles.Float, CultureInfo.InvariantCulture, out var health))
        {
            return Mathf.Clamp(health, 0f, BoatDamageRouting.MaximumHealth);
        }

        return BoatDamageRouting.MaximumHealth;
    }

    /// <summary>
    /// Fuel is read from column 22, clamped when present, and otherwise defaults to
    /// `BoatFuelRouting.MaximumFuel` (a full tank).
    /// </summary>
    private static float ParseSavedFuel(string[] parts)
    {
        if (parts != null
            && parts.Length >= 23
            && float.TryParse(parts[22], NumberStyles.Float, CultureInfo.InvariantCulture, out var fuel))
        {
            return Mathf.Clamp(fuel, 0f, BoatFuelRouting.MaximumFuel);
        }

        return BoatFuelRouting.MaximumFuel;
    }

    /// <summary>
    /// Any index outside the array gives 0, so callers can pass column numbers beyond a short line.
    /// When `allowLegacySideOffset` is set and the line has exactly 16 columns, column 15 is read
    /// whatever index was passed.
    /// </summary>
    private static float ParseSavedRadarOffset(string[] parts, int index, bool allowLegacySideOffset)
    {
        if (parts == null)
        {
            return 0f;
        }

        if (allowLegacySideOffset && parts.Length == 16)
        {
            index = 15;
        }

        return index >= 0
            && index < parts.Length
            && float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var offset)
                ? offset
                : 0f;
    }

    /// <summary>
    /// The motor index is read from column 12 and defaults to 0. Values above 255 fail
    /// `byte.TryParse` and also give 0.
    /// </summary>
    private static byte ParseSavedMotorIndex(string[] parts)
    {
        return parts != null
            && parts.Length >= 13
            && byte.TryParse(parts[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out var motorIndex)
                ? motorIndex
                : (byte)0;
    }

    /// <summary>
    /// The boat's id is found by scanning `_savedBoats` for a value equal to `boat`, and the record
    /// with that id in `_save.boats` is looked up. After the first matching pair the method
    /// returns, even if no record had that id. It does not write the file, so the change lasts only
    /// until the next `SaveBoats` call.
    /// </summary>
    private void RememberCustomBoatRadarSkin(Boat boat, byte radarSkinIndex)
    {
        if (boat == null || _save == null || _save.boats == null)
        {
            return;
        }

        foreach (var pair in _savedBoats)
        {
            if (pair.Value != boat)
            {
                continue;
            }

            var record = _save.boats.Find(item => item != null && item.id == pair.Key);
            if (record != null)
            {
                record.radarSkinIndex = BoatRadarSkinRouting.NormalizeSkinIndex(radarSkinIndex);
            }

            return;
        }
    }

    /// <summary>
    /// Only boats that are not values in `_savedBoats` are handled here, so custom boats never
    /// change the scene-wide radar skin.
    /// </summary>
    private void RememberSelectedRadarSkin(Boat boat)
    {
        if (boat == null)
        {
            return;
        }

        var isCustomBoat = false;
        foreach (var savedBoat in _savedBoats.Values)
        {
            if (savedBoat == boat)
            {
                isCustomBoat = true;
                break;
            }
        }

        if (isCustomBoat)
        {
            return;
        }

        // A palette selection stored under "ORIGINAL|RADAR" takes priority. In that case the
        // scene-wide skin flag is cleared and the old index is left as it was, but it is no longer
        // marked as set.
        var hasOverride = _palette1024Selections.ContainsKey("ORIGINAL|RADAR");
        _save.hasSelectedRadarSkin = !hasOverride;
        if (!hasOverride)
        {
            _save.selectedRadarSkinIndex = BoatRadarSkinRouting.GetSkinIndex(boat);
        }
    }

    /// <summary>
    /// The palette check runs first and clears the flag even when no server is running, so an
    /// override always cancels a pending restore.
    /// </summary>
    private void RestoreSelectedRadarSkinIfNeeded()
    {
        if (_palette1024Selections.ContainsKey("ORIGINAL|RADAR"))
        {
            _save.hasSelectedRadarSkin = false;
            return;
        }

        // Nothing is applied unless a server has started and `BoatManager.Instance` exists, which
        // means clients never restore radar skins here.
        if (!_save.hasSelectedRadarSkin || !InstanceFinder.IsServerStarted || BoatManager.Instance == null)
        {
            return;
        }

        // A `HashSet` makes the `Contains` check in the loop below cheap, and null entries in
        // `_savedBoats` are left out.
        var customBoats = new HashSet<Boat>();
        foreach (var savedBoat in _savedBoats.Values)
        {
            if (savedBoat != null)
            {
                customBoats.Add(savedBoat);
            }
        }

        // `FindObjectsSortMode.None` gives no fixed order. That does no harm here because each
        // boat is handled on its own.
        var boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
        for (var i = 0; i < boats.Length; i++)
        {
            var boat = boats[i];
            // Boats that are unspawned, inactive, custom, currently being restored, or named like
            // a saved custom boat are skipped. The stored selection therefore reaches only the
            // other spawned, active boats.
            if (boat == null ||
                !boat.IsSpawned ||
                boat.gameObject == null ||
                !boat.gameObject.activeInHierarchy ||
                customBoats.Contains(boat) ||
                _restoringCustomBoats.Contains(boat) ||
                IsSavedCustomBoatName(boat.name))
            {
                continue;
            }

            BoatRadarSkinRouting.EnsureDesiredSkin(boat, _save.selectedRadarSkinIndex);
        }
    }

    /// <summary>
    /// For a custom boat, only its record changes. `radarUnlocked` is refreshed from
    /// `BoatGpsRouting.HasRadar` at the same time. A null or non-custom boat updates the scene-wide
    /// RADAR selection instead.
    /// </summary>
    private void RememberSelectedRadar(Boat boat, bool visible, bool saveImmediately)
    {
        if (_save == null)
        {
            return;
        }

        var rememberedAsCustomBoat = false;
        if (boat != null)
        {
            foreach (var pair in _savedBoats)
            {
                if (pair.Value != boat)
                {
                    continue;
                }

                var record = _save.boats.Find(item => item != null && item.id == pair.Key);
                if (record != null)
                {
                    record.radarVisible = visible;
                    record.radarUnlocked = BoatGpsRouting.HasRadar(boat);
                }

                // This is set even when no record has the id, so a custom boat never falls through
                // to the scene-wide setting.
                rememberedAsCustomBoat = true;
                break;
            }
        }

        if (!rememberedAsCustomBoat)
        {
            _save.hasSelectedRadar = true;
            _save.selectedRadarVisible = visible;
        }

        // The file is written only when the caller asks for it, a server is running and
        // `_savePath` is not null. Otherwise the change stays in memory.
        if (saveImmediately && InstanceFinder.IsServerStarted && _savePath is not null)
        {
            SaveBoats();
        }
    }

    /// <summary>
    /// `SaveBoats` is not called here. Control skins and finishes are reapplied at several later
    /// frames, and the coroutine stops once the boat is destroyed or despawned.
    /// </summary>
    private IEnumerator ReapplyControlsAfterMotorChange(Boat boat)
    {
        if (boat == null)
        {
            yield break;
        }

        // The entries are frame counts measured from the start, not gaps between steps. The inner
        // loop yields only the difference from the last step, so work runs after 0, 1, 3, 8, 15
        // and 30 frames, six passes in all. For example, step 2 yields 3 minus 1, which is 2
        // frames.
        int[] frameDelays = { 0, 1, 3, 8, 15, 30 };
        var previousFrame = 0;

        for (var i = 0; i < frameDelays.Length; i++)
        {
            var targetFrame = frameDelays[i];
            for (var frame = previousFrame; frame < targetFrame; frame++)
            {
                yield return null;
            }
            previousFrame = targetFrame;

            // The check runs after every wait, so a boat removed in between is never touched.
            if (boat == null || !boat.IsSpawned)
            {
                yield break;
            }

            var selectedControlSkin = BoatControlSkinRouting.GetSkinIndex(boat);
            // Any value other than 255 is applied directly, while 255 goes through
            // `EnsureDesiredSkin`.
            if (selectedControlSkin != 255)
            {
                BoatControlSkinRouting.ApplySkin(boat, selectedControlSkin);
            }
            else
            {
                BoatControlSkinRouting.EnsureDesiredSkin(boat, selectedControlSkin);
            }

            var steeringFinish = BoatControlSkinRouting.GetSteeringWheelFinishMode(boat);
            var throttleFinish = BoatControlSkinRouting.GetThrottleFinishMode(boat);
            var mountFinish = BoatControlSkinRouting.GetMotorMountFinishMode(boat);

            // Only nonzero finishes are reapplied. A finish of 0 is left to whatever the skin call
            // above produced.
            if (steeringFinish != 0)
            {
                BoatControlSkinRouting.SetSteeringWheelFinishMode(boat, steeringFinish, true);
            }

            if (throttleFinish != 0)
            {
                BoatControlSkinRouting.SetThrottleFinishMode(boat, throttleFinish, true);
            }

            if (mountFinish != 0)
            {
                BoatControlSkinRouting.SetMotorMountFinishMode(boat, mountFinish, true);
            }
        }
    }

    /// <summary>
    /// The motor is always stored as the scene-wide selection, since no boat is passed in. Saving
    /// follows the same three conditions as `RememberSelectedRadar`.
    /// </summary>
    private void RememberSelectedMotor(byte motorIndex, bool saveImmediately)
    {
        _save.hasSelectedMotor = true;
        _save.selectedMotorIndex = motorIndex;
        if (saveImmediately && InstanceFinder.IsServerStarted && _savePath is not null) SaveBoats();
    }

    /// <summary>
    /// The same clamp-and-round as loading is used, so 1.25 is stored at one decimal place. Unlike
    /// the other Remember methods, this one saves whenever a server is running and a path is set,
    /// with no caller flag.
    /// </summary>
    private void RememberCruisePower(float power)
    {
        if (_save == null)
        {
            return;
        }

        _save.hasCruisePower = true;
        _save.cruisePower = Mathf.Round(Mathf.Clamp(power, 0f, 2f) * 10f) * 0.1f;

        if (InstanceFinder.IsServerStarted && _savePath is not null)
        {
            SaveBoats();
        }
    }

    /// <summary>
    /// Only the cached original boat is handled here. Any other boat, or a missing cache, leaves
    /// the save unchanged.
    /// </summary>
    private void RememberSelectedSkin(Boat boat)
    {
        if (boat == null)
        {
            return;
        }

        var cachedOriginalBoat = GetCachedOriginalBoat();
        if (cachedOriginalBoat == null || boat != cachedOriginalBoat)
        {
            return;
        }

        _save.hasSelectedSkin = true;
        _save.selectedSkinIndex = BoatSkinRouting.GetSkinIndex(boat);
        _save.selectedSkinStyleMode = BoatSkinRouting.GetStyleMode(boat);
        _save.selectedStripeSecondarySkinIndex = BoatSkinRouting.GetStripeSecondarySkinIndex(boat);
        _save.hasSelectedHullFinish = true;
        // The hull finish is set to the style mode just read, and the separate stripe-secondary
        // flag is cleared. The stripe value is carried only by the selected-skin triple set above.
        _save.selectedHullFinishMode = _save.selectedSkinStyleMode;
        _save.hasSelectedStripeSecondary = false;
        // A palette override under "ORIGINAL|HULL" clears the skin flag after the values are
        // written, so the values stay in `_save` but are marked as not selected.
        if (_palette1024Selections.ContainsKey("ORIGINAL|HULL"))
        {
            _save.hasSelectedSkin = false;
        }
        // This flag is reset each time a selection is recorded, including when the override
        // cleared it.
        _selectedSkinRestored = false;
    }

    /// <summary>
    /// The finish is checked against the whitelist once, before either branch, so custom records
    /// and scene-wide fields get the same value. Target names must match exactly. An unknown target
    /// changes nothing, but a custom boat still returns early. Nothing is written to disk here.
    /// </summary>
    private void RememberAccessoryFinish(Boat boat, string target, byte finish)
    {
        if (boat == null || _save == null)
        {
            return;
        }

        finish = NormalizeSavedAccessoryFinish(finish);
        foreach (var pair in _savedBoats)
        {
            if (pair.Value != boat)
            {
                continue;
            }

            var record = _save.boats.Find(item => item != null && item.id == pair.Key);
            if (record != null)
            {
                if (target == "STEERING_WHEEL")
                {
                    record.steeringWheelFinishMode = finish;
                }
                else if (target == "THROTTLE")
                {
                    record.throttleFinishMode = finish;
                }
                else if (target == "MOTOR_MOUNT")
                {
                    record.motorMountFinishMode = finish;
                }
                else if (target == "RADAR")
                {
                    record.radarFinishMode = finish;
                }
            }

            return;
        }

        if (target == "STEERING_WHEEL")
        {
            _save.hasSelectedSteeringWheelFinish = true;
            _save.selectedSteeringWheelFinish = finish;
        }
        else if (target == "THROTTLE")
        {
            _save.hasSelectedThrottleFinish = true;
            _save.selectedThrottleFinish = finish;
        }
        else if (target == "MOTOR_MOUNT")
        {
            _save.hasSelectedMotorMountFinish = true;
            _save.selectedMotorMountFinish = finish;
        }
        else if (target == "RADAR")
        {
            _save.hasSelectedRadarFinish = true;
            _save.selectedRadarFinish = finish;
        }
    }

    /// <summary>
    /// The finish is read from the boat rather than passed in, and then normalised. The update goes
    /// to the boat's record if it is custom, otherwise to the scene-wide motor finish.
    /// </summary>
    private void RememberMotorFinish(Boat boat)
    {
        if (boat == null || _save == null)
        {
            return;
        }

        var finish = BoatMotorSkinRouting.GetFinishMode(boat);
        foreach (var pair in _savedBoats)
        {
            if (pair.Value != boat)
            {
                continue;
            }

            var record = _save.boats.Find(item => item != null && item.id == pair.Key);
            if (record != null)
            {
                record.motorFinishMode = BoatMotorSkinRouting.NormalizeFinishMode(finish);
            }

            return;
        }

        _save.hasSelectedMotorFinish = true;
        _save.selectedMotorFinish = BoatMotorSkinRouting.NormalizeFinishMode(finish);
    }

    /// <summary>
    /// As with the radar skin, custom boats are ignored, so only non-custom boats set the
    /// scene-wide motor skin. No palette override is checked here.
    /// </summary>
    private void RememberSelectedMotorSkin(Boat boat)
    {
        if (boat == null)
        {
            return;
        }

        var isCustomBoat = false;
        foreach (var savedBoat in _savedBoats.Values)
        {
            if (savedBoat == boat)
            {
                isCustomBoat = true;
                break;
            }
        }

        if (isCustomBoat)
        {
            return;
        }

        _save.hasSelectedMotorSkin = true;
        _save.selectedMotorSkinIndex = BoatMotorSkinRouting.GetSkinIndex(boat);
    }
}
