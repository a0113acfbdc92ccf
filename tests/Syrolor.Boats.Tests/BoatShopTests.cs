/*
 * Game tests for buying, selling, repairing and refuelling boats, each of which sends a script of
 * commands through Run and reads back the text it returns. The `state` dump is picked apart by the
 * helpers below: the money line, the boat lines and the boat HUD's text line. Most tests start
 * with a `money` command and `drive 1` so the prices can be traced from a known balance. The boats
 * save file under ConfigPath is read to check which boat names are still stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>Buying, selling, repairing and refuelling boats, and the boat HUD (issue 3).</summary>
    public sealed class BoatShopTests : GameTest
    {
        /// <summary>
        /// Multiline lets ^ match the money line anywhere in the dump, and the optional minus sign
        /// lets a negative balance parse.
        /// </summary>
        private static int Money(string state) => int.Parse(Regex.Match(state, @"^money (-?\d+)", RegexOptions.Multiline).Groups[1].Value);

        /// <summary>The boat HUD's text line of a state, or null when it is not shown.</summary>
        private static string Hud(string state) => state.Split('\n').FirstOrDefault(line => line.StartsWith("text \"") && line.Contains(" Boats\\nFleet:"));

        /// <summary>
        /// Every boat, spawned or not, gives one line starting with "boat ", so the count of these
        /// lines is the fleet size.
        /// </summary>
        private static string[] BoatLines(string state) => state.Split('\n').Where(line => line.StartsWith("boat ")).ToArray();

        /// <summary>
        /// Single throws unless exactly one boats file exists, so a test fails loudly if the save
        /// layout changes.
        /// </summary>
        private string SaveFile() => File.ReadAllText(Directory.GetFiles(ConfigPath, "*.boats.txt").Single());

        /// <summary>Boat names are stored Base64 in a record of the save file.</summary>
        private static string SavedName(string name) => Convert.ToBase64String(Encoding.UTF8.GetBytes(name));

        /// <summary>
        /// With no side key the boat appears 30 ahead, and with an arrow key held it appears 4.5 to
        /// that side and 20 ahead.
        /// </summary>
        [Theory]
        [InlineData("", "0.00,0.00,30.00")]
        [InlineData("LeftArrow", "-4.50,0.00,20.00")]
        [InlineData("RightArrow", "4.50,0.00,20.00")]
        public void HoldingF8WhileDrivingBuysACustomBoatBesideOrAheadAndSavesIt(string sideKey, string position)
        {
            Run("money 1000", "drive 1");
            // The side key is pressed before the F8 hold and released after it, so it is down for
            // the whole purchase.
            if (sideKey != "") Run("press " + sideKey);
            string log = Run("hold F8 0.5");
            if (sideKey != "") Run("release " + sideKey);
            string state = Run("state");

            Assert.Contains("Bought Custom Boat 1 for 250 game money.", log);
            // 1000 minus the 250 price leaves 750.
            Assert.Equal(750, Money(state));
            // The trailing space ends the position field, so a longer number there cannot match.
            Assert.Contains("boat 2 \"Custom Boat 1\" spawned=1 active=1 pos=" + position + " ", state);
            Assert.Contains(SavedName("Custom Boat 1"), SaveFile());
        }

        [Fact]
        public void TappingF8TogglesTheHudColourDetailsWithoutBuying()
        {
            Run("money 1000", "drive 1", "tap F8", "wait 0.3");
            string shown = Run("state");
            Run("tap F8", "wait 0.3");
            string hidden = Run("state");

            // The HUD text is dumped with its line breaks as a literal backslash-n, hence the
            // doubled backslashes.
            Assert.Contains("\\nBoat: Skin 0 | Motor: Original | Radar: Original\\nSteering Wheel: Default | Throttle: Default\\n", Hud(shown));
            Assert.DoesNotContain("Steering Wheel:", Hud(hidden));
            // A single boat line and the unchanged 1000 show that tapping F8, unlike holding it,
            // buys nothing.
            Assert.Single(BoatLines(hidden));
            Assert.Equal(1000, Money(hidden));
        }

        [Fact]
        public void HoldingDeleteBesideAPurchasedBoatSellsItButNeverTheOriginal()
        {
            Run("money 1000", "drive 1", "hold F8 0.5");
            // The first Delete is held while driving the original boat, which must be refused.
            string original = Run("hold Delete 0.5", "state");
            // The bought boat sits at 0,0,30, so this spot puts the player beside it.
            Run("walk 1.5 0 30", "wait 0.3");
            string log = Run("hold Delete 0.5");
            string state = Run("state");

            Assert.Contains("The original/base-game boat cannot be sold or deleted.", original);
            Assert.Equal(750, Money(original));
            // 750 after the purchase plus 226 from the sale gives 976.
            Assert.Contains("Sold the currently driven boat for 225 plus 1 fuel money = 226 total.", log);
            Assert.Equal(976, Money(state));
            // The search for a quote starts after the opening one at index 7, so each line is cut
            // just after the boat's name.
            Assert.Equal(new[] { "boat 1 \"Boat\"" }, BoatLines(state).Select(line => line.Substring(0, line.IndexOf('"', 8) + 1)));
            Assert.DoesNotContain(SavedName("Custom Boat 1"), SaveFile());
        }

        [Fact]
        public void HoldingF9SellsEveryPurchasedBoatAndKeepsTheOriginal()
        {
            Run("money 1000", "drive 1", "hold F8 0.5", "hold F8 0.5");
            string log = Run("hold F9 0.5");
            string state = Run("state");

            // Two boats at 250 each take 1000 down to 500, and 452 is two sales of 226 each,
            // giving 952.
            Assert.Contains("Sold 2 spawned purchased boat(s) for 452. The original boat was kept.", log);
            Assert.Equal(952, Money(state));
            Assert.Single(BoatLines(state));
            Assert.DoesNotContain(SavedName("Custom Boat 1"), SaveFile());
            Assert.DoesNotContain(SavedName("Custom Boat 2"), SaveFile());
        }

        [Fact]
        public void SellingIsRefusedUntilTheBaseBoatIsUnlocked()
        {
            // A hand-written save with the base boat locked is put in the saves folder so that
            // `load locked` can open it.
            Directory.CreateDirectory(Path.Combine(ConfigPath, "saves"));
            File.WriteAllText(Path.Combine(ConfigPath, "saves", "locked.save.txt"), "UnlockedBoat=False\n");
            Run("load locked", "money 1000", "drive 1", "hold F8 0.5");

            Assert.Contains("F9 cannot remove boats until the base game boat is unlocked.", Run("hold F9 0.5"));
            // Both boats are still listed because the F9 sale was refused.
            Assert.Equal(2, BoatLines(Run("state")).Length);
        }

        [Fact]
        public void ABoughtBoatIsUnlockedSoAGameSaveAtItsWheelKeepsSellingOpen()
        {
            // The game saves the unlock of the boat its manager holds: here the bought one.
            Run("money 1000", "drive 1", "hold F8 0.5", "leave", "drive 2", "load second", "load first", "wait 5");

            Assert.Contains("Sold 1 spawned purchased boat(s) for 226.", Run("hold F9 0.5"));
        }

        [Fact]
        public void HoldingInsertRepairsADamagedBoatForItsCost()
        {
            // Shooting 3750 damage takes the bought boat to half of its 7500 health.
            Run("money 1000", "drive 1", "hold F8 0.5", "leave", "drive 2", "shoot 2 3750");
            string log = Run("hold Insert 0.5");
            string state = Run("state");

            Assert.Contains("Boat repaired to 7500 health for 120 game money.", log);
            // 750 after the purchase minus the 120 repair leaves 630.
            Assert.Equal(630, Money(state));
            Assert.Contains("\\nCustom Boat 1 | Driving/Player | Fuel: 0.50 L | Health: 7500", Hud(state));
        }

        [Fact]
        public void TappingHomeBuysFuelAndHoldingItSellsFuelEveryFourTenths()
        {
            Run("money 100", "drive 1");
            string bought = Run("tap Home");
            string sold = Run("hold Home 1.3");
            string state = Run("wait 0.3", "state");

            Assert.Contains("Bought 0.5 Liter of boat fuel for 1 game money. Fuel: 2 / 5 Liter.", bought);
            // The 1.3 second hold sells exactly three times, taking the fuel from 2 L down to 0.5
            // L.
            Assert.Equal(3, Regex.Matches(sold, "Sold 0.50 Liter of boat fuel for 1 game money").Count);
            Assert.Contains("Fuel: 0.5 / 5 Liter.", sold);
            // 100 minus 1 for the bought fuel plus 3 from the sales gives 102.
            Assert.Equal(102, Money(state));
            Assert.Contains("Original Boat | Driving/Player | Fuel: 0.50 L", Hud(state));
        }

        [Fact]
        public void TheHudShowsTheBoatAndFleetWhileNearAndHidesAwayFromBoats()
        {
            Run("money 1000", "drive 1", "hold F8 0.5", "wait 1");
            string driving = Run("state");
            // The HUD object is found while it is shown, so the Canvas check below can still reach
            // it after the player walks away.
            GameObject hud = GameObject.Find("Syrolor Boat Boost HUD");
            Run("walk 100 0 100", "wait 0.5");
            string away = Run("state");

            Assert.Equal("text \"Original Boat | Default Motor | Cruise Off | Anchor Raised\\n"
                + "Boat Boost: 1.25x | Speed: 0.0 km/h | Cruise Power: 0.0\\n2/10 Boats\\nFleet:\\n"
                + "Original Boat | Driving/Player | Fuel: 1.50 L | Health: 7500\\n"
                + "Custom Boat 1 | Idle | Fuel: 0.50 L | Health: 7500\"", Hud(driving));
            Assert.NotNull(hud.GetComponent<Canvas>());
            // 100 units away no boat is near, so the HUD text line is gone from the dump.
            Assert.Null(Hud(away));
        }

        [Fact]
        public void TheTenthBoatIsRefusedBecauseTheOriginalCounts()
        {
            Run("money 5000", "drive 1");
            // Nine purchases plus the original make ten boats, so the next one is over the limit.
            for (int i = 0; i < 9; i++) Run("hold F8 0.5");
            string log = Run("hold F8 0.5");
            string state = Run("state");

            Assert.Contains("You already have the maximum of 10 boats.", log);
            Assert.Equal(10, BoatLines(state).Length);
            // Only the nine successful purchases were charged: 5000 minus 2250 leaves 2750.
            Assert.Equal(5000 - 9 * 250, Money(state));
        }

        [Fact]
        public void BuyingAndRepairingAreRefusedWithoutMoneyAndAWholeBoatCostsNothing()
        {
            Run("money 249", "drive 1");
            string buy = Run("hold F8 0.5");
            string whole = Run("hold Insert 0.5");
            // After the shot the balance is set one short of the 95 repair price.
            Run("shoot 1 3750", "money 94");
            string repair = Run("hold Insert 0.5");
            string state = Run("state");

            Assert.Contains("You need 250 game money to buy a boat.", buy);
            Assert.Contains("Boat health is already 7500. No repair needed and no money was charged.", whole);
            Assert.Contains("You need 95 game money to repair this boat.", repair);
            Assert.Single(BoatLines(state));
            Assert.Equal(94, Money(state));
        }

        [Fact]
        public void TheSellValueFollowsHealthRoundedUp()
        {
            Run("money 1000", "drive 1", "hold F8 0.5", "leave", "drive 2", "shoot 2 3750");
            string log = Run("hold Delete 0.5");

            // At half health the 225 value becomes 112.5, rounded up to 113, and 1 more for fuel
            // makes 114; 750 plus 114 gives 864.
            Assert.Contains("Sold the currently driven boat for 113 plus 1 fuel money = 114 total.", log);
            Assert.Equal(864, Money(Run("state")));
        }

        [Fact]
        public void FuelIsBoughtUpToFiveLitresAndSoldWhileHalfALitreIsLeft()
        {
            Run("money 100", "drive 1");
            // Starting from 1.5 L, six buys of 0.5 L reach 4.5 L, so the next buy fills the tank
            // to 5 L and the one after is refused.
            for (int i = 0; i < 6; i++) Run("tap Home");
            string toFull = Run("tap Home");
            string overFull = Run("tap Home");
            Run("money 1000", "hold F8 0.5", "leave", "drive 2");
            // A new boat holds only 0.5 L, so a one-second hold sells once and then hits the
            // half-litre minimum.
            string sold = Run("hold Home 1");

            Assert.Contains("Fuel: 5 / 5 Liter.", toFull);
            Assert.Contains("Boat fuel is above 4.50 Liter, so no more fuel can be purchased.", overFull);
            Assert.Single(Regex.Matches(sold, "Sold 0.50 Liter of boat fuel"));
            Assert.Contains("Boat needs at least 0.50 Liter of fuel to sell. Fuel: 0.00 / 5 Liter.", sold);
        }
    }
}
