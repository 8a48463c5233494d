// Stand-in for the Unity engine's UI: Canvas, Font and text enums, PlayerPrefs, the layout members of
// RectTransform, the UI graphics (Image, Text, Outline), the drag events (UnityEngine.EventSystems) and
// the TMPro namespace. Graphics only hold their values; nothing is drawn and no events are raised by
// the engine (a caller invokes the drag handlers itself). PlayerPrefs are kept in memory.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        /// <summary>Screen pixels per canvas unit.</summary>
        public float scaleFactor { get; set; } = 1f;
    }

    public class Font : Object
    {
    }

    public enum FontStyle { Normal = 0, Bold = 1 }

    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }

    public enum HorizontalWrapMode { Wrap = 0 }

    public enum VerticalWrapMode { Truncate = 0 }

    /// <summary>Keyed values kept for the life of the process; Save has nothing further to write.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, float> s_floats = new Dictionary<string, float>();

        public static bool HasKey(string key) => key != null && s_floats.ContainsKey(key);
        public static float GetFloat(string key, float defaultValue) => key != null && s_floats.TryGetValue(key, out float v) ? v : defaultValue;
        public static void SetFloat(string key, float value) => s_floats[key] = value;
        public static void Save() { }
    }

    /// <summary>
    /// Layout of a UI element: its anchors are fractions of the parent's rectangle, its pivot a fraction
    /// of its own. sizeDelta is the size beyond the span between the anchors, anchoredPosition the
    /// pivot's offset from the anchor point; offsetMin/offsetMax are the lower-left and upper-right
    /// corners' offsets from their anchors.
    /// </summary>
    public partial class RectTransform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);
        private Vector2 m_anchoredPosition = Vector2.zero;

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }

        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                // The upper-right corner stays where it is.
                Vector2 shift = value - offsetMin;
                m_sizeDelta -= shift;
                m_anchoredPosition += Vector2.Scale(shift, Vector2.one - m_pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                // The lower-left corner stays where it is.
                Vector2 shift = value - offsetMax;
                m_sizeDelta += shift;
                m_anchoredPosition += Vector2.Scale(shift, m_pivot);
            }
        }

        /// <summary>The element's rectangle in its own space, the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = m_parent is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>A UI element drawn on a canvas: it holds its tint and whether it takes pointer hits.</summary>
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Filled = 3 }
        public enum FillMethod { Horizontal = 0 }

        private float m_fillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public FillMethod fillMethod { get; set; } = FillMethod.Horizontal;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }

        /// <summary>The shown fraction of a filled image, kept within 0..1.</summary>
        public float fillAmount { get => m_fillAmount; set => m_fillAmount = Mathf.Clamp01(value); }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
    }

    /// <summary>An outline around the element's graphic: its colour, offset and whether it follows the graphic's alpha.</summary>
    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>A pointer event: the pointer's move since the last event, in screen pixels, and whether a handler has taken it.</summary>
    public class PointerEventData
    {
        public Vector2 delta { get; set; }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace TMPro
{
    // The add-on imports this namespace but uses none of its types; this keeps the import valid.
    internal static class NamespacePlaceholder
    {
    }
}
