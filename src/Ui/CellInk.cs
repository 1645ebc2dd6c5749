using UnityEngine.UI;
using UnityEngine;


namespace BonkBook.Ui;

/// <summary>
/// Readable ink inside a heat-coloured table cell: a pure helper.
///
/// The rule: take whichever of the theme's two inks reads best on the background; if even that is
/// below <see cref="PrimaryMin"/> the plain black/white endpoints take over. The secondary ink is the
/// primary blended toward the background just enough to stay at least <see cref="SecondaryMin"/>.
/// </summary>
internal static class CellInk
{
    // WCAG-AA targets: the primary value is normal text (4.5); the faded second figure is judged as
    // large text (3.0 is the AA floor, 3.5 gives it margin).
    private const float PrimaryMin = 4.5f;
    private const float SecondaryMin = 3.5f;

    private const int AbbreviateFrom = 1000;

    /// <summary>
    /// The cell's primary and secondary ink over the chosen background. Only the theme's inks or
    /// plain black/white are ever chosen as primary.
    /// </summary>
    public static (Color primary, Color secondary) For(Color background, Color darkInk, Color lightInk)
    {
        // Color is a struct, so these writes change local copies. Contrast is judged as if every
        // colour were fully opaque.
        background.a = 1f;
        darkInk.a = 1f;
        lightInk.a = 1f;
        var darkContrast = Contrast(darkInk, background);
        var lightContrast = Contrast(lightInk, background);
        // A tie goes to the dark ink.
        var primary = darkContrast >= lightContrast ? darkInk : lightInk;
        // When neither theme ink reaches 4.5, pure black or white replaces it, whichever contrasts
        // more.
        if (Mathf.Max(darkContrast, lightContrast) < PrimaryMin)
            primary = Contrast(Color.black, background) >= Contrast(Color.white, background) ? Color.black : Color.white;

        // Walk from the background toward the primary until the blend reads well enough.
        var secondary = primary;
        // The walk starts 55% of the way to the primary and steps by 0.05. The 1.001 bound lets
        // float drift still try t = 1. If no step reaches 3.5, the secondary is the primary
        // itself.
        for (var t = 0.55f; t <= 1.001f; t += 0.05f)
        {
            var candidate = Color.Lerp(background, primary, t);
            if (Contrast(candidate, background) >= SecondaryMin) { secondary = candidate; break; }
        }
        secondary.a = 1f;
        return (primary, secondary);
    }

    private static float Contrast(Color a, Color b)
    {
        var la = RelativeLuminance(a);
        var lb = RelativeLuminance(b);
        if (la < lb) (la, lb) = (lb, la);
        // The ratio ranges from 1 (equal luminance) to 21; white on black gives 1.05 / 0.05.
        return (la + 0.05f) / (lb + 0.05f);
    }

    private static float RelativeLuminance(Color c) => 0.2126f * Lin(c.r) + 0.7152f * Lin(c.g) + 0.0722f * Lin(c.b);
    /// <summary>
    /// Converts sRGB to linear light before the channels are weighted.
    /// </summary>
    private static float Lin(float v) => v <= 0.03928f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);

    // --- the cell's title string ----------------------------------------------------------------
    /// <summary>
    /// Non-zero numbers in bold primary ink; zeros and the separator in the secondary ink.
    /// </summary>
    public static string Text(int knockouts, int eliminations, CellMode mode, Color primary, Color secondary)
    {
        var p = UiKit.Hex(primary);
        var s = UiKit.Hex(secondary);
        // Zero and negative values all print as a 0 in the secondary ink.
        string Number(int v) => v <= 0 ? $"<color={s}>0</color>" : $"<color={p}><b>{Compact(v)}</b></color>";
        return mode switch
        {
            CellMode.Knockouts => Number(knockouts),
            CellMode.Eliminations => Number(eliminations),
            _ => Number(knockouts) + $"<color={s}> / </color>" + Number(eliminations)
        };
    }

    // --- abbreviation ---------------------------------------------------------------------------
    /// <summary>
    /// Compact cell figures: below 1000 exact, then "1.4k" (tenths) up to 100k, whole thousands up
    /// to a million, then "1.2M". Always formatted with the invariant culture.
    /// </summary>
    private static string Compact(int v)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (v < AbbreviateFrom) return v.ToString(inv);
        // For example, 1,400 gives "1.4k" and 12,000 gives "12k", since "0.#" drops a zero tenth.
        if (v < 100 * AbbreviateFrom) return (v / 1000f).ToString("0.#", inv) + "k";         // 1.4k ... 99.9k
        // Integer division truncates, so 123,456 shows as "123k".
        if (v < 1000 * AbbreviateFrom) return (v / AbbreviateFrom).ToString(inv) + "k";     // 100k ... 999k
        // For example, 1,234,567 gives "1.2M".
        return (v / 1e6f).ToString("0.#", inv) + "M";                                        // 1.2M, 845.9M
    }

    /// <summary>
    /// The exact figures when the compact cell text lost digits: null when none were lost (both visible
    /// inputs are below the threshold, so the compact string is the number).
    /// </summary>
    public static string? ExactIfAbbreviated(int knockouts, int eliminations, CellMode mode) => mode switch
    {
        CellMode.Knockouts => knockouts >= AbbreviateFrom ? Grouped(knockouts) : null,
        CellMode.Eliminations => eliminations >= AbbreviateFrom ? Grouped(eliminations) : null,
        _ => knockouts >= AbbreviateFrom || eliminations >= AbbreviateFrom ? $"{Grouped(knockouts)} / {Grouped(eliminations)}" : null
    };
    /// <summary>
    /// For example, 12345 gives "12,345" whatever the user's locale.
    /// </summary>
    internal static string Grouped(int v) => v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);


    // --- readable accents over arbitrary backgrounds --------------------------------------------
    /// <summary>
    /// The given color itself when it reads against the background, otherwise the first 10% step
    /// toward black or white (whichever contrasts more with the background) that reaches the minimum.
    /// </summary>
    public static Color Readable(Color color, Color background, float min)
    {
        color.a = 1f;
        background.a = 1f;
        if (Contrast(color, background) >= min) return color;
        var end = Contrast(Color.black, background) >= Contrast(Color.white, background) ? Color.black : Color.white;
        // Tries steps from 10% to 90% toward the end colour. If none reaches min, the pure end
        // colour is returned.
        for (var t = 0.1f; t < 1f; t += 0.1f)
        {
            var c = Color.Lerp(color, end, t);
            if (Contrast(c, background) >= min) return c;
        }
        return end;
    }
}
