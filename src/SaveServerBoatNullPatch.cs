/*
 * Transpiler on SaveManager.SaveServer(bool) that rewrites calls to four Boat property getters
 * into calls to static helpers in this class. Each helper takes the same Boat argument. The skin
 * and unlock helpers read the live boat when it is present. Otherwise they pull the named field
 * from SaveManager.CurServerSave by reflection, falling back to a default when the property, the
 * save or a matching field is absent. The motor helper always saves MotorRouting's highest
 * purchased motor after feeding it both the previous save value and the boat.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Syrolor.Boats
{
    // Vanilla boat property getters are replaced during server save so a missing
    // boat falls back to the previous save's values.
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SaveServer), new Type[] { typeof(bool) })]
    internal static class SaveServerBoatNullPatch
    {
        // The getters are resolved once when the type loads, and instruction.Calls compares each
        // IL instruction against them.
        private static readonly MethodInfo BoatUnlockedGetter = AccessTools.PropertyGetter(typeof(Boat), nameof(Boat.BoatUnlocked));
        private static readonly MethodInfo BoatRadarUnlockedGetter = AccessTools.PropertyGetter(typeof(Boat), nameof(Boat.BoatRadarUnlocked));
        private static readonly MethodInfo MotorIndexGetter = AccessTools.PropertyGetter(typeof(Boat), nameof(Boat.MotorIndex));
        private static readonly MethodInfo CurSkinGetter = AccessTools.PropertyGetter(typeof(Boat), nameof(Boat.CurSkin));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(BoatUnlockedGetter))
                {
                    // Whether the getter was reached by call or callvirt, it becomes a static
                    // call. The boat reference already on the stack becomes the helper's single
                    // argument, so the stack shape is unchanged.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(SaveServerBoatNullPatch),
                        nameof(GetBoatUnlocked));
                }
                else if (instruction.Calls(BoatRadarUnlockedGetter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(SaveServerBoatNullPatch),
                        nameof(GetBoatRadarUnlocked));
                }
                else if (instruction.Calls(MotorIndexGetter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(SaveServerBoatNullPatch),
                        nameof(GetMotorIndex));
                }
                else if (instruction.Calls(CurSkinGetter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(SaveServerBoatNullPatch),
                        nameof(GetBoatSkin));
                }
                // Every instruction, changed or not, is yielded in its original order.
                yield return instruction;
            }
        }

        private static bool GetBoatUnlocked(Boat boat)
        {
            return boat != null
                ? boat.BoatUnlocked
                : ReadPreviousSaveValue<bool>("UnlockedBoat", false);
        }

        private static bool GetBoatRadarUnlocked(Boat boat)
        {
            return boat != null
                ? boat.BoatRadarUnlocked
                : ReadPreviousSaveValue<bool>("UnlockedBoatRadar", false);
        }

        private static byte GetMotorIndex(Boat boat)
        {
            // The previous save is read even when a boat exists, so a higher motor stored earlier
            // is still observed.
            byte vanillaDefaultOrPrevious = ReadPreviousSaveValue<byte>("MotorIndex", 0);
            MotorRouting.ObservePurchasedMotor(vanillaDefaultOrPrevious);
            // Save the highest motor observed from the previous save and the boat.
            MotorRouting.ObservePurchasedMotor(boat);
            // For example, a previous save of 2 and a boat motor of 1 saves 2, per the
            // highest-observed rule above.
            return MotorRouting.PurchasedMaximum;
        }

        private static byte GetBoatSkin(Boat boat)
        {
            return boat != null
                ? boat.CurSkin
                : ReadPreviousSaveValue<byte>("BoatSkin", 0);
        }

        private static T ReadPreviousSaveValue<T>(string fieldName, T fallback)
        {
            // CurServerSave is looked up by name as a property and read with a null target, so it
            // is treated as static.
            PropertyInfo property = AccessTools.Property(typeof(SaveManager), "CurServerSave");
            object saveData = property != null
                ? property.GetValue(null, null)
                : null;
            if (saveData == null) return fallback;

            FieldInfo field = AccessTools.Field(saveData.GetType(), fieldName);
            object value = field != null ? field.GetValue(saveData) : null;
            // A null value or one of another type also yields the fallback. For example, an int
            // stored under MotorIndex does not match byte.
            return value is T typed ? typed : fallback;
        }
    }
}
