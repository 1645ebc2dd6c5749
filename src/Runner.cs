/*
 * Update runs one fixed sequence each frame: toggle, Tab and Escape keys, the peek check, the menu
 * tick, game input blocking, the cursor, then the tracker and scoreboard ticks, with LateUpdate
 * giving the menu a second pass. Input blocking and cursor unlocking follow one pattern: switch
 * the game setting on only while the menu is interactive and only if it was off, remember having
 * done so, and undo only that. Each of the two turns itself off for the session after its first
 * exception. Destruction releases input, saves and shuts the plugin down.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace BonkBook
{
    // Lives on its own hidden, persistent object: drives the stats window, the toggle/peek key, game input and cursor
    // handling, and the tracker's per-frame work.
    internal sealed class Runner : MonoBehaviour
    {
        // A toggle-key press shorter than this is a tap (the window stays open); a longer one was a peek.
        private const float TapSeconds = 0.25f;

        private ConfigEntry<Key> _toggleKey;
        private StatsMenu _menu;
        /// <summary>
        /// True only while the cursor unlock was set by this component, so it never clears an
        /// unlock the game set.
        /// </summary>
        private bool _cursorForcedByUs;
        private bool _cursorHandlingBroken;
        /// <summary>
        /// Same ownership rule for the Paused input mode.
        /// </summary>
        private bool _inputBlockedByUs;
        private bool _inputBlockingBroken;

        /// <summary>
        /// The object is hidden, not saved with scenes and kept across scene loads; the fields are
        /// set right after AddComponent, before the first Update runs on the next frame.
        /// </summary>
        internal static void Create(ConfigEntry<Key> toggleKey, ConfigEntry<bool> gridShading, ConfigEntry<CellMode> cellMode)
        {
            GameObject go = new GameObject("BonkBook.Runner") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            Runner runner = go.AddComponent<Runner>();
            runner._toggleKey = toggleKey;
            runner._menu = new StatsMenu(go.transform, gridShading, cellMode);
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // A null control, from no keyboard, Key.None or a key the keyboard lacks, disables
            // toggle and peek while Tab and Escape still work.
            KeyControl toggle = keyboard != null ? Control(keyboard, _toggleKey.Value) : null;
            if (keyboard != null)
            {
                if (toggle != null && toggle.wasPressedThisFrame)
                {
                    string typing = InputGuard.TypingReason();
                    if (typing != null) Plugin.Log.LogDebug($"Toggle key {_toggleKey.Value} ignored: {typing}.");
                    else if (_menu.Visible) _menu.Close();
                    else _menu.Open(true);
                }
                if (_menu.Visible && keyboard.tabKey.wasPressedThisFrame && InputGuard.TypingReason() == null)
                    _menu.NextTab();
                if (_menu.Visible && keyboard.escapeKey.wasPressedThisFrame)
                    StatsMenu.ConsumeEscape();
            }
            // Read every frame; with no usable key it is false, so any running peek ends at once.
            bool held = toggle != null && toggle.isPressed;
            UpdatePeek(held);
            _menu.Tick();
            // Input blocking and the cursor run after the menu tick so they follow this frame's
            // Interactive state.
            UpdateInputBlock();
            UpdateCursor();
            Plugin.Tracker.Tick();
            ScoreboardColumns.Tick(Plugin.Tracker.Version);
        }

        /// <summary>
        /// keyboard[key] throws ArgumentException for a key this keyboard does not have; that case
        /// returns null like Key.None.
        /// </summary>
        private static KeyControl Control(Keyboard keyboard, Key key)
        {
            if (key == Key.None) return null;
            try
            {
                return keyboard[key];
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Acts only on the frame a peek's key is released: released after 0.1 s it was a tap, so
        /// the peek ends and the window stays open; released after 0.6 s it was a peek, so the
        /// window closes.
        /// </summary>
        private void UpdatePeek(bool held)
        {
            if (!_menu.Peeking || held) return;
            if (_menu.PeekSeconds < TapSeconds)
            {
                _menu.EndPeek();
                return;
            }
            _menu.Close();
        }

        private void UpdateCursor()
        {
            try
            {
                if (_cursorHandlingBroken) return;
                if (_menu.Interactive)
                {
                    if (!CursorManager.isCursorForceUnlocked)
                    {
                        CursorManager.SetCursorForceUnlocked(true);
                        _cursorForcedByUs = true;
                    }
                }
                else if (_cursorForcedByUs)
                {
                    _cursorForcedByUs = false;
                    // The unlock is left on while a full-screen message is showing, since that
                    // screen also needs the cursor.
                    if (!FullScreenMessage.IsDisplayingAnyMessage) CursorManager.SetCursorForceUnlocked(false);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Cursor handling disabled: " + e.Message);
                _cursorHandlingBroken = true;
                // The ownership flag is cleared so nothing later tries to undo a state this
                // component no longer tracks.
                _cursorForcedByUs = false;
            }
        }

        private void UpdateInputBlock()
        {
            if (_inputBlockingBroken) return;
            try
            {
                if (_menu.Interactive)
                {
                    // If Paused is already on, for example from the pause menu, it is left unowned
                    // and therefore not disabled when the window closes.
                    if (!InputModeHas(InputMode.Paused))
                    {
                        InputManager.EnableMode(InputMode.Paused);
                        _inputBlockedByUs = true;
                    }
                }
                else if (_inputBlockedByUs)
                {
                    ReleaseInputBlock();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Game input blocking disabled: " + e.Message);
                _inputBlockingBroken = true;
                try
                {
                    // Best effort: a second failure here is swallowed so the game is not left
                    // blocked by a repeated exception.
                    ReleaseInputBlock();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Kept out of line so that failing to bind the game's input members throws inside the
        /// caller's try instead of while the caller is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool InputModeHas(InputMode mode)
        {
            return (InputManager.CurrentModeMask & mode) != 0;
        }

        // The pause menu uses the same mode, so it is left on while the game is paused.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReleaseInputBlock()
        {
            // Clearing the flag first makes the release happen once, even if DisableMode then
            // throws.
            if (!_inputBlockedByUs) return;
            _inputBlockedByUs = false;
            if (!PauseMenu.IsPaused) InputManager.DisableMode(InputMode.Paused);
        }

        private void LateUpdate()
        {
            _menu.LateTick();
        }

        private void OnApplicationQuit()
        {
            // Saves on quit in case OnDestroy does not get to run.
            Plugin.Tracker.SaveIfDirty();
        }

        private void OnDestroy()
        {
            try
            {
                // Input is released before saving and shutdown, so a failed save cannot leave the
                // game's input blocked.
                ReleaseInputBlock();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not restore game input: " + e.Message);
            }
            Plugin.Tracker.SaveIfDirty();
            Plugin.Shutdown();
        }
    }
}
