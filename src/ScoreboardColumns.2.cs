/*
 * Adds two stat columns to the game's scoreboard rows by cloning each row's knockouts cell, plus
 * matching header cells above them, and fills them from the knockout tracker. OnPopulate runs for
 * a row the game fills: it builds or reuses a Row, cached in Rows by the entry's instance id,
 * widens the row's layout and writes the cell texts. Tick is given the current stats version: it
 * inserts one header per row parent once, aligns fresh headers after a forced canvas update,
 * prunes dead rows and refills every live row when the version differs from _shownVersion.
 * Configure must set _enabled before anything runs; once Disable sets _disabled, both entry points
 * return early and the added cells stay hidden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BonkBook.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BonkBook
{
    // The scoreboard's per-player stat columns: a "Taken" count and a
    // "vs You" pair, copies of the game's own knockouts cell inserted right
    // after it on every scoreboard row as soon as the row exists.
    //
    // This file is the ONLY place that touches the game's scoreboard objects.
    // Everything entered through here is wrapped in try/catch; on the first
    // failure the whole integration disables itself for the session, the cloned
    // cells are hidden and the rows get their original width back.
    //
    // The parent's header is retrofitted the same way: one header cell per
    // added column is inserted after the game's header cell above the
    // knockouts column. The "Taken" header shows an icon only, the "vs You"
    // header an icon copy with a label styled like the game's header text.
    //
    // The rows are updated only while the scoreboard is open, and only when
    // the stats have actually changed since they were last filled in.
    internal static class ScoreboardColumns
    {
        /// <summary>
        /// Indices of the Taken and vs You columns in Columns and in each Row's and Header's
        /// per-column arrays.
        /// </summary>
        private const int TakenColumn = 0;
        private const int VsYouColumn = 1;
        /// <summary>
        /// Fraction of the header height where a label rests; AlignHeaderLabel puts it at restY +
        /// 0.5 * (loweredY - restY). For example, a 60-high header has restY 1.2, and a fully
        /// lowered -8 becomes 1.2 + 0.5 * (-9.2) = -3.4.
        /// </summary>
        private const float HeaderLabelRestY = 0.02f;
        private const float HeaderLabelLowering = 0.5f;

        /// <summary>
        /// _enabled is set only by Configure; _disabled is a one-way latch set by Disable and
        /// cleared nowhere here, so a later Configure does not undo a failure.
        /// </summary>
        private static bool _enabled;
        private static bool _disabled;

        /// <summary>
        /// Resetting _shownVersion to -1 makes the next visible Tick refill every live row, so a
        /// change of range shows at once unless the caller's version happens to be -1.
        /// </summary>
        public static void Configure(bool enabled, ScoreboardRange range)
        {
            _enabled = enabled;
            _range = range;
            _shownVersion = -1;
        }

        // Hooked on the game's scoreboard row population.
        public static void OnPopulate(ScoreboardEntry entry, ulong playerGuid)
        {
            // A null entry or a switched-off integration does nothing, not even caching the row.
            if (!_enabled || _disabled || entry == null)
            {
                return;
            }

            try
            {
                // A null row means GetOrCreateRow has already called Disable, so there is nothing
                // left to fill.
                Row row = GetOrCreateRow(entry);
                if (row == null)
                {
                    return;
                }
                // The GUID is stored on the row so that Tick can refill its cells later without
                // the game populating it again.
                row.Guid = playerGuid;
                SetCells(row);
            }
            catch (Exception e)
            {
                // Any exception from building or filling a row latches the whole integration off,
                // not just this row.
                Disable("row update failed: " + e);
            }
        }

        // Refreshes the cells when the stats version changed, and inserts or
        // realigns the headers while a shown row still needs one.
        public static void Tick(int statsVersion)
        {
            if (!_enabled)
            {
                return;
            }

            // With no rows built by OnPopulate yet there are no headers to place and no cells to
            // refill.
            if (_disabled || Rows.Count == 0)
            {
                return;
            }

            try
            {
                // While the scoreboard is hidden, _shownVersion is left untouched, so stat changes
                // made meanwhile are applied on the first visible Tick.
                if (!ScoreboardVisible())
                {
                    return;
                }

                // The canvas update and header work run only when a live, shown row's parent has
                // not had a header attempt yet, or a header is still waiting for alignment;
                // otherwise the pass skips straight to the version check.
                bool needHeaderCheck = false;
                foreach (Row row in Rows.Values)
                {
                    if (row.Alive && row.Entry.gameObject.activeInHierarchy &&
                        !HeaderDoneFor.Contains(ParentId(row.Entry)))
                    {
                        needHeaderCheck = true;
                        break;
                    }
                }
                foreach (Header header in Headers)
                {
                    if (!header.Checked)
                    {
                        needHeaderCheck = true;
                        break;
                    }
                }
                if (needHeaderCheck)
                {
                    // Forcing the canvas update makes the world corners measured below reflect the
                    // current layout, including any columns inserted since the last pass.
                    Canvas.ForceUpdateCanvases();
                    // Alignment runs before EnsureHeader, so headers created in this pass stay
                    // unchecked and are aligned on a later Tick, after a layout pass has placed
                    // them.
                    CheckHeaderAlignment();
                    foreach (KeyValuePair<int, Row> pair in Rows)
                    {
                        Row row = pair.Value;
                        if (!row.Alive)
                        {
                            // Dead rows are collected and removed after the loop because a
                            // Dictionary cannot change while it is being enumerated; pruning
                            // happens only on passes that need a header check.
                            DeadRows.Add(pair.Key);
                            continue;
                        }
                        if (row.Entry.gameObject.activeInHierarchy)
                        {
                            // Only rows that are actually shown can be measured, so hidden rows
                            // wait for a later pass.
                            EnsureHeader(row);
                            if (_disabled)
                            {
                                return;
                            }
                        }
                    }
                    foreach (int id in DeadRows)
                    {
                        Rows.Remove(id);
                    }
                    DeadRows.Clear();
                }

                // Equal versions mean every live row already shows the current stats.
                if (statsVersion == _shownVersion)
                {
                    return;
                }
                _shownVersion = statsVersion;
                // Dead rows are skipped here but stay in Rows until a header-check pass removes
                // them.
                foreach (Row row in Rows.Values)
                {
                    if (row.Alive)
                    {
                        SetCells(row);
                    }
                }
            }
            catch (Exception e)
            {
                Disable("deferred update failed: " + e);
            }
        }

        /// <summary>
        /// Not inlined, so the game's member is resolved when this small method is compiled at its
        /// first call, which the caller's try/catch covers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ScoreboardVisible() => Scoreboard.IsVisible;

        // ------------------------------------------------------------------
        private static Transform Staging
        {
            // Lazily creates one hidden, inactive holder that survives scene loads; objects
            // instantiated under it are inactive in the hierarchy until reparented, so their
            // scripts are not awakened while they are still being prepared.
            get
            {
                if (_staging != null)
                {
                    return _staging;
                }
                GameObject go = new GameObject("BonkBook.Staging");
                go.hideFlags = HideFlags.HideAndDontSave;
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                _staging = go.transform;
                return _staging;
            }
        }

        /// <summary>
        /// Reuses the cached row only while it is alive; otherwise it rebuilds it, picking up
        /// clones already present in the row by name and cloning only the missing ones.
        /// </summary>
        private static Row GetOrCreateRow(ScoreboardEntry entry)
        {
            // The instance id keys Rows, so the same ScoreboardEntry object always maps to the
            // same slot and a dead slot is overwritten on rebuild.
            int id = entry.GetInstanceID();
            Row row;
            if (Rows.TryGetValue(id, out row) && row.Alive)
            {
                return row;
            }

            TMP_Text knockouts = GetKnockoutsLabel(entry);
            if (knockouts == null)
            {
                // An unexpected row shape disables the whole integration rather than skipping one
                // row, so rows never end up with mismatched columns.
                Disable("ScoreboardEntry.knockouts is not set on this row; unexpected scoreboard layout");
                return null;
            }
            // The cell that is cloned is the highest ancestor of the label that sits directly in a
            // horizontal layout group, not necessarily the label itself.
            RectTransform best = FindLayoutChild(entry.transform, knockouts.transform) as RectTransform;
            if (best == null)
            {
                Disable("the knockouts label is not inside a layout group; unexpected scoreboard layout");
                return null;
            }

            row = new Row { Entry = entry, Source = best };
            GameObject medal = GetKnockoutMedal(entry);
            // Counts only fresh clones, so Widen grows the layout by the width of the cells
            // actually added this time.
            int added = 0;
            for (int i = 0; i < Columns.Length; i++)
            {
                // Clones are looked up by their fixed names among the knockouts cell's siblings
                // only.
                Transform existing = best.parent != null
                    ? best.parent.Find(Columns[i].Child)
                    : null;
                GameObject cell;
                if (existing != null)
                {
                    // A clone from a previous visit is still in the row; it is
                    // reused as is.
                    cell = existing.gameObject;
                }
                else
                {
                    // Instantiating under Staging and then reparenting with worldPositionStays
                    // false keeps the clone's local layout values, and it stays inactive while
                    // UiKit.StripGameComponents processes it.
                    cell = UnityEngine.Object.Instantiate(best.gameObject, Staging, false);
                    UiKit.StripGameComponents(cell);
                    cell.transform.SetParent(best.parent, false);
                    // The fixed name is what later lookups and IsOurs recognise the cell by.
                    cell.name = Columns[i].Child;
                    added++;
                }

                // The knockouts cell may carry the medal beside the label; its
                // copy inside this cell is hidden.
                if (medal != null && medal.transform != best && medal.transform.IsChildOf(best))
                {
                    // The clone mirrors the cell's hierarchy, so the medal's path relative to the
                    // knockouts cell locates its copy; the name suffix marks the copy as
                    // deliberately hidden.
                    Transform medalCopy = cell.transform.Find(UiKit.RelativePath(best, medal.transform));
                    if (medalCopy != null)
                    {
                        medalCopy.gameObject.SetActive(false);
                        medalCopy.name += " (Bonk Book hidden)";
                    }
                }

                // If the label is the cell itself, its clone's own TMP_Text is used; otherwise the
                // label is found in the clone by the same relative path.
                TMP_Text label = knockouts.transform == best
                    ? cell.GetComponent<TMP_Text>()
                    : cell.transform.Find(UiKit.RelativePath(best, knockouts.transform))?
                        .GetComponent<TMP_Text>();
                if (label == null)
                {
                    // Only a clone made in this pass is destroyed; a reused cell is left where it
                    // is.
                    if (existing == null)
                    {
                        UnityEngine.Object.Destroy(cell);
                    }
                    Disable("could not find the label inside the cloned knockouts cell");
                    return null;
                }
                // Rich text is needed for the colour, bold and alpha tags produced by Pair and
                // OwnRow.
                label.richText = true;
                label.fontStyle = FontStyles.Normal;
                label.overflowMode = TextOverflowModes.Overflow;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                // fontSizeMax keeps the game's size so SetCell can restore it; the minimum is 45
                // percent of it but not below 8, so 24 gives 10.8 and 14 gives 8.
                label.fontSizeMax = label.fontSize;
                label.fontSizeMin = Mathf.Max(8f, label.fontSize * 0.45f);
                // Auto-sizing stays off until SetCell is given a big value.
                label.enableAutoSizing = false;

                // Column i goes right after the knockouts cell, in column order: with the
                // knockouts cell at index 3, Taken becomes 4 and vs You 5. Setting them in loop
                // order keeps that sequence.
                cell.transform.SetSiblingIndex(best.GetSiblingIndex() + 1 + i);

                row.Cells[i] = cell;
                row.Texts[i] = label;
            }

            // The widening is applied before the cells are switched on, while the measured width
            // still belongs to the knockouts cell.
            Widen(row, added);

            // Reused cells, and clones of a knockouts cell that was inactive, would otherwise stay
            // hidden.
            foreach (GameObject cell in row.Cells)
            {
                cell.SetActive(true);
            }

            Rows[id] = row;
            // The logged widening is the full amount for all columns, even when some clones were
            // reused and not added.
            Plugin.Log.LogDebug(string.Format(
                "Scoreboard: added {0} of {1} columns to row {2} ", added, Columns.Length, entry.name) +
                string.Format("(after '{0}' in '{1}', widened by {2:0})",
                    best.name, best.parent.name, row.Widened));
            return row;
        }

        // Widens the row's LayoutElement and its info background by the added
        // columns. Undone by Unwiden.
        private static void Widen(Row row, int added)
        {
            // The box is the layout parent that holds the knockouts cell and now the added cells.
            RectTransform box = row.Source.parent as RectTransform;
            if (box == null)
            {
                return;
            }
            // Falls back to sizeDelta when the rect has not been laid out yet, then adds the group
            // spacing each inserted cell brings. For example, width 50 with spacing 6 gives 56 per
            // column, Widened 112, and delta 56 times the number added.
            float width = row.Source.rect.width > 1f ? row.Source.rect.width : row.Source.sizeDelta.x;
            if (box.TryGetComponent<HorizontalLayoutGroup>(out HorizontalLayoutGroup group))
            {
                width += group.spacing;
            }
            // No usable width means no widening, and Widened stays 0, so Unwiden has nothing to
            // undo.
            if (width <= 1f)
            {
                return;
            }

            row.ColumnWidth = width;
            row.Widened = width * Columns.Length;
            float delta = width * added;
            // Only a LayoutElement with a positive preferred width is grown, and its minimum only
            // when one is set; StatsLayout is recorded only then, so Unwiden touches only what was
            // changed here.
            if (box.TryGetComponent(out LayoutElement layout) &&
                layout.preferredWidth > 0f)
            {
                layout.preferredWidth += delta;
                if (layout.minWidth > 0f)
                {
                    layout.minWidth += delta;
                }
                row.StatsLayout = layout;
            }

            Image background = GetInfoBackground(row.Entry);
            // The background must be a sibling of the box, or its offsets do not relate to the
            // box's width.
            if (background != null && background.transform.parent == box.parent)
            {
                RectTransform info = background.rectTransform;
                // Only a full-width background that is not laid out itself is
                // stretched, on the edge away from the box.
                if ((!background.TryGetComponent(out LayoutElement element) || element.ignoreLayout) &&
                    Mathf.Approximately(info.anchorMin.x, 0f) && Mathf.Approximately(info.anchorMax.x, 1f))
                {
                    // If the box is not the first laid-out child, the background is taken to lie
                    // on the left, so its right edge is pulled in by delta; otherwise its left
                    // edge is pushed in. For delta 112, offsetMax.x drops by 112 in the first
                    // case.
                    row.InfoOnLeft = box.GetSiblingIndex() >
                        IndexOfFirstLayoutChild(box.parent);
                    if (row.InfoOnLeft)
                    {
                        info.offsetMax -= new Vector2(delta, 0f);
                    }
                    else
                    {
                        info.offsetMin += new Vector2(delta, 0f);
                    }
                    row.InfoBackground = info;
                }
            }
        }

        // The first active child that the layout group actually places.
        private static int IndexOfFirstLayoutChild(Transform parent)
        {
            // Returns 0 both for a null parent and when no child qualifies; inactive children are
            // judged by their own active flag.
            if (parent == null)
            {
                return 0;
            }
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }
                if (child.TryGetComponent(out LayoutElement element) && element.ignoreLayout)
                {
                    continue;
                }
                return i;
            }
            return 0;
        }

        // Gives the widening back, so nothing outlives the mod's disabling.
        private static void Unwiden(Row row)
        {
            // Subtracts the full recorded widening from each edge that Widen changed, then zeroes
            // Widened so a second call changes nothing.
            if (row.Widened <= 0f)
            {
                return;
            }
            if (row.StatsLayout != null)
            {
                row.StatsLayout.preferredWidth -= row.Widened;
                if (row.StatsLayout.minWidth > 0f)
                {
                    row.StatsLayout.minWidth -= row.Widened;
                }
            }
            if (row.InfoBackground != null)
            {
                if (row.InfoOnLeft)
                {
                    row.InfoBackground.offsetMax += new Vector2(row.Widened, 0f);
                }
                else
                {
                    row.InfoBackground.offsetMin -= new Vector2(row.Widened, 0f);
                }
            }
            row.Widened = 0f;
        }

        // Climbs from the knockouts label to the highest ancestor below the
        // row that sits in a horizontal layout group. Stops when a step holds
        // more than one text component: then it is no longer a single stat
        // cell.
        private static Transform FindLayoutChild(Transform root, Transform label)
        {
            // Each qualifying step overwrites the result, so the highest ancestor whose parent has
            // a horizontal layout group wins; null comes back if none exists below the root.
            Transform layoutChild = null;
            for (Transform t = label; t != null && t != root; t = t.parent)
            {
                // The label itself is exempt from the text count, so only enclosing objects can
                // end the climb.
                if (t != label && t.GetComponentsInChildren<TMP_Text>(true).Length > 1)
                {
                    break;
                }
                if (t.parent != null && t.parent.GetComponent<HorizontalLayoutGroup>() != null)
                {
                    layoutChild = t;
                }
            }
            return layoutChild;
        }

        // The grouping key for the header check: the rows' parent.
        private static int ParentId(ScoreboardEntry entry)
        {
            // Entries without a parent all share key 0.
            return entry.transform.parent != null ? entry.transform.parent.GetInstanceID() : 0;
        }

        // Retrofits the game's scoreboard header: one header cell per added
        // column is inserted after the game's header cell above the knockouts
        // column. On an unexpected header shape nothing is added; the columns
        // then simply have no header.
        private static void EnsureHeader(Row row)
        {
            // The parent is marked before the search, so a failed search is never repeated for
            // that parent.
            int tableId = ParentId(row.Entry);
            if (!HeaderDoneFor.Add(tableId))
            {
                return;
            }

            // Searching includes inactive ancestors, so a row under a currently hidden scoreboard
            // still finds it.
            Scoreboard scoreboard = row.Entry.GetComponentInParent<Scoreboard>(true);
            if (scoreboard == null)
            {
                Plugin.Log.LogInfo("Scoreboard: row is not under the Scoreboard object; no header added.");
                return;
            }

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so 0 and 2
            // give the horizontal span and 0 and 1 the height.
            Vector3[] corners = new Vector3[4];
            row.Source.GetWorldCorners(corners);
            float knockoutsCenter = (corners[0].x + corners[2].x) * 0.5f;
            float knockoutsWidth = corners[2].x - corners[0].x;
            float cellHeight = corners[1].y - corners[0].y;
            // With the background on the left, the column is centred on the
            // last added cell instead.
            RectTransform columnKo = row.InfoOnLeft
                ? row.Cells[Columns.Length - 1].transform as RectTransform
                : null;
            // The width and height stay those of the knockouts cell; only the centre moves to the
            // last added cell.
            if (columnKo != null)
            {
                columnKo.GetWorldCorners(corners);
                knockoutsCenter = (corners[0].x + corners[2].x) * 0.5f;
            }
            float cellTop = corners[1].y;

            // The header sits above the topmost active row.
            Transform parent = row.Entry.transform.parent;
            // Raises cellTop to the top of the highest active ScoreboardEntry sibling, so the
            // header is searched above the whole table and not just above this row.
            if (parent != null)
            {
                foreach (Transform child in parent)
                {
                    if (!child.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    RectTransform childRt = child as RectTransform;
                    if (childRt == null || child.GetComponent<ScoreboardEntry>() == null)
                    {
                        continue;
                    }

                    childRt.GetWorldCorners(corners);
                    cellTop = Mathf.Max(cellTop, corners[1].y);
                }
            }

            // A candidate counts as in the column when its centre is within 35 percent of the
            // knockouts width, but at least 4 world units: width 50 gives 17.5.
            float columnReach = Mathf.Max(knockoutsWidth * 0.35f, 4f);
            RectTransform best = null;
            RectTransform nearest = null;
            float bestGap = float.PositiveInfinity;
            float nearestGap = float.PositiveInfinity;
            string knockoutsName = row.Source.name;
            // Candidates are active objects under the scoreboard that sit in a horizontal layout
            // group, are not among the added cells, not inside a row or a ScoreboardStat, and hold
            // an active Graphic.
            foreach (RectTransform rt in scoreboard.GetComponentsInChildren<RectTransform>(false))
            {
                Transform cellParent = rt.parent;
                if (cellParent == null || cellParent.GetComponent<HorizontalLayoutGroup>() == null ||
                    IsOurs(rt.name))
                {
                    continue;
                }
                if (rt.GetComponentInParent<ScoreboardEntry>(true) != null ||
                    rt.GetComponentInParent<ScoreboardStat>(true) != null)
                {
                    continue;
                }
                if (rt.GetComponentInChildren<Graphic>(false) == null)
                {
                    continue;
                }

                rt.GetWorldCorners(corners);
                float width = corners[2].x - corners[0].x;
                // Rejects degenerate objects and anything wider than 2.5 knockouts cells.
                if (width <= 0.01f || width > knockoutsWidth * 2.5f)
                {
                    continue;
                }
                float center = (corners[0].x + corners[2].x) * 0.5f;
                float middle = (corners[0].y + corners[1].y) * 0.5f;
                float gap = middle - cellTop;
                // The candidate's middle must lie above the table's top, but by no more than 2.5
                // cell heights.
                if (gap <= 0f || gap > cellHeight * 2.5f)
                {
                    continue;
                }
                // A header cell named like the knockouts cell is preferred.
                if (knockoutsName.Length > 0 &&
                    rt.name.StartsWith(knockoutsName, StringComparison.OrdinalIgnoreCase) && gap < nearestGap)
                {
                    nearestGap = gap;
                    nearest = rt;
                }
                // The name match is tested before this column check, so a cell named like the
                // knockouts cell is kept even if it is off-centre.
                if (Mathf.Abs(center - knockoutsCenter) > columnReach)
                {
                    continue;
                }

                // Among centred candidates, the one lowest above the table wins.
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = rt;
                }
            }

            // A name match overrides the positional choice whenever one was found.
            if (nearest != null)
            {
                best = nearest;
            }
            // The chosen cell also needs a RectTransform parent, the header row the new cells go
            // into.
            if (best == null || !(best.parent is RectTransform bestParent))
            {
                Plugin.Log.LogInfo("Scoreboard: no header cell found above the knockouts column; " +
                    "the added columns have no header.");
                return;
            }

            // A repeat finds its cell already there.
            if (bestParent.Find(Columns[0].Header) != null)
            {
                // Only the first column's header name is checked: its presence means this header
                // row was retrofitted before.
                return;
            }

            // The label style is taken from the header row's text cells,
            // preferring the ping header.
            TMP_Text cloned = null;
            // The first sibling that carries a TMP_Text is taken, and then any later one whose
            // name contains "Ping" replaces it, so the last such sibling wins.
            foreach (Transform sibling in bestParent)
            {
                if (!IsOurs(sibling.name) && sibling.TryGetComponent(out TMP_Text candidate))
                {
                    if (cloned == null || sibling.name.IndexOf("Ping",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        cloned = candidate;
                    }
                }
            }
            // Without a header text to copy, the style comes from the row's first added label.
            TMP_Text text = cloned != null ? cloned : row.Texts[0];
            float spacing = bestParent.TryGetComponent(out HorizontalLayoutGroup group)
                ? group.spacing : 0f;
            // Uses the row's column width minus spacing, at least 40, else the header cell's own
            // width: column width 56 with spacing 6 gives 50.
            float width2 = row.ColumnWidth > 0f
                ? Mathf.Max(40f, row.ColumnWidth - spacing)
                : best.rect.width;
            // Headers shorter than 30 get a fixed height of 60.
            float height = Mathf.Max(best.rect.height, cloned != null ? cloned.rectTransform.rect.height : 0f);
            if (height < 30f)
            {
                height = 60f;
            }

            // The new header starts unchecked, so the next Tick's header pass aligns it.
            Header added = new Header
            {
                Group = bestParent,
                Original = best,
                Row = row,
                Template = cloned,
                Height = height,
            };
            for (int i = 0; i < Columns.Length; i++)
            {
                // Only the Taken header gets the loaded icon; its null caption makes it icon-only,
                // while vs You keeps the copied icon and gets a label.
                GameObject header = AddHeaderCell(best, Columns[i].Header, Columns[i].Caption,
                    i == 0 ? TakenIcon() : null, text, width2, height, out added.Icons[i],
                    out added.Labels[i]);
                // The headers follow the game's header cell in the same order as the row cells
                // follow the knockouts cell.
                header.transform.SetSiblingIndex(best.GetSiblingIndex() + 1 + i);
                added.Clones[i] = header;
            }
            Headers.Add(added);
            Plugin.Log.LogDebug(string.Format(
                "Scoreboard: {0} header cells inserted after '{1}' in '{2}' ",
                Columns.Length, best.name, bestParent.name) +
                "(icon copy + label styled like " +
                (cloned != null ? "'" + cloned.name + "'" : "the row label") + ").");
        }

        private static GameObject AddHeaderCell(RectTransform best, string name, string label,
            Sprite sprite, TMP_Text style, float width, float height,
            out RectTransform iconRt, out TMP_Text text)
        {
            // The cell is built inactive under Staging and only placed in the header row at the
            // end by Place; its size and LayoutElement make the header layout give it the column's
            // width.
            GameObject cell = new GameObject(name, typeof(RectTransform));
            cell.layer = best.gameObject.layer;
            cell.SetActive(false);
            RectTransform cellRt = (RectTransform)cell.transform;
            cellRt.SetParent(Staging, false);
            cellRt.sizeDelta = new Vector2(width, height);
            LayoutElement layoutElement = cell.AddComponent<LayoutElement>();
            layoutElement.preferredWidth = width;
            layoutElement.preferredHeight = height;

            // The icon is a copy of the original header cell, scaled down and
            // centred at the top of the new cell.
            GameObject iconCopy = UnityEngine.Object.Instantiate(best.gameObject, Staging, false);
            // The icon copy is made from the game's header cell, so it keeps that cell's look
            // until a sprite replaces it.
            UiKit.StripGameComponents(iconCopy);
            iconCopy.name = "Icon";
            iconRt = (RectTransform)iconCopy.transform;
            iconRt.SetParent(cellRt, false);

            // With layout ignored, the anchors and size set below decide where the copy sits
            // inside the new cell.
            if (iconCopy.TryGetComponent<LayoutElement>(out LayoutElement iconLayout))
            {
                iconLayout.ignoreLayout = true;
            }
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 1f);
            iconRt.pivot = new Vector2(0.5f, 1f);
            iconRt.sizeDelta = best.rect.size;
            iconRt.localScale = new Vector3(0.72f, 0.72f, 1f);
            // The icon hangs 4 percent of the height below the top: for height 60, 2.4 units down,
            // at 72 percent scale.
            iconRt.anchoredPosition = new Vector2(0f, -height * 0.04f);
            if (sprite != null)
            {
                // The sprite goes to the first Image in the copy, inactive ones included; without
                // one the copied picture stays.
                Image iconImage = iconCopy.GetComponentInChildren<Image>(true);
                if (iconImage != null)
                {
                    iconImage.sprite = sprite;
                }
            }
            iconCopy.SetActive(true);

            if (label == null)
            {
                // Icon-only header: the icon is centred at full size.
                iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.localScale = Vector3.one;
                iconRt.anchoredPosition = Vector2.zero;
                text = null;
                return Place(cell, best);
            }

            // The label sits in its own lane at the bottom of the header cell.
            GameObject labelObj = new GameObject("Label", typeof(RectTransform));
            labelObj.layer = best.gameObject.layer;
            labelObj.SetActive(false);
            RectTransform labelRt = (RectTransform)labelObj.transform;
            labelRt.SetParent(cellRt, false);
            labelRt.anchorMin = new Vector2(0f, 0f);
            labelRt.anchorMax = new Vector2(1f, 0f);
            labelRt.pivot = new Vector2(0.5f, 0f);
            // The label lane spans the full width and 38 percent of the height from the bottom:
            // 22.8 units for height 60.
            labelRt.sizeDelta = new Vector2(0f, height * 0.38f);
            labelRt.anchoredPosition = Vector2.zero;

            text = labelObj.AddComponent<TextMeshProUGUI>();
            text.font = style.font;
            if (style.fontSharedMaterial != null)
            {
                text.fontSharedMaterial = style.fontSharedMaterial;
            }
            text.color = style.color;
            text.fontStyle = FontStyles.Bold;

            // 70 percent of the template size, clamped to 12 to 20: a 36 template gives 20 and a
            // 14 template gives 12, with auto-sizing allowed down to 10.
            text.fontSize = Mathf.Clamp(style.fontSize * 0.7f, 12f, 20f);
            text.enableAutoSizing = true;
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = 10f;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.text = label;
            labelObj.SetActive(true);
            return Place(cell, best);
        }

        /// <summary>
        /// Moves a prepared cell into the header row next to the original, resets its scale to one
        /// and switches it on.
        /// </summary>
        private static GameObject Place(GameObject cell, RectTransform best)
        {
            cell.transform.SetParent(best.parent, false);
            cell.transform.localScale = Vector3.one;
            cell.SetActive(true);
            return cell;
        }

        // The icon for the Taken header, loaded once from the embedded
        // resource; on failure the copied knockouts icon stays.
        private static Sprite TakenIcon()
        {
            // The flag is set before loading, so a failed load is not retried and null is returned
            // each time after.
            if (_takenIconLoaded)
            {
                return _takenIcon;
            }
            _takenIconLoaded = true;
            try
            {
                // A missing resource yields a null stream, and the CopyTo call then throws into
                // the catch below.
                using (Stream stream = typeof(ScoreboardColumns).Assembly
                    .GetManifestResourceStream("BonkBook.assets.taken.png"))
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    // A false result from LoadImage is turned into an exception so it takes the
                    // same fallback path.
                    if (!UnityEngine.ImageConversion.LoadImage(texture, buffer.ToArray(), true))
                    {
                        throw new InvalidDataException("not a PNG");
                    }
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    _takenIcon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f));
                    _takenIcon.hideFlags = HideFlags.HideAndDontSave;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Scoreboard: Taken icon not loaded, using the knockouts icon: " + e.Message);
            }
            return _takenIcon;
        }

        // Whether a transform name is one of the cells this mod added.
        private static bool IsOurs(string name)
            => Array.Exists(Columns, c => c.Child == name || c.Header == name);

        // Measures every fresh header against its row and shifts the header
        // row's padding where the centres drifted apart, then positions the
        // header labels and icons.
        private static void CheckHeaderAlignment()
        {
            // Both local helpers write into the shared corners array, so a value read from it must
            // be used before the next call.
            Vector3[] corners = new Vector3[4];
            float Center(RectTransform rt)
            {
                rt.GetWorldCorners(corners);
                return (corners[0].x + corners[2].x) * 0.5f;
            }
            float Middle(RectTransform rt)
            {
                rt.GetWorldCorners(corners);
                return (corners[0].y + corners[1].y) * 0.5f;
            }

            foreach (Header h in Headers)
            {
                if (h.Checked)
                {
                    continue;
                }
                // Marked first, so a header whose objects are gone is never revisited; only a
                // hidden row clears the mark again.
                h.Checked = true;
                if (h.Group == null || h.Original == null || h.Clones[0] == null ||
                    h.Row.Source == null || !h.Row.Alive)
                {
                    continue;
                }
                if (!h.Row.Entry.gameObject.activeInHierarchy)
                {
                    // The row is not shown; check again once it is.
                    h.Checked = false;
                    continue;
                }
                h.Row.Source.GetWorldCorners(corners);
                float wantCenter = Center(h.Row.Source);
                float wantWidth = corners[2].x - corners[0].x;

                // The offset of the game's header cell from the knockouts cell's centre; anything
                // beyond 10 percent of the cell width, but at least 2 units, is corrected.
                float gap = Center(h.Original) - wantCenter;
                if (Mathf.Abs(gap) > Mathf.Max(wantWidth * 0.1f, 2f) &&
                    h.Group.TryGetComponent(out HorizontalLayoutGroup box))
                {
                    // Dividing by the world scale converts the offset to the layout group's local
                    // padding units.
                    float scale = Mathf.Approximately(h.Group.lossyScale.x, 0)
                        ? 1f
                        : h.Group.lossyScale.x;
                    int shift = Mathf.RoundToInt(-gap / scale);
                    // TextAnchor values run in threes per row, so modulo 3 yields 0 for left, 1
                    // for centre and 2 for right, and edge becomes 0, 0.5 or 1.
                    int align = (int)box.childAlignment % 3;
                    float edge = align * 0.5f;
                    RectOffset pad = box.padding;
                    // Left-aligned rows move by the left padding, right-aligned rows by the right
                    // padding; a centred row moves by half of any padding change, hence twice the
                    // shift. For example, gap 10 at scale 0.5 gives shift -20, which lowers the
                    // left padding of a left-aligned row by 20.
                    if (edge < 0.25f)
                    {
                        pad.left += shift;
                    }
                    else if (edge > 0.75f)
                    {
                        pad.right -= shift;
                    }
                    else
                    {
                        pad.left += 2 * shift;
                    }
                    // The padding is assigned back and a rebuild is requested so the layout group
                    // places its children again.
                    box.padding = pad;
                    LayoutRebuilder.MarkLayoutForRebuild(h.Group);
                    Plugin.Log.LogInfo(string.Format(
                        "Scoreboard: header row was {0:0.#} px off the rows after inserting the columns; ", gap) +
                        string.Format("shifted '{0}' by {1} (alignment {2}).",
                        h.Group.name, shift, box.childAlignment));
                }
                else
                {
                    // This drift is only logged; nothing is moved in this branch.
                    float drift = Center((RectTransform)h.Clones[0].transform) -
                        Center((RectTransform)h.Row.Cells[0].transform);
                    Plugin.Log.LogDebug(string.Format(
                        "Scoreboard header aligned (knockouts header off by {0:0.#} px, ", gap) +
                        string.Format("first added header off by {0:0.#} px).", drift));
                }

                for (int li = 0; li < Columns.Length; li++)
                {
                    // A header without a label gets its icon centred on the
                    // original header cell's height.
                    if (h.Labels[li] != null)
                    {
                        // Each header is positioned once, with the positions measured in this same
                        // pass.
                        AlignHeaderLabel(h, h.Labels[li], h.Icons[li]);
                    }
                    else if (h.Icons[li] != null)
                    {
                        // Moves the icon vertically so its middle matches the middle of the game's
                        // header cell.
                        h.Icons[li].position += new Vector3(0f,
                            Middle(h.Original) - Middle(h.Icons[li]), 0f);
                    }
                }
            }
        }

        // Lowers the heading towards the template's baseline, but keeps it
        // below the icon and within a quarter of the cell height.
        private static void AlignHeaderLabel(Header h, TMP_Text label, RectTransform icon)
        {
            try
            {
                if (label == null || icon == null)
                {
                    return;
                }
                // The label's world scale per local unit, used to convert world distances back; a
                // zero scale leaves the label where it is.
                float unit = label.rectTransform.lossyScale.y;
                if (Mathf.Abs(unit) < 1e-6f)
                {
                    return;
                }

                // The mesh update makes textInfo and textBounds reflect the current text and size.
                label.ForceMeshUpdate(false, false);
                if (label.textInfo == null || label.textInfo.lineCount == 0)
                {
                    return;
                }
                float drop = 0f;
                if (h.Template != null && h.Template.isActiveAndEnabled)
                {
                    h.Template.ForceMeshUpdate(false, false);
                    TMP_TextInfo info = h.Template.textInfo;
                    if (info != null && info.lineCount > 0)
                    {
                        // A negative drop means the template's first baseline lies lower than the
                        // label's, so the label needs to move down.
                        drop = Baseline(h.Template, info.lineInfo[0].baseline) -
                            Baseline(label, label.textInfo.lineInfo[0].baseline);
                    }
                }

                Vector3[] corners = new Vector3[4];
                icon.GetWorldCorners(corners);
                float iconBottom = corners[0].y;
                float glyphBottom = label.transform.TransformPoint(
                    new Vector3(0f, label.textBounds.max.y, 0f)).y;
                // The drop is capped so that the top of the label's text stays at least 2 local
                // units below the icon's bottom edge.
                drop = Mathf.Min(drop, iconBottom - 2f * unit - glyphBottom);

                // The shift is in local units and only ever lowers the label, by at most a quarter
                // of the header height; the result is then blended halfway between the rest
                // position and the fully lowered one.
                float shift = Mathf.Clamp(drop / unit, -h.Height * 0.25f, 0f);
                Vector2 p = label.rectTransform.anchoredPosition;
                float restY = h.Height * HeaderLabelRestY;
                float loweredY = p.y + shift;
                p.y = restY + HeaderLabelLowering * (loweredY - restY);
                label.rectTransform.anchoredPosition = p;
                Plugin.Log.LogDebug(string.Format(
                    "Scoreboard: '{0}' label at {1:0.#} px (rest {2:0.#}, fully lowered {3:0.#}).",
                    label.text, p.y, restY, loweredY));
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Scoreboard: header label alignment skipped: " + e.Message);
            }
        }

        // World-space y of a local baseline height of the label.
        private static float Baseline(TMP_Text text, float localBaseline)
            => text.transform.TransformPoint(new Vector3(0f, localBaseline, 0f)).y;

        // ------------------------------------------------------------------
        private static void SetCells(Row row)
        {
            // A zero GUID means "unknown", not "the local player".
            bool local = row.Guid != 0 && row.Guid == PlayerIdentity.LocalGuid;
            // The key stays null for an unknown or local player; both counters then fall back to
            // the local totals, zero or the dash.
            string key = null;
            if (row.Guid != 0 && !local)
            {
                key = PlayerIdentity.Resolve(row.Guid).Key;
            }

            // Taken always reads the match stats, whatever range Configure chose; only vs You
            // follows the range.
            int taken = Taken(Plugin.Tracker.Match, key, local);
            SetCell(row.Texts[0], taken.ToString(), false);

            bool big;
            string vs = VsYou(key, local, out big);
            SetCell(row.Texts[1], vs, big);
        }

        // Big values let the cell auto-size; otherwise the cell keeps its
        // fixed maximum size.
        private static void SetCell(TMP_Text text, string value, bool big)
        {
            // Auto-sizing is toggled only when it changes, and switching it off restores the size
            // stored as fontSizeMax when the cell was created.
            text.text = value;
            if (text.enableAutoSizing != big)
            {
                text.enableAutoSizing = big;
                if (!big)
                {
                    text.fontSize = text.fontSizeMax;
                }
            }
        }

        // The local row shows the knockouts it received; other rows count the
        // opponent's entry plus every recorded pair with that player as victim.
        private static int Taken(StatsView view, string key, bool local)
        {
            // For another player, the local player's knockouts of them are added to every recorded
            // pair naming them as victim: 3 by the local player plus pairs of 2 gives 5.
            if (local)
            {
                return view.Totals.KnockoutsReceived;
            }

            if (key == null)
            {
                return 0;
            }

            int taken = view.Opponents.TryGetValue(key, out OpponentStats opponent)
                ? opponent.KnockedOutByMe : 0;
            foreach (PairStats pair in view.Pairs)
            {
                if (pair.Victim == key)
                {
                    taken += pair.Knockouts;
                }
            }
            return taken;
        }

        // The dimmed dash shown in the local player's own "vs You" cell.
        private const string OwnRow = "<alpha=#80>-";

        // Dealt / received against the local player in the configured range.
        private static string VsYou(string key, bool local, out bool big)
        {
            // OwnRow uses the rich-text alpha tag to draw the dash half-transparent.
            big = false;
            if (local)
            {
                return OwnRow;
            }

            KnockoutTracker tracker = Plugin.Tracker;
            // Any range value other than Session or AllTime falls back to the match stats.
            StatsView view = _range switch
            {
                ScoreboardRange.Session => tracker.Session,
                ScoreboardRange.AllTime => tracker.AllTime,
                _ => tracker.Match,
            };

            int dealt = 0;
            int received = 0;
            if (key != null && view.Opponents.TryGetValue(key, out OpponentStats opponent))
            {
                dealt = opponent.KnockedOutByMe;
                received = opponent.KnockedMeOut;
            }
            // From 100 upwards one of the numbers has three digits, so the cell is allowed to
            // shrink its text to fit.
            big = dealt >= 100 || received >= 100;
            return Pair(dealt, received);
        }

        // Dealt / received, each in its colour and bold when above zero.
        private const string DealtColor = "#2E9E44";
        private const string ReceivedColor = "#D64535";

        /// <summary>
        /// Zero stays a plain "0"; Pair(3, 0) gives the coloured, bold 3, then " / 0".
        /// </summary>
        private static string Pair(int dealt, int received)
        {
            string N(int v, string color)
                => v > 0 ? "<color=" + color + "><b>" + v + "</b></color>" : "0";
            return N(dealt, DealtColor) + " / " + N(received, ReceivedColor);
        }

        // ------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TMP_Text GetKnockoutsLabel(ScoreboardEntry entry) => entry.knockouts;

        /// <summary>
        /// Like the other game-field accessors, it is kept out of line so a member that cannot be
        /// resolved fails inside the caller's try/catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static GameObject GetKnockoutMedal(ScoreboardEntry entry) => entry.knockoutMedal;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Image GetInfoBackground(ScoreboardEntry entry) => entry.infoBackground;

        // ------------------------------------------------------------------
        // Fails open: switch the integration off, hide the added cells and
        // give the rows their original width back.
        private static void Disable(string reason)
        {
            // Idempotent: the first call hides everything, later ones return at once. Each row and
            // header is handled in its own try, so one broken object does not stop the others from
            // being hidden.
            if (_disabled)
            {
                return;
            }
            _disabled = true;
            Plugin.Log.LogWarning("Scoreboard integration disabled for this session: " + reason);

            foreach (Row row in Rows.Values)
            {
                try
                {
                    foreach (GameObject cell in row.Cells)
                    {
                        if (cell != null)
                        {
                            cell.SetActive(false);
                        }
                    }
                    // Giving the width back after hiding the cells keeps the row from showing an
                    // empty gap.
                    Unwiden(row);
                }
                catch (Exception)
                {
                    // The row is in an unknown state; nothing safe left to do with it.
                }
            }
            // Headers are only hidden, not destroyed; Rows and Headers keep their entries.
            foreach (Header h in Headers)
            {
                try
                {
                    foreach (GameObject c in h.Clones)
                    {
                        if (c != null)
                        {
                            c.SetActive(false);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // ------------------------------------------------------------------
        // One added column: the name of its row cell, the name of its header
        // cell and its header caption (null for an icon-only header).
        private static readonly (string Child, string Header, string Caption)[] Columns =
        {
            ("BonkBook_Taken", "BonkBook_TakenHeader", null),
            ("BonkBook_VsYou", "BonkBook_VsYouHeader", "vs You"),
        };

        /// <summary>
        /// Null until a successful load; it stays null after a failure.
        /// </summary>
        private static Sprite _takenIcon;
        private static bool _takenIconLoaded;

        private static Transform _staging;
        /// <summary>
        /// The stats range used by vs You; it stays Match until Configure sets it.
        /// </summary>
        private static ScoreboardRange _range = ScoreboardRange.Match;
        /// <summary>
        /// The version last written into all live rows; -1 forces a refill.
        /// </summary>
        private static int _shownVersion = -1;
        /// <summary>
        /// Rows keyed by the ScoreboardEntry's instance id; dead ones are removed during
        /// header-check passes.
        /// </summary>
        private static readonly Dictionary<int, Row> Rows = new Dictionary<int, Row>();
        /// <summary>
        /// Ids of row parents whose header search has already run, whether it succeeded or not.
        /// </summary>
        private static readonly HashSet<int> HeaderDoneFor = new HashSet<int>();
        /// <summary>
        /// Inserted headers; the shown code only ever adds to this list.
        /// </summary>
        private static readonly List<Header> Headers = new List<Header>();
        /// <summary>
        /// Scratch list reused by Tick to remove dead rows after enumerating Rows.
        /// </summary>
        private static readonly List<int> DeadRows = new List<int>();

        /// <summary>
        /// Per-row state shared by OnPopulate, Tick and Disable: the game's entry, the cloned cells
        /// and what Widen changed.
        /// </summary>
        private sealed class Row
        {
            public ScoreboardEntry Entry;
            /// <summary>
            /// The game's knockouts cell that the added cells were cloned from and are measured
            /// against.
            /// </summary>
            public RectTransform Source;
            /// <summary>
            /// 0 means no player is known, and the row then shows zeros.
            /// </summary>
            public ulong Guid;
            /// <summary>
            /// Indexed by column, in the order of Columns.
            /// </summary>
            public readonly GameObject[] Cells = new GameObject[Columns.Length];
            public readonly TMP_Text[] Texts = new TMP_Text[Columns.Length];

            // The measured column width and the widening applied to the row.
            public float ColumnWidth;
            /// <summary>
            /// Widened holds the full widening for all columns, or 0 once Unwiden has run.
            /// </summary>
            public float Widened;
            /// <summary>
            /// Set only when Widen actually changed them, so Unwiden restores exactly those.
            /// </summary>
            public LayoutElement StatsLayout;
            public RectTransform InfoBackground;
            public bool InfoOnLeft;

            // A row whose entry or one of whose cells was destroyed is dead;
            // dead rows are forgotten and rebuilt if the entry comes back.
            public bool Alive
            {
                // Unity's overloaded null comparison makes destroyed objects count as null here.
                get => Entry != null && Array.TrueForAll(Cells, c => c != null);
            }
        }

        // One per inserted header: the game's header cell it was placed after,
        // the added cells and the values needed to align them.
        private sealed class Header
        {
            /// <summary>
            /// Group is the game's header row, Original the game's header cell the clones follow,
            /// and Row the row measured for alignment.
            /// </summary>
            public RectTransform Group;
            public RectTransform Original;
            public Row Row;
            /// <summary>
            /// Cleared again only when the row is hidden during alignment, so a shown header is
            /// aligned once.
            /// </summary>
            public bool Checked;

            /// <summary>
            /// Template is the header text the label style was copied from, or null; Height is the
            /// header cell height used for layout and label limits.
            /// </summary>
            public TMP_Text Template;
            public float Height;

            /// <summary>
            /// Indexed by column; Labels holds null for an icon-only header.
            /// </summary>
            public readonly GameObject[] Clones = new GameObject[Columns.Length];
            public readonly RectTransform[] Icons = new RectTransform[Columns.Length];
            public readonly TMP_Text[] Labels = new TMP_Text[Columns.Length];
        }
    }
}
