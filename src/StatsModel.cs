using System;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;


namespace BonkBook;

/// <summary>
/// The stats section's data layer: the lobby's players, the table views, the cell values and
/// the sorting and filtering of the rivals list. No controls; the menu reads and sets this state.
/// </summary>
internal static class StatsModel
{
    // ------------------------------------------------------------------ state

    public static int Tab = TabLobby;
    /// <summary>
    /// Indexed by Tab, so Tab must stay TabLobby (0) or TabRivals (1). Each tab keeps its own
    /// range, and UserPicked marks which of the two the user set this session.
    /// </summary>
    private static readonly StatsRange[] Picked = { StatsRange.Session, StatsRange.AllTime };
    private static readonly bool[] UserPicked = new bool[2];
    public static CellMode Cells = CellMode.Knockouts;
    /// <summary>
    /// -1 matches no column. Column(-1) falls through to Total, so until a header is clicked the
    /// rivals list is sorted by Total, highest first.
    /// </summary>
    public static int RivalSort = -1;
    public static bool RivalDesc = true;
    public static string Search = "";

    public static bool InMatch => Plugin.Tracker.InMatch;

    // ------------------------------------------------------------------ ranges

    public static StatsRange Range => Picked[Tab] != StatsRange.Match || InMatch ? Picked[Tab] : StatsRange.Session;
    /// <summary>Apply the appropriate default for anything the user has not chosen this session.</summary>
    public static void OnOpen()
    {
        // A range the user chose survives reopening. Otherwise the Lobby tab follows whether a
        // match is running each time the menu opens.
        if (!UserPicked[TabLobby]) Picked[TabLobby] = InMatch ? StatsRange.Match : StatsRange.Session;
        if (!UserPicked[TabRivals]) Picked[TabRivals] = StatsRange.AllTime;
    }

    /// <summary>
    /// Change the range and remember it as a choice. Refused when Match is chosen without a match
    /// underway, so the table can never be told to display nothing.
    /// </summary>
    public static bool Pick(StatsRange range)
    {
        // A refused pick stores nothing, so the earlier range and its user-picked flag stay as
        // they were.
        if (range == StatsRange.Match && !InMatch) return false;
        Picked[Tab] = range;
        UserPicked[Tab] = true;
        return true;
    }

    public static StatsView View(StatsRange range) => range switch
    {
        StatsRange.Match => Plugin.Tracker.Match,
        StatsRange.AllTime => Plugin.Tracker.AllTime,
        _ => Plugin.Tracker.Session
    };
    public static StatsView CurrentView => View(Range);

    public static string RangeText(StatsRange range) => range switch
    {
        StatsRange.Match => "this match",
        StatsRange.AllTime => "all time",
        _ => "this session"
    };

    /// <summary>Clicking the sorted column flips its direction; a new column starts descending (the name column ascending).</summary>
    public static void SortRivalsBy(int column)
    {
        if (RivalSort == column)
        {
            RivalDesc = !RivalDesc;
            return;
        }
        RivalSort = column;
        // The name column starts A to Z; every numeric column starts highest first.
        RivalDesc = column != 0;
    }

    // ------------------------------------------------------------------ lobby

    /// <summary>One lobby member as the table shows them.</summary>
    public sealed class LobbyPlayer
    {
        public ulong Guid;
        public string Key = "";
        public string Name = "";
        public bool IsLocal;
        public Sprite? Icon;   // resolved by the menu after the list is read; null until then
    }

    /// <summary>
    /// Who is in the lobby, read from the lobby's player list plus our own identity. False when the
    /// list could not be read; the caller keeps what it had.
    /// </summary>
    public static bool ReadLobby(List<LobbyPlayer> result, StatsView view, List<(ulong guid, ResolvedPlayer player, bool local)> scratch)
    {
        result.Clear();
        var ok = true;
        try
        {
            PlayerIdentity.GetLobbyPlayers(scratch);
            // The local player's Key stays empty. Cell reaches the local side through IsLocal and
            // the Opponents table, never by key.
            foreach (var (guid, resolved, isLocal) in scratch)
                result.Add(new LobbyPlayer { Guid = guid, Key = isLocal ? "" : resolved.Key, Name = isLocal ? "You" : resolved.Name, IsLocal = isLocal });
        }
        catch (Exception) { ok = false; result.Clear(); }
        // The local player comes first, then names case-insensitively. On failure the list is
        // already empty and the sort does nothing.
        result.Sort((a, b) => a.IsLocal != b.IsLocal ? (a.IsLocal ? -1 : 1)
            : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return ok;
    }

    // ------------------------------------------------------------------ the matrix

    /// <summary>
    /// The cell at attacker's row and victim's column, with everything the recorders hold for that
    /// pair inside this view's range. Rows are attackers, columns are victims. People the recorders
    /// never stored anything for are 0/0.
    /// </summary>
    public static (int kos, int elims) Cell(StatsView view, LobbyPlayer attacker, LobbyPlayer victim)
    {
        // The same entry on both axes means the diagonal is always 0/0.
        if (ReferenceEquals(attacker, victim)) return (0, 0);
        if (attacker.IsLocal)
        {
            // Cells involving the local player come from our own per-opponent record, read from
            // whichever side the row or column is on. Only cells between two other players use the
            // pair table.
            if (view.Opponents.TryGetValue(victim.Key, out var po)) return (po.KnockedOutByMe, po.EliminatedByMe);
        }
        else if (victim.IsLocal)
        {
            if (view.Opponents.TryGetValue(attacker.Key, out var po)) return (po.KnockedMeOut, po.EliminatedMe);
        }
        else if (view.TryGetPair(attacker.Key, victim.Key, out var pair) && pair != null)
            return (pair.Knockouts, pair.Eliminations);
        return (0, 0);
    }

    /// <summary>The value the heat colours are graded on, per the cell-mode preference.</summary>
    public static int HeatValue(int kos, int elims) => Cells switch
    {
        CellMode.Knockouts => kos,
        CellMode.Eliminations => elims,
        _ => kos + elims
    };

    // ------------------------------------------------------------------ the rivals list

    public sealed class RivalRow
    {
        public string Key = "", Name = "";
        public int KoDealt, KoReceived, ElimDealt, ElimReceived, Holes, Matches;
        public int Net => KoDealt - KoReceived;            // the only column with a sign
        public int KoTotal => KoDealt + KoReceived;
        public int Total => KoDealt + KoReceived + ElimDealt + ElimReceived;

        /// <summary>Numeric value of column i, in the RivalColumns order: 0 is the name (no number).</summary>
        public int Column(int i) => i switch
        {
            1 => KoDealt,
            2 => KoReceived,
            3 => Net,
            4 => ElimDealt,
            5 => ElimReceived,
            6 => Holes,
            7 => Matches,
            _ => Total
        };
    }

    public static readonly string[] RangeNames = { "This match", "This session", "All time" };
    public static readonly string[] CellModeNames = { "KOs", "Elims", "KOs / Elims" };
    public static readonly string[] RivalColumns = { "Player", "You KO'd", "KO'd you", "Net", "You elim'd", "Elim'd you", "Holes", "Matches" };
    public const int TabLobby = 0, TabRivals = 1;

    /// <summary>
    /// Build the current view's rivals: everyone the recorders stored at least one number for,
    /// sorted by the current column and direction.
    /// </summary>
    public static List<RivalRow> BuildRivals(StatsView view)
    {
        var rows = new List<RivalRow>();
        foreach (var (key, o) in view.Opponents)
        {
            // Someone we only shared a lobby with, with every count at zero, is left out.
            if (o.TotalInteractions == 0 && o.HolesTogether == 0 && o.MatchesTogether == 0) continue;
            // With no remembered name, the key itself is shown.
            var name = string.IsNullOrEmpty(o.LastKnownName) ? key : o.LastKnownName;
            rows.Add(new RivalRow
            {
                Key = key, Name = name,
                KoDealt = o.KnockedOutByMe, KoReceived = o.KnockedMeOut,
                ElimDealt = o.EliminatedByMe, ElimReceived = o.EliminatedMe,
                Holes = o.HolesTogether, Matches = o.MatchesTogether
            });
        }
        var col = RivalSort;
        var dir = RivalDesc ? -1 : 1;
        rows.Sort((a, b) =>
        {
            var c = col == 0
                ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                : a.Column(col).CompareTo(b.Column(col));
            // The direction flips only the chosen column. Ties always fall back to Total
            // descending, then name ascending, whichever way the column runs.
            c *= dir;
            if (c != 0) return c;
            c = b.Total.CompareTo(a.Total);   // quieter rivalries settle below the active ones
            return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });
        return rows;
    }

    /// <summary>The search box's filter applied to the full rivals list (callouts stay unfiltered).</summary>
    public static List<RivalRow> FilterRivals(List<RivalRow> all)
    {
        var q = Search.Trim();
        // This is a case-insensitive substring match. A blank query returns the same list
        // instance, not a copy.
        return q.Length == 0 ? all : all.FindAll(r => r.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    // ------------------------------------------------------------------ the callouts strip

    /// <summary>
    /// The three strip cards over the FULL rivals list: Nemesis = most KOs received; Victim = most
    /// KOs dealt; Rivalry = the closest fight with volume. Any may be null when nothing qualifies.
    /// </summary>
    public static (RivalRow? nemesis, RivalRow? victim, RivalRow? rivalry) Callouts(List<RivalRow> all)
    {
        RivalRow? nemesis = null, victimOf = null, rivalry = null;
        foreach (var r in all)
        {
            // The comparison is strictly greater-than, so on a full tie the earlier row keeps the
            // card. On equal KOs received, the rival we KO'd back less wins.
            if (r.KoReceived > 0 && (nemesis == null || r.KoReceived > nemesis.KoReceived
                || (r.KoReceived == nemesis.KoReceived && r.KoDealt < nemesis.KoDealt))) nemesis = r;
            if (r.KoDealt > 0 && (victimOf == null || r.KoDealt > victimOf.KoDealt
                || (r.KoDealt == victimOf.KoDealt && r.KoReceived < victimOf.KoReceived))) victimOf = r;
            // A rivalry needs at least three KOs in total with both sides scoring, so a one-sided
            // or tiny record never qualifies.
            if (r.KoTotal >= 3 && r.KoDealt > 0 && r.KoReceived > 0)
            {
                if (rivalry == null) rivalry = r;
                else
                {
                    var s = RivalryScore(r.KoDealt, r.KoReceived);
                    var cur = RivalryScore(rivalry.KoDealt, rivalry.KoReceived);
                    if (s > cur || (s == cur && r.KoTotal > rivalry.KoTotal)) rivalry = r;
                }
            }
        }
        return (nemesis, victimOf, rivalry);
    }

    /// <summary>Close fight with volume.</summary>
    public static float RivalryScore(int a, int b)
    {
        var total = a + b;
        var max = Math.Max(a, b);
        // Guards the division below when both counts are zero.
        if (max <= 0) return 0f;
        var closeness = (float)Math.Min(a, b) / max;   // 1.0 at a dead heat
        var weight = total / (total + 10f);            // grows toward 1 with volume
        // For example, 5 vs 4 gives closeness 0.8 and weight 9/19 ≈ 0.47, so the score is ≈ 0.38.
        // 2 vs 1 gives 0.5 × 3/13 ≈ 0.12, and a 10-all dead heat gives 20/30 ≈ 0.67.
        return closeness * weight;
    }

    // ------------------------------------------------------------------ display helpers

    public static string Ratio(int dealt, int received)
    {
        if (dealt == 0 && received == 0) return "-";
        // Something dealt but never received has no finite ratio.
        if (received == 0) return "∞";
        return ((float)dealt / received).ToString("0.00");
    }
}
