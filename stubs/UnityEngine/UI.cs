// Stand-in for the Unity engine (RectTransform, Canvas, UnityEvent, uGUI, EventSystem, TextMeshPro), written from
// the add-on's calls. They keep text and layout values; events can be invoked; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Runtime listeners (not copied by Instantiate, as in the engine).</summary>
    public class UnityEvent
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void Invoke() { foreach (var c in m_calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var c in m_calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        GameObject m_selected;
        /// <summary>
        /// Only records the object here; Unity's EventSystem also sends deselect to the old
        /// selection and select to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => m_selected = selected;
        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>Anchors, pivot, size; anchoredPosition is the pivot's offset from the anchor point in the parent's rect.</summary>
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f), m_sizeDelta = new Vector2(100f, 100f);

        Vector2 AnchorReference()
        {
            var parentRect = m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
            var a = new Vector2(Mathf.LerpUnclamped(m_anchorMin.x, m_anchorMax.x, m_pivot.x), Mathf.LerpUnclamped(m_anchorMin.y, m_anchorMax.y, m_pivot.y));
            return parentRect.position + Vector2.Scale(parentRect.size, a);
        }
        void Place(Vector2 anchored)
        {
            var r = AnchorReference();
            localPosition = new Vector3(r.x + anchored.x, r.y + anchored.y, localPosition.z);
        }
        void Keep(Action change) { var a = anchoredPosition; change(); Place(a); }

        public Vector2 anchoredPosition
        {
            get { var r = AnchorReference(); return new Vector2(localPosition.x - r.x, localPosition.y - r.y); }
            set => Place(value);
        }
        public Vector2 anchorMin { get => m_anchorMin; set => Keep(() => m_anchorMin = value); }
        public Vector2 anchorMax { get => m_anchorMax; set => Keep(() => m_anchorMax = value); }
        public Vector2 pivot { get => m_pivot; set => Keep(() => m_pivot = value); }
        /// <summary>
        /// Children keep their localPosition here, so their anchoredPosition shifts when this rect
        /// changes size; Unity re-lays children so their anchoredPosition stays.
        /// </summary>
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                var d = value - offsetMin;
                var a = anchoredPosition;
                m_sizeDelta -= d;
                Place(a + Vector2.Scale(d, Vector2.one - m_pivot));
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                var d = value - offsetMax;
                var a = anchoredPosition;
                m_sizeDelta += d;
                Place(a + Vector2.Scale(d, m_pivot));
            }
        }
        public Rect rect
        {
            get
            {
                var parentSize = m_parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = Vector2.Scale(parentSize, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-Vector2.Scale(m_pivot, size), size);
            }
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    /// <summary>A canvas; a root screen-space canvas covers the screen.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        internal override void OnAttached()
        {
            // Sizes a root canvas to the screen once, when the canvas is added, whatever its
            // renderMode; Unity keeps a root screen-space canvas matched to the screen as the
            // screen changes and does not size a world-space canvas this way.
            if (!(transform is RectTransform rt) || transform.parent != null) return;
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        float m_alpha = 1f;
        public void SetColor(Color color) => m_alpha = color.a;
    }
}

namespace UnityEngine.UI
{
    public enum VerticalWrapMode { Truncate, Overflow }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => m_override ?? sprite; set => m_override = value; }
        Sprite m_override;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public void Select() { if (EventSystems.EventSystem.current != null) EventSystems.EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        float m_value, m_min, m_max = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public Direction direction { get; set; }
        /// <summary>
        /// Setting this does not round the current value here; Unity's setter runs the clamp and
        /// rounding again, without sending onValueChanged.
        /// </summary>
        public bool wholeNumbers { get; set; }
        public float minValue { get => m_min; set { m_min = value; Set(m_value, false); } }
        public float maxValue { get => m_max; set { m_max = value; Set(m_value, false); } }
        public float value { get => m_value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_min, m_max), Mathf.Max(m_min, m_max));
            if (wholeNumbers) v = Mathf.Round(v);
            if (v == m_value) return;
            m_value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public UnityEngine.Vector4 margin { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        string m_text = "";
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public TMP_Text textComponent { get; set; }
        public UnityEngine.UI.Graphic placeholder { get; set; }
        public bool isFocused { get; private set; }
        public bool readOnly { get; set; }
        /// <summary>
        /// Any length is stored here; Unity's setter also cuts the text to characterLimit when that
        /// is above zero.
        /// </summary>
        public string text { get => m_text; set { var v = value ?? ""; if (v == m_text) return; m_text = v; if (textComponent != null) textComponent.text = v; onValueChanged.Invoke(v); } }
    }
}
