/*
 * Manages a boat's GPS/radar display and replaces motor visuals. It reaches the boat's private
 * radar holder by reflection and caches per-boat base transforms. Each radar setter first calls
 * EnsureRadarBasePosition and then applies its offset, yaw or scale to the captured base rather
 * than to the current transform, so repeated calls never compound. A Harmony prefix and postfix on
 * the boat's motor change clear and rebuild enlarged motor clones; each clone carries a follower
 * that copies the boat's steering input every frame. A separate component stops an audio source
 * after a delay.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats;

/// <summary>
/// Every dictionary is keyed by the Boat instance. Entries stay until one of the Clear methods
/// removes them.
/// </summary>
internal static class BoatGpsRouting
{
    /// <summary>
    /// An explicit entry here overrides the game's own BoatRadarUnlocked flag in HasRadar; with no
    /// entry, HasRadar falls back to that flag.
    /// </summary>
    private static readonly Dictionary<Boat, bool> RadarOwnership = new();
    /// <summary>
    /// Base transforms are captured once per holder, and every offset, yaw and scale below is
    /// applied relative to them.
    /// </summary>
    private static readonly Dictionary<Boat, Vector3> RadarBaseLocalPosition = new();
    private static readonly Dictionary<Boat, Vector3> RadarOffsets = new();
    private static readonly Dictionary<Boat, Quaternion> RadarBaseLocalRotation = new();
    private static readonly Dictionary<Boat, float> RadarYawOffsets = new();
    private static readonly Dictionary<Boat, Vector3> RadarBaseLocalScale = new();
    private static readonly Dictionary<Boat, float> RadarScales = new();
    /// <summary>
    /// Remembers which holder object the bases were captured from, so a replaced holder triggers a
    /// fresh capture in EnsureRadarBasePosition.
    /// </summary>
    private static readonly Dictionary<Boat, GameObject> RadarHolderObjects = new();
    /// <summary>
    /// Null if the field is absent; GetHolderObject guards with ?. so every caller then sees no
    /// holder.
    /// </summary>
    private static readonly FieldInfo RadarHolderField = AccessTools.Field(typeof(Boat), "_radarHolder");
    internal static GameObject GetRadarHolderObjectForSkin(Boat boat)
    {
        return GetHolderObject(boat);
    }

    /// <summary>
    /// Snaps yaw to the nearest multiple of 5 degrees, then clamps it to -25..50. Example: 12 gives
    /// 2.4, rounds to 2, result 10; 63 gives 12.6, rounds to 13, becomes 65, clamped to 50.
    /// Mathf.Round sends .5 to the even integer, so 12.5 gives 10.
    /// </summary>
    internal static float NormalizeRadarYaw(float yaw)
    {
        yaw = Mathf.Round(yaw / 5f) * 5f;
        return Mathf.Clamp(yaw, -25f, 50f);
    }

    /// <summary>
    /// Picks the nearest allowed step. Strict &lt; keeps the earlier, smaller step on a tie: 0.375
    /// stays 0.25, 0.9 becomes 1, 3 becomes 1.75.
    /// </summary>
    internal static float NormalizeRadarScale(float scale)
    {
        float[] allowed = { 0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f, 1.75f };
        float best = allowed[0];
        float bestDelta = Mathf.Abs(scale - best);
        for (int i = 1; i < allowed.Length; i++)
        {
            float delta = Mathf.Abs(scale - allowed[i]);
            if (delta < bestDelta)
            {
                best = allowed[i];
                bestDelta = delta;
            }
        }

        return best;
    }

    /// <summary>
    /// Parsing with the invariant culture reads a dot as the decimal separator whatever the system
    /// locale. Unparsable or null text gives the neutral scale 1.
    /// </summary>
    internal static float ParseSavedRadarScale(string value)
    {
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float scale)
            ? NormalizeRadarScale(scale)
            : 1f;
    }

    /// <summary>
    /// Normalizes first so the lookup always finds an exact array entry, then moves one step. Any
    /// direction that isn't positive steps down, and the ends clamp: 1 with +1 gives 1.25, 1.75
    /// with +1 stays 1.75.
    /// </summary>
    internal static float StepRadarScale(float currentScale, int direction)
    {
        float[] allowed = { 0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f, 1.75f };
        float normalized = NormalizeRadarScale(currentScale);
        int index = 0;
        for (int i = 0; i < allowed.Length; i++)
        {
            if (Mathf.Approximately(allowed[i], normalized))
            {
                index = i;
                break;
            }
        }

        index = Mathf.Clamp(index + (direction > 0 ? 1 : -1), 0, allowed.Length - 1);
        return allowed[index];
    }

    /// <summary>
    /// Calling Ensure first means a first read seeds the default of 1. Without a holder nothing is
    /// seeded and 1 is returned.
    /// </summary>
    internal static float GetRadarScale(Boat boat)
    {
        if (boat == null)
        {
            return 1f;
        }

        EnsureRadarBasePosition(boat);
        return RadarScales.TryGetValue(boat, out float scale) ? scale : 1f;
    }

    /// <summary>
    /// Multiplies the captured base scale, not the current one. With base (1,1,1), setting 1.5
    /// twice still yields 1.5. Returns false only for a null boat or a missing holder.
    /// </summary>
    internal static bool SetRadarScale(Boat boat, float scale)
    {
        if (boat == null)
        {
            return false;
        }

        GameObject holder = GetHolderObject(boat);
        if (holder == null)
        {
            return false;
        }

        EnsureRadarBasePosition(boat);
        // Falls back to the live scale when no base was recorded.
        if (!RadarBaseLocalScale.TryGetValue(boat, out Vector3 baseScale))
        {
            baseScale = holder.transform.localScale;
        }

        scale = NormalizeRadarScale(scale);
        RadarScales[boat] = scale;
        holder.transform.localScale = baseScale * scale;
        return true;
    }

    /// <summary>
    /// Recomputes the scale SetRadarScale would produce and checks the holder against it. The
    /// squared-distance tolerance of 0.0001 is a distance of 0.01. Returns false when there is no
    /// base to compare against.
    /// </summary>
    internal static bool IsRadarScaleApplied(Boat boat, float scale)
    {
        if (boat == null)
        {
            return false;
        }

        GameObject holder = GetHolderObject(boat);
        if (holder == null)
        {
            return false;
        }

        EnsureRadarBasePosition(boat);
        if (!RadarBaseLocalScale.TryGetValue(boat, out Vector3 baseScale))
        {
            return false;
        }

        scale = NormalizeRadarScale(scale);
        Vector3 expectedScale = baseScale * scale;
        return Vector3.SqrMagnitude(holder.transform.localScale - expectedScale) <= 0.0001f;
    }

    internal static float GetRadarYaw(Boat boat)
    {
        if (boat == null)
        {
            return 0f;
        }

        EnsureRadarBasePosition(boat);
        return RadarYawOffsets.TryGetValue(boat, out float yaw)
            ? yaw
            : 0f;
    }

    /// <summary>
    /// Rotates the holder about the boat's up axis, expressed in the holder's parent space, so the
    /// yaw follows the hull even when the parent is tilted. The offset is applied to the stored
    /// base rotation each time, so setting 20 twice stays at 20 rather than 40.
    /// </summary>
    internal static bool SetRadarYaw(Boat boat, float yaw)
    {
        if (boat == null)
        {
            return false;
        }

        GameObject holder = GetHolderObject(boat);
        if (holder == null)
        {
            return false;
        }

        EnsureRadarBasePosition(boat);
        if (!RadarBaseLocalRotation.TryGetValue(boat, out Quaternion baseLocalRotation))
        {
            baseLocalRotation = holder.transform.localRotation;
        }

        yaw = NormalizeRadarYaw(yaw);
        RadarYawOffsets[boat] = yaw;

        Transform parent = holder.transform.parent;
        Vector3 boatUp = boat.transform.up;
        // With no parent, localRotation is in world space, but this branch converts the axis into
        // the holder's own frame instead.
        Vector3 localBoatUp = parent != null
            ? parent.InverseTransformDirection(boatUp)
            : holder.transform.InverseTransformDirection(boatUp);
        // A near-zero direction cannot be normalized into a usable axis, so plain up is used.
        if (localBoatUp.sqrMagnitude <= 0.0001f)
        {
            localBoatUp = Vector3.up;
        }

        localBoatUp.Normalize();
        Quaternion yawOffset = Quaternion.AngleAxis(yaw, localBoatUp);
        // Left-multiplying applies the yaw in the parent frame on top of the base orientation.
        holder.transform.localRotation = yawOffset * baseLocalRotation;
        return true;
    }

    /// <summary>
    /// Accumulates onto the stored offset. SetRadarOffset snaps the sum to the 0.025 grid, so a
    /// delta smaller than half a grid step from a grid point is lost.
    /// </summary>
    internal static void MoveRadar(Boat boat, Vector3 localDelta)
    {
        if (boat == null || localDelta == Vector3.zero)
        {
            return;
        }

        SetRadarOffset(boat, GetRadarOffset(boat) + localDelta);
    }

    internal static Vector3 GetRadarOffset(Boat boat)
    {
        if (boat == null)
        {
            return Vector3.zero;
        }

        EnsureRadarBasePosition(boat);
        return RadarOffsets.TryGetValue(boat, out Vector3 offset)
            ? offset
            : Vector3.zero;
    }

    internal static bool IsRadarOffsetApplied(Boat boat, Vector3 offset)
    {
        if (boat == null)
        {
            return false;
        }

        GameObject holder = GetHolderObject(boat);
        if (holder == null)
        {
            return false;
        }

        EnsureRadarBasePosition(boat);
        if (!RadarBaseLocalPosition.TryGetValue(boat, out Vector3 baseLocalPosition))
        {
            return false;
        }

        // Same snapping as SetRadarOffset, so a value that went through SetRadarOffset compares
        // equal. Multiply by 40, round, scale by 0.025; for example 0.0371 gives 1.484, rounds to
        // 1, becomes 0.025.
        offset.x = Mathf.Round(offset.x * 40f) * 0.025f;
        offset.y = Mathf.Round(offset.y * 40f) * 0.025f;
        offset.z = Mathf.Round(offset.z * 40f) * 0.025f;

        Vector3 expectedPosition = baseLocalPosition + offset;
        return Vector3.SqrMagnitude(holder.transform.localPosition - expectedPosition) <= 0.0001f;
    }

    /// <summary>
    /// The offset is in the parent's local space, added to the captured base position and snapped
    /// to a 0.025 grid before it is stored and applied.
    /// </summary>
    internal static bool SetRadarOffset(Boat boat, Vector3 offset)
    {
        if (boat == null)
        {
            return false;
        }

        GameObject holder = GetHolderObject(boat);
        if (holder == null)
        {
            return false;
        }

        EnsureRadarBasePosition(boat);
        if (!RadarBaseLocalPosition.TryGetValue(boat, out Vector3 baseLocalPosition))
        {
            baseLocalPosition = holder.transform.localPosition;
        }

        offset.x = Mathf.Round(offset.x * 40f) * 0.025f;
        offset.y = Mathf.Round(offset.y * 40f) * 0.025f;
        offset.z = Mathf.Round(offset.z * 40f) * 0.025f;
        RadarOffsets[boat] = offset;
        holder.transform.localPosition = baseLocalPosition + offset;
        return true;
    }

    /// <summary>
    /// Captures the base transforms whenever no base position is recorded or the holder object has
    /// changed. The stored offset, yaw and scale are seeded only when absent, so they survive a
    /// recapture onto a new holder. They are not reapplied here; the next setter call applies them
    /// to the new bases.
    /// </summary>
    private static void EnsureRadarBasePosition(Boat boat)
    {
        if (boat == null)
        {
            return;
        }

        GameObject holder = GetHolderObject(boat);
        if (holder == null)
        {
            return;
        }

        // cachedHolder stays null when no entry exists, which the rotation check below depends on.
        if (RadarHolderObjects.TryGetValue(boat, out GameObject cachedHolder)
            && cachedHolder == holder
            && RadarBaseLocalPosition.ContainsKey(boat))
        {
            return;
        }

        RadarHolderObjects[boat] = holder;
        RadarBaseLocalPosition[boat] = holder.transform.localPosition;
        // After ClearRadarPositionRuntimeCache the holder still carries the kept yaw, so its
        // rotation base is kept too; a changed holder is captured afresh.
        if ((object)cachedHolder != null || !RadarBaseLocalRotation.ContainsKey(boat))
        {
            RadarBaseLocalRotation[boat] = holder.transform.localRotation;
        }
        RadarBaseLocalScale[boat] = holder.transform.localScale;
        if (!RadarOffsets.ContainsKey(boat))
        {
            RadarOffsets[boat] = Vector3.zero;
        }

        if (!RadarYawOffsets.ContainsKey(boat))
        {
            RadarYawOffsets[boat] = 0f;
        }

        if (!RadarScales.ContainsKey(boat))
        {
            RadarScales[boat] = 1f;
        }
    }

    /// <summary>
    /// Flips the holder's own active flag through SetVisible, which repeats the ownership check.
    /// The logger may be null, in which case warnings are skipped.
    /// </summary>
    internal static void Toggle(Boat boat, ManualLogSource logger)
    {
        if (boat == null)
        {
            return;
        }

        if (!HasRadar(boat))
        {
            logger?.LogWarning("This boat's GPS/radar has not been purchased.");
            return;
        }

        GameObject holder = GetHolderObject(boat);
        if (holder == null)
        {
            logger?.LogWarning("The boat GPS/radar display could not be found.");
            return;
        }

        SetVisible(boat, !holder.activeSelf);
    }

    /// <summary>
    /// Records an explicit ownership override. Locking also hides the display, but unlocking leaves
    /// it hidden until shown. Returns false only for a null boat.
    /// </summary>
    internal static bool SetRadarUnlocked(Boat boat, bool unlocked)
    {
        if (boat == null)
        {
            return false;
        }

        RadarOwnership[boat] = unlocked;
        GameObject holder = GetHolderObject(boat);
        if (!unlocked && holder != null)
        {
            holder.SetActive(false);
        }

        return true;
    }

    /// <summary>
    /// Removing the override makes HasRadar fall back to the boat's own flag.
    /// </summary>
    internal static void ClearExplicitRadarOwnership(Boat boat)
    {
        if (boat != null)
        {
            RadarOwnership.Remove(boat);
        }
    }

    /// <summary>
    /// Clears every cache as well as ownership, so offsets, yaw and scale reset to defaults at the
    /// next capture.
    /// </summary>
    internal static void ClearAllExplicitRadarOwnership()
    {
        RadarOwnership.Clear();
        RadarBaseLocalPosition.Clear();
        RadarOffsets.Clear();
        RadarBaseLocalRotation.Clear();
        RadarYawOffsets.Clear();
        RadarBaseLocalScale.Clear();
        RadarScales.Clear();
        RadarHolderObjects.Clear();
    }

    /// <summary>
    /// This keeps ownership and yaw state (the yaw and its rotation base) but drops position and
    /// scale bases, so they are recaptured from the holder's current transform.
    /// </summary>
    internal static void ClearRadarPositionRuntimeCache()
    {
        RadarBaseLocalPosition.Clear();
        RadarOffsets.Clear();
        RadarBaseLocalScale.Clear();
        RadarScales.Clear();
        RadarHolderObjects.Clear();
    }

    /// <summary>
    /// The explicit override wins over the game flag whenever one is recorded.
    /// </summary>
    internal static bool HasRadar(Boat boat)
    {
        if (boat == null)
        {
            return false;
        }

        return RadarOwnership.TryGetValue(boat, out bool unlocked)
            ? unlocked
            : boat.BoatRadarUnlocked;
    }

    /// <summary>
    /// Uses activeSelf, so a holder under an inactive parent still counts as visible.
    /// </summary>
    internal static bool IsVisible(Boat boat)
    {
        if (boat == null || !HasRadar(boat))
        {
            return false;
        }

        GameObject holder = GetHolderObject(boat);
        return holder != null && holder.activeSelf;
    }

    /// <summary>
    /// A no-op for boats without the radar. SetActive is called only when the state actually
    /// differs.
    /// </summary>
    internal static void SetVisible(Boat boat, bool visible)
    {
        if (boat == null || !HasRadar(boat))
        {
            return;
        }

        GameObject holder = GetHolderObject(boat);
        if (holder != null && holder.activeSelf != visible)
        {
            holder.SetActive(visible);
        }
    }

    internal static string GetVisibilityText(Boat boat)
    {
        return IsVisible(boat) ? "Visible" : "Hidden";
    }

    /// <summary>
    /// The reflected field may hold either a GameObject or a Component; both resolve to a
    /// GameObject. Unity's null comparison also treats a destroyed object as null.
    /// </summary>
    private static GameObject GetHolderObject(Boat boat)
    {
        if (boat == null)
        {
            return null;
        }

        object value = RadarHolderField?.GetValue(boat);
        GameObject gameObject = value as GameObject;
        Component component = value as Component;
        if (gameObject == null && component != null)
        {
            gameObject = component.gameObject;
        }

        return gameObject;
    }
}

/// <summary>
/// Harmony binds __1 to the patched method's second argument, here the index of the motor being
/// selected.
/// </summary>
[HarmonyPatch(typeof(Boat), "OnMotorChange")]
internal static class BoatNoMotorVisualPatch
{
    private static readonly FieldInfo CurrentMotorField = AccessTools.Field(typeof(Boat), "_curMotor");
    private static readonly FieldInfo MotorsField = AccessTools.Field(typeof(Boat), "_motors");
    private static readonly FieldInfo MotorRotationTargetsField = AccessTools.Field(typeof(BoatMotor), "_toRotate");

    /// <summary>
    /// Runs before the game's handler, so _curMotor still holds the outgoing motor. Clones are
    /// found under that motor's parent by the exact names Postfix gives them and destroyed, which
    /// Unity defers to the end of the frame.
    /// </summary>
    private static bool Prefix(Boat __instance, byte __1)
    {
        if (__instance == null)
        {
            return true;
        }

        object currentMotorValue = CurrentMotorField?.GetValue(__instance);
        GameObject currentMotorObject = currentMotorValue as GameObject;
        Component currentMotorComponent = currentMotorValue as Component;
        if (currentMotorObject == null && currentMotorComponent != null)
        {
            currentMotorObject = currentMotorComponent.gameObject;
        }

        Transform motorParent = currentMotorObject == null ? null : currentMotorObject.transform.parent;
        Transform oldClone = motorParent?.Find("Syrolor Super Big Motor");
        if (oldClone != null)
        {
            Object.Destroy(oldClone.gameObject);
        }

        Transform oldDualLeftClone = motorParent?.Find("Syrolor Dual Super Big Motor Left");
        if (oldDualLeftClone != null)
        {
            Object.Destroy(oldDualLeftClone.gameObject);
        }

        Transform oldDualRightClone = motorParent?.Find("Syrolor Dual Super Big Motor Right");
        if (oldDualRightClone != null)
        {
            Object.Destroy(oldDualRightClone.gameObject);
        }

        // Postfix hides the renderers of a motor it replaces with clones, so they are re-enabled
        // here unless the incoming index again uses clones.
        bool restoreMotorModel = __1 != MotorRouting.SuperBigMotorIndex && __1 != MotorRouting.DualSuperBigMotorIndex && currentMotorObject != null;
        if (restoreMotorModel)
        {
            Renderer[] renderers = currentMotorObject.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].enabled = true;
            }

            currentMotorObject.SetActive(true);
        }

        // Any index but the no-motor one lets the game's handler run. For the no-motor index the
        // motor is hidden, the boat is stopped, and returning false skips the original.
        if (__1 != MotorRouting.NoMotorIndex)
        {
            return true;
        }

        if (currentMotorObject != null)
        {
            currentMotorObject.SetActive(false);
        }

        Plugin.StopBoatInputAndMotion(__instance, false);
        return false;
    }

    /// <summary>
    /// Runs after the game's handler, so _curMotor is now the newly selected motor. Other indices
    /// return at once.
    /// </summary>
    private static void Postfix(Boat __instance, byte __1)
    {
        if (__instance == null || (__1 != MotorRouting.SuperBigMotorIndex && __1 != MotorRouting.DualSuperBigMotorIndex))
        {
            return;
        }

        object currentMotorValue = CurrentMotorField?.GetValue(__instance);
        GameObject currentMotorObject = currentMotorValue as GameObject;
        Component currentMotorComponent = currentMotorValue as Component;
        if (currentMotorObject == null && currentMotorComponent != null)
        {
            currentMotorObject = currentMotorComponent.gameObject;
        }

        // The clone prefab is always the motors list entry at index 1, whichever index was chosen.
        GameObject motorPrefab = GetMotorPrefab(__instance, 1);
        if (currentMotorObject == null || motorPrefab == null || currentMotorObject.transform.parent == null)
        {
            return;
        }

        // The vanilla motor stays active with its renderers off and its audio on, so it keeps
        // producing sound while the clones, whose audio is disabled below, provide the visuals.
        Renderer[] currentRenderers = currentMotorObject.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < currentRenderers.Length; i++)
        {
            currentRenderers[i].enabled = false;
        }

        currentMotorObject.SetActive(true);

        AudioSource[] currentAudioSources = currentMotorObject.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < currentAudioSources.Length; i++)
        {
            currentAudioSources[i].enabled = true;
        }

        // The dual index produces two clones; the single super big index produces one.
        int motorCount = __1 == MotorRouting.DualSuperBigMotorIndex ? 2 : 1;
        BoatMotor currentBoatMotor = (currentMotorComponent as BoatMotor)
                                     ?? currentMotorObject.GetComponent<BoatMotor>();
        // Reads the vanilla motor's private rotation targets to position the dual clones.
        Transform[] motorRotationTargets = currentBoatMotor == null
            ? null
            : MotorRotationTargetsField?.GetValue(currentBoatMotor) as Transform[];

        for (int index = 0; index < motorCount; index++)
        {
            GameObject clone = Object.Instantiate(motorPrefab, currentMotorObject.transform.parent);
            clone.name = motorCount == 1
                ? "Syrolor Super Big Motor"
                : index == 0
                    ? "Syrolor Dual Super Big Motor Left"
                    : "Syrolor Dual Super Big Motor Right";

            Transform cloneTransform = clone.transform;
            // In dual mode both clones are pushed 0.11 along the boat's forward axis. The vector
            // is converted into the parent's local space because localPosition is expressed there.
            const float steeringAxisForwardOffset = 0.11f;
            Vector3 sharedSteeringAxisOffset =
                motorCount == 2
                    ? currentMotorObject.transform.parent.InverseTransformVector(
                        __instance.transform.forward * steeringAxisForwardOffset)
                    : Vector3.zero;
            // A dual clone sits at the world position of the matching vanilla rotation target when
            // one exists. Otherwise it falls back to the current motor's position shifted -1.25
            // (left) or +1.25 (right) along the parent's local x axis; a single clone takes the
            // motor's position unchanged.
            if (motorCount == 2
                && motorRotationTargets != null
                && index < motorRotationTargets.Length
                && motorRotationTargets[index] != null)
            {
                Transform vanillaTarget = motorRotationTargets[index];
                cloneTransform.localPosition = currentMotorObject.transform.parent.InverseTransformPoint(vanillaTarget.position)
                    + sharedSteeringAxisOffset;
            }
            else
            {
                float horizontalOffset = motorCount == 1 ? 0f : index == 0 ? -1.25f : 1.25f;
                cloneTransform.localPosition = currentMotorObject.transform.localPosition
                    + Vector3.right * horizontalOffset
                    + sharedSteeringAxisOffset;
            }

            cloneTransform.localRotation = currentMotorObject.transform.localRotation;
            // Scales 1.6 times the prefab's own scale, not the current motor's.
            cloneTransform.localScale = motorPrefab.transform.localScale * 1.6f;

            // Removing colliders and rigidbodies leaves each clone purely visual, adding no
            // collision or physics bodies to the boat.
            Collider[] colliders = clone.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Object.Destroy(colliders[i]);
            }

            Rigidbody[] rigidbodies = clone.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rigidbodies.Length; i++)
            {
                Object.Destroy(rigidbodies[i]);
            }

            AudioSource[] cloneAudioSources = clone.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < cloneAudioSources.Length; i++)
            {
                cloneAudioSources[i].enabled = false;
            }

            clone.SetActive(true);

            // Without this follower the clone would not turn with steering. Initialize is given a
            // null motor if the clone has no BoatMotor, and the follower then does nothing.
            SuperBigMotorSteeringFollower follower = clone.AddComponent<SuperBigMotorSteeringFollower>();
            follower.Initialize(__instance, clone.GetComponent<BoatMotor>());
        }
    }

    /// <summary>
    /// Goes through the field's indexer property named Item, so a field type without such an
    /// indexer, or an unset field, yields null, and Postfix then returns early.
    /// </summary>
    private static GameObject GetMotorPrefab(Boat boat, int motorIndex)
    {
        object motors = MotorsField?.GetValue(boat);
        PropertyInfo itemProperty = motors?.GetType().GetProperty("Item");
        object value = itemProperty?.GetValue(motors, new object[] { motorIndex });
        GameObject gameObject = value as GameObject;
        Component component = value as Component;
        return gameObject != null ? gameObject : component?.gameObject;
    }
}

/// <summary>
/// Copies the boat's smoothed steering input onto a clone motor every frame. LateUpdate runs after
/// all Update calls in the frame.
/// </summary>
public sealed class SuperBigMotorSteeringFollower : MonoBehaviour
{
    private static readonly FieldInfo SmoothedInputField = AccessTools.Field(typeof(Boat), "_curSmoothedInput");
    private Boat _boat;
    private BoatMotor _motor;

    internal void Initialize(Boat boat, BoatMotor motor)
    {
        _boat = boat;
        _motor = motor;
    }

    private void LateUpdate()
    {
        // Stays idle if the boat or motor is gone or the reflected field is missing.
        if (_boat == null || _motor == null || SmoothedInputField == null)
        {
            return;
        }

        object value = SmoothedInputField.GetValue(_boat);
        // Only the x component of the input vector drives the motor rotation.
        if (value is Vector2 input)
        {
            _motor.SetRotation(input.x);
        }
    }
}

/// <summary>
/// Stops an armed AudioSource once a deadline passes. Arm sets the target and deadline; Update
/// checks it each frame, so a later Arm replaces the earlier target and time.
/// </summary>
internal sealed class BoatHornTimedStopper : MonoBehaviour
{
    private AudioSource _source;
    private float _stopAt;
    private bool _armed;

    internal void Arm(AudioSource source, float seconds)
    {
        _source = source;
        // Unscaled time keeps the delay independent of Time.timeScale. The delay is floored at
        // 0.05 seconds, so zero or negative input still waits briefly.
        _stopAt = Time.unscaledTime + Mathf.Max(0.05f, seconds);
        _armed = true;
    }

    private void Update()
    {
        if (!_armed)
        {
            return;
        }

        // A destroyed or missing source disarms the stopper without calling Stop.
        if (_source == null)
        {
            _armed = false;
            return;
        }

        if (Time.unscaledTime < _stopAt)
        {
            return;
        }

        _source.Stop();
        _armed = false;
    }
}
