/*
 * Boots the mod. Awake reads the settings, builds and loads the knockout tracker, applies the game
 * hooks through Harmony, subscribes to the course manager's match-state event and then creates the
 * Runner that drives the per-frame work. The static Log and Tracker set here are read by the rest
 * of the mod, so Awake assigns them before anything that uses them. Shutdown reverses the event
 * subscription and the patches. It runs from the Runner's destruction, not from this component's,
 * so tracking continues if this component is destroyed first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BonkBook.Patches;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace BonkBook
{
    /// <summary>
    /// The same id string names the Harmony instance in Awake, so UnpatchSelf in Shutdown removes
    /// exactly the patches made under it.
    /// </summary>
    [BepInPlugin("com.milarex.sbg.bonkbook", "Bonk Book", "0.8.6")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Null until Awake creates it.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// True only if the subscription in Awake succeeded, so Shutdown never tries to unsubscribe
        /// a handler that was never added.
        /// </summary>
        private static bool _subscribedMatchState;
        /// <summary>
        /// Makes Shutdown run at most once.
        /// </summary>
        private static bool _shutDown;

        private static ConfigEntry<Key> _toggleKey;

        /// <summary>
        /// Each patch class is paired with the short name used in the hook summary log;
        /// ApplyPatches applies them in this order.
        /// </summary>
        private static readonly (Type type, string name)[] Hooks =
        {
            (typeof(KnockoutMessagePatch), "Knockout"),
            (typeof(SelfKnockoutMessagePatch), "SelfKnockout"),
            (typeof(EliminationMessagePatch), "Elimination"),
            (typeof(SelfEliminationMessagePatch), "SelfElimination"),
            (typeof(ScoreboardEntryPatch), "Scoreboard"),
            (typeof(CourseStartPatch), "CourseStart"),
            (typeof(CourseEndPatch), "CourseEnd"),
            (typeof(PauseMenuPausePatch), "EscPause"),
            (typeof(MenuExitPatch), "EscMenuBack"),
            (typeof(ScoreboardShowPatch), "TabScoreboard"),
        };

        internal static ManualLogSource Log { get; private set; }
        internal static KnockoutTracker Tracker { get; private set; }

        /// <summary>
        /// Only valid after Awake has bound the entry.
        /// </summary>
        internal static string ToggleKeyName => _toggleKey.Value.ToString();

        private void Awake()
        {
            Log = Logger;
            _toggleKey = Config.Bind("General", "ToggleKey", Key.K,
                "Key for the stats window (UnityEngine.InputSystem.Key name, e.g. K, F8, F9): tap to open/close it, hold to peek (shown while held, you can keep playing). None disables it. Ignored while you are typing (chat, dev console, any focused text field).");
            ConfigEntry<bool> sbEnabled = Config.Bind("Scoreboard", "Enabled", true,
                "Add two columns to the game's Tab scoreboard: 'Taken' (how often each player was knocked out this match) and 'vs You' (you KO'd them / they KO'd you). Applied at startup.");
            ConfigEntry<ScoreboardRange> sbRange = Config.Bind("Scoreboard", "Range", ScoreboardRange.Match,
                "Which stats the scoreboard's 'vs You' column shows: Match (the current course), Session or AllTime. The 'Taken' column always shows this match, like the game's own knockouts column.");
            ConfigEntry<bool> gridShading = Config.Bind("Window", "GridShading", true,
                "Lobby grid: shade cells by value (heatmap). Also switchable in the menu.");
            ConfigEntry<CellMode> cellMode = Config.Bind("Window", "CellMode", CellMode.Knockouts,
                "Lobby grid: what each cell shows: Knockouts, Eliminations or Both (KOs / Elims). Also switchable in the menu.");
            ConfigEntry<bool> steamCloud = Config.Bind("Storage", "SteamCloud", true,
                "Also keep the stats in Steam Cloud (gzip-compressed as BonkBook.json.gz, at most 256 KB and always leaving 256 KB free for the game's own saves; next to the game's own cloud saves), so they follow you to other PCs. On start the newer of the local and cloud copies is used.");

            ScoreboardColumns.Configure(sbEnabled.Value, sbRange.Value);
            // Only Range is re-applied live; a changed Enabled value waits for the next start,
            // because ApplyPatches applies or skips the scoreboard patch once.
            sbRange.SettingChanged += (_, __) => ScoreboardColumns.Configure(sbEnabled.Value, sbRange.Value);

            KnockoutTracker.MoveOldSyncedFlag(Config.ConfigFilePath);
            string savePath = KnockoutTracker.DefaultSavePath;
            // The tracker is created and loaded before any hook is applied or the match-state
            // event is hooked, so their handlers find Plugin.Tracker already set.
            Tracker = new KnockoutTracker(savePath, KnockoutTracker.OldSavePath, new SteamCloud(steamCloud.Value, "[Storage] SteamCloud = false"));
            Tracker.Load();

            _harmony = new Harmony("com.milarex.sbg.bonkbook");
            ApplyPatches(_harmony, sbEnabled.Value);
            // If the event cannot be hooked, the flag stays false and the rest of the mod still
            // loads, only without counting holes.
            try
            {
                SubscribeMatchState();
                _subscribedMatchState = true;
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not hook CourseManager.MatchStateChanged; holes played will not be counted: " + e.Message);
            }

            // Set before the Runner and its menu exist, so the menu's first draw uses the
            // configured mode.
            StatsModel.Cells = cellMode.Value;
            Runner.Create(_toggleKey, gridShading, cellMode);
            Log.LogInfo("Bonk Book 0.8.6 loaded. Stats file: " + savePath + ". Toggle window with " + ToggleKeyName + ".");
        }

        // Each hook is applied on its own, so one that fails to patch leaves the others working.
        private static void ApplyPatches(Harmony harmony, bool scoreboard)
        {
            List<string> active = new List<string>();
            List<string> inactive = new List<string>();
            foreach ((Type type, string name) in Hooks)
            {
                // With the scoreboard disabled its hook is skipped entirely and appears in neither
                // list of the summary.
                if (type == typeof(ScoreboardEntryPatch) && !scoreboard) continue;
                try
                {
                    // Patch returns the methods it patched; a null or empty result means the class
                    // patched nothing, which is counted as inactive without an error log.
                    List<MethodInfo> patched = harmony.CreateClassProcessor(type).Patch();
                    if (patched != null && patched.Count > 0) active.Add(name);
                    else inactive.Add(name);
                }
                catch (Exception e)
                {
                    inactive.Add(name);
                    Log.LogError($"Failed to apply {name} hook: {e}");
                }
            }
            Log.LogInfo("Hooks active: " + (active.Count > 0 ? string.Join(", ", active) : "none")
                + (inactive.Count > 0 ? "; inactive: " + string.Join(", ", inactive) : ""));
        }

        /// <summary>
        /// Kept out of line so that failing to bind the game's event throws when this method is
        /// compiled and called, inside the try in Awake, rather than while Awake itself is
        /// compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubscribeMatchState()
        {
            CourseManager.MatchStateChanged += OnMatchStateChanged;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UnsubscribeMatchState()
        {
            CourseManager.MatchStateChanged -= OnMatchStateChanged;
        }

        /// <summary>
        /// A tracker exception is logged here instead of propagating into the game code that raises
        /// the event.
        /// </summary>
        private static void OnMatchStateChanged(MatchState previous, MatchState current)
        {
            try
            {
                Tracker.OnMatchStateChanged(previous, current);
            }
            catch (Exception e)
            {
                Log.LogError($"MatchStateChanged handler failed: {e}");
            }
        }

        /// <summary>
        /// Called from the Runner's OnDestroy; unsubscribe errors are ignored so the patches are
        /// still removed.
        /// </summary>
        internal static void Shutdown()
        {
            if (_shutDown) return;
            _shutDown = true;
            if (_subscribedMatchState)
            {
                try
                {
                    UnsubscribeMatchState();
                }
                catch (Exception)
                {
                }
            }
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Saves pending stats but deliberately does not call Shutdown, so patches and the Runner
        /// stay active.
        /// </summary>
        private void OnDestroy()
        {
            Tracker?.SaveIfDirty();
            Log?.LogDebug("BepInEx plugin component destroyed; the Bonk Book runner keeps running.");
        }
    }
}
