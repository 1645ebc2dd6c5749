using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BonkBook
{
    public class KnockoutTracker
    {
        public static readonly string DataDir =
            Path.GetFullPath(Path.Combine(Application.persistentDataPath, "BonkBook"));
        public static readonly string DefaultSavePath = Path.Combine(DataDir, "stats.json");

        // v0 shipped with stats.json sitting in the BepInEx config folder, next to the .cfg.
        public static readonly string OldSavePath = Path.Combine(BepInEx.Paths.ConfigPath,
            "com.milarex.sbg.bonkbook.stats.json");

        // Created next to the stats on this PC when it syncs with Steam Cloud, and kept as it is on
        // later versions, so that deleting the file afterwards (on purpose) is told apart from a
        // new PC and does not download the old cloud copy over it.
        public static readonly string SyncedMarkerPath = Path.Combine(DataDir, "cloud-synced");

        /// <summary>
        /// Repeats of the same event closer than this are counted once.
        /// </summary>
        private const float DuplicateWindowSeconds = 0.25f;
        private const float SaveIntervalSeconds = 5f;
        private const float IdentityPollSeconds = 2f;

        private readonly string _oldSavePath;
        private bool _dirty;
        private float _lastSaveTime;

        public string SavePath { get; }
        public bool CourseActive { get; private set; }
        /// <summary>True while a course is active.</summary>
        public bool InMatch => CourseActive;
        /// <summary>Bumped whenever something shown changes. The collector compares it to what it
        /// last cached, so Tick can stay a long way off per-frame JSON work with no visible lag.</summary>
        public int Version { get; private set; }

        /// <summary>This session only; reset when a new one starts.</summary>
        public StatsView Session { get; } = new StatsView();
        /// <summary>Everything recorded, kept across matches and sessions.</summary>
        public PersistedStats AllTime { get; private set; } = new PersistedStats();
        /// <summary>The current course; reset when the next one starts.</summary>
        public StatsView Match { get; private set; } = new StatsView();

        private readonly SteamCloud _cloud;
        private float _lastCloudWrite = -1000f;
        private bool _cloudReconciled;
        private string _cloudPending;
        private bool _cloudFlushFailLogged;
        private bool _trimLogged;
        private int _lastTrimDrop;
        private float _lastPollTime;

        // Timestamp of the local copy loaded at startup (min value if there is none), used when
        // reconciling with the cloud copy. The local copy's own _lastSaved is overwritten on save.
        private DateTime _localSavedUtc = DateTime.MinValue;
        // Whether the copy loaded at startup had been trimmed for the cloud budget.
        private bool _localTrimmed;
        // Whether a stats file existed when this PC started; with the sync marker present, its
        // absence means the file was deleted on purpose.
        private bool _localFileAtLoad;
        // Whether the stats file was written by a newer Bonk Book: it is then never overwritten.
        private bool _localTooNew;
        private bool _matchCounted;
        private bool _holePlayed;
        private bool _togetherBroken;
        // Set when a course has been seen starting; false while connected means we joined one
        // already in progress, which must start a fresh match too.
        private bool _startPending;
        // Latched by OnCourseEnding until the lobby is entered, so an extra callback cannot
        // count a second; cleared by session/match resets.
        private bool _endedLatch;
        // Edge detector for the connection; a failed detection (e.g. a rename in an
        // Assembly-CSharp update) latches the whole check off instead of throwing every frame.
        private bool _wasConnected;
        private bool _courseStateBroken;

        private readonly List<(ulong guid, ResolvedPlayer player, bool local)> _togetherScratch = new List<(ulong guid, ResolvedPlayer player, bool local)>(4);

        private const int BackupsKept = 5;

        public KnockoutTracker(string savePath, string oldSavePath, SteamCloud cloud)
        {
            SavePath = savePath;
            _oldSavePath = oldSavePath;
            _cloud = cloud;

            PlayerIdentity.KeyUpgraded += OnKeyUpgraded;
            PlayerIdentity.SteamIdLearned += OnSteamIdLearned;
        }

        // ---- collector entry points ----

        public void OnKnockout(ulong attacker, ulong victim) => OnVersus(EventKind.Knockout, attacker, victim);
        public void OnElimination(ulong attacker, ulong victim) => OnVersus(EventKind.Elimination, attacker, victim);
        public void OnSelfKnockout(ulong player) => OnSelf(EventKind.SelfKnockout, player);
        public void OnSelfElimination(ulong player) => OnSelf(EventKind.SelfElimination, player);

        private void OnVersus(EventKind kind, ulong attacker, ulong victim)
        {
            if (!CanRecord(kind, out var local)) return;

            // A player's own knockouts and eliminations come through OnSelf, not here.
            if (attacker == victim) { Plugin.Log.LogDebug($"Ignored {kind} with identical attacker and victim ({attacker})."); return; }
            // Only knockouts are checked for teammates; eliminations between teammates are still
            // recorded.
            if (kind == EventKind.Knockout && AreTeammates(attacker, victim))
            { Plugin.Log.LogDebug($"Ignored knockout {attacker} -> {victim}: teammates."); return; }

            // Events involving the local player count per opponent; all others count as lobby
            // pairs.
            if (attacker == local || victim == local)
            {
                bool iAmAttacker = attacker == local;
                var opponent = PlayerIdentity.Resolve(iAmAttacker ? victim : attacker);
                RecordVersus(kind, iAmAttacker, opponent);
            }
            else
            {
                var att = PlayerIdentity.Resolve(attacker);
                var vic = PlayerIdentity.Resolve(victim);
                RecordPair(kind, att, vic);
            }
        }

        private void OnSelf(EventKind kind, ulong player)
        {
            if (!CanRecord(kind, out var local)) return;

            if (player != local) { Plugin.Log.LogDebug($"Ignored {kind} of {player}: not you ({local})."); return; }
            RecordSelf(kind);
        }

        private void RecordVersus(EventKind kind, bool iAmAttacker, ResolvedPlayer opponent)
        {
            string verb = kind == EventKind.Knockout ? "KO" : "Elim";
            string desc = iAmAttacker
                ? $"{verb}: You -> {opponent.Name} [{opponent.Key}]"
                : $"{verb}: {opponent.Name} -> You [{opponent.Key}]";
            // The direction is part of the key, so a knockout dealt to and one received from the
            // same opponent within the window are both counted.
            if (IsDuplicate(kind, (iAmAttacker ? "out>" : "in<") + opponent.Key, desc)) return;

            Apply(view =>
            {
                var o = view.GetOpponent(in opponent);
                var t = view.Totals;
                if (kind == EventKind.Knockout)
                {
                    if (iAmAttacker) { t.KnockoutsDealt++; o.KnockedOutByMe++; }
                    else { t.KnockoutsReceived++; o.KnockedMeOut++; }
                }
                else
                {
                    if (iAmAttacker) { t.EliminationsDealt++; o.EliminatedByMe++; }
                    else { t.EliminationsReceived++; o.EliminatedMe++; }
                }
            });

            Plugin.Log.LogDebug(desc);
        }

        private void RecordSelf(EventKind kind)
        {
            string desc = kind == EventKind.SelfKnockout ? "Self KO: You" : "Self elim: You";
            if (IsDuplicate(kind, "self", desc)) return;

            Apply(view =>
            {
                if (kind == EventKind.SelfKnockout) view.Totals.SelfKnockouts++;
                else view.Totals.SelfEliminations++;
            });

            Plugin.Log.LogDebug(desc);
        }

        private void RecordPair(EventKind kind, ResolvedPlayer attacker, ResolvedPlayer victim)
        {
            string verb = kind == EventKind.Knockout ? "KO" : "Elim";
            string desc = $"Lobby {verb}: {attacker.Name} -> {victim.Name} [{attacker.Key} -> {victim.Key}]";

            // Two different network ids resolving to one key would otherwise record a pair with
            // itself.
            if (attacker.Key == victim.Key)
            {
                Plugin.Log.LogDebug($"Ignored {desc}: both players resolve to the same key.");
                return;
            }

            if (IsDuplicate(kind, "pair:" + attacker.Key + ">" + victim.Key, desc)) return;

            Apply(view =>
            {
                var p = view.GetPair(in attacker, in victim);
                if (kind == EventKind.Knockout) p.Knockouts++; else p.Eliminations++;
            });

            Plugin.Log.LogDebug(desc);
        }

        // ---- match state ----

        public void OnMatchStateChanged(MatchState previous, MatchState current)
        {
            Plugin.Log.LogDebug($"Match state {previous} -> {current}");

            // Known names for anyone who shows up this session.
            if (current == MatchState.Offline || current == MatchState.Waiting || current == MatchState.Starting)
                PlayerIdentity.Prewarm();

            if (current == MatchState.Waiting || current == MatchState.Offline)
            {
                // Back in the lobby: allow a new hole to be counted, but keep the match's
                // numbers until the next course starts.
                _matchCounted = false;
                _holePlayed = false;
                return;
            }

            // _matchCounted makes Starting followed by Running count one hole, not two; it is set
            // before the driving range check, so practice stays uncounted for the rest of that
            // state run as well.
            if ((current == MatchState.Starting || current == MatchState.Running) && !_matchCounted)
            {
                _matchCounted = true;

                // The driving range is practice, not a match. Starting is counted too, so a
                // missed Running does not lose the hole.
                if (InDrivingRange())
                {
                    Plugin.Log.LogDebug("Match start ignored: driving range.");
                    return;
                }

                Apply(view => view.Totals.HolesPlayed++);
                _holePlayed = true;

                Plugin.Log.LogInfo($"Match started (holes played this session: {Session.Totals.HolesPlayed}).");
            }
            else if (current == MatchState.Finished)
            {
                // Only a hole that was counted (not the driving range) adds to holes together.
                if (_holePlayed) CountTogether(hole: true);
                _matchCounted = false;
                _holePlayed = false;

                // A finished match persists right away, not at the next save tick.
                if (_dirty) Save();
            }
        }

        /// <summary>+1 hole or match together with every human opponent of the (just ended) lobby
        /// or match, counted by stable key. No-op in offline practice (no opponents).</summary>
        private void CountTogether(bool hole)
        {
            // After the first failure this stays off for the rest of the run.
            if (_togetherBroken) return;

            try
            {
                PlayerIdentity.GetLobbyPlayers(_togetherScratch);
                int together = 0;
                Apply(view =>
                {
                    // Apply runs this lambda once per view (Session, AllTime, and Match while in a
                    // course), so the count is reset each run and the logged number is that of the
                    // last view only, not a sum.
                    together = 0;
                    foreach (var entry in _togetherScratch)
                    {
                        var p = entry.player;
                        // The local player and entries without a key are skipped.
                        if (entry.local || string.IsNullOrEmpty(p.Key)) continue;
                        var o = view.GetOpponent(in p);
                        if (hole) o.HolesTogether++; else o.MatchesTogether++;
                        together++;
                    }
                });
                Plugin.Log.LogInfo($"{(hole ? "Hole" : "Course")} ended with {together} other player(s): {(hole ? "holes" : "matches")} together +1.");
            }
            catch (Exception ex)
            {
                _togetherBroken = true;
                Plugin.Log.LogWarning($"Holes/matches together counting disabled ({ex.GetType().Name}: {ex.Message}).");
            }
        }

        // ---- shared guards ----

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ClientConnected() => Mirror.NetworkClient.active;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool InDrivingRange() => DrivingRangeManager.HasInstance;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool CourseManagerPresent() => CourseManager.HasInstance;

        private static bool CanRecord(EventKind kind, out ulong local)
        {
            local = 0;

            if (InDrivingRange()) { Plugin.Log.LogDebug($"Ignored {kind}: driving range."); return false; }

            local = PlayerIdentity.LocalGuid;
            // Zero means the local player is not known yet; events are dropped until then.
            if (local == 0) { Plugin.Log.LogDebug($"Ignored {kind}: local player not known yet."); return false; }

            return true;
        }

        // The game can fire the same event twice within a couple of frames, so equal events
        // within a short window are collapsed into one.
        private readonly List<(EventKind Kind, string Key, float Time)> _recent = new List<(EventKind, string, float)>();
        private enum EventKind { Knockout, SelfKnockout, Elimination, SelfElimination }

        private bool IsDuplicate(EventKind kind, string eventKey, string desc)
        {
            float now = Time.realtimeSinceStartup;
            // Expired entries are purged on every call, so the list only holds events from the
            // last window.
            _recent.RemoveAll(e => now - e.Time >= DuplicateWindowSeconds);

            int idx = _recent.FindIndex(e => e.Kind == kind && e.Key == eventKey);
            if (idx < 0)
            {
                _recent.Add((kind, eventKey, now));
                return false;
            }

            // Refreshing the time makes the window slide: identical events at 0, 0.2 and 0.4 s
            // count once, because each repeat restarts the 0.25 s window.
            _recent[idx] = (kind, eventKey, now); // a burst collapses into one entry, not a train of suppressed repeats

            Plugin.Log.LogDebug($"Ignored duplicate (within {DuplicateWindowSeconds}s): {desc}.");
            return true;
        }

        private static bool AreTeammates(ulong a, ulong b) =>
            PlayerIdentity.TryGetPlayer(a, out var pa) &&
            PlayerIdentity.TryGetPlayer(b, out var pb) &&
            pa.IsTeammateOf(pb, false);

        /// <summary>
        /// The course state is updated before the change, so a kill arriving before the first Tick
        /// of a course still lands in Match.
        /// </summary>
        private void Apply(Action<StatsView> change)
        {
            // Recording is the cheapest frequent signal the match has: detection runs a beat
            // earlier than relying on ticking alone (kills happen during a course).
            UpdateCourseState();
            change(Session);
            change(AllTime);
            // Only counted into this match while a course is active.
            if (InMatch) change(Match);
            MarkDirty();
        }

        private void MarkDirty() { _dirty = true; Version++; }

        // ---- course (match) lifecycle ----

        /// <summary>Course start hook: this match's stats start fresh. It also fires on a direct
        /// course switch, without passing the lobby.</summary>
        public void OnCourseStarting()
        {
            ResetMatch("course starting", logIfEmpty: true);
            _startPending = true;
            _endedLatch = false;
            // The course becomes active only in UpdateCourseState once CourseManager exists.
            // _startPending tells it the reset was already done here.
            CourseActive = false;
            Version++;
        }

        /// <summary>EndCourse hook: the match is over; the next one (same course or another)
        /// starts with fresh totals.</summary>
        public void OnCourseEnding()
        {
            // The latch keeps a repeated end callback from adding a second finished match or a
            // second round of matches together.
            if (CourseActive && !_endedLatch)
            {
                Apply(view => view.Totals.MatchesFinished++);
                CountTogether(hole: false);
            }
            if (CourseActive)
                Plugin.Log.LogInfo($"Course ended (this match: {Match.Totals.KnockoutsDealt} KOs dealt / {Match.Totals.KnockoutsReceived} received).");
            CourseActive = false;
            _endedLatch = true;
            _startPending = false;
            Version++;
        }

        private void ResetMatch(string reason, bool logIfEmpty = true)
        {
            // Idempotent: start/end hooks firing close together must not log twice.
            bool had = Match.Opponents.Count > 0 || Match.Pairs.Count > 0 || Match.Totals.HolesPlayed > 0;
            Match = new StatsView();
            if (had || logIfEmpty) Plugin.Log.LogInfo($"Match stats reset ({reason}).");
        }

        /// <summary>Follows the connection and the course: leaving the lobby clears this match,
        /// going back to the driving range stops counting into it but keeps its numbers, and
        /// entering a course starts counting (fresh if the start hook was missed).</summary>
        public void UpdateCourseState()
        {
            if (_courseStateBroken) return;

            try
            {
                if (!ClientConnected())
                {
                    // Leaving the lobby clears every course flag, so a reconnect behaves like a
                    // new session of courses.
                    if (_wasConnected) { _wasConnected = false; CourseActive = false; _startPending = _endedLatch = false; ResetMatch("left the lobby", logIfEmpty: false); Version++; }
                    return;
                }
                _wasConnected = true;

                if (InDrivingRange())
                {
                    // Back in the driving range, the end latch is cleared so the next course can
                    // be detected.
                    _endedLatch = false;
                    if (CourseActive) { CourseActive = false; Plugin.Log.LogInfo("Back in the lobby; match stats kept until the next course starts."); Version++; }
                    return;
                }

                // Course started (backup for the course start hook): CourseManager exists only
                // during a course. Without a preceding start hook we joined one in progress, and
                // the new match gets fresh totals.
                if (CourseActive || _endedLatch || !CourseManagerPresent()) return;

                CourseActive = true;
                // No start hook came first, so this match's numbers from before are not carried
                // into the joined course.
                if (!_startPending) ResetMatch("joined a course in progress", logIfEmpty: true);
                _startPending = false;
                Plugin.Log.LogInfo("Course started: counting 'This match'.");
                Version++;
            }
            catch (Exception ex)
            {
                // e.g. a rename in an Assembly-CSharp update; disable instead of retrying every frame
                _courseStateBroken = true;
                Plugin.Log.LogWarning($"Course detection disabled ({ex.GetType().Name}: {ex.Message}); 'This match' only follows the course start/end hooks.");
            }
        }


        // ---- naming: merges and late identity ----

        private void OnKeyUpgraded(string oldKey, string newKey, string name)
        {
            // Tick polls and Prewarm also run at boot without a lobby, when every key is still a
            // fallback and has no stats anywhere: that is not a naming promotion worth saving for.
            if (!(Session.Merge(oldKey, newKey) | AllTime.Merge(oldKey, newKey) | Match.Merge(oldKey, newKey))) return;

            // GetOpponent can create an OpponentStats that was never stamped with a real name.
            // Merge moves those under newKey; restore LastKnownName so the tab and the saved file
            // don't keep showing "(unknown)" once the player is known.
            foreach (var view in new[] { Session, AllTime, Match })
            {
                if (view.Opponents.TryGetValue(newKey, out var kept)) kept.LastKnownName = name;
                if (view.Names.ContainsKey(newKey)) view.Names[newKey] = name;
            }

            Plugin.Log.LogInfo($"Merged stats for {name}: {oldKey} -> {newKey}");
            MarkDirty(); // saved with the next periodic write, like a new opponent
        }

        private void OnSteamIdLearned(string puid, string steamId)
        {
            // The mapping is saved with the stats, so it survives restarts.
            MarkDirty();

            // The player may have eos: rows recorded before the mapping existed: fold the eos
            // row into the steam: row by key, name from either side.
            var oldKey = "eos:" + puid;
            // Falls back to the Steam id as a name when neither view knows the old key.
            var name = Session.NameOf(oldKey) ?? AllTime.NameOf(oldKey) ?? steamId;
            OnKeyUpgraded(oldKey, "steam:" + steamId, name);
        }

        // ---- identity polling (waiting room) ----

        public void Tick()
        {
            UpdateCourseState();

            float now = Time.realtimeSinceStartup;
            // Identity is polled at most every IdentityPollSeconds (2 s), not every frame.
            if (now - _lastPollTime >= IdentityPollSeconds)
            {
                _lastPollTime = now;
                try
                {
                    if (GameManager.LocalPlayerInfo != null)
                    {
                        PlayerIdentity.Prewarm();
                        PlayerIdentity.Poll();
                    }
                }
                catch (Exception ex)
                {
                    // before a lobby exists, and during scene changes
                    Plugin.Log.LogDebug($"Identity poll failed: {ex.Message}");
                }
            }

            if (_cloud.PollReady(now)) ReconcileCloud();

            // Changes are batched: with one change per second, the file is written about every 5
            // s.
            if (_dirty && now - _lastSaveTime >= SaveIntervalSeconds) Save();

            // A pending cloud flush should not wait for the next change or for shutdown.
            if (_cloudPending != null) FlushCloud();
        }

        // ---- load / save ----

        public void Load()
        {
            try
            {
                // A failed move is only logged; loading still goes on from SavePath.
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                MoveOldStatsFile();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not move the stats from '{_oldSavePath}' to '{SavePath}': {ex.GetType().Name}: {ex.Message}");
            }

            try
            {
                // Recorded before any read, for ReconcileCloud to tell a deleted file from a new
                // PC.
                _localFileAtLoad = File.Exists(SavePath);
                if (!_localFileAtLoad) return; // nothing stored yet, not a corruption case

                string text = File.ReadAllText(SavePath);
                var persisted = ParseStats(text, out string error, out bool tooNew);

                if (persisted == null)
                {
                    if (tooNew)
                    {
                        _localTooNew = true;
                        Plugin.Log.LogWarning($"{error}; leaving it untouched, so this session's stats are not saved.");
                        return;
                    }
                    BackUpAndStartFresh(error ?? "stats file could not be read");
                    return;
                }

                AllTime = persisted;
                _localSavedUtc = persisted.LastSavedUtc.ToUniversalTime();
                _localTrimmed = persisted.Trimmed;
                Plugin.Log.LogInfo($"Loaded all-time stats: {AllTime.Opponents.Count} opponents, " +
                                   $"{AllTime.Totals.KnockoutsDealt} KOs dealt / {AllTime.Totals.KnockoutsReceived} received, " +
                                   $"{AllTime.Pairs.Count} lobby pairs.");
                // Cloud reconciliation happens in Tick, once the cloud reports ready.
            }
            catch (Exception ex)
            {
                BackUpAndStartFresh($"failed to load stats ({ex.GetType().Name}: {ex.Message})");
            }
            finally
            {
                // Use any eos:PUID -> steam:ID fold-ins recorded in the stats, this session or earlier.
                PlayerIdentity.AttachAliasMap(AllTime.SteamIdByPuid);
                Version++;
            }
        }

        /// <summary>Older versions kept [Storage] CloudSyncedHere in the .cfg itself, so that flag
        /// moves over to the marker file instead of the PC counting as new again.</summary>
        public static void MoveOldSyncedFlag(string cfgPath)
        {
            try
            {
                if (File.Exists(SyncedMarkerPath) || !File.Exists(cfgPath)) return;
                var lines = File.ReadAllLines(cfgPath);
                // Matches the exact trimmed line; other spacing, such as without spaces around =,
                // is not recognised.
                if (!lines.Any(l => l.Trim() == "CloudSyncedHere = true")) return;
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(SyncedMarkerPath, "");
                Plugin.Log.LogInfo($"[Storage] CloudSyncedHere = true in the .cfg: created '{SyncedMarkerPath}' (where it is kept now).");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Could not carry over [Storage] CloudSyncedHere: {ex.GetType().Name}: {ex.Message}"); }
        }

        private void MoveOldStatsFile()
        {
            if (!File.Exists(_oldSavePath)) return;

            // An existing new file is never overwritten by the old one.
            if (File.Exists(SavePath))
            {
                Plugin.Log.LogInfo($"Old stats file '{_oldSavePath}' left as it is: '{SavePath}' already exists and is used.");
                return;
            }

            File.Move(_oldSavePath, SavePath);
            int movedBackups = 0;
            foreach (var (path, _, _) in TimestampedBackups(_oldSavePath))
            {
                // The backup keeps its suffix after the old file name, so ".<stamp>.bak" moves
                // onto SavePath with the same stamp.
                string target = SavePath + Path.GetFileName(path).Substring(Path.GetFileName(_oldSavePath).Length);
                // A backup whose target already exists stays where it was.
                if (!File.Exists(target)) { File.Move(path, target); movedBackups++; }
            }

            Plugin.Log.LogInfo($"Moved the stats file{(movedBackups > 0 ? $" and {movedBackups} backups" : "")} from '{_oldSavePath}' to '{SavePath}'.");
        }

        /// <returns>null if the data could not be read or parsed; <paramref name="tooNew"/> tells a
        /// file written by a newer version of the plugin apart (an error, not corruption);
        /// <paramref name="error"/> holds the reason either way</returns>
        private static PersistedStats ParseStats(string text, out string error, out bool tooNew)
        {
            error = null;
            tooNew = false;
            JObject json;
            try
            {
                // Newtonsoft already rejects non-strict JSON (trailing commas etc.).
                json = JObject.Parse(text.TrimStart('\uFEFF'));
            }
            catch (JsonException ex)
            {
                error = $"stats file is not valid JSON ({ex.Message})";
                return null;
            }

            // A file without a schema number is an unknown or pre-release format: refuse it.
            int? schemaIn = json.Value<int?>(nameof(PersistedStats.SchemaVersion));
            if (schemaIn == null)
            {
                error = "stats file has no SchemaVersion (unknown or pre-release format)";
                return null;
            }
            int schema = schemaIn.Value;
            // Only schemas this plugin understands (v0/v1/v2/v3 migrate).
            if (schema > PersistedStats.CurrentSchemaVersion)
            {
                tooNew = true;
                error = $"stats file schema {schema} is newer than this plugin supports ({PersistedStats.CurrentSchemaVersion})";
                return null;
            }
            var persisted = json.ToObject<PersistedStats>();
            if (persisted == null) { error = "stats file deserialized to null"; return null; }

            persisted.Normalize();
            persisted.SteamIdByPuid ??= new Dictionary<string, string>();
            // Set after Normalize so the next save writes the current schema whatever was read.
            persisted.SchemaVersion = PersistedStats.CurrentSchemaVersion; // migrated to the current schema
            // Runs on every parse, so rows split by a mapping saved earlier are joined on load.
            FoldAliases(persisted); // a player split across eos:/steam: rows returns together
            return persisted;
        }

        /// <summary>Rows recorded under both keys (before and after the Steam identity became
        /// known) are one player.</summary>
        private static void FoldAliases(PersistedStats stats)
        {
            foreach (var kv in stats.SteamIdByPuid)
                stats.Merge("eos:" + kv.Key, "steam:" + kv.Value);
        }

        private void ReconcileCloud()
        {
            // Set first, so uploads are enabled after any outcome below, including an early return
            // or an exception.
            _cloudReconciled = true; // later saves upload to the cloud from now on
            try
            {
                string cloudText = _cloud.ReadText();
                // The result is used only if the cloud is still ready after the read.
                if (!_cloud.IsReady) return;

                if (cloudText == null)
                {
                    // Without a local file nothing is written now; the first change creates both
                    // copies.
                    if (File.Exists(SavePath))
                    {
                        // Existing local file, no cloud copy yet (new PC or first sync period).
                        Plugin.Log.LogInfo("Steam Cloud: no cloud copy yet; uploading the local stats as 'BonkBook.json.gz'.");
                        Save();
                    }
                    else
                    {
                        Plugin.Log.LogInfo("Steam Cloud: no stats locally or in the cloud yet; starting fresh (the first save creates both).");
                    }
                    return;
                }

                var cloud = ParseStats(cloudText, out string error, out bool tooNew);

                if (cloud == null)
                {
                    if (tooNew)
                    {
                        _cloud.Disable($"the cloud copy was written by a newer Bonk Book ({error}); leaving it untouched");
                        return; // never overwrite data this version cannot read
                    }

                    Plugin.Log.LogWarning($"Steam Cloud: the cloud copy is unusable ({error}); it will be replaced by the local stats.");
                    // Nothing to upload until a local file exists.
                    if (File.Exists(SavePath)) Save();
                    return;
                }

                // No stats file at load, but this PC has synced before: the file was deleted on
                // purpose, so the cloud copy is kept as a backup and replaced instead of downloaded.
                if (!_localFileAtLoad && File.Exists(SyncedMarkerPath))
                {
                    string keptBackup = WriteBackup(cloudText, "the Steam Cloud copy, before replacing it after the stats file was deleted");
                    Plugin.Log.LogInfo("Steam Cloud: the stats file was deleted on this PC after it had synced before, " +
                                       "so all-time stats start fresh and the cloud copy is replaced" +
                                       (keptBackup != null ? $" (the old cloud copy is kept as {keptBackup})." : "."));
                    Save();
                    return;
                }

                var cloudSaved = cloud.LastSavedUtc.ToUniversalTime();

                // A newer but trimmed cloud copy does not replace a complete local file; every
                // other newer cloud copy wins below.
                if (cloudSaved > _localSavedUtc && cloud.Trimmed && _localFileAtLoad && !_localTrimmed)
                {
                    // The cloud copy is newer but trimmed, while the local file is complete: keep
                    // the complete local data and upload it.
                    string keptBackup = WriteBackup(cloudText, "the trimmed Steam Cloud copy, before replacing it with the complete local stats");
                    Plugin.Log.LogWarning($"Steam Cloud: the cloud copy is newer (saved {cloudSaved:yyyy-MM-dd HH:mm:ss} UTC) but trimmed to fit the " +
                                         "cloud budget, so the complete local stats are kept and uploaded instead" +
                                         (keptBackup != null ? $" (the cloud copy is kept as {keptBackup})." : "."));
                    Save();
                }
                else if (cloudSaved > _localSavedUtc)
                {
                    // Last-writer-wins by file timestamp.
                    BackupLocal("before replacing it with the newer Steam Cloud copy", move: false); // recovery copy only
                    // This session's events are not in the cloud copy: re-apply them on top
                    // instead of dropping them.
                    bool hadSession = !Session.IsEmpty;
                    // This session's counts were also added to the old AllTime, so they are added
                    // onto the cloud copy to survive the swap.
                    if (hadSession) cloud.AddFrom(Session);
                    // The identity map only grows, but keep anything the local side knew
                    // that the imported file does not.
                    foreach (var kv in AllTime.SteamIdByPuid)
                        if (!cloud.SteamIdByPuid.ContainsKey(kv.Key)) cloud.SteamIdByPuid[kv.Key] = kv.Value;
                    FoldAliases(cloud); // rows split across both keys become one

                    AllTime = cloud;
                    PlayerIdentity.AttachAliasMap(AllTime.SteamIdByPuid);
                    Version++; // the view takes in the reconciled data on its next poll
                    Plugin.Log.LogInfo($"Steam Cloud: the cloud copy is newer (saved {cloudSaved:yyyy-MM-dd HH:mm:ss} UTC vs local " +
                                       $"{(_localSavedUtc == DateTime.MinValue ? "none" : _localSavedUtc.ToString("yyyy-MM-dd HH:mm:ss") + " UTC")}); " +
                                       $"using it: {AllTime.Opponents.Count} opponents, {AllTime.Totals.KnockoutsDealt} KOs dealt / " +
                                       $"{AllTime.Totals.KnockoutsReceived} received" + (hadSession ? ", plus this session's events." : "."));
                    // Only re-stamp and upload when this session added something; otherwise the
                    // cloud copy's own timestamp is kept as it is.
                    Save(upload: hadSession, stamp: hadSession);
                }
                else if (cloudSaved < _localSavedUtc)
                {
                    Plugin.Log.LogInfo($"Steam Cloud: the local stats are newer (saved {_localSavedUtc:yyyy-MM-dd HH:mm:ss} UTC vs cloud " +
                                       $"{cloudSaved:yyyy-MM-dd HH:mm:ss} UTC); uploading them.");
                    Save();
                }
                else
                {
                    Plugin.Log.LogInfo("Steam Cloud: the local and cloud copies match.");
                    // Unsaved changes from before the sync still get written.
                    if (_dirty) Save();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Steam Cloud: sync failed ({ex.GetType().Name}: {ex.Message}); carrying on with the local stats.");
            }
            finally
            {
                // MarkSyncedHere requires the cloud to still be ready, so a disabled cloud (e.g. a
                // copy too new to read) never creates the marker.
                MarkSyncedHere(); // every resolution above counts as having synced
            }
        }

        /// <summary>Marks this PC as having synced with the cloud (see SyncedMarkerPath).</summary>
        private void MarkSyncedHere()
        {
            try { if (_cloud.IsReady && !File.Exists(SyncedMarkerPath)) File.WriteAllText(SyncedMarkerPath, ""); }
            catch (Exception ex) { Plugin.Log.LogDebug($"Could not create '{SyncedMarkerPath}': {ex.Message}"); }
        }

        // Minimum time between cloud writes, unless forced at shutdown.
        private const float CloudThrottleSeconds = 5f;

        /// <summary>Uploads the pending cloud copy, if any and if allowed now (throttle or forced
        /// at shutdown). If the compressed copy is over the budget, a trimmed copy is uploaded
        /// instead; the local file stays complete.</summary>
        private void FlushCloud(bool force = false)
        {
            if (_cloudPending == null) return;

            float now = Time.realtimeSinceStartup;
            // At most one write per 5 s unless forced. _lastCloudWrite starts at -1000, so the
            // first flush is never throttled.
            if (!force && now - _lastCloudWrite < CloudThrottleSeconds) return;
            // Set before the write, so a failed attempt also waits out the throttle.
            _lastCloudWrite = now;
            var json = _cloudPending;
            // Cleared before the write: a copy that fails to upload is not retried until the next
            // save queues a new one.
            _cloudPending = null; // a newer save replaces it and re-sets it

            if (!_cloud.IsReady) return; // disabled since this copy was queued: nothing to write

            try
            {
                long budget = _cloud.Budget();
                byte[] gz = SteamCloud.Gzip(json);
                // The budget is compared with the compressed size, not the JSON length.
                if (gz.Length > budget)
                {
                    int fullSize = gz.Length;
                    // Drop the least useful rows until the copy fits.
                    gz = TrimForCloud(json, budget, out string trimmed);
                    if (gz == null)
                    {
                        _cloud.ReportNoRoom(budget, fullSize);
                        return;
                    }
                    // The trim warning is logged once per run, however often trimming happens.
                    if (!_trimLogged)
                    {
                        _trimLogged = true;
                        Plugin.Log.LogWarning($"Steam Cloud: the stats ({fullSize / 1024} KB compressed) are over the cloud budget ({budget / 1024} KB); " +
                                             $"syncing a trimmed copy without {trimmed}. The local file stays complete.");
                    }
                }
                _cloud.Write(gz, json.Length);
            }
            catch (Exception ex)
            {
                // Logged once per run so a repeating failure does not flood the log.
                if (_cloudFlushFailLogged) return;
                _cloudFlushFailLogged = true;
                Plugin.Log.LogWarning($"Steam Cloud: preparing the cloud copy failed ({ex.GetType().Name}: {ex.Message}); stats are still saved locally.");
            }
        }

        /// <summary>The stats JSON without the least useful entries, compressed to fit the budget.
        /// Lobby pairs go first (fewest knockouts and eliminations, then longest unseen), then
        /// opponents (fewest interactions, then fewest together, then longest unseen). null when
        /// even dropping every entry is over budget.</summary>
        private byte[] TrimForCloud(string json, long budget, out string summary)
        {
            summary = "";
            // Works on a copy parsed from the queued JSON, so trimming never touches the in-memory
            // AllTime or the local file.
            var stats = JsonConvert.DeserializeObject<PersistedStats>(json);
            if (stats == null) return null;
            stats.Normalize();
            // Lowest value first: fewest knockouts plus eliminations, then the oldest LastSeenUtc.
            var pairs = stats.Pairs
                .OrderBy(p => p.Knockouts + p.Eliminations)
                .ThenBy(p => p.LastSeenUtc)
                .ToList();
            var opponents = stats.Opponents
                .OrderBy(kv => kv.Value.TotalInteractions)
                .ThenBy(kv => kv.Value.HolesTogether + kv.Value.MatchesTogether)
                .ThenBy(kv => kv.Value.LastSeenUtc)
                .Select(kv => kv.Key)
                .ToList();

            // Drops pairs first and opponents only after every pair is gone. With 10 pairs and 20
            // opponents, a drop of 13 removes all 10 pairs and the first 3 opponents. Names keep
            // only keys still used by a kept pair.
            byte[] Build(int drop)
            {
                int pairDrop = Math.Min(drop, pairs.Count);
                var keptPairs = pairs.Skip(pairDrop).ToList();
                var droppedOpponents = new HashSet<string>(opponents.Take(drop - pairDrop));
                var pairKeys = new HashSet<string>();
                foreach (var p in keptPairs) { pairKeys.Add(p.Attacker); pairKeys.Add(p.Victim); }
                var trimmed = new PersistedStats
                {
                    SchemaVersion = stats.SchemaVersion,
                    CreatedUtc = stats.CreatedUtc,
                    LastSavedUtc = stats.LastSavedUtc,
                    Totals = stats.Totals,
                    SteamIdByPuid = stats.SteamIdByPuid,
                    Trimmed = true,
                    Opponents = stats.Opponents.Where(kv => !droppedOpponents.Contains(kv.Key))
                                               .ToDictionary(kv => kv.Key, kv => kv.Value),
                    Pairs = keptPairs,
                    Names = stats.Names.Where(kv => pairKeys.Contains(kv.Key))
                                       .ToDictionary(kv => kv.Key, kv => kv.Value),
                };
                return SteamCloud.Gzip(JsonConvert.SerializeObject(trimmed, Formatting.None));
            }

            // The search starts at 1, not 0: the untrimmed copy already failed the budget check in
            // FlushCloud.
            int total = pairs.Count + opponents.Count;
            byte[] best = null;
            int bestDrop = -1, lo = 1, hi = total;
            // Last time's drop count is tried first; otherwise a binary search finds the
            // smallest drop that fits.
            if (_lastTrimDrop > 0 && _lastTrimDrop <= total)
            {
                var near = Build(_lastTrimDrop);
                if (near.Length <= budget) { best = near; bestDrop = _lastTrimDrop; hi = _lastTrimDrop - 1; lo = hi + 1; }
                else lo = _lastTrimDrop + 1;
            }
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                var gz = Build(mid);
                // The binary search relies on a larger drop never producing a larger copy, so the
                // first fitting count it settles on is the smallest.
                if (gz.Length <= budget) { best = gz; bestDrop = mid; hi = mid - 1; }
                else lo = mid + 1;
            }
            if (best == null) return null;

            _lastTrimDrop = bestDrop;
            int pairsCut = Math.Min(bestDrop, pairs.Count);
            summary = $"{pairsCut} of {pairs.Count} lobby pairs"
                    + (bestDrop > pairsCut ? $" and {bestDrop - pairsCut} of {opponents.Count} opponents" : "")
                    + $" ({best.Length / 1024} KB)";
            return best;
        }

        private void BackUpAndStartFresh(string reason)
        {
            // AllTime is reset before the backup, so starting fresh happens even if the backup
            // fails.
            AllTime = new PersistedStats();
            PlayerIdentity.AttachAliasMap(AllTime.SteamIdByPuid);

            // Move the bad file aside, next to the other backups, so the next save cannot
            // overwrite it.
            string backup = BackupLocal(why: "unreadable file, starting fresh", move: true);
            Plugin.Log.LogWarning(backup != null
                ? $"{reason}. Moved it to '{backup}' and starting fresh."
                : $"{reason}. Could not back it up; starting fresh in memory, the file will be overwritten on the next save.");
        }

        /// <summary>Copies the current stats file next to itself with a timestamp, so the next
        /// save cannot overwrite whatever is there. Returns the path, or null if it failed.</summary>
        private string BackupLocal(string why, bool move = false)
        {
            if (!File.Exists(SavePath)) return null;

            // move takes the file out of SavePath; otherwise a copy is left and the original
            // stays.
            return Backup($"the stats file ({why})", path => { if (move) File.Move(SavePath, path); else File.Copy(SavePath, path); });
        }

        /// <summary>Writes an extra copy next to the stats file (the cloud version when it was
        /// about to be replaced), so nothing is lost unnoticed.</summary>
        private string WriteBackup(string json, string why) => Backup(why, path => File.WriteAllText(path, json));

        private string Backup(string what, Action<string> write)
        {
            try
            {
                // Local time in yyyyMMdd-HHmmss form, the shape the regex in TimestampedBackups
                // expects; it also sorts lexically in time order.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string backupPath = SavePath + "." + stamp + ".bak";
                // Several backups can be made within the same second (e.g. startup backup + cloud sync);
                // append a counter instead of overwriting.
                int n = 2;
                while (File.Exists(backupPath)) backupPath = $"{SavePath}.{stamp}-{n++}.bak";

                write(backupPath);

                Plugin.Log.LogInfo($"Backed up {what}: {backupPath}");
                // Pruned after every new backup, so at most BackupsKept remain right after a
                // successful prune.
                PruneBackups();
                return backupPath;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not back up {what}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Keeps only the newest BackupsKept backups.</summary>
        private void PruneBackups()
        {
            try
            {
                var backups = TimestampedBackups(SavePath);
                if (backups.Count <= BackupsKept) return;
                // Equal timestamps (two copies in one second) sort by the counter parsed from the
                // name, not by string comparison ("-10" < "-2").
                backups.Sort((a, b) =>
                {
                    // Newest first: stamps compare ordinally, then the higher counter first.
                    int c = string.CompareOrdinal(b.Stamp, a.Stamp);
                    return c != 0 ? c : b.Number.CompareTo(a.Number);
                });
                // Everything after the first BackupsKept entries is deleted; a file that cannot be
                // deleted is skipped.
                for (int i = BackupsKept; i < backups.Count; i++)
                    try { File.Delete(backups[i].Path); } catch (Exception ex) { Plugin.Log.LogDebug($"Could not delete old backup '{backups[i].Path}': {ex.Message}"); }
            }
            catch (Exception ex) { Plugin.Log.LogDebug($"Could not prune old stats backups: {ex.Message}"); }
        }

        /// <summary>Every timestamped backup next to the given stats file, with the stamp and
        /// counter pulled from its name.</summary>
        private static List<(string Path, string Stamp, int Number)> TimestampedBackups(string statsPath)
        {
            var result = new List<(string, string, int)>();
            string dir = Path.GetDirectoryName(statsPath);
            string name = Path.GetFileName(statsPath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return result;

            // The glob can match other names ending in .bak; the anchored regex keeps only
            // stamp-shaped backups of this file.
            var stampRe = new Regex("^" + Regex.Escape(name) + @"\.(\d{8}-\d{6})(?:-(\d+))?\.bak$");
            foreach (var path in Directory.GetFiles(dir, name + ".*.bak"))
            {
                var m = stampRe.Match(Path.GetFileName(path));
                if (m.Success) result.Add((path, m.Groups[1].Value, m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1));
            }
            return result;
        }

        public void Save() => Save(upload: true, stamp: true);

        private void Save(bool upload, bool stamp)
        {
            if (_localTooNew) return; // never overwrite data this version cannot read
            // Both are set before the attempt; a failure sets _dirty again, so Tick retries after
            // another SaveIntervalSeconds.
            _lastSaveTime = Time.realtimeSinceStartup;
            _dirty = false;

            try
            {
                // Not done when adopting a newer cloud copy: it already carries its own
                // timestamp, and restamping with the local clock (which can disagree with the
                // cloud clock) would overwrite it.
                if (stamp || AllTime.LastSavedUtc == default(DateTime)) AllTime.LastSavedUtc = DateTime.UtcNow;

                // Formatted: it's a text file the player may want to read or hand-edit; readability
                // is worth far more than the few bytes it costs.
                var json = JsonConvert.SerializeObject(AllTime, Formatting.Indented);
                // Written to a temp file first, so an interrupted write leaves the previous stats
                // file intact.
                var temp = SavePath + ".tmp";
                File.WriteAllText(temp, json);

                if (File.Exists(SavePath))
                {
                    // File.Replace swaps the files in one step; where it is unsupported or fails,
                    // copy-and-delete is used instead.
                    try { File.Replace(temp, SavePath, null); }
                    catch (Exception ex) when (ex is PlatformNotSupportedException || ex is IOException || ex is UnauthorizedAccessException)
                    { File.Copy(temp, SavePath, true); File.Delete(temp); }
                }
                else File.Move(temp, SavePath);

                // Uploaded only after the local file write succeeds, from the same in-memory AllTime,
                // so the cloud never gets ahead of the local file.
                if (upload && _cloudReconciled && _cloud.IsReady)
                {
                    _cloudPending = JsonConvert.SerializeObject(AllTime, Formatting.None);
                    FlushCloud();
                }
            }
            catch (Exception ex)
            {
                _dirty = true;
                Plugin.Log.LogError($"Failed to save stats: {ex}");
            }
        }

        public void SaveIfDirty()
        {
            if (_dirty) Save();
            // Forced: bypasses the throttle so a pending copy is not lost at shutdown.
            FlushCloud(force: true); // shutdown: nothing left to write between saves
        }
    }
}
