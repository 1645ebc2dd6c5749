using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Steamworks;
using UnityEngine.UI;
using UnityEngine;
using BonkBook.Ui;
using static BonkBook.Ui.UiKit;

namespace BonkBook;

/// <summary>
/// A player's Steam avatar, fetched on demand through the game's icon manager and cached by
/// SteamId. Keys that are not Steam keys, or Steam not being initialised, give no icon.
/// </summary>
internal static class SteamAvatars
{
    private static readonly Dictionary<ulong, Sprite> BySteamId = new();
    private static bool _broken;   // the manager's shape changed in some future game version: stop asking

    public static Sprite? For(string key)
    {
        if (_broken) return null;
        if (!PlayerIdentity.SteamIdOf(key, out var steamId)) return null;   // non-Steam key: no Steam icon to have
        // Only real sprites are cached. A null result is requested again on a later call, for
        // example once Steam is up.
        if (BySteamId.TryGetValue(steamId, out var sprite) && sprite != null) return sprite;
        try
        {
            sprite = Load(steamId);
            if (sprite != null) BySteamId[steamId] = sprite;
        }
        catch (Exception e)
        {
            // A game update changed the API: say so once and stand down rather than logging the
            // same miss every rebuild.
            _broken = true;
            // _broken is set before this, so the message appears once and later calls return
            // without touching the manager.
            Plugin.Log.LogDebug($"Steam avatars unavailable: {e.Message}");
        }
        return sprite;
    }

    /// <summary>
    /// Touches the game's icon manager, so it must never be inlined into the caller: a game update
    /// that changes this API turns into the soft-fail above.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Sprite? Load(ulong steamId)
    {
        // Returns null without allocating an icon while Steam or the manager is not there.
        if (!SteamClient.IsValid || !SingletonBehaviour<PlayerIconManager>.HasInstance)
            return null;
        var icons = SingletonBehaviour<PlayerIconManager>.Instance;
        var sprite = icons.AllocateIcon(PlayerIconManager.IconSize.sixtyfour);
        icons.GetPlatformPlayerIcon(steamId, PlayerIconManager.IconSize.sixtyfour, sprite);
        return sprite;
    }
}
