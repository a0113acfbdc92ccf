/*
 * Tints renderers with a single color by writing it into every color property each material slot
 * has (_BaseColor, _Color or _TintColor). It uses per-slot MaterialPropertyBlocks, so shared
 * materials are not edited. Particle renderers, slots without any of these properties, and
 * anything the optional predicates reject are skipped. If a property block write throws, it falls
 * back to the renderer's material instances, and it returns whether any slot was tinted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatScreenshotPaletteMaterial
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TintColorId = Shader.PropertyToID("_TintColor");

        internal static bool Apply(IEnumerable<Renderer> renderers, Color color, Func<Renderer, bool> skipRenderer = null, Func<Material, bool> skipMaterial = null)
        {
            if (renderers == null) return false;

            int changed = 0;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || renderer.gameObject == null ||
                    renderer is ParticleSystemRenderer ||
                    (skipRenderer != null && skipRenderer(renderer)))
                {
                    continue;
                }

                Material[] materials;
                // Reading sharedMaterials does not create per-renderer material copies, unlike
                // renderer.materials.
                try { materials = renderer.sharedMaterials; }
                catch { continue; }

                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                // One block is reused across slots. GetPropertyBlock reloads each slot's existing
                // overrides first, so values other than the color are preserved.
                MaterialPropertyBlock properties = new MaterialPropertyBlock();
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null || (skipMaterial != null && skipMaterial(material)))
                    {
                        continue;
                    }

                    bool hasColor = material.HasProperty(BaseColorId) ||
                                    material.HasProperty(ColorId) ||
                                    material.HasProperty(TintColorId);
                    if (!hasColor)
                    {
                        continue;
                    }

                    try
                    {
                        renderer.GetPropertyBlock(properties, i);
                        if (material.HasProperty(BaseColorId)) properties.SetColor(BaseColorId, color);
                        if (material.HasProperty(ColorId)) properties.SetColor(ColorId, color);
                        if (material.HasProperty(TintColorId)) properties.SetColor(TintColorId, color);
                        renderer.SetPropertyBlock(properties, i);
                        changed++;
                    }
                    catch
                    {
                        // Fall back to the renderer's own material instances so the shared source materials stay unchanged.
                        try
                        {
                            // Reading renderer.materials instantiates copies of every slot on this
                            // renderer, and the color properties are checked again on the copy.
                            Material current = renderer.materials[i];
                            if (current == null) continue;
                            if (current.HasProperty(BaseColorId)) current.SetColor(BaseColorId, color);
                            if (current.HasProperty(ColorId)) current.SetColor(ColorId, color);
                            if (current.HasProperty(TintColorId)) current.SetColor(TintColorId, color);
                            changed++;
                        }
                        catch { }
                    }
                }
            }

            // This is false when renderers is empty or no slot had a color property, so callers
            // can tell when nothing was tinted.
            return changed > 0;
        }
    }
}
