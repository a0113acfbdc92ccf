/*
 * Shows the game's own inspect panel for a boat when the local player presses F with empty hands
 * while driving a boat or standing near one, then keeps it open and current. Update drives
 * everything: while a boat is inspected, it first decides whether to close the panel, then
 * refreshes the text every tenth of a second, and then checks for a new F press. The panel is
 * opened through a reflected static PlayerUI method. Later text updates and closing go through
 * reflected members of a WeaponUI instance, which is searched for again after each open. All state
 * is static and shared by these steps, and HideNativeInspect resets it.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatCooknessInspectRouting
    {
        /// <summary>
        /// Seconds the panel stays up after F is released, or after it opens without F still held.
        /// </summary>
        private const float InspectLingerSeconds = 2.25f;
        private const string OriginalBoatName = "Original Boat";

        /// <summary>
        /// Resolved once; it is null if PlayerUI has no static overload with this exact signature,
        /// and then ShowNativeBoatInspect does nothing.
        /// </summary>
        private static readonly MethodInfo NativeShowInspectInfo = typeof(PlayerUI).GetMethod(
            "ShowInspectInfo",
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
            null,
            new Type[] { typeof(Purchasable), typeof(string), typeof(string) },
            null);

        /// <summary>
        /// A non-null value means the panel is treated as open; HideNativeInspect and a failed open
        /// set it back to null.
        /// </summary>
        private static Boat _inspectedBoat;
        /// <summary>
        /// Deadline on the unscaled clock, so the linger is unaffected by time scale.
        /// </summary>
        private static float _inspectHideAt;
        private static float _nextTextRefresh;
        /// <summary>
        /// Records whether F was held last frame, so the frame it is released can restart the
        /// linger.
        /// </summary>
        private static bool _wasHoldingInspect;
        private static object _weaponUiInstance;
        /// <summary>
        /// Stops repeated scene scans for WeaponUI after one failed search, until the next open
        /// clears it.
        /// </summary>
        private static bool _weaponUiSearched;

        internal static void Update()
        {
            Player player = Player.LocalPlayer;

            if (_inspectedBoat != null)
            {
                // The panel stays only while the inspected boat is still the one
                // FindInspectableBoat would pick; driving another boat or walking out of range
                // closes it.
                Boat current = player == null ? null : FindInspectableBoat(player);
                if (player == null
                    || !_inspectedBoat.IsSpawned
                    || current != _inspectedBoat
                    || (player.Holding != null && player.Holding.HeldItem != null))
                {
                    HideNativeInspect();
                    return;
                }

                if (Input.GetKey(KeyCode.F))
                {
                    // Holding F keeps pushing the deadline forward; for example, at unscaled time
                    // 10.0 it becomes 12.25.
                    _inspectHideAt = Time.unscaledTime + InspectLingerSeconds;
                    _wasHoldingInspect = true;
                }
                else
                {
                    if (_wasHoldingInspect)
                    {
                        // On the release frame the linger restarts from that moment, so the panel
                        // closes 2.25 seconds after F is let go.
                        _inspectHideAt = Time.unscaledTime + InspectLingerSeconds;
                        _wasHoldingInspect = false;
                    }

                    if (Time.unscaledTime >= _inspectHideAt)
                    {
                        HideNativeInspect();
                        return;
                    }
                }

                if (Time.unscaledTime >= _nextTextRefresh)
                {
                    _nextTextRefresh = Time.unscaledTime + 0.1f;
                    // Rewrites the text while the panel is open, so values such as fuel and health
                    // stay current.
                    RefreshVisibleInspectText(_inspectedBoat);
                }
            }

            // Reached also while a panel is open, so a new F press reopens the panel for whichever
            // boat is picked now; presses are ignored while the cursor is not locked.
            if (player == null || Cursor.lockState != CursorLockMode.Locked)
            {
                return;
            }

            Boat boat = FindInspectableBoat(player);
            if (boat == null)
            {
                return;
            }

            if (player.Holding != null && player.Holding.HeldItem != null)
            {
                return;
            }

            // Only the frame of the press opens the panel; holding F only extends a panel that is
            // already open.
            if (!Input.GetKeyDown(KeyCode.F))
            {
                return;
            }

            ShowNativeBoatInspect(boat);
        }

        private static Boat FindInspectableBoat(Player player)
        {
            if (player == null)
            {
                return null;
            }

            // A boat the player drives wins over any nearby boat; with unsorted results, the first
            // match is taken.
            Boat[] boats = UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsSortMode.None);
            if (boats != null)
            {
                for (int i = 0; i < boats.Length; i++)
                {
                    Boat boat = boats[i];
                    if (boat != null && boat.IsSpawned && boat.Driver == player)
                    {
                        return boat;
                    }
                }
            }

            // Otherwise the nearest physical boat found with a 3.5 range is used, but only if it
            // is spawned and active in the hierarchy.
            Boat nearest = BoatClosestPhysicsRouting.FindNearestPhysicalBoat(player, 3.5f);
            if (nearest == null
                || !nearest.IsSpawned
                || nearest.gameObject == null
                || !nearest.gameObject.activeInHierarchy)
            {
                return null;
            }

            return nearest;
        }

        private static void ShowNativeBoatInspect(Boat boat)
        {
            if (boat == null || NativeShowInspectInfo == null)
            {
                return;
            }

            string description = BuildDescription(boat);
            try
            {
                string title = Plugin.Instance != null ? Plugin.Instance.GetBoatDisplayName(boat) : OriginalBoatName;
                // Passes null for the Purchasable argument and uses the plugin's display name as
                // the title. Inspect state is set only after the call returns, so a throwing call
                // leaves no boat inspected.
                NativeShowInspectInfo.Invoke(null, new object[] { null, title, description });
                _inspectedBoat = boat;
                _inspectHideAt = Time.unscaledTime + InspectLingerSeconds;
                // If F is still down on the opening frame, the linger starts counting at its
                // release.
                _wasHoldingInspect = Input.GetKey(KeyCode.F);
                // The first refresh comes 0.05 seconds after opening and replaces whatever text
                // the native call wrote.
                _nextTextRefresh = Time.unscaledTime + 0.05f;
                _weaponUiSearched = false;
                _weaponUiInstance = null;
            }
            catch (Exception)
            {
                _inspectedBoat = null;
            }
        }

        private static string BuildDescription(Boat boat)
        {
            if (boat == null)
            {
                return string.Empty;
            }

            float health = BoatDamageRouting.GetHealth(boat);
            int sellValue = Plugin.Instance != null ? Plugin.Instance.GetBoatSellValue(boat) : 0;
            // A boat whose display name is the original boat's name shows a flat value of 200. Any
            // other boat gets its fuel refund added; for example, sell value 150 plus refund 20
            // shows 170.
            bool isOriginalBoat = Plugin.Instance != null
                && string.Equals(Plugin.Instance.GetBoatDisplayName(boat), OriginalBoatName, StringComparison.OrdinalIgnoreCase);
            if (isOriginalBoat)
            {
                sellValue = 200;
            }
            else
            {
                sellValue += Plugin.GetFuelSellRefundValue(boat);
            }

            int repairCost = Plugin.Instance != null ? Plugin.Instance.GetBoatRepairCost(boat) : 0;
            float fuel = BoatFuelRouting.GetFuel(boat);
            float hullWeight = GetHullWeight(boat);
            float motorWeight = GetInspectMotorWeight(boat);
            float totalWeight = hullWeight + motorWeight;

            string hullSkin = BoatSkinRouting.GetSkinDisplayName(boat);
            string motorType = MotorRouting.GetDisplayName(boat);
            string radarSkin = BoatRadarSkinRouting.GetSkinDisplayName(boat);
            string hullFinish = BoatSkinRouting.GetFinishHudText(boat);
            string hullStripe = BoatSkinRouting.GetStripeSecondaryHudText(boat);
            // The hull shows plain "Original", or for example skin "Red" with empty stripe and
            // finish texts gives "Skin Red".
            string hullText = hullSkin == "Original" ? "Original" : "Skin " + hullSkin + hullStripe + hullFinish;
            string steeringText = BoatControlSkinRouting.GetSteeringWheelFinishName(boat);
            string throttleText = BoatControlSkinRouting.GetThrottleFinishName(boat);
            string mountText = BoatControlSkinRouting.GetMotorMountFinishName(boat);
            // The "Skin " prefix is added only when the radar name does not already start with it,
            // in any case.
            string radarText = radarSkin == "Original"
                ? "Original"
                : radarSkin.StartsWith("Skin ", StringComparison.OrdinalIgnoreCase) ? radarSkin : "Skin " + radarSkin;
            string motorText = BoatMotorSkinRouting.GetHudDisplayName(boat);

            // Each part's text goes through the plugin's palette lookup, with the text built above
            // as the fallback it receives.
            if (Plugin.Instance != null)
            {
                hullText = Plugin.Instance.GetInspectPaletteText(boat, "HULL", hullText);
                steeringText = Plugin.Instance.GetInspectPaletteText(boat, "STEERING_WHEEL", steeringText);
                throttleText = Plugin.Instance.GetInspectPaletteText(boat, "THROTTLE", throttleText);
                mountText = Plugin.Instance.GetInspectPaletteText(boat, "MOTOR_MOUNT", mountText);
                radarText = Plugin.Instance.GetInspectPaletteText(boat, "RADAR", radarText);
                motorText = Plugin.Instance.GetInspectPaletteText(boat, "MOTOR", motorText);
            }

            // {0} is the header colour and {1} the label colour. {8}, the mount, is printed in the
            // Motor block, and {9} is the hull weight in the Boat block. Total weight is printed
            // under Stats, and fuel is shown against a fixed maximum of 5.
            return string.Format(
                CultureInfo.InvariantCulture,
                "<color={1}>Value:</color> <b>{2}</b>\n<color={1}>Repair:</color> <b>{3}</b>\n\n<color={0}><b>Boat</b></color>\n<color={1}>Boat:</color> {4}\n<color={1}>Radar:</color> {5}\n<color={1}>Steer Wheel:</color> {6}\n<color={1}>Throttle:</color> {7}\n<color={1}>Weight:</color> <b>{9:0.##}kg</b>\n\n<color={0}><b>Motor</b></color>\n<color={1}>Type:</color> {10}\n<color={1}>Motor:</color> {11}\n<color={1}>Mount:</color> {8}\n<color={1}>Weight:</color> <b>{12:0.##}kg</b>\n\n<color={0}><b>Stats</b></color>\n<color={1}>Health:</color> <b>{13:0}</b>\n<color={1}>Fuel:</color> <b>{14:0.##}/5</b> Liter\n<color={1}>Weight:</color> <b>{15:0.##}kg</b>",
                new object[]
                {
                    "#FF5A16", "#FFFFFF", sellValue, repairCost, hullText, radarText, steeringText, throttleText,
                    mountText, hullWeight, motorType, motorText, motorWeight, health, fuel, totalWeight
                });
        }

        private static float GetHullWeight(Boat boat)
        {
            // Every boat counts as a fixed 200 kg hull.
            return boat == null ? 0f : 200f;
        }

        private static float GetInspectMotorWeight(Boat boat)
        {
            if (boat == null || MotorRouting.HasNoMotor(boat))
            {
                return 0f;
            }

            string motorName = MotorRouting.GetDisplayName(boat);
            if (string.IsNullOrWhiteSpace(motorName))
            {
                return 0f;
            }

            // The order matters because each earlier pattern contains a later one. "Dual Super
            // Big" gives 90, "Super Big" 45, "Dual Big" 60 and "Big" 30, while any other name
            // gives 15. With the hull, the total is for example 200 + 45 = 245.
            if (motorName.IndexOf("Dual Super Big", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 90f;
            }

            if (motorName.IndexOf("Super Big", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 45f;
            }

            if (motorName.IndexOf("Dual", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 60f;
            }

            if (motorName.IndexOf("Big", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 30f;
            }

            return 15f;
        }

        private static void RefreshVisibleInspectText(Boat boat)
        {
            if (boat == null)
            {
                return;
            }

            object weaponUi = GetWeaponUiInstance();
            if (weaponUi == null)
            {
                return;
            }

            string description = BuildDescription(boat);
            // Candidate fields are tried in order, and the first one whose component accepts the
            // string ends the refresh.
            string[] textFieldNames = new string[] { "_inspectedWeaponText", "_itemInfoText", "_descriptionText", "_itemText" };
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

            for (int i = 0; i < textFieldNames.Length; i++)
            {
                FieldInfo field = weaponUi.GetType().GetField(textFieldNames[i], flags);
                if (field == null)
                {
                    continue;
                }

                object textComponent;
                try
                {
                    textComponent = field.GetValue(weaponUi);
                }
                catch (Exception)
                {
                    continue;
                }

                if (TrySetNativeText(textComponent, description))
                {
                    return;
                }
            }

            // Fallback: it searches the WeaponUI object's children, inactive ones included, whose
            // object names contain "inspect" or "info" in any case. The first one with a writable
            // string text property gets the description.
            Component root = weaponUi as Component;
            if (root == null)
            {
                return;
            }

            Component[] children;
            try
            {
                children = root.GetComponentsInChildren<Component>(true);
            }
            catch (Exception)
            {
                children = null;
            }

            if (children == null)
            {
                return;
            }

            for (int i = 0; i < children.Length; i++)
            {
                Component child = children[i];
                if (child == null || child.gameObject == null)
                {
                    continue;
                }

                string objectName = child.gameObject.name.ToLowerInvariant();
                if (!objectName.Contains("inspect") && !objectName.Contains("info"))
                {
                    continue;
                }

                if (TrySetNativeText(child, description))
                {
                    return;
                }
            }
        }

        private static bool TrySetNativeText(object textComponent, string value)
        {
            if (textComponent == null)
            {
                return false;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            try
            {
                // Rich text is switched on where such a property exists, so the colour and bold
                // tags render. Any failure here is ignored, because the text may still be
                // settable.
                PropertyInfo richText = textComponent.GetType().GetProperty("richText", flags);
                if (richText != null && richText.CanWrite && richText.PropertyType == typeof(bool))
                {
                    richText.SetValue(textComponent, true, null);
                }

                PropertyInfo supportRichText = textComponent.GetType().GetProperty("supportRichText", flags);
                if (supportRichText != null && supportRichText.CanWrite && supportRichText.PropertyType == typeof(bool))
                {
                    supportRichText.SetValue(textComponent, true, null);
                }
            }
            catch (Exception)
            {
            }

            PropertyInfo textProperty = textComponent.GetType().GetProperty("text", flags);
            // Success needs a writable property named "text" of type string; anything else reports
            // false, so the caller moves on to the next candidate.
            if (textProperty == null || !textProperty.CanWrite || textProperty.PropertyType != typeof(string))
            {
                return false;
            }

            try
            {
                textProperty.SetValue(textComponent, value, null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static object GetWeaponUiInstance()
        {
            // A cached instance is returned as is. After a failed search, null is returned until
            // ShowNativeBoatInspect clears the searched flag.
            if (_weaponUiInstance != null)
            {
                return _weaponUiInstance;
            }

            if (_weaponUiSearched)
            {
                return null;
            }

            _weaponUiSearched = true;
            // The type is found by name in the assembly that defines Player; if it is absent, the
            // search counts as done and fails.
            Type weaponUiType = typeof(Player).Assembly.GetType("WeaponUI", false);
            if (weaponUiType == null)
            {
                return null;
            }

            UnityEngine.Object[] found;
            try
            {
                // This also returns inactive objects, so only the first one active in the
                // hierarchy is cached.
                found = Resources.FindObjectsOfTypeAll(weaponUiType);
            }
            catch (Exception)
            {
                found = null;
            }

            if (found == null)
            {
                return null;
            }

            for (int i = 0; i < found.Length; i++)
            {
                Component component = found[i] as Component;
                if (component == null || component.gameObject == null || !component.gameObject.activeInHierarchy)
                {
                    continue;
                }

                _weaponUiInstance = component;
                return component;
            }

            return null;
        }

        private static void HideNativeInspect()
        {
            // It closes both the PlayerUI panel and the WeaponUI text. The state below is reset
            // even if neither method was found.
            InvokeHideMethods(typeof(PlayerUI), null, "HideInspectInfo");
            object weaponUi = GetWeaponUiInstance();
            if (weaponUi != null)
            {
                InvokeHideMethods(weaponUi.GetType(), weaponUi, "HideInspectText");
            }

            _inspectedBoat = null;
            _inspectHideAt = 0f;
            _nextTextRefresh = 0f;
            _wasHoldingInspect = false;
        }

        /// <summary>
        /// Calls the first overload named methodName that runs without throwing, for static methods
        /// or for instance methods when an instance is given. Each argument is filled with the
        /// parameter's default value, true for bool, zero for numbers, a default struct, or null
        /// for reference types.
        /// </summary>
        private static void InvokeHideMethods(Type type, object instance, string methodName)
        {
            if (type == null)
            {
                return;
            }

            MethodInfo[] methods;
            try
            {
                methods = type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            }
            catch (Exception)
            {
                methods = null;
            }

            if (methods == null)
            {
                return;
            }

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method == null || method.Name != methodName || method.IsGenericMethodDefinition)
                {
                    continue;
                }

                if (!method.IsStatic && instance == null)
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                object[] arguments = new object[parameters.Length];
                bool argumentsReady = true;
                for (int p = 0; p < parameters.Length; p++)
                {
                    Type parameterType = parameters[p].ParameterType;
                    if (parameters[p].HasDefaultValue)
                    {
                        arguments[p] = parameters[p].DefaultValue;
                    }
                    else if (parameterType == typeof(bool))
                    {
                        arguments[p] = true;
                    }
                    else if (parameterType == typeof(float))
                    {
                        arguments[p] = 0f;
                    }
                    else if (parameterType == typeof(double))
                    {
                        arguments[p] = 0d;
                    }
                    else if (parameterType == typeof(int))
                    {
                        arguments[p] = 0;
                    }
                    else if (parameterType.IsValueType)
                    {
                        try
                        {
                            arguments[p] = Activator.CreateInstance(parameterType);
                        }
                        catch (Exception)
                        {
                            // An overload whose struct parameter cannot be created is skipped, not
                            // called with a partial argument list.
                            argumentsReady = false;
                            break;
                        }
                    }
                    else
                    {
                        arguments[p] = null;
                    }
                }

                if (!argumentsReady)
                {
                    continue;
                }

                try
                {
                    // Stops after the first successful call; an exception moves on to the next
                    // overload with the same name.
                    method.Invoke(method.IsStatic ? null : instance, arguments);
                    return;
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
