/*
 * Plays the boat colour editor through a scripted game host. Each test sends text commands through
 * Run (taps, clicks, typing, waits) and then checks the returned IMGUI dump or "state" text, the
 * cursor lock, or files under ConfigPath. Colours are read back as the six hex digits after a part
 * tag in a fresh state dump. Palette tiles are clicked at computed screen coordinates that assume
 * the window is at its default place. Saved selections are checked in a palette file next to the
 * boat save, which is written with a delay, so tests wait a second before reading it.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Syrolor.Boats.Tests
{
    /// <summary>The F10 Boat Color Editor, played through F10, clicks and typing.</summary>
    public sealed class ColorEditorTests : GameTest
    {
        /// <summary>
        /// Each tag ends in '=' so that the search lands on the value itself and the next six
        /// characters are the colour.
        /// </summary>
        private const string Hull = "hull=", Motor = "motor=";

        /// <summary>Clicks a tile of the 32x32 palette grid (12 px tiles; the window at its default place).</summary>
        private static string Tile(int index) => "clickat " + (288 + (index % 32) * 12 + 6) + " " + (211 + (index / 32) * 12 + 6);

        /// <summary>
        /// Each call asks the host for a new dump, so a read made after a command always sees the
        /// result of that command.
        /// </summary>
        private string State() => Run("state");

        /// <summary>
        /// This reads the six characters after the first ordinal match of the tag. For example, a
        /// dump holding "hull=E3523F" gives "E3523F".
        /// </summary>
        private string Colour(string part)
        {
            string state = State();
            int at = state.IndexOf(part, System.StringComparison.Ordinal) + part.Length;
            return state.Substring(at, 6);
        }

        [Fact]
        public void F10OnTheBoatOpensTheWindowAndEscapeClosesItSavingPositionAndCursor()
        {
            // While driving, the cursor is locked, and opening the editor must undo that lock.
            Run("drive 1");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // Run takes several commands in order and returns their combined output, so the tap
            // opens the window and "gui" lists its controls.
            string gui = Run("tap F10", "gui");
            Assert.Contains("control Window", gui);
            Assert.Contains("control Button \"Hull\"", gui);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);

            // Closing with the button must lock the cursor again.
            Assert.DoesNotContain("control Window", Run("click Close", "gui"));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // Escape also closes the window and writes its position to the config. With the window
            // left at its default place, that position is 120, 30.
            Run("tap F10", "tap Escape");
            Assert.DoesNotContain("control Window", Run("gui"));
            string config = File.ReadAllText(Path.Combine(ConfigPath, "Syrolor.Boats.cfg"));
            Assert.Contains("PositionX = 120", config);
            Assert.Contains("PositionY = 30", config);
        }

        [Fact]
        public void F10AwayFromABoatDoesNothingAndTheWindowClosesWhenThePlayerWalksOff()
        {
            // Without a boat under the player, F10 prints this refusal and no window appears.
            Assert.Contains("you must be driving a boat or physically standing on one", Run("tap F10"));
            Assert.DoesNotContain("control Window", Run("gui"));

            // The 30 frames after walking 100 units away give the editor time to close by itself.
            Run("drive 1", "tap F10", "walk 0 0 100", "frames 30");
            Assert.DoesNotContain("control Window", Run("gui"));
        }

        [Fact]
        public void TargetButtonsSwitchWhatIsEditedAndTheStatusNamesIt()
        {
            Run("drive 1", "tap F10");
            // The status names the target and either "Default" or "Skin n", where n is the tile
            // index plus one.
            Assert.Contains("text \"1024: Hull Color: Default\"", State());

            // Tile(6) is column 6 of row 0, so it clicks at 288 + 72 + 6 = 366 and 211 + 0 + 6 =
            // 217, which is Skin 7.
            Run("click Motor", Tile(6));
            Assert.Contains("text \"1024: Motor Color: Skin 7\"", State());
            Assert.Equal("E3523F", Colour(Motor));
            // Painting the motor leaves the hull at its white default.
            Assert.Equal("FFFFFF", Colour(Hull));

            Run("click Radar");
            Assert.Contains("text \"1024: Radar Color: Default\"", State());
        }

        [Fact]
        public void ATileClickPaintsTheHullAndArrowKeysBrowseThePalette()
        {
            Run("drive 1", "tap F10", Tile(6));
            Assert.Equal("E3523F", Colour(Hull));

            // The arrows move the selected index: Right goes from index 6 to 7 (Skin 8), and Down
            // adds a row of 32, giving index 39 (Skin 40).
            Run("tap RightArrow");
            Assert.Contains("Hull Color: Skin 8\"", State());
            Assert.Equal("D99237", Colour(Hull));
            Run("tap DownArrow");
            Assert.Contains("Hull Color: Skin 40\"", State());
            // From index 39, two Up presses give 7 and then -25, which wraps modulo 1024 to index
            // 999, shown as Skin 1000.
            Run("tap UpArrow", "tap UpArrow");
            Assert.Contains("Hull Color: Skin 1000\"", State());
        }

        [Fact]
        public void ArrowsWrapAroundThePaletteShiftWrapsInTheRowAndAHeldArrowRepeatsAfterAPause()
        {
            // Left from index 0 wraps to index 1023, shown as Skin 1024.
            Run("drive 1", "tap F10", Tile(0), "tap LeftArrow");
            Assert.Contains("Hull Color: Skin 1024\"", State());

            // Tile(32) is the first tile of the second row. With Shift, Left wraps inside that row
            // to index 63, shown as Skin 64.
            Run(Tile(32), "press LeftShift", "tap LeftArrow", "release LeftShift");
            Assert.Contains("Hull Color: Skin 64\"", State());

            // A 0.25 s hold gives the single immediate step. A 0.6 s hold outlasts the pause
            // before repeating, so it moves past Skin 2.
            Run(Tile(0), "hold RightArrow 0.25");
            Assert.Contains("Hull Color: Skin 2\"", State());
            Run(Tile(0), "hold RightArrow 0.6");
            Assert.DoesNotContain("Hull Color: Skin 2\"", State());
        }

        [Fact]
        public void HueFieldTakesDigitsOnlyUpTo360AndTheSlidersAndRgbFollow()
        {
            Run("drive 1", "tap F10", Tile(6));
            // The hue field shows 7 for E3523F (R 227, G 82, B 63). The hue is (82 − 63) / (227 −
            // 63) × 60 ≈ 6.95, which rounds to 7.
            Assert.Contains("control TextField \"7\"", Run("gui"));

            // Backspace empties the field, and "1a2x" keeps only "12". The "0" makes 120, and the
            // "5" is refused because 1205 would exceed 360.
            Run("click 7", "tap Backspace", "type 1a2x", "type 0", "type 5");
            Assert.Contains("control TextField \"120\"", Run("gui"));
            // Saturation and brightness are kept from E3523F: (227 − 63) / 227 ≈ 72% and 227 / 255
            // ≈ 89%. At hue 120, green becomes the largest channel, E3.
            Assert.Contains("text \"HSB: Hull Color: H: 120° S: 72% B: 89%\"", State());
            Assert.Equal("E3", Colour(Hull).Substring(2, 2));

            // At 72% saturation and 89% brightness, the smallest channel is 227 × 0.28 ≈ 64, which
            // here is red.
            string rgb = Run("click RGB", "state");
            Assert.Contains("text \"R 64\"", rgb);
            Assert.Contains("text \"G 227\"", rgb);
            // This click sets red to 0, as the next two checks show. Like the tiles, it relies on
            // the window's default place.
            Run("clickat 243 650");
            Assert.StartsWith("00E3", Colour(Hull));
            Assert.Contains("text \"RGB: Hull Color: R: 0 G: 227 B: 64\"", State());
        }

        [Fact]
        public void HexFieldKeepsSixHexDigitsAndSetsTheColour()
        {
            // The HEX view is opened and its text field, whose label at this point is FFFFFF, is
            // clicked to focus it.
            Run("drive 1", "tap F10", "click Motor", "click HEX", "click FFFFFF");
            for (int i = 0; i < 6; i++) Run("tap Backspace");
            // Only hex digits are kept and they are upper-cased, giving "3A7FC". Five digits do
            // not make a colour, so the motor stays at its default 46464B.
            Run("type 3a-7FzC");
            Assert.Contains("control TextField \"3A7FC\"", Run("gui"));
            Assert.Equal("46464B", Colour(Motor));

            // The "0" completes six digits, "g" is refused, and "1" is refused because the field
            // is full. 3A7FC0 gives R 0x3A = 58, G 0x7F = 127 and B 0xC0 = 192.
            Run("type 0g1");
            Assert.Contains("control TextField \"3A7FC0\"", Run("gui"));
            Assert.Equal("3A7FC0", Colour(Motor));
            string state = Run("click RGB", "state");
            Assert.Contains("text \"R 58\"", state);
            Assert.Contains("text \"G 127\"", state);
            Assert.Contains("text \"B 192\"", state);
        }

        [Fact]
        public void RandomizeAllThenResetGoesBackToTheSnapshot()
        {
            // The tile is clicked before F10, so there is no grid to hit, and "before" still holds
            // the default colours checked below.
            Run("drive 1", Tile(0));
            string before = State();

            Run("tap F10", "click Randomize All");
            string randomized = State();
            Assert.NotEqual("FFFFFF", Colour(Hull));
            // Randomize All changes the wheel and radar as well as the hull.
            Assert.DoesNotContain("wheel=5A3C28", randomized);
            Assert.DoesNotContain("radar=DCDCDC", randomized);

            // Reset returns every part to the snapshot taken when the editor opened, which here is
            // the full set of defaults.
            Assert.Contains("colors reset to how they were when the editor opened", Run("click Reset"));
            string after = State();
            foreach (string part in new[] { "hull=FFFFFF", "wheel=5A3C28", "throttle=191919", "motor=46464B", "mount=323237", "radar=DCDCDC" })
            {
                Assert.Contains(part, before);
                Assert.Contains(part, after);
            }
        }

        [Fact]
        public void CopyPasteDefaultAndRandomColorButtons()
        {
            // Copy takes the hull's E3523F, and Paste puts it on the motor once the target has
            // switched.
            Run("drive 1", "tap F10", Tile(6), "click Copy", "click Motor", "click Paste");
            Assert.Equal("E3523F", Colour(Motor));

            // Default restores the motor's own default, not the hull's white.
            Run("click Default");
            Assert.Equal("46464B", Colour(Motor));
            Assert.Contains("text \"1024: Motor Color: Default\"", State());

            Run("click Random Color");
            // Random Color moves the status to an HSB reading and touches only the current target,
            // so the hull keeps E3523F.
            Assert.Contains("text \"HSB: Motor Color: H: ", State());
            Assert.Equal("E3523F", Colour(Hull));
        }

        [Fact]
        public void FinishDropdownListsTheTargetsFinishesAndAppliesTheOneClicked()
        {
            Run("drive 1", "tap F10");
            // The finish button's label is the current finish followed by "▼", and clicking it
            // opens the list of finishes for the target.
            string hullList = Run("click Wood ▼", "gui");
            foreach (string finish in new[] { "Wood", "Metallic", "Camo", "Stripes", "Chrome", "Brushed Metal", "Black & Fade", "Dual Fade" })
                Assert.Contains("control Button \"" + finish + "\"", hullList);

            // Clicking "Wood" picks it and closes the list. After a tile is painted, choosing
            // Chrome from the list renames the button.
            Run("click Wood", Tile(6), "click Wood ▼", "click Chrome");
            Assert.Contains("control Button \"Chrome ▼\"", Run("gui"));

            // The motor's list differs from the hull's: it has LED finishes and no Camo. The
            // Primary Color button exists only once a dual finish is chosen.
            string motorList = Run("click Motor", "click Metallic ▼", "gui");
            Assert.Contains("control Button \"LED Grid\"", motorList);
            Assert.DoesNotContain("control Button \"Camo\"", motorList);
            Assert.DoesNotContain("Primary Color", motorList);
            string gui = Run("click Dual LED Grid", "gui");
            Assert.Contains("control Button \"Dual LED Grid ▼\"", gui);
            Assert.Contains("control Button \"Primary Color\"", gui);

            // After painting Primary Color, the button reads "Secondary Color". The tile's
            // zero-based index 6 is saved under MOTOR_LEDSECONDARY.
            Run("click Primary Color", Tile(6), "wait 1");
            Assert.Contains("control Button \"Secondary Color\"", Run("gui"));
            Assert.Contains("ORIGINAL|MOTOR_LEDSECONDARY|6", File.ReadAllText(PaletteFile()));
        }

        [Fact]
        public void SelectionsAreSavedSurviveAReloadAndANativeSkinClearsTheHull()
        {
            // Saving waits: after 30 frames there is no HULL line yet, but after one second there
            // is. The file stores zero-based tile indexes, so Skin 7 is saved as 6.
            Run("drive 1", "tap F10", Tile(6), "click Motor", Tile(8), "frames 30");
            Assert.False(File.Exists(PaletteFile()) && File.ReadAllText(PaletteFile()).Contains("HULL"));
            Run("wait 1");
            string saved = File.ReadAllText(PaletteFile());
            Assert.Contains("ORIGINAL|HULL|6", saved);
            Assert.Contains("ORIGINAL|MOTOR|8", saved);

            // Loading another scene and then coming back reloads the colours from the palette
            // file. Tile 8 gives D4C93B.
            Run("tap Escape", "load second", "load first", "wait 1");
            Assert.Equal("E3523F", Colour(Hull));
            Assert.Equal("D4C93B", Colour(Motor));

            // Setting a native skin on boat 1 drops the saved hull entry but keeps the motor
            // entry.
            Run("client 1 3", "wait 1");
            Assert.Contains("skin=3", State());
            Assert.DoesNotContain("HULL", File.ReadAllText(PaletteFile()));
            Assert.Contains("ORIGINAL|MOTOR|8", File.ReadAllText(PaletteFile()));
        }

        [Fact]
        public void WhileTheEditorIsOpenAttacksAreBlockedAndTypedDigitsKeepTheSlot()
        {
            // Alpha2 selects slot index 1, which is the slot the editor must keep.
            Run("drive 1", "tap Alpha2");
            Assert.Equal(1, Player.LocalPlayer.Inventory.SelectedSlot);

            // While the window is open, punches, shots, the click and the digit key all leave the
            // slot unchanged.
            Run("tap F10", "punch 1", "fire 1", "click 0", "tap Alpha3");
            Assert.Equal(1, Player.LocalPlayer.Inventory.SelectedSlot);

            // Health still being 7500 after the window closes shows that the earlier punch and
            // shot did not land. The next punch does land.
            Run("click Close", "wait 1");
            Assert.Contains("Health: 7500", State());
            Run("punch 1", "wait 1");
            Assert.DoesNotContain("Health: 7500", State());
        }

        [Fact]
        public void TheWindowIsDrawnWithTheGamesOwnUiAndFallsBackToPlainImgui()
        {
            // The game's own UI object exists only while the window is open, and closing the
            // window removes it.
            Run("drive 1", "tap F10");
            Assert.NotNull(GameObject.Find("Syrolor.F10.NativeUI"));
            Assert.Contains("control Button \"Randomize All\"", Run("gui"));
            Run("tap F10");
            Assert.Null(GameObject.Find("Syrolor.F10.NativeUI"));

            // Removing the game's ColorPicker forces the plain IMGUI window. "frames 1" is needed
            // because Object.Destroy takes effect only at the end of the frame.
            Object.Destroy(Object.FindFirstObjectByType(typeof(ColorPicker), FindObjectsInactive.Include));
            string gui = Run("frames 1", "tap F10", "gui");
            Assert.Null(GameObject.Find("Syrolor.F10.NativeUI"));
            Assert.Contains("control Button \"Randomize All\"", gui);
            Assert.Contains("control Label \"1024: Hull Color: Default\"", gui);
            // The fallback grid keeps the same tile coordinates, so Tile(6) still paints E3523F.
            Assert.Contains("E3523F", Run(Tile(6), "state"));
        }

        /// <summary>
        /// The path is the first boat save matching the pattern, plus the palette suffix. Indexing
        /// [0] throws if there is no such file.
        /// </summary>
        private string PaletteFile() =>
            Directory.GetFiles(ConfigPath, "*3728c9057119c2cc.boats.txt")[0] + ".palette1024.txt";
    }
}
