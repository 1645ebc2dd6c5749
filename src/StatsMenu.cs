using System;
using UnityEngine;
using UnityEngine.UI;
using BonkBook.Ui;
using static BonkBook.Ui.UiKit;
using BepInEx.Configuration;

namespace BonkBook;

/// <summary>
/// The stats menu's open/close lifecycle and input policy behind the native
/// <see cref="BonkBook.Ui.NativeStatsMenu"/>.
/// </summary>
internal sealed class StatsMenu
{
    internal static StatsMenu? Instance { get; private set; }

    private readonly Transform _host;
    private readonly ConfigEntry<bool> _gridShading;
    private readonly ConfigEntry<CellMode> _cellMode;
    private NativeStatsMenu? _native;
    private bool _broken;
    private float _peekStart;

    public StatsMenu(Transform host, ConfigEntry<bool> gridShading, ConfigEntry<CellMode> cellMode)
    {
        _host = host;
        _gridShading = gridShading;
        _cellMode = cellMode;
        // ConsumeEscape acts on the most recently constructed instance.
        Instance = this;
    }

    public bool Visible => _native != null && _native.Visible;
    public bool Peeking { get; private set; }
    public float PeekSeconds => Time.unscaledTime - _peekStart;
    /// <summary>Shown and not merely peeked at.</summary>
    public bool Interactive => Visible && !Peeking;

    /// <summary>
    /// Open the menu. Defaults are applied on every open: Lobby with this match's numbers while a
    /// match is underway, otherwise This Session (choices the user made stick).
    /// </summary>
    public void Open(bool peek = false)
    {
        // After a failure the menu stays off for the rest of the session. Opening a menu that is
        // already visible changes nothing.
        if (_broken || Visible) return;
        Peeking = peek;
        _peekStart = Time.unscaledTime;
        try
        {
            StatsModel.OnOpen();
            // The native menu is built on first open and reused. MarkBroken clears it, and _broken
            // stops it being rebuilt.
            _native ??= new NativeStatsMenu(_host, _gridShading, _cellMode);
            // A peek opens without taking input; EndPeek turns input on later.
            _native.Open(!peek);
        }
        catch (Exception e) { MarkBroken("could not be built", e); }
    }

    /// <summary>The hold let go after a peek: the menu becomes interactive.</summary>
    public void EndPeek()
    {
        Peeking = false;
        try { _native?.SetInteractive(true); }
        catch (Exception e) { MarkBroken("failed to open", e); }
    }

    /// <summary>Switch between Lobby and Rivals.</summary>
    public void NextTab()
    {
        try { _native?.SelectTab(StatsModel.Tab == StatsModel.TabLobby ? StatsModel.TabRivals : StatsModel.TabLobby); }
        catch (Exception e) { MarkBroken("failed to switch tabs", e); }
    }

    /// <summary>
    /// Esc/B closes only the stats menu. Consumed once per Esc press: later checks in the same
    /// frame still report it as consumed.
    /// </summary>
    private int _escapeFrame = -1;
    public static bool ConsumeEscape()
    {
        var m = Instance;
        if (m == null) return false;
        // The menu is already closed at this point, so without this check a second check in the
        // same frame would pass the Esc on to the game.
        if (m._escapeFrame == Time.frameCount) return true; // continuation of this press
        if (!m.Visible) return false;
        m._escapeFrame = Time.frameCount;
        m.Close();
        return true;
    }

    public void Close()
    {
        Peeking = false;
        try { _native?.Close(); }
        catch (Exception e) { MarkBroken("failed to close", e); }
    }

    public void Tick()
    {
        if (_native == null) return;
        try { _native.Tick(); }
        catch (Exception e) { MarkBroken("update failed", e); }
    }

    /// <summary>Late: after the game's own input systems, which can consume the scroll/click first.</summary>
    public void LateTick()
    {
        if (_native == null) return;
        try { _native.LateTick(); }
        catch (Exception e) { MarkBroken("input handling failed", e); }
    }

    /// <summary>Last resort: a broken stats menu must not take BonkBook down with it.</summary>
    private void MarkBroken(string what, Exception e)
    {
        if (_broken) return;
        // This is set first, so a failure inside Destroy cannot re-enter here. Only the first
        // failure is logged.
        _broken = true;
        Plugin.Log.LogError($"Stats menu {what}; the menu is off for this session (stats are still recorded). {e}");
        try { _native?.Destroy(); }
        catch (Exception) { }
        _native = null;
    }

}
