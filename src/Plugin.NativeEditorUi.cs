/*
 * Mirrors an immediate-mode GUI layout onto a separate screen-space overlay Canvas, using stripped
 * clones of the game's own UI widgets so an OnGUI-drawn editor looks native. TryCreate uses
 * reflection to find scene templates: a color picker's tab button and its text, an optional
 * sensitivity slider, and a large backdrop image found near the tab. Each OnGUI event is bracketed
 * by BeginPass and EndPass. During Repaint events, Background, Button, Label and Slider create or
 * reuse cached GameObjects and position them at the matching screen rectangle. EndPass then hides
 * any control that was not placed in that pass. CollisionPair separately bundles an item collider
 * with a boat collider.
 */
using BepInEx;
using BepInEx.Configuration;
using FishNet.Connection;
using FishNet.Object;
using System.Collections.Generic;
using UnityEngine;

namespace Syrolor.Boats
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private sealed class BoatNativeEditorUi
        {
            /// <summary>
            /// Instance members of any visibility are included so Read and Write can reach private
            /// fields of game components, such as the color picker's _skinButton.
            /// </summary>
            private const System.Reflection.BindingFlags Flags =
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public;

            /// <summary>
            /// Parent of every created control; destroying it in Dispose removes the whole overlay
            /// at once.
            /// </summary>
            private readonly GameObject _root;
            private readonly Component _buttonTemplate;
            private readonly Component _textTemplate;
            private readonly Component _sliderTemplate;
            private readonly Component _panelTemplate;
            private readonly System.Type _textType;
            /// <summary>
            /// Controls cached by key, for example "button:3", "label:0", "slider:hue" or
            /// "background"; sequence-based keys reuse the same object only if calls happen in the
            /// same order every frame.
            /// </summary>
            private readonly Dictionary<string, NativeControl> _controls =
                new Dictionary<string, NativeControl>();
            /// <summary>
            /// Reset by BeginPass on every event and advanced by Button and Label before their
            /// Repaint check, so numbering stays aligned across Layout and Repaint events.
            /// </summary>
            private int _sequence;
            /// <summary>
            /// Advanced once per Repaint pass; each control stores the pass it was last placed in,
            /// which EndPass compares against.
            /// </summary>
            private int _pass;
            private readonly List<Rect> _buttonRects = new List<Rect>();

            /// <summary>
            /// Prefers a readable property, then falls back to a field; a null object, missing
            /// member or null value all return null, so callers cannot tell them apart.
            /// </summary>
            private static object Read(object obj, string name)
            {
                if (obj == null) return null;
                System.Reflection.PropertyInfo property =
                    obj.GetType().GetProperty(name, Flags);
                if (property != null && property.CanRead)
                    return property.GetValue(obj, null);
                return obj.GetType().GetField(name, Flags)?.GetValue(obj);
            }

            /// <summary>
            /// Only properties with a setter are written, never fields, and a missing property is
            /// silently skipped, so TextMeshPro-only names are harmless on legacy Text and vice
            /// versa.
            /// </summary>
            private static void Write(object obj, string name, object value)
            {
                if (obj == null) return;
                System.Reflection.PropertyInfo property =
                    obj.GetType().GetProperty(name, Flags);
                if (property != null && property.CanWrite)
                    property.SetValue(obj, value, null);
            }

            /// <summary>
            /// FindObjectsOfTypeAll also returns prefabs and assets; the scene check keeps only
            /// live instances, and the first one found wins.
            /// </summary>
            private static Component FindSceneComponent(System.Type type)
            {
                if (type == null) return null;
                Object[] all = Resources.FindObjectsOfTypeAll(type);
                for (int i = 0; i < all.Length; i++)
                    if (all[i] is Component component &&
                        component.gameObject.scene.IsValid())
                        return component;
                return null;
            }

            /// <summary>
            /// Returns null when the picker tab or a text component under it cannot be found; a
            /// missing slider is tolerated and reported through HasSlider.
            /// </summary>
            public static BoatNativeEditorUi TryCreate()
            {
                Component picker = FindSceneComponent(Plugin.FindRuntimeType("ColorPicker"));
                Component tab = Read(picker, "_skinButton") as Component;
                if (tab == null) return null;
                // TextMeshPro text is preferred; legacy UI Text is used only if the TMP type is
                // absent.
                System.Type textType = Plugin.FindRuntimeType("TMPro.TMP_Text") ??
                    Plugin.FindRuntimeType("UnityEngine.UI.Text");
                Component sample = textType == null ? null : tab.GetComponentInChildren(textType, true);
                if (sample == null) return null;
                Component buttons = FindSceneComponent(Plugin.FindRuntimeType("ButtonManager"));
                Component slider = Read(buttons, "_sensitivitySlider") as Component;
                return new BoatNativeEditorUi(tab, sample, slider, textType);
            }

            private BoatNativeEditorUi(
                Component tab,
                Component text,
                Component slider,
                System.Type textType)
            {
                _buttonTemplate = tab;
                _textTemplate = text;
                _sliderTemplate = slider;
                _textType = textType;
                _panelTemplate = FindPanelTemplate(tab);
                // Created inactive so the canvas is fully configured before it is shown.
                _root = new GameObject("Syrolor.F10.NativeUI", typeof(RectTransform));
                _root.SetActive(false);
                try
                {
                    System.Type canvasType = Plugin.FindRuntimeType("UnityEngine.Canvas");
                    Component canvas = _root.AddComponent(canvasType);
                    // The canvas type is only known at runtime, so the enum value is parsed by
                    // name from the property's own type.
                    Write(canvas, "renderMode", System.Enum.Parse(canvasType.GetProperty("renderMode").PropertyType, "ScreenSpaceOverlay"));
                    // A high sorting order places this overlay above canvases with lower orders.
                    Write(canvas, "sortingOrder", 32760);
                    System.Type raycaster = Plugin.FindRuntimeType("UnityEngine.UI.GraphicRaycaster");
                    if (raycaster != null) _root.AddComponent(raycaster);
                    // The overlay survives scene loads; if any step throws, the half-built root is
                    // destroyed and the exception propagates out of TryCreate.
                    DontDestroyOnLoad(_root);
                    _root.SetActive(true);
                }
                catch
                {
                    Destroy(_root);
                    throw;
                }
            }

            /// <summary>
            /// Walks up from the tab's parent, testing each ancestor and then its children named
            /// like a background, backdrop or "panel", and accepts only an Image at least 300 by
            /// 300; for example, a 250x400 image is rejected.
            /// </summary>
            private static Component FindPanelTemplate(Component tab)
            {
                System.Type imageType = Plugin.FindRuntimeType("UnityEngine.UI.Image");
                if (imageType == null) return null;
                for (Transform probe = tab.transform.parent; probe != null; probe = probe.parent)
                {
                    Component image = probe.GetComponent(imageType);
                    RectTransform rect = probe as RectTransform;
                    if (image != null && rect != null && rect.rect.width >= 300f && rect.rect.height >= 300f)
                        return image;
                    foreach (Transform child in probe)
                    {
                        string name = child.name.ToLowerInvariant();
                        if (!name.Contains("background") && !name.Contains("backdrop") && name != "panel")
                            continue;
                        image = child.GetComponent(imageType);
                        rect = child as RectTransform;
                        if (image != null && rect != null && rect.rect.width >= 300f && rect.rect.height >= 300f)
                            return image;
                    }
                    // Stops after checking the level that holds a Canvas, so the search never
                    // leaves that UI hierarchy.
                    if (probe.GetComponent(Plugin.FindRuntimeType("UnityEngine.Canvas")) != null)
                        break;
                }
                return null;
            }

            /// <summary>
            /// Built once under the "background" key and only during Repaint; it copies the look of
            /// the panel template, or falls back to black at 0.72 alpha when none was found.
            /// </summary>
            public void Background(Rect rect)
            {
                if (Event.current.type != EventType.Repaint) return;
                NativeControl control;
                if (!_controls.TryGetValue("background", out control))
                {
                    GameObject holder = new GameObject("F10.NativePanel", typeof(RectTransform));
                    holder.transform.SetParent(_root.transform, false);
                    Component image = holder.AddComponent(Plugin.FindRuntimeType("UnityEngine.UI.Image"));
                    // With raycasting off, the panel is never hit by the GraphicRaycaster.
                    Write(image, "raycastTarget", false);
                    if (_panelTemplate != null)
                    {
                        foreach (string key in new[] { "sprite", "type", "color", "material", "pixelsPerUnitMultiplier" })
                        {
                            object value = Read(_panelTemplate, key);
                            if (value != null) Write(image, key, value);
                        }
                    }
                    else Write(image, "color", new Color(0f, 0f, 0f, 0.72f));
                    control = new NativeControl { Object = holder, IsBackdrop = true };
                    _controls.Add("background", control);
                }
                Place(control, rect);
                // Place moves the control to the last sibling, so this call must come after it to
                // keep the backdrop rendering behind every other control.
                control.Object.transform.SetAsFirstSibling();
            }

            public Font LegacyFont
            {
                get { return Plugin.TryExtractUnityFont(_textTemplate); }
            }

            public bool HasSlider
            {
                get { return _sliderTemplate != null; }
            }

            /// <summary>
            /// Must run at the start of every OnGUI event; only Repaint starts a new pass and
            /// clears the recorded button rects.
            /// </summary>
            public void BeginPass()
            {
                _sequence = 0;
                if (Event.current.type == EventType.Repaint)
                {
                    ++_pass;
                    _buttonRects.Clear();
                }
            }

            /// <summary>
            /// A control that was drawn last frame but skipped in this repaint stays cached and is
            /// only deactivated, so drawing it again later reuses it.
            /// </summary>
            public void EndPass()
            {
                if (Event.current.type != EventType.Repaint) return;
                foreach (NativeControl control in _controls.Values)
                    if (control.Object != null && control.Pass != _pass)
                        control.Object.SetActive(false);
            }

            /// <summary>
            /// Matches only during Repaint and compares whole Rect values exactly, so the rect must
            /// equal the one passed to Button.
            /// </summary>
            public bool IsButtonRect(Rect rect)
            {
                return Event.current.type == EventType.Repaint && _buttonRects.Contains(rect);
            }

            public void Dispose()
            {
                if (_root != null)
                {
                    _root.SetActive(false);
                    Destroy(_root);
                }
                _controls.Clear();
            }

            /// <summary>
            /// A cached control is returned as is, so the template is cloned and cleaned only the
            /// first time a key is seen. The copy is made under an inactive staging object so the
            /// template's scripts do not start on it before they are stripped.
            /// </summary>
            private NativeControl Clone(string key, Component template, bool interactive)
            {
                NativeControl cached;
                if (_controls.TryGetValue(key, out cached)) return cached;
                GameObject staging = new GameObject("F10.Staging");
                staging.SetActive(false);
                staging.transform.SetParent(_root.transform, false);
                GameObject instance = null;
                try
                {
                    instance = Instantiate(template.gameObject, staging.transform, false);
                    instance.SetActive(false);
                    // Every component is removed except those from the UnityEngine.UI or TMPro
                    // namespaces, CanvasRenderer and CanvasGroup, so no game logic runs on the
                    // clone.
                    foreach (Component component in instance.GetComponentsInChildren<Component>(true))
                    {
                        // Transforms cannot be destroyed and are needed for layout, so they are
                        // skipped.
                        if (component == null || component is Transform) continue;
                        string ns = component.GetType().Namespace ?? "";
                        bool keep = ns == "UnityEngine.UI" || ns == "TMPro" ||
                            component.GetType().FullName == "UnityEngine.CanvasRenderer" ||
                            component.GetType().FullName == "UnityEngine.CanvasGroup";
                        if (!keep)
                        {
                            if (component is Behaviour behaviour) behaviour.enabled = false;
                            DestroyImmediate(component);
                            continue;
                        }
                        // Each event property gets a fresh empty instance, which drops the
                        // listeners copied from the template so the clone cannot trigger the
                        // game's own handlers.
                        foreach (string eventName in new[] { "onClick", "onValueChanged", "onEndEdit", "onSelect", "onDeselect" })
                        {
                            System.Reflection.PropertyInfo property =
                                component.GetType().GetProperty(eventName, Flags);
                            if (property != null && property.CanWrite)
                                property.SetValue(component, System.Activator.CreateInstance(property.PropertyType), null);
                        }
                        // Raycasts are disabled on graphics and canvas groups, so the clone is
                        // purely visual and input stays with the IMGUI code; non-interactive
                        // buttons are also disabled.
                        Write(component, "raycastTarget", false);
                        Write(component, "interactable", true);
                        if (!interactive && component.GetType().FullName == "UnityEngine.UI.Button")
                            ((Behaviour)component).enabled = false;
                        Write(component, "blocksRaycasts", false);
                        Write(component, "alpha", 1f);
                        Write(component, "color", Color.white);
                        // The colors block comes back as a boxed copy, so it is edited in the box
                        // and then written back to take effect.
                        object colors = Read(component, "colors");
                        if (colors != null)
                        {
                            foreach (string colorKey in new[] { "normalColor", "highlightedColor", "pressedColor", "selectedColor" })
                                Write(colors, colorKey, Color.white);
                            Write(colors, "disabledColor", new Color(1f, 1f, 1f, 0.35f));
                            Write(component, "colors", colors);
                        }
                        // Layout groups and fitters are disabled so they cannot override the size
                        // and position that Place assigns.
                        if (component.GetType().Name.EndsWith("LayoutGroup") ||
                            component.GetType().Name == "ContentSizeFitter" ||
                            component.GetType().Name == "AspectRatioFitter")
                            ((Behaviour)component).enabled = false;
                        // Navigation is read, edited and written back in the same boxed way; mode
                        // None stops keyboard or controller navigation from selecting the clone.
                        System.Reflection.PropertyInfo navigation =
                            component.GetType().GetProperty("navigation", Flags);
                        if (navigation != null && navigation.CanWrite)
                        {
                            object value = navigation.GetValue(component, null);
                            Write(value, "mode", System.Enum.Parse(value.GetType().GetProperty("mode").PropertyType, "None"));
                            navigation.SetValue(component, value, null);
                        }
                    }
                    // Moved under the root before the finally block destroys the staging object;
                    // otherwise it would be destroyed along with it.
                    instance.transform.SetParent(_root.transform, false);
                    NativeControl control = new NativeControl
                    {
                        Object = instance,
                        Text = instance.GetComponentInChildren(_textType, true),
                        Slider = interactive ? instance.GetComponent(_sliderTemplate.GetType()) : null
                    };
                    // The first text found carries the label; any other texts in the clone are
                    // blanked so stale template strings do not show.
                    if (control.Text != null)
                    {
                        foreach (Component text in instance.GetComponentsInChildren(_textType, true))
                            if (text != control.Text)
                                Write(text, "text", string.Empty);
                    }
                    _controls.Add(key, control);
                    return control;
                }
                catch
                {
                    // A failed clone is destroyed and the exception rethrown, while the staging
                    // object is destroyed in every case.
                    if (instance != null) Destroy(instance);
                    throw;
                }
                finally
                {
                    Destroy(staging);
                }
            }

            /// <summary>
            /// Sets both TextMeshPro and legacy Text property names; whichever names the component
            /// lacks are skipped by Write. Auto-sizing ranges from 10 up to the requested size.
            /// </summary>
            private static void WhiteText(Component text, int size)
            {
                if (text == null) return;
                Write(text, "color", Color.white);
                Write(text, "faceColor", new Color32(255, 255, 255, 255));
                Write(text, "enableVertexGradient", false);
                Write(text, "overrideColorTags", true);
                Write(text, "richText", false);
                Write(text, "enableAutoSizing", true);
                Write(text, "fontSizeMin", 10f);
                Write(text, "fontSizeMax", (float)size);
                object fontSize = Read(text, "fontSize");
                // Legacy Text uses an int fontSize and TMP uses a float, so the current value's
                // boxed type decides which one to write.
                if (fontSize is int) Write(text, "fontSize", size);
                else Write(text, "fontSize", (float)size);
                Write(text, "margin", new Vector4(3f, 0f, 3f, 0f));
                Write(text, "enableWordWrapping", false);
                System.Reflection.PropertyInfo alignment = text.GetType().GetProperty("alignment", Flags);
                if (alignment != null && alignment.PropertyType.IsEnum)
                {
                    // TMP alignment enums name the centered value "Center", while legacy
                    // TextAnchor uses "MiddleCenter".
                    string name = alignment.PropertyType.FullName.StartsWith("TMPro.")
                        ? "Center" : "MiddleCenter";
                    Write(text, "alignment", System.Enum.Parse(alignment.PropertyType, name));
                }
            }

            /// <summary>
            /// Converts the GUI rect's corners to screen points and pins the control's top-left
            /// there, so sizeDelta stays in GUI units while localScale reproduces any GUI matrix
            /// scaling. For example, a 100x20 rect under a 2x GUI scale gives a 200x40 screen size
            /// and a scale of 2. A zero width or height uses a scale of 1 instead of dividing by
            /// zero.
            /// </summary>
            private void Place(NativeControl c, Rect rect)
            {
                Vector2 screen = GUIUtility.GUIToScreenPoint(rect.position);
                RectTransform t = c.Object.transform as RectTransform;
                t.pivot = t.anchorMin = t.anchorMax = new Vector2(0f, 1f);
                Vector2 max = GUIUtility.GUIToScreenPoint(rect.position + rect.size);
                Vector2 size = max - screen;
                t.localScale = new Vector3(
                    rect.width > 0f ? size.x / rect.width : 1f,
                    rect.height > 0f ? size.y / rect.height : 1f,
                    1f);
                c.ScreenRect = new Rect(screen, size);
                t.localRotation = Quaternion.identity;
                // Y is negated because anchored positions grow upward from the top anchor, while
                // GUI coordinates grow downward.
                t.anchoredPosition = new Vector2(screen.x, -screen.y);
                t.sizeDelta = rect.size;
                c.Pass = _pass;
                c.Object.SetActive(true);
                // Later calls render above earlier ones, matching IMGUI draw order.
                c.Object.transform.SetAsLastSibling();
            }

            /// <summary>
            /// Deactivates non-backdrop controls that overlap the popup's screen area so that
            /// region is left clear; only controls already placed are affected, and anything placed
            /// after this call stays visible.
            /// </summary>
            public void HideBehindPopup(Rect rect)
            {
                if (Event.current.type != EventType.Repaint) return;
                Vector2 min = GUIUtility.GUIToScreenPoint(rect.position);
                Vector2 max = GUIUtility.GUIToScreenPoint(rect.position + rect.size);
                Rect popup = new Rect(min, max - min);
                foreach (NativeControl control in _controls.Values)
                    if (control.Object != null && !control.IsBackdrop &&
                        control.ScreenRect.Overlaps(popup))
                        control.Object.SetActive(false);
            }

            /// <summary>
            /// The key is taken before the Repaint check, so every event type advances _sequence
            /// equally.
            /// </summary>
            public void Button(Rect rect, string label, bool selected, bool enabled, int size)
            {
                string key = "button:" + _sequence++;
                if (Event.current.type != EventType.Repaint) return;
                NativeControl c = Clone(key, _buttonTemplate, false);
                Write(c.Text, "text", label);
                WhiteText(c.Text, size > 0 ? size : 14);
                // The label text is reparented directly under the button and stretched to fill it,
                // inset by 4 units on each side.
                if (c.Text != null && c.Text.transform != c.Object.transform)
                {
                    RectTransform text = c.Text.transform as RectTransform;
                    text.SetParent(c.Object.transform, false);
                    text.anchorMin = Vector2.zero;
                    text.anchorMax = Vector2.one;
                    text.offsetMin = new Vector2(4f, 0f);
                    text.offsetMax = new Vector2(-4f, 0f);
                    text.localScale = Vector3.one;
                }
                // Alpha is 0.25 when disabled, 1 when selected or hovered, and 0.5 otherwise; if
                // the clone has no CanvasGroup, Write receives null and does nothing.
                bool hover = enabled && rect.Contains(Event.current.mousePosition);
                Component group = c.Object.GetComponent(Plugin.FindRuntimeType("UnityEngine.CanvasGroup"));
                Write(group, "alpha", !enabled ? 0.25f : (selected || hover ? 1f : 0.5f));
                Place(c, rect);
                _buttonRects.Add(rect);
            }

            /// <summary>
            /// Builds a new text component of the template's type instead of cloning, copying only
            /// font and style properties; disabled labels are drawn at 0.35 alpha.
            /// </summary>
            public void Label(Rect rect, string label, int size, bool enabled)
            {
                string key = "label:" + _sequence++;
                if (Event.current.type != EventType.Repaint) return;
                NativeControl c;
                if (!_controls.TryGetValue(key, out c))
                {
                    GameObject holder = new GameObject("F10.Text", typeof(RectTransform));
                    holder.transform.SetParent(_root.transform, false);
                    Component text = holder.AddComponent(_textTemplate.GetType());
                    foreach (string k in new[] { "font", "fontSharedMaterial", "fontStyle", "color", "alignment", "characterSpacing" })
                    {
                        object value = Read(_textTemplate, k);
                        if (value != null) Write(text, k, value);
                    }
                    Write(text, "raycastTarget", false);
                    c = new NativeControl { Object = holder, Text = text };
                    _controls.Add(key, c);
                }
                Write(c.Text, "text", label);
                WhiteText(c.Text, size);
                object fontSize = Read(_textTemplate, "fontSize");
                if (fontSize is int) Write(c.Text, "fontSize", size);
                else Write(c.Text, "fontSize", (float)size);
                Write(c.Text, "alpha", enabled ? 1f : 0.35f);
                Place(c, rect);
            }

            /// <summary>
            /// Keyed by the caller's name rather than _sequence, so the slider keeps its object
            /// regardless of how many buttons and labels come before it. Only the displayed value
            /// is set, clamped to the range; for example, 1.5 with a 0 to 1 range shows 1.
            /// </summary>
            public void Slider(string key, Rect rect, float value, float min, float max, bool enabled)
            {
                if (Event.current.type != EventType.Repaint) return;
                NativeControl c = Clone("slider:" + key, _sliderTemplate, true);
                Write(c.Slider, "interactable", enabled);
                Write(c.Slider, "minValue", min);
                Write(c.Slider, "maxValue", max);
                Write(c.Slider, "wholeNumbers", false);
                Write(c.Slider, "value", Mathf.Clamp(value, min, max));
                Place(c, rect);
            }

            /// <summary>
            /// Cache entry for one overlay control: Pass and ScreenRect are refreshed by Place, and
            /// IsBackdrop exempts the panel from HideBehindPopup.
            /// </summary>
            private sealed class NativeControl
            {
                public GameObject Object;
                public Component Text;
                public Component Slider;
                public int Pass;
                public Rect ScreenRect;
                public bool IsBackdrop;
            }
        }

        /// <summary>
        /// Immutable pairing of an item's collider with a boat's collider.
        /// </summary>
        private readonly struct CollisionPair
        {
            internal readonly Collider Item;
            internal readonly Collider Boat;

            internal CollisionPair(Collider item, Collider boat)
            {
                Item = item;
                Boat = boat;
            }
        }
    }
}
