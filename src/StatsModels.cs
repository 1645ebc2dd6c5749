/*
 * Holds the stat models that are saved to disk with Newtonsoft.Json, plus the rules for combining
 * them. StatTotals, OpponentStats and PairStats each sum another instance into themselves through
 * Add. StatsView groups totals, a per-player opponent map, an attacker/victim pair list with a
 * lazily built lookup, and a key-to-name map. GetOpponent and GetPair create entries on first use
 * and stamp the current UTC time. Merge moves one player key onto another, AddFrom folds whole
 * views together, and Normalize repairs a view after loading. PersistedStats adds schema,
 * timestamp, trim and account data to a view.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BonkBook;

public class StatTotals
{
    public int KnockoutsDealt { get; set; }
    public int KnockoutsReceived { get; set; }
    public int SelfKnockouts { get; set; }
    public int EliminationsDealt { get; set; }
    public int EliminationsReceived { get; set; }
    public int SelfEliminations { get; set; }
    public int HolesPlayed { get; set; }
    public int MatchesFinished { get; set; }

    /// <summary>
    /// Adds each of the eight counters from other into this one with unchecked int addition; other
    /// is not changed, and a null other throws.
    /// </summary>
    public void Add(StatTotals other)
    {
        KnockoutsDealt += other.KnockoutsDealt;
        KnockoutsReceived += other.KnockoutsReceived;
        SelfKnockouts += other.SelfKnockouts;
        EliminationsDealt += other.EliminationsDealt;
        EliminationsReceived += other.EliminationsReceived;
        SelfEliminations += other.SelfEliminations;
        HolesPlayed += other.HolesPlayed;
        MatchesFinished += other.MatchesFinished;
    }

    /// <summary>
    /// Computed only, so JsonIgnore keeps it out of the saved file; StatsView.IsEmpty relies on it.
    /// </summary>
    [JsonIgnore]
    public bool IsZero => KnockoutsDealt == 0 && KnockoutsReceived == 0 && SelfKnockouts == 0 &&
                          EliminationsDealt == 0 && EliminationsReceived == 0 && SelfEliminations == 0 &&
                          HolesPlayed == 0 && MatchesFinished == 0;
}

public class OpponentStats
{
    public string LastKnownName { get; set; } = "";
    public int KnockedOutByMe { get; set; }
    public int KnockedMeOut { get; set; }
    public int EliminatedByMe { get; set; }
    public int EliminatedMe { get; set; }
    public int HolesTogether { get; set; }
    public int MatchesTogether { get; set; }
    public DateTime LastSeenUtc { get; set; }

    /// <summary>
    /// Counts only the four knockout and elimination fields, leaving out holes and matches
    /// together; for example 2 + 1 + 0 + 3 gives 6.
    /// </summary>
    [JsonIgnore]
    public int TotalInteractions => KnockedOutByMe + KnockedMeOut + EliminatedByMe + EliminatedMe;

    public void Add(OpponentStats other)
    {
        KnockedOutByMe += other.KnockedOutByMe;
        KnockedMeOut += other.KnockedMeOut;
        EliminatedByMe += other.EliminatedByMe;
        EliminatedMe += other.EliminatedMe;
        HolesTogether += other.HolesTogether;
        MatchesTogether += other.MatchesTogether;
        // The later sighting wins: when other was seen after this entry, its timestamp is taken,
        // and so is its name unless that name is empty.
        if (other.LastSeenUtc > LastSeenUtc)
        {
            LastSeenUtc = other.LastSeenUtc;
            if (!string.IsNullOrEmpty(other.LastKnownName))
                LastKnownName = other.LastKnownName;
        }
        // Fallback so that an entry with no name still picks one up from other, even when other is
        // older.
        if (string.IsNullOrEmpty(LastKnownName))
            LastKnownName = other.LastKnownName;
    }
}

public class PairStats
{
    public string Attacker { get; set; } = "";
    public string Victim { get; set; } = "";
    public int Knockouts { get; set; }
    public int Eliminations { get; set; }
    public DateTime LastSeenUtc { get; set; }

    public void Add(PairStats other)
    {
        Knockouts += other.Knockouts;
        Eliminations += other.Eliminations;
        // Only counts and the later timestamp are combined; Attacker and Victim are not compared,
        // so callers must match pairs by key first.
        if (other.LastSeenUtc > LastSeenUtc) LastSeenUtc = other.LastSeenUtc;
    }
}

/// <summary>Totals + per-opponent + per-pair breakdown; the shared core of session and lifetime stats.</summary>
public class StatsView
{
    public StatTotals Totals { get; set; } = new();
    public Dictionary<string, OpponentStats> Opponents { get; set; } = new();
    public List<PairStats> Pairs { get; set; } = new();

    /// <summary>Key &lt;-&gt; latest known display name, so a key merge can re-key names too.</summary>
    public Dictionary<string, string> Names { get; set; } = new();

    /// <summary>
    /// Stays null until first read through PairIndex.
    /// </summary>
    private Dictionary<(string Attacker, string Victim), PairStats> _pairIndex;

    /// <summary>
    /// Pair lookup kept in sync with <c>Pairs</c>. Built when missing; in-place edits of an element
    /// (e.g. a merge re-keying Attacker) leave it stale, which is why such edits call RebuildPairIndex.
    /// </summary>
    private Dictionary<(string Attacker, string Victim), PairStats> PairIndex
    {
        get
        {
            if (_pairIndex == null)
                RebuildPairIndex();
            return _pairIndex;
        }
    }

    /// <summary>
    /// Makes sure the pair exists, stamps it, and records both names so NameOf can resolve players
    /// who never became opponents; the caller increments counters on the returned live object.
    /// </summary>
    public PairStats GetPair(in ResolvedPlayer attacker, in ResolvedPlayer victim)
    {
        var pair = GetOrAddPair(attacker.Key, victim.Key);
        pair.LastSeenUtc = DateTime.UtcNow;
        Names[attacker.Key] = attacker.Name;
        Names[victim.Key] = victim.Name;
        return pair;
    }

    /// <summary>
    /// Adds the new pair to Pairs and to the index together, keeping the two in step; Pairs keeps
    /// insertion order.
    /// </summary>
    private PairStats GetOrAddPair(string attacker, string victim)
    {
        if (!PairIndex.TryGetValue((attacker, victim), out var pair))
        {
            pair = new PairStats { Attacker = attacker, Victim = victim };
            Pairs.Add(pair);
            PairIndex[(attacker, victim)] = pair;
        }
        return pair;
    }

    public bool TryGetPair(string attackerKey, string victimKey, out PairStats pair)
        => PairIndex.TryGetValue((attackerKey, victimKey), out pair);

    /// <summary>Best known display name for a key, or null if this view never saw that player.</summary>
    public string NameOf(string key)
    {
        // Names is checked before the opponent entry, and empty strings count as missing.
        if (Names.TryGetValue(key, out var name) && !string.IsNullOrEmpty(name)) return name;
        if (Opponents.TryGetValue(key, out var opp) && !string.IsNullOrEmpty(opp.LastKnownName)) return opp.LastKnownName;
        return null;
    }

    /// <summary>
    /// Also cleans Pairs: null, keyless and self-versus-self entries are dropped, and duplicates
    /// fold into the first one. For example, two (a, b) entries with 2 and 3 knockouts become one
    /// entry with 5. Pairs is replaced by the new list.
    /// </summary>
    private void RebuildPairIndex()
    {
        var index = new Dictionary<(string Attacker, string Victim), PairStats>();
        var merged = new List<PairStats>(Pairs.Count);
        foreach (var pair in Pairs)
        {
            if (pair == null || string.IsNullOrEmpty(pair.Attacker) || string.IsNullOrEmpty(pair.Victim)) continue;
            if (pair.Attacker == pair.Victim) continue; // never self vs self, even if one was recorded
            var k = (pair.Attacker, pair.Victim);
            if (index.TryGetValue(k, out var existing))
                existing.Add(pair);
            else { index[k] = pair; merged.Add(pair); }
        }
        Pairs = merged;
        _pairIndex = index;
    }

    /// <summary>
    /// Overwrites the name and timestamp on every call, including for an existing entry.
    /// </summary>
    public OpponentStats GetOpponent(in ResolvedPlayer player)
    {
        if (!Opponents.TryGetValue(player.Key, out var opp))
        {
            opp = new OpponentStats();
            Opponents[player.Key] = opp;
        }
        opp.LastKnownName = player.Name;
        opp.LastSeenUtc = DateTime.UtcNow;
        return opp;
    }

    /// <summary>
    /// Re-keys every map/pair referencing <paramref name="oldKey"/> onto <paramref name="newKey"/>.
    /// Returns true if anything was re-keyed.
    /// </summary>
    public bool Merge(string oldKey, string newKey)
    {
        if (oldKey == newKey) return false;
        bool changed = false;

        if (Opponents.TryGetValue(oldKey, out var oldOpp))
        {
            Opponents.Remove(oldKey);
            // When newKey already has an entry, the old counts fold into it through
            // OpponentStats.Add; otherwise the old object moves under newKey unchanged.
            if (Opponents.TryGetValue(newKey, out var survivor))
                survivor.Add(oldOpp);
            else
                Opponents[newKey] = oldOpp;
            changed = true;
        }

        bool pairsChanged = false;
        // Editing keys in place makes the index stale and can leave duplicates, such as (old, x)
        // next to (new, x); RebuildPairIndex folds those together. A pair (old, new) becomes (new,
        // new) and is dropped.
        foreach (var pair in Pairs)
        {
            if (pair.Attacker == oldKey) { pair.Attacker = newKey; pairsChanged = true; }
            if (pair.Victim == oldKey) { pair.Victim = newKey; pairsChanged = true; }
        }
        if (pairsChanged)
        {
            RebuildPairIndex();
            changed = true;
        }

        if (Names.TryGetValue(oldKey, out var name))
        {
            Names.Remove(oldKey);
            // A name already stored under newKey is kept; the old name only fills a gap.
            if (!Names.ContainsKey(newKey))
                Names[newKey] = name;
            changed = true;
        }

        return changed;
    }

    [JsonIgnore]
    public bool IsEmpty => Totals.IsZero && Opponents.Count == 0 && Pairs.Count == 0;

    /// <summary>Folds another view into this one.</summary>
    public void AddFrom(StatsView other)
    {
        // Other's counts are added into objects this view owns, whether new or existing, so the
        // two views share no opponent or pair objects afterwards.
        Totals.Add(other.Totals);

        foreach (var (key, opp) in other.Opponents)
        {
            if (opp == null) continue;
            if (!Opponents.TryGetValue(key, out var mine))
            {
                mine = new OpponentStats();
                Opponents[key] = mine;
            }
            mine.Add(opp);
        }

        foreach (var pair in other.Pairs)
        {
            if (pair == null || string.IsNullOrEmpty(pair.Attacker) || string.IsNullOrEmpty(pair.Victim)) continue;
            GetOrAddPair(pair.Attacker, pair.Victim).Add(pair);
        }

        foreach (var (key, name) in other.Names)
        {
            if (!string.IsNullOrEmpty(name))
                Names[key] = name; // the other view's name overwrites ours
        }
    }

    /// <summary>
    /// Repairs a view loaded from disk: missing collections are recreated, null opponent entries
    /// are dropped, names are reduced to plain text and the pair index is rebuilt.
    /// </summary>
    public void Normalize()
    {
        // A saved file can hold explicit nulls that override the property initializers, so each
        // collection is recreated here.
        if (Totals == null) Totals = new StatTotals();
        if (Opponents == null) Opponents = new Dictionary<string, OpponentStats>();
        if (Pairs == null) Pairs = new List<PairStats>();
        if (Names == null) Names = new Dictionary<string, string>();

        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var badOpponentKeys = new List<string>();
        foreach (var (key, opp) in Opponents)
        {
            if (opp == null) badOpponentKeys.Add(key);
        }
        foreach (var key in badOpponentKeys) Opponents.Remove(key);

        // Loops over a snapshot of the keys so the values can be rewritten during the loop.
        foreach (var key in new List<string>(Names.Keys))
            Names[key] = PlayerIdentity.PlainName(Names[key]);
        foreach (var opp in Opponents.Values)
            opp.LastKnownName = PlayerIdentity.PlainName(opp.LastKnownName);

        // Runs last so the index is built from the repaired Pairs, with duplicates and self pairs
        // already folded or dropped.
        RebuildPairIndex();
    }
}

/// <summary>A report tab (session or lifetime) as persisted to disk.</summary>
public class PersistedStats : StatsView
{
    /// <summary>
    /// New objects start at this version; a loaded file keeps whatever value it stored.
    /// </summary>
    public const int CurrentSchemaVersion = 3;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastSavedUtc { get; set; }

    /// <summary>
    /// Left out of the JSON while false.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool Trimmed { get; set; }

    /// <summary>Persistent accounts seen (puid -> steamId).</summary>
    public Dictionary<string, string> SteamIdByPuid { get; set; } = new();
}
