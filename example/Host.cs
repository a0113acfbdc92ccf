/*
 * Runs a scripted game session against the plug-in, one text command at a time. Start points
 * BepInEx's config path and the save folder at the given directory, builds the scene, loads the
 * plug-ins and steps one frame. Execute echoes each command, parses it and dispatches it through
 * Run to GameScene, Input, GUIUtility or Engine. Most commands then step frames so their effect is
 * taken in before the next command. Bad arguments print an "error:" line and the session goes on.
 * Quit, after Start, saves, unloads the plug-ins, exits the scene and lets go of every held key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Syrolor.Boats.Example
{
    /// <summary>
    /// The game's part around the plug-in: the scene, the frame loop, the devices and the commands of
    /// DESIGN.md's table. Each command is echoed as "> command" before it runs.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Receives the echoed commands, the listings of `state` and `gui`, and every error or
        /// "nothing happened" line.
        /// </summary>
        private readonly TextWriter _output;
        private readonly string _configPath;
        /// <summary>
        /// Set at the end of Start and cleared by Quit, so Quit does nothing before Start or when
        /// called a second time.
        /// </summary>
        private bool _started;

        public Host(TextWriter output, string configPath)
        {
            _output = output;
            _configPath = configPath;
        }

        public void Start()
        {
            Directory.CreateDirectory(_configPath);
            // Set before LoadPlugins because each plug-in's base constructor makes its config file
            // under Paths.ConfigPath as it is added.
            Paths.ConfigPath = _configPath;
            // Saves go under the config directory, so one session's saves and settings stay
            // together.
            SaveManager.SaveFolder = Path.Combine(_configPath, "saves");
            GameScene.Build("first");
            // Loads the [BepInPlugin] classes from the assembly that defines Plugin.
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            // One step runs a first frame with the plug-in attached before any command.
            Engine.Step();
            _started = true;
        }

        /// <summary>Runs one command line; false once the host should stop.</summary>
        public bool Execute(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with '#' are skipped without an echo and never stop
            // the host.
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) return true;
            _output.WriteLine("> " + line);
            // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps, so
            // runs of spaces count as one. words[0] always exists because the trimmed line is not
            // empty here.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // The text after the command word is kept whole for `click` and `type`, so their
            // argument may hold spaces. For "click  Buy motor", words is ["click", "Buy", "motor"]
            // and rest is "Buy motor".
            string rest = line.Length > words[0].Length ? line.Substring(words[0].Length).Trim() : string.Empty;
            try
            {
                // Only the command word is lowercased; key names and click texts keep their case.
                return Run(words[0].ToLowerInvariant(), words, rest);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                _output.WriteLine("error: " + e.Message);
                return true;
            }
        }

        private bool Run(string command, string[] words, string rest)
        {
            // Returns false only for `quit`; every other command, known or not, keeps the host
            // running.
            switch (command)
            {
                case "wait":
                    Engine.Run(Float(words[1]));
                    return true;
                case "frames":
                    Frames(int.Parse(words[1], CultureInfo.InvariantCulture));
                    return true;
                case "press":
                    // The frame after a press or release lets the change be taken in before the
                    // next command runs.
                    Input.Press(Key(words[1]));
                    Frames(1);
                    return true;
                case "release":
                    Input.Release(Key(words[1]));
                    Frames(1);
                    return true;
                case "tap":
                    // A tap puts the press and the release in separate frames, one frame each.
                    Input.Press(Key(words[1]));
                    Frames(1);
                    Input.Release(Key(words[1]));
                    Frames(1);
                    return true;
                case "hold":
                    // Keeps the key down while the engine runs for the time given as the second
                    // argument, then releases it and steps one frame.
                    Input.Press(Key(words[1]));
                    Engine.Run(Float(words[2]));
                    Input.Release(Key(words[1]));
                    Frames(1);
                    return true;
                case "scroll":
                    Input.Scroll(Float(words[1]));
                    Frames(1);
                    return true;
                case "state":
                    foreach (string item in GameScene.State()) _output.WriteLine(item);
                    return true;
                case "gui":
                    // Lists the controls recorded by the last GUI pass. Textless ones show the
                    // label of an overlay element placed over them.
                    foreach (GUIControlRecord control in GUIUtility.LastControls) _output.WriteLine(Shown(control));
                    return true;
                case "click":
                    Click(rest);
                    return true;
                case "clickat":
                    // Clicks at a screen point given as x and y.
                    GUIUtility.QueueClick(new Vector2(Float(words[1]), Float(words[2])));
                    Frames(2);
                    return true;
                case "type":
                    // Types the whole rest of the line, spaces included.
                    GUIUtility.QueueType(rest);
                    Frames(1);
                    return true;
                case "money":
                    GameScene.SetMoney(int.Parse(words[1], CultureInfo.InvariantCulture));
                    Frames(1);
                    return true;
                case "buymotor":
                    // Report prints "<command>: nothing happened" when GameScene returns false.
                    Report(GameScene.BuyMotor(Int(words[1])), command);
                    Frames(1);
                    return true;
                case "drive":
                    Report(GameScene.Drive(Int(words[1])), command);
                    Frames(1);
                    return true;
                case "leave":
                    Report(GameScene.Leave(), command);
                    Frames(1);
                    return true;
                case "walk":
                    GameScene.Walk(Vector(words, 1));
                    Frames(1);
                    return true;
                case "load":
                    GameScene.Load(words[1]);
                    Frames(1);
                    return true;
                case "island":
                    GameScene.Island(Vector(words, 1));
                    Frames(1);
                    return true;
                case "shoot":
                    Report(GameScene.Shoot(Int(words[1]), Float(words[2])), command);
                    Frames(1);
                    return true;
                case "fire":
                    Report(GameScene.Fire(Int(words[1])), command);
                    Frames(1);
                    return true;
                case "punch":
                    Report(GameScene.Punch(Int(words[1])), command);
                    Frames(1);
                    return true;
                case "melee":
                    Report(GameScene.MeleeHit(Int(words[1]), Float(words[2])), command);
                    Frames(1);
                    return true;
                case "disc":
                    Report(GameScene.ThrowDisc(Int(words[1])), command);
                    Frames(2);
                    return true;
                case "explode":
                    GameScene.Explode(Vector(words, 1));
                    Frames(1);
                    return true;
                case "bump":
                    Report(GameScene.Bump(Int(words[1]), Float(words[2])), command);
                    Frames(1);
                    return true;
                case "lava":
                    Report(GameScene.Lava(Int(words[1])), command);
                    Frames(1);
                    return true;
                case "grill":
                    Report(GameScene.Grill(Int(words[1])), command);
                    Frames(1);
                    return true;
                case "catch":
                    // Counts as done when Catch returns anything but null.
                    Report(GameScene.Catch() != null, command);
                    Frames(1);
                    return true;
                case "sellfish":
                    GameScene.SellFish();
                    Frames(1);
                    return true;
                case "client":
                    // The skin number is parsed as a byte, so values outside 0 to 255 give
                    // OverflowException, which Execute catches.
                    Report(GameScene.ClientSkin(Int(words[1]), byte.Parse(words[2], CultureInfo.InvariantCulture)), command);
                    Frames(2);
                    return true;
                case "clientinput":
                    Report(GameScene.ClientInput(Int(words[1]), Float(words[2]), Float(words[3])), command);
                    Frames(2);
                    return true;
                case "quit":
                    return false;
                default:
                    _output.WriteLine("unknown command: " + command);
                    return true;
            }
        }

        /// <summary>The game saves, the plug-in is unloaded (OnDestroy) and the scene goes.</summary>
        public void Quit()
        {
            if (!_started) return;
            _started = false;
            // Saves while the plug-in is still loaded. UnloadPlugins then destroys the manager
            // object immediately, so each plug-in's OnDestroy runs before the step and the scene
            // exit.
            GameScene.Save();
            Chainloader.UnloadPlugins();
            Engine.Step();
            GameScene.Exit();
            // The keyboard is let go with the game, so a host started after it (a test) holds no key.
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                // Releases only the keys that are still down.
                if (Input.GetKey(key)) Input.Release(key);
            }
        }

        /// <summary>Clicks the first control of the last GUI pass whose text is the one given.</summary>
        private void Click(string text)
        {
            // Controls are tried in the order the last GUI pass recorded them, and the first match
            // wins.
            foreach (GUIControlRecord control in GUIUtility.LastControls)
            {
                // A control matches by its own IMGUI text or, when it has none, by the overlay
                // label over it.
                if (control.Text != text && OverlayLabel(control) != text) continue;
                // Clicks the centre of the control's screen rectangle.
                GUIUtility.QueueClick(control.ScreenRect.center);
                Frames(2);
                return;
            }
            // Nothing is clicked and no frame is stepped when no control matches.
            _output.WriteLine("no control \"" + text + "\"");
        }

        /// <summary>A control as `gui` lists it: with the native overlay's label when IMGUI shows no text.</summary>
        private static string Shown(GUIControlRecord control)
        {
            string label = OverlayLabel(control);
            // Without an overlay label, the control prints as its own ToString.
            if (label == null) return control.ToString();
            Rect r = control.ScreenRect;
            // "0.#" keeps at most one decimal, so 10.5 prints as "10.5" and 20 as "20".
            return string.Format(CultureInfo.InvariantCulture, "control {0} \"{1}\" {2:0.#},{3:0.#},{4:0.#},{5:0.#}",
                control.Kind, label, r.x, r.y, r.width, r.height);
        }

        /// <summary>
        /// The label of a screen-space UI element placed exactly over a textless IMGUI control (a
        /// canvas child anchored at the top left, as the plug-in's native overlay places them), or null.
        /// </summary>
        private static string OverlayLabel(GUIControlRecord control)
        {
            // A control that has its own text is never matched to an overlay.
            if (control.Text.Length > 0) return null;
            // Searches every UI Text in the scene on each call, in no set order; the first that
            // fits wins.
            foreach (UnityEngine.UI.Text text in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None))
            {
                if (string.IsNullOrEmpty(text.text) || !text.gameObject.activeInHierarchy) continue;
                Transform placed = text.transform;
                while (placed.parent != null && placed.parent.GetComponent<Canvas>() == null) placed = placed.parent;
                RectTransform rect = placed as RectTransform;
                // Skipped when no Canvas parent was found, when the element has no RectTransform,
                // or when it is not anchored at the top left.
                if (placed.parent == null || rect == null || rect.anchorMin != new Vector2(0f, 1f)) continue;
                // The y is negated because a top-left anchor measures y upward while IMGUI
                // measures it downward. The size is scaled by the local scale. An anchoredPosition
                // of (100, -40), a sizeDelta of (80, 20) and a scale of 1 give the rect (100, 40,
                // 80, 20).
                Rect screen = new Rect(rect.anchoredPosition.x, -rect.anchoredPosition.y,
                    rect.sizeDelta.x * rect.localScale.x, rect.sizeDelta.y * rect.localScale.y);
                Rect c = control.ScreenRect;
                // Position and size must each agree within half a pixel.
                if (Math.Abs(screen.x - c.x) < 0.5f && Math.Abs(screen.y - c.y) < 0.5f
                    && Math.Abs(screen.width - c.width) < 0.5f && Math.Abs(screen.height - c.height) < 0.5f) return text.text;
            }
            return null;
        }

        private void Report(bool done, string command)
        {
            if (!done) _output.WriteLine(command + ": nothing happened");
        }

        private static void Frames(int count)
        {
            // A count of zero or less steps nothing.
            for (int i = 0; i < count; i++) Engine.Step();
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse in any locale; "0,5" fails with FormatException.
        /// </summary>
        private static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static int Int(string text) => int.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads three consecutive words from start as x, y and z.
        /// </summary>
        private static Vector3 Vector(string[] words, int start) =>
            new Vector3(Float(words[start]), Float(words[start + 1]), Float(words[start + 2]));

        /// <summary>
        /// Key names match case-insensitively, so "space" gives KeyCode.Space. An unknown name
        /// throws ArgumentException.
        /// </summary>
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    }
}
