/*
 * Helpers that wrap boat name text in Unity rich-text color tags: the whole string in one color,
 * each visible character alternating between two colors, or one hue that cycles over time. A null
 * input becomes an empty string, and an empty input is returned unchanged.
 */
using System.Text;
using UnityEngine;

namespace Syrolor.Boats
{
    /// <summary>
    /// Helpers that colour boat name text with rich-text colour tags:
    /// a single colour, two alternating colours, or a colour cycling through the rainbow over time.
    /// </summary>
    internal static class BoatFleetTextEffectRouting
    {
        /// <summary>
        /// Only RGB is written, so alpha is dropped. For example, red and "Boat" give
        /// "&lt;color=#FF0000&gt;Boat&lt;/color&gt;".
        /// </summary>
        internal static string WrapColor(string value, Color color)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }

            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + value + "</color>";
        }

        internal static string BuildAlternatingText(string value, Color first, Color second)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }

            // Each visible character becomes 24 characters of markup ("<color=#" 8, hex 6, ">" 1,
            // the character 1, "</color>" 8), so 28 per character leaves some headroom.
            StringBuilder builder = new StringBuilder(value.Length * 28);
            int visibleIndex = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char visibleCharacter = value[i];
                // Whitespace is copied untagged and does not advance the alternation. In "A B", A
                // gets the first color and B the second.
                if (char.IsWhiteSpace(visibleCharacter))
                {
                    builder.Append(visibleCharacter);
                    continue;
                }

                Color color = (visibleIndex & 1) == 0 ? first : second;
                builder.Append("<color=#");
                builder.Append(ColorUtility.ToHtmlStringRGB(color));
                builder.Append(">");
                builder.Append(visibleCharacter);
                builder.Append("</color>");
                visibleIndex++;
            }

            return builder.ToString();
        }

        internal static string BuildDripText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }

            // The hue completes a cycle every 14 seconds of unscaled time, so it keeps moving
            // while the game is paused. At 7 s the hue is 0.5. The whole string gets one color per
            // call, so it must be rebuilt each frame to animate.
            float hue = Mathf.Repeat(Time.unscaledTime / 14f, 1f);
            Color color = Color.HSVToRGB(hue, 0.92f, 1f);
            return WrapColor(value, color);
        }
    }
}
