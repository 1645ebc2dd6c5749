using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BonkBook;

internal static class InputGuard
{
    // Set once the game-side check has thrown; from then on only the EventSystem/IMGUI checks run.
    private static bool _gameFlagsBroken;

    /// <summary>
    /// Returns why keystrokes should count as text input, or null when hotkeys may act.
    /// </summary>
    public static string TypingReason()
    {
        // IMGUI text fields hold keyboard focus through `GUIUtility`, not the EventSystem. Checked
        // first so the game-side check below is skipped entirely while editing a field.
        if (GUIUtility.keyboardControl != 0)
            return "IMGUI keyboard focus";

        if (!_gameFlagsBroken)
        {
            try
            {
                var gameReason = GameTypingReason();
                if (gameReason != null)
                    return gameReason;
            }
            catch (System.Exception ex)
            {
                // Latched so a throwing game check is skipped on every later call and the warning
                // is logged only once.
                _gameFlagsBroken = true;
                Plugin.Log.LogWarning(
                    $"Game typing-state check disabled ({ex.GetType().Name}: {ex.Message}); only the EventSystem/IMGUI checks remain.");
            }
        }

        var eventSystem = EventSystem.current;
        var selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        if (selected == null)
            return null;

        // A selected field only counts when active, enabled and interactable; otherwise hotkeys
        // stay live.
        if ((selected.TryGetComponent(out TMP_InputField tmp) && tmp.isActiveAndEnabled && tmp.interactable) ||
            (selected.TryGetComponent(out InputField legacy) && legacy.isActiveAndEnabled && legacy.interactable))
            return $"text field '{selected.name}' selected";

        return null;
    }

    // Noinline keeps it as its own frame, so the try in TypingReason can catch a failure in it.
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string GameTypingReason()
    {
        if (TextChatUi.IsOpen)
            return "text chat open";

        // The mode is a bit mask, so the chat or dev bit counts even when other mode bits are set
        // too.
        var mode = InputManager.CurrentModeMask;
        if ((mode & InputMode.Chat) != 0)
            return "text chat input mode";
        if ((mode & InputMode.Dev) != 0 || DevConsoleGui.Active)
            return "dev console open";
        foreach (var rebind in Object.FindObjectsByType<ControlsRebind>(FindObjectsSortMode.None))
        {
            if (rebind != null && rebind.rebindOperation != null)
                return "rebinding a control";
        }
        return null;
    }
}
