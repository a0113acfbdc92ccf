/*
 * Keeps one opaque secondary color per boat in a static map, and returns that color on lookup or
 * white when none is stored.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatDualLedGridRouting
    {
        private static readonly Dictionary<Boat, Color> SecondaryColors = new Dictionary<Boat, Color>();

        internal static void SetSecondaryColor(Boat boat, Color color)
        {
            if (boat == null)
                return;

            color.a = 1f;
            // Overwrites any earlier color for the same boat, and nothing in this class removes
            // entries.
            SecondaryColors[boat] = color;
        }

        internal static Color GetSecondaryColor(Boat boat, Color primary)
        {
            if (boat != null && SecondaryColors.TryGetValue(boat, out Color color))
            {
                color.a = 1f;
                return color;
            }

            return Color.white;
        }
    }
}
