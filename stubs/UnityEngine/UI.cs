// Stand-in of Unity's UI (Canvas, CanvasGroup, CanvasRenderer, RectTransform, RenderMode, the
// UnityEngine.UI components Text, Image, Button, Slider, Shadow, CanvasScaler, GraphicRaycaster and
// UnityEngine.Events' UnityEvent) for running the plug-in here: components keep the state that is
// set on them under Unity's property names (the plug-in sets many by reflection), RectTransform
// works out its rect from anchors, size and its parent, Slider clamps its value and raises
// onValueChanged, UnityEvent calls its listeners. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
    }


    /// <summary>
    /// A Transform with a rectangle: anchors in the parent's rect, a pivot, the anchored position
    /// and the size delta. rect is worked out from them as Unity does; a RectTransform whose parent
    /// is not a RectTransform (a root canvas) fills the Screen.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; } = new Vector2(0f, 0f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get
            {
                return new Vector2(
                    anchoredPosition.x - sizeDelta.x * pivot.x,
                    anchoredPosition.y - sizeDelta.y * pivot.y);
            }
            set
            {
                Vector2 current = offsetMin;
                float dx = value.x - current.x;
                float dy = value.y - current.y;
                sizeDelta = new Vector2(sizeDelta.x - dx, sizeDelta.y - dy);
                anchoredPosition = new Vector2(
                    anchoredPosition.x + dx * (1f - pivot.x),
                    anchoredPosition.y + dy * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get
            {
                return new Vector2(
                    anchoredPosition.x + sizeDelta.x * (1f - pivot.x),
                    anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            }
            set
            {
                Vector2 current = offsetMax;
                float dx = value.x - current.x;
                float dy = value.y - current.y;
                sizeDelta = new Vector2(sizeDelta.x + dx, sizeDelta.y + dy);
                anchoredPosition = new Vector2(
                    anchoredPosition.x + dx * pivot.x,
                    anchoredPosition.y + dy * pivot.y);
            }
        }

        /// <summary>The rectangle in this transform's own space, its pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                float w;
                float h;
                RectTransform parentRect = parent as RectTransform;
                if (parentRect != null)
                {
                    Rect p = parentRect.rect;
                    w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                    h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                }
                else
                {
                    // A RectTransform with no RectTransform parent takes the Screen size whatever
                    // its canvas render mode and sizeDelta. In Unity a screen-space canvas is
                    // sized to the screen, but a world-space canvas keeps the size its own
                    // sizeDelta gives.
                    w = Screen.width;
                    h = Screen.height;
                }

                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// The material getter gives null when no material was set, unlike Unity, whose getter falls
    /// back to the graphic's default material and so is not null even when none was set.
    /// </summary>
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public bool raycastTarget { get; set; } = true;

        /// <summary>The material set on the graphic; null when none was set.</summary>
        public virtual Material material { get; set; }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }

    /// <summary>Legacy UI text: its string and look.</summary>
    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        public bool supportRichText { get; set; } = true;

        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;

        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }

    public class GraphicRaycaster : BaseRaycaster
    {
    }

    /// <summary>The tints a selectable shows in each state (a value type, as in Unity).</summary>
    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public Color disabledColor { get; set; }

        public float colorMultiplier { get; set; }

        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock
        {
            get
            {
                ColorBlock block = new ColorBlock();
                block.normalColor = new Color(1f, 1f, 1f, 1f);
                block.highlightedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f);
                block.pressedColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f);
                block.selectedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f);
                block.disabledColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 128f / 255f);
                block.colorMultiplier = 1f;
                block.fadeDuration = 0.1f;
                return block;
            }
        }
    }

    /// <summary>Keyboard and gamepad navigation between selectables (a value type, as in Unity).</summary>
    public struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }

        public static Navigation defaultNavigation
        {
            get
            {
                Navigation navigation = new Navigation();
                navigation.mode = Mode.Automatic;
                return navigation;
            }
        }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>A slider: value kept within [minValue, maxValue], whole if asked; a change raises onValueChanged.</summary>
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _minValue;
        private float _maxValue = 1f;
        private bool _wholeNumbers;
        private float _value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue
        {
            get { return _minValue; }
            set
            {
                _minValue = value;
                Set(_value, true);
            }
        }

        public float maxValue
        {
            get { return _maxValue; }
            set
            {
                _maxValue = value;
                Set(_value, true);
            }
        }

        public bool wholeNumbers
        {
            get { return _wholeNumbers; }
            set
            {
                _wholeNumbers = value;
                Set(_value, true);
            }
        }

        public virtual float value
        {
            get { return _wholeNumbers ? (float)Math.Round(_value) : _value; }
            set { Set(value, true); }
        }

        private void Set(float input, bool sendCallback)
        {
            // Sorting the bounds means a minValue above maxValue still clamps into the span
            // between them. Unity clamps with Mathf.Clamp(input, minValue, maxValue) as given. For
            // example, with min 1 and max 0, an input of 0.5 stays 0.5 here.
            float low = Math.Min(_minValue, _maxValue);
            float high = Math.Max(_minValue, _maxValue);
            float next = input < low ? low : (input > high ? high : input);
            if (_wholeNumbers)
            {
                next = (float)Math.Round(next);
            }

            if (next == _value)
            {
                return;
            }

            _value = next;
            if (sendCallback && onValueChanged != null)
            {
                onValueChanged.Invoke(next);
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    /// <summary>A list of listeners called in the order they were added.</summary>
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            if (call != null)
            {
                _listeners.Add(call);
            }
        }

        public void RemoveListener(UnityAction call)
        {
            _listeners.RemoveAll(listener => listener == call);
        }

        public override void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        public void Invoke()
        {
            UnityAction[] calls = _listeners.ToArray();
            for (int i = 0; i < calls.Length; i++)
            {
                calls[i]();
            }
        }
    }

    /// <summary>A list of one-argument listeners called in the order they were added.</summary>
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            if (call != null)
            {
                _listeners.Add(call);
            }
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            _listeners.RemoveAll(listener => listener == call);
        }

        public override void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        public void Invoke(T0 arg0)
        {
            UnityAction<T0>[] calls = _listeners.ToArray();
            for (int i = 0; i < calls.Length; i++)
            {
                calls[i](arg0);
            }
        }
    }
}
