/*
 * Holds one boat at a set throttle and heading after the driver lets go. Toggle and DisableForBoat
 * arm and disarm the static state. While it is armed, ProcessOutgoingInput replaces the driver's
 * forward input with the held throttle. When nobody drives and the server is running,
 * UpdatePersistentCruise pushes, steers and speed-limits the boat's rigidbody and plays its motor
 * audio. All state is static, so only one boat is under cruise at a time, and the chosen throttle
 * goes to a persistence callback each time it is stored.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using FishNet;
using FishNet.Object;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatCruiseRouting
    {
        private static Boat _boat;
        private static bool _enabled;
        private static float _heldThrottle;
        private static float _smoothedThrottle;
        // Speed command remembered between sessions.
        private static float _preferredThrottle = 1.0f;
        /// <summary>
        /// Last keyboard forward input seen while cruise was not holding this boat; it seeds the
        /// ramp when the local driver turns cruise on.
        /// </summary>
        private static float _lastRawThrottle;
        /// <summary>
        /// Supplied by ConfigurePersistence and null until then, so every invoke is
        /// null-conditional.
        /// </summary>
        private static Action<float> _persistThrottle;
        private static Vector3 _heldHeading;
        /// <summary>
        /// Starts far in the past so the 0.35 s steer grace window in ProcessOutgoingInput stays
        /// closed until real steering happens.
        /// </summary>
        private static float _lastManualSteerTime = -10f;

        /// <summary>
        /// Read through reflection to find the boat's current motor for audio; the value may be a
        /// GameObject or a Component.
        /// </summary>
        private static readonly FieldInfo CurrentMotorField = AccessTools.Field(typeof(Boat), "_curMotor");
        /// <summary>
        /// Holds only the sources this class started, so StopAutopilotMotorSound stops those and
        /// leaves sources it did not start alone.
        /// </summary>
        private static readonly HashSet<AudioSource> AutopilotStartedAudio = new();
        private static AudioSource[] _cachedAutopilotAudio = Array.Empty<AudioSource>();
        private static Boat _cachedAudioBoat;
        private static GameObject _cachedAudioMotorObject;
        private static float _nextAutopilotAudioRefresh;

        internal static void ConfigurePersistence(float savedThrottle, Action<float> persistThrottle)
        {
            // Snaps to 0.1 steps within 0..2: 1.23 becomes 1.2, 3 becomes 2.0 and -1 becomes 0.
            _preferredThrottle = Mathf.Round(Mathf.Clamp(savedThrottle, 0.0f, 2f) * 10f) * 0.1f;
            _persistThrottle = persistThrottle;
        }

        internal static bool EnabledFor(Boat boat)
        {
            return _enabled && boat != null && _boat == boat;
        }

        /// <summary>
        /// Unlike EnabledFor, this also returns null for a boat that has despawned or been
        /// deactivated, without changing any state.
        /// </summary>
        internal static Boat GetActiveBoat()
        {
            return _enabled
                && _boat != null
                && _boat.IsSpawned
                && _boat.gameObject != null
                && _boat.gameObject.activeInHierarchy
                    ? _boat
                    : null;
        }

        internal static void Toggle(Boat boat, ManualLogSource logger)
        {
            if (boat == null)
            {
                return;
            }

            if (_enabled && _boat == boat)
            {
                // Turning cruise off stores the current held throttle as the preference, so the
                // next Toggle resumes at that value.
                _preferredThrottle = Mathf.Round(Mathf.Clamp(_heldThrottle, 0.0f, 2f) * 10f) * 0.1f;
                _persistThrottle?.Invoke(_preferredThrottle);
                _enabled = false;
                _boat = null;
                StopAutopilotMotorSound();
                _heldThrottle = 0f;
                _smoothedThrottle = 0f;
                _heldHeading = Vector3.zero;
                _lastManualSteerTime = -10f;
                logger?.LogInfo("Cruise control disabled.");
            }
            else
            {
                float throttle = _preferredThrottle;
                _boat = boat;
                _heldThrottle = Mathf.Round(Mathf.Clamp(Mathf.Abs(throttle), 0.0f, 2f) * 10f) * 0.1f;
                _preferredThrottle = _heldThrottle;
                // When the local player drives, the ramp starts from the magnitude of the last raw
                // forward input, so speed does not first fall to zero; otherwise it ramps up from
                // 0.
                _smoothedThrottle = boat.Driver == Player.LocalPlayer ? Mathf.Clamp(Mathf.Abs(_lastRawThrottle), 0f, 2f) : 0f;
                _heldHeading = boat.transform.forward;
                _heldHeading.y = 0f;
                // A boat pointing straight up or down has no flat forward, so world forward is
                // used instead of normalizing a near-zero vector.
                if (_heldHeading.sqrMagnitude < 0.0001f)
                {
                    _heldHeading = Vector3.forward;
                }
                _heldHeading.Normalize();
                _lastManualSteerTime = -10f;
                _enabled = true;
                _persistThrottle?.Invoke(_preferredThrottle);
                logger?.LogInfo($"Cruise control enabled at {_heldThrottle:0.##} throttle.");
            }
        }

        internal static string GetStateText(Boat boat)
        {
            return EnabledFor(boat) ? "On" : "Off";
        }

        internal static void AdjustThrottle(Boat boat, float delta)
        {
            if (!_enabled || boat == null || _boat != boat)
            {
                return;
            }

            // Uses the same 0.1 grid: held 1.2 plus a delta of 0.1 gives 1.3, and 2.0 plus 0.1
            // stays at 2.0.
            _heldThrottle = Mathf.Round(Mathf.Clamp(_heldThrottle + delta, 0f, 2f) * 10f) * 0.1f;
            _preferredThrottle = _heldThrottle;
            _persistThrottle?.Invoke(_preferredThrottle);
        }

        internal static string GetThrottleText(Boat boat)
        {
            return EnabledFor(boat)
                ? Mathf.Clamp(_heldThrottle, 0f, 2f).ToString("0.0")
                : "0.0";
        }

        internal static float GetThrottle(Boat boat)
        {
            return EnabledFor(boat)
                ? Mathf.Clamp(_heldThrottle, 0f, 2f)
                : 0f;
        }

        internal static void AdjustAutopilotHeading(Boat boat, float degrees)
        {
            // Heading nudges apply only while nobody drives; with a driver, the heading is taken
            // from the boat itself in ProcessOutgoingInput and UpdatePersistentCruise.
            if (!_enabled || boat == null || _boat != boat || _boat.Driver != null || Mathf.Approximately(degrees, 0f))
            {
                return;
            }

            // Falls back first to the boat's flat forward and then to world forward, so the
            // rotation always starts from a unit vector on the horizontal plane.
            Vector3 current = _heldHeading;
            current.y = 0f;
            if (current.sqrMagnitude < 0.0001f)
            {
                current = _boat.transform.forward;
            }

            current.y = 0f;
            if (current.sqrMagnitude < 0.0001f)
            {
                current = Vector3.forward;
            }

            current.Normalize();
            // Rotates around world up; in Unity's left-handed frame, 90 degrees turns (0,0,1) into
            // (1,0,0).
            _heldHeading = Quaternion.AngleAxis(degrees, Vector3.up) * current;
            _heldHeading.y = 0f;
            _heldHeading.Normalize();
        }

        /// <summary>
        /// Unlike turning off through Toggle, this does not persist the throttle or reset the steer
        /// timer.
        /// </summary>
        internal static void DisableForBoat(Boat boat)
        {
            if (!_enabled || boat == null || _boat != boat)
            {
                return;
            }

            StopAutopilotMotorSound();
            _enabled = false;
            _boat = null;
            _heldThrottle = 0f;
            _smoothedThrottle = 0f;
            _heldHeading = Vector3.zero;
        }

        /// <summary>
        /// Works on the boat input being sent: while this boat is under cruise it overwrites the
        /// forward axis and leaves steering untouched; otherwise it only records the raw forward
        /// value.
        /// </summary>
        internal static void ProcessOutgoingInput(Boat boat, ref half horizontal, ref half vertical)
        {
            float keyboardRawThrottle = Mathf.Clamp((float)vertical, -1f, 1f);
            if (!_enabled)
            {
                _lastRawThrottle = keyboardRawThrottle;
                return;
            }

            if (boat == null)
            {
                return;
            }

            if (boat != _boat)
            {
                _lastRawThrottle = keyboardRawThrottle;
                return;
            }

            // A 0.05 dead zone ignores stick noise; real steering restarts the grace timer.
            float steer = Mathf.Clamp((float)horizontal, -1f, 1f);
            if (Mathf.Abs(steer) > 0.05f)
            {
                _lastManualSteerTime = Time.unscaledTime;
            }

            // During steering and for 0.35 s after it, the held heading follows the boat, so when
            // the driver lets go the autopilot keeps the new direction instead of turning back.
            if (Mathf.Abs(steer) > 0.05f || Time.unscaledTime - _lastManualSteerTime <= 0.35f)
            {
                Vector3 flat = boat.transform.forward;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.0001f)
                {
                    flat.Normalize();
                    _heldHeading = flat;
                }
            }

            // The outgoing input carries the held throttle value.
            vertical = (half)_heldThrottle;
        }

        /// <summary>
        /// Disarms itself if the boat despawns or goes inactive. With a driver aboard, it only
        /// keeps the ramp and heading in step with the boat. The physics part runs only with no
        /// driver, on a running server, and on a non-kinematic rigidbody.
        /// </summary>
        internal static void UpdatePersistentCruise()
        {
            if (!_enabled || _boat == null)
            {
                return;
            }

            if (!_boat.IsSpawned || _boat.gameObject == null || !_boat.gameObject.activeInHierarchy)
            {
                StopAutopilotMotorSound();
                _enabled = false;
                _boat = null;
                _heldThrottle = 0f;
                _smoothedThrottle = 0f;
                _heldHeading = Vector3.zero;
                return;
            }

            if (_boat.Driver != null)
            {
                StopAutopilotMotorSound();
                if (_boat.Driver == Player.LocalPlayer)
                {
                    // unscaledDeltaTime / 1.5 * 2 is the same 1.333 per second as rampRate below,
                    // so going from 0 to 2 takes 1.5 s either way.
                    _smoothedThrottle = Mathf.MoveTowards(_smoothedThrottle, _heldThrottle, Time.unscaledDeltaTime / 1.5f * 2f);
                    Vector3 driverHeading = _boat.transform.forward;
                    driverHeading.y = 0f;
                    if (driverHeading.sqrMagnitude > 0.0001f)
                    {
                        driverHeading.Normalize();
                        _heldHeading = driverHeading;
                    }
                }

                return;
            }

            if (!InstanceFinder.IsServerStarted)
            {
                return;
            }

            Rigidbody rb = _boat.HiddenPhysicsRig;
            if (rb == null)
            {
                rb = _boat.GetComponentInChildren<Rigidbody>();
            }
            // A kinematic body is skipped, since forces and velocity limits would not drive it.
            if (rb == null || rb.isKinematic)
            {
                return;
            }

            float rampRate = 1.3333334f;
            _smoothedThrottle = Mathf.MoveTowards(
                _smoothedThrottle,
                _heldThrottle,
                rampRate * Time.unscaledDeltaTime);
            float effectiveThrottle = _smoothedThrottle;
            // With no motor or no fuel the push is zero, and the ramp restarts from 0 once fuel or
            // a motor is back.
            if (MotorRouting.HasNoMotor(_boat) || !BoatFuelRouting.HasFuel(_boat))
            {
                effectiveThrottle = 0f;
                _smoothedThrottle = 0f;
            }

            // The checks run in order, so a boat that reports the super big motor gets 1.5 even if
            // the dual check would also pass.
            float motorMultiplier = 1f;
            if (MotorRouting.HasSuperBigMotor(_boat))
            {
                motorMultiplier = 1.5f;
            }
            else if (MotorRouting.HasDualSuperBigMotors(_boat))
            {
                motorMultiplier = 2f;
            }

            // Fuel use is reported as throttle times the motor multiplier: throttle 1.2 with dual
            // motors reports 2.4.
            BoatFuelRouting.RecordThrottle(_boat, Mathf.Abs(effectiveThrottle) * motorMultiplier);
            UpdateAutopilotMotorSound(_boat, effectiveThrottle);

            Vector3 target = _heldHeading;
            target.y = 0f;
            if (target.sqrMagnitude < 0.0001f)
            {
                target = _boat.transform.forward;
            }
            target.Normalize();

            Vector3 boatForward = rb.transform.forward;
            boatForward.y = 0f;
            if (boatForward.sqrMagnitude < 0.0001f)
            {
                boatForward = target;
            }
            boatForward.Normalize();

            // Proportional steering: 10 degrees off target gives a steer of 0.5, and 20 degrees or
            // more gives full ±1; the torque is steer times 2.5 about world up.
            float heading = Vector3.SignedAngle(boatForward, target, Vector3.up);
            float steer = Mathf.Clamp(heading / 20f, -1f, 1f);
            if (effectiveThrottle < 0f)
            {
                steer = -steer;
            }

            // Acceleration mode ignores mass: throttle 1.2 with a multiplier of 1 gives 6.6
            // units/s² along the boat's forward.
            float pushAcceleration = 5.5f * motorMultiplier * Mathf.Abs(effectiveThrottle);
            if (!Mathf.Approximately(effectiveThrottle, 0f))
            {
                Vector3 direction = effectiveThrottle > 0f
                    ? rb.transform.forward
                    : -rb.transform.forward;
                rb.AddForce(direction * pushAcceleration, ForceMode.Acceleration);
            }
            rb.AddTorque(Vector3.up * steer * 2.5f, ForceMode.Acceleration);

            // The cap never drops below 12 times the multiplier: throttle 0.5 with one motor caps
            // at 12, and throttle 2 with dual motors caps at 48.
            float speedCap = 12f
                * motorMultiplier
                * Mathf.Max(1f, Mathf.Clamp(Mathf.Abs(effectiveThrottle), 0f, 2f));

            // Only horizontal speed is limited; the vertical velocity is written back unchanged.
            Vector3 planarVelocity = rb.linearVelocity;
            planarVelocity.y = 0f;
            if (planarVelocity.magnitude > speedCap)
            {
                Vector3 limited = planarVelocity.normalized * speedCap;
                rb.linearVelocity = new Vector3(limited.x, rb.linearVelocity.y, limited.z);
            }

            // Ensures the body is awake after its velocity may have been set directly.
            rb.WakeUp();
        }

        /// <summary>
        /// Refreshes the motor's audio-source cache at most once a second, unless the boat or motor
        /// object changed. It then keeps those sources looping, with pitch following the throttle.
        /// </summary>
        private static void UpdateAutopilotMotorSound(Boat boat, float throttle)
        {
            if (boat == null || MotorRouting.HasNoMotor(boat) || Mathf.Abs(throttle) < 0.01f)
            {
                StopAutopilotMotorSound();
                return;
            }

            if (_cachedAudioBoat != boat
                || _cachedAudioMotorObject == null
                || Time.unscaledTime >= _nextAutopilotAudioRefresh)
            {
                _nextAutopilotAudioRefresh = Time.unscaledTime + 1.0f;
                object selectedMotor = CurrentMotorField?.GetValue(boat);
                GameObject motorObject = selectedMotor as GameObject;
                Component motorComponent = selectedMotor as Component;
                if (motorObject == null && motorComponent != null)
                {
                    motorObject = motorComponent.gameObject;
                }

                if (_cachedAudioBoat != boat || _cachedAudioMotorObject != motorObject)
                {
                    _cachedAudioBoat = boat;
                    _cachedAudioMotorObject = motorObject;
                    // The true argument also collects sources on inactive children.
                    _cachedAutopilotAudio = motorObject == null
                        ? Array.Empty<AudioSource>()
                        : motorObject.GetComponentsInChildren<AudioSource>(true);
                }
            }

            AudioSource[] audio = _cachedAutopilotAudio;
            if (audio == null || audio.Length == 0)
            {
                return;
            }

            // Throttle 0..2 maps to 0..1, so throttle 1 gives a pitch of 1.025 and throttle 2
            // gives 1.2.
            float amount = Mathf.Clamp01(Mathf.Abs(throttle) / 2.0f);
            for (int i = 0; i < audio.Length; i++)
            {
                AudioSource source = audio[i];
                if (source == null || source.clip == null)
                {
                    continue;
                }

                // Disabled sources are switched on, but sources under inactive objects are skipped
                // because they cannot play.
                if (!source.enabled)
                {
                    source.enabled = true;
                }

                if (!source.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!source.isPlaying)
                {
                    source.loop = true;
                    source.Play();
                    AutopilotStartedAudio.Add(source);
                }

                source.pitch = Mathf.Lerp(0.85f, 1.20f, amount);
                // A source left near silent is brought back to full volume.
                if (source.volume <= 0.01f)
                {
                    source.volume = 1f;
                }
            }
        }

        private static void StopAutopilotMotorSound()
        {
            if (AutopilotStartedAudio.Count == 0)
            {
                return;
            }

            // The set is copied and cleared, and the cache is reset, before stopping, so the next
            // update rebuilds everything from the motor.
            AudioSource[] sources = new AudioSource[AutopilotStartedAudio.Count];
            AutopilotStartedAudio.CopyTo(sources);
            AutopilotStartedAudio.Clear();
            _cachedAudioBoat = null;
            _cachedAudioMotorObject = null;
            _cachedAutopilotAudio = Array.Empty<AudioSource>();
            _nextAutopilotAudioRefresh = 0f;
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource source = sources[i];
                if (source == null)
                {
                    continue;
                }

                // An exception from Stop on one source is discarded so the remaining sources are
                // still stopped.
                try
                {
                    source.Stop();
                }
                catch
                {
                }
            }
        }

        private static float ReadKeyboardThrottle()
        {
            bool forward = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow);
            bool backward = Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow);
            if (forward == backward)
            {
                return 0f;
            }

            return forward ? 1f : -1f;
        }
    }
}
