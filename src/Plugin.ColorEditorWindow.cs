/*
 * Draws the boat color editor: an immediate-mode GUI window for choosing palette colors and
 * finishes for boat parts. EnsureBoatColorEditorStyles builds solid textures and styles once,
 * after a one-time font search. DrawBoatColorEditorWindow then lays out the window in this order:
 * part tabs, a status line, the 32x32 palette grid, slider controls, action buttons, the finish
 * selector and the Close button. While the finish dropdown is open, GUI.enabled is off for
 * everything except the finish selector. The dropdown is drawn last so it sits over the rest of
 * the window. Copy and paste keep the primary selection, and a stored or derived secondary
 * selection, in fields between frames.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.Events;

namespace Syrolor.Boats
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Creates the textures and styles in two lazy stages. The textures are built once. The
        /// styles are built once, after the font search, so each style captures the resolved font.
        /// GUI.skin is read here, so this has to run during an OnGUI pass. A null font leaves each
        /// style on the skin's default font.
        /// </summary>
        private void EnsureBoatColorEditorStyles()
        {
            // The white texture acts as the flag for all nine textures, because they are always
            // created together in this block.
            if (_boatColorEditorWhiteTexture == null)
            {
                _boatColorEditorWhiteTexture = MakeBoatColorEditorTexture(Color.white);
                // Despite its name, this texture is fully transparent. The opaque black one on the
                // next line is the one that frames the selected grid tile.
                _boatColorEditorBlackTexture = MakeBoatColorEditorTexture(new Color(0f, 0f, 0f, 0f));
                _boatColorEditorBlackSelectionTexture = MakeBoatColorEditorTexture(Color.black);
                _boatColorEditorPanelTexture = MakeBoatColorEditorTexture(new Color(0f, 0f, 0f, 0.72f));
                _boatColorEditorButtonTexture = MakeBoatColorEditorTexture(new Color(0.12f, 0.22f, 0.29f, 1f));
                _boatColorEditorButtonHoverTexture = MakeBoatColorEditorTexture(new Color(0.18f, 0.32f, 0.4f, 1f));
                _boatColorEditorSelectedTexture = MakeBoatColorEditorTexture(new Color(0.9f, 0.94f, 0.96f, 1f));
                _boatColorEditorTransparentTexture = MakeBoatColorEditorTexture(new Color(0f, 0f, 0f, 0f));
                _boatColorEditorInspectSelectedTexture = MakeBoatColorEditorTexture(new Color(1f, 1f, 1f, 0.16f));
            }

            // Runs on every call but returns at once after the first search, so the font is
            // settled before the title-style check below.
            TryResolveBoatColorEditorHudFont();
            // The title style doubles as the built-once flag for every style below, since all of
            // them are created in the same pass.
            if (_boatColorEditorTitleStyle != null)
                return;

            Font hudFont = _boatColorEditorHudFont;

            _boatColorEditorTitleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 24,
                fontStyle = FontStyle.Bold,
                font = hudFont,
                normal = { textColor = Color.white }
            };
            // Tabs have no background at rest and a faint white wash when hovered or pressed.
            _boatColorEditorTabStyle = new GUIStyle(GUI.skin.button)
            {
                font = hudFont,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                fixedHeight = 34f,
                border = new RectOffset(2, 2, 2, 2),
                padding = new RectOffset(12, 12, 4, 4)
            };
            _boatColorEditorTabStyle.normal.background = _boatColorEditorTransparentTexture;
            _boatColorEditorTabStyle.hover.background = _boatColorEditorInspectSelectedTexture;
            _boatColorEditorTabStyle.active.background = _boatColorEditorInspectSelectedTexture;
            _boatColorEditorTabStyle.normal.textColor = Color.white;
            _boatColorEditorTabStyle.hover.textColor = Color.white;
            _boatColorEditorTabStyle.active.textColor = Color.white;
            // The selected tab copies the tab style but keeps the white wash in its normal state
            // too, so the active part stays highlighted without the mouse over it.
            _boatColorEditorSelectedTabStyle = new GUIStyle(_boatColorEditorTabStyle);
            _boatColorEditorSelectedTabStyle.normal.background = _boatColorEditorInspectSelectedTexture;
            _boatColorEditorSelectedTabStyle.hover.background = _boatColorEditorInspectSelectedTexture;
            _boatColorEditorSelectedTabStyle.active.background = _boatColorEditorInspectSelectedTexture;
            _boatColorEditorSelectedTabStyle.normal.textColor = Color.white;
            _boatColorEditorSelectedTabStyle.hover.textColor = Color.white;
            _boatColorEditorSelectedTabStyle.active.textColor = Color.white;
            // Buttons inherit the tab font, border and padding, then take a shorter fixed height
            // and their own backgrounds.
            _boatColorEditorButtonStyle = new GUIStyle(_boatColorEditorTabStyle)
            {
                fontSize = 14,
                fixedHeight = 32f
            };
            _boatColorEditorButtonStyle.normal.background = _boatColorEditorTransparentTexture;
            _boatColorEditorButtonStyle.hover.background = _boatColorEditorInspectSelectedTexture;
            _boatColorEditorButtonStyle.active.background = _boatColorEditorInspectSelectedTexture;
            
            // The random-mode styles copy the button and selected-tab styles and pin white text in
            // every state, including focused.
            Color randomModeTextColor = Color.white;
            _boatColorEditorRandomModeStyle = new GUIStyle(_boatColorEditorButtonStyle);
            _boatColorEditorRandomModeStyle.normal.textColor = randomModeTextColor;
            _boatColorEditorRandomModeStyle.hover.textColor = randomModeTextColor;
            _boatColorEditorRandomModeStyle.active.textColor = randomModeTextColor;
            _boatColorEditorRandomModeStyle.focused.textColor = randomModeTextColor;

            _boatColorEditorRandomSelectedModeStyle = new GUIStyle(_boatColorEditorSelectedTabStyle);
            _boatColorEditorRandomSelectedModeStyle.normal.textColor = randomModeTextColor;
            _boatColorEditorRandomSelectedModeStyle.hover.textColor = randomModeTextColor;
            _boatColorEditorRandomSelectedModeStyle.active.textColor = randomModeTextColor;
            _boatColorEditorRandomSelectedModeStyle.focused.textColor = randomModeTextColor;
            _boatColorEditorSmallStyle = new GUIStyle(GUI.skin.label)
            {
                font = hudFont,
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };
            // The hue text field is transparent in all four states, so only its white text shows
            // over the panel.
            _boatColorEditorHueInputStyle = new GUIStyle(GUI.skin.textField)
            {
                font = hudFont,
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                fixedHeight = 26f,
                padding = new RectOffset(0, 0, 2, 2)
            };
            _boatColorEditorHueInputStyle.normal.background = _boatColorEditorTransparentTexture;
            _boatColorEditorHueInputStyle.focused.background = _boatColorEditorTransparentTexture;
            _boatColorEditorHueInputStyle.hover.background = _boatColorEditorTransparentTexture;
            _boatColorEditorHueInputStyle.active.background = _boatColorEditorTransparentTexture;
            _boatColorEditorHueInputStyle.normal.textColor = Color.white;
            _boatColorEditorHueInputStyle.focused.textColor = Color.white;
            _boatColorEditorHueInputStyle.hover.textColor = Color.white;
            _boatColorEditorHueInputStyle.active.textColor = Color.white;
        }

        /// <summary>
        /// Searches for a font once. The flag is set before the search, so a failed search is not
        /// retried unless the flag is cleared elsewhere.
        /// </summary>
        private void TryResolveBoatColorEditorHudFont()
        {
            if (_boatColorEditorHudFontSearched)
                return;

            _boatColorEditorHudFontSearched = true;
            // Candidates are tried in order, and the first non-null font wins: the native editor
            // UI's font, the boost text component, the damage text template, the game UI font, and
            // finally the built-in Arial resource.
            Font resolvedFont = _boatNativeEditorUi != null ? _boatNativeEditorUi.LegacyFont : null;
            if (resolvedFont == null) resolvedFont = TryExtractUnityFont(_boostTextComponent);
            if (resolvedFont == null)
            {
                Component damageTextTemplate = FindNativeDamageTextTemplate();
                resolvedFont = TryExtractUnityFont(damageTextTemplate);
            }

            if (resolvedFont == null)
            {
                object gameUiFont = FindNativeGameUiFont();
                resolvedFont = TryExtractUnityFont(gameUiFont);
            }

            if (resolvedFont == null)
            {
                try
                {
                    // If the built-in lookup throws, the font stays null and the styles use the
                    // skin's default font.
                    resolvedFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
                }
                catch
                {
                    resolvedFont = null;
                }
            }

            _boatColorEditorHudFont = resolvedFont;
        }

        /// <summary>
        /// Pulls a Font out of an arbitrary object. A Font is returned as is. Otherwise a readable
        /// "font" property is read by reflection. If that yields a non-Font font asset, its
        /// "sourceFontFile" property or "m_SourceFontFile" field is read. Any reflection failure
        /// yields null, never an exception.
        /// </summary>
        private static Font TryExtractUnityFont(object source)
        {
            if (source == null)
                return null;

            Font directFont = source as Font;
            if (directFont != null)
                return directFont;

            object fontObject = null;
            try
            {
                PropertyInfo fontProperty = source.GetType().GetProperty(
                    "font",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fontProperty != null && fontProperty.CanRead)
                {
                    fontObject = fontProperty.GetValue(source, null);
                }
            }
            catch
            {
                fontObject = null;
            }

            directFont = fontObject as Font;
            if (directFont != null)
                return directFont;

            // When the "font" property returned some other object, the search continues inside
            // that object. When there was no such property, it continues inside the source itself.
            object modern = fontObject ?? source;
            if (modern == null)
                return null;

            Type modernType = modern.GetType();
            try
            {
                PropertyInfo sourceFontProperty = modernType.GetProperty(
                    "sourceFontFile",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Font sourceFont = sourceFontProperty?.GetValue(modern, null) as Font;
                if (sourceFont != null)
                    return sourceFont;
            }
            catch
            {
            }

            // The field lookup is the last resort, for when the property is absent, throws, or
            // holds no Font.
            try
            {
                FieldInfo sourceFontField = modernType.GetField(
                    "m_SourceFontFile",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return sourceFontField?.GetValue(modern) as Font;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Makes a 1x1 texture of a single color for use as a GUI fill. Apply(false, true) uploads
        /// it without mipmaps and marks it non-readable, so its pixel cannot be read or changed
        /// afterwards.
        /// </summary>
        private static Texture2D MakeBoatColorEditorTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Caches one texture per palette index. The cache key is the raw index while the color
        /// lookup is clamped, so an out-of-range index gets its own entry. For example, 2000 with a
        /// 1024-entry palette is cached under 2000 with the color of entry 1023.
        /// </summary>
        private Texture2D GetBoatColorEditorColorTexture(int index)
        {
            Texture2D texture;
            if (_boatColorEditorColorTextures.TryGetValue(index, out texture) && texture != null)
                return texture;

            Color color = ScreenshotPalette1024[Mathf.Clamp(index, 0, ScreenshotPalette1024.Length - 1)];
            texture = MakeBoatColorEditorTexture(color);
            _boatColorEditorColorTextures[index] = texture;
            return texture;
        }

        /// <summary>
        /// Builds, once, a 512x512 atlas holding every palette color as a 15x15 swatch in a 16 px
        /// cell. Point filtering keeps the swatch edges hard, and clamp wrapping avoids bleeding at
        /// the borders.
        /// </summary>
        private Texture2D GetBoatColorEditorPaletteAtlasTexture()
        {
            if (_boatColorEditorPaletteAtlasTexture != null)
                return _boatColorEditorPaletteAtlasTexture;

            const int atlasSize = 512;
            const int tileSize = 16;
            const int swatchSize = 15;

            Texture2D atlas = new Texture2D(atlasSize, atlasSize, TextureFormat.RGBA32, false);
            atlas.filterMode = FilterMode.Point;
            atlas.wrapMode = TextureWrapMode.Clamp;

            // The buffer starts fully transparent, so the one-pixel gap on the right and bottom of
            // each cell stays see-through.
            Color32[] pixels = new Color32[atlasSize * atlasSize];
            Color32 transparent = new Color32(0, 0, 0, 0);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = transparent;

            for (int row = 0; row < 32; row++)
            {
                for (int col = 0; col < 32; col++)
                {
                    int index = (row * 32) + col;
                    // Reads indices 0 through 1023, so the palette must hold at least 1024
                    // entries.
                    Color32 color = ScreenshotPalette1024[index];
                    int dstX = col * tileSize;
                    // Texture rows count up from the bottom, so palette row 0 is placed at the
                    // top. For example, row 0 gives dstY 497 (rows 497–511) and row 31 gives dstY
                    // 1 (rows 1–15), leaving row 0 of the texture as the last gap.
                    int dstY = atlasSize - (row * tileSize) - swatchSize;

                    for (int y = 0; y < swatchSize; y++)
                    {
                        int rowOffset = (dstY + y) * atlasSize;
                        for (int x = 0; x < swatchSize; x++)
                        {
                            pixels[rowOffset + dstX + x] = color;
                        }
                    }
                }
            }

            // All pixels are written in one call and uploaded once. The texture is then made
            // non-readable and cached for every later frame.
            atlas.SetPixels32(pixels);
            atlas.Apply(false, true);
            _boatColorEditorPaletteAtlasTexture = atlas;
            return atlas;
        }

        /// <summary>
        /// Draws the 32x32 palette atlas as a grid of 12 px tiles (384 px square). A left click on
        /// a tile selects that palette index, and the selected tile gets a black frame with a white
        /// ring inside it so it shows on light and dark swatches alike.
        /// </summary>
        private void DrawBoatColorEditorGrid(int selectedIndex)
        {
            // The 512 px atlas is drawn scaled to 384 px, so each 16 px atlas cell maps onto a 12
            // px screen tile.
            const float tileSize = 12f;
            const float gridSize = tileSize * 32f;

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Flexible space on both sides centers a fixed square of exactly gridSize on each
            // axis.
            Rect gridRect = GUILayoutUtility.GetRect(gridSize, gridSize, GUILayout.Width(gridSize), GUILayout.Height(gridSize));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // GUI.enabled is false while the material dropdown is open, so a click meant for the
            // dropdown does not also pick a color underneath it.
            Event current = Event.current;
            if (GUI.enabled && current.type == EventType.MouseDown && current.button == 0 && gridRect.Contains(current.mousePosition))
            {
                // For example, a click 100 px right of and 30 px below the grid's corner gives
                // column 8 and row 2, which is index 72. The clamp keeps edge clicks inside 0–31.
                int column = Mathf.Clamp((int)((current.mousePosition.x - gridRect.x) / tileSize), 0, 31);
                int row = Mathf.Clamp((int)((current.mousePosition.y - gridRect.y) / tileSize), 0, 31);
                SelectBoatColorEditorActiveIndex((row * 32) + column, "1024");
                // Consuming the click stops other controls in this window from also reacting to
                // it.
                current.Use();
            }

            // The atlas is drawn after input handling and on every event, so the grid appears
            // whether or not a click was handled.
            GUI.DrawTexture(gridRect, GetBoatColorEditorPaletteAtlasTexture());
            // No frame is drawn for selections outside the palette range, such as a negative
            // default or the other selection values the status line handles.
            if (selectedIndex < 0 || selectedIndex >= ScreenshotPalette1024.Length)
                return;

            // Palette row 0 is the top row of the atlas, so index / 32 counts rows downward.
            Rect tileRect = new Rect(gridRect.x + ((selectedIndex % 32) * tileSize), gridRect.y + ((selectedIndex / 32) * tileSize), tileSize, tileSize);
            if (_boatColorEditorBlackSelectionTexture != null)
            {
                // The black frame is 2 px thick and centered on the tile edge, so it extends 1 px
                // outside the tile. The white ring is then drawn 1 px inside.
                GUI.DrawTexture(new Rect(tileRect.x - 1f, tileRect.y - 1f, tileRect.width + 2f, 2f), _boatColorEditorBlackSelectionTexture);
                GUI.DrawTexture(new Rect(tileRect.x - 1f, tileRect.yMax - 1f, tileRect.width + 2f, 2f), _boatColorEditorBlackSelectionTexture);
                GUI.DrawTexture(new Rect(tileRect.x - 1f, tileRect.y - 1f, 2f, tileRect.height + 2f), _boatColorEditorBlackSelectionTexture);
                GUI.DrawTexture(new Rect(tileRect.xMax - 1f, tileRect.y - 1f, 2f, tileRect.height + 2f), _boatColorEditorBlackSelectionTexture);
            }
            DrawBoatColorEditorInspectBorder(new Rect(tileRect.x + 1f, tileRect.y + 1f, tileRect.width - 2f, tileRect.height - 2f), 1f);
        }



        /// <summary>
        /// Window callback that works in window-local coordinates. It draws the background, then
        /// the laid-out content, then the open dropdown on top, and lastly registers the drag
        /// strip.
        /// </summary>
        private void DrawBoatColorEditorWindow(int windowId)
        {
            Rect localPanelRect = new Rect(0f, 0f, _boatColorEditorRect.width, _boatColorEditorRect.height);
            Rect panelTextureRect = new Rect(8f, 8f, localPanelRect.width - 16f, localPanelRect.height - 16f);
            // If the native background throws, the native UI is disabled. The null check below
            // then draws the plain dark panel texture instead when the native UI is absent.
            if (_boatNativeEditorUi != null)
            {
                try
                {
                    _boatNativeEditorUi.Background(panelTextureRect);
                }
                catch (Exception ex)
                {
                    DisableBoatNativeEditorUi(ex);
                }
            }

            if (_boatNativeEditorUi == null)
                GUI.DrawTexture(panelTextureRect, _boatColorEditorPanelTexture);
            GUILayout.BeginArea(new Rect(24f, 16f, localPanelRect.width - 48f, localPanelRect.height - 32f));
            // The dropdown state is captured once at the start, so enabling stays the same for the
            // whole pass even if a click later in this pass toggles it.
            bool materialDropdownOpen = _boatColorEditorMaterialDropdownOpen;
            bool guiWasEnabled = GUI.enabled;
            // With the dropdown open, every control in the window except the finish selector is
            // disabled, so a click on the dropdown cannot also press a control underneath it.
            GUI.enabled = guiWasEnabled && !materialDropdownOpen;

            BoatEditorLabel("Boat Customization", _boatColorEditorTitleStyle, GUILayout.Height(36f));
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            DrawBoatColorEditorTargetButton("HULL", "Hull");
            DrawBoatColorEditorTargetButton("STEERING_WHEEL", "Steering Wheel");
            DrawBoatColorEditorTargetButton("THROTTLE", "Throttle");
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            DrawBoatColorEditorTargetButton("MOTOR", "Motor");
            DrawBoatColorEditorTargetButton("MOTOR_MOUNT", "Motor Mount");
            DrawBoatColorEditorTargetButton("RADAR", "Radar");
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            int selectedIndex = -1;
            // The success flag is ignored: selectedIndex holds whatever the lookup writes, and the
            // range checks below decide how to show it.
            TryGetPalette1024Selection(_boatColorEditorBoat, _boatColorEditorTarget, out selectedIndex);
            string colorSourceMode = GetBoatColorEditorColorSourceMode(_boatColorEditorBoat, _boatColorEditorTarget, selectedIndex);
            string selectedText;
            // A palette index is shown one-based, so index 0 reads "Skin 1". A negative value
            // reads "Default", and any other value is rendered by the color source mode.
            if (selectedIndex >= 0 && selectedIndex < ScreenshotPalette1024.Length)
                selectedText = string.Format("{0}: {1}: Skin {2}", colorSourceMode, GetBoatColorEditorTargetLabel(_boatColorEditorTarget), selectedIndex + 1);
            else
            {
                string colorText = selectedIndex >= 0 ? GetBoatColorEditorSelectedColorTextForSource(selectedIndex, colorSourceMode) : "Default";
                selectedText = colorSourceMode + ": " + GetBoatColorEditorTargetLabel(_boatColorEditorTarget) + ": " + colorText;
            }
            BoatEditorLabel(selectedText, _boatColorEditorSmallStyle, GUILayout.Height(25f));
            // Targets other than the six parts get no finish selector, so a dropdown left open
            // from earlier is closed.
            if (_boatColorEditorTarget != "HULL" && _boatColorEditorTarget != "MOTOR" && _boatColorEditorTarget != "RADAR" && _boatColorEditorTarget != "STEERING_WHEEL" && _boatColorEditorTarget != "THROTTLE" && _boatColorEditorTarget != "MOTOR_MOUNT")
            {
                _boatColorEditorMaterialDropdownOpen = false;
            }
            GUILayout.Space(6f);
            DrawBoatColorEditorGrid(selectedIndex);
            GUILayout.Space(2f);
            DrawBoatColorEditorModeSelectors();
            GUILayout.Space(2f);
            // The slider controls edit the active selection, not selectedIndex directly.
            int activeSelection = GetBoatColorEditorActiveSelection(selectedIndex);
            // Slider mode 2 shows hex input, 1 shows RGB, and any other value falls back to HSB.
            if (_boatColorEditorSliderMode == 2)
            {
                DrawBoatColorEditorHexControls(activeSelection);
            }
            else if (_boatColorEditorSliderMode == 1)
            {
                DrawBoatColorEditorRgbControls(activeSelection);
            }
            else
            {
                DrawBoatColorEditorHsbControls(activeSelection);
            }
            GUILayout.Space(4f);

            bool showRandomColorButton = _boatColorEditorTarget == "HULL"
                || _boatColorEditorTarget == "MOTOR"
                || _boatColorEditorTarget == "MOTOR_MOUNT"
                || _boatColorEditorTarget == "RADAR"
                || _boatColorEditorTarget == "STEERING_WHEEL"
                || _boatColorEditorTarget == "THROTTLE";
            // Button clicks are only recorded inside the row, and their actions run after
            // EndHorizontal. The order is Random Color, then Randomize All, then Reset, so Reset
            // wins if more than one fires.
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            bool resetClicked = BoatEditorButton("Reset", _boatColorEditorButtonStyle, GUILayout.Width(180f));
            DrawBoatColorEditorInspectBorder(GUILayoutUtility.GetLastRect(), 1f);
            GUILayout.Space(10f);
            bool randomizeAllClicked = BoatEditorButton("Randomize All", _boatColorEditorButtonStyle, GUILayout.Width(180f));
            DrawBoatColorEditorInspectBorder(GUILayoutUtility.GetLastRect(), 1f);
            GUILayout.Space(10f);
            bool randomColorClicked = false;
            if (showRandomColorButton)
            {
                randomColorClicked = BoatEditorButton("Random Color", _boatColorEditorButtonStyle, GUILayout.Width(180f));
                DrawBoatColorEditorInspectBorder(GUILayoutUtility.GetLastRect(), 1f);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (randomColorClicked)
            {
                int randomIndex = CreateBoatColorEditorRandomSelection();
                SelectBoatColorEditorActiveIndex(randomIndex, GetBoatColorEditorRandomSourceMode());
            }
            if (randomizeAllClicked)
            {
                RandomizeBoatColorEditorMainColors();
            }
            if (resetClicked)
            {
                RestoreBoatColorEditorResetSnapshot();
            }

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            bool copyClicked = BoatEditorButton("Copy", _boatColorEditorButtonStyle, GUILayout.Width(120f));
            DrawBoatColorEditorInspectBorder(GUILayoutUtility.GetLastRect(), 1f);
            GUILayout.Space(10f);
            bool pasteClicked = BoatEditorButton("Paste", _boatColorEditorButtonStyle, GUILayout.Width(120f));
            DrawBoatColorEditorInspectBorder(GUILayoutUtility.GetLastRect(), 1f);
            // Finishes with a second color get the switch between editing the primary and the
            // secondary color.
            bool secondaryClicked = false;
            // Whether the Primary/Secondary toggle appears depends on the finish currently
            // selected for the part.
            if (GetBoatEditorSecondaryTarget() != null)
            {
                GUILayout.Space(10f);
                secondaryClicked = BoatEditorButton(_boatColorEditorEditingSecondaryColor ? "Secondary Color" : "Primary Color", _boatColorEditorButtonStyle, GUILayout.Width(160f));
                DrawBoatColorEditorInspectBorder(GUILayoutUtility.GetLastRect(), 1f);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (copyClicked) CopyBoatEditorColors();
            if (pasteClicked) PasteBoatEditorColors();
            // Switching target in DrawBoatColorEditorTargetButton resets this toggle to the
            // primary color.
            if (secondaryClicked) _boatColorEditorEditingSecondaryColor = !_boatColorEditorEditingSecondaryColor;
            GUILayout.Space(8f);

            GUILayout.BeginHorizontal();
            // The hull gets no Default button. An empty space of the same width keeps the row's
            // other buttons in place.
            if (_boatColorEditorTarget != "HULL" && _boatColorEditorTarget != "HULL_FADESECONDARY")
            {
                bool defaultClicked = BoatEditorButton("Default", _boatColorEditorButtonStyle, GUILayout.Width(180f));
                DrawBoatColorEditorInspectBorder(GUILayoutUtility.GetLastRect(), 1f);
                if (defaultClicked)
                {
                    // Without a boat key there is nowhere to record a default selection, so the
                    // click does nothing.
                    string boatKey = GetPalette1024BoatKey(_boatColorEditorBoat);
                    if (!string.IsNullOrEmpty(boatKey))
                    {
                        SelectDefaultPaletteTarget(_boatColorEditorBoat, boatKey, _boatColorEditorTarget);
                    }
                }
            }
            else
            {
                GUILayout.Space(180f);
            }
            GUILayout.FlexibleSpace();
            // Enabling is restored around the finish selector so it can still be clicked to close
            // the dropdown while the dropdown is open.
            GUI.enabled = guiWasEnabled;
            if (_boatColorEditorTarget == "HULL" || _boatColorEditorTarget == "MOTOR" || _boatColorEditorTarget == "MOTOR_MOUNT" || _boatColorEditorTarget == "RADAR" || _boatColorEditorTarget == "STEERING_WHEEL" || _boatColorEditorTarget == "THROTTLE")
            {
                DrawBoatColorEditorMaterialSelectorInline(_boatColorEditorBoat, _boatColorEditorTarget, 240f);
            }
            else
            {
                GUILayout.Space(180f);
                _boatColorEditorMaterialDropdownOpen = false;
            }
            GUILayout.FlexibleSpace();
            // Enabling is turned off again for Close, using the state captured at the start of the
            // pass.
            GUI.enabled = guiWasEnabled && !materialDropdownOpen;
            bool closeClicked = BoatEditorButton("Close", _boatColorEditorButtonStyle, GUILayout.Width(180f));
            DrawBoatColorEditorInspectBorder(GUILayoutUtility.GetLastRect(), 1f);
            if (closeClicked)
            {
                CloseBoatColorEditor(false);
            }
            GUILayout.EndHorizontal();
            // Measured only on repaint, when layout rects are final. The value only grows: the
            // bottom of the last row plus a 40 px margin, rounded up.
            if (Event.current.type == EventType.Repaint)
                _boatColorEditorRequiredHeight = Mathf.Max(_boatColorEditorRequiredHeight, Mathf.Ceil(GUILayoutUtility.GetLastRect().yMax + 40f));

            // The dropdown drawn next must stay clickable, so the caller's enabled state is
            // restored first.
            GUI.enabled = guiWasEnabled;
            if (_boatColorEditorMaterialDropdownOpen)
            {
                // Drawn after all other content so it overlaps the controls below it and receives
                // clicks there.
                DrawBoatColorEditorMaterialDropdown(_boatColorEditorBoat, _boatColorEditorTarget);
            }

            GUI.enabled = guiWasEnabled;
            GUILayout.EndArea();
            // The top 48 px strip is the drag handle. It is registered last so the controls have
            // already had the chance to take the event.
            GUI.DragWindow(new Rect(0f, 0f, localPanelRect.width, 48f));
        }

        /// <summary>
        /// Shortcut that passes the window's current boat and target.
        /// </summary>
        private string GetBoatEditorSecondaryTarget()
        {
            return GetBoatEditorSecondaryTarget(_boatColorEditorBoat, _boatColorEditorTarget);
        }

        /// <summary>
        /// Returns the slot that holds a finish's second color, or null when the finish has none.
        /// The checks run in this order: hull stripes or dual fade, motor dual LED grid, then
        /// pearlescent on any part. Pearlescent appends to the target name, so "RADAR" gives
        /// "RADAR_PEARLSECONDARY".
        /// </summary>
        private string GetBoatEditorSecondaryTarget(Boat boat, string target)
        {
            if (IsBoatColorEditorStripesSelected(boat, target))
                return "HULL_FADESECONDARY";
            if (IsBoatColorEditorDualFadeSelected(boat, target))
                return "HULL_FADESECONDARY";
            if (IsBoatColorEditorDualLedGridSelected(boat, target))
                return "MOTOR_LEDSECONDARY";
            if (IsBoatColorEditorPearlescentSelected(boat, target))
                return target + "_PEARLSECONDARY";
            return null;
        }

        /// <summary>
        /// Hull Stripes and Stripes Metallic (finish modes 4 and 5).
        /// </summary>
        private static bool IsBoatColorEditorStripesSelected(Boat boat, string target)
        {
            return boat != null && target == "HULL" && BoatSkinRouting.IsStripesFinish(boat);
        }

        /// <summary>
        /// Hull Dual Fade and Dual Fade Chrome (finish modes 18 and 19).
        /// </summary>
        private static bool IsBoatColorEditorDualFadeSelected(Boat boat, string target)
        {
            if (boat == null || target != "HULL")
                return false;
            byte mode = BoatSkinRouting.GetStyleMode(boat);
            return mode == 18 || mode == 19;
        }

        /// <summary>
        /// Motor Dual LED Grid and Dual LED Grid Metallic (finish modes 18 and 19).
        /// </summary>
        private static bool IsBoatColorEditorDualLedGridSelected(Boat boat, string target)
        {
            if (boat == null || target != "MOTOR")
                return false;
            byte mode = BoatMotorSkinRouting.GetFinishMode(boat);
            return mode == 18 || mode == 19;
        }

        /// <summary>
        /// Pearlescent is finish mode 14 on every part that has a _PEARLSECONDARY slot; the hull
        /// has none.
        /// </summary>
        private static bool IsBoatColorEditorPearlescentSelected(Boat boat, string target)
        {
            if (boat == null)
                return false;
            if (target == "MOTOR")
                return BoatMotorSkinRouting.GetFinishMode(boat) == 14;
            if (target == "RADAR")
                return BoatRadarSkinRouting.GetFinishMode(boat) == 14;
            if (target == "STEERING_WHEEL")
                return BoatControlSkinRouting.GetSteeringWheelFinishMode(boat) == 14;
            if (target == "THROTTLE")
                return BoatControlSkinRouting.GetThrottleFinishMode(boat) == 14;
            if (target == "MOTOR_MOUNT")
                return BoatControlSkinRouting.GetMotorMountFinishMode(boat) == 14;
            return false;
        }

        /// <summary>
        /// Copies the current part's colors into fields. The flags are cleared first, so a failed
        /// read leaves nothing to paste. When the secondary slot has no stored selection, the color
        /// currently derived for that slot is encoded as an RGB selection instead.
        /// </summary>
        private void CopyBoatEditorColors()
        {
            _boatColorEditorHasCopiedColor = false;
            _boatColorEditorCopiedHasSecondary = false;
            _boatColorEditorCopiedSecondarySelection = -1;

            int primarySelection;
            if (!TryGetPalette1024Selection(_boatColorEditorBoat, _boatColorEditorTarget, out primarySelection))
                return;

            _boatColorEditorCopiedColorSelection = primarySelection;
            _boatColorEditorCopiedColorSourceMode = GetBoatColorEditorColorSourceMode(_boatColorEditorBoat, _boatColorEditorTarget, primarySelection);
            _boatColorEditorHasCopiedColor = true;

            string secondaryTarget = GetBoatEditorSecondaryTarget();
            if (secondaryTarget == null)
                return;

            int secondarySelection;
            if (!TryGetPalette1024Selection(_boatColorEditorBoat, secondaryTarget, out secondarySelection))
            {
                Color primaryColor;
                // The result is ignored. If the read fails, primaryColor keeps whatever the lookup
                // writes and is still fed to the derivation below.
                TryGetColorFromSelection(primarySelection, out primaryColor);
                Color derivedSecondary;
                if (secondaryTarget == "HULL_FADESECONDARY")
                    derivedSecondary = BoatSkinRouting.GetDualFadeSecondaryTintColor(_boatColorEditorBoat);
                else if (secondaryTarget == "MOTOR_LEDSECONDARY")
                    derivedSecondary = BoatDualLedGridRouting.GetSecondaryColor(_boatColorEditorBoat, primaryColor);
                else
                    derivedSecondary = BoatPearlescentRouting.GetSecondaryColor(_boatColorEditorBoat, _boatColorEditorTarget, primaryColor);
                // Converting to Color32 clamps each channel to 0–1 and scales it to a 0–255 byte,
                // which is the form EncodeRgbSelection takes.
                Color32 display = derivedSecondary;
                secondarySelection = EncodeRgbSelection(display.r, display.g, display.b);
            }

            _boatColorEditorCopiedSecondarySelection = secondarySelection;
            // A secondary counts as copied only if its selection is valid, whether it was stored
            // or derived.
            _boatColorEditorCopiedHasSecondary = IsValidColorSelection(secondarySelection);
        }

        /// <summary>
        /// Pastes only a valid copied primary onto a boat with a key. The secondary is written and
        /// applied first. It is written only if something was copied and the current finish has a
        /// secondary slot, so otherwise the copied secondary is dropped. The primary is then
        /// selected with its copied source mode.
        /// </summary>
        private void PasteBoatEditorColors()
        {
            if (!_boatColorEditorHasCopiedColor || _boatColorEditorBoat == null || !IsValidColorSelection(_boatColorEditorCopiedColorSelection))
                return;
            string boatKey = GetPalette1024BoatKey(_boatColorEditorBoat);
            if (string.IsNullOrEmpty(boatKey))
                return;

            string secondaryTarget = GetBoatEditorSecondaryTarget();
            if (_boatColorEditorCopiedHasSecondary && IsValidColorSelection(_boatColorEditorCopiedSecondarySelection) && secondaryTarget != null)
            {
                // Selections are keyed by boat key and slot joined with "|", so a radar
                // pearlescent secondary is stored under the boat key followed by
                // "|RADAR_PEARLSECONDARY".
                _palette1024Selections[boatKey + "|" + secondaryTarget] = _boatColorEditorCopiedSecondarySelection;
                ApplyPalette1024ToTarget(_boatColorEditorBoat, secondaryTarget, _boatColorEditorCopiedSecondarySelection);
            }

            SelectBoatColorEditorIndex(_boatColorEditorCopiedColorSelection, _boatColorEditorCopiedColorSourceMode);
        }

        /// <summary>
        /// Draws one part tab. Choosing a different part closes the finish dropdown and returns to
        /// editing the primary color. Clicking the tab that is already active changes nothing.
        /// </summary>
        private void DrawBoatColorEditorTargetButton(string target, string label)
        {
            bool active = _boatColorEditorTarget == target;
            GUIStyle style = active ? _boatColorEditorSelectedTabStyle : _boatColorEditorTabStyle;
            if (BoatEditorButton(label, style, GUILayout.ExpandWidth(true)))
            {
                if (_boatColorEditorTarget != target)
                {
                    _boatColorEditorMaterialDropdownOpen = false;
                    _boatColorEditorEditingSecondaryColor = false;
                }
                _boatColorEditorTarget = target;
            }

            Rect rect = GUILayoutUtility.GetLastRect();
            // The active tab gets a 2 px border and the others 1 px.
            DrawBoatColorEditorInspectBorder(rect, active ? 2f : 1f);
        }

        /// <summary>
        /// Draws a white outline just inside rect. It draws nothing when the native UI claims the
        /// rect as one of its buttons, or before the textures exist.
        /// </summary>
        private void DrawBoatColorEditorInspectBorder(Rect rect, float thickness)
        {
            if (_boatNativeEditorUi != null && _boatNativeEditorUi.IsButtonRect(rect))
                return;

            if (_boatColorEditorWhiteTexture == null)
                return;

            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), _boatColorEditorWhiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), _boatColorEditorWhiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, thickness, rect.height), _boatColorEditorWhiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), _boatColorEditorWhiteTexture);
        }

        /// <summary>
        /// Labels the finish button with the part's current finish name. Any target not named here
        /// falls through to the motor's finish name.
        /// </summary>
        private void DrawBoatColorEditorMaterialSelectorInline(Boat boat, string target, float width)
        {
            if (boat == null)
                return;

            string label;
            if (target == "HULL")
            {
                label = BoatSkinRouting.GetFinishModeNameForEditor(BoatSkinRouting.GetStyleMode(boat));
            }
            else if (target == "RADAR")
            {
                label = BoatRadarSkinRouting.GetFinishName(boat);
            }
            else if (target == "STEERING_WHEEL")
            {
                label = BoatControlSkinRouting.GetSteeringWheelFinishName(boat);
            }
            else if (target == "THROTTLE")
            {
                label = BoatControlSkinRouting.GetThrottleFinishName(boat);
            }
            else if (target == "MOTOR_MOUNT")
            {
                label = BoatControlSkinRouting.GetMotorMountFinishName(boat);
            }
            else
            {
                label = BoatMotorSkinRouting.GetFinishName(boat);
            }

            bool clicked = BoatEditorButton(label + " ▼", _boatColorEditorButtonStyle, GUILayout.Width(width));
            // The button rect is stored only on repaint, when layout rects are final. The border
            // on the next line uses this stored rect on every event.
            if (Event.current.type == EventType.Repaint)
                _boatColorEditorMaterialButtonRect = GUILayoutUtility.GetLastRect();
            DrawBoatColorEditorInspectBorder(_boatColorEditorMaterialButtonRect, 1f);

            if (clicked)
            {
                // Each click toggles the dropdown. The window draws it after the rest of its
                // content while this flag is set.
                _boatColorEditorMaterialDropdownOpen = !_boatColorEditorMaterialDropdownOpen;
            }
        }

    }
}
