// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and
// TextMeshPro (TMPro): graphics, buttons, layout elements and text fields that hold their state;
// a horizontal layout group places its children; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new();
        public void AddListener(Action a) => _listeners.Add(a);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (Action a in _listeners.ToArray()) a(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> _listeners = new();
        public void AddListener(Action<T> a) => _listeners.Add(a);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T value) { foreach (Action<T> a in _listeners.ToArray()) a(value); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : UnityEngine.MonoBehaviour
    {
        /// <summary>The host keeps one; it holds the selected (focused) control.</summary>
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; private set; } = new();
        public Image image => GetComponent<Image>();
        protected override void OnCloned() => onClick = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    public class HorizontalLayoutGroup : Behaviour
    {
        public float spacing { get; set; }
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }

        /// <summary>Places the laid-out children left to right from the left padding, each at its preferred or own width.</summary>
        internal void Layout()
        {
            // childAlignment, the right and bottom padding, and the min and flexible widths are
            // ignored here; Unity's group honours them.
            float x = padding.left;
            foreach (Transform t in transform)
            {
                if (!t.gameObject.activeSelf || t is not RectTransform child
                    || (child.TryGetComponent(out LayoutElement e) && e.ignoreLayout)) continue;
                float width = e != null && e.preferredWidth > 0f ? e.preferredWidth : child.rect.width;
                float height = e != null && e.preferredHeight > 0f ? e.preferredHeight : child.rect.height;
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = new Vector2(width, height);
                child.anchoredPosition = new Vector2(x + width * child.pivot.x, -padding.top - height * (1f - child.pivot.y));
                x += width + spacing;
            }
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// An empty body; in Unity the rect is queued for a rebuild at the next layout pass.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace UnityEngine
{
    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }
    public enum TextAlignmentOptions { Left, Center, Right, MidlineLeft, Midline, MidlineRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Texture2D atlasTexture { get; set; }
    }

    public struct TMP_LineInfo
    {
        public float baseline;
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[1];
    }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public bool richText { get; set; } = true;
        public TMP_TextInfo textInfo { get; private set; }
        /// <summary>
        /// Always zero-sized bounds at the origin; Unity gives the bounds of the laid-out text.
        /// </summary>
        public Bounds textBounds => default;

        /// <summary>One line whose baseline sits a quarter up from the bottom of the rect.</summary>
        public void ForceMeshUpdate()
        {
            Rect r = rectTransform.rect;
            textInfo = new TMP_TextInfo { lineCount = text.Length > 0 ? 1 : 0 };
            textInfo.lineInfo[0].baseline = r.yMin + r.height * 0.25f;
        }

        protected override void OnCloned() => textInfo = null;

        /// <summary>The text without rich-text tags, as it reads on screen.</summary>
        public string PlainText => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "");
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        private string _text = "";
        public TMP_Text textComponent { get; set; }
        public UnityEngine.UI.Graphic placeholder { get; set; }
        public UnityEvent<string> onValueChanged { get; private set; } = new();
        public string text
        {
            get => _text;
            set
            {
                if (_text == value) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                if (placeholder != null) placeholder.gameObject.SetActive(value.Length == 0);
                onValueChanged.Invoke(value);
            }
        }
        protected override void OnCloned() => onValueChanged = new UnityEvent<string>();
    }
}
