using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BonkBook.Ui;

/// <summary>
/// Styling captured from the game's own UI, so BonkBook's widgets look native
/// instead of hand-drawn: the game's font asset, scoreboard panel backgrounds,
/// score pill backgrounds and templates for the side panel, avatar, tabs and
/// close button.
///
/// Harvest() runs in order: scoreboard (scene instance, inactive scene object,
/// then a loaded prefab), the most used font when the scoreboard gave none,
/// MenuTabs, close buttons, the default player icon.
///
/// Every probe is guarded — a sprite, material, or template that no longer resolves
/// falls back to the plugin's own drawing, never to a crash in the UI pass.
/// </summary>
internal sealed class NativeTheme
{
    /// <summary>0 when nothing was harvested, 1 with a font only, 2 with scoreboard content.</summary>
    public int Quality;
    public bool FromSceneScoreboard;
    public readonly List<string> Notes = new();

    /// <summary>
    /// Equals Score with Quality 2 and every part present: 200 + 20 + 10 + 4 + 4 + 2 + 1.
    /// </summary>
    public const int MaxScore = 241;

    /// <summary>
    /// Weights rank what was harvested: quality dominates, then side panel, pill, avatar, tabs,
    /// close button and live scene. A font with tabs only scores 100 + 4 = 104; everything scores
    /// 200 + 20 + 10 + 4 + 4 + 2 + 1 = 241.
    /// </summary>
    public int Score =>
        Quality * 100 + (InfoPanel != null ? 20 : 0) + (PillTemplate != null ? 10 : 0)
        + (AvatarTemplate != null ? 4 : 0) + (Tabs != null ? 4 : 0)
        + (CloseButton != null ? 2 : 0) + (FromSceneScoreboard ? 1 : 0);

    /// <summary>
    /// Takes packed 0xRRGGBB with alpha always 1: 0xFFFAEB gives (1, 0.98, 0.92, 1).
    /// </summary>
    public static Color Rgb(int rgb) => new(
        ((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, 1f);

    /// <summary>Text styles, named by where they appear. These are the defaults;
    /// harvested labels replace them.</summary>
    public TextStyle Title = new(Rgb(0x3B3B3B), 32, FontStyles.Bold);      // scoreboard header: game mode
    public TextStyle ColumnHeader = new(Rgb(0x4F5D4F), 26, FontStyles.Bold); // Score, Ping column headers
    public TextStyle Heading = new(Rgb(0x6E3517), 34, FontStyles.Bold);    // side panel title
    public TextStyle Big = new(Rgb(0x3B3B3B), 48, FontStyles.Bold);        // local player's score
    public TextStyle Pill = new(Rgb(0xC26B3C), 24, FontStyles.Bold);       // score pill label
    public TextStyle Value = new(Rgb(0x3B3B3B), 30, FontStyles.Bold);      // stat label
    public TextStyle Row = new(Rgb(0x3B3B3B), 26, FontStyles.Bold);        // list names, button labels
    public TextStyle Number = new(Rgb(0x8C8C80), 26);                      // list scores — regular weight
    public TextStyle TabLabel = new(Rgb(0x4A3420), 28, FontStyles.Bold);   // tab labels

    // Surfaces. Sprites are replaced by the harvests when available.
    public SpriteStyle Panel = new(null, Rgb(0xFFFAEB));   // fullBackground
    public SpriteStyle PillBg = new(null, Rgb(0xF6E6C8));
    public Color[] RowColors = { Rgb(0xFFFAEB), Rgb(0xFBF2DC) }; // alternating scoreboard rows
    public Color LocalRow = Rgb(0xFFE680); // RowColors[0] blended with localPlayerColor where harvested

    public Color Muted = Rgb(0xA59C8A);
    public Color Accent = Rgb(0xFFD54A);
    public Color Dealt = Rgb(0x2E9E44);
    public Color Received = Rgb(0xD64535);
    public Color[] TabColors = { Rgb(0x63BE4F), Rgb(0xFF9E45), Rgb(0x45D4D8) };
    public Color TabSelectedText = Color.white;

    /// <summary>Harvested body font; the other text styles receive it when they have none.</summary>
    public TMP_FontAsset Font => Row.Font;

    /// <summary>The local player's side panel of the scoreboard and its parts, plus
    /// the pill and avatar templates, kept as references to clone.</summary>
    public RectTransform InfoPanel, InfoTitle, InfoScore, InfoAvatar, InfoExtraStats;
    public RectTransform PillTemplate, AvatarTemplate;
    public string AvatarImagePath;
    public MenuTabs Tabs;
    public Button CloseButton;
    public Sprite DefaultAvatar;

    public static NativeTheme Harvest()
    {
        NativeTheme t = new();
        // Set before harvesting so a failed or refused harvest still keeps the rounded sprite with
        // the designed colour.
        t.Panel = new(UiKit.RoundedSprite, t.Panel.Color);
        t.PillBg = new(UiKit.RoundedSprite, t.PillBg.Color);
        Try(t, "scoreboard", () => HarvestScoreboard(t));
        // Runs only when the scoreboard gave no row font, so a scoreboard font is never replaced
        // by the scene count.
        if (t.Font == null) Try(t, "font", () => HarvestFontFromScene(t));
        Try(t, "tabs", () => HarvestTabs(t));
        Try(t, "close button", () => HarvestCloseButton(t));
        Try(t, "default avatar", () => t.DefaultAvatar = DefaultIcon());
        // Runs after every harvest, so a style that got its own font keeps it; only fontless
        // styles take the body font.
        if (t.Font != null) t.SpreadFont();
        // Quality 1 is set only when the scoreboard step left it at 0.
        if (t.Quality == 0 && t.Font != null) t.Quality = 1; // a usable default
        return t;
    }

    /// <summary>
    /// A failing step only adds a note; the steps after it still run.
    /// </summary>
    private static void Try(NativeTheme t, string what, System.Action action)
    {
        try { action(); }
        catch (System.Exception error) { t.Notes.Add($"{what}: failed ({error.GetType().Name}: {error.Message})"); }
    }

    private void SpreadFont()
    {
        var font = Font;
        var mat = Row.Material;
        // Font and Row's material move together; a style with its own font keeps its own material.
        void Adopt(ref TextStyle s)
            { if (s.Font == null) { s.Font = font; s.Material = mat; } }
        Adopt(ref Title);
        Adopt(ref ColumnHeader);
        Adopt(ref Heading);
        Adopt(ref Big);
        Adopt(ref Pill);
        Adopt(ref Value);
        Adopt(ref Number);
        Adopt(ref TabLabel);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void HarvestScoreboard(NativeTheme t)
    {
        // The live Scoreboard instance; otherwise an inactive one in a scene, and
        // last a loaded prefab.
        var sb = Scoreboard.HasInstance ? Scoreboard.Instance : null;
        string origin = "scene instance";
        if (sb == null)
        {
            Scoreboard? asset = null;
            // A scoreboard in a valid scene wins at once. Objects with no valid scene are prefab
            // assets, and only the first of them is kept as the fallback.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<Scoreboard>())
            {
                if (candidate == null) continue;
                if (candidate.gameObject.scene.IsValid()) { sb = candidate; break; }
                asset ??= candidate;
            }
            if (sb == null && asset != null) { sb = asset; origin = "loaded prefab"; }
            else if (sb != null) origin = "inactive scene object";
        }

        if (sb == null) { t.Notes.Add("scoreboard: not loaded (fallback sprites)"); return; }
        // Only the live instance counts; an inactive scene object or a prefab does not add the 1
        // point.
        t.FromSceneScoreboard = origin == "scene instance";
        bool fromLoadedPrefab = origin == "loaded prefab";

        int productive = 0;

        // Panel background: the scoreboard's own full background.
        var defaultPanel = t.Panel;
        if (SpriteStyle.TryFrom(sb.fullBackground, ref t.Panel))
        {
            // TryFrom has already copied the harvested tint over the default. HSV value under 0.6
            // counts as dark, and alpha under 0.8 as see-through.
            Color.RGBToHSV(t.Panel.Color, out _, out _, out var panelValue);
            // A dark or see-through background is refused and the designed
            // default is restored.
            if (t.Panel.Color.a < 0.8f || panelValue < 0.6f) t.Panel = defaultPanel;
            else productive++;
        }
        // At least one colour is required because LocalRow reads RowColors[0]. The clone lets the
        // alpha change below leave the scoreboard's own array untouched.
        if (sb.alternatingBackgroundColors != null && sb.alternatingBackgroundColors.Length >= 1)
        {
            t.RowColors = (Color[])sb.alternatingBackgroundColors.Clone();
            for (int i = 0; i < t.RowColors.Length; i++) t.RowColors[i].a = 1; // opaque rows
        }
        var accent = sb.localPlayerColor;
        // Must follow the row colour harvest, since it blends from RowColors[0]. The accent's
        // alpha is the blend weight: an alpha of 0.5 lands halfway between row and accent, and an
        // alpha at or under 0.01 counts as no accent and keeps the default.
        if (accent.a > 0.01f) { t.LocalRow = Color.Lerp(t.RowColors[0], accent, accent.a); t.LocalRow.a = 1; }

        // The local player's score text — style only, content is set per show.
        TextStyle.TryFrom(sb.localPlayerScore, ref t.Big);

        // Player rows: the entry prefab's name and score styles.
        var entry = sb.entryPrefab;
        if (entry != null)
        {
            // Only the name style counts as productive; the score style alone does not raise
            // quality.
            if (TextStyle.TryFrom(entry.name, ref t.Row)) productive++;
            TextStyle.TryFrom(entry.knockouts, ref t.Number);
            // Forced to regular weight even when the knockouts label is bold or missing.
            t.Number.Style = FontStyles.Normal;
            // The entry's avatar is the icon's grandparent; it is kept as a
            // template together with the path to its icon image.
            var icon = entry.playerIcon;
            var avatarObj = icon != null && icon.transform.parent != null ? icon.transform.parent.parent : null;
            // A grandparent that is the entry root would make the whole row the avatar template,
            // so it is refused.
            if (avatarObj != null && avatarObj != entry.transform)
            {
                if (avatarObj is RectTransform avatarRect)
                {
                    t.AvatarTemplate = avatarRect;
                    t.AvatarImagePath = UiKit.RelativePath(avatarObj, icon!.transform);
                }
            }
        }

        // Score pill: the first child of the best hole score that holds a TMP
        // label, other than the stat's own label — kept as a template.
        var best = sb.bestHoleScore;
        if (best != null)
        {
            TextStyle.TryFrom(best.label, ref t.Value);
            foreach (Transform child in best.transform)
            {
                // IsChildOf is also true for the label's own transform, so the child that is or
                // holds the stat label is skipped.
                if (best.label != null && best.label.transform.IsChildOf(child)) continue;
                var txt = child.GetComponentInChildren<TMP_Text>(true);
                var img = child.GetComponent<Image>();
                if (txt == null) continue;
                TextStyle.TryFrom(txt, ref t.Pill);
                // A child without an Image leaves PillBg on the rounded default sprite and colour.
                SpriteStyle.TryFrom(img, ref t.PillBg);
                t.PillTemplate = child as RectTransform;
                productive++;
                break;
            }
        }

        // Side panel holding the local player's score: its title, score, avatar and
        // stat rows, kept as templates. A scene panel must have a usable size.
        var localScore = sb.localPlayerScore;
        var infoPanel = localScore != null ? localScore.transform.parent as RectTransform : null;
        // Both labels must sit under the same panel. A scene panel must be wider than 50 and
        // taller than 200; a loaded prefab skips the size check.
        if (infoPanel != null && best != null && best.transform.IsChildOf(infoPanel)
            && (fromLoadedPrefab || (infoPanel.rect.width > 50f && infoPanel.rect.height > 200f)))
        {
            t.InfoPanel = infoPanel;
            t.InfoScore = localScore.rectTransform;
            t.InfoExtraStats = best.transform.parent as RectTransform;
            if (sb.localPlayerIcon != null && sb.localPlayerIcon.transform.IsChildOf(infoPanel))
                t.InfoAvatar = sb.localPlayerIcon.rectTransform;
            // Only direct children are searched; the first TMP label that is not the score becomes
            // the title.
            foreach (Transform child in infoPanel)
            {
                if (child == localScore.transform) continue;
                if (child.GetComponent<TMP_Text>() is TMP_Text header)
                {
                    TextStyle.TryFrom(header, ref t.Heading);
                    t.InfoTitle = header.rectTransform;
                    break;
                }
            }
            productive++;
        }

        // Scoreboard header and column captions: the labels outside the entry rows —
        // the game mode title, and the Score / Ping column headers.
        var defaultBoard = sb.defaultScoreboard;
        if (defaultBoard != null)
            foreach (var text in defaultBoard.GetComponentsInChildren<TMP_Text>(true))
            {
                // Labels inside entry rows, inactive ones included, are player data, not captions.
                if (text.GetComponentInParent<ScoreboardEntry>(true) != null) continue;
                var name = text.gameObject.name;
                // "Mode" and "Ping" match anywhere in the name, and "Score" only as the whole
                // name. Mode is tested first, and when several labels match, the last one found
                // sets the style.
                if (name.IndexOf("Mode", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    TextStyle.TryFrom(text, ref t.Title);
                else if (name.Equals("Score", System.StringComparison.OrdinalIgnoreCase)
                      || name.IndexOf("Ping", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    TextStyle.TryFrom(text, ref t.ColumnHeader);
            }

        // Productive only: a scoreboard that gave no content does not raise the quality.
        if (productive > 0) t.Quality = 2;
        t.Notes.Add($"scoreboard ({origin}): panel={Name(t.Panel.Sprite)}, pill={Name(t.PillTemplate)}, side panel={(t.InfoPanel != null ? t.InfoPanel.name : "-")}, avatar={(t.AvatarTemplate != null ? "yes" : "no")}, font={(t.Row.Font != null ? t.Row.Font.name : "-")}");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void HarvestFontFromScene(NativeTheme t)
    {
        var counts = new Dictionary<TMP_FontAsset, int>();
        foreach (var text in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (text == null || text.font == null) continue;
            counts.TryGetValue(text.font, out int n);
            counts[text.font] = n + 1;
        }
        // The most used font among the loaded labels.
        TMP_FontAsset? best = null;
        int bestCount = 0;
        // The comparison is strict, so on a tie the font enumerated first keeps the place.
        foreach (var pair in counts)
            if (pair.Value > bestCount)
            { best = pair.Key; bestCount = pair.Value; }
        if (best == null) { t.Notes.Add("font: no TMP labels loaded"); return; }
        t.Row.Font = best;
        // Cleared so the body style, and every style that adopts it, carries no material chosen
        // for another font.
        t.Row.Material = null;
        t.Notes.Add($"font: '{best.name}' (most used of {counts.Count} fonts in loaded UI)");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void HarvestTabs(NativeTheme t)
    {
        // Only MenuTabs whose buttons all carry a TMP label as their second child;
        // the one under MatchSetupMenu wins, then the one with most buttons (up to
        // three), then one in a scene.
        MenuTabs? tabs = null;
        int tabsScore = -1;
        foreach (var found in Resources.FindObjectsOfTypeAll<MenuTabs>())
        {
            if (found == null || found.tabButtons == null || found.tabButtons.Length == 0) continue;
            bool otherScheme = false;
            foreach (var button in found.tabButtons)
            {
                // The label is expected at child index 1; one failing button drops the whole
                // MenuTabs.
                if (button == null || button.transform.childCount < 2
                    || button.transform.GetChild(1).GetComponent<TMP_Text>() == null)
                { otherScheme = true; break; }
            }
            if (otherScheme) continue;
            // Being under MatchSetupMenu (100) outweighs any button count (at most 30) and scene
            // membership (1). Three buttons in a scene score 31; one button under MatchSetupMenu
            // scores 110. Equal scores keep the first found.
            int s = System.Math.Min(found.tabButtons.Length, 3) * 10
                + (found.GetComponentInParent<MatchSetupMenu>(true) != null ? 100 : 0)
                + (found.gameObject.scene.IsValid() ? 1 : 0);
            if (s > tabsScore) { tabs = found; tabsScore = s; }
        }
        if (tabs == null) { t.Notes.Add("tabs: no MenuTabs loaded (drawn tabs)"); return; }
        t.Tabs = tabs;
        t.TabSelectedText = tabs.textSelectionColor;
        // The filter above proved button 0 is non-null with a TMP label at child 1.
        TextStyle.TryFrom(tabs.tabButtons[0].transform.GetChild(1).GetComponent<TMP_Text>(), ref t.TabLabel);
        t.Notes.Add($"tabs: cloned from '{tabs.name}' ({tabs.tabButtons.Length} buttons)");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void HarvestCloseButton(NativeTheme t)
    {
        Button? best = null;
        int bestScore = -1;
        foreach (var button in Resources.FindObjectsOfTypeAll<Button>())
        {
            if (button == null) continue;
            var name = button.gameObject.name;
            if (name.IndexOf("close", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (button.image == null || button.image.sprite == null) continue;
            var size = ((RectTransform)button.transform).rect.size;
            // Both sides must lie within 16 to 160 units, inclusive.
            if (size.x < 16 || size.y < 16 || size.x > 160 || size.y > 160) continue;
            // MatchSetupMenu (10) outweighs scene membership (1); equal scores keep the first
            // found.
            int s = (button.GetComponentInParent<MatchSetupMenu>(true) != null ? 10 : 0) + (button.gameObject.scene.IsValid() ? 1 : 0);
            if (s > bestScore) { best = button; bestScore = s; }
        }
        t.CloseButton = best;
        t.Notes.Add(best != null ? $"close button: cloned from '{best.name}'" : "close button: drawn");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Sprite? DefaultIcon() => PlayerIconManager.DefaultIcon;

    private static string Name(UnityEngine.Object? o) => o != null ? o.name : "-";
}

/// <summary>
/// The style of a text element, harvested whole from the label it is cloned or
/// copied from: font asset, material (null when it does not belong to the font's
/// atlas), color, size in points and font style.
/// </summary>
internal struct TextStyle
{
    public TMP_FontAsset? Font;
    public Material? Material;
    public Color Color;
    public float Size;
    public FontStyles Style;

    public TextStyle(Color color, float size, FontStyles style = FontStyles.Normal)
    {
        Font = null;
        Material = null;
        Color = color;
        Size = size;
        Style = style;
    }

    public TextStyle With(Color? color = null, float? size = null, FontStyles? style = null)
    {
        var copy = this;
        if (color.HasValue) copy.Color = color.Value;
        if (size.HasValue) copy.Size = size.Value;
        if (style.HasValue) copy.Style = style.Value;
        return copy;
    }

    public static bool TryFrom(TMP_Text? label, ref TextStyle style)
    {
        // A missing label or font returns false and leaves the style as it was.
        if (label == null || label.font == null) return false;
        style.Font = label.font;
        var mat = label.fontSharedMaterial;
        // The label's material is kept only when it samples the font's own atlas texture.
        style.Material = mat != null && label.font.atlasTexture != null && mat.mainTexture == label.font.atlasTexture
            ? mat   // a material of the font's own atlas, effects included
            : null; // belongs to another atlas
        style.Color = label.color;
        // Sizes of 1 or less keep the current size.
        if (label.fontSize > 1f) style.Size = label.fontSize;
        style.Style = label.fontStyle & ~FontStyles.Underline; // no underline on our text
        return true;
    }
}

/// <summary>
/// The style of a sprite-bearing surface, harvested whole from the image it is
/// cloned from: sprite, render type, and pixels-per-unit multiplier — nine-slice
/// borders resolve correctly only at the game's own multiplier — plus the base
/// tint.
/// </summary>
internal struct SpriteStyle
{
    public Sprite? Sprite;
    public Image.Type Type;
    public float PixelsPerUnitMultiplier;
    public Color Color;

    public SpriteStyle(Sprite? sprite, Color color)
    {
        Sprite = sprite;
        // Sliced only when the sprite has nine-slice borders; a borderless or null sprite draws
        // Simple.
        Type = sprite != null && sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        PixelsPerUnitMultiplier = 1f;
        Color = color;
    }

    /// <summary>
    /// Copies the image's tint too, overwriting the style's colour.
    /// </summary>
    public static bool TryFrom(Image? img, ref SpriteStyle style)
    {
        if (img == null || img.sprite == null) return false;
        style.Sprite = img.sprite;
        style.Type = img.type;
        style.PixelsPerUnitMultiplier = img.pixelsPerUnitMultiplier;
        style.Color = img.color;
        return true;
    }

    public void Apply(Image img, Color? tint = null)
    {
        img.sprite = Sprite;
        // With no sprite the image always draws Simple, whatever Type holds.
        img.type = Sprite != null ? Type : Image.Type.Simple;
        // A zero or negative multiplier falls back to 1.
        img.pixelsPerUnitMultiplier = PixelsPerUnitMultiplier > 0f ? PixelsPerUnitMultiplier : 1f;
        // A tint replaces the base colour rather than multiplying it.
        img.color = tint ?? Color;
    }
}
