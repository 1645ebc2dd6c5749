using System;
using HarmonyLib;

namespace BonkBook.Patches;

/// <summary>Esc while the stats window is open closes only the window; the game does not pause.</summary>
[HarmonyPatch(typeof(PauseMenu), nameof(PauseMenu.Pause))]
internal static class PauseMenuPausePatch
{
    private static bool Prefix() => EscapeHooks.RunOriginal("EscPause");
}

/// <summary>Esc while the stats window is open closes only the window; the menu does not go back.</summary>
[HarmonyPatch(typeof(MatchSetupMenu), nameof(MatchSetupMenu.Exit))]
internal static class MenuExitPatch
{
    private static bool Prefix() => EscapeHooks.RunOriginal("EscMenuBack");
}

internal static class EscapeHooks
{
    /// <summary>False (skip the game's method) when the Esc press belongs to the stats window.</summary>
    internal static bool RunOriginal(string hook)
    {
        try { return !StatsMenu.ConsumeEscape(); }
        catch (Exception e) { Plugin.Log.LogError($"{hook} hook failed: {e}"); return true; }
    }
}
