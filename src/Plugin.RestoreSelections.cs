/*
 * Restores saved boat customisations onto live boats after a map loads. Most restore steps run
 * only while the FishNet server is started. Each Restore…IfNeeded method reads a has-flag in _save
 * and applies the saved value through a routing helper, usually to the boat returned by
 * GetCachedOriginalBoat. Many of them also keep a restored flag, or the boat it was applied to, so
 * later calls can skip or re-check the work. Boats in _savedBoats or _restoringCustomBoats are
 * left alone by the per-boat loops, so custom boats keep their own records. The Remember… methods
 * write changes back into _save, either into the matching BoatSaveRecord or into the selected-*
 * fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Coroutine that reapplies the saved part finishes, the ORIGINAL palette, radar visibility and
    /// the saved finish state to the existing original boat over six passes. It never spawns or
    /// replaces a boat.
    /// </summary>
    private IEnumerator RestoreOriginalMaterialFinishesAfterMapLoad()
    {
        // Original boats can be replaced with their native visual material modes a few
        // times during map/quest setup. Reapply the finishes over several restart phases
        // without creating a new boat or replacing the existing instance.
        int[] frameDelays = { 0, 6, 20, 45, 90, 150 };
        // The delays are absolute frame targets, not gaps. With previousFrame carried over, the
        // passes wait 0, 6, 14, 25, 45 and 60 frames, so the last pass runs 150 frames after the
        // start.
        int previousFrame = 0;

        for (int pass = 0; pass < frameDelays.Length; pass++)
        {
            int targetFrame = frameDelays[pass];
            // Example: on pass 2, previousFrame is 6 and the target is 20, so this loop yields 14
            // times.
            for (int frame = previousFrame; frame < targetFrame; frame++) yield return null;
            previousFrame = targetFrame;

            // A pass skipped here is not retried; the schedule simply moves on to the next delay.
            if (!InstanceFinder.IsServerStarted || BoatManager.Instance == null) continue;
            Boat originalBoat = GetCachedOriginalBoat();
            // Custom boats, including ones whose name matches a saved custom boat name, are
            // excluded so only the original boat receives the top-level selected finishes.
            if (originalBoat == null || !originalBoat.IsSpawned || originalBoat.gameObject == null || !originalBoat.gameObject.activeInHierarchy
                || _restoringCustomBoats.Contains(originalBoat) || IsSavedCustomBoatName(originalBoat.name)) continue;

            // Finishes are set twice: once with false before the palette is applied and once with
            // true after it. The palette call therefore sits between two finish passes.
            if (_save != null)
            {
                if (_save.hasSelectedMotorFinish)
                    BoatMotorSkinRouting.SetFinishMode(originalBoat, _save.selectedMotorFinish, false);
                if (_save.hasSelectedSteeringWheelFinish)
                    BoatControlSkinRouting.SetSteeringWheelFinishMode(originalBoat, _save.selectedSteeringWheelFinish, false);
                if (_save.hasSelectedThrottleFinish)
                    BoatControlSkinRouting.SetThrottleFinishMode(originalBoat, _save.selectedThrottleFinish, false);
                if (_save.hasSelectedMotorMountFinish)
                    BoatControlSkinRouting.SetMotorMountFinishMode(originalBoat, _save.selectedMotorMountFinish, false);
                if (_save.hasSelectedRadarFinish)
                    BoatRadarSkinRouting.SetFinishMode(originalBoat, _save.selectedRadarFinish, false);
            }

            // Palette selections for the original boat are stored under keys that begin with
            // ORIGINAL, as in "ORIGINAL|HULL".
            ApplyPalette1024ForBoatKey(originalBoat, "ORIGINAL");

            if (_save != null && _save.hasSelectedRadar)
                BoatGpsRouting.SetVisible(originalBoat, _save.selectedRadarVisible);

            if (_save != null)
            {
                if (_save.hasSelectedMotorFinish)
                    BoatMotorSkinRouting.SetFinishMode(originalBoat, _save.selectedMotorFinish, true);
                if (_save.hasSelectedSteeringWheelFinish)
                    BoatControlSkinRouting.SetSteeringWheelFinishMode(originalBoat, _save.selectedSteeringWheelFinish, true);
                if (_save.hasSelectedThrottleFinish)
                    BoatControlSkinRouting.SetThrottleFinishMode(originalBoat, _save.selectedThrottleFinish, true);
                if (_save.hasSelectedMotorMountFinish)
                    BoatControlSkinRouting.SetMotorMountFinishMode(originalBoat, _save.selectedMotorMountFinish, true);
                if (_save.hasSelectedRadarFinish)
                    BoatRadarSkinRouting.SetFinishMode(originalBoat, _save.selectedRadarFinish, true);

                // Runs after every finish setter on this pass, so it sees the final modes set
                // above.
                BoatSkinRouting.EnsureSavedFinishMaterialState(originalBoat);
            }
        }

        // Clears the stored routine handle once all six passes have run.
        _originalMaterialFinishRestoreRoutine = null;
    }

    /// <summary>
    /// Applies the saved motor skin, and the control skin if one was saved, to every spawned,
    /// active boat that is not a saved custom boat. It runs again on each call with no restored
    /// flag.
    /// </summary>
    private void RestoreSelectedMotorSkinIfNeeded()
    {
        if (!_save.hasSelectedMotorSkin || !InstanceFinder.IsServerStarted || BoatManager.Instance == null) return;

        HashSet<Boat> protectedBoats = new HashSet<Boat>(_savedBoats.Values);
        foreach (Boat boat in UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None))
        {
            if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy
                || protectedBoats.Contains(boat) || _restoringCustomBoats.Contains(boat) || IsSavedCustomBoatName(boat.name)) continue;

            // The motor finish mode is set before EnsureDesiredSkin, so the skin is ensured with
            // the saved finish already in place.
            if (_save.hasSelectedMotorFinish) BoatMotorSkinRouting.SetFinishMode(boat, _save.selectedMotorFinish, false);
            BoatMotorSkinRouting.EnsureDesiredSkin(boat, _save.selectedMotorSkinIndex);
            if (_save.hasSelectedControlSkin)
                BoatControlSkinRouting.EnsureDesiredSkin(boat, _save.selectedControlSkinIndex);
        }
    }

    /// <summary>
    /// Writes a control skin index into the save record of a custom boat. The id is found by a
    /// reverse lookup over _savedBoats. Boats not found there are ignored.
    /// </summary>
    private void RememberCustomBoatControlSkin(Boat boat, byte controlSkinIndex)
    {
        if (boat == null || _save == null || _save.boats == null) return;
        foreach (KeyValuePair<string, Boat> pair in _savedBoats)
        {
            if (pair.Value != boat) continue;
            // _savedBoats keys are save record ids, so the record is matched by id; if no record
            // has that id, nothing is stored.
            BoatSaveRecord record = _save.boats.Find(item => item != null && item.id == pair.Key);
            if (record != null) record.controlSkinIndex = BoatControlSkinRouting.NormalizeSkinIndex(controlSkinIndex);
            return;
        }
    }

    /// <summary>
    /// Returns true when the trimmed name equals the normalised name of any save record. The
    /// comparison is ordinal, so it is case-sensitive.
    /// </summary>
    private bool IsSavedCustomBoatName(string boatName)
    {
        if (string.IsNullOrWhiteSpace(boatName) || _save == null || _save.boats == null) return false;
        string currentName = boatName.Trim();
        for (int i = 0; i < _save.boats.Count; i++)
        {
            BoatSaveRecord record = _save.boats[i];
            if (record == null) continue;
            // The second argument is the record's 1-based position, so record 0 is passed 1. Null
            // records are skipped but still use up a position.
            string savedName = NormalizeCustomBoatName(record.boatName, i + 1);
            if (string.Equals(currentName, savedName, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// For a saved custom boat, the mount mode is stored on its record. Any other boat is treated
    /// as the selected boat, and its mode goes to the top-level save fields.
    /// </summary>
    private void RememberMotorMountMode(Boat boat)
    {
        if (boat == null || _save == null) return;

        foreach (KeyValuePair<string, Boat> pair in _savedBoats)
        {
            if (pair.Value != boat) continue;
            BoatSaveRecord record = _save.boats.Find(item => item != null && item.id == pair.Key);
            if (record != null) record.motorMountUsesControls = BoatControlSkinRouting.IsMotorMountUsingControls(boat);
            return;
        }

        // Marking this boat as restored stops RestoreSelectedMotorMountModeIfNeeded from
        // immediately reapplying the value just captured.
        _save.hasSelectedMotorMountMode = true;
        _save.selectedMotorMountUsesControls = BoatControlSkinRouting.IsMotorMountUsingControls(boat);
        _selectedMotorMountRestored = true;
        _selectedMotorMountRestoredBoat = boat;
    }

    private void RestoreSelectedMotorMountModeIfNeeded()
    {
        if (!_save.hasSelectedMotorMountMode || !InstanceFinder.IsServerStarted || BoatManager.Instance == null) return;

        Boat originalBoat = GetCachedOriginalBoat();
        // Clearing the flags here forces a fresh apply once an original boat is spawned again.
        if (originalBoat == null || !originalBoat.IsSpawned)
        {
            _selectedMotorMountRestored = false;
            _selectedMotorMountRestoredBoat = null;
            return;
        }

        bool desiredUsesControls = _save.selectedMotorMountUsesControls;
        // Skips work only when the same boat instance was restored and its current mode still
        // matches. A replaced boat or a mode changed elsewhere triggers a reapply.
        bool actuallyApplied = _selectedMotorMountRestoredBoat == originalBoat && _selectedMotorMountRestored
            && BoatControlSkinRouting.IsMotorMountUsingControls(originalBoat) == desiredUsesControls;
        if (actuallyApplied) return;

        BoatControlSkinRouting.SetMotorMountMode(originalBoat, desiredUsesControls, true);
        _selectedMotorMountRestored = true;
        _selectedMotorMountRestoredBoat = originalBoat;
    }

    /// <summary>
    /// Captures the control skin only when the change was made on the cached original boat. It then
    /// resets the restored state so the next restore call checks it again.
    /// </summary>
    private void RememberSelectedControlSkin(Boat boat)
    {
        if (boat == null) return;
        Boat originalBoat = GetCachedOriginalBoat();
        if (originalBoat == null || boat != originalBoat) return;
        _save.hasSelectedControlSkin = true;
        _save.selectedControlSkinIndex = BoatControlSkinRouting.GetSkinIndex(boat);
        _selectedControlSkinRestored = false;
        _selectedControlSkinRestoredBoat = null;
    }

    private void RestoreSelectedControlSkinIfNeeded()
    {
        if (!_save.hasSelectedControlSkin || !InstanceFinder.IsServerStarted || BoatManager.Instance == null) return;
        Boat originalBoat = GetCachedOriginalBoat();
        if (originalBoat == null || !originalBoat.IsSpawned) { _selectedControlSkinRestored = false; _selectedControlSkinRestoredBoat = null; return; }
        byte desiredIndex = BoatControlSkinRouting.NormalizeSkinIndex(_save.selectedControlSkinIndex);
        // The applied check is made against the live boat, not only against the cached flags.
        bool actuallyApplied = BoatControlSkinRouting.IsSkinActuallyApplied(originalBoat, desiredIndex);
        if (_selectedControlSkinRestoredBoat == originalBoat && _selectedControlSkinRestored && actuallyApplied) return;
        BoatControlSkinRouting.EnsureDesiredSkin(originalBoat, desiredIndex);
        // The flags are set only when the skin is confirmed afterwards, so a failed apply is
        // retried on the next call.
        if (BoatControlSkinRouting.IsSkinActuallyApplied(originalBoat, desiredIndex)) { _selectedControlSkinRestored = true; _selectedControlSkinRestoredBoat = originalBoat; }
        else { _selectedControlSkinRestored = false; _selectedControlSkinRestoredBoat = null; }
    }

    private void RestoreSelectedSkinIfNeeded()
    {
        // Hull state counts as saved if a skin, hull finish, stripe secondary or an ORIGINAL|HULL
        // palette entry exists.
        bool hasHullState = _save.hasSelectedSkin || _save.hasSelectedHullFinish || _save.hasSelectedStripeSecondary || _palette1024Selections.ContainsKey("ORIGINAL|HULL");
        // Once ApplySkin succeeds, _selectedSkinRestored stops any further hull restores.
        if (_selectedSkinRestored || !hasHullState || !InstanceFinder.IsServerStarted || BoatManager.Instance == null) return;

        Boat originalBoat = GetCachedOriginalBoat();
        if (originalBoat == null) return;

        // Without a saved skin the index falls back to 14; any index above MaximumSkinIndex is
        // reset to 0.
        byte desiredSkinIndex = _save.hasSelectedSkin ? _save.selectedSkinIndex : (byte)14;
        if (desiredSkinIndex > BoatSkinRouting.MaximumSkinIndex) desiredSkinIndex = 0;
        // The separate hull finish and stripe values win; the older style-mode and stripe-skin
        // fields are used only when those are absent.
        BoatSkinRouting.SetSavedFinish(originalBoat, _save.hasSelectedHullFinish ? _save.selectedHullFinishMode : _save.selectedSkinStyleMode);
        BoatSkinRouting.SetSavedStripeSecondarySkin(originalBoat, _save.hasSelectedStripeSecondary ? _save.selectedStripeSecondaryIndex : _save.selectedStripeSecondarySkinIndex);
        bool restored = BoatSkinRouting.ApplySkin(originalBoat, desiredSkinIndex);
        if (restored)
        {
            _selectedSkinRestored = true;
            // The rebuild condition checks selectedSkinStyleMode even when a separate hull finish
            // was saved.
            if ((_save.selectedSkinStyleMode == 6 || _save.selectedSkinStyleMode == 8) && desiredSkinIndex > 13)
                StartCoroutine(RebuildOriginalSpecialFinishAfterLoad(originalBoat, desiredSkinIndex, _save.selectedSkinStyleMode));
        }
    }

    /// <summary>
    /// Waits up to 180 frames for the boat to be spawned and its skin renderers ready. It then
    /// rebuilds the special finish six times, 15 frames apart, about 90 frames in all.
    /// </summary>
    private IEnumerator RebuildOriginalSpecialFinishAfterLoad(Boat boat, byte skinIndex, byte styleMode)
    {
        if (styleMode != 6 && styleMode != 8) yield break;

        // The loop keeps waiting while the boat is null. If renderers never become ready, it still
        // goes on after 180 frames as long as the boat is spawned.
        for (int readyFrame = 0; readyFrame < 180 && (boat == null || !boat.IsSpawned || !BoatSkinRouting.AreSkinRenderersReady(boat)); readyFrame++)
        {
            yield return null;
        }

        if (boat == null || !boat.IsSpawned) yield break;

        for (int retry = 0; retry < 6; retry++)
        {
            for (int settleFrame = 0; settleFrame < 15; settleFrame++) yield return null;
            // The boat is checked again before every rebuild because it can despawn during the
            // 15-frame waits.
            if (boat == null || !boat.IsSpawned) yield break;
            BoatSkinRouting.SetSavedFinish(boat, styleMode);
            BoatSkinRouting.RebuildSavedSpecialFinishLikeManualSelection(boat, skinIndex);
        }
    }

    /// <summary>
    /// Applies the saved radar offset to every eligible non-custom boat.
    /// _selectedRadarPositionRestored becomes true only if at least one boat ends with the offset
    /// in place; with no eligible boats it is false.
    /// </summary>
    private void RestoreSelectedRadarPositionIfNeeded()
    {
        if (!_save.hasSelectedRadarPosition || !InstanceFinder.IsServerStarted || BoatManager.Instance == null) return;
        Vector3 radarOffset = new Vector3(_save.selectedRadarOffsetX, _save.selectedRadarOffsetY, _save.selectedRadarOffsetZ);
        HashSet<Boat> protectedBoats = new HashSet<Boat>();
        foreach (Boat boat in _savedBoats.Values) if (boat != null) protectedBoats.Add(boat);
        bool anyApplied = false;
        foreach (Boat boat in UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None))
        {
            if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy || protectedBoats.Contains(boat) || _restoringCustomBoats.Contains(boat)) continue;
            // The offset is written only when it differs, then checked again, so a write that did
            // not take leaves anyApplied unchanged.
            if (!BoatGpsRouting.IsRadarOffsetApplied(boat, radarOffset)) BoatGpsRouting.SetRadarOffset(boat, radarOffset);
            if (BoatGpsRouting.IsRadarOffsetApplied(boat, radarOffset)) anyApplied = true;
        }
        _selectedRadarPositionRestored = anyApplied;
    }

    /// <summary>
    /// Sets the saved radar yaw on every eligible boat on each call, with no applied check.
    /// </summary>
    private void RestoreSelectedRadarRotationIfNeeded()
    {
        if (_save == null || !_save.hasSelectedRadarRotation || !InstanceFinder.IsServerStarted || BoatManager.Instance == null) return;
        HashSet<Boat> protectedBoats = new HashSet<Boat>(_savedBoats.Values);
        foreach (Boat boat in UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None))
        {
            if (boat == null || !boat.IsSpawned || protectedBoats.Contains(boat) || _restoringCustomBoats.Contains(boat)) continue;
            BoatGpsRouting.SetRadarYaw(boat, _save.selectedRadarYaw);
        }
    }

    /// <summary>
    /// Reapplies the steering wheel scale to the original boat at most every 0.5 seconds of
    /// unscaled time. Unlike the other restores it does not check BoatManager.Instance.
    /// </summary>
    private void RestoreSelectedSteeringWheelScaleIfNeeded()
    {
        if (_save == null || !_save.hasSelectedSteeringWheelScale || !InstanceFinder.IsServerStarted || Time.unscaledTime < _nextOriginalSteeringWheelScaleRestore) return;
        // The timer advances before the boat lookup, so a missing boat also waits half a second
        // before the next try.
        _nextOriginalSteeringWheelScaleRestore = Time.unscaledTime + 0.5f;
        Boat originalBoat = GetCachedOriginalBoat();
        if (originalBoat == null || !originalBoat.IsSpawned) return;
        BoatSteeringWheelScaleRouting.SetScale(originalBoat, _save.selectedSteeringWheelScale);
    }

    private void RestoreSelectedRadarScaleIfNeeded()
    {
        if (_save == null || !_save.hasSelectedRadarScale || !InstanceFinder.IsServerStarted || BoatManager.Instance == null) return;
        HashSet<Boat> protectedBoats = new HashSet<Boat>(_savedBoats.Values);
        foreach (Boat boat in UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None))
        {
            if (boat == null || !boat.IsSpawned || protectedBoats.Contains(boat) || _restoringCustomBoats.Contains(boat)) continue;
            // Writing only when the scale differs avoids setting the same scale every call.
            if (!BoatGpsRouting.IsRadarScaleApplied(boat, _save.selectedRadarScale)) BoatGpsRouting.SetRadarScale(boat, _save.selectedRadarScale);
        }
    }

    /// <summary>
    /// Restores the saved health once; the flag blocks any later call from overwriting damage taken
    /// since.
    /// </summary>
    private void RestoreOriginalHealthIfNeeded()
    {
        if (_originalHealthRestored || _save == null || !_save.hasOriginalHealth || !InstanceFinder.IsServerStarted) return;

        Boat originalBoat = GetCachedOriginalBoat();
        if (originalBoat == null || !originalBoat.IsSpawned)
        {
            return;
        }

        BoatDamageRouting.SetSavedHealth(originalBoat, _save.originalHealth);
        _originalHealthRestored = true;
    }

    private void RestoreOriginalFuelIfNeeded()
    {
        if (_originalFuelRestored || _save == null || !InstanceFinder.IsServerStarted) return;
        Boat originalBoat = GetCachedOriginalBoat();
        if (originalBoat == null || !originalBoat.IsSpawned) return;
        // Fuel is restored even with no saved value, in which case the boat gets 1.5.
        BoatFuelRouting.SetFuel(originalBoat, _save.hasOriginalFuel ? _save.originalFuel : 1.5f);
        _originalFuelRestored = true;
    }

    private void RestoreOriginalCooknessIfNeeded()
    {
        if (_originalCooknessRestored || _save == null || !_save.hasOriginalCookness || !InstanceFinder.IsServerStarted) return;
        Boat originalBoat = GetCachedOriginalBoat();
        if (originalBoat == null || !originalBoat.IsSpawned) return;
        BoatCookingRouting.SetSavedCookness(originalBoat, _save.originalCookness);
        _originalCooknessRestored = true;
    }

    private void RestoreSelectedMotorIfNeeded()
    {
        if (!InstanceFinder.IsServerStarted || BoatManager.Instance == null) return;

        Boat originalBoat = GetCachedOriginalBoat();
        if (originalBoat == null || !originalBoat.IsSpawned)
        {
            return;
        }

        // The flag is set before ApplyMotor, so the motor is applied at most once even if the call
        // fails.
        if (!_selectedMotorRestored && _save.hasSelectedMotor)
        {
            _selectedMotorRestored = true;
            MotorRouting.ApplyMotor(originalBoat, _save.selectedMotorIndex);
        }

        // Radar visibility is compared and fixed on every call, not only once.
        if (_save.hasSelectedRadar && BoatGpsRouting.IsVisible(originalBoat) != _save.selectedRadarVisible)
            BoatGpsRouting.SetVisible(originalBoat, _save.selectedRadarVisible);
    }

    internal bool ShouldBlockInventorySlotSelectionForHueInput()
    {
        // Inventory slot selection is blocked only while the colour editor is open and its hue or
        // hex text field has focus.
        return _boatColorEditorOpen && (_boatColorEditorHueInputFocused || _boatColorEditorHexInputFocused);
    }

    /// <summary>
    /// UTF-8 bytes encoded as Base64; a null value encodes the same as an empty string.
    /// </summary>
    private static string EncodeText(string value)
    {
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
    }

    private static string DecodeText(string value)
    {
        try
        {
            // Invalid Base64, or a null value, throws here and is caught, giving an empty string.
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Custom boats keyed by save record id, as matched against BoatSaveRecord.id above.
    /// </summary>
    private readonly Dictionary<string, Boat> _savedBoats = new Dictionary<string, Boat>();
    /// <summary>
    /// Boats in this set are skipped by every per-boat restore loop in this class.
    /// </summary>
    private readonly HashSet<Boat> _restoringCustomBoats = new HashSet<Boat>();
    private BoatSaveFile _save = new BoatSaveFile();
    private string _nextBoatName = "Custom Boat 1";
    private readonly List<CollisionPair> _ignoredHeldItemCollisions = new List<CollisionPair>();
    private float _interactionRecoveryHoldStart = -1f;
    /// <summary>
    /// Palette selections keyed by owner and part, such as "ORIGINAL|HULL". The keys are compared
    /// ordinally.
    /// </summary>
    private readonly Dictionary<string, int> _palette1024Selections = new Dictionary<string, int>(StringComparer.Ordinal);
    private KeyCode _boatColorEditorHeldArrow = KeyCode.None;
    private string _boatColorEditorHueInput = "";
    private int _boatColorEditorHueInputSelection = int.MinValue;
    private int _boatColorEditorRandomMode = 2;
    private string _boatColorEditorHexInput = "FFFFFF";
    private int _boatColorEditorHexInputSelection = int.MinValue;
    private string _boatColorEditorTarget = "HULL";
    private int _boatColorEditorCopiedColorSelection = -1;
    private int _boatColorEditorCopiedSecondarySelection = -1;
    private readonly Dictionary<string, string> _boatColorEditorColorSourceModes = new Dictionary<string, string>(StringComparer.Ordinal);
    private Rect _boatColorEditorRect = new Rect(120f, 20f, 720f, 850f);
    private float _boatColorEditorRequiredHeight = 850f;
    private readonly Dictionary<int, Texture2D> _boatColorEditorColorTextures = new Dictionary<int, Texture2D>();
    private readonly Dictionary<string, int> _boatColorEditorResetPalette = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _boatColorEditorResetSourceModes = new Dictionary<string, string>(StringComparer.Ordinal);
    private float _purchaseKeyHoldStart = -1f;
    private float _removeAllKeyHoldStart = -1f;
    private float _deleteKeyHoldStart = -1f;
    private float _insertKeyHoldStart = -1f;
    private float _homeFuelHoldStart = -1f;
    private KeyCode _radarHeldDirection = KeyCode.None;
}
