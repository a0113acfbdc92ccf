using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>
    /// Boat looks: the F10 editor's palette and finishes on the hull, controls, motor and radar,
    /// the game's own skin requests, and the stock materials coming back.
    /// </summary>
    public sealed class BoatLooksTests : GameTest
    {
        // The editor's controls (the window at its remembered place, 120,30).
        private const string HullTab = "clickat 237 111";
        private const string WheelTab = "clickat 463 111";
        private const string ThrottleTab = "clickat 705 111";
        private const string MotorTab = "clickat 249 151";
        private const string MountTab = "clickat 480 151";
        private const string RadarTab = "clickat 711 151";
        private const string MaterialButton = "clickat 479 793";
        private const string DefaultButton = "clickat 238 793";

        // Palette entries 6-10 of the first row.
        private const string Red = "E3523F";
        private const string Orange = "D99237";
        private const string Yellow = "D4C93B";
        private const string Olive = "A8BD3F";
        private const string Green = "50D141";

        /// <summary>Clicks palette tile N of the 32x32 grid.</summary>
        private static string Pick(int index)
        {
            return "clickat " + (294 + 12 * (index % 32)) + " " + (217 + 12 * (index / 32));
        }

        private static string Finish(string name)
        {
            return "click " + name;
        }

        /// <summary>The colour `state` shows for a part of boat 1.</summary>
        private string Shown(string part)
        {
            string state = Run("state");
            Match match = Regex.Match(state, "boat 1 .* " + part + "=([0-9A-F-]+)");
            Assert.True(match.Success, state);
            return match.Groups[1].Value;
        }

        private static Boat Boat1 => GameScene.GetBoat(1);

        private static Material First(Boat boat, string part)
        {
            return GameScene.GetPartRenderer(boat, part).sharedMaterials[0];
        }

        private static Renderer Named(Boat boat, string name)
        {
            return boat.GetComponentsInChildren<Renderer>(true).First(r => r.gameObject.name == name);
        }

        /// <summary>A texture's pixels, read back through a render target as the plug-in does.</summary>
        private static Color32[] Pixels(Texture texture)
        {
            RenderTexture target = RenderTexture.GetTemporary(texture.width, texture.height);
            Graphics.Blit(texture, target);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            Texture2D copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            return copy.GetPixels32();
        }

        private static string Hex(Color32 colour)
        {
            return ColorUtility.ToHtmlStringRGB(colour);
        }

        private void OpenEditorAtTheWheel()
        {
            Run("wait 1", "drive 1", "tap F10");
        }

        /// <summary>Adds lines to this save's boat file, read when the save is loaded again after another one.</summary>
        private void LoadWithSavedLines(params string[] lines)
        {
            Run("wait 1");
            string boats = Directory.GetFiles(ConfigPath, "*3728c9057119c2cc.boats.txt").Single();
            Run("load second", "wait 1");
            File.AppendAllLines(boats, lines);
            Run("load first", "wait 2");
        }

        [Fact]
        public void HullPaletteColourAndChromeFromF10TintTheHullAndComeBackAfterALoad()
        {
            OpenEditorAtTheWheel();
            Run(Pick(6), MaterialButton, Finish("Chrome"), "tap F10", "wait 0.5");

            Assert.Equal(Red, Shown("hull"));
            Material hull = First(Boat1, "hull");
            Assert.StartsWith("SyrolorBoatSkin_", hull.name);
            Assert.Equal(1f, hull.GetFloat("_MetallicMetallicness"));
            Assert.Equal(0.95f, hull.GetFloat("_MetallicSmoothness"), 3);
            Assert.Contains("Custom skin finish: Chrome.", Output);

            Run("load first", "wait 2");
            Assert.Equal(Red, Shown("hull"));
            Assert.Equal(1f, First(Boat1, "hull").GetFloat("_MetallicMetallicness"));
        }

        [Fact]
        public void ControlsTakeTheirColourAndFinishAndAreRepairedWhenUndone()
        {
            OpenEditorAtTheWheel();
            Renderer wheel = GameScene.GetPartRenderer(Boat1, "wheel");
            Material stockWheel = wheel.sharedMaterials[0];
            Run(WheelTab, Pick(7), ThrottleTab, Pick(8), MaterialButton, Finish("Chrome"), MountTab, Pick(9), "frames 2");

            Assert.Equal(Orange, Shown("wheel"));
            Assert.Equal(Yellow, Shown("throttle"));
            Assert.Equal(Olive, Shown("mount"));
            Material throttle = First(Boat1, "throttle");
            Assert.Contains("Throttle Chrome", throttle.name);
            Assert.Equal(1f, throttle.GetFloat("_Metallic"));

            // The steering-wheel glass: a see-through lit material in the wheel's colour.
            Run(WheelTab, MaterialButton, Finish("Glass"), "frames 2");
            Material glass = wheel.sharedMaterials[0];
            Assert.Equal("Universal Render Pipeline/Lit", glass.shader.name);
            Assert.Contains("SteeringWheel Glass", glass.name);
            Assert.Equal(Orange, Hex(glass.GetColor("_BaseColor")));

            // Something puts the stock wheel back: the half-second repair paints it again.
            wheel.sharedMaterials = new[] { stockWheel };
            Run("wait 0.6");
            Assert.Contains("SteeringWheel Glass", wheel.sharedMaterials[0].name);
        }

        [Fact]
        public void MountFollowsTheControlsWhenTheSaveSaysSo()
        {
            Run("wait 1");
            Assert.Equal("323237", Shown("mount"));
            string boats = Directory.GetFiles(ConfigPath, "*.boats.txt").Single();

            // This save's boat file asks for the mount in the controls' look; it is read when the
            // save is loaded again after another one.
            Run("load second", "wait 1");
            File.AppendAllText(boats, "SELECTEDMOTORMOUNT|1\n");
            Run("load first", "wait 2");
            // The mount takes the controls' skin (14, red), built on the steering wheel's material.
            Assert.Equal("CC1A1A", Shown("mount"));
            Assert.Equal("SteeringWheelMat Syrolor Control 14 MotorMount", First(Boat1, "mount").name);
        }

        [Fact]
        public void ControlsInTheirFactoryLookAreNotRebuiltByTheRefresh()
        {
            // After a start the wheel and throttle show their factory look and the mount its own:
            // the controls' skin has nothing to paint, and nothing is built again.
            Run("wait 3");
            int materials = Resources.FindObjectsOfTypeAll<Material>().Length;
            Run("wait 1.5");
            Assert.Equal(materials, Resources.FindObjectsOfTypeAll<Material>().Length);
        }

        [Fact]
        public void ASavedMountFinishOverTheControlsSkinIsNotRebuiltByTheRefresh()
        {
            MountKeepsItsSavedChrome("SELECTEDMOTORMOUNT|1");
        }

        [Fact]
        public void ASavedMountFinishOverTheOriginalControlsIsNotRebuiltByTheRefresh()
        {
            MountKeepsItsSavedChrome("SELECTEDCONTROLSKIN|255");
        }

        private void MountKeepsItsSavedChrome(string controls)
        {
            LoadWithSavedLines(controls, "MOTOR_MOUNT_FINISH|2");
            Run("wait 1");
            KeepsItsMaterialThroughTheRefresh("mount", "MotorMount Palette Chrome");
        }

        /// <summary>The part shows the named material, and the 0.5 s refresh leaves that very material on.</summary>
        private void KeepsItsMaterialThroughTheRefresh(string part, string name)
        {
            Material material = First(Boat1, part);
            Assert.Contains(name, material.name);
            Run("wait 1.2");
            Assert.Same(material, First(Boat1, part));
        }

        [Fact]
        public void OnTheOriginalControlsNoMotorDoesNotRebuildTheWheelFinish()
        {
            LoadWithSavedLines("SELECTEDCONTROLSKIN|255", "STEERING_WHEEL_FINISH|2");
            // Back from the bought motor 2 past 1 and 0 to No Motor, which hides the motor and its mount.
            Run("buymotor 2", "drive 1", "press LeftShift", "tap M", "tap M", "tap M", "release LeftShift", "wait 1");
            Assert.Contains("motorIndex=255", Run("state"));
            KeepsItsMaterialThroughTheRefresh("wheel", "SteeringWheel Chrome");
        }

        [Fact]
        public void MotorTakesColourAndLedGridAndKeepsThemWhenTheMotorIsChanged()
        {
            OpenEditorAtTheWheel();
            Run(MotorTab, Pick(8), MaterialButton, Finish("LED Grid"), "frames 2");

            Material engine = First(Boat1, "motor");
            Assert.Contains("Syrolor Motor", engine.name);
            Texture grid = engine.GetTexture("_BaseMap");
            Assert.StartsWith("Syrolor LED Grid #" + Yellow, grid.name);
            Assert.Contains(Pixels(grid), p => p.r > 200 && p.g > 200);
            Assert.True(engine.IsKeywordEnabled("_EMISSION"));

            // The player has bought the big motor at the game's shop: M fits it.
            SaveManager.CurServerSave.MotorIndex = 1;
            Run("tap F10", "tap M", "wait 0.6");
            Assert.Contains("motorIndex=1", Run("state"));
            Assert.StartsWith("Syrolor LED Grid #" + Yellow, First(Boat1, "motor").GetTexture("_BaseMap").name);
        }

        [Fact]
        public void PearlescentAndDualLedGridSecondaryColoursComeFromTheSavedPalette()
        {
            OpenEditorAtTheWheel();
            Run(WheelTab, Pick(6), MaterialButton, Finish("Pearlescent"), MotorTab, MaterialButton, Finish("Dual LED Grid"), Pick(10), "tap F10", "wait 1");
            Assert.StartsWith("Syrolor Pearlescent " + Red + "-", First(Boat1, "wheel").GetTexture("_MainTex").name);

            // The player's palette file names the second colours; they come in when this save is
            // loaded again (after another one).
            string palette = Directory.GetFiles(ConfigPath, "*.palette1024.txt").Single();
            Run("load second", "wait 1");
            File.AppendAllText(palette, "ORIGINAL|STEERING_WHEEL_PEARLSECONDARY|9\nORIGINAL|MOTOR_LEDSECONDARY|7\n");
            Run("load first", "wait 2");

            Texture pearl = First(Boat1, "wheel").GetTexture("_MainTex");
            Assert.StartsWith("Syrolor Pearlescent " + Red + "-" + Olive, pearl.name);
            Texture dual = First(Boat1, "motor").GetTexture("_BaseMap");
            Assert.StartsWith("Syrolor Dual LED Grid " + Orange + "-" + Green, dual.name);
            Color32[] pixels = Pixels(dual);
            Assert.Contains(pixels, p => Hex(p) == Green);
            Assert.Contains(pixels, p => Hex(p) == Orange);
        }

        [Fact]
        public void RadarBodyTakesColourAndFinishAndTheScreenIsLeftAlone()
        {
            OpenEditorAtTheWheel();
            Material screen = Named(Boat1, "RadarScreen").sharedMaterials[0];
            Run(RadarTab, Pick(10), MaterialButton, Finish("Metallic"), "frames 2");

            Assert.Equal(Green, Shown("radar"));
            Material body = First(Boat1, "radar");
            Assert.Contains("Syrolor Radar", body.name);
            Assert.Equal(0.82f, body.GetFloat("_Metallic"), 3);
            Assert.Same(screen, Named(Boat1, "RadarScreen").sharedMaterials[0]);
        }

        [Fact]
        public void ARadarBodyOnAnOrdinaryLitMaterialIsPainted()
        {
            OpenEditorAtTheWheel();
            Named(Boat1, "RadarBase").sharedMaterials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) };
            Run(RadarTab, Pick(10), "frames 2");
            Assert.Equal(Green, Shown("radar"));
        }

        [Fact]
        public void DefaultPutsTheStockMaterialsBackAndSellingABoatRestoresItsHull()
        {
            OpenEditorAtTheWheel();
            Material stockMotor = First(Boat1, "motor");
            Material stockRadar = First(Boat1, "radar");
            Material stockThrottle = First(Boat1, "throttle");
            Run(MotorTab, Pick(6), RadarTab, Pick(7), ThrottleTab, Pick(8), MaterialButton, Finish("Chrome"), "frames 2");
            Assert.Equal(Red, Shown("motor"));

            // Default also drops the throttle's Chrome: the half-second repair must not bring it back.
            Run(MotorTab, DefaultButton, RadarTab, DefaultButton, ThrottleTab, DefaultButton, "wait 1");
            Assert.Same(stockMotor, First(Boat1, "motor"));
            Assert.Same(stockRadar, First(Boat1, "radar"));
            Assert.Same(stockThrottle, First(Boat1, "throttle"));
            Assert.Contains("motor=46464B mount=323237 radar=DCDCDC", Run("state"));

            // A bought boat painted, then sold: its hull gets the game's material back.
            Run("tap F10", "money 1000", "hold F8 0.5", "wait 1", "drive 2");
            Renderer boughtHull = GameScene.GetPartRenderer(GameScene.GetBoat(2), "hull");
            Material boughtStock = boughtHull.sharedMaterials[0];
            Run("tap F10", HullTab, Pick(6), "tap F10", "frames 2");
            Assert.StartsWith("SyrolorBoatSkin_", boughtHull.sharedMaterials[0].name);
            Run("hold Delete 0.5", "frames 2");
            Assert.Null(GameScene.GetBoat(2));
            Assert.Same(boughtStock, boughtHull.sharedMaterials[0]);
        }

        [Fact]
        public void GlassAndWaterMaterialsAreLeftOnTheHull()
        {
            OpenEditorAtTheWheel();
            Material glass = Named(Boat1, "Boat").sharedMaterials[1];
            Material water = Named(Boat1, "Boat.001").sharedMaterials[1];
            Run(Pick(6), MaterialButton, Finish("Camo"), "frames 2");

            Assert.StartsWith("SyrolorBoatSkin_", Named(Boat1, "Boat").sharedMaterials[0].name);
            Assert.Same(glass, Named(Boat1, "Boat").sharedMaterials[1]);
            Assert.Same(water, Named(Boat1, "Boat.001").sharedMaterials[1]);
            Assert.StartsWith("SyrolorBoatSkin_", Named(Boat1, "Plank").sharedMaterials[0].name);
        }

        [Fact]
        public void NativeSkinsGoThroughTheGameAndCustomSkinsCloneTheHull()
        {
            Run("wait 1", "client 1 5", "frames 2");
            Assert.Contains("skin=5", Run("state"));
            Assert.Equal("BoatSkin5", First(Boat1, "hull").name);

            Run("client 1 20", "frames 2");
            Assert.Equal("SyrolorBoatSkin_20_S0_R0_M0", First(Boat1, "hull").name);
            Assert.Equal("EB6B9E", Shown("hull"));

            Run("client 1 3", "frames 2");
            Assert.Contains("skin=3", Run("state"));
            Assert.Equal("BoatSkin3", First(Boat1, "hull").name);
            Assert.Equal("BoatSkin3", Named(Boat1, "Plank").sharedMaterials[0].name);
        }

        [Fact]
        public void CamoAndStripesWeighThePatternBetweenTheTwoColours()
        {
            OpenEditorAtTheWheel();
            Run(Pick(6), MaterialButton, Finish("Camo"), "frames 2");
            Assert.Contains("skin=5", Run("state"));
            Color32[] camo = Pixels(First(Boat1, "hull").GetTexture("_Colors"));
            // The native camo's dark green (3,0) takes the chosen colour, its light green (0,0)
            // the second colour (black while none is chosen).
            Assert.Equal(Red, Hex(camo[3]));
            Assert.Equal("000000", Hex(camo[0]));

            Run(MaterialButton, Finish("Stripes"), "frames 2");
            Assert.Contains("skin=9", Run("state"));
            Color32[] stripes = Pixels(First(Boat1, "hull").GetTexture("_Colors"));
            // Rows 0-1 are the native red stripe (second colour: while none is chosen, the second
            // colour slot's, red 14 at first), rows 2-3 the white one (chosen).
            Assert.Equal("CC1A1A", Hex(stripes[0]));
            Assert.Equal(Red, Hex(stripes[2 * 16]));
        }

        [Fact]
        public void CustomHullIsForcedBackWhenTheGameChangesTheSkin()
        {
            OpenEditorAtTheWheel();
            Run(Pick(6), "tap F10", "frames 2");
            Assert.Equal(Red, Shown("hull"));

            Boat1.ServerSetSkin(3);
            Assert.Equal("BoatSkin3", First(Boat1, "hull").name);
            Run("wait 0.3");
            Assert.Contains("skin=0", Run("state"));
            Assert.Equal(Red, Shown("hull"));
            Assert.StartsWith("SyrolorBoatSkin_", First(Boat1, "hull").name);
        }
    }
}
