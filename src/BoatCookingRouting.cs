/*
 * Tracks a per-boat heat level ("cookness") and tints boat materials to match, and plays hit
 * feedback (a hit marker and a sound) at a hit point. Update runs only on a started server: it
 * rescans lava and grill components once a second, then for each spawned, active boat finds the
 * nearest heat source in range and, at most every half second, routes to CookFromLava or
 * CookFromGrill. Both raise cookness up to 1.5, then switch to a cooling phase that lowers it
 * toward 0.1, and both call BoatDamageRouting.ApplyHeatDamage. A boat in water snaps back to 1.
 * The shared static dictionaries hold per-boat state and cached original material colours; boats
 * no longer found are pruned.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using System.Reflection;
using System.Globalization;
using Object = UnityEngine.Object;
using FishNet;

namespace Syrolor.Boats
{
	internal static class BoatCookingRouting
	{
		/// <summary>
		/// Per-boat heat record. Cookness starts at 1 (untouched) and stays within 0.1 to 1.5; the
		/// two time fields hold Time.unscaledTime deadlines for the next cook step and the next
		/// unforced visual refresh.
		/// </summary>
		private sealed class CookState
		{
			internal float Cookness = 1f;
			/// <summary>
			/// Once cookness reaches the 1.5 cap this is set, and later heat lowers cookness
			/// instead of raising it until the boat is reset or enters water.
			/// </summary>
			internal bool CoolingDownFromBurn;
			internal float NextCookAt;
			internal float NextVisualAt;
		}

		/// <summary>
		/// Colours a material had before the first tint, so each tint is computed from these values
		/// rather than compounding on earlier tints.
		/// </summary>
		private sealed class OriginalMaterialVisual
		{
			internal bool HasColor;
			internal Color Color;
			internal bool HasBaseColor;
			internal Color BaseColor;
		}

		/// <summary>
		/// Keyed by boat; entries are created lazily by GetOrCreateState and removed in Update once
		/// their boat is no longer live.
		/// </summary>
		private static readonly Dictionary<Boat, CookState> States = new Dictionary<Boat, CookState>();
		/// <summary>
		/// Rebuilt by RefreshHeatSources at most once per second and cleared whenever the server is
		/// not started.
		/// </summary>
		private static readonly List<Component> HeatSources = new List<Component>();
		/// <summary>
		/// Private flag read through reflection; if the field is absent, IsBoatInWater returns
		/// false and boats are never reset by water.
		/// </summary>
		private static readonly FieldInfo BoatIsInWaterField = typeof(Boat).GetField("_isInWater", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
		/// <summary>
		/// Exact, case-sensitive names; IsCookRenderer also matches by substring, so this set only
		/// adds names that the substring test would miss.
		/// </summary>
		private static readonly HashSet<string> CookRendererNames = new HashSet<string>(StringComparer.Ordinal)
		{
			"Plank",
			"Boat",
			"Boat.001",
			"Boat2",
			"Motor",
			"Motor.001",
			"Motor2",
			"Motor3",
			"Engine",
			"Engine.001",
			"Propeller",
			"Propeller.001",
			"Propeller2"
		};
		/// <summary>
		/// One entry per material instance, filled the first time that material is tinted.
		/// </summary>
		private static readonly Dictionary<Material, OriginalMaterialVisual> OriginalMaterialVisuals = new Dictionary<Material, OriginalMaterialVisual>();
		/// <summary>
		/// The grill's own per-tick amount; CookFromGrill uses it as the cookness step.
		/// </summary>
		private static readonly FieldInfo GrillCookPerTickField = typeof(GrillBox).GetField("_cookPerTick", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
		/// <summary>
		/// Resolved by name from the game assembly on refresh and cached once found; a null type
		/// just adds no sources.
		/// </summary>
		private static Type _mainLavaType;
		private static Type _extraLavaType;
		private static Type _grillBoxType;
		/// <summary>
		/// Unscaled time after which the next rescan of heat sources is due.
		/// </summary>
		private static float _nextSourceRefresh;
		private const float LavaRange = 4.5f;
		private const float GrillRange = 3.25f;
		private const float CookTickInterval = 0.5f;
		private const float CookPerLavaTick = 0.09f;
		private const float CookPerGrillTick = 0.05f;

		/// <summary>
		/// Steps a boat's cookness by the grill's _cookPerTick value. When the field is missing,
		/// unreadable, not a float, or zero or less, nothing happens and no heat damage is applied.
		/// </summary>
		internal static void CookFromGrill(Boat boat, GrillBox grill, Vector3 hitPoint)
		{
			if (boat == null || grill == null || BoatDamageRouting.IsSinking(boat))
			{
				return;
			}

			float amount = 0f;
			if (GrillCookPerTickField != null)
			{
				try
				{
					object value = GrillCookPerTickField.GetValue(grill);
					if (value is float)
					{
						amount = (float)value;
					}
				}
				catch
				{
				}
			}
			if (amount <= 0f)
			{
				return;
			}

			AddCookness(boat, amount, hitPoint);
		}

		/// <summary>
		/// Fixed 0.15 step per lava tick. Starting from 1, ticks give about 1.15, 1.30, 1.45, then
		/// 1.60 capped to 1.5, which starts cooling; later ticks go 1.35, 1.20 and so on down to
		/// the 0.1 floor.
		/// </summary>
		internal static void CookFromLava(Boat boat, Vector3 hitPoint)
		{
			if (boat == null || BoatDamageRouting.IsSinking(boat))
			{
				return;
			}

			CookState state = GetOrCreateState(boat);
			if (state == null)
			{
				return;
			}

			if (!state.CoolingDownFromBurn)
			{
				state.Cookness += 0.15f;
				if (state.Cookness >= 1.5f)
				{
					state.Cookness = 1.5f;
					state.CoolingDownFromBurn = true;
				}
			}
			else
			{
				state.Cookness = Mathf.Max(0.1f, state.Cookness - 0.15f);
			}

			// Forced so the tint updates on every cook step, skipping the 0.2 s throttle.
			ApplyCooknessVisual(boat, state, true);
			BoatDamageRouting.ApplyHeatDamage(boat, 1f, hitPoint);
		}

		/// <summary>
		/// Same rise-then-fall rule as CookFromLava, but with a caller-given step; a step of zero
		/// or less does nothing.
		/// </summary>
		private static void AddCookness(Boat boat, float amount, Vector3 hitPoint)
		{
			if (boat == null || amount <= 0f)
			{
				return;
			}

			CookState state = GetOrCreateState(boat);
			if (state == null)
			{
				return;
			}

			if (!state.CoolingDownFromBurn)
			{
				state.Cookness += amount;
				if (state.Cookness >= 1.5f)
				{
					state.Cookness = 1.5f;
					state.CoolingDownFromBurn = true;
				}
			}
			else
			{
				state.Cookness -= amount;
				if (state.Cookness <= 0.1f)
				{
					state.Cookness = 0.1f;
				}
			}

			ApplyCooknessVisual(boat, state, true);

			BoatDamageRouting.ApplyHeatDamage(boat, 1f, hitPoint);
		}

		private static CookState GetOrCreateState(Boat boat)
		{
			if (boat == null)
			{
				return null;
			}

			CookState state;
			if (!States.TryGetValue(boat, out state) || state == null)
			{
				state = new CookState();
				States[boat] = state;
			}

			return state;
		}

		/// <summary>
		/// Per-frame driver. On clients the source list is emptied and no boat is processed, so
		/// cooking is server-side only.
		/// </summary>
		internal static void Update()
		{
			if (!InstanceFinder.IsServerStarted)
			{
				HeatSources.Clear();
				return;
			}

			if (Time.unscaledTime >= _nextSourceRefresh)
			{
				_nextSourceRefresh = Time.unscaledTime + 1f;
				RefreshHeatSources();
			}

			// Scans the scene each call; only spawned boats whose GameObject is active in the
			// hierarchy are cooked and counted as live.
			Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
			if (boats == null)
			{
				return;
			}

			HashSet<Boat> liveBoats = new HashSet<Boat>();
			for (int i = 0; i < boats.Length; i++)
			{
				Boat boat = boats[i];
				if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy)
				{
					continue;
				}

				liveBoats.Add(boat);
				UpdateBoat(boat);
			}

			// Prunes only when there are more states than live boats; then every key that is
			// destroyed or was not seen this pass is removed. Removal happens after the
			// enumeration so the dictionary is not changed while it is being iterated.
			if (States.Count > liveBoats.Count)
			{
				List<Boat> stale = new List<Boat>();
				foreach (KeyValuePair<Boat, CookState> pair in States)
				{
					if (pair.Key == null || !liveBoats.Contains(pair.Key))
					{
						stale.Add(pair.Key);
					}
				}
				for (int i = 0; i < stale.Count; i++)
				{
					States.Remove(stale[i]);
				}
			}
		}

		/// <summary>
		/// Returns 0 for a boat with no state, which SetSavedCookness treats as "never cooked" and
		/// turns into 1.
		/// </summary>
		internal static float GetCookness(Boat boat)
		{
			if (boat == null)
			{
				return 0f;
			}

			CookState state;
			if (!States.TryGetValue(boat, out state) || state == null)
			{
				return 0f;
			}

			return Mathf.Clamp(state.Cookness, 0.1f, 1.5f);
		}

		/// <summary>
		/// Restores a stored value. A value of 0.001 or less becomes 1, the rest are clamped to 0.1
		/// to 1.5, and anything below 1 is marked as cooling, since a value under 1 is only reached
		/// after the cap. Example: 0.6 gives cooling, so further heat keeps lowering it.
		/// </summary>
		internal static void SetSavedCookness(Boat boat, float cookness)
		{
			if (boat == null)
			{
				return;
			}

			CookState state;
			if (!States.TryGetValue(boat, out state) || state == null)
			{
				state = new CookState();
				States[boat] = state;
			}

			if (cookness <= 0.001f)
			{
				cookness = 1f;
			}
			state.Cookness = Mathf.Clamp(cookness, 0.1f, 1.5f);
			state.CoolingDownFromBurn = state.Cookness < 1f;
			ApplyCooknessVisual(boat, state, true);
		}

		internal static void ResetCookness(Boat boat)
		{
			if (boat == null)
			{
				return;
			}

			CookState state;
			if (!States.TryGetValue(boat, out state) || state == null)
			{
				state = new CookState();
				States[boat] = state;
			}

			// Already fresh: only reapply the visual so the materials match the state.
			if (Mathf.Abs(state.Cookness - 1f) <= 0.001f && !state.CoolingDownFromBurn)
			{
				ApplyCooknessVisual(boat, state, true);
				return;
			}

			state.Cookness = 1f;
			state.CoolingDownFromBurn = false;
			state.NextCookAt = 0f;
			ApplyCooknessVisual(boat, state, true);
		}

		/// <summary>
		/// Type lookups are retried on every refresh until found, since each lookup passes false
		/// and returns null instead of throwing.
		/// </summary>
		private static void RefreshHeatSources()
		{
			HeatSources.Clear();
			if (_mainLavaType == null)
			{
				_mainLavaType = typeof(Creature).Assembly.GetType("MainLava", false);
			}
			if (_extraLavaType == null)
			{
				_extraLavaType = typeof(Creature).Assembly.GetType("ExtraLava", false);
			}
			if (_grillBoxType == null)
			{
				_grillBoxType = typeof(Creature).Assembly.GetType("GrillBox", false);
			}

			AddHeatSourcesOfType(_mainLavaType);
			AddHeatSourcesOfType(_extraLavaType);
			AddHeatSourcesOfType(_grillBoxType);
		}

		/// <summary>
		/// Resources.FindObjectsOfTypeAll also returns assets and inactive objects, so only
		/// components in a valid scene that are active in the hierarchy are kept.
		/// </summary>
		private static void AddHeatSourcesOfType(Type type)
		{
			if (type == null || !typeof(Component).IsAssignableFrom(type))
			{
				return;
			}

			Object[] objects;
			try
			{
				objects = Resources.FindObjectsOfTypeAll(type);
			}
			catch
			{
				objects = null;
			}
			if (objects == null)
			{
				return;
			}

			for (int i = 0; i < objects.Length; i++)
			{
				Component component = objects[i] as Component;
				if (component == null || component.gameObject == null || !component.gameObject.scene.IsValid() || !component.gameObject.activeInHierarchy)
				{
					continue;
				}

				HeatSources.Add(component);
			}
		}

		/// <summary>
		/// Water takes priority: a boat in water is set back to 1 and never cooked, and the visual
		/// is reapplied only if something changed.
		/// </summary>
		private static void UpdateBoat(Boat boat)
		{
			if (boat == null)
			{
				return;
			}

			CookState state = GetOrCreateState(boat);
			if (state == null)
			{
				return;
			}

			if (IsBoatInWater(boat))
			{
				if (Mathf.Abs(state.Cookness - 1f) > 0.001f || state.CoolingDownFromBurn)
				{
					state.Cookness = 1f;
					state.CoolingDownFromBurn = false;
					state.NextCookAt = 0f;
					ApplyCooknessVisual(boat, state, true);
				}
				return;
			}

			Vector3 boatPoint = GetBoatHeatPoint(boat);
			Component bestSource = null;
			float bestDistance = float.MaxValue;
			bool bestIsLava = false;
			// Picks the nearest source within its own range (lava 4.5, grill 3.25). Example: lava
			// at 4.0 and a grill at 2.0 gives the grill; lava at 4.0 alone gives lava. On equal
			// distances the first one listed wins, because ties are skipped.
			for (int i = 0; i < HeatSources.Count; i++)
			{
				Component source = HeatSources[i];
				if (source == null || source.gameObject == null || !source.gameObject.activeInHierarchy)
				{
					continue;
				}

				bool isLava = (_mainLavaType != null && _mainLavaType.IsInstanceOfType(source)) ||
					(_extraLavaType != null && _extraLavaType.IsInstanceOfType(source));
				float range = isLava ? LavaRange : GrillRange;
				Vector3 sourcePoint = GetSourceHeatPoint(source, boatPoint);
				float distance = Vector3.Distance(boatPoint, sourcePoint);
				if (distance > range || distance >= bestDistance)
				{
					continue;
				}

				bestDistance = distance;
				bestSource = source;
				bestIsLava = isLava;
			}

			// Without a source the cookness is left as is; only the throttled visual refresh runs.
			if (bestSource == null)
			{
				ApplyCooknessVisual(boat, state, false);
				return;
			}

			// Per-boat throttle: at most one cook step per 0.5 s of unscaled time.
			if (Time.unscaledTime < state.NextCookAt)
			{
				ApplyCooknessVisual(boat, state, false);
				return;
			}
			state.NextCookAt = Time.unscaledTime + CookTickInterval;

			Vector3 sourceHeatPoint = GetSourceHeatPoint(bestSource, boatPoint);
			if (bestIsLava)
			{
				CookFromLava(boat, sourceHeatPoint);
				return;
			}

			// A source that is not lava and does not cast to GrillBox is picked but does no
			// cooking.
			GrillBox grill = bestSource as GrillBox;
			if (grill != null)
			{
				CookFromGrill(boat, grill, sourceHeatPoint);
			}
		}

		private static bool IsBoatInWater(Boat boat)
		{
			if (boat == null || BoatIsInWaterField == null)
			{
				return false;
			}

			try
			{
				object value = BoatIsInWaterField.GetValue(boat);
				if (value is bool)
				{
					bool isInWater = (bool)value;
					return isInWater;
				}
			}
			catch
			{
			}

			return false;
		}

		/// <summary>
		/// Heat reference point: the hidden rigidbody's world centre of mass if present, else the
		/// centre of the union of all child renderer bounds (inactive ones included), else the
		/// boat's own position.
		/// </summary>
		private static Vector3 GetBoatHeatPoint(Boat boat)
		{
			if (boat == null)
			{
				return Vector3.zero;
			}

			Rigidbody rig = boat.HiddenPhysicsRig;
			if (rig != null)
			{
				return rig.worldCenterOfMass;
			}

			Renderer[] renderers;
			try
			{
				renderers = boat.GetComponentsInChildren<Renderer>(true);
			}
			catch
			{
				renderers = null;
			}
			if (renderers != null && renderers.Length > 0)
			{
				Bounds bounds = default(Bounds);
				bool hasBounds = false;
				for (int i = 0; i < renderers.Length; i++)
				{
					Renderer renderer = renderers[i];
					if (renderer == null)
					{
						continue;
					}
					if (!hasBounds)
					{
						bounds = renderer.bounds;
						hasBounds = true;
					}
					else
					{
						bounds.Encapsulate(renderer.bounds);
					}
				}
				if (hasBounds)
				{
					return bounds.center;
				}
			}

			return boat.transform.position;
		}

		/// <summary>
		/// Collects child renderers, inactive ones included, whose own object or a near ancestor
		/// passes IsCookRenderer; returns an empty array rather than null.
		/// </summary>
		private static Renderer[] GetCookRenderers(Boat boat)
		{
			if (boat == null)
			{
				return Array.Empty<Renderer>();
			}

			Renderer[] allRenderers;
			try
			{
				allRenderers = boat.GetComponentsInChildren<Renderer>(true);
			}
			catch
			{
				allRenderers = null;
			}
			if (allRenderers == null || allRenderers.Length == 0)
			{
				return Array.Empty<Renderer>();
			}

			List<Renderer> result = new List<Renderer>();
			for (int i = 0; i < allRenderers.Length; i++)
			{
				Renderer renderer = allRenderers[i];
				if (renderer == null || renderer.gameObject == null)
				{
					continue;
				}
				if (!IsCookRenderer(renderer.transform))
				{
					continue;
				}
				result.Add(renderer);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Checks the object and up to four ancestors (five levels in all). Example: a "Blade"
		/// renderer under "Propeller.001" matches through its parent, and "OldMotorMount" matches
		/// through the case-insensitive "motor" substring.
		/// </summary>
		private static bool IsCookRenderer(Transform transform)
		{
			if (transform == null)
			{
				return false;
			}
			Transform current = transform;
			for (int depth = 0; current != null && depth < 5; depth++)
			{
				string name = current.gameObject == null ? string.Empty : current.gameObject.name;
				if (CookRendererNames.Contains(name))
				{
					return true;
				}
				string lowerName = name.ToLowerInvariant();
				if (lowerName.Contains("motor") || lowerName.Contains("engine") || lowerName.Contains("propeller"))
				{
					return true;
				}
				current = current.parent;
			}
			return false;
		}

		/// <summary>
		/// Nearest point on the source to the boat: starts from the source's position and replaces
		/// it with the closest point on any enabled collider's bounds if that is nearer. A boat
		/// point inside a bounds box gives distance 0.
		/// </summary>
		private static Vector3 GetSourceHeatPoint(Component source, Vector3 boatPoint)
		{
			if (source == null)
			{
				return boatPoint;
			}

			Collider[] colliders;
			try
			{
				colliders = source.GetComponentsInChildren<Collider>(true);
			}
			catch
			{
				colliders = null;
			}
			Vector3 best = source.transform.position;
			float bestDistance = Vector3.Distance(boatPoint, best);
			if (colliders != null)
			{
				for (int i = 0; i < colliders.Length; i++)
				{
					Collider collider = colliders[i];
					if (collider == null || !collider.enabled)
					{
						continue;
					}

					Vector3 point = collider.bounds.ClosestPoint(boatPoint);
					float distance = Vector3.Distance(boatPoint, point);
					if (distance < bestDistance)
					{
						bestDistance = distance;
						best = point;
					}
				}
			}
			return best;
		}

		/// <summary>
		/// Unforced calls are throttled to once per 0.2 s per boat; forced calls always run and
		/// also push the next unforced refresh back.
		/// </summary>
		private static void ApplyCooknessVisual(Boat boat, CookState state, bool force)
		{
			if (boat == null || state == null)
			{
				return;
			}

			if (!force && Time.unscaledTime < state.NextVisualAt)
			{
				return;
			}
			state.NextVisualAt = Time.unscaledTime + 0.2f;

			Renderer[] renderers;
			try
			{
				renderers = GetCookRenderers(boat);
			}
			catch
			{
				renderers = null;
			}
			if (renderers == null || renderers.Length == 0)
			{
				return;
			}

			int cooknessId = Shader.PropertyToID("_Cookness");
			int colorId = Shader.PropertyToID("_Color");
			int baseColorId = Shader.PropertyToID("_BaseColor");
			for (int i = 0; i < renderers.Length; i++)
			{
				Renderer renderer = renderers[i];
				if (renderer == null)
				{
					continue;
				}

				Material[] materials;
				try
				{
					// Renderer.materials returns this renderer's own material instances, so
					// tinting does not change shared material assets.
					materials = renderer.materials;
				}
				catch
				{
					materials = null;
				}
				if (materials == null)
				{
					continue;
				}

				bool applyTintFallback = true;
				for (int m = 0; m < materials.Length; m++)
				{
					Material material = materials[m];
					if (material == null)
					{
						continue;
					}

					// Shaders with a _Cookness property get the raw value. Materials whose name
					// contains both "Syrolor" and "Cooked" are held at 1.5 whatever the state.
					bool hasCookness = material.HasProperty(cooknessId);
					if (hasCookness)
					{
						bool alreadyCooked = !string.IsNullOrEmpty(material.name) &&
							material.name.IndexOf("Syrolor", StringComparison.OrdinalIgnoreCase) >= 0 &&
							material.name.IndexOf("Cooked", StringComparison.OrdinalIgnoreCase) >= 0;
						material.SetFloat(cooknessId, alreadyCooked ? 1.5f : state.Cookness);
					}

					if (hasCookness || !applyTintFallback)
					{
						continue;
					}

					OriginalMaterialVisual original;
					if (!OriginalMaterialVisuals.TryGetValue(material, out original) || original == null)
					{
						original = new OriginalMaterialVisual();
						if (material.HasProperty(colorId))
						{
							original.HasColor = true;
							original.Color = material.GetColor(colorId);
						}
						if (material.HasProperty(baseColorId))
						{
							original.HasBaseColor = true;
							original.BaseColor = material.GetColor(baseColorId);
						}
						OriginalMaterialVisuals[material] = original;
					}

					// Tint weights. At 1.5, bandStrength 1 and finalBand 1 give the burnt colour
					// at weight 0.97. At 1.2, bandStrength is 0.4 and finalBand 0, giving the
					// normal band at weight 0.328. At 0.55, both are 0.5, giving a half-way band
					// colour at weight 0.69. At 1 the weight is 0, so the original colour is kept.
					float bandStrength;
					if (state.Cookness >= 1f)
					{
						bandStrength = Mathf.Clamp01((state.Cookness - 1f) / 0.5f);
					}
					else
					{
						bandStrength = Mathf.Clamp01((1f - state.Cookness) / 0.9f);
					}
					Color normalBand = new Color(0.20f, 0.075f, 0.020f, 1f);
					Color burntBand = new Color(0.015f, 0.009f, 0.006f, 1f);
					float finalBand = state.Cookness < 1f
						? Mathf.Clamp01((1f - state.Cookness) / 0.9f)
						: Mathf.Clamp01((state.Cookness - 1.35f) / 0.15f);
					Color bandColor = Color.Lerp(normalBand, burntBand, finalBand);
					if (original.HasColor)
					{
						Color tinted = Color.Lerp(original.Color, bandColor, Mathf.Lerp(bandStrength * 0.82f, 0.97f, finalBand));
						// Keeps the original alpha so tinting never changes transparency.
						tinted.a = original.Color.a;
						material.SetColor(colorId, tinted);
					}
					if (original.HasBaseColor)
					{
						Color tinted = Color.Lerp(original.BaseColor, bandColor, Mathf.Lerp(bandStrength * 0.82f, 0.97f, finalBand));
						tinted.a = original.BaseColor.a;
						material.SetColor(baseColorId, tinted);
					}
				}
			}
		}

		/// <summary>
		/// Writes cached colours back, but only for properties the material still has.
		/// </summary>
		private static void RestoreOriginalMaterialColor(Material material, OriginalMaterialVisual original, int colorId, int baseColorId)
		{
			if (material == null || original == null)
			{
				return;
			}

			if (original.HasColor && material.HasProperty(colorId))
			{
				material.SetColor(colorId, original.Color);
			}
			if (original.HasBaseColor && material.HasProperty(baseColorId))
			{
				material.SetColor(baseColorId, original.BaseColor);
			}
		}
	}

	internal static class BoatNativeHitFeedbackRouting
	{
		/// <summary>
		/// Fields on the melee and punching types, looked up once through Harmony's AccessTools; a
		/// null field is skipped when read.
		/// </summary>
		private static readonly FieldInfo MeleeLevelHitSoundField = AccessTools.Field(typeof(Melee), "_levelHitSound");
		private static readonly FieldInfo MeleeLevelHitSoundVolField = AccessTools.Field(typeof(Melee), "_levelHitSoundVol");
		private static readonly FieldInfo PunchLevelHitSoundField = AccessTools.Field(typeof(PlayerPunching), "_levelHitSound");
		private static readonly FieldInfo PunchLevelHitSoundVolField = AccessTools.Field(typeof(PlayerPunching), "_levelHitSoundVol");

		internal static void Show(Vector3 hitPoint, float damage, bool killed)
		{
			Show(hitPoint, damage, killed, null);
		}

		/// <summary>
		/// The hit marker is shown first, and any failure there is swallowed so the sound still
		/// plays. The sound from the player's held item or components wins over the projectile's
		/// sound, and no sound plays if neither gives a non-blank name.
		/// </summary>
		internal static void Show(Vector3 hitPoint, float damage, bool killed, ProjectileType projectileType)
		{
			try
			{
				PlayerUI.AddHitMarker(hitPoint, killed);
			}
			catch
			{
			}

			string sound;
			float volume;
			if (TryGetActiveLevelHitSound(out sound, out volume) || TryGetProjectileHitSound(projectileType, out sound, out volume))
			{
				PlayNativeLevelHitSound(sound, hitPoint, volume);
			}
		}

		/// <summary>
		/// Search order: the held item itself, then its children (inactive included), then every
		/// component under the local player. The first component that has a non-blank level-hit
		/// sound wins.
		/// </summary>
		private static bool TryGetActiveLevelHitSound(out string sound, out float volume)
		{
			sound = null;
			volume = 1f;

			Player localPlayer = Player.LocalPlayer;
			if (localPlayer == null)
			{
				return false;
			}

			if (localPlayer.Holding != null && localPlayer.Holding.HeldItem != null)
			{
				Component heldItem = localPlayer.Holding.HeldItem;
				if (heldItem != null)
				{
					if (TryReadLevelHitSound(heldItem, out sound, out volume))
					{
						return true;
					}

					Component[] children;
					try
					{
						children = heldItem.GetComponentsInChildren<Component>(true);
					}
					catch
					{
						children = null;
					}
					if (children != null)
					{
						for (int i = 0; i < children.Length; i++)
						{
							Component child = children[i];
							if (child == null)
							{
								continue;
							}
							if (TryReadLevelHitSound(child, out sound, out volume))
							{
								return true;
							}
						}
					}
				}
			}

			Component[] localPlayerComponents;
			try
			{
				localPlayerComponents = localPlayer.GetComponentsInChildren<Component>(true);
			}
			catch
			{
				localPlayerComponents = null;
			}
			if (localPlayerComponents != null)
			{
				for (int i = 0; i < localPlayerComponents.Length; i++)
				{
					Component component = localPlayerComponents[i];
					if (component == null)
					{
						continue;
					}
					if (TryReadLevelHitSound(component, out sound, out volume))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Reads a sound by reflection from a _levelHitSound field, or from a LevelHitSound
		/// property only when that field does not exist. Volume comes from _levelHitSoundVol, or
		/// from LevelHitSoundVol when the field is missing or null. A NaN, infinite, zero or
		/// negative volume, or one that fails to convert, becomes 1.
		/// </summary>
		private static bool TryReadLevelHitSound(object source, out string sound, out float volume)
		{
			sound = null;
			volume = 1f;
			if (source == null)
			{
				return false;
			}

			Type type = source.GetType();
			FieldInfo soundField = type.GetField("_levelHitSound", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			FieldInfo volumeField = type.GetField("_levelHitSoundVol", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (soundField == null)
			{
				PropertyInfo soundProperty = type.GetProperty("LevelHitSound", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (soundProperty != null)
				{
					try
					{
						sound = soundProperty.GetValue(source, null) as string;
					}
					catch
					{
						sound = null;
					}
				}
			}
			else
			{
				try
				{
					sound = soundField.GetValue(source) as string;
				}
				catch
				{
					sound = null;
				}
			}

			if (string.IsNullOrWhiteSpace(sound))
			{
				return false;
			}

			try
			{
				object volumeValue = volumeField != null ? volumeField.GetValue(source) : null;
				if (volumeValue == null)
				{
					PropertyInfo volumeProperty = type.GetProperty("LevelHitSoundVol", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					if (volumeProperty != null)
					{
						volumeValue = volumeProperty.GetValue(source, null);
					}
				}
				if (volumeValue != null)
				{
					volume = Convert.ToSingle(volumeValue, CultureInfo.InvariantCulture);
				}
			}
			catch
			{
				volume = 1f;
			}
			if (float.IsNaN(volume) || float.IsInfinity(volume) || volume <= 0f)
			{
				volume = 1f;
			}
			return true;
		}

		/// <summary>
		/// Takes the projectile's own sound and volume. The volume is not checked here;
		/// PlayNativeLevelHitSound sanitizes it.
		/// </summary>
		private static bool TryGetProjectileHitSound(ProjectileType projectileType, out string sound, out float volume)
		{
			sound = null;
			volume = 1f;
			if (projectileType == null)
			{
				return false;
			}

			try
			{
				sound = projectileType.HitSound;
				volume = projectileType.HitSoundVolume;
			}
			catch
			{
				return false;
			}

			return !string.IsNullOrWhiteSpace(sound);
		}

		/// <summary>
		/// Reads the sound and volume from a held Melee through the cached fields; any reflection
		/// or conversion failure yields false.
		/// </summary>
		private static bool TryGetCurrentMeleeHitSound(out string sound, out float volume)
		{
			sound = null;
			volume = 1f;

			Player localPlayer = Player.LocalPlayer;
			if (localPlayer == null || localPlayer.Holding == null)
			{
				return false;
			}

			Melee held = localPlayer.Holding.HeldItem as Melee;
			if (held == null)
			{
				return false;
			}

			try
			{
				if (MeleeLevelHitSoundField != null)
				{
					sound = MeleeLevelHitSoundField.GetValue(held) as string;
				}
				if (MeleeLevelHitSoundVolField != null)
				{
					object value = MeleeLevelHitSoundVolField.GetValue(held);
					if (value != null)
					{
						volume = Convert.ToSingle(value, CultureInfo.InvariantCulture);
					}
				}
			}
			catch
			{
				return false;
			}

			return !string.IsNullOrWhiteSpace(sound);
		}

		/// <summary>
		/// Same as the melee reader, but for the first PlayerPunching found under the local player,
		/// inactive ones included.
		/// </summary>
		private static bool TryGetPunchHitSound(out string sound, out float volume)
		{
			sound = null;
			volume = 1f;

			Player localPlayer = Player.LocalPlayer;
			if (localPlayer == null)
			{
				return false;
			}

			PlayerPunching punching = null;
			try
			{
				punching = localPlayer.GetComponentInChildren<PlayerPunching>(true);
			}
			catch
			{
				punching = null;
			}
			if (punching == null)
			{
				return false;
			}

			try
			{
				if (PunchLevelHitSoundField != null)
				{
					sound = PunchLevelHitSoundField.GetValue(punching) as string;
				}
				if (PunchLevelHitSoundVolField != null)
				{
					object value = PunchLevelHitSoundVolField.GetValue(punching);
					if (value != null)
					{
						volume = Convert.ToSingle(value, CultureInfo.InvariantCulture);
					}
				}
			}
			catch
			{
				return false;
			}

			return !string.IsNullOrWhiteSpace(sound);
		}

		/// <summary>
		/// Blank names are ignored and bad volumes become 1, and any exception from the audio call
		/// is swallowed so a missing clip cannot break hit handling.
		/// </summary>
		private static void PlayNativeLevelHitSound(string sound, Vector3 hitPoint, float volume)
		{
			if (string.IsNullOrWhiteSpace(sound))
			{
				return;
			}
			if (float.IsNaN(volume) || float.IsInfinity(volume) || volume <= 0f)
			{
				volume = 1f;
			}
			try
			{
				AudioManager.PlayClipAt(sound, hitPoint, true, AudioDistance.Medium, volume, 0.1f);
			}
			catch
			{
			}
		}
	}
}
