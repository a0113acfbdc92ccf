/*
 * Checks the limits behind the driving controls using keys, scroll steps and frames, reading
 * results from boat 1, the state dump and the single boat save file. Covered are the motor cycle
 * order, the ranges for cruise power and boost, fuel burn, radar move steps and turn limits, and
 * how long the info panel stays shown.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>The rules the driving controls rest on, through keys and frames.</summary>
    public sealed class DrivingRulesTests : GameTest
    {
        private List<int> TapMotor(int times)
        {
            // This records boat 1's motor index after each M tap, in order.
            List<int> seen = new List<int>();
            for (int i = 0; i < times; i++)
            {
                Run("tap M");
                seen.Add(GameScene.GetBoat(1).MotorIndex);
            }

            return seen;
        }

        [Fact]
        public void MotorCycleOnlyReachesBoughtMotorsAndTheSpecialOnesAfterTheBest()
        {
            Run("drive 1");
            // With only motor 0 owned, tapping stays on 0.
            Assert.Equal(new[] { 0, 0 }, TapMotor(2));

            Run("buymotor 1");
            Assert.Equal(new[] { 0, 1, 0 }, TapMotor(3));

            Run("buymotor 2");
            // After the highest bought motor (2), the forward cycle visits 254, 253 and 255 before
            // wrapping to 0. Shift walks the same order backwards.
            Assert.Equal(new[] { 254, 253, 255, 0, 1, 2 }, TapMotor(6));
            Run("press LeftShift");
            Assert.Equal(new[] { 1, 0, 255, 253 }, TapMotor(4));
            Run("release LeftShift");
        }

        private string SaveFileText() =>
            File.ReadAllText(Directory.GetFiles(ConfigPath, "Syrolor.Boats.*.boats.txt").Single());

        private void RunTimes(int times, string command)
        {
            for (int i = 0; i < times; i++) Run(command);
        }

        [Fact]
        public void CruisePowerStaysWithin0And2AndBoostWithin125And5()
        {
            Run("drive 1", "tap O");
            // 12 taps are more than needed, so power must stop at 2.0. The 22 taps down must stop
            // at 0, and 0 is saved.
            RunTimes(12, "tap PageUp");
            Assert.Contains("Cruise Power: 2.0", Run("wait 0.3", "state"));
            RunTimes(22, "tap PageDown");
            Assert.Contains("Cruise Power: 0.0", Run("wait 0.3", "state"));
            Assert.Contains("CRUISEPOWER|0", SaveFileText());

            // 17 steps each way must stop at the 5x and 1.25x limits.
            RunTimes(17, "scroll 1");
            Assert.Contains("Boat Boost: 5x", Run("state"));
            RunTimes(17, "scroll -1");
            Assert.Contains("Boat Boost: 1.25x", Run("state"));
        }

        [Fact]
        public void FuelBurnsASeventyFifthOfALitreASecondAtFullThrottleTimesMotorAndBoost()
        {
            // Default motor (half rate): 3 s at full throttle burn 3 x 1/75 x 0.5 = 0.02 L.
            Run("drive 1", "hold W 3", "wait 0.5");
            Assert.Contains("Original Boat | Driving/Player | Fuel: 1.48 L", Run("state"));

            // Boost 2x with Shift doubles it: 0.04 L more.
            Run("press LeftControl", "tap R", "release LeftControl");
            // 15 steps down reach the 1.25x floor, and 3 steps of 0.25 up give 2x.
            RunTimes(15, "scroll -1");
            RunTimes(3, "scroll 1");
            Run("press LeftShift", "hold W 3", "release LeftShift", "wait 0.5");
            Assert.Contains("Original Boat | Driving/Player | Fuel: 1.44 L", Run("state"));

            // Idle burns nothing.
            Run("wait 3");
            Assert.Contains("Fuel: 1.44 L", Run("state"));
            // This leaves boost back at its 1.25x floor.
            RunTimes(3, "scroll -1");
        }

        [Fact]
        public void RadarMovesSnapTo0025StepsAndItsTurnStaysWithinMinus25And50Degrees()
        {
            // Held Alt+Right: one step at once, then one every 0.1 s after 0.3 s (about 8), each
            // snapped to the 0.025 grid so the saved offset carries no float residue.
            Run("drive 1", "press LeftAlt", "hold RightArrow 0.95");
            // The RADARPOS line holds x, y and z after the key, and only z moves.
            string radarPos = SaveFileText().Split('\n').Single(line => line.StartsWith("RADARPOS|"));
            string[] parts = radarPos.Split('|');
            Assert.Equal("0", parts[1]);
            Assert.Equal("0", parts[2]);
            decimal z = decimal.Parse(parts[3], CultureInfo.InvariantCulture);
            Assert.Equal(0m, z % 0.025m);
            // A whole number of 0.025 steps between 0.15 and 0.225 is 6 to 9 steps.
            Assert.InRange(z, 0.15m, 0.225m);

            Run("press LeftShift", "hold RightArrow 2");
            // Holding Shift turns the radar; 2 s right stops at 50 and 3 s left stops at −25.
            Assert.Contains("RADARROT|50", SaveFileText());
            Run("hold LeftArrow 3", "release LeftShift", "release LeftAlt");
            Assert.Contains("RADARROT|-25", SaveFileText());

            // A yaw set again after the position cache is dropped turns from the same base.
            Boat boat = GameScene.GetBoat(1);
            BoatGpsRouting.ClearRadarPositionRuntimeCache();
            BoatGpsRouting.SetRadarYaw(boat, -25f);
            // A yaw of −25 reads back as 335 because Unity's Euler angles lie in 0 to 360. The
            // check is to one decimal place.
            Assert.Equal(335f, boat.transform.Find("VisualBoat/Radar").localRotation.eulerAngles.y, 1);
        }

        [Fact]
        public void TheInfoPanelHides225SecondsAfterFIsLetGo()
        {
            Run("walk 0 0.5 18", "hold F 1", "wait 2");
            Assert.Contains("text \"Original Boat\"", Run("state"));
            // By 2.35 s after F is released, which is past 2.25 s, the panel with the boat's name
            // is gone.
            Run("wait 0.35");
            Assert.DoesNotContain("text \"Original Boat\"", Run("state"));
        }
    }
}
