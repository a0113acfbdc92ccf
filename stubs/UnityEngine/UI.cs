namespace UnityEngine
{
    public sealed class Canvas : Behaviour {}
    public sealed class CanvasGroup : Behaviour {}
    public sealed class CanvasRenderer : Component {}
    public sealed class RectTransform : Transform {}
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour {}
    public class Text : Graphic {}
    public class Image : Graphic {}
    public sealed class Shadow : Behaviour {}
    public sealed class CanvasScaler : Behaviour {}
    public sealed class GraphicRaycaster : Behaviour {}
    public class Button : Behaviour {}
    public class Slider : Behaviour {}
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent {}
}
