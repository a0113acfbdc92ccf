/*
 * Stores opaque secondary colors per boat and per named target in a two-level static map. Lookups
 * return the stored color or derive one from the primary color, and ClearBoat drops every target
 * of a boat at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatPearlescentRouting
    {
        private static readonly Dictionary<Boat, Dictionary<string, Color>> SecondaryColors = new Dictionary<Boat, Dictionary<string, Color>>();

        internal static void SetSecondaryColor(Boat boat, string target, Color color)
        {
            if (boat == null || string.IsNullOrEmpty(target))
                return;

            color.a = 1f;
            if (!SecondaryColors.TryGetValue(boat, out Dictionary<string, Color> targetColors))
            {
                // The ordinal comparer makes target names case-sensitive and independent of
                // culture.
                targetColors = new Dictionary<string, Color>(StringComparer.Ordinal);
                SecondaryColors[boat] = targetColors;
            }
            targetColors[target] = color;
        }

        internal static Color GetSecondaryColor(Boat boat, string target, Color primary)
        {
            if (boat != null
                && !string.IsNullOrEmpty(target)
                && SecondaryColors.TryGetValue(boat, out Dictionary<string, Color> targetColors)
                && targetColors.TryGetValue(target, out Color color))
            {
                color.a = 1f;
                return color;
            }

            // The fallback shifts hue by 0.16 with wraparound and raises saturation to at least
            // 0.45 and value to at least 0.75; for example, primary HSV (0.9, 0.2, 0.5) gives
            // (0.06, 0.45, 0.75).
            Color.RGBToHSV(primary, out float hue, out float saturation, out float value);
            Color fallback = Color.HSVToRGB(
                Mathf.Repeat(hue + 0.16f, 1f),
                Mathf.Clamp01(Mathf.Max(0.45f, saturation)),
                Mathf.Clamp01(Mathf.Max(0.75f, value))
            );
            fallback.a = 1f;
            return fallback;
        }

        /// <summary>
        /// The static map holds strong references to its boat keys until this removes them.
        /// </summary>
        internal static void ClearBoat(Boat boat)
        {
            if (boat != null)
                SecondaryColors.Remove(boat);
        }
    }
}
