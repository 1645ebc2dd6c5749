/*
 * Builds a stats window out of Unity UI objects and keeps it in step with the tracker. The
 * constructor creates the fixed parts under one root that starts hidden: the title, close, tab and
 * range buttons, the range text, the status line and the search box. Refresh destroys and rebuilds
 * only the page rect below PageTop. Each button click is stored as one pending action and run in
 * LateTick, so a later click in the same frame replaces an earlier one. Tab, range, sort, search
 * and cell mode are read from and written to StatsModel rather than held here.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BonkBook.Ui;

/// <summary>
/// The stats window in the game's own look (see <see cref="NativeTheme"/>): a title, a close
/// button, the Lobby and Rivals tabs, the range picker, and the current tab's page. It shows what
/// <see cref="StatsModel"/> prepares and rebuilds its page when the tracker's numbers change.
/// Clicks are queued by the buttons and run in LateTick, after the game's own input.
/// </summary>
internal sealed class NativeStatsMenu
{
    /// <summary>
    /// PageTop is where the rebuilt page starts, measured down from the window's top edge; the page
    /// is 1100 wide and 720 - 190 - 40 = 490 tall.
    /// </summary>
    private const float Width = 1100f, Height = 720f, Pad = 24f, RowHeight = 40f, PageTop = 190f;
    /// <summary>
    /// The rivals list draws ten rows at a time, and each wheel notch moves it three rows.
    /// </summary>
    private const int VisibleRivalRows = 10;
    /// <summary>
    /// Anchoring and pivoting at the top left puts positions relative to that corner, so y values
    /// below it are negative.
    /// </summary>
    private static readonly Vector2 TopLeft = new(0f, 1f);

    private readonly ConfigEntry<bool> _gridShading;
    private readonly ConfigEntry<CellMode> _cellMode;
    private readonly NativeTheme _theme;
    private readonly GameObject _root;
    /// <summary>
    /// A tab button's index is its tab number, and Refresh compares that index with StatsModel.Tab.
    /// </summary>
    private readonly Button[] _tabs = new Button[2];
    /// <summary>
    /// Each index is cast to StatsRange, so the three buttons follow the enum's three values in
    /// order.
    /// </summary>
    private readonly Button[] _ranges = new Button[3];
    private readonly TMP_Text _rangeText;
    private readonly TMP_Text _status;
    private readonly TMP_InputField _search;
    /// <summary>
    /// The page is the only part rebuilt; each Refresh destroys it and makes a new one.
    /// </summary>
    private RectTransform _page;

    private readonly List<StatsModel.LobbyPlayer> _players = new();
    /// <summary>
    /// ReadLobby fills this list, which is copied into _players only when the read succeeds.
    /// </summary>
    private readonly List<StatsModel.LobbyPlayer> _read = new();
    private readonly List<(ulong guid, ResolvedPlayer player, bool local)> _scratch = new();
    private bool _interactive;
    /// <summary>
    /// This is the tracker version the page was last built from; Tick rebuilds when the two differ.
    /// </summary>
    private int _shownVersion = -1;
    /// <summary>
    /// This is the index of the first rival row drawn; LateTick keeps it at zero or above, and
    /// BuildRivals caps it at the top.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// Only one click is held, and the last button pressed before LateTick wins.
    /// </summary>
    private Action? _pendingClick;

    public NativeStatsMenu(Transform host, ConfigEntry<bool> gridShading, ConfigEntry<CellMode> cellMode)
    {
        _gridShading = gridShading;
        _cellMode = cellMode;
        _theme = NativeTheme.Harvest();
        Plugin.Log.LogDebug($"Stats window look: score {_theme.Score} of {NativeTheme.MaxScore}; " + string.Join("; ", _theme.Notes));

        _root = new GameObject("BonkBook.StatsMenu", typeof(RectTransform), typeof(Canvas));
        var root = (RectTransform)_root.transform;
        root.SetParent(host, false);
        root.sizeDelta = new Vector2(Width, Height);
        UiKit.Fill(root, _theme.Panel);

        UiKit.Label(UiKit.Rect("Title", root, TopLeft, new Vector2(Pad, -Pad), new Vector2(400f, 48f)), _theme.Title, "Bonk Book", TextAlignmentOptions.Left);
        CloseButton(root);

        for (int i = 0; i < _tabs.Length; i++)
        {
            // The copy is needed because the lambda would otherwise capture the shared loop
            // variable, see 2 once the loop ends, and make every tab select tab 2.
            int tab = i;
            _tabs[i] = TabButton(root, i, i == StatsModel.TabLobby ? "Lobby" : "Rivals", () => SelectTab(tab));
        }
        for (int i = 0; i < _ranges.Length; i++)
        {
            var range = (StatsRange)i;
            // The buttons are pivoted at their right edge, so x = -24 - (2 - i) * 170 gives -364,
            // -194 and -24: 160-wide buttons laid right to left with 10 between them.
            _ranges[i] = UiKit.Button(UiKit.Rect("Range " + i, root, new Vector2(1f, 1f), new Vector2(-Pad - (2 - i) * 170f, -84f), new Vector2(160f, 40f)),
                _theme.PillBg, _theme.PillBg.Color, _theme.Pill, StatsModel.RangeNames[i], () => Queue(() => PickRange(range)));
        }
        _rangeText = UiKit.Label(UiKit.Rect("RangeText", root, TopLeft, new Vector2(Pad, -136f), new Vector2(500f, 36f)), _theme.Value, "", TextAlignmentOptions.Left);
        // Anchored at the bottom left, the status line sits Pad up from the window's bottom edge.
        _status = UiKit.Label(UiKit.Rect("Status", root, new Vector2(0f, 0f), new Vector2(Pad, Pad), new Vector2(Width - 2 * Pad, 32f)), _theme.Number.With(_theme.Received), "", TextAlignmentOptions.Left);
        _search = SearchField(root);
        _root.SetActive(false);
    }

    /// <summary>
    /// The null check covers a root that Destroy has already removed.
    /// </summary>
    public bool Visible => _root != null && _root.activeSelf;

    public void Open(bool interactive)
    {
        _root.SetActive(true);
        SetInteractive(interactive);
        _status.text = "";
        // Open rebuilds even when the tracker's version has not changed.
        Refresh();
    }

    /// <summary>A peek shows the window without taking clicks; letting go of the key makes it interactive.</summary>
    public void SetInteractive(bool interactive) => _interactive = interactive;

    public void SelectTab(int tab)
    {
        StatsModel.Tab = tab;
        // A new tab always starts the rivals list at its first row.
        _scroll = 0;
        _status.text = "";
        Refresh();
    }

    public void Close()
    {
        // LateTick returns early while the window is hidden, so without this line a click queued
        // before closing would run after the next Open.
        _pendingClick = null;
        // A focused search box would otherwise keep counting as typing after the window is gone.
        EventSystem es = EventSystem.current;
        if (es != null && es.currentSelectedGameObject == _search.gameObject) es.SetSelectedGameObject(null);
        _root.SetActive(false);
    }

    /// <summary>Rebuilds the page when the tracker's numbers changed while the window is open.</summary>
    public void Tick()
    {
        if (Visible && Plugin.Tracker.Version != _shownVersion) Refresh();
    }

    /// <summary>Runs the click queued this frame, then scrolls the rivals list by the mouse wheel.</summary>
    public void LateTick()
    {
        // The pending click is taken and cleared before the interactive check, so a click made
        // during a peek is dropped rather than run later.
        if (!Visible) return;
        Action? click = _pendingClick;
        _pendingClick = null;
        if (!_interactive) return;
        click?.Invoke();
        float wheel = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
        if (wheel != 0f && StatsModel.Tab == StatsModel.TabRivals)
        {
            // Math.Sign makes any wheel delta count as one notch: with _scroll at 5, an upward
            // scroll (+y) gives max(0, 5 - 3) = 2.
            _scroll = Math.Max(0, _scroll - Math.Sign(wheel) * 3);
            Refresh();
        }
    }

    public void Destroy() => UnityEngine.Object.Destroy(_root);

    private void Queue(Action click) => _pendingClick = click;

    private void PickRange(StatsRange range)
    {
        // This match is refused outside a match; the earlier range stays.
        _status.text = StatsModel.Pick(range) ? "" : "No match is running: 'This match' is there during a course.";
        Refresh();
    }

    // ------------------------------------------------------------------ building

    private void Refresh()
    {
        // The version is recorded first, so Tick does not rebuild again for the same numbers.
        _shownVersion = Plugin.Tracker.Version;
        // Tab colours repeat by index modulo their count; an unselected button falls back to the
        // first row colour in Tint.
        for (int i = 0; i < _tabs.Length; i++) Tint(_tabs[i], i == StatsModel.Tab, _theme.TabColors[i % _theme.TabColors.Length]);
        for (int i = 0; i < _ranges.Length; i++) Tint(_ranges[i], (int)StatsModel.Range == i, _theme.Accent);
        _rangeText.text = "Showing " + StatsModel.RangeText(StatsModel.Range);
        // The search box is shown only on the Rivals tab, the only page that filters by it.
        _search.gameObject.SetActive(StatsModel.Tab == StatsModel.TabRivals);

        // Unity's Destroy takes effect after the current frame's update, so the new page is built
        // beside the old one for the rest of this frame.
        if (_page != null) UnityEngine.Object.Destroy(_page.gameObject);
        _page = UiKit.Rect("Page", _root.transform, TopLeft, new Vector2(0f, -PageTop), new Vector2(Width, Height - PageTop - 40f));
        if (StatsModel.Tab == StatsModel.TabRivals) BuildRivals();
        else BuildLobby();
    }

    private void Tint(Button button, bool selected, Color color)
    {
        if (button.image != null) button.image.color = selected ? color : _theme.RowColors[0];
        if (button.GetComponentInChildren<TMP_Text>(true) is TMP_Text label)
            label.color = selected ? _theme.TabSelectedText : _theme.TabLabel.Color;
    }

    private void BuildLobby()
    {
        StatsView view = StatsModel.CurrentView;
        // A lobby that could not be read keeps the players shown before.
        if (StatsModel.ReadLobby(_read, view, _scratch)) { _players.Clear(); _players.AddRange(_read); }
        // The local player never asks SteamAvatars; that player, and anyone SteamAvatars returns
        // null for, gets the theme's default avatar.
        foreach (var p in _players) p.Icon = (p.IsLocal ? null : SteamAvatars.For(p.Key)) ?? _theme.DefaultAvatar;

        // The mode steps through the names and wraps: with three names, Both (2) goes to (2 + 1) %
        // 3 = 0, Knockouts. Both the model and the config entry take the new value.
        Button(_page, "CellMode", new Vector2(Pad, 0f), 220f, "Cells: " + StatsModel.CellModeNames[(int)StatsModel.Cells], () =>
        {
            var next = (CellMode)(((int)StatsModel.Cells + 1) % StatsModel.CellModeNames.Length);
            StatsModel.Cells = next;
            _cellMode.Value = next;
            Refresh();
        });
        Button(_page, "Shading", new Vector2(Pad + 230f, 0f), 220f, "Shading: " + (_gridShading.Value ? "on" : "off"), () =>
        {
            _gridShading.Value = !_gridShading.Value;
            Refresh();
        });
        if (_players.Count == 0)
        {
            Text(_page, "Empty", new Vector2(Pad, -60f), Width - 2 * Pad, _theme.Row, "Not in a lobby: join one to see who knocks out whom.");
            return;
        }

        int n = _players.Count;
        // Cells share the width left after the name column, capped at 120: six players get
        // min(120, 832 / 6 = 138.7) = 120, and eight players get 104.
        float nameWidth = 220f, cell = Mathf.Min(120f, (Width - 2 * Pad - nameWidth) / n), top = -60f;
        Text(_page, "Corner", new Vector2(Pad, top), nameWidth, _theme.ColumnHeader.With(size: 18f), "Rows knocked out columns");
        for (int c = 0; c < n; c++)
            Player(_page, "Column " + c, new Vector2(Pad + nameWidth + c * cell, top), cell, _players[c], _theme.ColumnHeader);

        // Every cell is computed before any is drawn, so the largest heat in the grid is known
        // when each cell is shaded.
        var values = new (int kos, int elims)[n, n];
        int max = 0;
        for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
            {
                values[r, c] = StatsModel.Cell(view, _players[r], _players[c]);
                max = Math.Max(max, StatsModel.HeatValue(values[r, c].kos, values[r, c].elims));
            }

        for (int r = 0; r < n; r++)
        {
            // Row r sits one row height below the header plus a gap of 8: row 0 is at -60 - 40 - 8
            // = -108.
            float y = top - (r + 1) * RowHeight - 8f;
            Color rowColor = _players[r].IsLocal ? _theme.LocalRow : _theme.RowColors[r % _theme.RowColors.Length];
            Player(_page, "Row " + r, new Vector2(Pad, y), nameWidth, _players[r], _theme.Row);
            for (int c = 0; c < n; c++)
            {
                var (kos, elims) = values[r, c];
                int heat = StatsModel.HeatValue(kos, elims);
                // Shading mixes towards the Received colour in proportion to heat: the hottest
                // cell gets 1.0, and heat 1 with a maximum of 4 gets 0.2 + 0.8 * 1 / 4 = 0.4. Zero
                // heat, or shading turned off, keeps the plain row colour.
                Color background = _gridShading.Value && heat > 0 && max > 0
                    ? Color.Lerp(rowColor, _theme.Received, 0.2f + 0.8f * heat / max)
                    : rowColor;
                // The text colours are chosen against the final background, so they change with
                // the shading.
                var (primary, secondary) = CellInk.For(background, _theme.Number.Color, Color.white);
                var rt = UiKit.Rect($"Cell {r},{c}", _page, TopLeft, new Vector2(Pad + nameWidth + c * cell, y), new Vector2(cell - 4f, RowHeight - 4f));
                UiKit.Fill(rt, _theme.PillBg, background);
                // A player's own cell on the diagonal shows a dash instead of numbers.
                string text = r == c ? $"<color={UiKit.Hex(secondary)}>-</color>" : CellInk.Text(kos, elims, StatsModel.Cells, primary, secondary);
                UiKit.Label(UiKit.Rect("Value", rt, new Vector2(0.5f, 0.5f), Vector2.zero, rt.sizeDelta), _theme.Number, text);
            }
        }
    }

    private void BuildRivals()
    {
        List<StatsModel.RivalRow> all = StatsModel.BuildRivals(StatsModel.CurrentView);
        var (nemesis, victim, rivalry) = StatsModel.Callouts(all);
        // Three callout cards share the width with gaps of 10: (1100 - 48 - 20) / 3 = 344 each.
        float cardWidth = (Width - 2 * Pad - 20f) / 3f;
        Callout(0, cardWidth, "Nemesis", nemesis, r => $"KO'd you {r.KoReceived}x");
        Callout(1, cardWidth, "Victim", victim, r => $"You KO'd them {r.KoDealt}x");
        Callout(2, cardWidth, "Rivalry", rivalry, r => $"{r.KoDealt} / {r.KoReceived} (ratio {StatsModel.Ratio(r.KoDealt, r.KoReceived)})");

        // Column 0 is the name column; the remaining columns split what is left after it evenly.
        float top = -100f, nameWidth = 220f, column = (Width - 2 * Pad - nameWidth) / (StatsModel.RivalColumns.Length - 1);
        float X(int i) => i == 0 ? Pad : Pad + nameWidth + (i - 1) * column;
        for (int i = 0; i < StatsModel.RivalColumns.Length; i++)
        {
            // The index is copied for the same reason as the tab loop: the sort lambda must keep
            // its own column.
            int col = i;
            // Only the current sort column carries an arrow: " v" when descending, " ^" when
            // ascending.
            string mark = StatsModel.RivalSort == i ? (StatsModel.RivalDesc ? " v" : " ^") : "";
            Button(_page, "Sort " + i, new Vector2(X(i), top), (i == 0 ? nameWidth : column) - 4f, StatsModel.RivalColumns[i] + mark, () =>
            {
                StatsModel.SortRivalsBy(col);
                Refresh();
            });
        }

        List<StatsModel.RivalRow> rows = StatsModel.FilterRivals(all);
        if (rows.Count == 0)
        {
            // An empty list with no filter applied means there is no data; otherwise the search
            // matched nobody.
            string empty = all.Count == 0 ? $"No rivals yet for {StatsModel.RangeText(StatsModel.Range)}." : $"Nobody matches '{StatsModel.Search.Trim()}'.";
            Text(_page, "Empty", new Vector2(Pad, top - RowHeight - 8f), Width - 2 * Pad, _theme.Row, empty);
            return;
        }
        // This clamp keeps a full page in view after the list shrinks: 25 rows cap _scroll at 15,
        // and 7 rows force it to 0.
        _scroll = Math.Min(_scroll, Math.Max(0, rows.Count - VisibleRivalRows));
        for (int r = 0; r < Math.Min(VisibleRivalRows, rows.Count - _scroll); r++)
        {
            StatsModel.RivalRow row = rows[_scroll + r];
            float y = top - (r + 1) * RowHeight - 8f;
            UiKit.Fill(UiKit.Rect("Background", _page, TopLeft, new Vector2(Pad, y), new Vector2(Width - 2 * Pad, RowHeight - 2f)),
                _theme.PillBg, _theme.RowColors[r % _theme.RowColors.Length]);
            Text(_page, "Name " + r, new Vector2(X(0) + 8f, y), nameWidth - 8f, _theme.Row, row.Name);
            for (int i = 1; i < StatsModel.RivalColumns.Length; i++)
            {
                int v = row.Column(i);
                // Column 3 is drawn as a signed value: positive in the Dealt colour with a "+",
                // negative in the Received colour, and zero in plain style.
                TextStyle style = i != 3 || v == 0 ? _theme.Number : _theme.Number.With(v > 0 ? _theme.Dealt : _theme.Received, style: FontStyles.Bold);
                Text(_page, $"Value {r},{i}", new Vector2(X(i), y), column - 4f, style, i == 3 && v > 0 ? "+" + v : v.ToString());
            }
        }
        // The footer gives the visible range: _scroll 15 of 25 rows reads "16-25 of 25".
        if (rows.Count > VisibleRivalRows)
            Text(_page, "More", new Vector2(Pad, top - (VisibleRivalRows + 1) * RowHeight - 8f), Width - 2 * Pad, _theme.Number,
                $"{_scroll + 1}-{Math.Min(rows.Count, _scroll + VisibleRivalRows)} of {rows.Count} (scroll for more)");
    }

    private void Callout(int index, float width, string title, StatsModel.RivalRow? row, Func<StatsModel.RivalRow, string> detail)
    {
        var card = UiKit.Rect(title, _page, TopLeft, new Vector2(Pad + index * (width + 10f), 0f), new Vector2(width, 84f));
        UiKit.Fill(card, _theme.PillBg);
        UiKit.Label(UiKit.Rect("Title", card, TopLeft, new Vector2(12f, -6f), new Vector2(width - 24f, 24f)), _theme.Pill, title, TextAlignmentOptions.Left);
        UiKit.Label(UiKit.Rect("Name", card, TopLeft, new Vector2(12f, -30f), new Vector2(width - 24f, 28f)), _theme.Row, row?.Name ?? "Nobody yet", TextAlignmentOptions.Left);
        UiKit.Label(UiKit.Rect("Detail", card, TopLeft, new Vector2(12f, -58f), new Vector2(width - 24f, 22f)), _theme.Number, row != null ? detail(row) : "", TextAlignmentOptions.Left);
    }

    // ------------------------------------------------------------------ parts

    private void Text(RectTransform parent, string name, Vector2 at, float width, TextStyle style, string text)
        => UiKit.Label(UiKit.Rect(name, parent, TopLeft, at, new Vector2(width, RowHeight)), style, text, TextAlignmentOptions.MidlineLeft);

    /// <summary>
    /// Page buttons also go through Queue, so their actions run in LateTick with the other clicks.
    /// </summary>
    private void Button(RectTransform parent, string name, Vector2 at, float width, string text, Action click)
        => UiKit.Button(UiKit.Rect(name, parent, TopLeft, at, new Vector2(width, RowHeight - 4f)), _theme.PillBg, _theme.PillBg.Color, _theme.Row, text, () => Queue(click));

    /// <summary>An avatar and a name; the avatar is a copy of the game's scoreboard avatar when one was harvested.</summary>
    private void Player(RectTransform parent, string name, Vector2 at, float width, StatsModel.LobbyPlayer player, TextStyle style)
    {
        var rt = UiKit.Rect(name, parent, TopLeft, at, new Vector2(width, RowHeight));
        Image? image = null;
        // A cloned avatar has its game scripts stripped. If there is no template, or the image
        // path is not found in the copy, a plain drawn Image is used instead.
        if (_theme.AvatarTemplate != null)
        {
            GameObject avatar = UnityEngine.Object.Instantiate(_theme.AvatarTemplate.gameObject, rt, false);
            UiKit.StripGameComponents(avatar);
            image = avatar.transform.Find(_theme.AvatarImagePath)?.GetComponent<Image>();
        }
        if (image == null) image = UiKit.Rect("Avatar", rt, TopLeft, Vector2.zero, new Vector2(RowHeight - 4f, RowHeight - 4f)).gameObject.AddComponent<Image>();
        image.sprite = player.Icon;
        // The name starts one row height in, leaving room for the square avatar.
        UiKit.Label(UiKit.Rect("Name", rt, TopLeft, new Vector2(RowHeight, 0f), new Vector2(width - RowHeight, RowHeight)), style, player.Name, TextAlignmentOptions.MidlineLeft);
    }

    /// <summary>The game's close button when one was harvested, otherwise a drawn one.</summary>
    private void CloseButton(RectTransform root)
    {
        Button button;
        if (_theme.CloseButton != null)
        {
            GameObject copy = UnityEngine.Object.Instantiate(_theme.CloseButton.gameObject, root, false);
            UiKit.StripGameComponents(copy);
            copy.name = "Close";
            var rt = (RectTransform)copy.transform;
            // Anchoring and pivoting at the top right puts the copy Pad in from that corner, where
            // the drawn fallback also goes.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-Pad, -Pad);
            button = copy.GetComponent<Button>();
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => Queue(Close));
        }
        else
            UiKit.Button(UiKit.Rect("Close", root, new Vector2(1f, 1f), new Vector2(-Pad, -Pad), new Vector2(48f, 48f)),
                _theme.PillBg, _theme.Received, _theme.Row.With(Color.white), "X", () => Queue(Close));
    }

    /// <summary>A copy of the game's tab button (label at child 1) when one was harvested, otherwise a drawn tab.</summary>
    private Button TabButton(RectTransform root, int index, string text, Action select)
    {
        var at = new Vector2(Pad + index * 210f, -84f);
        if (_theme.Tabs != null)
        {
            // The first tab button of the harvested tab group is the template for both of our
            // tabs.
            GameObject copy = UnityEngine.Object.Instantiate(_theme.Tabs.tabButtons[0].gameObject, root, false);
            UiKit.StripGameComponents(copy);
            copy.name = text;
            var rt = (RectTransform)copy.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = TopLeft;
            rt.anchoredPosition = at;
            copy.transform.GetChild(1).GetComponent<TMP_Text>().text = text;
            var button = copy.GetComponent<Button>();
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => Queue(select));
            return button;
        }
        return UiKit.Button(UiKit.Rect(text, root, TopLeft, at, new Vector2(200f, 48f)), _theme.PillBg, _theme.PillBg.Color, _theme.TabLabel, text, () => Queue(select));
    }

    private TMP_InputField SearchField(RectTransform root)
    {
        // The search box sits top right, on the same line as the range text at -136.
        var rt = UiKit.Rect("Search", root, new Vector2(1f, 1f), new Vector2(-Pad, -136f), new Vector2(340f, 40f));
        UiKit.Fill(rt, _theme.PillBg, _theme.RowColors[0]);
        var field = rt.gameObject.AddComponent<TMP_InputField>();
        field.textComponent = UiKit.Label(UiKit.Rect("Text", rt, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(320f, 36f)), _theme.Row, "", TextAlignmentOptions.MidlineLeft);
        field.placeholder = UiKit.Label(UiKit.Rect("Placeholder", rt, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(320f, 36f)), _theme.Number.With(_theme.Muted), "Search players", TextAlignmentOptions.MidlineLeft);
        // The field starts with the model's saved search, and the listener is added only after
        // this assignment, so no handler runs while the window is built.
        field.text = StatsModel.Search;
        field.onValueChanged.AddListener(value =>
        {
            // Typing takes effect at once rather than through Queue, and it resets the rivals list
            // to its first row.
            StatsModel.Search = value;
            _scroll = 0;
            if (Visible) Refresh();
        });
        return field;
    }
}
