using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>The driving controls, one short test a job, driven by keys and frames.</summary>
    public sealed class DrivingTests : GameTest
    {
        private string SaveFileText() =>
            File.ReadAllText(Directory.GetFiles(ConfigPath, "Syrolor.Boats.*.boats.txt").Single());

        [Fact]
        public void MFitsTheSuperBigMotorWithItsCloneAndMassAndSavesIt()
        {
            Run("buymotor 2", "drive 1", "tap M", "wait 0.3");
            Boat boat = GameScene.GetBoat(1);

            Assert.Contains("motorIndex=254", Run("state"));
            Assert.Contains("Original Boat | Super Big Motor |", Run("state"));
            Transform clone = boat.transform.Find("VisualBoat/Motors/Syrolor Super Big Motor");
            Assert.NotNull(clone);
            Assert.Equal(1.25f * 1.6f, clone.localScale.x, 3);
            Assert.Equal(145f, boat.HiddenPhysicsRig.mass);
            Assert.Contains("MOTOR|254", SaveFileText());

            Run("press LeftShift", "tap M", "release LeftShift", "wait 0.3");
            Assert.Contains("motorIndex=2", Run("state"));
            Assert.Equal(160f, boat.HiddenPhysicsRig.mass);
        }
    }
}
