/*
 * Each update finds every spawned, active boat and decides whether it should smoke: it must have a
 * motor and be sinking or at or below 20% health. For each boat that smokes, it keeps one cloned
 * smoke object per motor anchor, parented under the boat's visual root and moved above its anchor
 * every frame. The smoke template is taken from a grill's particle field and cached once one is
 * found. A per-boat VisualState records the anchors and smokes from the last build. It is rebuilt
 * when the motor index or anchors change, or when a smoke object has been destroyed. Boats that
 * are no longer found, or are inactive or unspawned, have their smoke destroyed and their state
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    /// <summary>
    /// Damage feedback: once a boat drops to 20% health or is sinking, attach smoke particles to its active motor objects.
    /// Super Big motors use their own motor object as the smoke anchor so the smoke stays attached to that mesh.
    /// </summary>
    internal static class BoatDamageVisualRouting
    {
        /// <summary>
        /// The test uses &lt;=, so a health fraction of exactly 0.2 already smokes.
        /// </summary>
        private const float SmokeHealthPercent = 0.2f;
        /// <summary>
        /// This is an offset along the boat's own up axis, so on a tilted hull the smoke is
        /// displaced along the tilt rather than straight up in world space.
        /// </summary>
        private const float SmokeHeightAboveMotor = 0.45f;
        private const float SmokeVisualScale = 0.7f;
        /// <summary>
        /// This may be null if the field is absent; the ?. at its use then yields no rotation
        /// targets and the motor object is used instead.
        /// </summary>
        private static readonly FieldInfo MotorRotationTargetsField = AccessTools.Field(typeof(BoatMotor), "_toRotate");
        /// <summary>
        /// A boat has an entry here only while its smoke is enabled, apart from the no-anchor case,
        /// which keeps an empty entry.
        /// </summary>
        private static readonly Dictionary<Boat, VisualState> States = new Dictionary<Boat, VisualState>();

        /// <summary>
        /// This is set on the first attempt, but ResolveTemplates also needs a non-null template to
        /// skip, so it rescans on every call until a template is found.
        /// </summary>
        private static bool _templatesResolved;
        private static ParticleSystem _smokeTemplate;

        internal static void Update()
        {
            ResolveTemplates();

            Boat[] boats;
            // If the lookup throws, the whole frame is skipped, including the stale cleanup below.
            try { boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None); }
            catch { return; }

            HashSet<Boat> live = new HashSet<Boat>();
            if (boats != null)
            {
                for (int i = 0; i < boats.Length; i++)
                {
                    Boat boat = boats[i];
                    // Unspawned or inactive boats are left out of live, so any smoke they had is
                    // destroyed by the cleanup pass below.
                    if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    live.Add(boat);
                    UpdateBoat(boat);
                }
            }

            if (States.Count == 0) return;

            List<Boat> stale = null;
            // DestroyState only clears the state's own lists. The dictionary entries are removed
            // after the loop because a Dictionary cannot be changed while it is enumerated.
            foreach (KeyValuePair<Boat, VisualState> kvp in States)
            {
                if (kvp.Key != null && live.Contains(kvp.Key))
                {
                    continue;
                }

                if (stale == null) stale = new List<Boat>();
                stale.Add(kvp.Key);
                DestroyState(kvp.Value);
            }

            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    States.Remove(stale[i]);
                }
            }
        }

        /// <summary>
        /// This is called from outside the per-frame loop, for example by
        /// BoatFuelRouting.ClearForBoat, to drop a boat's smoke at once.
        /// </summary>
        internal static void ClearForBoat(Boat boat)
        {
            if (boat == null) return;

            if (!States.TryGetValue(boat, out VisualState state))
            {
                return;
            }

            DestroyState(state);
            States.Remove(boat);
        }

        private static void UpdateBoat(Boat boat)
        {
            if (boat == null) return;

            float health = BoatDamageRouting.GetHealth(boat);
            // For example, health 15 with a maximum of 100 gives 0.15, which is at or below 0.2,
            // so the boat smokes. Values outside 0–1 are clamped.
            float healthPercent = Mathf.Clamp01(health / BoatDamageRouting.MaximumHealth);
            bool sinking = BoatDamageRouting.IsSinking(boat);
            bool smokeEnabled = !MotorRouting.HasNoMotor(boat) && (sinking || healthPercent <= SmokeHealthPercent);

            // The state is created lazily, only once smoke is needed, so healthy boats never get
            // an entry.
            if (!States.TryGetValue(boat, out VisualState state) || state == null)
            {
                if (!smokeEnabled) return;
                state = new VisualState();
                States[boat] = state;
            }

            // Turning smoke off removes the entry, so the next time the boat qualifies it starts a
            // fresh build.
            if (!smokeEnabled)
            {
                DestroyState(state);
                States.Remove(boat);
                return;
            }

            List<Transform> anchors = ResolveMotorSmokeAnchors(boat);
            // The entry is kept with empty lists. When anchors reappear, the count mismatch at the
            // rebuild check forces a build.
            if (anchors.Count == 0)
            {
                DestroySmokeObjects(state);
                state.Anchors.Clear();
                state.MotorIndex = boat.MotorIndex;
                return;
            }

            // Anchors are compared in order, so the same transforms in a different order also
            // trigger a rebuild.
            bool rebuild = state.MotorIndex != boat.MotorIndex || state.Anchors.Count != anchors.Count;
            if (!rebuild)
            {
                for (int i = 0; i < anchors.Count; i++)
                {
                    if (state.Anchors[i] != anchors[i])
                    {
                        rebuild = true;
                        break;
                    }
                }
            }

            // Unity reports destroyed objects as null, so a smoke removed elsewhere also triggers
            // a full rebuild.
            if (rebuild || state.Smokes.Count != anchors.Count || state.Smokes.Exists(smoke => smoke == null))
            {
                DestroySmokeObjects(state);
                state.Anchors.Clear();
                for (int i = 0; i < anchors.Count; i++)
                {
                    Transform anchor = anchors[i];
                    // A skipped anchor adds neither list entry, so Anchors[i] and Smokes[i] stay
                    // paired because they are added together below.
                    if (anchor == null) continue;
                    // Names are numbered from 1 only when there is more than one anchor, for
                    // example "… Smoke 1" and "… Smoke 2".
                    GameObject smoke = CreateGameParticleClone(
                        boat,
                        _smokeTemplate,
                        anchors.Count > 1 ? string.Format("Syrolor Boat Damage Smoke {0}", i + 1) : "Syrolor Boat Damage Smoke");
                    // If no template is resolved yet, nothing is added. The Smokes count then
                    // stays short of the anchor count, so the next frame tries again.
                    if (smoke == null) continue;

                    state.Anchors.Add(anchor);
                    state.Smokes.Add(smoke);
                }

                state.MotorIndex = boat.MotorIndex;
            }

            int count = Mathf.Min(state.Smokes.Count, state.Anchors.Count);
            for (int i = 0; i < count; i++)
            {
                GameObject smoke = state.Smokes[i];
                Transform anchor = state.Anchors[i];
                if (smoke == null || anchor == null) continue;

                // Smoke is placed in world space rather than parented to the anchor, so it must be
                // repositioned every frame. Its identity world rotation keeps the particles
                // upright when the hull rolls.
                smoke.transform.position = anchor.position + boat.transform.up * SmokeHeightAboveMotor;
                smoke.transform.rotation = Quaternion.identity;
                // This restarts any particle system that has stopped or been deactivated since the
                // last frame.
                EnsurePlaying(smoke);
            }
        }

        /// <summary>
        /// Anchors are chosen in priority order: the named dual Super Big children, the named
        /// single Super Big child, and then the current motor object. For motor index 2 that object
        /// is expanded into its rotation targets; otherwise the motor object itself is used.
        /// </summary>
        private static List<Transform> ResolveMotorSmokeAnchors(Boat boat)
        {
            List<Transform> anchors = new List<Transform>();
            if (boat == null || MotorRouting.HasNoMotor(boat)) return anchors;

            if (MotorRouting.HasDualSuperBigMotors(boat))
            {
                Transform left = FindBoatChildByName(boat, "Syrolor Dual Super Big Motor Left");
                Transform right = FindBoatChildByName(boat, "Syrolor Dual Super Big Motor Right");
                if (left != null) anchors.Add(left);
                if (right != null) anchors.Add(right);
                // If neither named child exists, control falls through to the generic motor-object
                // path.
                if (anchors.Count > 0) return anchors;
            }
            else if (MotorRouting.HasSuperBigMotor(boat))
            {
                Transform superBigMotor = FindBoatChildByName(boat, "Syrolor Super Big Motor");
                if (superBigMotor != null)
                {
                    anchors.Add(superBigMotor);
                    return anchors;
                }
            }

            GameObject motorObject = MotorRouting.GetCurrentMotorObject(boat);
            // The indexed lookup is tried only for motor indices up to 2.
            if (motorObject == null && boat.MotorIndex <= 2)
            {
                motorObject = MotorRouting.GetMotorObject(boat, boat.MotorIndex);
            }

            if (motorObject == null) return anchors;

            // For motor index 2, each distinct non-null rotation target becomes its own anchor, so
            // each target gets its own smoke.
            if (boat.MotorIndex == 2)
            {
                BoatMotor motor = motorObject.GetComponent<BoatMotor>();
                if (motor == null)
                {
                    motor = motorObject.GetComponentInChildren<BoatMotor>(true);
                }

                Transform[] rotateTargets = motor == null ? null : MotorRotationTargetsField?.GetValue(motor) as Transform[];
                if (rotateTargets != null)
                {
                    for (int i = 0; i < rotateTargets.Length; i++)
                    {
                        Transform target = rotateTargets[i];
                        if (target != null && !anchors.Contains(target))
                        {
                            anchors.Add(target);
                        }
                    }
                }

                if (anchors.Count > 0) return anchors;
            }

            // This is the fallback when nothing more specific was found: a single anchor on the
            // motor object.
            anchors.Add(motorObject.transform);
            return anchors;
        }

        /// <summary>
        /// The search includes inactive children and returns the first exact, case-sensitive name
        /// match in hierarchy order, or null.
        /// </summary>
        private static Transform FindBoatChildByName(Boat boat, string exactName)
        {
            if (boat == null || string.IsNullOrEmpty(exactName)) return null;

            Transform[] transforms;
            try { transforms = boat.GetComponentsInChildren<Transform>(true); }
            catch { transforms = null; }
            if (transforms == null) return null;

            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate = transforms[i];
                if (candidate != null && string.Equals(candidate.name, exactName, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static void ResolveTemplates()
        {
            // This returns early only when a template is actually held; otherwise every call
            // rescans all loaded grills.
            if (_templatesResolved && _smokeTemplate != null) return;
            _templatesResolved = true;

            GrillBox[] grills;
            try { grills = Resources.FindObjectsOfTypeAll<GrillBox>(); }
            catch { grills = null; }
            if (grills == null) return;

            // If the named field does not exist, smokeField is null and
            // FindParticleSystemFromField returns null for every grill.
            FieldInfo smokeField = typeof(GrillBox).GetField("_smokeParticles", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < grills.Length; i++)
            {
                GrillBox grill = grills[i];
                if (grill == null) continue;

                if (_smokeTemplate == null)
                {
                    _smokeTemplate = FindParticleSystemFromField(smokeField, grill);
                }

                // The scan stops at the first grill that yields a particle system.
                if (_smokeTemplate != null) return;
            }
        }

        /// <summary>
        /// The field value may be a ParticleSystem, a GameObject, another Component, or a
        /// collection of these. The first particle system found, searching inactive children too,
        /// is returned.
        /// </summary>
        private static ParticleSystem FindParticleSystemFromField(FieldInfo field, object owner)
        {
            if (field == null || owner == null) return null;

            object value;
            try { value = field.GetValue(owner); }
            catch { return null; }
            if (value == null) return null;

            ParticleSystem direct = value as ParticleSystem;
            if (direct != null) return direct;

            GameObject go = value as GameObject;
            if (go != null)
            {
                return go.GetComponentInChildren<ParticleSystem>(true);
            }

            // This check comes after the ParticleSystem cast because a ParticleSystem is itself a
            // Component and should be returned directly.
            Component component = value as Component;
            if (component != null)
            {
                return component.GetComponentInChildren<ParticleSystem>(true);
            }

            if (value is System.Collections.IEnumerable enumerable)
            {
                foreach (object item in enumerable)
                {
                    ParticleSystem ps = item as ParticleSystem;
                    if (ps != null) return ps;

                    Component comp = item as Component;
                    if (comp != null)
                    {
                        ps = comp.GetComponentInChildren<ParticleSystem>(true);
                        if (ps != null) return ps;
                    }

                    GameObject itemGo = item as GameObject;
                    if (itemGo != null)
                    {
                        ps = itemGo.GetComponentInChildren<ParticleSystem>(true);
                        if (ps != null) return ps;
                    }
                }
            }

            return null;
        }

        private static GameObject CreateGameParticleClone(Boat boat, ParticleSystem template, string name)
        {
            if (boat == null || template == null || template.gameObject == null) return null;

            // Parenting under VisualBoat when it exists makes the smoke follow the rendered hull
            // and be destroyed with it.
            Transform parent = boat.VisualBoat != null ? boat.VisualBoat.transform : boat.transform;
            GameObject clone;
            try { clone = UnityEngine.Object.Instantiate(template.gameObject, parent, false); }
            catch { return null; }
            if (clone == null) return null;

            clone.name = name;
            // These local values are only a starting pose; UpdateBoat overwrites the world
            // position and rotation every frame.
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one * SmokeVisualScale;

            // Any audio copied from the grill prefab is stopped and disabled, so the smoke makes
            // no grill sound.
            AudioSource[] audios = clone.GetComponentsInChildren<AudioSource>(true);
            if (audios != null)
            {
                for (int i = 0; i < audios.Length; i++)
                {
                    if (audios[i] != null)
                    {
                        audios[i].Stop();
                        audios[i].enabled = false;
                    }
                }
            }

            // Every copied script is disabled so grill behaviour does not run on the clone.
            // ParticleSystem is not a MonoBehaviour, so the particles keep working.
            MonoBehaviour[] behaviours = clone.GetComponentsInChildren<MonoBehaviour>(true);
            if (behaviours != null)
            {
                for (int i = 0; i < behaviours.Length; i++)
                {
                    MonoBehaviour behaviour = behaviours[i];
                    if (behaviour == null) continue;
                    behaviour.enabled = false;
                }
            }

            clone.SetActive(true);
            EnsurePlaying(clone);
            return clone;
        }

        /// <summary>
        /// This activates any inactive particle objects under root and plays systems that are not
        /// playing. A failure on one system is ignored so the rest still start.
        /// </summary>
        private static void EnsurePlaying(GameObject root)
        {
            if (root == null) return;

            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            if (systems == null) return;

            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i];
                if (ps == null) continue;

                try
                {
                    if (!ps.gameObject.activeSelf)
                    {
                        ps.gameObject.SetActive(true);
                    }

                    if (!ps.isPlaying)
                    {
                        ps.Play(true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, but the list is cleared
        /// immediately so a rebuild can refill it this frame.
        /// </summary>
        private static void DestroySmokeObjects(VisualState state)
        {
            if (state == null) return;

            for (int i = 0; i < state.Smokes.Count; i++)
            {
                GameObject smoke = state.Smokes[i];
                if (smoke != null)
                {
                    UnityEngine.Object.Destroy(smoke);
                }
            }

            state.Smokes.Clear();
        }

        private static void DestroyState(VisualState state)
        {
            if (state == null) return;

            DestroySmokeObjects(state);
            state.Anchors.Clear();
        }

        /// <summary>
        /// This holds one boat's last build: Smokes[i] is the smoke placed above Anchors[i], and
        /// MotorIndex is the boat's motor index at that build.
        /// </summary>
        private sealed class VisualState
        {
            internal byte MotorIndex;
            internal readonly List<GameObject> Smokes = new List<GameObject>();
            internal readonly List<Transform> Anchors = new List<Transform>();
        }
    }
}
