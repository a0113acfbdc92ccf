using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Syrolor.Boats.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syrolor.Boats.Tests
{
    /// <summary>
    /// Each test runs the plug-in in the example host, as a player does: a fresh scene, the plug-in
    /// loaded through the chainloader with its config in a temporary folder, then host commands.
    /// Tests share one process-wide engine and Harmony, so they run one at a time.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _previousOut = Console.Out;

        protected GameTest()
        {
            ConfigPath = Path.Combine(Path.GetTempPath(), "syrolor-boats-tests", Guid.NewGuid().ToString("N"));
            Console.SetOut(_output);
            StartHost();
        }

        protected Host Host { get; private set; }

        protected string ConfigPath { get; }

        /// <summary>Everything the host and the plug-in printed so far.</summary>
        protected string Output => _output.ToString();

        /// <summary>Runs host commands and returns what they printed.</summary>
        protected string Run(params string[] commands)
        {
            int start = _output.GetStringBuilder().Length;
            foreach (string command in commands) Host.Execute(command);
            return _output.ToString().Substring(start);
        }

        /// <summary>Quits and runs the game again on the same config folder.</summary>
        protected void Restart()
        {
            Host.Quit();
            StartHost();
        }

        /// <summary>A new host on the config folder, with the plug-in's statics as a new process has them.</summary>
        private void StartHost()
        {
            ResetPluginStatics();
            Host = new Host(_output, ConfigPath);
            Host.Start();
        }

        /// <summary>
        /// The plug-in's static state that outlives an unload (the game methods its bridges marked as
        /// hooked, the damage popup it found) is put back as a new game process has it, so each load's
        /// Awake hooks and searches again.
        /// </summary>
        private static void ResetPluginStatics()
        {
            Type attack = typeof(BoatNativeAttackBridge);
            ((HashSet<MethodBase>)AccessTools.Field(attack, "PatchedMethods").GetValue(null)).Clear();
            ((HashSet<MethodBase>)AccessTools.Field(typeof(BoatAdditionalDamageBridge), "Patched").GetValue(null)).Clear();
            AccessTools.Field(attack, "_nativeDamageTextMethod").SetValue(null, null);
            AccessTools.Field(attack, "_nativeDamageTextInstance").SetValue(null, null);
            AccessTools.Field(attack, "_nativePopupSearched").SetValue(null, false);
        }

        public void Dispose()
        {
            Host.Quit();
            Console.SetOut(_previousOut);
            try
            {
                Directory.Delete(ConfigPath, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
