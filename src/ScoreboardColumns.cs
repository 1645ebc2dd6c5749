/*
 * Adds two cells to each scoreboard row, cloned from the game's knockouts cell, plus matching
 * header cells above them, and keeps their values, widths and medals current. OnPopulate builds or
 * reuses a Row for the entry and writes the player's guid. It then matches the cells' visibility
 * and the row width to the game's knockouts column, fills the values and places medals. Tick runs
 * every frame but works only while the scoreboard is open. It finds and inserts headers once the
 * rows have real positions, and it measures each header on a later pass after a forced canvas
 * update. It refills all cells when the stats version changes. All state is static and shared
 * across rows: Rows, Headers, HeaderDoneFor and the one-way _disabled latch, which any caught
 * exception sets through Disable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BonkBook.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BonkBook;

/// <summary>
/// Adds two columns to the match scoreboard, after the game's knockouts count: "Taken" (knockouts
/// that player took this match) and "vs You" (dealt / received between you and that player,
/// e.g. "5 / 3"; from 100 on the pair is autosized to fit the cell).
///
/// Layout problem: the scoreboard shrinks its cells to the window width, so fixed-width columns get
/// crushed in narrow windows. Instead the row's stats group is widened by the width the new
/// columns need (cell + the group's spacing), which keeps the original cell size whenever the
/// window is wide enough.
/// The info background (the colored field behind the entry) is widened by the same amount as
/// well, so the new columns get a colored background instead of the plain panel color.
///
/// Our cells are clones of the game's own knockouts cell, which keeps the game's font, size,
/// color and outline. If anything doesn't look as expected, the columns are simply not added and
/// the game keeps its original scoreboard; integration problems never affect the game itself.
/// </summary>
internal static class ScoreboardColumns
{
    /// <summary>
    /// Indexes into Columns and into the parallel arrays of Row and Header. Column 0 is the one
    /// that gets the medal and the icon-only header.
    /// </summary>
    private const int TakenColumn = 0;
    private const int VsYouColumn = 1;

    /// <summary>
    /// Resting height of a header label, as a fraction of the header cell height, and how much of
    /// the measured alignment offset is applied on top of it.
    /// </summary>
    private const float HeaderLabelRestY = 0.02f;
    private const float HeaderLabelLowering = 0.5f;

    /// <summary>
    /// Cell and Header are the object names given to our row cells and header cells. Find uses them
    /// to reuse cells from an earlier pass, and IsOurs uses them to keep our own objects out of the
    /// header search.
    /// </summary>
    private static readonly (string Cell, string Header, string? Label)[] Columns =
    {
        ("BonkBook_Taken", "BonkBook_TakenHeader", null), // null: the Taken column's header is the medal icon
        ("BonkBook_VsYou", "BonkBook_VsYouHeader", "vs You"),
    };

    /// <summary>
    /// Rich-text pieces used by Pair and VsYou; they show as intended only because GetOrCreateRow
    /// turns richText on for the cloned labels.
    /// </summary>
    private const string DealtColor = "#2E9E44";
    private const string ReceivedColor = "#D64535";
    private const string OwnRow = "<alpha=#80>-";

    /// <summary>
    /// Set only by Configure; while false, OnPopulate and Tick return at once.
    /// </summary>
    private static bool _enabled;
    private static ScoreboardRange _range = ScoreboardRange.Match;
    /// <summary>
    /// Latch set by Disable; nothing shown here clears it, and Configure leaves it untouched.
    /// </summary>
    private static bool _disabled;
    /// <summary>
    /// Stats version last written into the cells. Tick refills every live row when the version it
    /// receives differs from this one.
    /// </summary>
    private static int _shownVersion = -1;

    public static void Configure(bool enabled, ScoreboardRange range)
    {
        _enabled = enabled;
        _range = range;
        _shownVersion = -1; // cells are updated on the next scoreboard open
    }

    /// <summary>Called after ScoreboardEntry.Populate (run on the main thread).</summary>
    public static void OnPopulate(ScoreboardEntry entry, ulong playerGuid)
    {
        // A null entry, a disabled integration or a switched-off feature leaves the game's row
        // untouched.
        if (!_enabled || _disabled || entry == null)
            return;

        try
        {
            // GetOrCreateRow returns null only right after it has called Disable, so returning
            // here leaves everything hidden.
            Row? row = GetOrCreateRow(entry);
            if (row is null)
                return;

            // The guid is overwritten on every populate, so a Row always describes whichever
            // player its entry was last filled with.
            row.Guid = playerGuid;
            // Visibility is synced before the values are written and medals counted, because
            // UpdateLeaderMedals only counts rows whose columns are shown.
            SyncShown(row);
            SetCells(row);
            UpdateLeaderMedals();
        }
        catch (Exception e)
        {
            // Any failure while updating a row turns off the whole integration, which hides our
            // cells and restores the row widths.
            Disable($"row update failed: {e}");
        }
    }

    /// <summary>
    /// Called on every game Update while the patch is on: inserts the header cells once the rows
    /// have a real position, checks their alignment, and fills the cells again when the tally
    /// changes. Does nothing until the scoreboard is open.
    /// </summary>
    public static void Tick(int statsVersion)
    {
        // With no rows yet, nothing has been populated and there is nothing to place.
        if (!_enabled || _disabled || Rows.Count == 0)
            return;

        try
        {
            if (!ScoreboardVisible())
                return;

            // look for a visible row whose header has not been added yet
            bool pending = false;
            // This scan keeps the costly canvas update and header search for frames that need
            // them. That is a visible shown row whose parent layout has no header attempt yet, or
            // a header not yet measured.
            foreach (Row row in Rows.Values)
                if (row.Alive && row.Entry.gameObject.activeInHierarchy && Shown(row) && !HeaderDoneFor.Contains(ParentId(row.Entry)))
                {
                    pending = true;
                    break;
                }
            // a header whose alignment has not been checked yet also needs a pass
            foreach (Header header in Headers)
                if (!header.Checked)
                {
                    pending = true;
                    break;
                }

            if (pending)
            {
                // Forces layout so world corners reflect the current frame, including cells
                // inserted since the last rebuild.
                Canvas.ForceUpdateCanvases();
                // Measurement runs before EnsureHeader. A header created in this pass keeps
                // Checked false, so it makes the next frame pending and is measured after the
                // layout has placed it.
                CheckHeaderAlignment();
                foreach (KeyValuePair<int, Row> kv in Rows)
                {
                    Row row = kv.Value;
                    // Rows whose entry or any cell was destroyed are collected here and removed
                    // after the loop, since the dictionary can't change while it is being
                    // enumerated.
                    if (!row.Alive)
                        DeadRows.Add(kv.Key);
                    else if (row.Entry.gameObject.activeInHierarchy && Shown(row))
                    {
                        EnsureHeader(row);
                        if (_disabled)
                            return;
                    }
                }
                // A dead row's header stays in Headers; CheckHeaderAlignment skips it once it
                // finds the row not alive.
                foreach (int key in DeadRows)
                    Rows.Remove(key);
                DeadRows.Clear();
            }

            // Example: the version goes from 7 to 8 after a knockout, so every live row's cells
            // are rewritten once and _shownVersion becomes 8.
            if (statsVersion != _shownVersion)
            {
                _shownVersion = statsVersion;
                foreach (Row row in Rows.Values)
                    if (row.Alive)
                        SetCells(row);
            }

            // Recomputed every visible frame, because entries and the knockouts column can be
            // shown or hidden without a new populate.
            UpdateLeaderMedals();
        }
        catch (Exception e)
        {
            Disable($"deferred update failed: {e}");
        }
    }

    /// <summary>Kept out of line so the game's Scoreboard type is only touched here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ScoreboardVisible() => Scoreboard.IsVisible;

    // ----- rows ------------------------------------------------------------------------

    private sealed class Row
    {
        /// <summary>
        /// Entry, Source and both arrays are filled by GetOrCreateRow before the row is stored in
        /// Rows.
        /// </summary>
        public ScoreboardEntry Entry = null!;
        public RectTransform Source = null!;              // their knockouts cell, as it was first seen
        /// <summary>
        /// One slot per column in Columns order; all slots are filled, or the row is never stored.
        /// </summary>
        public readonly GameObject?[] Cells = new GameObject?[Columns.Length];
        public readonly TMP_Text?[] Texts = new TMP_Text?[Columns.Length];
        public ulong Guid;
        public GameObject? TakenMedal;                    // our medal under the Taken cell
        /// <summary>
        /// Cached by SetCells so UpdateLeaderMedals can compare rows without reading the tracker
        /// again.
        /// </summary>
        public int Taken;
        /// <summary>
        /// Width of one cell plus the group's spacing, recorded by Widen; EnsureHeader derives the
        /// header cell width from it.
        /// </summary>
        public float ColumnWidth;
        public float Widened;                             // how much the row and the info background were widened
        /// <summary>
        /// Set only when Widen actually changed a LayoutElement, so Unwiden reverses only what was
        /// changed.
        /// </summary>
        public LayoutElement? StatsLayout;
        public RectTransform? InfoBackground;             // the colored field behind the entry
        public bool InfoOnLeft;                           // ...and whether our columns are on its left side
        /// <summary>
        /// Uses Unity's overloaded null check, so it becomes false as soon as the entry or any of
        /// our cells is destroyed. Such rows are rebuilt by GetOrCreateRow and dropped by Tick.
        /// </summary>
        public bool Alive => Entry != null && Array.TrueForAll(Cells, c => c != null);
    }

    /// <summary>
    /// Keyed by the ScoreboardEntry's instance id.
    /// </summary>
    private static readonly Dictionary<int, Row> Rows = new();
    /// <summary>
    /// Marked before the header search, so a search that finds nothing is not repeated every frame
    /// for the same parent.
    /// </summary>
    private static readonly HashSet<int> HeaderDoneFor = new(); // parent-layout instance ids
    private static readonly List<Header> Headers = new();
    /// <summary>
    /// Scratch list reused by Tick, and cleared after each removal pass.
    /// </summary>
    private static readonly List<int> DeadRows = new();

    /// <summary>Name suffix of our medal copy under the Taken cell, shown for whoever leads the Taken count.</summary>
    private const string LeaderMedalSuffix = " (Bonk Book leader)";

    /// <summary>Sprite of the Taken header icon (built lazily).</summary>
    private static Sprite? _takenIcon;
    /// <summary>
    /// Set before the load is tried, so a failed load is not retried and TakenIcon keeps returning
    /// null.
    /// </summary>
    private static bool _takenIconLoaded;

    /// <summary>Sprite of our leader medal (built lazily).</summary>
    private static Sprite? _leaderMedal;
    /// <summary>
    /// Same one-attempt rule as the Taken icon; a null medal sprite means no row ever shows a
    /// leader medal.
    /// </summary>
    private static bool _leaderMedalLoaded;

    private static Transform? _staging;
    private static Transform Staging
    {
        get
        {
            // Unity's null check also catches a destroyed staging object, which is then recreated.
            if (_staging != null)
                return _staging;
            // a disabled, DontDestroyOnLoad parking spot for clones; inactive so the clones never render here
            GameObject staging = new("BonkBook.Staging") { hideFlags = HideFlags.HideAndDontSave };
            // Objects parented here are inactive in the hierarchy, so their components aren't
            // enabled until they are moved into the scoreboard.
            staging.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(staging);
            return _staging = staging.transform;
        }
    }

    private static Row? GetOrCreateRow(ScoreboardEntry entry)
    {
        // Instance ids are unique among live objects, which lets one Row stand for one entry
        // object.
        int id = entry.GetInstanceID();
        // A stored row with a destroyed cell falls through and is rebuilt; its surviving cells are
        // found again by name.
        if (Rows.TryGetValue(id, out Row? row) && row.Alive)
            return row;

        TMP_Text? sourceText = GetKnockoutsLabel(entry);
        if (sourceText == null)
        {
            Disable("ScoreboardEntry.knockouts is not set on this row; unexpected scoreboard layout");
            return null;
        }
        // Walks up from the label to the child of a horizontal layout group; that transform is
        // cloned and sized.
        RectTransform? source = FindLayoutChild(entry.transform, sourceText.transform) as RectTransform;
        if (source is null)
        {
            Disable("the knockouts label is not inside a layout group; unexpected scoreboard layout");
            return null;
        }

        // Source is fixed here as the knockouts cell seen at creation; later changes in the game's
        // layout are not followed.
        row = new Row { Entry = entry, Source = source };
        GameObject? knockoutMedal = GetKnockoutMedal(entry);
        int added = 0;

        for (int i = 0; i < Columns.Length; i++)
        {
            // A cell already carrying our column name under the same group is reused instead of
            // cloned again, so rebuilding a row doesn't stack duplicate columns.
            Transform? cellTransform = source.parent != null ? source.parent.Find(Columns[i].Cell) : null;
            GameObject cell;
            if (cellTransform != null)
            {
                cell = cellTransform.gameObject;
            }
            else
            {
                // The clone is made under the inactive staging object and stripped there. It is
                // deactivated before it moves, so the game's scripts on the copy never run inside
                // the scoreboard.
                cell = UnityEngine.Object.Instantiate(source.gameObject, Staging, false);
                UiKit.StripGameComponents(cell); // no UI scaler / scrollers / entry script on the clone
                cell.SetActive(false);
                cell.transform.SetParent(source.parent, false);
                cell.name = Columns[i].Cell;
                // Counts fresh clones only, for the log line below.
                added++;
            }

            // the knockouts cell carries the game's medal; its copy is hidden in our cells, and under
            // the Taken cell it becomes our leader medal (see UpdateLeaderMedals)
            if (knockoutMedal != null && knockoutMedal.transform != source && knockoutMedal.transform.IsChildOf(source))
            {
                // The medal in the clone sits at the same relative path as the game's medal under
                // the knockouts cell.
                Transform? medal = cell.transform.Find(UiKit.RelativePath(source, knockoutMedal.transform));
                if (medal == null && i == TakenColumn)
                    medal = FindLeaderMedal(cell.transform); // a clone reused from an earlier pass has the medal renamed
                if (medal != null)
                {
                    // Every medal copy starts hidden; only the Taken one can later be shown, by
                    // UpdateLeaderMedals.
                    medal.gameObject.SetActive(false);
                    // If the sprite can't be loaded or the copy has no Image, the copy is only
                    // marked hidden and TakenMedal stays null, so this row never gets a medal.
                    if (i == TakenColumn && LeaderMedal(knockoutMedal) is { } leaderMedal
                        && SetMedalSprite(medal.gameObject, leaderMedal))
                    {
                        // The suffix guard keeps a reused clone from getting the suffix twice;
                        // FindLeaderMedal relies on that suffix.
                        if (!medal.name.EndsWith(LeaderMedalSuffix, StringComparison.Ordinal))
                            medal.name += LeaderMedalSuffix;
                        row.TakenMedal = medal.gameObject;
                    }
                    else if (!medal.name.EndsWith(" (Bonk Book hidden)", StringComparison.Ordinal))
                        medal.name += " (Bonk Book hidden)";
                }
            }

            // When the label is the cell itself the clone's own text is used; otherwise the label
            // is found at the same relative path inside the clone.
            TMP_Text? text = sourceText.transform == source
                ? cell.GetComponent<TMP_Text>()
                : cell.transform.Find(UiKit.RelativePath(source, sourceText.transform))?.GetComponent<TMP_Text>();
            if (text == null)
            {
                // Only a freshly cloned cell is destroyed; a reused cell stays where it is.
                if (cellTransform == null)
                    UnityEngine.Object.Destroy(cell);
                Disable("could not find the label inside the cloned knockouts cell");
                return null;
            }

            text.richText = true;
            // any font style inherited from the clone is cleared; autosizing stays off until a
            // value needs it (see SetCell), and then shrinks down to 45% of the size at most
            text.fontStyle = FontStyles.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // The cap equals the inherited size, so autosizing can only shrink. Example: size 36
            // gives a range of 16.2 to 36; size 14 gives 6.3, which is raised to the floor of 8.
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = Mathf.Max(8f, text.fontSize * 0.45f);
            text.enableAutoSizing = false;

            // right after the knockouts cell, in column order
            cell.transform.SetSiblingIndex(source.GetSiblingIndex() + 1 + i);

            row.Cells[i] = cell;
            row.Texts[i] = text;
        }

        // Fresh clones are inactive here, so with a visible knockouts cell both are counted as
        // changes and the row is widened by two cells.
        SyncShown(row); // the game hides the knockouts column when deaths aren't tracked at all
        // Stored only after every column succeeded; each earlier exit has already disabled the
        // integration.
        Rows[id] = row;
        Plugin.Log.LogDebug($"Scoreboard: added {added} of {Columns.Length} columns to row {entry.name} "
            + $"(after '{source.name}' in '{source.parent.name}', "
            + (Shown(row) ? $"widened by {row.Widened:0})" : "hidden: the game hides its knockouts column here)"));
        return row;
    }

    /// <summary>Whether our columns are shown — they follow the game's knockouts column.</summary>
    private static bool Shown(Row row) => row.Cells[TakenColumn] != null && row.Cells[TakenColumn]!.activeSelf;

    /// <summary>Applies the game's show/hide of the knockouts column to our own, and moves the row's width by the same amount.</summary>
    private static void SyncShown(Row row)
    {
        // The game's knockouts cell is the reference; our cells always take its activeSelf.
        bool show = row.Source.gameObject.activeSelf;
        int toChange = 0;
        foreach (GameObject? c in row.Cells)
            if (c!.activeSelf != show)
                toChange++;
        // Returns early only when nothing changes. If the columns are shown but the row has no
        // recorded widening, as with reused cells that are already active, it goes on and calls
        // Widen with 0. That records the width without resizing anything.
        if (toChange == 0 && (!show || row.Widened > 0f))
            return;

        // Example: both cells hidden and the knockouts cell shown gives Widen(+2); the game hiding
        // it later gives Widen(-2), which takes back the same width.
        Widen(row, show ? toChange : -toChange);
        foreach (GameObject? c in row.Cells)
            c!.SetActive(show);
    }

    /// <summary>Grows (or, with a negative delta, shrinks back) the stats group and the info background by the shown columns' width.</summary>
    private static void Widen(Row row, int delta)
    {
        // Without a RectTransform parent nothing is resized or recorded, but SyncShown still
        // toggles the cells.
        RectTransform? rect = row.Source.parent as RectTransform;
        if (rect == null)
            return;

        // the width one cell takes (the group's gap between the cells included)
        float width = row.Source.rect.width > 1f ? row.Source.rect.width : row.Source.sizeDelta.x;
        if (rect.TryGetComponent<HorizontalLayoutGroup>(out HorizontalLayoutGroup stats))
            width += stats.spacing;
        if (width <= 1f)
            return;

        // Counts the shown cells before SyncShown toggles them, then adds delta to get the count
        // after the toggle.
        int shown = 0;
        foreach (GameObject? c in row.Cells)
            if (c!.activeSelf)
                shown++;
        shown += delta;

        row.ColumnWidth = width;
        // Example: width 90 with two shown columns records Widened = 180, the total that Unwiden
        // takes back.
        row.Widened = width * shown;

        float change = width * delta;
        // Only a LayoutElement with a positive preferred width is changed; minWidth follows only
        // if it was set.
        if (rect.TryGetComponent<LayoutElement>(out LayoutElement element) && element.preferredWidth > 0f)
        {
            element.preferredWidth += change;
            if (element.minWidth > 0f)
                element.minWidth += change;
            row.StatsLayout = element;
        }

        // The info background is the colored field behind the entry — widen it as far as our
        // cells stick out, or the area they are added into is left uncolored.
        Image? background = GetInfoBackground(row.Entry);
        // Only a background that is a sibling of the stats group is considered, so its offsets
        // share the group's parent space.
        if (background != null && background.transform.parent == rect.parent)
        {
            RectTransform backgroundRt = background.rectTransform;
            // only a field stretched horizontally over the entry is adjusted;
            // one with its own layout element is left alone
            if ((!background.TryGetComponent<LayoutElement>(out LayoutElement backgroundElement)
                    || backgroundElement.ignoreLayout)
                && Mathf.Approximately(backgroundRt.anchorMin.x, 0f)
                && Mathf.Approximately(backgroundRt.anchorMax.x, 1f))
            {
                // The stats group sitting after the first laid-out sibling picks the right edge
                // (offsetMax) to move; otherwise the left edge (offsetMin) moves. Unwiden reverses
                // the same edge with the stored flag.
                row.InfoOnLeft = rect.GetSiblingIndex() > IndexOfFirstLayoutChild(rect.parent);
                if (row.InfoOnLeft)
                    backgroundRt.offsetMax -= new Vector2(change, 0f);
                else
                    backgroundRt.offsetMin += new Vector2(change, 0f);
                row.InfoBackground = backgroundRt;
            }
        }
    }

    /// <summary>Index of the first child of <paramref name="parent"/> that a layout group lays out (fields hidden or set aside with ignoreLayout don't count).</summary>
    private static int IndexOfFirstLayoutChild(Transform? parent)
    {
        // A missing parent, or no child that takes part in layout, gives 0.
        if (parent == null)
            return 0;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.gameObject.activeSelf
                && (!child.TryGetComponent(out LayoutElement element) || !element.ignoreLayout))
                return i;
        }
        return 0;
    }

    /// <summary>Puts the row and the info background back at the game's own size (only when a widening actually happened).</summary>
    private static void Unwiden(Row row)
    {
        // Rows where Widen never recorded anything are left as they are.
        if (row.Widened <= 0f)
            return;

        if (row.StatsLayout != null)
        {
            // One step removes the sum of all earlier Widen changes, because Widened tracks that
            // running total.
            row.StatsLayout.preferredWidth -= row.Widened;
            if (row.StatsLayout.minWidth > 0f)
                row.StatsLayout.minWidth -= row.Widened;
        }
        if (row.InfoBackground != null)
        {
            if (row.InfoOnLeft)
                row.InfoBackground.offsetMax += new Vector2(row.Widened, 0f);
            else
                row.InfoBackground.offsetMin -= new Vector2(row.Widened, 0f);
        }

        // Reset so a second Unwiden call does nothing.
        row.Widened = 0f;
    }

    /// <summary>
    /// The transform that is laid out by a layout group: from the label up to (not including) the
    /// first transform that holds more than one label (another column) or is the root itself.
    /// </summary>
    private static Transform? FindLayoutChild(Transform root, Transform label)
    {
        Transform? result = null;
        // The loop stops at the root. A null result means no ancestor of the label sits directly
        // under a horizontal layout group.
        for (Transform? t = label; t != null && t != root; t = t.parent)
        {
            // A transform with more than one text spans several columns, so the climb stops below
            // it.
            if (t != label && t.GetComponentsInChildren<TMP_Text>(true).Length > 1)
                break;
            // Each qualifying level overwrites the result, so the highest one below that limit
            // wins. Example: label, cell in group, group holding many texts gives the cell.
            if (t.parent != null && t.parent.GetComponent<HorizontalLayoutGroup>() != null)
                result = t;
        }
        return result;
    }

    /// <summary>
    /// Entries at the root share the key 0.
    /// </summary>
    private static int ParentId(ScoreboardEntry entry)
        => entry.transform.parent == null ? 0 : entry.transform.parent.GetInstanceID();

    // ----- header ----------------------------------------------------------------------

    /// <summary>
    /// The header cells added next to the game's knockouts header: the Taken cell shows our icon
    /// on a copy of the game's header cell; the vs You cell a copy of the knockouts header icon
    /// with a label under it. Their positions are checked once the group has a real position
    /// (see CheckHeaderAlignment).
    /// </summary>
    private sealed class Header
    {
        /// <summary>
        /// Group is the header layout group that holds Original and our clones.
        /// </summary>
        public RectTransform Group = null!;
        public RectTransform Original = null!;               // the game's knockouts header cell
        public readonly GameObject[] Clones = new GameObject[Columns.Length];
        public readonly RectTransform[] Icons = new RectTransform[Columns.Length];
        public readonly TMP_Text?[] Labels = new TMP_Text?[Columns.Length];
        public Row Row = null!;
        /// <summary>
        /// False until CheckHeaderAlignment has measured this header. A header whose row is hidden
        /// at measuring time goes back to false.
        /// </summary>
        public bool Checked;
        public TMP_Text? Template;                           // game header text whose vertical metrics the labels mimic
        public float Height;                                 // header cell height
    }

    private static void EnsureHeader(Row row)
    {
        int id = ParentId(row.Entry);
        // Add returns false when this parent layout was already handled, whether or not a header
        // was found then.
        if (!HeaderDoneFor.Add(id))
            return;

        Scoreboard? board = row.Entry.GetComponentInParent<Scoreboard>(true);
        if (board == null)
        {
            Plugin.Log.LogInfo("Scoreboard: row is not under the Scoreboard object; no header added.");
            return;
        }

        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so [0] and [2]
        // give the horizontal extent and [0] and [1] the vertical one.
        Vector3[] corners = new Vector3[4];
        row.Source.GetWorldCorners(corners);
        float centerX = (corners[0].x + corners[2].x) * 0.5f;
        float width = corners[2].x - corners[0].x;
        float height = corners[1].y - corners[0].y;

        // when our columns are on the left of the info background, the header is searched
        // around our last column instead
        if (row.InfoOnLeft)
        {
            // The corner array is reused; only centerX is taken from the last column, while width
            // and height stay those of the knockouts cell.
            if (row.Cells[^1]!.transform is RectTransform last)
            {
                last.GetWorldCorners(corners);
                centerX = (corners[0].x + corners[2].x) * 0.5f;
            }
        }

        // Starts at the knockouts cell's top edge and is raised to the highest top edge of any
        // active sibling entry.
        float lowest = corners[1].y; // top edge of the entries below the header
        if (row.Entry.transform.parent != null)
            foreach (Transform sibling in row.Entry.transform.parent)
                if (sibling.gameObject.activeInHierarchy
                    && sibling is RectTransform siblingRt
                    && sibling.GetComponent<ScoreboardEntry>() != null)
                {
                    siblingRt.GetWorldCorners(corners);
                    lowest = Mathf.Max(lowest, corners[1].y);
                }

        // the knockouts header is found geometrically: the nearest cell of a horizontal layout
        // group above the entries, within the horizontal range of the knockouts column
        float tolerance = Mathf.Max(width * 0.35f, 4f);
        RectTransform? best = null, matching = null; // best = the nearest cell over the column; matching = the nearest one named after the row's cell
        float bestOffset = float.PositiveInfinity, matchingOffset = float.PositiveInfinity;
        string sourceName = row.Source.name;
        // Candidates are direct children of horizontal groups that aren't ours, aren't inside an
        // entry or a ScoreboardStat, and have a Graphic in or under them.
        foreach (RectTransform cell in board.GetComponentsInChildren<RectTransform>())
        {
            Transform? parent = cell.parent;
            if (parent == null || parent.GetComponent<HorizontalLayoutGroup>() == null
                || IsOurs(cell.name)
                || cell.GetComponentInParent<ScoreboardEntry>(true) != null
                || cell.GetComponentInParent<ScoreboardStat>(true) != null
                || cell.GetComponentInChildren<Graphic>() == null)
                continue;
            cell.GetWorldCorners(corners);
            float cellWidth = corners[2].x - corners[0].x;
            if (cellWidth <= 0.01f || cellWidth > width * 2.5f)
                continue; // empty, or much wider than a header cell
            float cellCenter = (corners[0].x + corners[2].x) * 0.5f;
            // Vertical middle of the candidate measured from the top of the entries. Example: cell
            // height 40 allows 0 to 100 units above.
            float offset = (corners[0].y + corners[1].y) * 0.5f - lowest; // height above the entries
            if (offset <= 0f || offset > height * 2.5f)
                continue; // not in the header row above the entries
            // when a candidate is named after the row's knockouts cell, the nearest such one wins
            if (sourceName.Length > 0 && cell.name.StartsWith(sourceName, StringComparison.OrdinalIgnoreCase))
            {
                if (offset < matchingOffset)
                {
                    matchingOffset = offset;
                    matching = cell;
                }
            }
            if (Mathf.Abs(cellCenter - centerX) > tolerance)
                continue;
            if (offset < bestOffset)
            {
                bestOffset = offset;
                best = cell;
            }
        }
        if (matching != null)
            best = matching;
        // Fails too when the chosen cell's parent isn't a RectTransform; the parent layout stays
        // marked, so no later retry happens.
        if (best == null || best.parent is not RectTransform bestGroup)
        {
            Plugin.Log.LogInfo("Scoreboard: no header cell found above the knockouts column; the added columns have no header.");
            return;
        }

        // already added on an earlier pass
        Transform? takenCell = bestGroup.Find(Columns[TakenColumn].Header);
        // Another parent layout may have found the same header group already; our header cells are
        // then reused and not added twice.
        if (takenCell != null)
            return;

        // the text style to copy: a game label in the header group, preferring the one named "Ping"
        TMP_Text? game = null;
        // The first game text child is taken, and any later child whose name contains "Ping"
        // replaces it, so the last such child wins.
        foreach (Transform child in bestGroup)
            if (!IsOurs(child.name) && child.TryGetComponent(out TMP_Text text)
                && (game == null || child.name.IndexOf("Ping", StringComparison.OrdinalIgnoreCase) >= 0))
                game = text;
        // Without a game label in the header group, our own Taken cell's label gives the style.
        TMP_Text? label = game != null ? game : row.Texts[TakenColumn];

        float innerSpacing = bestGroup.TryGetComponent(out HorizontalLayoutGroup groupLayout) ? groupLayout.spacing : 0f;
        // Example: ColumnWidth 90 and group spacing 10 give 80, floored at 40; with no recorded
        // widening the game header's own width is used.
        float headerWidth = row.ColumnWidth > 0f ? Mathf.Max(40f, row.ColumnWidth - innerSpacing) : best.rect.width;
        // A height under 30 is treated as unusable and replaced with 60.
        float headerHeight = Mathf.Max(best.rect.height, game != null ? game.rectTransform.rect.height : 0f);
        if (headerHeight < 30f)
            headerHeight = 60f;

        var header = new Header { Group = bestGroup, Original = best, Row = row, Template = game, Height = headerHeight };
        for (int i = 0; i < Columns.Length; i++)
        {
            // The Taken header gets our icon sprite; if that failed to load, it keeps the copied
            // game icon.
            GameObject cell = AddHeaderCell(best,
                Columns[i].Header,
                Columns[i].Label,
                i == TakenColumn ? TakenIcon() : null,
                label,
                headerWidth,
                headerHeight,
                out RectTransform icon,
                out TMP_Text? text);
            // Puts Taken right after the knockouts header and vs You after it, matching the row
            // order.
            cell.transform.SetSiblingIndex(best.GetSiblingIndex() + 1 + i);
            header.Clones[i] = cell;
            header.Icons[i] = icon;
            header.Labels[i] = text;
        }

        // the header group is laid out on its own, so its alignment with the rows below is
        // checked once its position is known
        Headers.Add(header);
        Plugin.Log.LogDebug($"Scoreboard: {Columns.Length} header cells inserted after '{best.name}' in '{bestGroup.name}' "
            + "(icon copy + label styled like " + (game != null ? $"'{game.name}'" : "the row label") + ").");
    }

    /// <summary>
    /// Builds a header cell while parked in the staging object: a copy of the game's header cell
    /// as its icon (layout-ignored, optionally with our sprite) and, when a label is given, a bold
    /// label at the bottom of the cell in the style of <paramref name="style"/>. The label's
    /// height is adjusted later by AlignHeaderLabel.
    /// </summary>
    private static GameObject AddHeaderCell(RectTransform best, string name, string? label, Sprite? sprite,
        TMP_Text? style, float width, float height, out RectTransform iconRt, out TMP_Text? text)
    {
        // Fraction of the cell height taken by the label strip at the bottom.
        const float LabelBand = 0.38f;

        GameObject cell = new(name, typeof(RectTransform)) { layer = best.gameObject.layer };
        cell.SetActive(false); // fully set up before it gets parent, layout and an OnEnable
        RectTransform rt = (RectTransform)cell.transform;
        rt.SetParent(Staging, false);
        rt.sizeDelta = new Vector2(width, height);
        // The header group sizes our cell from this element.
        LayoutElement layout = cell.AddComponent<LayoutElement>();
        layout.preferredWidth = width;
        layout.preferredHeight = height;

        // the icon: a copy of the game's knockouts header cell, at 0.72 of its size, near the top of our cell
        GameObject icon = UnityEngine.Object.Instantiate(best.gameObject, Staging, false);
        UiKit.StripGameComponents(icon);
        icon.name = "Icon";
        iconRt = (RectTransform)icon.transform;
        iconRt.SetParent(rt, false);
        // Only an element the copy already carries is set to ignore layout; none is added.
        if (icon.TryGetComponent(out LayoutElement iconLayout))
            iconLayout.ignoreLayout = true;
        // Anchored top-center with a top pivot and lowered by 4% of the height. Example: height 60
        // puts the icon's top 2.4 units below the cell's top.
        iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 1f);
        iconRt.pivot = new Vector2(0.5f, 1f);
        iconRt.sizeDelta = best.rect.size;
        iconRt.localScale = new Vector3(0.72f, 0.72f, 1f);
        iconRt.anchoredPosition = new Vector2(0f, -height * 0.04f);
        // The sprite goes onto the first Image in the copy, inactive ones included.
        if (sprite != null && icon.GetComponentInChildren<Image>(true) is { } iconImage)
            iconImage.sprite = sprite;
        icon.SetActive(true);

        if (label is null)
        {
            // An icon-only header is centered at full size; CheckHeaderAlignment later levels it
            // with the game's header.
            iconRt.anchorMin = iconRt.anchorMax = iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.localScale = Vector3.one;
            iconRt.anchoredPosition = Vector2.zero;
            text = null;
            return Place(cell, best);
        }

        // the label: 0.7 of the style's font size (12 to 20), autosizing down to 10
        GameObject labelCell = new("Label", typeof(RectTransform)) { layer = best.gameObject.layer };
        labelCell.SetActive(false);
        RectTransform labelRt = (RectTransform)labelCell.transform;
        labelRt.SetParent(rt, false);
        // Stretched across the bottom edge. Example: height 60 gives a label band 22.8 high.
        labelRt.anchorMin = new Vector2(0f, 0f);
        labelRt.anchorMax = new Vector2(1f, 0f);
        labelRt.pivot = new Vector2(0.5f, 0f);
        labelRt.sizeDelta = new Vector2(0f, height * LabelBand);
        labelRt.anchoredPosition = Vector2.zero; // moved afterwards by AlignHeaderLabel
        text = labelCell.AddComponent<TextMeshProUGUI>();
        text.font = style!.font;
        if (style.fontSharedMaterial != null)
            text.fontSharedMaterial = style.fontSharedMaterial;
        text.color = style.color;
        text.fontStyle = FontStyles.Bold;
        // Example: a style size of 36 gives 25.2, clamped to 20; size 14 gives 9.8, raised to 12.
        text.fontSize = Mathf.Clamp(style.fontSize * 0.7f, 12f, 20f);
        text.enableAutoSizing = true;
        text.fontSizeMax = text.fontSize;
        text.fontSizeMin = 10f;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        text.text = label;
        // Activated while its parent cell is still inactive, so it comes alive together with the
        // cell in Place.
        labelCell.SetActive(true);

        return Place(cell, best);
    }

    /// <summary>Puts a finished header cell in the header group; the group positions it after its OnEnable.</summary>
    private static GameObject Place(GameObject cell, RectTransform best)
    {
        // The header group then takes the cell into its layout; its order is set by the caller.
        cell.transform.SetParent(best.parent, false);
        // Reset to one so the cell carries no scale of its own inside the group.
        cell.transform.localScale = Vector3.one;
        cell.SetActive(true);
        return cell;
    }

    /// <summary>The Taken header icon from the embedded resource (built lazily).</summary>
    private static Sprite? TakenIcon()
    {
        // Returns the cached result, null included, after the first attempt.
        if (_takenIconLoaded)
            return _takenIcon;
        _takenIconLoaded = true;

        try
        {
            using Stream stream = typeof(ScoreboardColumns).Assembly.GetManifestResourceStream("BonkBook.assets.taken.png")!;
            using MemoryStream data = new();
            stream.CopyTo(data);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG.
            // markNonReadable drops the CPU copy after upload.
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
            if (!ImageConversion.LoadImage(texture, data.ToArray(), markNonReadable: true))
                throw new InvalidDataException("not a PNG");
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            _takenIcon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            _takenIcon.hideFlags = HideFlags.HideAndDontSave;
        }
        catch (Exception e)
        {
            // On failure _takenIcon stays null, and AddHeaderCell keeps the game's header icon.
            Plugin.Log.LogDebug("Scoreboard: Taken icon not loaded, using the knockouts icon: " + e.Message);
        }

        return _takenIcon;
    }

    /// <summary>Our leader medal sprite from the embedded resource, matched to the game's medal (built lazily).</summary>
    private static Sprite? LeaderMedal(GameObject gameMedal)
    {
        if (_leaderMedalLoaded)
            return _leaderMedal;
        _leaderMedalLoaded = true;

        try
        {
            // The game's medal sprite, when present, supplies filtering, pivot and pixels per
            // unit.
            Sprite? source = MedalImage(gameMedal)?.sprite;
            using Stream stream = typeof(ScoreboardColumns).Assembly.GetManifestResourceStream("BonkBook.assets.taken-leader.png")!;
            using MemoryStream data = new();
            stream.CopyTo(data);
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            if (!ImageConversion.LoadImage(texture, data.ToArray(), markNonReadable: true))
                throw new InvalidDataException("not a PNG");
            texture.filterMode = source != null ? source.texture.filterMode : FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // pivot and pixel density taken from the game's medal, so it sits where the game's does
            Vector2 pivot = source != null && source.rect.width > 0f && source.rect.height > 0f
                ? new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height)
                : new Vector2(0.5f, 0.5f);
            _leaderMedal = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), pivot,
                source != null ? source.pixelsPerUnit : 100f);
            _leaderMedal.hideFlags = HideFlags.HideAndDontSave;
        }
        catch (Exception e)
        {
            // On failure _leaderMedal stays null, so no Taken cell is given a medal.
            Plugin.Log.LogDebug("Scoreboard: L medal not loaded, no medal in the Taken column: " + e.Message);
        }

        return _leaderMedal;
    }

    /// <summary>The image the game's knockout medal shows, for its sprite, pivot and pixel density.</summary>
    private static Image? MedalImage(GameObject medal)
        => medal.GetComponent<Image>() ?? medal.GetComponentInChildren<Image>(true);

    /// <summary>
    /// Turns a copy of the game's knockout medal object into our leader medal: the image gets our
    /// sprite and is drawn white, in the colors our sprite carries.
    /// </summary>
    private static bool SetMedalSprite(GameObject medal, Sprite sprite)
    {
        Image? image = MedalImage(medal);
        if (image == null)
            return false;
        image.sprite = sprite;
        // White leaves the sprite's own colors unchanged, since an Image tints by multiplying with
        // its color.
        image.color = Color.white;
        return true;
    }

    /// <summary>Our medal copy under a knockouts cell (named with <see cref="LeaderMedalSuffix"/>), if a medal is there.</summary>
    private static Transform? FindLeaderMedal(Transform cell)
    {
        // Searches the cell itself and its whole subtree, inactive objects included; the first
        // match is returned.
        foreach (Transform child in cell.GetComponentsInChildren<Transform>(true))
            if (child.name.EndsWith(LeaderMedalSuffix, StringComparison.Ordinal))
                return child;
        return null;
    }

    /// <summary>
    /// Shows our medal copy on the Taken cell of everyone tied for the lead among the shown rows,
    /// as long as the lead is above zero.
    /// </summary>
    private static void UpdateLeaderMedals()
    {
        // A row counts only while alive, tied to a player, with an active entry and shown columns.
        bool Counts(Row r) => r.Alive && r.Guid != 0 && r.Entry.gameObject.activeSelf && Shown(r);

        // Starting at 0 means nobody gets a medal while every counted row has 0. Example: Taken
        // values 3, 3 and 1 give medals to both rows with 3.
        int best = 0;
        foreach (Row r in Rows.Values)
            if (Counts(r))
                best = Mathf.Max(best, r.Taken);

        foreach (Row r in Rows.Values)
        {
            if (r.TakenMedal == null)
                continue;
            bool show = best > 0 && Counts(r) && r.Taken == best;
            // Toggled only on change, to avoid calling SetActive every frame.
            if (r.TakenMedal.activeSelf != show)
                r.TakenMedal.SetActive(show);
        }
    }

    private static bool IsOurs(string name)
        => Array.Exists(Columns, c => c.Cell == name || c.Header == name);

    /// <summary>
    /// Once a header group's position is known: shifts the group's padding when the knockouts
    /// header is off from the knockouts column, or reports how far off it sits, then places the
    /// header labels and icons.
    /// </summary>
    private static void CheckHeaderAlignment()
    {
        Vector3[] corners = new Vector3[4];
        // Both helpers write into the shared corner array, so each value is taken right after its
        // GetWorldCorners call.
        float CenterX(RectTransform rt) { rt.GetWorldCorners(corners); return (corners[0].x + corners[2].x) * 0.5f; }
        float MiddleY(RectTransform rt) { rt.GetWorldCorners(corners); return (corners[0].y + corners[1].y) * 0.5f; }

        foreach (Header h in Headers)
        {
            if (h.Checked)
                continue;
            // Marked before the checks, so a header whose group, cells or row is gone is skipped
            // for good.
            h.Checked = true;
            if (h.Group == null || h.Original == null || h.Clones[TakenColumn] == null || h.Row.Source == null
                || !h.Row.Alive)
                continue; // stays true: the row is gone or was never set up
            if (!h.Row.Entry.gameObject.activeInHierarchy)
            {
                h.Checked = false; // not visible right now: measured on a later pass
                continue;
            }

            h.Row.Source.GetWorldCorners(corners);
            float columnWidth = corners[2].x - corners[0].x;
            // Positive when the game's knockouts header sits to the right of the knockouts column.
            float offset = CenterX(h.Original) - CenterX(h.Row.Source);
            // Example: a column 80 wide tolerates 8 units of offset; narrow columns still tolerate
            // 2.
            if (Mathf.Abs(offset) > Mathf.Max(columnWidth * 0.1f, 2f)
                && h.Group.TryGetComponent<HorizontalLayoutGroup>(out HorizontalLayoutGroup layout))
            {
                // shift the group's padding by the offset in its own scale, on the side its
                // alignment makes effective (twice the amount for centered groups)
                float groupScale = Mathf.Approximately(h.Group.lossyScale.x, 0f) ? 1f : h.Group.lossyScale.x;
                int shift = Mathf.RoundToInt(-offset / groupScale);
                // TextAnchor values run row by row in threes, so the value mod 3 gives the
                // horizontal part. Example: MiddleCenter (4) gives 1, so 0.5.
                float alignment = (int)layout.childAlignment % 3 * 0.5f; // 0 left, 0.5 center, 1 right
                RectOffset padding = layout.padding;
                // Left-aligned content moves with left padding and right-aligned content against
                // right padding. Centered content moves half the difference, hence double.
                // Example: offset +6 at scale 1 gives shift -6, which moves left-aligned content 6
                // units left.
                if (alignment < 0.25f)
                    padding.left += shift;
                else if (alignment > 0.75f)
                    padding.right -= shift;
                else
                    padding.left += 2 * shift;
                // Assigned back through the property and then marked for rebuild, so the new
                // padding takes effect in the next layout pass; the header is not measured again.
                layout.padding = padding;
                LayoutRebuilder.MarkLayoutForRebuild(h.Group);
                Plugin.Log.LogInfo($"Scoreboard: header row was {offset:0.#} px off the rows after inserting the columns; "
                    + $"shifted '{h.Group.name}' by {shift} (alignment {layout.childAlignment}).");
            }
            else
            {
                // Only logged; the clone's offset leads to no correction.
                float clone = CenterX((RectTransform)h.Clones[TakenColumn]!.transform) - CenterX((RectTransform)h.Row.Cells[TakenColumn]!.transform);
                Plugin.Log.LogDebug($"Scoreboard header aligned (knockouts header off by {offset:0.#} px, first added header off by {clone:0.#} px).");
            }

            // Labelled headers get their label aligned; the icon-only header is moved vertically
            // so its middle matches the game's header.
            for (int i = 0; i < Columns.Length; i++)
                if (h.Labels[i] is TMP_Text label)
                    AlignHeaderLabel(h, label, h.Icons[i]);
                else if (h.Icons[i] != null) // the Taken header is an icon only: level it with the knockouts header
                {
                    RectTransform icon = h.Icons[i]!;
                    icon.position += new Vector3(0f, MiddleY(h.Original) - MiddleY(icon), 0f);
                }
        }
    }

    /// <summary>
    /// Moves our header label toward the baseline of the game's header text, but keeps its top
    /// clear of the icon and moves it down by at most a quarter of the cell height; from its
    /// resting height only HeaderLabelLowering of that offset is applied.
    /// </summary>
    private static void AlignHeaderLabel(Header h, TMP_Text label, RectTransform icon)
    {
        try
        {
            if (label == null || icon == null)
                return;
            // Dividing by this scale turns a world-height shift into local anchored units.
            float scale = label.rectTransform.lossyScale.y; // move in world units: the labels are children of the group
            if (Mathf.Abs(scale) < 1e-6f)
                return;
            // The text must be meshed before textInfo has line data; with none yet, the label
            // keeps its current position.
            label.ForceMeshUpdate();
            if (label.textInfo is null || label.textInfo.lineCount == 0)
                return; // measured once the rebuild has laid the text out

            float shift = 0f; // in world height: from our label's baseline to the template's
            if (h.Template != null && h.Template.isActiveAndEnabled)
            {
                h.Template.ForceMeshUpdate();
                TMP_TextInfo t = h.Template.textInfo;
                if (t is not null && t.lineCount > 0)
                    shift = Baseline(h.Template, t.lineInfo[0].baseline) - Baseline(label, label.textInfo.lineInfo[0].baseline);
            }

            Vector3[] corners = new Vector3[4];
            icon.GetWorldCorners(corners);
            // The label's top may rise to 2 scaled units below the icon's bottom edge; the shift
            // is capped to keep that gap.
            float freeSpace = corners[0].y; // icon's bottom edge
            float captionTop = label.transform.TransformPoint(new Vector3(0f, label.textBounds.max.y, 0f)).y;
            shift = Mathf.Min(shift, freeSpace - 2f * scale - captionTop); // keep the top clear of the icon

            // Clamped so the label only moves down, by at most a quarter of the cell height.
            // Example: height 60 allows -15 to 0.
            float maxBy = Mathf.Clamp(shift / scale, -h.Height * 0.25f, 0f);
            Vector2 position = label.rectTransform.anchoredPosition;
            float restY = h.Height * HeaderLabelRestY;
            float fullY = position.y + maxBy;
            // Example: height 60 gives rest 1.2; from y 0 with maxBy -10, fullY is -10 and the
            // result is 1.2 + 0.5 × (-11.2) = -4.4.
            position.y = restY + HeaderLabelLowering * (fullY - restY);
            label.rectTransform.anchoredPosition = position;
            Plugin.Log.LogDebug($"Scoreboard: '{label.text}' label at {position.y:0.#} px (rest {restY:0.#}, fully lowered {fullY:0.#}).");
        }
        catch (Exception e)
        {
            // An alignment failure only leaves the label where it is, without disabling the
            // integration.
            Plugin.Log.LogDebug("Scoreboard: header label alignment skipped: " + e.Message);
        }
    }

    /// <summary>World-space height of a local baseline.</summary>
    private static float Baseline(TMP_Text text, float localBaseline)
        => text.transform.TransformPoint(new Vector3(0f, localBaseline, 0f)).y;

    private static void SetCells(Row row)
    {
        // Guid 0 is never treated as the local player, so an unfilled row shows 0 and "0 / 0".
        bool local = row.Guid != 0 && row.Guid == PlayerIdentity.LocalGuid;
        string? key = null;
        if (row.Guid != 0 && !local)
            key = PlayerIdentity.Resolve(row.Guid).Key;

        // Taken always reads the current match, whatever range is configured; only vs You follows
        // the range.
        row.Taken = Taken(Plugin.Tracker.Match, key, local);
        SetCell(row.Texts[TakenColumn]!, row.Taken.ToString(), big: false);

        string value = VsYou(key, local, out bool big);
        SetCell(row.Texts[VsYouColumn]!, value, big);
    }

    private static void SetCell(TMP_Text text, string value, bool big)
    {
        text.text = value;
        // Autosizing is switched only on change. Switching it off restores fontSizeMax, the
        // clone's original size, because autosizing may have shrunk the font.
        if (text.enableAutoSizing != big)
        {
            text.enableAutoSizing = big;
            if (!big)
                text.fontSize = text.fontSizeMax;
        }
    }

    /// <summary>Knockouts that player took: yours on them plus those recorded between other players on them; your own row shows how often you were knocked out.</summary>
    private static int Taken(StatsView view, string? key, bool local)
    {
        // On your own row the column shows how often you were knocked out.
        if (local)
            return view.Totals.KnockoutsReceived;
        if (key is null)
            return 0;
        // Example: you knocked them out 2 times and pairs record 1 and 3 knockouts on them, giving
        // 6.
        int taken = view.Opponents.TryGetValue(key, out OpponentStats? stats) ? stats.KnockedOutByMe : 0;
        foreach (PairStats pair in view.Pairs)
            if (pair.Victim == key)
                taken += pair.Knockouts;
        return taken;
    }

    /// <summary>The vs You cell: your own row shows a dash; others "dealt / received" in the
    /// configured range, colored green and red. From 100 on, the cell is autosized to fit.</summary>
    private static string VsYou(string? key, bool local, out bool big)
    {
        big = false;
        if (local)
            return OwnRow;

        // Any range other than Session or AllTime falls back to the match view.
        StatsView view = _range == ScoreboardRange.Session ? Plugin.Tracker.Session
            : _range == ScoreboardRange.AllTime ? Plugin.Tracker.AllTime
            : Plugin.Tracker.Match;
        int dealt = 0, received = 0;
        if (key is not null && view.Opponents.TryGetValue(key, out OpponentStats? stats))
        {
            dealt = stats.KnockedOutByMe;
            received = stats.KnockedMeOut;
        }

        // Example: 120 dealt and 5 received sets big, so SetCell turns on autosizing for that
        // cell.
        big = dealt >= 100 || received >= 100;
        return Pair(dealt, received);
    }

    private static string Pair(int dealt, int received)
    {
        // Zero stays a plain "0"; other counts are bold and colored.
        string N(int v, string color) => v > 0 ? $"<color={color}><b>{v}</b></color>" : "0";
        return N(dealt, DealtColor) + " / " + N(received, ReceivedColor);
    }

    /// <summary>Reads of the game's entry fields, kept out of line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private static TMP_Text? GetKnockoutsLabel(ScoreboardEntry entry) => entry.knockouts;
    [MethodImpl(MethodImplOptions.NoInlining)] private static GameObject? GetKnockoutMedal(ScoreboardEntry entry) => entry.knockoutMedal;
    [MethodImpl(MethodImplOptions.NoInlining)] private static Image? GetInfoBackground(ScoreboardEntry entry) => entry.infoBackground;

    /// <summary>Stops all our work for the rest of the session.</summary>
    private static void Disable(string reason)
    {
        // Runs only once; later calls return here.
        if (_disabled)
            return;
        _disabled = true;
        Plugin.Log.LogWarning("Scoreboard integration disabled for this session: " + reason);
        // Each row has its own try, so one broken row doesn't stop the others from being hidden
        // and restored. Rows stay in the dictionary with their cells inactive.
        foreach (Row row in Rows.Values)
        {
            try
            {
                foreach (GameObject? cell in row.Cells)
                    if (cell != null)
                        cell.SetActive(false);
                Unwiden(row); // give the row (and its background) back its own width
            }
            catch (Exception) { }
        }
        // Header cells are hidden, not destroyed; padding already shifted by CheckHeaderAlignment
        // is not restored.
        foreach (Header header in Headers)
        {
            try
            {
                foreach (GameObject? clone in header.Clones)
                    if (clone != null)
                        clone.SetActive(false);
            }
            catch (Exception) { }
        }
    }
}
