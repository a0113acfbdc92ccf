using System.Collections.Generic;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>The rules the driving controls rest on, through keys and frames.</summary>
    public sealed class DrivingRulesTests : GameTest
    {
        private List<int> TapMotor(int times)
        {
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
            Assert.Equal(new[] { 0, 0 }, TapMotor(2));

            Run("buymotor 1");
            Assert.Equal(new[] { 0, 1, 0 }, TapMotor(3));

            Run("buymotor 2");
            Assert.Equal(new[] { 254, 253, 255, 0, 1, 2 }, TapMotor(6));
            Run("press LeftShift");
            Assert.Equal(new[] { 1, 0, 255, 253 }, TapMotor(4));
            Run("release LeftShift");
        }
    }
}
