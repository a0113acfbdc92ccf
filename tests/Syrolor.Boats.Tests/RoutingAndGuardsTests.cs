using System;
using UnityEngine;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>Several boats and several players: manager routing, interactables, client requests and the guards.</summary>
    public sealed class RoutingAndGuardsTests : GameTest
    {
        /// <summary>The player at boat 1's wheel buys a second boat (boat 2, 10 m ahead).</summary>
        private void BuySecondBoat()
        {
            Run("money 1000", "drive 1", "hold F8 0.5");
        }

        private static string BoatLine(string state, int number)
        {
            foreach (string line in state.Split('\n'))
            {
                if (line.StartsWith("boat " + number + " ", StringComparison.Ordinal)) return line.TrimEnd('\r');
            }

            return null;
        }

        private static Vector3 RigPosition(int number) => GameScene.GetBoat(number).HiddenPhysicsRig.position;

        [Fact]
        public void TakingTheSecondBoatsWheelPointsTheManagerAtItAndAShotElsewhereDoesNotMoveIt()
        {
            BuySecondBoat();
            string state = Run("drive 2", "shoot 1 50", "frames 2", "state");

            Assert.EndsWith("driver=Player", BoatLine(state, 2));
            Assert.EndsWith("driver=-", BoatLine(state, 1));
            Assert.Same(GameScene.GetBoat(2), BoatManager.Boat);
        }

        [Fact]
        public void WalkingUpToAnIdleBoatsWheelTurnsItsInteractableOnAndShowsTheDrivePrompt()
        {
            BuySecondBoat();
            BoatInteractable wheel = GameScene.GetBoat(2).GetComponentInChildren<BoatInteractable>(true);
            wheel.gameObject.SetActive(false);

            string state = Run("walk 0 -0.6 27.6", "wait 0.5", "state");

            Assert.True(wheel.gameObject.activeInHierarchy);
            Assert.Same(GameScene.GetBoat(2), BoatManager.Boat);
            Assert.Contains("text \"Drive\"", state);
        }

        [Fact]
        public void AClientsSkinInputAndResetRequestsGoToTheBoatThatClientDrives()
        {
            BuySecondBoat();
            string state = Run("client 2 3", "clientinput 2 1 0", "wait 1", "state");
            Assert.Contains(" skin=3 ", BoatLine(state, 2));
            Assert.Contains(" skin=0 ", BoatLine(state, 1));
            Assert.EndsWith("driver=Client Player", BoatLine(state, 2));
            Assert.True(RigPosition(2).z > 31f);
            Assert.Equal(20f, RigPosition(1).z, 2);

            state = Run("client 2 239", "state");
            Assert.Contains(" pos=0.00,0.00,20.00 ", BoatLine(state, 2));
        }

        [Fact]
        public void TheGameSavesWithNoBoatInTheManagerAndKeepsTheBalance()
        {
            Run("money 300", "walk 50 0.5 50", "hold E 3.5");
            Assert.Null(BoatManager.Boat);

            string output = Run("load second", "load first", "state");

            Assert.Contains("money 300", output);
            Assert.DoesNotContain("[Unity:Exception]", Output);
        }

        [Fact]
        public void SkinKeywordErrorsOfTheGameAreDroppedWhileThePluginIsLoaded()
        {
            // The scene was built (skin 0 set) before the plug-in loaded: the game's error shows.
            Assert.Contains("[Unity:Error] Local keyword _SKIN_TYPE_PLAIN comes from a different shader.", Output);

            string output = Run("wait 1", "client 1 9", "state");

            Assert.Contains(" skin=9 ", BoatLine(output, 1));
            Assert.DoesNotContain("_SKIN_TYPE_", output);
        }

        [Fact]
        public void AClientsRunawayThrottleLeavesItsBoatAtTheLastSafePose()
        {
            BuySecondBoat();
            Run("clientinput 2 1 0", "wait 1");
            Vector3 before = RigPosition(2);

            string state = Run("clientinput 2 100000 0", "wait 1", "state");

            Assert.Equal(before, RigPosition(2));
            Assert.Contains(" pos=0.00,0.00," + before.z.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " ", BoatLine(state, 2));
        }

        [Fact]
        public void NoMotorHidesTheMotorAndSuperBigShowsAnEnlargedCloneInItsPlace()
        {
            BuySecondBoat();
            SaveManager.CurServerSave.MotorIndex = 2;
            Boat boat = GameScene.GetBoat(2);
            Renderer stock = GameScene.GetPartRenderer(boat, "motor");

            Run("client 2 238");
            Assert.Equal(255, boat.MotorIndex);
            Assert.False(stock.gameObject.activeInHierarchy);

            Run("client 2 237", "frames 1");
            Transform clone = boat.transform.Find("VisualBoat/Motors/Syrolor Super Big Motor");
            Assert.Equal(254, boat.MotorIndex);
            Assert.NotNull(clone);
            Assert.True(clone.gameObject.activeInHierarchy);
            Assert.Equal(2f, clone.localScale.x, 3);
            Assert.True(stock.gameObject.activeInHierarchy);
            Assert.False(stock.enabled);
        }
    }
}
