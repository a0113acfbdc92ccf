/*
 * Builds the boat HUD text and fleet list, finds a game text component to borrow its font, sets
 * properties by reflection, suspends collisions between the held item and the driven boat, and
 * prices, sells and removes purchased boats. Purchased boats are told apart from the original boat
 * only by whether they appear as values in _savedBoats, whose keys match the id field of records
 * in _save.boats. Selling, bulk removal and sinking all remove the boat's entries from both
 * collections, clear per-boat routing state, despawn the object on a running server or destroy it
 * locally, then persist with SaveBoats. Money changes happen last, after the save.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using BepInEx;
using FishNet;
using FishNet.Managing;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Composes the whole multi-line HUD string and writes it to the "text" property of
        /// _boostTextComponent through reflection. The first line holds the name, motor, cruise,
        /// follow and anchor states. Optional colour lines follow, then boost, speed and cruise
        /// power, then the boat count against MaximumBoats, then the fleet list.
        /// </summary>
        private void SetBoostHudText(Boat selectedBoat)
        {
            if (selectedBoat == null) return;

            // The count is read from a cache rather than from the fleet lines below, so the two
            // can differ if the cache is behind the scene.
            int spawnedBoats = GetCachedBoatCount();
            string boatName = GetBoatDisplayName(selectedBoat);
            string displayLocation = BoatGpsRouting.GetVisibilityText(selectedBoat);
            string followState = BoatFollowRouting.IsSelectedFollower(selectedBoat) ? " | Follow Selected" : string.Empty;
            string anchorState = BoatAnchorRouting.GetStateText(selectedBoat);

            // The fleet block lists the original boat first, then spawned purchased boats in name
            // order, one line each.
            System.Text.StringBuilder fleetLines = new System.Text.StringBuilder();
            fleetLines.Append("\nFleet:");

            Boat original = GetCachedOriginalBoat();
            if (original != null)
            {
                string state;
                // Priority order for the state label is Sinking, Follow, Cruise, Driving, Idle, so
                // a sinking boat that is also being driven shows only "Sinking". The same order is
                // used for purchased boats below.
                if (BoatDamageRouting.IsSinking(original)) state = "Sinking";
                else if (BoatFollowRouting.IsSelectedFollower(original)) state = "Follow";
                else if (BoatCruiseRouting.EnabledFor(original)) state = "Cruise";
                else if (original.Driver != null) state = "Driving/" + GetFleetDriverNameFromSteamId(original.Driver);
                else state = "Idle";
                fleetLines.Append("\n");
                fleetLines.Append(GetFleetBoatNameRichText(original, "Original Boat"));
                fleetLines.Append(" | ");
                fleetLines.Append(state);
                fleetLines.Append(" | ");
                fleetLines.Append(GetFleetFuelHudText(original));
                fleetLines.Append(" | Health: ");
                fleetLines.Append(BoatDamageRouting.GetHealthText(original));
            }

            if (_save != null && _save.boats != null)
            {
                // Keeps only records whose boat is found in _savedBoats and is spawned with an
                // active GameObject, so saved but despawned or hidden boats are left out of the
                // list.
                List<BoatSaveRecord> spawnedCustomBoats = new List<BoatSaveRecord>();
                for (int i = 0; i < _save.boats.Count; i++)
                {
                    BoatSaveRecord record = _save.boats[i];
                    if (record == null) continue;
                    Boat boat = null;
                    _savedBoats.TryGetValue(record.id, out boat);
                    if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy) continue;
                    spawnedCustomBoats.Add(record);
                }

                // The sort is case-insensitive ordinal; null records and blank names compare as
                // empty and therefore sort to the front.
                spawnedCustomBoats.Sort(delegate (BoatSaveRecord left, BoatSaveRecord right)
                {
                    string leftName = left != null && !string.IsNullOrWhiteSpace(left.boatName) ? left.boatName : string.Empty;
                    string rightName = right != null && !string.IsNullOrWhiteSpace(right.boatName) ? right.boatName : string.Empty;
                    return string.Compare(leftName, rightName, StringComparison.OrdinalIgnoreCase);
                });

                for (int i = 0; i < spawnedCustomBoats.Count; i++)
                {
                    BoatSaveRecord record = spawnedCustomBoats[i];
                    if (record == null) continue;
                    Boat boat = null;
                    _savedBoats.TryGetValue(record.id, out boat);
                    // Same visibility filter as the first pass, applied again on the sorted list
                    // before a line is written.
                    if (boat == null || !boat.IsSpawned || boat.gameObject == null || !boat.gameObject.activeInHierarchy) continue;
                    string state;
                    if (BoatDamageRouting.IsSinking(boat)) state = "Sinking";
                    else if (BoatFollowRouting.IsSelectedFollower(boat)) state = "Follow";
                    else if (BoatCruiseRouting.EnabledFor(boat)) state = "Cruise";
                    else if (boat.Driver != null) state = "Driving/" + GetFleetDriverNameFromSteamId(boat.Driver);
                    else state = "Idle";
                    // The fallback number comes from the sorted position, not from the save order.
                    // An unnamed boat sorted first shows as "Custom Boat 1" even if it was bought
                    // later.
                    string rawName = string.IsNullOrWhiteSpace(record.boatName) ? string.Format("Custom Boat {0}", i + 1) : record.boatName;
                    fleetLines.Append("\n");
                    fleetLines.Append(GetFleetBoatNameRichText(boat, rawName));
                    fleetLines.Append(" | ");
                    fleetLines.Append(state);
                    fleetLines.Append(" | ");
                    fleetLines.Append(GetFleetFuelHudText(boat));
                    fleetLines.Append(" | Health: ");
                    fleetLines.Append(BoatDamageRouting.GetHealthText(boat));
                }
            }

            string customBoatColors = string.Empty;
            // Colour details are added only when _showCustomHudBoatColorDetails is set. Otherwise
            // customBoatColors stays empty and the boost line follows the first line directly.
            if (_showCustomHudBoatColorDetails)
            {
                customBoatColors =
                    "Boat: " + GetHullPaletteHudText(selectedBoat) +
                    " | Motor: " + GetMotorPaletteHudText(selectedBoat) +
                    " | Radar: " + GetPalette1024HudText(selectedBoat, "RADAR", BoatRadarSkinRouting.GetSkinDisplayName(selectedBoat)) +
                    "\nSteering Wheel: " + GetPalette1024HudText(selectedBoat, "STEERING_WHEEL", "Default") +
                    " | Throttle: " + GetPalette1024HudText(selectedBoat, "THROTTLE", "Default") +
                    "\n";
            }

            // SetRuntimeProperty skips a null value and ignores a missing or read-only "text"
            // property, so a HUD component without that property simply keeps its old text. The
            // "0.##" format prints a multiplier of 1.5 as "1.5x" and 2 as "2x".
            SetRuntimeProperty(_boostTextComponent, "text",
                boatName +
                " | " + MotorRouting.GetDisplayName(selectedBoat) +
                " | Cruise " + BoatCruiseRouting.GetStateText(selectedBoat) + followState +
                " | Anchor " + anchorState +
                "\n" + customBoatColors +
                string.Format("Boat Boost: {0:0.##}x | Speed: {1} | Cruise Power: {2}\n",
                    BoatBoostRouting.SelectedMultiplier,
                    BoatSpeedRouting.GetSpeedText(selectedBoat),
                    BoatCruiseRouting.GetThrottleText(selectedBoat)) +
                string.Format("{0}/{1} Boats", spawnedBoats, MaximumBoats) + fleetLines.ToString());
        }

        /// <summary>
        /// Returns the fleet name with rich-text colouring. The checks run in this order: rainbow
        /// skin, then a single hull colour or, for stripe styles, alternating primary and secondary
        /// colours. The name is returned unchanged when no colour can be resolved, and a null name
        /// becomes an empty string.
        /// </summary>
        private string GetFleetBoatNameRichText(Boat boat, string boatName)
        {
            if (string.IsNullOrEmpty(boatName) || boat == null) return boatName ?? string.Empty;
            if (BoatSkinRouting.IsRainbowSkin(boat)) return BoatFleetTextEffectRouting.BuildDripText(boatName);

            // A per-boat "HULL" palette colour takes precedence; the skin's HUD colour for the
            // skin index is the fallback.
            if (!TryGetPalette1024Color(boat, "HULL", out Color color) &&
                !BoatSkinRouting.TryGetHudSkinColor(BoatSkinRouting.GetSkinIndex(boat), out color))
            {
                return boatName;
            }

            if (BoatSkinRouting.IsStripeStyle(boat))
            {
                // The secondary stripe colour uses the same two-step lookup with
                // "HULL_FADESECONDARY" and the stripe secondary skin index. If both fail, the
                // primary colour is reused, so the alternating text then shows a single colour.
                if (!TryGetPalette1024Color(boat, "HULL_FADESECONDARY", out Color secondary) &&
                    !BoatSkinRouting.TryGetHudSkinColor(BoatSkinRouting.GetStripeSecondarySkinIndex(boat), out secondary))
                {
                    secondary = color;
                }

                return BoatFleetTextEffectRouting.BuildAlternatingText(boatName, color, secondary);
            }

            return BoatFleetTextEffectRouting.WrapColor(boatName, color);
        }

        /// <summary>
        /// Searches _savedBoats for the boat and returns its record's name. Any boat without a
        /// matching record, and any matching record with a blank name, falls through to "Original
        /// Boat". A null boat gives "Boat".
        /// </summary>
        internal string GetBoatDisplayName(Boat boat)
        {
            if (boat == null) return "Boat";
            foreach (KeyValuePair<string, Boat> pair in _savedBoats)
            {
                if (pair.Value != boat) continue;
                BoatSaveRecord record = _save.boats.Find(item => item.id == pair.Key);
                if (record != null && !string.IsNullOrWhiteSpace(record.boatName)) return record.boatName;
            }

            return "Original Boat";
        }

        /// <summary>
        /// Returns the first type with this full name in AppDomain.GetAssemblies order, or null if
        /// no loaded assembly defines it. Passing false to GetType makes a missing type give null
        /// instead of throwing.
        /// </summary>
        private static Type FindRuntimeType(string fullName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type type = assemblies[i].GetType(fullName, false);
                if (type != null) return type;
            }

            return null;
        }

        /// <summary>
        /// Scans every loaded Component, inactive objects and assets included, for the best-scoring
        /// text component that has a writable "text" and a readable, non-null "font". Its font
        /// serves as the game's damage-number look.
        /// </summary>
        private static Component FindNativeDamageTextTemplate()
        {
            Component[] allComponents;
            // A failing scan is treated as "no template" rather than being allowed to throw.
            try { allComponents = Resources.FindObjectsOfTypeAll<Component>(); }
            catch { return null; }
            if (allComponents == null) return null;

            Component best = null;
            int bestScore = 0;

            for (int i = 0; i < allComponents.Length; i++)
            {
                Component candidate = allComponents[i];
                if (candidate == null || candidate.gameObject == null) continue;

                PropertyInfo textProperty = candidate.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                PropertyInfo fontProperty = candidate.GetType().GetProperty("font", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (textProperty == null || !textProperty.CanWrite || fontProperty == null || !fontProperty.CanRead) continue;

                int score = ScoreDamageTextComponent(candidate);
                // Only a strictly higher score replaces the current best. Because bestScore starts
                // at 0, a component that scores 0 is never chosen, and the first of equal scorers
                // wins.
                if (score <= bestScore) continue;

                object nativeFont;
                try { nativeFont = fontProperty.GetValue(candidate, null); }
                catch { nativeFont = null; }
                if (nativeFont == null) continue;

                bestScore = score;
                best = candidate;
            }

            return best;
        }

        /// <summary>
        /// Adds points for the component's own type and for names and component types found on its
        /// transform and up to seven ancestors, eight levels in all. Points add up at every level,
        /// so deeper matches in a damage hierarchy reinforce each other.
        /// </summary>
        private static int ScoreDamageTextComponent(Component component)
        {
            if (component == null) return 0;

            int score = 0;
            string componentTypeName = component.GetType().Name.ToLowerInvariant();
            // A TextMeshPro component gets a small tie-breaking bonus of 10 on top of any
            // hierarchy points.
            if (componentTypeName.Contains("textmeshpro")) score += 10;

            Transform cursor = component.transform;
            for (int depth = 0; cursor != null && depth < 8; depth++)
            {
                string objectName = cursor.gameObject == null ? string.Empty : cursor.gameObject.name.ToLowerInvariant();
                // The name checks are not exclusive. An object named "DamageNumber" matches both
                // the "damagenumber" and the "damage" tests, giving 500 + 220 = 720 for that
                // level.
                if (objectName.Contains("damagenumber") || objectName.Contains("damage number")) score += 500;
                if (objectName.Contains("damage")) score += 220;
                if (objectName.Contains("onhit")) score += 300;
                if (objectName.Contains("hitmarker") || objectName.Contains("hit marker")) score += 180;

                Component[] parentComponents;
                // At depth 0 this includes the scored component itself, so its own type name can
                // also earn the type bonuses below.
                try { parentComponents = cursor.GetComponents<Component>(); }
                catch { parentComponents = null; }

                if (parentComponents != null)
                {
                    for (int i = 0; i < parentComponents.Length; i++)
                    {
                        Component parentComponent = parentComponents[i];
                        if (parentComponent == null) continue;
                        string typeName = parentComponent.GetType().Name.ToLowerInvariant();
                        // An exact "onhitui" type name earns 700. The else-if chain stops there,
                        // so that component does not also collect the "contains" bonuses.
                        if (typeName == "onhitui") score += 700;
                        else if (typeName.Contains("damagenumber")) score += 600;
                        else if (typeName.Contains("hitmarker")) score += 300;
                    }
                }

                cursor = cursor.parent;
            }

            return score;
        }

        /// <summary>
        /// Copies font, fontSharedMaterial and fontMaterial, in that order, from source to
        /// destination by reflection. A property is skipped when either side lacks it, the source
        /// value is null or of an incompatible type, or the get or set throws. The other properties
        /// are still attempted.
        /// </summary>
        private static void CopyNativeDamageTextFont(Component source, Component destination)
        {
            if (source == null || destination == null) return;

            string[] names = new string[] { "font", "fontSharedMaterial", "fontMaterial" };
            for (int i = 0; i < names.Length; i++)
            {
                PropertyInfo sourceProperty = source.GetType().GetProperty(names[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                PropertyInfo destinationProperty = destination.GetType().GetProperty(names[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (sourceProperty == null || destinationProperty == null || !sourceProperty.CanRead || !destinationProperty.CanWrite) continue;

                try
                {
                    object value = sourceProperty.GetValue(source, null);
                    if (value != null && destinationProperty.PropertyType.IsInstanceOfType(value))
                    {
                        destinationProperty.SetValue(destination, value, null);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the font object of the best damage-text template, or null when no template is
        /// found or its font cannot be read.
        /// </summary>
        private static object FindNativeGameUiFont()
        {
            Component template = FindNativeDamageTextTemplate();
            if (template == null) return null;

            PropertyInfo fontProperty = template.GetType().GetProperty("font", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (fontProperty == null || !fontProperty.CanRead) return null;

            try { return fontProperty.GetValue(template, null); }
            catch { return null; }
        }

        /// <summary>
        /// Parses a case-insensitive enum name for the named property's type. An unknown name gives
        /// the enum's default (zero) value instead of an error. Null is returned only when the
        /// target, the property or an enum type is missing.
        /// </summary>
        private static object ParseEnumValue(object target, string propertyName, string value)
        {
            if (target == null) return null;
            PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (property == null || !property.PropertyType.IsEnum) return null;

            try { return Enum.Parse(property.PropertyType, value, true); }
            catch { return Activator.CreateInstance(property.PropertyType); }
        }

        /// <summary>
        /// Sets a public or non-public instance property by name. A value of a different type is
        /// first converted with Convert.ChangeType under the invariant culture when both sides are
        /// IConvertible, so an int 5 passed to a float property is stored as 5f. A null value, a
        /// failed conversion or a throwing setter leaves the property unchanged without reporting
        /// anything.
        /// </summary>
        private static void SetRuntimeProperty(object target, string name, object value)
        {
            if (target == null || value == null) return;
            PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (property == null || !property.CanWrite)
            {
                return;
            }

            try
            {
                object converted = value;
                if (!property.PropertyType.IsInstanceOfType(converted) &&
                    converted is IConvertible &&
                    typeof(IConvertible).IsAssignableFrom(property.PropertyType))
                {
                    converted = Convert.ChangeType(converted, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
                }

                if (converted != null && property.PropertyType.IsInstanceOfType(converted))
                {
                    property.SetValue(target, converted, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike ParseEnumValue, only public properties are looked up. A name that Enum.Parse
        /// rejects throws out of this method to the caller.
        /// </summary>
        private static void SetEnumProperty(object target, string name, string value)
        {
            if (target == null) return;
            PropertyInfo property = target.GetType().GetProperty(name);
            if (property == null || !property.CanWrite || !property.PropertyType.IsEnum) return;
            property.SetValue(target, Enum.Parse(property.PropertyType, value, true), null);
        }

        /// <summary>
        /// Called repeatedly to keep the item in the local player's hands from colliding with the
        /// boat they are driving. The work is redone only when the driven boat or the held item
        /// changes.
        /// </summary>
        private void UpdateHeldItemBoatCollisions()
        {
            Boat currentBoat = GetLocallyDrivenBoat();
            Player localPlayer = Player.LocalPlayer;
            PlayerHolding holding = localPlayer == null ? null : localPlayer.Holding;
            Component heldItem = holding == null ? null : holding.HeldItem;

            if (currentBoat == _collisionIgnoredBoat && heldItem == _collisionIgnoredItem)
            {
                return;
            }

            // Every previously ignored pair is re-enabled before new pairs are added. Otherwise a
            // dropped item or a boat that has been left would keep passing through the other.
            RestoreHeldItemCollisions();

            if (currentBoat == null || heldItem == null)
            {
                return;
            }

            // Every item collider is paired with every boat collider. For example, 2 item
            // colliders and 5 boat colliders give 10 ignored pairs, each recorded for
            // RestoreHeldItemCollisions.
            Collider[] itemColliders = heldItem.GetComponentsInChildren<Collider>();
            Collider[] boatColliders = BoatInteractionRouting.GetManagerColliders(currentBoat);

            for (int i = 0; i < itemColliders.Length; i++)
            {
                if (itemColliders[i] == null) continue;
                for (int j = 0; j < boatColliders.Length; j++)
                {
                    if (boatColliders[j] == null) continue;
                    Physics.IgnoreCollision(itemColliders[i], boatColliders[j], true);
                    _ignoredHeldItemCollisions.Add(new CollisionPair(itemColliders[i], boatColliders[j]));
                }
            }

            // The pair is cached only after the colliders have been set up. A null boat or item
            // returns earlier and leaves the cache empty, so the next call retries.
            _collisionIgnoredItem = heldItem;
            _collisionIgnoredBoat = currentBoat;
        }

        /// <summary>
        /// Re-enables collision for every recorded pair whose colliders still exist, then empties
        /// the list and the cached boat and item. The next UpdateHeldItemBoatCollisions call
        /// therefore always rebuilds.
        /// </summary>
        private void RestoreHeldItemCollisions()
        {
            for (int i = 0; i < _ignoredHeldItemCollisions.Count; i++)
            {
                CollisionPair pair = _ignoredHeldItemCollisions[i];
                if (pair.Item != null && pair.Boat != null) Physics.IgnoreCollision(pair.Item, pair.Boat, false);
            }
            _ignoredHeldItemCollisions.Clear();
            _collisionIgnoredItem = null;
            _collisionIgnoredBoat = null;
        }

        /// <summary>
        /// Repair cost scales with the missing share of maximum health. Missing health of 0.01 or
        /// less is free; any repairable amount costs at least 1.
        /// </summary>
        internal int GetBoatRepairCost(Boat boat)
        {
            if (boat == null) return 0;
            float health = BoatDamageRouting.GetHealth(boat);
            float remaining = Mathf.Max(0f, BoatDamageRouting.MaximumHealth - health);
            if (remaining <= 0.01f) return 0;

            // Original boat costs 190, purchased boats cost 240, at full repair.
            bool originalBoat = true;
            foreach (KeyValuePair<string, Boat> pair in _savedBoats)
            {
                if (pair.Value == boat)
                {
                    originalBoat = false;
                    break;
                }
            }

            int fullCost = originalBoat ? 190 : 240;
            // Example: a purchased boat at 60% health is missing 40%, so it costs ceil(0.4 × 240)
            // = 96; the original boat in the same state costs ceil(0.4 × 190) = 76.
            return Mathf.Clamp(Mathf.CeilToInt(remaining / BoatDamageRouting.MaximumHealth * fullCost), 1, fullCost);
        }

        /// <summary>
        /// Returns 0 for any boat not in _savedBoats, which callers use as "not sellable".
        /// Purchased boats are priced from health alone.
        /// </summary>
        internal int GetBoatSellValue(Boat boat)
        {
            if (boat == null) return 0;

            bool purchasedCustomBoat = false;
            foreach (KeyValuePair<string, Boat> pair in _savedBoats)
            {
                if (pair.Value == boat)
                {
                    purchasedCustomBoat = true;
                    break;
                }
            }

            // The original/base-game boat is not sellable.
            if (!purchasedCustomBoat) return 0;

            // Sale value is based on boat health only: 225 at full health down to 1.
            // If the boat is 0 HP, it still returns at least 1 money.
            float health = Mathf.Clamp(BoatDamageRouting.GetHealth(boat), 0f, BoatDamageRouting.MaximumHealth);
            if (health <= 0f) return 1;

            int fullSaleValue = 225;
            // Example: at half of maximum health the value is ceil(0.5 × 225) = 113. Health above
            // the maximum is clamped first, so the value never exceeds 225.
            return Mathf.Clamp(Mathf.CeilToInt(health / BoatDamageRouting.MaximumHealth * fullSaleValue), 1, fullSaleValue);
        }


        /// <summary>
        /// Computes the fuel refund paid on top of the hull value. Fuel is first rounded to two
        /// decimals, so a reading of 0.499 becomes 0.50 and still refunds 1.
        /// </summary>
        internal static int GetFuelSellRefundValue(Boat boat)
        {
            if (boat == null) return 0;

            float fuel = BoatFuelRouting.GetFuel(boat);
            float roundedFuel = Mathf.Round(fuel * 100f) / 100f;

            // Purchased boats sell unused fuel independently from the boat hull value.
            // Each complete half liter refunds 1 money; the remainder is discarded.
            int completeFuelHalfLiters = Mathf.FloorToInt(roundedFuel / 0.5f);
            // Example: 3.74 litres gives floor(3.74 / 0.5) = floor(7.48) = 7 money. Negative fuel
            // readings give 0.
            return Mathf.Max(0, completeFuelHalfLiters);
        }

        /// <summary>
        /// Sells the boat the local player is driving or, failing that, the cached nearby boat. The
        /// checks require base-game boats to be unlocked and the boat to be a purchased one in
        /// _savedBoats.
        /// </summary>
        private void RemoveCurrentBoat()
        {
            Boat currentBoat = GetLocallyDrivenBoat();
            if (currentBoat == null)
            {
                currentBoat = GetCachedNearbyBoat();
            }

            if (currentBoat == null)
            {
                Logger.LogWarning("Delete ignored: drive a boat or stand on/next to one.");
                return;
            }

            if (!IsBaseGameBoatUnlocked())
            {
                Logger.LogWarning("Boats are not unlocked yet. Delete cannot remove boats until the base game boat is unlocked.");
                return;
            }

            string id = null;
            foreach (KeyValuePair<string, Boat> pair in _savedBoats)
            {
                if (pair.Value == currentBoat)
                {
                    id = pair.Key;
                    break;
                }
            }

            if (string.IsNullOrEmpty(id))
            {
                Logger.LogWarning("The original/base-game boat cannot be sold or deleted.");
                return;
            }


            // Both refund parts are read before the records are removed and the object is
            // despawned, while the boat still reports its health and fuel.
            int boatSaleValue = GetBoatSellValue(currentBoat);
            int fuelSaleValue = GetFuelSellRefundValue(currentBoat);
            int totalRefund = boatSaleValue + fuelSaleValue;

            RemovePalette1024ForBoatId(id);
            _savedBoats.Remove(id);
            // Iterates backwards so that RemoveAt does not shift unvisited entries. Every record
            // with this id is removed, including duplicates.
            for (int i = _save.boats.Count - 1; i >= 0; i--)
            {
                if (_save.boats[i].id == id) _save.boats.RemoveAt(i);
            }

            // The next default name is recomputed after the removal, so a freed name can be
            // offered again.
            _nextBoatName = GetNextCustomBoatName();
            RestoreHeldItemCollisions();
            BoatGpsRouting.ClearExplicitRadarOwnership(currentBoat);
            BoatFollowRouting.ClearForBoat(currentBoat);
            BoatSkinRouting.ClearForBoat(currentBoat);
            BoatControlSkinRouting.ClearForBoat(currentBoat);
            BoatManagerContactGuard.ClearExplicitSwitch(currentBoat);

            // The driver is cleared only when it is the local player. Errors are swallowed so
            // cleanup continues.
            try { if (currentBoat.Driver == Player.LocalPlayer) currentBoat.TrySetDriver(null); } catch { }
            if (BoatManager.Instance != null && BoatManager.Boat == currentBoat)
            {
                // Detaches the global BoatManager from this boat by giving it no colliders and no
                // boat, but only if it currently points at the boat being sold.
                try { BoatManager.SetBoat(Array.Empty<Collider>(), null); } catch { }
            }

            StopBoatInputAndMotion(currentBoat, false);
            // On a running server a spawned boat is despawned through FishNet so clients drop it
            // too. If that throws, or when not serving, the GameObject is destroyed locally.
            if (InstanceFinder.IsServerStarted && currentBoat.IsSpawned)
            {
                try { InstanceFinder.ServerManager.Despawn(currentBoat.gameObject); }
                catch { Destroy(currentBoat.gameObject); }
            }
            else if (currentBoat.gameObject != null)
            {
                Destroy(currentBoat.gameObject);
            }

            // Cached boat references are dropped and proximity and interaction routing are
            // refreshed, so nothing keeps aiming at the destroyed object.
            _lastLocallyDrivenBoat = null;
            _activeBoat = null;
            BoatClosestPhysicsRouting.ClearContext(Player.LocalPlayer);
            BoatInteractionRouting.ForceRefresh();
            BoatClosestPhysicsRouting.ForceRefresh();
            // The removal is saved before the refund is credited.
            SaveBoats();
            MoneyManager.AddMoney(totalRefund, Player.LocalPlayer);
            Logger.LogInfo(string.Format("Sold the currently driven boat for {0} plus {1} fuel money = {2} total.", boatSaleValue, fuelSaleValue, totalRefund));
        }

        /// <summary>
        /// Removes every purchased boat in _savedBoats. The original boat is never in that map and
        /// is therefore kept.
        /// </summary>
        private void RemoveAllBoats()
        {
            if (!IsBaseGameBoatUnlocked())
            {
                Logger.LogWarning("Boats are not unlocked yet. F9 cannot remove boats until the base game boat is unlocked.");
                return;
            }

            // The boats are copied into a separate list first, and _savedBoats is cleared only
            // after the loop.
            List<Boat> boatsToRemove = new List<Boat>();
            foreach (KeyValuePair<string, Boat> pair in _savedBoats)
            {
                Boat boat = pair.Value;
                if (boat != null) boatsToRemove.Add(boat);
            }

            int soldCount = 0;
            int totalRefund = 0;
            for (int i = 0; i < boatsToRemove.Count; i++)
            {
                Boat boat = boatsToRemove[i];
                if (boat == null) continue;
                // Only boats that are spawned with an active GameObject earn a refund and count as
                // sold. Saved boats that are not in the scene are removed for nothing.
                bool spawnedForRefund = boat.IsSpawned && boat.gameObject != null && boat.gameObject.activeInHierarchy;
                int boatSaleValue = spawnedForRefund ? GetBoatSellValue(boat) : 0;
                int fuelSaleValue = spawnedForRefund ? GetFuelSellRefundValue(boat) : 0;

                BoatGpsRouting.ClearExplicitRadarOwnership(boat);
                BoatManagerContactGuard.ClearExplicitSwitch(boat);
                try { if (boat.Driver == Player.LocalPlayer) boat.TrySetDriver(null); } catch { }
                StopBoatInputAndMotion(boat, false);

                if (InstanceFinder.IsServerStarted && boat.IsSpawned)
                {
                    try { InstanceFinder.ServerManager.Despawn(boat.gameObject); }
                    catch { if (boat.gameObject != null) Destroy(boat.gameObject); }
                }
                else if (boat.gameObject != null)
                {
                    Destroy(boat.gameObject);
                }

                if (spawnedForRefund)
                {
                    soldCount++;
                    totalRefund += boatSaleValue + fuelSaleValue;
                }
            }

            // Palette data is removed for every saved id, refunded or not, before the map is
            // cleared.
            List<string> savedBoatIds = new List<string>(_savedBoats.Keys);
            for (int i = 0; i < savedBoatIds.Count; i++)
            {
                RemovePalette1024ForBoatId(savedBoatIds[i]);
            }
            _savedBoats.Clear();
            _save.boats.Clear();
            // With no purchased boats left, the name sequence restarts at its first value.
            _nextBoatName = "Custom Boat 1";
            _lastLocallyDrivenBoat = null;
            _activeBoat = null;
            BoatClosestPhysicsRouting.ClearContext(Player.LocalPlayer);
            BoatInteractionRouting.ForceRefresh();
            BoatClosestPhysicsRouting.ForceRefresh();
            SaveBoats();

            // Money is credited only when something was refunded, and only after the save.
            if (totalRefund > 0)
            {
                MoneyManager.AddMoney(totalRefund, Player.LocalPlayer);
            }

            Logger.LogInfo(string.Format("Sold {0} spawned purchased boat(s) for {1}. The original boat was kept.", soldCount, totalRefund));
        }

        /// <summary>
        /// Handles a boat that has sunk and been destroyed. A purchased boat is deleted from the
        /// save for good. The original boat is removed, then a coroutine respawns it, and in both
        /// cases the per-boat routing state is cleared.
        /// </summary>
        internal void HandleDestroyedBoatAfterSink(Boat boat)
        {
            if (boat == null) return;

            // Find whether this boat is one of the purchased custom boats. Original boat stays sink -> respawn flow.
            bool purchasedCustomBoat = false;
            string removedId = null;
            foreach (KeyValuePair<string, Boat> pair in _savedBoats)
            {
                if (pair.Value == boat)
                {
                    purchasedCustomBoat = true;
                    removedId = pair.Key;
                    break;
                }
            }

            // Only purchased boats lose their palette, map entry and save records. The original
            // boat has neither, so its save state is untouched.
            if (purchasedCustomBoat && !string.IsNullOrEmpty(removedId))
            {
                RemovePalette1024ForBoatId(removedId);
                _savedBoats.Remove(removedId);
                if (_save != null && _save.boats != null)
                {
                    for (int i = _save.boats.Count - 1; i >= 0; i--)
                    {
                        if (_save.boats[i].id == removedId)
                        {
                            _save.boats.RemoveAt(i);
                        }
                    }
                }
                _nextBoatName = GetNextCustomBoatName();
            }

            BoatGpsRouting.ClearExplicitRadarOwnership(boat);
            BoatFollowRouting.ClearForBoat(boat);
            BoatCruiseRouting.DisableForBoat(boat);
            BoatSkinRouting.ClearForBoat(boat);
            BoatManagerContactGuard.ClearExplicitSwitch(boat);
            // Unlike selling, any driver is cleared here, not only the local player, since the
            // boat is going away for everyone.
            try { if (boat.Driver != null) boat.TrySetDriver(null); } catch { }

            if (BoatManager.Instance != null && BoatManager.Boat == boat)
            {
                try { BoatManager.SetBoat(Array.Empty<Collider>(), null); } catch { }
            }

            // Damage tracking is forgotten before the boat is force-removed, and the state is
            // saved before the original boat's respawn begins.
            BoatDamageRouting.ForgetBoat(boat);
            ForceRemoveBoat(boat);
            SaveBoats();

            if (!purchasedCustomBoat)
            {
                StartCoroutine(RespawnOriginalBoatAfterSink());
            }
        }

        /// <summary>
        /// Deducts a flat 200 for respawning the original boat, whatever the balance. If the
        /// balance then reads below the value before the fee minus 200, the difference is added
        /// back. Example: with 500 before, the target is 300; if the balance reads 280, 20 is
        /// returned, leaving exactly 300.
        /// </summary>
        private void ChargeOriginalBoatRespawnFee()
        {
            int moneyBefore = MoneyManager.Money;
            MoneyManager.RemoveMoney(200, Player.LocalPlayer);
            // Guard against the game's money client validation pulling the balance
            // back above the expected post-fee value.
            int expectedMoneyAfterFee = moneyBefore - 200;
            if (MoneyManager.Money < expectedMoneyAfterFee)
            {
                int restoreAmount = expectedMoneyAfterFee - MoneyManager.Money;
                MoneyManager.AddMoney(restoreAmount, null);
            }
            Logger.LogInfo("Original boat reached 0 HP and respawned for 200 game money.");
        }
    }
}
