/*
 * Writes the boat save file by first refreshing the shared _save object from live game state and
 * then writing it as pipe-separated text lines. SaveBoats records the spawn anchor and the
 * original boat's health, fuel, cookness and cosmetic choices. It also records the motor and radar
 * offset of the locally driven boat, and refreshes each tracked custom boat's record through
 * UpdateRecordTransform. SerializeSave then turns _save into lines: an ANCHOR line, optional
 * tagged lines gated by has* flags, then one positional line per custom boat. Palette entries
 * keyed "ORIGINAL|HULL", "ORIGINAL|MOTOR" and "ORIGINAL|RADAR" in _palette1024Selections suppress
 * the matching index-based skin data, and all numbers are formatted with the invariant culture.
 */
using BepInEx;
using FishNet;
using FishNet.Object;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Syrolor.Boats;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Updates _save in place before writing it, so the in-memory save keeps the refreshed values
    /// even when the file write later fails.
    /// </summary>
    private void SaveBoats()
    {
        // All three must be set; otherwise the call returns at once, leaving both _save and the
        // file untouched.
        if (string.IsNullOrEmpty(_savePath) || string.IsNullOrEmpty(_saveContextKey) || _save == null)
        {
            return;
        }

        try
        {
            // GetDirectoryName yields null or empty for a bare file name, and then no folder is
            // created; any error while creating the folder aborts the whole save.
            var directory = Path.GetDirectoryName(_savePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"Could not prepare boat save folder: {ex}");
            return;
        }

        // The anchor is overwritten from the current spawn position on every save, and hasAnchor
        // is forced true.
        _save.hasAnchor = true;
        _save.anchorX = SpawnManager.BoatSpawnPos.x;
        _save.anchorY = SpawnManager.BoatSpawnPos.y;
        _save.anchorZ = SpawnManager.BoatSpawnPos.z;

        var locallyDrivenBoat = GetLocallyDrivenBoat();
        var originalBoat = GetCachedOriginalBoat();
        // Health, fuel and cookness are read only from a spawned original boat; when it is missing
        // or despawned, the values already in _save are kept as they are.
        if (originalBoat != null && originalBoat.IsSpawned)
        {
            _save.hasOriginalHealth = true;
            _save.originalHealth = BoatDamageRouting.GetHealth(originalBoat);
            _save.hasOriginalFuel = true;
            _save.originalFuel = BoatFuelRouting.GetFuel(originalBoat);
            _save.hasOriginalCookness = true;
            _save.originalCookness = BoatCookingRouting.GetCookness(originalBoat);
        }
        // Most of these selections are captured only while their has* flag is false, so the first
        // value recorded survives later saves. The hull finish mode is the exception: it is
        // overwritten on every save.
        if (originalBoat != null && originalBoat.IsSpawned)
        {
            // A palette selection for the original motor takes priority over an index-based motor
            // skin.
            var originalHasPaletteMotor = _palette1024Selections.ContainsKey("ORIGINAL|MOTOR");
            if (!_save.hasSelectedMotorFinish)
            {
                _save.hasSelectedMotorFinish = true;
                // The finish mode is normalized before storing, so the saved value is whatever
                // NormalizeFinishMode maps the boat's current mode to.
                _save.selectedMotorFinish = BoatMotorSkinRouting.NormalizeFinishMode(BoatMotorSkinRouting.GetFinishMode(originalBoat));
            }

            var skinIndex = BoatMotorSkinRouting.GetSkinIndex(originalBoat);
            // With no palette and the skin still at OriginalSkinIndex, neither branch runs and any
            // earlier motor skin selection stays as it was.
            if (!originalHasPaletteMotor && skinIndex != BoatMotorSkinRouting.OriginalSkinIndex)
            {
                _save.hasSelectedMotorSkin = true;
                _save.selectedMotorSkinIndex = skinIndex;
            }
            else if (originalHasPaletteMotor)
            {
                // Clearing the flag means SerializeSave writes no SELECTEDMOTORSKIN line for this
                // boat.
                _save.hasSelectedMotorSkin = false;
            }

            _save.hasSelectedHullFinish = true;
            _save.selectedHullFinishMode = BoatSkinRouting.GetStyleMode(originalBoat);
            if (!_save.hasSelectedSteeringWheelFinish)
            {
                _save.hasSelectedSteeringWheelFinish = true;
                _save.selectedSteeringWheelFinish = BoatControlSkinRouting.GetSteeringWheelFinishMode(originalBoat);
            }

            if (!_save.hasSelectedThrottleFinish)
            {
                _save.hasSelectedThrottleFinish = true;
                _save.selectedThrottleFinish = BoatControlSkinRouting.GetThrottleFinishMode(originalBoat);
            }

            if (!_save.hasSelectedMotorMountFinish)
            {
                _save.hasSelectedMotorMountFinish = true;
                _save.selectedMotorMountFinish = BoatControlSkinRouting.GetMotorMountFinishMode(originalBoat);
            }

            if (!_save.hasSelectedRadarFinish)
            {
                _save.hasSelectedRadarFinish = true;
                _save.selectedRadarFinish = BoatRadarSkinRouting.GetFinishMode(originalBoat);
            }

            if (!_save.hasSelectedRadar)
            {
                _save.hasSelectedRadar = true;
                _save.selectedRadarVisible = BoatGpsRouting.IsVisible(originalBoat);
            }

            // The stripe secondary flag is cleared on every save that sees a spawned original
            // boat.
            _save.hasSelectedStripeSecondary = false;
            var originalHasPaletteHull = _palette1024Selections.ContainsKey("ORIGINAL|HULL");
            // A palette hull replaces the index-based hull skin, so the skin flag is dropped
            // rather than captured.
            if (originalHasPaletteHull)
            {
                _save.hasSelectedSkin = false;
            }
            else if (!_save.hasSelectedSkin)
            {
                _save.hasSelectedSkin = true;
                _save.selectedSkinIndex = BoatSkinRouting.GetSkinIndex(originalBoat);
                // The style mode comes from the hull finish just refreshed at the start of this
                // block, not from a separate read of the boat.
                _save.selectedSkinStyleMode = _save.selectedHullFinishMode;
                // This copies the separate selectedStripeSecondaryIndex field, not a value read
                // from the boat.
                _save.selectedStripeSecondarySkinIndex = _save.selectedStripeSecondaryIndex;
            }
        }

        if (locallyDrivenBoat != null)
        {
            // The motor index is refreshed from the driven boat on every save, whether or not that
            // boat is a custom one.
            _save.hasSelectedMotor = true;
            _save.selectedMotorIndex = locallyDrivenBoat.MotorIndex;

            var locallyDrivenIsCustom = false;
            // This is a reference comparison over every tracked custom boat, so the cost grows
            // linearly with the number of saved boats.
            foreach (var boat in _savedBoats.Values)
            {
                if (boat == locallyDrivenBoat)
                {
                    locallyDrivenIsCustom = true;
                    break;
                }
            }

            // Only a non-custom driven boat updates the global radar position; custom boats carry
            // their own radar offsets in their records.
            if (!locallyDrivenIsCustom)
            {
                var radarOffset = BoatGpsRouting.GetRadarOffset(locallyDrivenBoat);
                _save.hasSelectedRadarPosition = true;
                _save.selectedRadarOffsetX = radarOffset.x;
                _save.selectedRadarOffsetY = radarOffset.y;
                _save.selectedRadarOffsetZ = radarOffset.z;
            }
        }

        for (var i = 0; i < _save.boats.Count; i++)
        {
            // Records with no live instance, a null instance, or an instance still listed in
            // _restoringCustomBoats keep the transform and state already stored in them.
            if (!_savedBoats.TryGetValue(_save.boats[i].id, out var instance) || instance == null || _restoringCustomBoats.Contains(instance))
            {
                continue;
            }

            UpdateRecordTransform(_save.boats[i], instance);
        }

        try
        {
            // WriteAllLines enumerates SerializeSave lazily, so an exception thrown while building
            // a line is caught by the same handler. A failure is logged, and the file may then be
            // incomplete.
            File.WriteAllLines(_savePath, SerializeSave());
            Logger.LogDebug($"Saved {_save.boats.Count} custom boat record(s) for {_saveContextKey} to {_savePath}");
        }
        catch (Exception ex)
        {
            Logger.LogError($"Could not save boats: {ex}");
        }
    }

    /// <summary>
    /// Copies a custom boat's live pose and its cosmetic, radar, scale, health and fuel state into
    /// its record. The id, ownerId, boatName, leftBehind and leavingBoatModel fields are not
    /// touched here.
    /// </summary>
    private static void UpdateRecordTransform(BoatSaveRecord record, Boat boat)
    {
        var position = boat.transform.position;
        var rotation = boat.transform.rotation;

        // The pose source is chosen in order: HiddenPhysicsRig, then the first Rigidbody found by
        // GetComponentInChildren, then the boat's own transform if neither exists.
        var rig = boat.HiddenPhysicsRig;
        if (rig == null)
        {
            rig = boat.GetComponentInChildren<Rigidbody>();
        }

        if (rig != null)
        {
            // When a rigidbody is found, both position and rotation come from it, so the saved
            // pose never mixes the body and the transform.
            position = rig.position;
            rotation = rig.rotation;
        }

        record.x = position.x;
        record.y = position.y;
        record.z = position.z;
        record.qx = rotation.x;
        record.qy = rotation.y;
        record.qz = rotation.z;
        record.qw = rotation.w;
        record.motorIndex = boat.MotorIndex;
        // The hull, control, motor and radar skin data are each read through their own routing
        // helper, one field at a time, matching the record's field names.
        record.skinIndex = BoatSkinRouting.GetSkinIndex(boat);
        record.skinStyleMode = BoatSkinRouting.GetStyleMode(boat);
        record.stripeSecondarySkinIndex = BoatSkinRouting.GetStripeSecondarySkinIndex(boat);
        record.controlSkinIndex = BoatControlSkinRouting.GetSkinIndex(boat);
        record.motorSkinIndex = BoatMotorSkinRouting.GetSkinIndex(boat);
        record.motorFinishMode = BoatMotorSkinRouting.GetFinishMode(boat);
        record.radarSkinIndex = BoatRadarSkinRouting.GetSkinIndex(boat);
        record.steeringWheelFinishMode = BoatControlSkinRouting.GetSteeringWheelFinishMode(boat);
        record.throttleFinishMode = BoatControlSkinRouting.GetThrottleFinishMode(boat);
        record.motorMountFinishMode = BoatControlSkinRouting.GetMotorMountFinishMode(boat);
        record.radarFinishMode = BoatRadarSkinRouting.GetFinishMode(boat);
        record.motorMountUsesControls = BoatControlSkinRouting.IsMotorMountUsingControls(boat);
        record.skinMetallic = BoatSkinRouting.IsMetallicFinish(boat);
        record.radarUnlocked = BoatGpsRouting.HasRadar(boat);
        record.radarVisible = BoatGpsRouting.IsVisible(boat);
        // The radar offset is stored per axis because the record holds plain numeric fields rather
        // than a vector.
        var radarOffset = BoatGpsRouting.GetRadarOffset(boat);
        record.radarOffsetX = radarOffset.x;
        record.radarOffsetY = radarOffset.y;
        record.radarOffsetZ = radarOffset.z;
        record.radarYaw = BoatGpsRouting.GetRadarYaw(boat);
        record.radarScale = BoatGpsRouting.GetRadarScale(boat);
        record.steeringWheelScale = BoatSteeringWheelScaleRouting.GetScale(boat);
        record.health = BoatDamageRouting.GetHealth(boat);
        record.fuel = BoatFuelRouting.GetFuel(boat);
    }

    /// <summary>
    /// Produces the save file's lines in a fixed order. Each line is a set of fields joined with
    /// '|'. Tagged lines start with an upper-case tag, while boat lines start with the record id
    /// instead.
    /// </summary>
    private IEnumerable<string> SerializeSave()
    {
        // The ANCHOR line is written unconditionally, whatever hasAnchor holds. For example, an
        // anchor at (1.5, 0, -3.25) becomes "ANCHOR|1.5|0|-3.25".
        yield return string.Join("|", new[]
        {
            "ANCHOR",
            _save.anchorX.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            _save.anchorY.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            _save.anchorZ.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
        });

        if (_save.hasSelectedMotor)
        {
            yield return string.Join("|", new[] { "MOTOR", _save.selectedMotorIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedRadar)
        {
            // Booleans throughout the file are written as "1" or "0".
            yield return string.Join("|", new[] { "RADAR", _save.selectedRadarVisible ? "1" : "0" });
        }

        // The palette checks are repeated here, so the hull and motor skin lines are suppressed
        // even if their flags were set outside SaveBoats.
        var originalHasPaletteHull = _palette1024Selections.ContainsKey("ORIGINAL|HULL");
        var originalHasPaletteMotor = _palette1024Selections.ContainsKey("ORIGINAL|MOTOR");

        if (_save.hasSelectedSkin && !originalHasPaletteHull)
        {
            yield return string.Join("|", new[]
            {
                "SELECTEDSKIN",
                _save.selectedSkinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _save.selectedSkinStyleMode.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _save.selectedStripeSecondarySkinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        // The hull finish line is separate from SELECTEDSKIN, so it is still written when a
        // palette hull suppresses the skin line.
        if (_save.hasSelectedHullFinish)
        {
            yield return string.Join("|", new[] { "SELECTEDHULLFINISH", _save.selectedHullFinishMode.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedControlSkin)
        {
            yield return string.Join("|", new[] { "SELECTEDCONTROLSKIN", _save.selectedControlSkinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedMotorSkin && !originalHasPaletteMotor)
        {
            yield return string.Join("|", new[] { "SELECTEDMOTORSKIN", _save.selectedMotorSkinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedMotorFinish)
        {
            yield return string.Join("|", new[] { "SELECTEDMOTORFINISH", _save.selectedMotorFinish.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedMotorMountMode)
        {
            yield return string.Join("|", new[] { "SELECTEDMOTORMOUNT", _save.selectedMotorMountUsesControls ? "1" : "0" });
        }

        if (_save.hasSelectedSteeringWheelFinish)
        {
            yield return string.Join("|", new[] { "STEERING_WHEEL_FINISH", _save.selectedSteeringWheelFinish.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedThrottleFinish)
        {
            yield return string.Join("|", new[] { "THROTTLE_FINISH", _save.selectedThrottleFinish.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedMotorMountFinish)
        {
            yield return string.Join("|", new[] { "MOTOR_MOUNT_FINISH", _save.selectedMotorMountFinish.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedRadarFinish)
        {
            yield return string.Join("|", new[] { "RADAR_FINISH", _save.selectedRadarFinish.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        var originalHasPaletteRadar = _palette1024Selections.ContainsKey("ORIGINAL|RADAR");
        // A palette radar selection suppresses the index-based radar skin line in the same way as
        // the hull and motor.
        if (_save.hasSelectedRadarSkin && !originalHasPaletteRadar)
        {
            yield return string.Join("|", new[] { "SELECTEDRADARSKIN", _save.selectedRadarSkinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedRadarPosition)
        {
            // The radar offset is written with the round-trip "R" format so the coordinates keep
            // their full precision.
            yield return string.Join("|", new[]
            {
                "RADARPOS",
                _save.selectedRadarOffsetX.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                _save.selectedRadarOffsetY.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                _save.selectedRadarOffsetZ.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        if (_save.hasSelectedRadarRotation)
        {
            yield return string.Join("|", new[] { "RADARROT", _save.selectedRadarYaw.ToString("R", System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedRadarScale)
        {
            yield return string.Join("|", new[] { "RADARSCALE", _save.selectedRadarScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasSelectedSteeringWheelScale)
        {
            yield return string.Join("|", new[] { "STEERINGWHEELSCALE", _save.selectedSteeringWheelScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasCruisePower)
        {
            // Cruise power is rounded to one decimal place, unlike the other values that use
            // round-trip formatting. For example, 1.26 is written as "1.3".
            yield return string.Join("|", new[] { "CRUISEPOWER", _save.cruisePower.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasOriginalHealth)
        {
            yield return string.Join("|", new[] { "ORIGINALHEALTH", _save.originalHealth.ToString("R", System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasOriginalFuel)
        {
            yield return string.Join("|", new[] { "ORIGINALFUEL", _save.originalFuel.ToString("R", System.Globalization.CultureInfo.InvariantCulture) });
        }

        if (_save.hasOriginalCookness)
        {
            yield return string.Join("|", new[] { "ORIGINALCOOKNESS", _save.originalCookness.ToString("R", System.Globalization.CultureInfo.InvariantCulture) });
        }

        // Each custom boat yields a line of 35 positional fields, so the order is significant. The
        // fields run: id; owner and name; position and rotation; leftBehind and leavingBoatModel;
        // motor; radar flags and offset; hull skin; health and fuel; control, motor and radar
        // skins; mount mode; motor finish; radar yaw; four finishes; radar and steering-wheel
        // scales.
        for (var i = 0; i < _save.boats.Count; i++)
        {
            var record = _save.boats[i];
            // The owner id and boat name pass through EncodeText, while the id is written raw,
            // with null becoming an empty field.
            yield return string.Join("|", new[]
            {
                record.id ?? string.Empty,
                EncodeText(record.ownerId),
                EncodeText(record.boatName),
                record.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.qx.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.qy.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.qz.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.qw.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.leftBehind ? "1" : "0",
                record.leavingBoatModel ? "1" : "0",
                record.motorIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.radarVisible ? "1" : "0",
                record.radarUnlocked ? "1" : "0",
                record.radarOffsetX.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.radarOffsetY.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.radarOffsetZ.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.skinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.skinStyleMode.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.stripeSecondarySkinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.health.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.fuel.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.controlSkinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.motorSkinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.radarSkinIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.motorMountUsesControls ? "1" : "0",
                record.motorFinishMode.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.radarYaw.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.steeringWheelFinishMode.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.throttleFinishMode.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.motorMountFinishMode.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.radarFinishMode.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.radarScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                record.steeringWheelScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            });
        }
    }
}
