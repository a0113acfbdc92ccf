/*
 * Exercises every kind of boat damage through host commands, starting from 7500 health. Each hit
 * is checked both by its damage popup, a "text" line in the state dump, and by the health parsed
 * from the fleet HUD. Some tests reach private static members of the plug-in and the game by
 * reflection, either to observe counters or to force a fallback path. The last tests follow a
 * destroyed boat through sinking, removal, the respawn fee and the pruning of its save record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>Issue 8: the game's weapons and collisions damage boats; a destroyed boat sinks and goes.</summary>
    public sealed class DamageTests : GameTest
    {
        public DamageTests()
        {
            // The plug-in restores the saved health on its first frames; the player starts after that.
            Run("wait 1");
        }

        /// <summary>The original boat's health as the fleet HUD shows it.</summary>
        private int Health()
        {
            // The 0.3 s wait lets the HUD refresh before the health is read.
            Match match = Regex.Match(Run("wait 0.3", "state"), @"Original Boat \| [^|]+ \| [^|]+ \| Health: (\d+)");
            Assert.True(match.Success, "no health in the HUD");
            return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void ProjectileOnTheHullTakesItsDamage()
        {
            string output = Run("shoot 1 50", "state");
            Assert.Contains("text \"50\"", output);
            Assert.Equal(7450, Health());
        }

        [Fact]
        public void FistTakesOneAndMeleeItsSharpness()
        {
            Assert.Contains("text \"1\"", Run("punch 1", "state"));
            Assert.Equal(7499, Health());
            Assert.Contains("text \"25\"", Run("melee 1 25", "state"));
            Assert.Equal(7474, Health());
        }

        [Fact]
        public void ThrownDiscTakesThirtyOnceAThrow()
        {
            Assert.Contains("text \"30\"", Run("disc 1", "state"));
            Assert.Equal(7470, Health());

            // The same throw bounces back into the hull as fast: no second hit.
            Disc disc = UnityEngine.Object.FindObjectsByType<Disc>(FindObjectsSortMode.None)[0];
            Collider hull = GameScene.GetBoat(1).transform.Find("HullCollider").GetComponent<Collider>();
            disc.GetComponent<Rigidbody>().linearVelocity = Vector3.right * 12f;
            Physics.ReportCollision(disc.GetComponent<Collider>(), hull, Vector3.right * 12f, hull.bounds.ClosestPoint(disc.transform.position));
            Assert.Equal(7470, Health());

            // A new throw counts again: 7470 − 30 = 7440.
            Run("disc 1");
            Assert.Equal(7440, Health());
        }

        [Fact]
        public void ExplosionDamageFallsOffWithDistance()
        {
            // Inside the hull the blast takes its whole 1000; 3.25 m from the bow, 736.
            string output = Run("explode 0 0 22", "state");
            Assert.True(output.Contains("text \"1000\""), output);
            Assert.Equal(6500, Health());

            // A blast 3.25 m from the bow takes 736, so 6500 − 736 = 5764.
            Run("explode 0 0 26");
            Assert.Equal(5764, Health());

            // Beyond the 8 m reach, nothing.
            Run("explode 0 0 40");
            Assert.Equal(5764, Health());

            // Two reports of one blast (same place within 0.18 s) count once.
            Run("explode 0 0 22", "explode 0 0 22");
            Assert.Equal(4764, Health());
        }

        [Fact]
        public void CollisionsFromThreeAndAHalfMetresASecondTakeDamageBySpeed()
        {
            // A bump at 8 m/s takes 60. A bump at 3.4 m/s takes nothing, 3.5 m/s takes 2, 10 m/s
            // takes 115 and 40 m/s takes 500.
            Assert.Contains("text \"60\"", Run("bump 1 8", "state"));
            Assert.Equal(7440, Health());

            Run("bump 1 3.4");
            Assert.Equal(7440, Health());
            Run("wait 0.3", "bump 1 3.5");
            Assert.Equal(7438, Health());
            Run("wait 0.3", "bump 1 10");
            Assert.Equal(7325, Health());
            Run("wait 0.3", "bump 1 40");
            Assert.Equal(6825, Health());
        }

        [Fact]
        public void HitShowsTheDamageNumberHitMarkerAndHitSound()
        {
            PropertyInfo markers = AccessTools.Property(typeof(PlayerUI), "HitMarkerCount");
            PropertyInfo played = AccessTools.Property(typeof(AudioManager), "PlayedClips");
            // Counts are read before the hit so that the check looks for exactly one new marker.
            int before = (int)markers.GetValue(null);

            Assert.Contains("text \"1000\"", Run("explode 0 0 22", "state"));
            Assert.Equal(before + 1, (int)markers.GetValue(null));
            IReadOnlyList<string> clips = (IReadOnlyList<string>)played.GetValue(null);
            // The last played clip must be the punch hit sound.
            Assert.Equal("Audio/Hits/Punch_Hit", clips[clips.Count - 1]);
        }

        [Fact]
        public void WithoutTheGameDamageNumberATextMeshPopsUp()
        {
            Type bridge = typeof(BoatDamageRouting).Assembly.GetType("Syrolor.Boats.BoatNativeAttackBridge");
            FieldInfo method = AccessTools.Field(bridge, "_nativeDamageTextMethod");
            FieldInfo searched = AccessTools.Field(bridge, "_nativePopupSearched");
            // Clearing the cached method and marking the search as done makes the bridge fall back
            // to its own TextMesh popup.
            method.SetValue(null, null);
            searched.SetValue(null, true);
            Assert.Contains("text \"50\"", Run("shoot 1 50", "state"));
            Assert.Null(GameObject.Find("DamageNumber"));
            Assert.Equal("50", GameObject.Find("Syrolor Boat Damage Text").GetComponent<TextMesh>().text);
        }

        [Fact]
        public void BoatSmokesAtTwentyPercentHealthOrLess()
        {
            // 7500 − 5990 = 1510 is still above 20% of 7500 (1500), so there is no smoke yet.
            Run("shoot 1 5990", "wait 0.3");
            Assert.Null(GameObject.Find("Syrolor Boat Damage Smoke"));

            // 10 more brings health to exactly 1500. Smoke then appears within 1.5 m of the motor.
            Run("shoot 1 10", "wait 0.3");
            Assert.Equal(1500, Health());
            GameObject smoke = GameObject.Find("Syrolor Boat Damage Smoke");
            Assert.NotNull(smoke);
            Assert.NotNull(smoke.GetComponent<ParticleSystem>());
            Vector3 motor = GameScene.GetPartRenderer(GameScene.GetBoat(1), "motor").transform.position;
            Assert.True(Vector3.Distance(smoke.transform.position, motor) < 1.5f);
        }

        [Fact]
        public void DestroyedOriginalSinksGoesAfterTenSecondsAndComesBackForTwoHundred()
        {
            // 8000 is more than the 7500 health. After one second the driver has been put off and
            // the boat is below y = −1.
            Run("money 500", "drive 1", "shoot 1 8000", "wait 1");
            Boat boat = GameScene.GetBoat(1);
            Assert.Null(boat.Driver);
            Assert.True(boat.transform.position.y < -1f);

            // At 9.5 s the sunk boat is still listed, and by 10.1 s it is gone.
            Run("wait 8.5");
            Assert.Contains("boat 1 \"Boat\"", Run("state"));
            Run("wait 0.6");
            Assert.DoesNotContain("boat 1", Run("state"));

            // The respawn takes the 200 fee (500 − 200 = 300) and puts the boat back at 0, 0, 20
            // with full health.
            string output = Run("wait 1.5", "state");
            Assert.Contains("money 300", output);
            Assert.Matches("boat 1 \"[^\"]+\" spawned=1 active=1 pos=0.00,0.00,20.00", output);
            Assert.Equal(7500, Health());
        }

        [Fact]
        public void OriginalIsNotRespawnedWithoutTheFee()
        {
            // 150 is below the 200 fee, so the boat stays gone and the money is untouched.
            string output = Run("money 150", "shoot 1 8000", "wait 12", "state");
            Assert.Contains("you need 200 game money to respawn it", output);
            Assert.Contains("money 150", output);
            Assert.DoesNotContain("boat 1", output);
        }

        [Fact]
        public void SunkPurchasedBoatLosesItsRecord()
        {
            // Buying a second boat costs 250 (1000 − 250 = 750) and adds one save record. Sinking
            // that boat removes the record without a refund.
            Run("money 1000", "hold F8 0.5", "wait 1");
            Assert.NotNull(GameScene.GetBoat(2));
            Assert.Equal(1, BoatRecords());

            string output = Run("shoot 2 8000", "wait 11", "state");
            Assert.Null(GameScene.GetBoat(2));
            Assert.Equal(0, BoatRecords());
            Assert.Contains("money 750", output);
        }

        /// <summary>How many purchased-boat lines the plug-in's boat save file holds.</summary>
        private int BoatRecords()
        {
            string file = System.IO.Directory.GetFiles(ConfigPath, "*.boats.txt")[0];
            // A record line starts with 32 lower-case hex digits and a pipe.
            return Regex.Matches(System.IO.File.ReadAllText(file), "^[0-9a-f]{32}\\|", RegexOptions.Multiline).Count;
        }
    }
}
