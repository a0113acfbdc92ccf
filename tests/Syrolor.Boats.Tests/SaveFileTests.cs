/*
 * Checks the plug-in's boat save file for each game save: which file a save context uses, what the
 * header lines and 35-column boat lines hold, and how boats come back with position, health and
 * fuel after a load, a restart or an island change. SavePath finds the n-th file path in the
 * plug-in's load messages in Output, BoatLines keeps only lines with exactly 35 columns, and
 * BoatLine with Field pulls one key=value out of a boat's state line. Names and owners are stored
 * as Base64 of their UTF-8 text, so Name1 and Base64 build the expected columns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>The boat save file: one per game save, autosave, restore on load, island change.</summary>
    public sealed class SaveFileTests : GameTest
    {
        private static readonly string Name1 = Base64("Custom Boat 1");

        [Fact]
        public void EachGameSaveHasItsOwnBoatFile()
        {
            // Buying a boat writes its line with the Base64 name in column 2.
            Run("money 1000", "hold F8 0.5");
            string first = SavePath(1);
            Assert.Contains(BoatLines(first), line => line.Split('|')[2] == Name1);

            // load other switches to a second save context, which gets its own file path and
            // starts without the bought boat.
            string output = Run("load other", "wait 1");
            string other = SavePath(2);
            Assert.NotEqual(first, other);
            Assert.Contains("Boat save file does not exist yet; it will be created at " + other, output);
            Assert.DoesNotContain("Custom Boat 1", Run("state"));
            // The first file still has its single boat line after the switch.
            Assert.Single(BoatLines(first));
        }

        [Fact]
        public void SaveWritesTheHeaderAndOneLineABoatEveryFiveSecondsAndOnQuit()
        {
            // Custom Boat 1 is boat 2: it gets skin 5 and 300 damage, and the Original Boat, boat
            // 1, takes 200; at once the file still shows 7500 health in column 21.
            Run("money 1000", "hold F8 0.5", "client 2 5", "shoot 2 300", "shoot 1 200");
            string path = SavePath(1);
            Assert.Equal("7500", BoatLines(path).Single().Split('|')[21]);

            // After 6 s the autosave has run: anchor and original-boat header lines come first,
            // then 7500 - 300 = 7200 for the custom boat and 7500 - 200 = 7300 for the original.
            Run("wait 6");
            string[] lines = File.ReadAllLines(path);
            Assert.Equal("ANCHOR|0|0|20", lines[0]);
            Assert.Contains("ORIGINALHEALTH|7300", lines);
            Assert.Contains("ORIGINALFUEL|1.5", lines);
            string[] columns = BoatLines(path).Single().Split('|');
            Assert.Equal(35, columns.Length);
            Assert.Equal(Base64("fishnet:0"), columns[1]);
            Assert.Equal(Name1, columns[2]);
            // Columns 3 to 5 hold the position 0, 0, 30, and column 18 holds the skin 5.
            Assert.Equal(new[] { "0", "0", "30" }, columns.Skip(3).Take(3));
            Assert.Equal("5", columns[18]);
            Assert.Equal("7200", columns[21]);

            // Another 300 damage and then quit: the file now reads 6900.
            Run("shoot 2 300");
            Host.Quit();
            Assert.Equal("6900", BoatLines(path).Single().Split('|')[21]);
        }

        [Fact]
        public void BoughtBoatIsBackWithItsLooksPoseHealthAndFuelAfterLoadingTheSaveAgain()
        {
            Run("money 1000", "hold F8 0.5", "client 2 5", "shoot 2 300", "shoot 1 200", "wait 6");
            // The wait 6 above writes the damaged state before the save is switched away and back.
            string before = BoatLine(Run("state"), "Custom Boat 1");

            Assert.DoesNotContain("Custom Boat 1", Run("load other", "wait 1", "state"));

            string state = Run("load first", "wait 6", "state");
            string after = BoatLine(state, "Custom Boat 1");
            // After load first, the boat returns at the same position with skin 5 and its health
            // and fuel.
            Assert.Equal(Field(before, "pos"), Field(after, "pos"));
            Assert.Equal("5", Field(after, "skin"));
            Assert.Contains("Custom Boat 1 | Idle | Fuel: 0.50 L | Health: 7200", state);
            Assert.Contains("Original Boat | Idle | Fuel: 1.50 L | Health: 7300", state);
        }

        [Fact]
        public void BoughtBoatIsBackAfterQuitAndANewRun()
        {
            Run("money 1000", "hold F8 0.5", "shoot 2 300");
            string before = BoatLine(Run("state"), "Custom Boat 1");

            // Restart quits and runs again on the same config folder; 750 money after the 1000
            // shows the purchase was kept.
            Restart();
            string state = Run("wait 6", "state");
            Assert.Equal(Field(before, "pos"), Field(BoatLine(state, "Custom Boat 1"), "pos"));
            Assert.Contains("Custom Boat 1 | Idle | Fuel: 0.50 L | Health: 7200", state);
            Assert.Contains("money 750", state);
        }

        [Fact]
        public void LoadDropsShortAndMalformedLinesClampsValuesAndKeepsNameAndOwner()
        {
            string path = SavePath(1);
            Run("load other");
            string owner = Base64("fishnet:7");
            // The tail supplies columns 10 to 34, and its health column, 21, holds 99999.
            string tail = "|0|0|0|1|1|0|0|0|5|0|14|99999|9|14|255|255|0|1|0|0|0|0|0|1|1";
            // Only rec-a is whole: rec-b has 9 columns, rec-c has abc as its x, and the last
            // ANCHOR line is short.
            File.WriteAllLines(path, new[]
            {
                "ANCHOR|0|0|20",
                "rec-a|" + owner + "|" + Base64("Custom Boat 3") + "|6|0|44|0|0.70710677|0|0.70710677" + tail,
                "rec-b|" + owner + "|" + Base64("Custom Boat 4") + "|8|0|44|0|0|0",
                "rec-c|" + owner + "|" + Base64("Custom Boat 5") + "|abc|0|44|0|0|0|1" + tail,
                "ANCHOR|1|2",
            });

            // One record loads at 6, 0, 44 with health clamped to 7500; the short and malformed
            // lines are dropped.
            string output = Run("load first", "wait 6", "state");
            Assert.Contains("Loaded 1 custom boat record(s)", output);
            Assert.Equal("6.00,0.00,44.00", Field(BoatLine(output, "Custom Boat 3"), "pos"));
            Assert.Contains("Custom Boat 3 | Idle | Fuel: 5.00 L | Health: 7500", output);
            Assert.DoesNotContain("Custom Boat 4", output);
            Assert.DoesNotContain("Custom Boat 5", output);

            Host.Quit();
            // After quit, the saved line keeps rec-a's id, owner and name as written.
            string[] columns = BoatLines(path).Single().Split('|');
            Assert.Equal(new[] { "rec-a", owner, Base64("Custom Boat 3") }, columns.Take(3));
        }

        [Fact]
        public void IslandChangeStopsUndrivenBoatsMarksThemLeftBehindAndSaves()
        {
            // Buys two boats, drives Custom Boat 1 a little and leaves it, then takes the wheel of
            // Custom Boat 2.
            Run("money 1000", "hold F8 0.5", "hold F8 0.5", "drive 2", "hold W 1", "leave", "wait 0.5", "drive 3");
            string output = Run("island 100 0 300", "wait 1", "state");
            Assert.Contains("Island transition complete", output);
            string stopped = Field(BoatLine(output, "Custom Boat 1"), "pos");
            // Custom Boat 1 has stopped: its position does not change over 2 more seconds.
            Assert.Equal(stopped, Field(BoatLine(Run("wait 2", "state"), "Custom Boat 1"), "pos"));

            string path = SavePath(1);
            // The header anchor follows the new island, and column 10 marks the undriven boat left
            // behind (1) and the driven one 0.
            Assert.Equal("ANCHOR|100|0|300", File.ReadAllLines(path)[0]);
            string[] lines = BoatLines(path);
            Assert.Equal("1", lines.Single(line => line.Split('|')[2] == Name1).Split('|')[10]);
            Assert.Equal("0", lines.Single(line => line.Split('|')[2] == Base64("Custom Boat 2")).Split('|')[10]);
        }

        [Fact]
        public void ABoatBoughtWhileTheIslandChangeWaitsOnEachBoatLetsItFinish()
        {
            // F8 is pressed again and held for 0.26 s, so the third purchase completes during the
            // island change.
            Run("money 1000", "drive 1", "hold F8 0.5", "hold F8 0.5", "press F8", "wait 0.26");
            string output = Run("island 100 0 100", "wait 0.3", "release F8");
            Assert.Contains("Bought Custom Boat 3", output);
            Assert.Contains("Island transition complete", output);
        }

        /// <summary>The boat file of the n-th save context the plug-in loaded.</summary>
        private string SavePath(int n)
        {
            // Each load message names a 16-hex-digit save id and the file path; match n - 1 gives
            // the n-th context.
            MatchCollection loads = Regex.Matches(Output, @"Loaded boat data for map/save [0-9a-f]{16} from (\S+)");
            return loads[n - 1].Groups[1].Value;
        }

        private static string[] BoatLines(string path)
        {
            // Header lines have fewer columns, so only 35-column lines count as boats.
            return File.ReadAllLines(path).Where(line => line.Split('|').Length == 35).ToArray();
        }

        private static string BoatLine(string state, string name)
        {
            // Single throws unless exactly one boat line carries the quoted name.
            return state.Split('\n').Single(line => line.StartsWith("boat ") && line.Contains("\"" + name + "\""));
        }

        private static string Field(string boatLine, string key)
        {
            // Returns an empty string when the key is absent.
            return Regex.Match(boatLine, " " + key + @"=(\S+)").Groups[1].Value;
        }

        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }
}
