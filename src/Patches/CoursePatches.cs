using System;
using HarmonyLib;

namespace BonkBook.Patches;

/// <summary>A course starts: this match's stats start fresh.</summary>
[HarmonyPatch(typeof(CourseManager), nameof(CourseManager.StartCourse))]
internal static class CourseStartPatch
{
    private static void Postfix()
    {
        try { Plugin.Tracker.OnCourseStarting(); }
        catch (Exception e) { Plugin.Log.LogError($"CourseStart hook failed: {e}"); }
    }
}

/// <summary>The EndCourse hook: the match is over.</summary>
[HarmonyPatch(typeof(CourseManager), nameof(CourseManager.EndCourse))]
internal static class CourseEndPatch
{
    private static void Prefix()
    {
        try { Plugin.Tracker.OnCourseEnding(); }
        catch (Exception e) { Plugin.Log.LogError($"CourseEnd hook failed: {e}"); }
    }
}
