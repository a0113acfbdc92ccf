/*
 * Keeps a per-boat size multiplier for a boat's steering wheel, always snapped to one of eight
 * fixed steps from 0.6 to 1.3. SetScale finds the wheel's transform, records its original local
 * scale, and applies that base scale times the chosen step. Saved text values and stepping up or
 * down go through the same snapping. A boat that is null or has never been set reads as 1.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Syrolor.Boats;

internal static class BoatSteeringWheelScaleRouting
{
    private static readonly float[] ScaleSteps = { 0.6f, 0.7f, 0.8f, 0.9f, 1.0f, 1.1f, 1.2f, 1.3f };
    private static readonly FieldInfo SteeringWheelField = AccessTools.Field(typeof(Boat), "_steeringWheel");
    private static readonly FieldInfo WheelField = AccessTools.Field(typeof(Boat), "_wheel");
    private static readonly Dictionary<Boat, Transform> Targets = new();
    /// <summary>
    /// The unscaled local scale of each boat's wheel, captured once per target so that repeated
    /// calls multiply the original size rather than compounding.
    /// </summary>
    private static readonly Dictionary<Boat, Vector3> BaseScales = new();
    private static readonly Dictionary<Boat, float> DesiredScales = new();

    /// <summary>
    /// Returns the closest step; for example, 0.74 is 0.14, 0.04 and 0.06 from the first three
    /// steps, so it gives 0.7. On a tie the smaller step wins, because equal distances are skipped.
    /// </summary>
    internal static float NormalizeScale(float value)
    {
        var nearest = ScaleSteps[0];
        var nearestDistance = Mathf.Abs(value - nearest);
        for (var i = 1; i < ScaleSteps.Length; i++)
        {
            var distance = Mathf.Abs(value - ScaleSteps[i]);
            if (distance >= nearestDistance) continue;
            nearest = ScaleSteps[i];
            nearestDistance = distance;
        }

        return nearest;
    }

    internal static float ParseSavedScale(string value)
    {
        // Text that fails to parse gives 1.
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? NormalizeScale(parsed)
            : 1f;
    }

    internal static float StepScale(float current, int direction)
    {
        current = NormalizeScale(current);
        var currentIndex = 0;
        for (var i = 0; i < ScaleSteps.Length; i++)
        {
            if (!Mathf.Approximately(ScaleSteps[i], current)) continue;
            currentIndex = i;
            break;
        }

        // Any direction that is not positive steps down, and the ends clamp: 1.3 stepped up stays
        // 1.3, and 0.6 stepped down stays 0.6.
        currentIndex = Mathf.Clamp(currentIndex + (direction > 0 ? 1 : -1), 0, ScaleSteps.Length - 1);
        return ScaleSteps[currentIndex];
    }

    internal static float GetScale(Boat boat)
    {
        if (boat == null) return 1f;
        return DesiredScales.TryGetValue(boat, out var scale) ? NormalizeScale(scale) : 1f;
    }

    internal static bool SetScale(Boat boat, float scale)
    {
        if (boat == null) return false;

        var target = FindTarget(boat);
        if (target == null) return false;

        // The base is re-captured when no target is saved yet or the found transform has changed,
        // so a replaced wheel keeps its own original size.
        if (!Targets.TryGetValue(boat, out var savedTarget)
            || savedTarget != target
            || !BaseScales.ContainsKey(boat))
        {
            Targets[boat] = target;
            BaseScales[boat] = target.localScale;
        }

        scale = NormalizeScale(scale);
        DesiredScales[boat] = scale;
        var newScale = BaseScales[boat] * scale;
        // Skips the write when the scale already matches within a tiny squared tolerance.
        if ((target.localScale - newScale).sqrMagnitude > 0.00000001f)
            target.localScale = newScale;
        return true;
    }

    private static Transform FindTarget(Boat boat)
    {
        var target = GetFieldTransform(boat, SteeringWheelField);
        if (target != null) return target;

        target = GetFieldTransform(boat, WheelField);
        if (target != null) return target;

        // Includes inactive children and returns the first matching name in hierarchy order.
        var transforms = boat.GetComponentsInChildren<Transform>(true);
        for (var i = 0; i < transforms.Length; i++)
        {
            var candidate = transforms[i];
            if (candidate == null) continue;

            var name = candidate.name.ToLowerInvariant();
            if ((name.Contains("steering") && name.Contains("wheel")) || name == "steeringwheel")
                return candidate;
        }

        return null;
    }

    private static Transform GetFieldTransform(Boat boat, FieldInfo field)
    {
        if (boat == null || field == null) return null;

        try
        {
            var value = field.GetValue(boat);
            if (value is Component component && component != null)
                return component.transform;
            if (value is GameObject gameObject && gameObject != null)
                return gameObject.transform;
        }
        catch
        {
            // Field layout can differ between game builds; the child-name fallback keeps the control usable.
        }

        return null;
    }
}
