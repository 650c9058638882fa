// Stand-in for Unity's UI (uGUI), events and event system: rect layout and raycasts are plain math on a 1920x1080 screen; drawing, layout groups and masks only store their settings.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition = Vector2.zero;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        private bool IsRootCanvas { get { return !(parentT is RectTransform) && GetComponent<Canvas>() != null; } }
        private Rect ParentRect { get { RectTransform p = parentT as RectTransform; return p != null ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height); } }

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsRootCanvas) size = new Vector2(Screen.width, Screen.height);
                else { Rect p = ParentRect; size = new Vector2(p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y); }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(p.xMin + p.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), p.yMin + p.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsRootCanvas) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                Vector2 a = AnchorReference;
                return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, localPos.z);
            }
            set
            {
                if (IsRootCanvas) return;
                Vector2 a = AnchorReference;
                anchoredPosition = new Vector2(value.x - a.x, value.y - a.y);
                localPos.z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { Vector2 offset = value - offsetMin; sizeDelta -= offset; anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set { Vector2 offset = value - offsetMax; sizeDelta += offset; anchoredPosition += Vector2.Scale(offset, pivot); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect p = ParentRect;
            int i = (int)axis;
            Vector2 d = sizeDelta;
            d[i] = size - (i == 0 ? p.width : p.height) * (anchorMax[i] - anchorMin[i]);
            sizeDelta = d;
        }

        /// <summary>The rect's corners on the screen (no rotation is used by UI here).</summary>
        public Rect ScreenRect()
        {
            Rect r = rect;
            Vector3 a = TransformPoint(new Vector3(r.xMin, r.yMin, 0f)), b = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            return new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored and the point is taken as lying in the rect's own plane,
        /// while Unity projects it through the camera for canvases that are not overlays.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return rect != null && rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
        }
        /// <summary>
        /// Always returns true and ignores the camera, while Unity returns false when the point
        /// cannot be projected onto the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
        /// <summary>
        /// Ignores the camera and drops z, while Unity projects the point through the camera when
        /// one is given.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return new Vector2(worldPoint.x, worldPoint.y); }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        internal override void OnAdded() { if (!(gameObject.transform is RectTransform)) gameObject.AddComponent<RectTransform>(); }
        public static void ForceUpdateCanvases() { }
    }

}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) if (a != null) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in listeners.ToArray()) if (a != null) a(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData { public BaseEventData(EventSystem eventSystem) { } }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public int depth;
    }

    public class StandaloneInputModule : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        private GameObject selected;

        /// <summary>The active scene's event system.</summary>
        public static EventSystem current
        {
            get
            {
                EventSystem found = null;
                foreach (EventSystem e in Resources.FindObjectsOfTypeAll<EventSystem>())
                    if (e.isActiveAndEnabled) found = e;
                return found;
            }
        }

        public void SetSelectedGameObject(GameObject go) { selected = go; }

        /// <summary>Every active raycast-target Graphic on an active canvas whose screen rect holds the point, topmost first.</summary>
        public void RaycastAll(PointerEventData data, List<RaycastResult> results)
        {
            results.Clear();
            var canvases = new List<Canvas>();
            // Every active root canvas is searched, whatever its render mode and whether or not it
            // has a GraphicRaycaster, while Unity raycasts only through raycaster components;
            // masks are not applied.
            foreach (Canvas c in Resources.FindObjectsOfTypeAll<Canvas>())
                if (c.isActiveAndEnabled && (c.transform.parent == null || c.transform.parent.GetComponentInParent<Canvas>() == null)) canvases.Add(c);
            canvases.Sort((a, b) => b.sortingOrder.CompareTo(a.sortingOrder));
            foreach (Canvas canvas in canvases)
            {
                var hits = new List<RaycastResult>();
                foreach (UI.Graphic g in canvas.GetComponentsInChildren<UI.Graphic>(false))
                    if (g.enabled && g.raycastTarget && g.rectTransform.ScreenRect().Contains(data.position))
                        hits.Add(new RaycastResult { gameObject = g.gameObject });
                hits.Reverse();
                results.AddRange(hits);
            }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class CanvasScaler : UIBehaviour
    {
    }

    public class GraphicRaycaster : UIBehaviour { }

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform)); } }
        internal override void OnAdded() { if (!(gameObject.transform is RectTransform)) gameObject.AddComponent<RectTransform>(); }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class RawImage : MaskableGraphic { public Texture texture; }

    public class Text : MaskableGraphic
    {
        public string text = string.Empty;
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool supportRichText = true;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public static ColorBlock defaultColorBlock
        {
            // Every state is plain white here, while Unity's default block tints the pressed,
            // selected and disabled states.
            get { return new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white }; }
        }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string m_Text = string.Empty;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public int characterLimit;
        public ContentType contentType;
        public LineType lineType;
        public Text textComponent;
        public Graphic placeholder;
        /// <summary>
        /// Always false in this stub, while Unity reports true while the field has focus for
        /// typing.
        /// </summary>
        public bool isFocused { get { return false; } }

        public string text
        {
            get { return m_Text; }
            set
            {
                string v = Limit(value);
                if (v == m_Text) return;
                SetTextWithoutNotify(v);
                onValueChanged.Invoke(m_Text);
            }
        }

        private string Limit(string value)
        {
            value = value ?? string.Empty;
            return characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
        }

        public void SetTextWithoutNotify(string value)
        {
            m_Text = Limit(value);
            if (textComponent != null) textComponent.text = m_Text;
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public RectTransform fillRect, handleRect;
        public Direction direction;
        private float m_Min, m_Max = 1f, m_Value;
        private bool m_Whole;

        public float minValue { get { return m_Min; } set { m_Min = value; Set(m_Value); } }
        public float maxValue { get { return m_Max; } set { m_Max = value; Set(m_Value); } }
        public bool wholeNumbers { get { return m_Whole; } set { m_Whole = value; Set(m_Value); } }
        public float value { get { return m_Value; } set { Set(value); } }

        private void Set(float input)
        {
            float v = Mathf.Clamp(input, m_Min, m_Max);
            if (m_Whole) v = Mathf.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        /// <summary>
        /// Only stores the value: content is not moved, while in Unity setting it scrolls the
        /// content and reading it reflects the content's position.
        /// </summary>
        public Vector2 normalizedPosition = new Vector2(0f, 1f);
        public float verticalNormalizedPosition { get { return normalizedPosition.y; } set { normalizedPosition.y = value; } }
    }

    public class Mask : UIBehaviour { public bool showMaskGraphic = true; }
    public class RectMask2D : UIBehaviour { }

    public class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;
    }
    public class Outline : Shadow { }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }
    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
    }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing in this stub, while Unity recomputes the layout of the root and its
        /// children at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
