/*
 * Once per second of unscaled time, claims an unnamed layer that collides only with itself and
 * gives each spawned boat a child box collider on that layer. The box is sized from the boat's own
 * enabled, non-trigger colliders, shrunk per axis with minimum sizes. A box already found under
 * the physics root by name is only moved back onto the layer. IsCollisionProxy lets callers
 * recognise these boxes, and two other named proxy objects, by walking up the parent chain.
 */
using UnityEngine;

namespace Syrolor.Boats;

internal static class BoatHitboxRouting
{
    private const string HitboxRootName = "Syrolor Stable Boat Hitbox";
    /// <summary>
    /// -1 means no layer has been claimed yet; the search is retried on each refresh until one is
    /// found.
    /// </summary>
    private static int _hitboxLayer = -1;
    private static float _nextRefresh;

    internal static void Update()
    {
        if (Time.unscaledTime < _nextRefresh)
            return;
        _nextRefresh = Time.unscaledTime + 1f;
        EnsureDedicatedLayer();
        if (_hitboxLayer < 0)
            return;

        foreach (var boat in UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None))
            EnsureStableHitbox(boat);
    }

    private static void EnsureDedicatedLayer()
    {
        if (_hitboxLayer >= 0)
            return;
        // Searches from 31 down to 8 and takes the first layer with no name.
        for (var index = 31; index >= 8; index--)
        {
            if (!string.IsNullOrEmpty(LayerMask.LayerToName(index)))
                continue;
            _hitboxLayer = index;
            break;
        }

        if (_hitboxLayer < 0)
            return;
        // Passing true for every other layer and false for itself makes hitboxes collide only with
        // each other.
        for (var layer = 0; layer < 32; layer++)
            Physics.IgnoreLayerCollision(_hitboxLayer, layer, layer != _hitboxLayer);
    }

    private static void EnsureStableHitbox(Boat boat)
    {
        if (boat == null || !boat.IsSpawned)
            return;
        // The box goes under HiddenPhysicsRig when there is one, so it moves with the physics
        // body; otherwise under the boat transform.
        var physicsRoot = boat.HiddenPhysicsRig != null ? boat.HiddenPhysicsRig.transform : boat.transform;
        var existing = physicsRoot.Find(HitboxRootName);
        if (existing != null)
        {
            existing.gameObject.layer = _hitboxLayer;
            return;
        }

        // Boats without a usable native collider get no hitbox and are checked again on the next
        // refresh.
        if (!TryGetNativeColliderBounds(boat, physicsRoot, out var rawBounds))
            return;

        var root = new GameObject(HitboxRootName);
        root.layer = _hitboxLayer;
        root.transform.SetParent(physicsRoot, false);
        root.transform.localPosition = rawBounds.center;
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;

        var collider = root.AddComponent<BoxCollider>();
        var size = rawBounds.size;
        // Shrinks the raw box so it sits inside the hull; for raw size 2 × 1.5 × 6 the result is
        // 1.24 × 0.63 × 4.08. A 1 × 1 × 1 box clamps up to 0.65 × 0.45 × 1.2.
        size.x *= 0.62f;
        size.y *= 0.42f;
        size.z *= 0.68f;
        collider.size = new Vector3(Mathf.Max(0.65f, size.x), Mathf.Max(0.45f, size.y), Mathf.Max(1.2f, size.z));
        collider.center = Vector3.zero;
        collider.isTrigger = false;
    }

    private static bool TryGetNativeColliderBounds(Boat boat, Transform physicsRoot, out Bounds bounds)
    {
        bounds = default;
        var colliders = BoatInteractionRouting.GetManagerColliders(boat);
        var found = false;
        var min = Vector3.zero;
        var max = Vector3.zero;

        foreach (var collider in colliders)
        {
            // Proxies are excluded so earlier hitboxes do not grow the bounds of a new one.
            if (collider == null || !collider.enabled || collider.isTrigger)
                continue;
            if (IsCollisionProxy(collider.transform))
                continue;

            var world = collider.bounds;
            var center = world.center;
            var extents = world.extents;
            // All eight corners of each world-space box are moved into physics-root space, giving
            // an axis-aligned box there that encloses the rotated world boxes.
            for (var sx = -1; sx <= 1; sx += 2)
            for (var sy = -1; sy <= 1; sy += 2)
            for (var sz = -1; sz <= 1; sz += 2)
            {
                var corner = center + Vector3.Scale(extents, new Vector3(sx, sy, sz));
                var local = physicsRoot.InverseTransformPoint(corner);
                if (!found)
                {
                    min = local;
                    max = local;
                    found = true;
                    continue;
                }

                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
        }

        if (!found)
            return false;
        // Bounds is built from centre and full size, so max - min is passed as the size rather
        // than the extents.
        bounds = new Bounds((min + max) * 0.5f, max - min);
        return true;
    }

    internal static bool IsCollisionProxy(Transform transform)
    {
        for (var current = transform; current != null; current = current.parent)
        {
            if (current.name == HitboxRootName
                || current.name == "Syrolor Boat Model Hitboxes"
                || current.name == "Syrolor Boat Collision Hitbox")
                return true;
        }

        return false;
    }
}
