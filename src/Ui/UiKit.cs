using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BonkBook.Ui;

/// <summary>
/// Small building blocks for BonkBook's own UI: colours as rich-text hex, paths inside cloned
/// hierarchies, a rounded sprite drawn in code, and the rects, labels, images and buttons the stats
/// window is made of.
/// </summary>
internal static class UiKit
{
    /// <summary>A colour as "#RRGGBB" for TMP rich text; alpha is left out.</summary>
    public static string Hex(Color c)
    {
        int Channel(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
        return $"#{Channel(c.r):X2}{Channel(c.g):X2}{Channel(c.b):X2}";
    }

    /// <summary>The path from root down to descendant, as root.Find takes it ("" for root itself).</summary>
    public static string RelativePath(Transform root, Transform descendant)
    {
        string path = "";
        for (Transform t = descendant; t != null && t != root; t = t.parent)
            path = path.Length == 0 ? t.name : t.name + "/" + path;
        return path;
    }

    private static Sprite? _rounded;

    /// <summary>A white 32x32 rounded rectangle (radius 8), nine-sliced so it stretches to any size.</summary>
    public static Sprite RoundedSprite
    {
        get
        {
            if (_rounded != null) return _rounded;
            const int size = 32, radius = 8;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Distance outside the inner square whose corners are the arcs' centres.
                    float dx = Mathf.Max(0f, Mathf.Max(radius - x - 0.5f, x + 0.5f - (size - radius)));
                    float dy = Mathf.Max(0f, Mathf.Max(radius - y - 0.5f, y + 0.5f - (size - radius)));
                    float alpha = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            _rounded = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
            _rounded.hideFlags = HideFlags.HideAndDontSave;
            return _rounded;
        }
    }

    /// <summary>
    /// Removes from a clone of the game's UI everything that would act on its own: the game's
    /// scripts, canvas scalers and scroll views. Unity's graphics, layout and buttons stay.
    /// </summary>
    public static void StripGameComponents(GameObject clone)
    {
        foreach (Component c in clone.GetComponentsInChildren<Component>(true))
        {
            if (c is Transform || c == null) continue;
            Type type = c.GetType();
            bool unity = type.Namespace != null && (type.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal) || type.Namespace == "TMPro");
            if (!unity || type.Name == "CanvasScaler" || type.Name == "ScrollRect")
                UnityEngine.Object.DestroyImmediate(c);
        }
    }

    // ------------------------------------------------------------------ the window's parts

    /// <summary>A rect under parent, anchored and pivoted at anchor, at position from it.</summary>
    public static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return rt;
    }

    public static Image Fill(RectTransform rt, SpriteStyle style, Color? tint = null)
    {
        var image = rt.gameObject.AddComponent<Image>();
        style.Apply(image, tint);
        return image;
    }

    public static TMP_Text Label(RectTransform rt, TextStyle style, string text, TextAlignmentOptions alignment = TextAlignmentOptions.Midline)
    {
        var label = rt.gameObject.AddComponent<TextMeshProUGUI>();
        if (style.Font != null) label.font = style.Font;
        if (style.Material != null) label.fontSharedMaterial = style.Material;
        label.color = style.Color;
        label.fontSize = style.Size;
        label.fontStyle = style.Style;
        label.alignment = alignment;
        label.richText = true;
        label.raycastTarget = false;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.text = text;
        return label;
    }

    /// <summary>A drawn button: a tinted rounded background with a centred label.</summary>
    public static Button Button(RectTransform rt, SpriteStyle background, Color tint, TextStyle style, string text, Action onClick)
    {
        var button = rt.gameObject.AddComponent<Button>();
        Fill(rt, background, tint);
        var label = Rect("Label", rt, new Vector2(0.5f, 0.5f), Vector2.zero, rt.sizeDelta);
        Label(label, style, text);
        button.onClick.AddListener(() => onClick());
        return button;
    }
}
