using System;
using HarmonyLib;

namespace BonkBook.Patches;

/// <summary>After the game fills a scoreboard row, our two cells are filled for the same player.</summary>
[HarmonyPatch(typeof(ScoreboardEntry), nameof(ScoreboardEntry.Populate))]
internal static class ScoreboardEntryPatch
{
    private static void Postfix(ScoreboardEntry __instance, PlayerInfo player)
    {
        try { ScoreboardColumns.OnPopulate(__instance, player != null && player.PlayerId != null ? player.PlayerId.Guid : 0UL); }
        catch (Exception e) { Plugin.Log.LogError($"Scoreboard hook failed: {e}"); }
    }
}

/// <summary>While the stats window is open, Tab switches its tabs, so the scoreboard stays shut.</summary>
[HarmonyPatch(typeof(Scoreboard), nameof(Scoreboard.Show))]
internal static class ScoreboardShowPatch
{
    private static bool Prefix()
    {
        try { return StatsMenu.Instance == null || !StatsMenu.Instance.Visible; }
        catch (Exception e) { Plugin.Log.LogError($"TabScoreboard hook failed: {e}"); return true; }
    }
}
