/*
 * Checks that the Syrolor.Boats plugin announces itself, writes its F8 setting to config, patches
 * Boat.TrySetDriver, runs "wait 2" without exceptions and unpatches on quit.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Syrolor.Boats.Tests
{
    public sealed class StartTests : GameTest
    {
        [Fact]
        public void PluginLoadsThroughTheChainloaderRunsFramesAndUnpatchesOnQuit()
        {
            Assert.Contains("Syrolor.Boats 1.0.11 loaded. Press F8 to buy a boat for 250.", Output);
            Assert.Contains("PurchaseBoatKey = F8", File.ReadAllText(Path.Combine(ConfigPath, "Syrolor.Boats.cfg")));
            MethodBase trySetDriver = AccessTools.Method(typeof(Boat), nameof(Boat.TrySetDriver));
            Assert.Contains("Syrolor.Boats", Harmony.GetPatchInfo(trySetDriver).Owners);

            Run("wait 2");
            Assert.DoesNotContain("exception", Output, StringComparison.OrdinalIgnoreCase);

            Host.Quit();
            Patches patches = Harmony.GetPatchInfo(trySetDriver);
            // GetPatchInfo returns null once no patch is left on the method, so null counts as
            // unpatched too.
            Assert.True(patches == null || !patches.Owners.Contains("Syrolor.Boats"));
        }
    }
}
