/*
 * Checks heat damage, tinting, the hunting bonus, creature hits and aimed shots on boats through
 * host commands. Health is parsed from the fleet HUD line of a "state" dump, and the motor colour
 * from the boat 1 line. The constructor waits a second so that saved health is in place before any
 * test acts. One test reads a private static field of BoatDamageRouting by reflection.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>Issue 8: cooking by lava and grills, the hunting bonus, creature hits and aimed shots.</summary>
    public sealed class CookingAndBonusTests : GameTest
    {
        public CookingAndBonusTests()
        {
            Run("wait 1");
        }

        /// <summary>Boat N's health as the fleet HUD shows it (the original is the first fleet line).</summary>
        private int Health(string fleetName = "Original Boat")
        {
            // The 0.3 s wait lets the HUD refresh. The regex skips two pipe-separated columns and
            // captures the digits after "Health: ".
            Match match = Regex.Match(Run("wait 0.3", "state"), Regex.Escape(fleetName) + @" \| [^|]+ \| [^|]+ \| Health: (\d+)");
            Assert.True(match.Success, "no health in the HUD");
            return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        private static string Colour(string state, string part)
        {
            // The greedy .* does not cross a line break, so the match stays on boat 1's line and
            // yields its last six-digit colour for the part.
            return Regex.Match(state, "boat 1 .* " + part + "=([0-9A-F]{6})").Groups[1].Value;
        }

        [Theory]
        [InlineData("lava 1")]
        [InlineData("grill 1")]
        public void BoatBesideHeatCooksTintsAndTakesHeatDamage(string heat)
        {
            string motor = Colour(Run("state"), "motor");
            string output = Run(heat, "wait 2", "state");
            Assert.Contains("text \"1\"", output);
            Assert.NotEqual(motor, Colour(output, "motor"));
            int health = Health();
            // After 2 s beside the heat, boat 1 has lost between 3 and 6 of its 7500 health.
            Assert.InRange(health, 7494, 7497);
        }

        [Fact]
        public void HeatDamagesOnlyTheBoatNearIt()
        {
            // With money 1000, holding F8 adds "Custom Boat 1". The lava is placed by boat 1 only,
            // so the second boat keeps its full 7500.
            Run("money 1000", "hold F8 0.5", "wait 1", "lava 1", "wait 2");
            Assert.True(Health() < 7500);
            Assert.Equal(7500, Health("Custom Boat 1"));
        }

        [Fact]
        public void SaveRecordsTheOriginalBoatsCookness()
        {
            Run("lava 1", "wait 1.2");
            // Quitting writes the save, and the cookness line must then hold a value above 1.
            Host.Quit();
            string file = Directory.GetFiles(ConfigPath, "*.boats.txt")[0];
            Match line = Regex.Match(File.ReadAllText(file), @"^ORIGINALCOOKNESS\|([0-9.]+)$", RegexOptions.Multiline);
            Assert.True(line.Success);
            Assert.True(float.Parse(line.Groups[1].Value, CultureInfo.InvariantCulture) > 1f);
        }

        [Theory]
        [InlineData("drive 1")]
        [InlineData("walk 2 0.5 20")]
        public void KillFromABoatScoresTripleAndItsFishSellsForTriple(string board)
        {
            PlayerKillScore score = Player.LocalPlayer.GetComponent<PlayerKillScore>();
            // On foot, one catch sells for 50 and scores 40. From the boat the same catch adds 150
            // and 120, giving the totals of 200 and 160.
            Assert.Contains("money 50", Run("money 0", "catch", "sellfish", "state"));
            Assert.Equal(40, score.Score);

            Assert.Contains("money 200", Run(board, "catch", "sellfish", "state"));
            Assert.Equal(160, score.Score);
        }

        [Fact]
        public void NativeCreatureHitDamageIsObserved()
        {
            Run("catch");
            Assert.Equal(100f, (float)AccessTools.Field(typeof(BoatDamageRouting), "_lastObservedNativeCreatureDamage").GetValue(null));
        }

        [Fact]
        public void ShotAimedAtABoatDamagesIt()
        {
            string output = Run("fire 1", "state");
            // Exactly one popup of 35 appears, and health falls from 7500 to 7465.
            Assert.Single(Regex.Matches(output, "text \"35\""));
            Assert.Equal(7465, Health());
        }
    }
}
