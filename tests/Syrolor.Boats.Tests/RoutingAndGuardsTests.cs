/*
 * Checks how the plug-in routes work between several boats and players: which boat the game's
 * BoatManager points at, when a wheel's interactable turns on, where a client's skin, input and
 * request bytes go, and the guards on manager switches, logging, collisions and wild physics
 * values. BoatLine picks one boat's line out of the state text, and RigPosition reads a boat's
 * physics rig directly, so tests compare printed and physical positions. Most tests start with
 * BuySecondBoat, which leaves the player at boat 1's wheel with boat 2 bought.
 */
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
            // F8 held for half a second at the wheel buys the boat; the save tests show 750 money
            // left from the 1000 afterwards.
            Run("money 1000", "drive 1", "hold F8 0.5");
        }

        /// <summary>
        /// Returns the first state line for the boat number, with the trailing carriage return of
        /// CRLF output cut off, or null when no line matches; the space after the number keeps boat
        /// 1 from matching a boat 10 line.
        /// </summary>
        private static string BoatLine(string state, int number)
        {
            foreach (string line in state.Split('\n'))
            {
                if (line.StartsWith("boat " + number + " ", StringComparison.Ordinal)) return line.TrimEnd('\r');
            }

            return null;
        }

        /// <summary>
        /// Reads the hidden physics rig rather than the visible transform.
        /// </summary>
        private static Vector3 RigPosition(int number) => GameScene.GetBoat(number).HiddenPhysicsRig.position;

        [Fact]
        public void TakingTheSecondBoatsWheelPointsTheManagerAtItAndAShotElsewhereDoesNotMoveIt()
        {
            BuySecondBoat();
            // Shooting boat 1 while boat 2 is driven must not pull the manager back to boat 1.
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
            // The wheel interactable is switched off by hand, so approaching the wheel must be
            // what turns it back on.
            wheel.gameObject.SetActive(false);

            // Stands at boat 2's wheel spot near z 27.6 for half a second.
            string state = Run("walk 0 -0.6 27.6", "wait 0.5", "state");

            Assert.True(wheel.gameObject.activeInHierarchy);
            Assert.Same(GameScene.GetBoat(2), BoatManager.Boat);
            Assert.Contains("text \"Drive\"", state);

            // A boat taken out of the world shows no prompt even when the game hovers its wheel.
            Run("walk 0 0.5 60", "frames 2");
            // With boat 2 deactivated, calling Hover directly on its wheel must not bring back the
            // Drive prompt.
            GameScene.GetBoat(2).gameObject.SetActive(false);
            wheel.Hover();
            Assert.DoesNotContain("text \"Drive\"", Run("state"));
        }

        [Fact]
        public void AClientsSkinAndInputGoToTheBoatThatClientDrivesAndLeaveTheHostsManagerAlone()
        {
            BuySecondBoat();
            // client 2 3 has the client take boat 2 with skin 3, and clientinput gives full
            // forward throttle for 1 s.
            string state = Run("client 2 3", "clientinput 2 1 0", "wait 1", "state");

            Assert.Contains(" skin=3 ", BoatLine(state, 2));
            Assert.Contains(" skin=0 ", BoatLine(state, 1));
            Assert.EndsWith("driver=Client Player", BoatLine(state, 2));
            // Boat 2 moves from z 30 past 31 while boat 1 stays at 20, and the manager stays on
            // the host's boat 1.
            Assert.True(RigPosition(2).z > 31f);
            Assert.Equal(20f, RigPosition(1).z, 2);
            Assert.Same(GameScene.GetBoat(1), BoatManager.Boat);
        }

        [Theory]
        [InlineData(239, " pos=0.00,0.00,20.00 ")]
        [InlineData(236, " motorIndex=253 ")]
        [InlineData(241, " motorIndex=1 ")]
        public void EachRequestByteRangeGoesToItsAction(int request, string expected)
        {
            BuySecondBoat();
            // A known starting motor of 2 on the server save makes a request byte's motor change
            // show.
            SaveManager.CurServerSave.MotorIndex = 2;
            // Moving boat 2 first makes the 239 reset visible in its position.
            Run("clientinput 2 1 0", "wait 1");

            // Request 239 puts boat 2 back at 0,0,20; 236 gives motor index 253; 241 gives motor
            // index 1.
            string line = BoatLine(Run("client 2 " + request, "state"), 2);

            Assert.Contains(expected, line);
            // Only request 239 may reset the position; the other two leave it where the throttle
            // took it.
            Assert.Equal(request == 239, line.Contains(" pos=0.00,0.00,20.00 "));
        }

        [Fact]
        public void TheContactGuardRefusesASwitchWhileDrivingAnotherBoatButAllowsTheExplicitOne()
        {
            BuySecondBoat();
            Run("drive 2");
            Boat first = GameScene.GetBoat(1);
            Boat second = GameScene.GetBoat(2);
            Collider[] colliders = first.GetComponentsInChildren<Collider>(true);

            // While boat 2 is driven, a contact with boat 1's colliders leaves the manager on boat
            // 2.
            BoatManager.SetBoat(colliders, first);
            Assert.Same(second, BoatManager.Boat);

            // An explicitly allowed switch lets the next SetBoat for boat 1 through.
            BoatManagerContactGuard.AllowExplicitSwitch(first);
            BoatManager.SetBoat(colliders, first);
            Assert.Same(first, BoatManager.Boat);

            // The plug-in points the manager back at the driven boat; 30 frames on the window is shut.
            Run("frames 31");
            // 31 frames is one past the window, so the same SetBoat is refused again.
            Assert.Same(second, BoatManager.Boat);
            BoatManager.SetBoat(colliders, first);
            Assert.Same(second, BoatManager.Boat);
        }

        [Fact]
        public void TheGameSavesWithNoBoatInTheManagerAndKeepsTheBalance()
        {
            // Walking away and holding E for 3.5 s leaves the manager with no boat.
            Run("money 300", "walk 50 0.5 50", "hold E 3.5");
            Assert.Null(BoatManager.Boat);

            // Loading another save and then the first one saves while the manager is empty.
            string output = Run("load second", "load first", "state");

            Assert.Contains("money 300", output);
            // Checks the whole Output rather than the returned text, so an exception at any point
            // in the test fails it.
            Assert.DoesNotContain("[Unity:Exception]", Output);
        }

        [Fact]
        public void SkinKeywordErrorsOfTheGameAreDroppedWhileThePluginIsLoaded()
        {
            // The scene was built (skin 0 set) before the plug-in loaded: the game's error shows.
            Assert.Contains("[Unity:Error] Local keyword _SKIN_TYPE_PLAIN comes from a different shader.", Output);

            // After a second, client skin 9 on boat 1 changes the skin, and no _SKIN_TYPE_ message
            // reaches the output.
            string output = Run("wait 1", "client 1 9", "state");

            Assert.Contains(" skin=9 ", BoatLine(output, 1));
            Assert.DoesNotContain("_SKIN_TYPE_", output);
        }

        [Fact]
        public void TheLogFilterPassesOtherMessagesAndIsTakenOutOnUnload()
        {
            const string noise = "Local keyword _SKIN_AFFECTS_TRIM comes from a different shader.";
            // Only an error naming a _SKIN_ keyword is dropped; another error, the same text as a
            // warning, and a keyword without _SKIN_ all pass.
            Debug.LogError(noise);
            Debug.LogError("Boat hull mesh is missing.");
            Debug.LogWarning(noise);
            Debug.LogError("Local keyword _EMISSION comes from a different shader.");

            Assert.DoesNotContain("[Unity:Error] " + noise, Output);
            Assert.Contains("[Unity:Error] Boat hull mesh is missing.", Output);
            Assert.Contains("[Unity:Warning] " + noise, Output);
            Assert.Contains("[Unity:Error] Local keyword _EMISSION comes from a different shader.", Output);

            // After quit the filter is gone, and the same error is printed.
            Host.Quit();
            Debug.LogError(noise);
            Assert.Contains("[Unity:Error] " + noise, Output);
        }

        [Fact]
        public void BoatsGetAStableHitboxOnAFreeLayerStayAwakeAndIgnoreTheHeldItem()
        {
            BuySecondBoat();
            // Slot 2 puts the disc in hand before the checks.
            Player.LocalPlayer.Inventory.LocalTrySelectSlot(2);
            Run("wait 1.5");

            int boatLayer = LayerMask.NameToLayer("Boat");
            Boat driven = GameScene.GetBoat(1);
            for (int number = 1; number <= 2; number++)
            {
                Boat boat = GameScene.GetBoat(number);
                Transform hitbox = boat.transform.Find("Syrolor Stable Boat Hitbox");
                Assert.NotNull(hitbox);
                // The hitbox layer must be 8 or above and unnamed, must ignore the Boat layer, and
                // must still collide with its own layer.
                int layer = hitbox.gameObject.layer;
                Assert.True(layer >= 8);
                Assert.Equal(string.Empty, LayerMask.LayerToName(layer));
                Assert.True(Physics.GetIgnoreLayerCollision(layer, boatLayer));
                Assert.False(Physics.GetIgnoreLayerCollision(layer, layer));
                // A sleep threshold of 0 keeps the rig from going to sleep.
                Assert.Equal(0f, boat.HiddenPhysicsRig.sleepThreshold);
            }

            Collider disc = Player.LocalPlayer.Holding.HeldItem.GetComponent<Collider>();
            Collider hull = driven.transform.Find("HullCollider").GetComponent<Collider>();
            // The held item ignores the driven boat's hull collider only while driving; leave
            // turns that collision back on.
            Assert.True(Physics.GetIgnoreCollision(disc, hull));
            Run("leave");
            Assert.False(Physics.GetIgnoreCollision(disc, hull));
        }

        [Fact]
        public void AClientsRunawayThrottleLeavesItsBoatAtTheLastSafePose()
        {
            BuySecondBoat();
            Run("clientinput 2 1 0", "wait 1");
            Vector3 before = RigPosition(2);

            // Throttle 100000 is out of range: the rig stays exactly at its last position, and
            // state prints that z with two decimals in invariant culture.
            string state = Run("clientinput 2 100000 0", "wait 1", "state");

            Assert.Equal(before, RigPosition(2));
            Assert.Contains(" pos=0.00,0.00," + before.z.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " ", BoatLine(state, 2));

            // A finite but wild speed is capped at 250 m/s.
            Rigidbody rig = GameScene.GetBoat(1).HiddenPhysicsRig;
            // 400 m/s on boat 1's rig is brought to at most 250 within 2 frames; the 0.01 allows
            // for float error.
            rig.linearVelocity = new Vector3(0f, 0f, 400f);
            Run("frames 2");
            Assert.True(rig.linearVelocity.magnitude <= 250.01f);
        }

        [Fact]
        public void NoMotorHidesTheMotorAndSuperBigShowsAnEnlargedCloneInItsPlace()
        {
            BuySecondBoat();
            SaveManager.CurServerSave.MotorIndex = 2;
            Boat boat = GameScene.GetBoat(2);
            Renderer stock = GameScene.GetPartRenderer(boat, "motor");

            // Request 238 sets motor index 255 and hides the stock motor.
            Run("client 2 238");
            Assert.Equal(255, boat.MotorIndex);
            Assert.False(stock.gameObject.activeInHierarchy);

            // Request 237 sets motor index 254: an active clone at scale 2, while the stock motor
            // object stays active with its renderer off.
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
