/*
 * Drives the boat plug-in's controls through host command strings (key taps and holds, frame and
 * time waits, walking) and checks the result three ways: the text the state command prints,
 * objects found by path on the boat, and the boat save file in the test's config folder. Each test
 * starts from the fresh scene GameTest builds, where boat 1 waits at z 20 and F8 from its wheel
 * buys boat 2. Some tests end by scrolling or cycling back the boost or horn setting they changed.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>The driving controls, one short test a job, driven by keys and frames.</summary>
    public sealed class DrivingTests : GameTest
    {
        /// <summary>
        /// Reads the one boat save file in the config folder; Single throws when the pattern
        /// matches no file or several, so a test expecting a save fails if none was written.
        /// </summary>
        private string SaveFileText() =>
            File.ReadAllText(Directory.GetFiles(ConfigPath, "Syrolor.Boats.*.boats.txt").Single());

        /// <summary>
        /// Forward travel is read on z: boats start at z 20, and W drives them toward larger z in
        /// these tests.
        /// </summary>
        private static float Z(Boat boat) => boat.transform.position.z;

        [Fact]
        public void MFitsTheSuperBigMotorWithItsCloneAndMassAndSavesIt()
        {
            // buymotor 2 fits motor 2 first, so M swaps from a known motor, and the 0.3 s wait
            // comes before the checks.
            Run("buymotor 2", "drive 1", "tap M", "wait 0.3");
            Boat boat = GameScene.GetBoat(1);

            string state = Run("state");
            // M selects motor index 254, which the state line names Super Big Motor.
            Assert.Contains("motorIndex=254", state);
            Assert.Contains("Original Boat | Super Big Motor |", state);
            Transform clone = boat.transform.Find("VisualBoat/Motors/Syrolor Super Big Motor");
            Assert.NotNull(clone);
            // The clone's scale is 1.25 times 1.6, that is 2.0, the same value the routing tests
            // check for the client-requested clone.
            Assert.Equal(1.25f * 1.6f, clone.localScale.x, 3);
            // With the big motor the rig weighs 145; after Shift+M brings back motor 2 it weighs
            // 160, so the mass follows the fitted motor.
            Assert.Equal(145f, boat.HiddenPhysicsRig.mass);
            Assert.Contains("MOTOR|254", SaveFileText());

            // Holding Left Shift around M steps the other way, back to motor index 2.
            Run("press LeftShift", "tap M", "release LeftShift", "wait 0.3");
            Assert.Contains("motorIndex=2", Run("state"));
            Assert.Equal(160f, boat.HiddenPhysicsRig.mass);
        }

        [Fact]
        public void OCruisesTheBoatOnWithNobodyAtTheWheelAndRemembersThePower()
        {
            // O turns cruise on, and each PageUp raises cruise power; two taps give the 1.2 shown
            // in state and written as CRUISEPOWER to the save.
            Run("drive 1", "tap O", "tap PageUp", "tap PageUp", "wait 0.2");
            Assert.Contains("Cruise On | Anchor Raised", Run("state"));
            Assert.Contains("Cruise Power: 1.2", Run("state"));
            Assert.Contains("CRUISEPOWER|1.2", SaveFileText());

            // Standing by the wheel, the player turns the cruise heading with the arrows.
            Boat boat = GameScene.GetBoat(1);
            // After leave there is no driver, yet the arrows still steer: 3 s of cruising takes
            // the boat past z 30, and the right turn takes it past x 2.
            Run("leave", "hold RightArrow 0.5", "wait 3");
            Assert.Null(boat.Driver);
            Assert.True(Z(boat) > 30f, "cruising on: z=" + Z(boat));
            Assert.True(boat.transform.position.x > 2f, "turned right: x=" + boat.transform.position.x);
            // The motor audio is found under the motor renderer's grandparent, so this lookup
            // depends on the motor model's hierarchy; the sound must still play with nobody at the
            // wheel.
            AudioSource motorSound = GameScene.GetPartRenderer(boat, "motor").transform.parent.parent.GetComponentInChildren<AudioSource>();
            Assert.True(motorSound.isPlaying);
        }

        [Fact]
        public void PBesideABoatMakesItFollowTheDrivenBoatAndPAgainReleasesIt()
        {
            // Buys boat 2 from boat 1's wheel, then walks back to boat 1 at z 20 so that P acts on
            // it.
            Run("money 1000", "drive 1", "hold F8 0.5", "walk 0 0.5 20");
            Assert.Contains("Follow boat selected: Boat. Total followers: 1.", Run("tap P"));
            Assert.Contains("Follow boat deselected: Boat.", Run("tap P"));
            // A third P selects boat 1 again and leaves it following for the rest of the test.
            Run("tap P");

            Boat follower = GameScene.GetBoat(1);
            // While boat 2 is driven forward for 8 s, the follower must end past z 35 and left of
            // x -4, its slot behind and to the left.
            Run("drive 2", "hold W 8");
            Assert.Contains("Original Boat | Follow |", Run("state"));
            Vector3 at = follower.transform.position;
            Assert.True(at.z > 35f && at.x < -4f, "follower in its slot behind on the left: " + at);

            // Invariant culture keeps a decimal point in the walk command whatever the machine's
            // locale; standing at the follower, P releases it.
            Run(string.Format(CultureInfo.InvariantCulture, "walk {0} 0.5 {1}", at.x, at.z));
            Assert.Contains("Follow boat deselected: Boat.", Run("tap P"));
        }

        [Fact]
        public void EndDropsTheAnchorAndTheBoatStaysInItsSquare()
        {
            // End drops the anchor with a drift area 10 m square.
            Assert.Contains("Boat anchor dropped. Drift area: 10 m x 10 m", Run("drive 1", "tap End"));
            Run("hold W 6");
            Assert.Contains("Cruise Off | Anchor Dropped", Run("state"));
            // Starting at z 20, the boat is held at 25 after 6 s of throttle, which is half the 10
            // m side ahead of the drop point.
            Assert.Equal(25f, Z(GameScene.GetBoat(1)), 2);

            Assert.Contains("Boat anchor raised.", Run("tap End"));
            Run("hold W 2");
            // Once the anchor is raised, 2 s of W carries the boat past 26, beyond that edge.
            Assert.True(Z(GameScene.GetBoat(1)) > 26f);
        }

        [Fact]
        public void HPlaysTheHornFromTheBoatAndLeftAltHCyclesIt()
        {
            string first = Run("drive 1", "tap H");
            Boat boat = GameScene.GetBoat(1);
            AudioSource horn = boat.transform.Find("Syrolor Boat Horn Audio").GetComponent<AudioSource>();
            Assert.True(horn.isPlaying);
            // The horn sound in use at the start is not fixed, so the test accepts either clip and
            // works out which one is the other.
            bool wasDynamite = first.Contains("Boat horn Dynamite clip: Dynamite_Explosion");
            Assert.True(wasDynamite || first.Contains("Boat horn NPC Talk clip: NPC_Talk_01"), first);

            string other = wasDynamite ? "NPC Talk" : "Dynamite";
            // Left Alt with H switches to the other horn sound.
            Assert.Contains("Boat horn: " + other, Run("press LeftAlt", "tap H", "release LeftAlt"));
            // After 60 frames, H plays the newly chosen sound and names its clip.
            Assert.Contains("Boat horn " + other + " clip:", Run("frames 60", "tap H"));
            // Cycles the horn once more before the test ends.
            Run("press LeftAlt", "tap H", "release LeftAlt");
        }

        [Fact]
        public void CtrlRPutsTheBoatBackAtTheSpawnPoint()
        {
            // island sets the spawn point to 10,0,50; after 2 s of driving away, Ctrl+R and 10
            // frames put the boat back there.
            Run("island 10 0 50", "drive 1", "hold W 2");
            Run("press LeftControl", "tap R", "release LeftControl", "frames 10");
            // The 50.0 prefix matches a printed z of 50.00.
            Assert.Contains("pos=10.00,0.00,50.0", Run("state"));
        }

        [Fact]
        public void ShiftWithTheWheelBoostSendsTheBoatFaster()
        {
            Run("drive 1");
            // Fifteen scrolls down come first so that the three scrolls up start from the same low
            // point on each run and then read 2x.
            for (int i = 0; i < 15; i++) Run("scroll -1");
            Run("scroll 1", "scroll 1", "scroll 1");
            Assert.Contains("Boat Boost: 2x", Run("state"));

            Boat boat = GameScene.GetBoat(1);
            Run("hold W 2");
            // Distance covered from the start at z 20 with W alone.
            float plain = Z(boat) - 20f;
            // Ctrl+R returns the boat to z 20, so both runs start from the same place.
            Run("press LeftControl", "tap R", "release LeftControl", "frames 10");
            Run("press LeftShift", "hold W 2", "release LeftShift");
            float boosted = Z(boat) - 20f;
            // Shift applies the 2x boost; the boosted run must cover more than 1.6 times the plain
            // one, which leaves room below the full factor of 2.
            Assert.True(boosted > plain * 1.6f, "plain " + plain + " boosted " + boosted);
            // Scrolls back the three steps taken above.
            Run("scroll -1", "scroll -1", "scroll -1");
        }

        [Fact]
        public void DrivingBurnsFuelAndAnEmptyTankGivesNoThrust()
        {
            // drive 2 takes the bought Custom Boat 1, which starts with 0.50 L of fuel.
            Run("money 1000", "drive 1", "hold F8 0.5", "drive 2", "wait 0.3");
            Assert.Contains("Custom Boat 1 | Driving/Player | Fuel: 0.50 L", Run("state"));
            // Full boost with Shift for 16 s empties the tank.
            for (int i = 0; i < 15; i++) Run("scroll 1");
            Run("press LeftShift", "hold W 16", "release LeftShift", "wait 3");
            // An empty tank wraps the state line's fuel text in a color tag and reads 0.00 L.
            Assert.Contains("Custom Boat 1 | Driving/Player | <color=#FF", Run("state"));
            Assert.Contains("Fuel: 0.00 L</color>", Run("state"));

            Boat boat = GameScene.GetBoat(2);
            float before = Z(boat);
            Run("hold W 2");
            // With the tank empty, 2 s of W moves the boat less than 1 m.
            Assert.True(Z(boat) - before < 1f, "moved " + (Z(boat) - before));
            // Scrolls the boost back down.
            for (int i = 0; i < 15; i++) Run("scroll -1");
        }

        [Fact]
        public void GHidesTheRadarAndLeftAltArrowsAndPageUpPlaceItAndSaveIt()
        {
            // G hides the radar object and saves RADAR|0; a second G shows it again.
            Run("drive 1", "tap G");
            GameObject radar = GameScene.GetBoat(1).transform.Find("VisualBoat/Radar").gameObject;
            Assert.False(radar.activeSelf);
            Assert.Contains("RADAR|0", SaveFileText());
            Run("tap G");
            Assert.True(radar.activeSelf);

            // Left Alt with the arrows, some of them with Shift, moves and turns the radar; the
            // save then holds offset 0, 0.025, 0.05 and turn 5.
            Run("press LeftAlt", "tap RightArrow", "tap RightArrow", "press LeftShift", "tap UpArrow", "tap RightArrow", "release LeftShift");
            // PageUp while Left Alt is held scales the radar to 1.25.
            Assert.Contains("Radar scale: 1.25x", Run("tap PageUp", "release LeftAlt"));
            // The local position is compared within 1 mm rather than by exact float equality.
            Assert.True((radar.transform.localPosition - new Vector3(0f, 1.625f, -0.15f)).magnitude < 0.001f);
            Assert.Equal(1.25f, radar.transform.localScale.x, 3);
            string saved = SaveFileText();
            Assert.Contains("RADAR|1", saved);
            Assert.Contains("RADARPOS|0|0.025|0.05", saved);
            Assert.Contains("RADARROT|5", saved);
            Assert.Contains("RADARSCALE|1.25", saved);
        }

        [Fact]
        public void CtrlPageUpScalesTheSteeringWheelAndSavesIt()
        {
            // Left Control stays held across the taps; each PageUp adds 0.10 to the wheel scale
            // and PageDown takes 0.10 off: 1.10, then 1.20, then back to 1.10.
            Run("drive 1", "press LeftControl");
            Assert.Contains("Steering Wheel scale: 1.10x", Run("tap PageUp"));
            Assert.Contains("Steering Wheel scale: 1.20x", Run("tap PageUp"));
            Assert.Contains("Steering Wheel scale: 1.10x", Run("tap PageDown", "release LeftControl"));
            Assert.Equal(1.1f, GameScene.GetBoat(1).transform.Find("VisualBoat/SteeringWheel").localScale.x, 3);
            // The saved scale is written as 1.1.
            Assert.Contains("STEERINGWHEELSCALE|1.1", SaveFileText());
        }

        [Fact]
        public void NumberKeysSelectTheSlotAndBPicksTheNextBaitWhileDriving()
        {
            PlayerInventory inventory = Player.LocalPlayer.Inventory;
            // Out of the seat, Alpha2 leaves no slot selected (-1).
            Run("tap Alpha2");
            Assert.Equal(-1, inventory.SelectedSlot);

            Run("drive 1", "tap Alpha2");
            // At the wheel, Alpha2 selects slot index 1, which holds the Machete.
            Assert.Equal(1, inventory.SelectedSlot);
            Assert.Equal("Machete", Player.LocalPlayer.Holding.HeldItem.name);
            // Each B moves the current bait on by one: 1, then 2.
            Run("tap B");
            Assert.Equal(1, inventory.CurrentBait);
            Run("tap B");
            Assert.Equal(2, inventory.CurrentBait);
        }

        [Fact]
        public void HoldingEThreeSecondsTakesThePlayerOutOfTheSeat()
        {
            // Holding E for 2 s keeps the player at the wheel.
            Run("drive 1", "hold E 2");
            Assert.Contains("driver=Player", Run("state"));
            // A further 3.2 s passes the 3-second mark, which resets the interaction and leaves no
            // driver.
            string output = Run("hold E 3.2");
            Assert.Contains("Boat interaction state reset after holding E for 3 seconds.", output);
            Assert.Contains("driver=-", Run("state"));
            Assert.Null(Player.LocalPlayer.DrivenBoat);
        }

        [Fact]
        public void FBesideABoatShowsItsInfoPanel()
        {
            // Standing beside boat 1 at z 18 and holding F shows its info panel.
            Run("walk 0 0.5 18", "press F", "frames 5");
            string state = Run("state");
            Assert.Contains("text \"Original Boat\"", state);
            Assert.Contains("Value:</color> <b>200</b>", state);
            Assert.Contains("Type:</color> Default Motor", state);
            Assert.Contains("Health", state);
            Assert.Contains("Fuel", state);

            // Walking away to 50, 50 removes the panel while F is still held.
            Run("walk 50 0.5 50", "frames 2");
            Assert.DoesNotContain("text \"Original Boat\"", Run("state"));
            Run("release F");
        }

        [Fact]
        public void HeldQKeepsTheSeatAndTheHeldItemRidesAlongWithoutSkinChanges()
        {
            // With W held for 30 frames and then Q held as well, leave does nothing.
            Run("drive 1", "press W", "frames 30", "press Q");
            Assert.Contains("leave: nothing happened", Run("leave"));
            // The boat's private smoothed input, read by reflection, still has a full forward y of
            // 1.
            Assert.Equal(1f, ((Vector2)AccessTools.Field(typeof(Boat), "_curSmoothedInput").GetValue(GameScene.GetBoat(1))).y);
            Assert.Contains("driver=Player", Run("state"));
            Run("release Q", "release W");

            // Selects slot 3 and holds K for two frames; the held item's skin index must stay 0
            // while the boat drives for 2 s.
            Run("tap Alpha3", "press K", "frames 2", "release K", "hold W 2");
            Item disc = Player.LocalPlayer.Holding.HeldItem;
            Boat boat = GameScene.GetBoat(1);
            Assert.Equal(0, (int)AccessTools.Property(typeof(Item), "SkinIndex").GetValue(disc));
            // The boat moves forward faster than 2 m/s, and the held item's rigid body matches
            // that z speed to one decimal place.
            Assert.True(boat.Velocity.z > 2f);
            Assert.Equal(boat.Velocity.z, disc.Rig.linearVelocity.z, 1);
            Transform player = Player.LocalPlayer.transform;
            // The hold point is 0.35 right, 1.3 up and 0.6 ahead in the player's frame, and the
            // item must stay within 0.5 m of it.
            Vector3 hold = player.position + player.rotation * new Vector3(0.35f, 1.3f, 0.6f);
            Assert.True((disc.transform.position - hold).magnitude < 0.5f, "disc at " + disc.transform.position + " hold " + hold);

            // With Q released, leave works and the seat is empty.
            Assert.DoesNotContain("nothing happened", Run("leave"));
            Assert.Contains("driver=-", Run("state"));
        }
    }
}
