using System;
using HarmonyLib;

namespace BonkBook.Patches;

/// <summary>The game's knockout message: the attacker knocked the victim out.</summary>
[HarmonyPatch(typeof(GameMessages), nameof(GameMessages.ShowKnockoutMessage))]
internal static class KnockoutMessagePatch
{
    private static void Postfix(PlayerId attacker, PlayerId victim)
    {
        try { Plugin.Tracker.OnKnockout(attacker.Guid, victim.Guid); }
        catch (Exception e) { Plugin.Log.LogError($"Knockout hook failed: {e}"); }
    }
}

/// <summary>The game's message for a player who knocked themselves out.</summary>
[HarmonyPatch(typeof(GameMessages), nameof(GameMessages.ShowSelfKnockoutMessage))]
internal static class SelfKnockoutMessagePatch
{
    private static void Postfix(PlayerId player)
    {
        try { Plugin.Tracker.OnSelfKnockout(player.Guid); }
        catch (Exception e) { Plugin.Log.LogError($"SelfKnockout hook failed: {e}"); }
    }
}

/// <summary>The game's elimination message: the attacker eliminated the victim.</summary>
[HarmonyPatch(typeof(GameMessages), nameof(GameMessages.ShowEliminationMessage))]
internal static class EliminationMessagePatch
{
    private static void Postfix(PlayerId attacker, PlayerId victim)
    {
        try { Plugin.Tracker.OnElimination(attacker.Guid, victim.Guid); }
        catch (Exception e) { Plugin.Log.LogError($"Elimination hook failed: {e}"); }
    }
}

/// <summary>The game's message for a player who eliminated themselves.</summary>
[HarmonyPatch(typeof(GameMessages), nameof(GameMessages.ShowSelfEliminationMessage))]
internal static class SelfEliminationMessagePatch
{
    private static void Postfix(PlayerId player)
    {
        try { Plugin.Tracker.OnSelfElimination(player.Guid); }
        catch (Exception e) { Plugin.Log.LogError($"SelfElimination hook failed: {e}"); }
    }
}
