// Stand-in for the golf game's own classes (its Assembly-CSharp): the lobby's players, the course
// and match state, the messages for knockouts and eliminations, the Tab scoreboard, the pause and
// match setup menus, input modes, the cursor and player icons. Each holds the state the host sets
// and does the game's plain part; the methods the plug-in's hooks patch are kept out of line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Epic.OnlineServices;
using Epic.OnlineServices.Connect;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

public class PlayerId
{
    public ulong Guid;
    public ProductUserId EosProductUserId;
    public string PlayerNameNoRichText;
}

public class PlayerInfo
{
    public PlayerId PlayerId;
    public int Team;
    /// <summary>Knockouts this player dealt this match, as the game's scoreboard shows them.</summary>
    public int Knockouts;
    public bool IsTeammateOf(PlayerInfo other, bool includeSelf) => other != null && (other != this || includeSelf) && Team != 0 && Team == other.Team;
}

public static class GameManager
{
    public static PlayerInfo LocalPlayerInfo { get; set; }
    public static PlayerId LocalPlayerId => LocalPlayerInfo?.PlayerId;
    public static List<PlayerInfo> RemotePlayers { get; } = new();

    public static IEnumerable<PlayerInfo> AllPlayers => LocalPlayerInfo == null ? RemotePlayers : RemotePlayers.Prepend(LocalPlayerInfo);

    public static bool TryFindPlayerByGuid(ulong guid, out PlayerInfo info)
    {
        info = AllPlayers.FirstOrDefault(p => p.PlayerId.Guid == guid);
        return info != null;
    }
}

public struct PlayerName
{
    public string nameWithNoParsedRichText;
}

public static class PlayerNameManager
{
    /// <summary>The synced name of a player in the lobby; anyone else gets a fallback.</summary>
    public static PlayerName GetPlayerName(ulong guid, out bool isFallback)
    {
        isFallback = !GameManager.TryFindPlayerByGuid(guid, out PlayerInfo info);
        return new PlayerName { nameWithNoParsedRichText = isFallback ? "Player" : info.PlayerId.PlayerNameNoRichText };
    }
}

public static class BEosLobbyManager
{
    /// <summary>Linked accounts (EOS product user id to Steam id) that the lobby has learned.</summary>
    public static Dictionary<string, string> SteamIdByPuid { get; } = new();

    public static bool TryGetExternalAccountInfoFor(ProductUserId puid, out ExternalAccountInfo info)
    {
        info = default;
        if (puid == null || !SteamIdByPuid.TryGetValue(puid.ToString(), out string steamId)) return false;
        info = new ExternalAccountInfo { AccountIdType = ExternalAccountType.Steam, AccountId = steamId };
        return true;
    }
}

public enum MatchState { Offline, Waiting, Starting, Running, Finished }

public class CourseManager
{
    public static event Action<MatchState, MatchState> MatchStateChanged;
    /// <summary>A course manager exists only while a course is being played.</summary>
    public static bool HasInstance { get; private set; }
    public static MatchState State { get; private set; } = MatchState.Offline;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartCourse()
    {
        HasInstance = true;
        foreach (PlayerInfo p in GameManager.AllPlayers) p.Knockouts = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EndCourse() => HasInstance = false;

    public static void SetState(MatchState state)
    {
        MatchState previous = State;
        State = state;
        MatchStateChanged?.Invoke(previous, state);
    }
}

public static class DrivingRangeManager
{
    public static bool HasInstance { get; set; }
}

/// <summary>The game's on-screen messages for knockouts and eliminations.</summary>
public static class GameMessages
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowKnockoutMessage(PlayerId attacker, PlayerId victim)
    {
        if (GameManager.TryFindPlayerByGuid(attacker.Guid, out PlayerInfo a)) a.Knockouts++;
        Console.WriteLine($"[Game] {attacker.PlayerNameNoRichText} knocked out {victim.PlayerNameNoRichText}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowSelfKnockoutMessage(PlayerId player) => Console.WriteLine($"[Game] {player.PlayerNameNoRichText} knocked themselves out");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowEliminationMessage(PlayerId attacker, PlayerId victim) => Console.WriteLine($"[Game] {attacker.PlayerNameNoRichText} eliminated {victim.PlayerNameNoRichText}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowSelfEliminationMessage(PlayerId player) => Console.WriteLine($"[Game] {player.PlayerNameNoRichText} eliminated themselves");
}

public class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    public static T Instance { get; private set; }
    public static bool HasInstance => Instance != null;
    protected virtual void Awake() => Instance = (T)this;
}

public class PlayerIconManager : SingletonBehaviour<PlayerIconManager>
{
    public enum IconSize { thirtytwo = 32, sixtyfour = 64 }
    public static Sprite DefaultIcon { get; } = NewIcon(64, "default avatar");

    public Sprite AllocateIcon(IconSize size) => NewIcon((int)size, "icon");
    public void GetPlatformPlayerIcon(ulong steamId, IconSize size, Sprite icon) => icon.name = "avatar " + steamId;

    private static Sprite NewIcon(int size, string name)
    {
        Sprite s = Sprite.Create(new Texture2D(size, size, TextureFormat.RGBA32, false), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }
}

[Flags] public enum InputMode { None = 0, Gameplay = 1, Paused = 2, Chat = 4, Dev = 8 }

public static class InputManager
{
    public static InputMode CurrentModeMask { get; private set; } = InputMode.Gameplay;
    public static void EnableMode(InputMode mode) => CurrentModeMask |= mode;
    public static void DisableMode(InputMode mode) => CurrentModeMask &= ~mode;
}

public static class CursorManager
{
    public static bool isCursorForceUnlocked { get; private set; }
    public static void SetCursorForceUnlocked(bool unlocked) => isCursorForceUnlocked = unlocked;
}

public static class FullScreenMessage { public static bool IsDisplayingAnyMessage { get; set; } }
public static class TextChatUi { public static bool IsOpen { get; set; } }
public static class DevConsoleGui { public static bool Active { get; set; } }

public class ControlsRebind : MonoBehaviour
{
    public object rebindOperation;
}

/// <summary>A labelled object under a parent, the way the game's UI prefabs are put together.</summary>
public static class GameUi
{
    /// <summary>The plain sprite of the game's panels, cells and medals.</summary>
    public static Sprite Plain { get; } = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));

    public static RectTransform Box(string name, Transform parent, float width, float height, Vector2 anchor, Vector2 position)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = anchor;
        rt.sizeDelta = new Vector2(width, height);
        rt.anchoredPosition = position;
        return rt;
    }

    public static TMP_Text Label(string name, Transform parent, string text, float width, float height)
    {
        var label = Box(name, parent, width, height, new Vector2(0.5f, 0.5f), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }
}

/// <summary>The pause menu: Esc pauses the game (while no other menu is open) and unpauses it.</summary>
public class PauseMenu : MonoBehaviour
{
    public static bool IsPaused { get; private set; }
    private GameObject _panel;

    private void Awake()
    {
        _panel = GameUi.Label("PauseMenu", transform, "Paused", 300, 60).gameObject;
        _panel.SetActive(false);
    }

    private void Update()
    {
        if (!Keyboard.current.escapeKey.wasPressedThisFrame || MatchSetupMenu.IsOpen) return;
        if (IsPaused) Resume();
        else Pause();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause()
    {
        IsPaused = true;
        InputManager.EnableMode(InputMode.Paused);
        _panel.SetActive(true);
    }

    public void Resume()
    {
        IsPaused = false;
        InputManager.DisableMode(InputMode.Paused);
        _panel.SetActive(false);
    }
}

public class MenuTabs : MonoBehaviour
{
    public Button[] tabButtons;
    public Color textSelectionColor = Color.white;
}

/// <summary>The match setup menu, with the game's tabs and close button; Esc goes back out of it.</summary>
public class MatchSetupMenu : MonoBehaviour
{
    public static bool IsOpen { get; private set; }
    private GameObject _panel;

    private void Awake()
    {
        _panel = GameUi.Box("Panel", transform, 800, 600, new Vector2(0.5f, 0.5f), Vector2.zero).gameObject;
        GameUi.Label("Title", _panel.transform, "Match setup", 400, 60);
        var tabs = GameUi.Box("Tabs", _panel.transform, 600, 60, new Vector2(0.5f, 1f), Vector2.zero).gameObject.AddComponent<MenuTabs>();
        tabs.tabButtons = new[] { "Course", "Rules" }.Select(t =>
        {
            var button = GameUi.Box(t + "Tab", tabs.transform, 200, 60, new Vector2(0.5f, 0.5f), Vector2.zero).gameObject.AddComponent<Button>();
            button.gameObject.AddComponent<Image>().sprite = GameUi.Plain;
            GameUi.Box("Background", button.transform, 200, 60, new Vector2(0.5f, 0.5f), Vector2.zero).gameObject.AddComponent<Image>();
            GameUi.Label("Label", button.transform, t, 200, 60);
            return button;
        }).ToArray();
        var close = GameUi.Box("CloseButton", _panel.transform, 48, 48, new Vector2(1f, 1f), Vector2.zero).gameObject;
        close.AddComponent<Image>().sprite = GameUi.Plain;
        close.AddComponent<Button>().onClick.AddListener(Close);
        GameUi.Label("X", close.transform, "X", 48, 48);
        _panel.SetActive(false);
    }

    public void Open()
    {
        IsOpen = true;
        _panel.SetActive(true);
    }

    private void Update()
    {
        if (IsOpen && Keyboard.current.escapeKey.wasPressedThisFrame) Exit();
    }

    /// <summary>Esc in the menu: back out of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Exit() => Close();

    public void Close()
    {
        IsOpen = false;
        _panel.SetActive(false);
    }
}

public class ScoreboardStat : MonoBehaviour
{
    public TMP_Text label;
}

/// <summary>One row of the Tab scoreboard: name, knockouts (with the leader's medal) and ping.</summary>
public class ScoreboardEntry : MonoBehaviour
{
    public new TMP_Text name;
    public TMP_Text knockouts;
    public GameObject knockoutMedal;
    public Image infoBackground;
    public Image playerIcon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Populate(PlayerInfo player)
    {
        name.text = player.PlayerId.PlayerNameNoRichText;
        knockouts.text = player.Knockouts.ToString();
    }
}

/// <summary>The Tab scoreboard: shown while Tab is held, one entry per player in the lobby.</summary>
public class Scoreboard : SingletonBehaviour<Scoreboard>
{
    public static bool IsVisible { get; private set; }
    public Image fullBackground;
    public Color[] alternatingBackgroundColors = { new(1f, 0.98f, 0.92f), new(0.98f, 0.95f, 0.86f) };
    public Color localPlayerColor = new(1f, 0.84f, 0.29f, 0.5f);
    public TMP_Text localPlayerScore;
    public Image localPlayerIcon;
    public ScoreboardStat bestHoleScore;
    public ScoreboardEntry entryPrefab;
    public GameObject defaultScoreboard;
    private Transform _entries;
    private GameObject _board;
    private readonly List<ScoreboardEntry> _rows = new();

    protected override void Awake()
    {
        base.Awake();
        RectTransform root = GameUi.Box("Board", transform, 1200, 800, new Vector2(0.5f, 0.5f), Vector2.zero);
        _board = root.gameObject;
        fullBackground = GameUi.Box("Background", root, 1200, 800, new Vector2(0.5f, 0.5f), Vector2.zero).gameObject.AddComponent<Image>();
        fullBackground.sprite = GameUi.Plain;
        fullBackground.color = new Color(1f, 0.98f, 0.92f);
        defaultScoreboard = GameUi.Box("DefaultScoreboard", root, 1200, 800, new Vector2(0.5f, 0.5f), Vector2.zero).gameObject;
        RectTransform header = GameUi.Box("Header", defaultScoreboard.transform, 1000, 60, new Vector2(0.5f, 1f), new Vector2(0, -20));
        header.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 10;
        GameUi.Label("Mode", header, "Match", 400, 60);
        GameUi.Box("KnockoutsHeader", header, 80, 60, new Vector2(0.5f, 0.5f), Vector2.zero).gameObject.AddComponent<Image>().sprite = GameUi.Plain;
        GameUi.Label("Ping", header, "Ping", 80, 60);
        _entries = GameUi.Box("Entries", defaultScoreboard.transform, 1200, 800, new Vector2(0.5f, 0.5f), Vector2.zero);
        entryPrefab = BuildEntry();
        _board.SetActive(false);
    }

    private static ScoreboardEntry BuildEntry()
    {
        RectTransform row = GameUi.Box("ScoreboardEntry", null, 1000, 50, new Vector2(0.5f, 1f), Vector2.zero);
        var entry = row.gameObject.AddComponent<ScoreboardEntry>();
        RectTransform background = GameUi.Box("InfoBackground", row, 0, 0, Vector2.zero, Vector2.zero);
        background.anchorMax = Vector2.one;
        entry.infoBackground = background.gameObject.AddComponent<Image>();
        RectTransform stats = GameUi.Box("Stats", row, 1000, 50, new Vector2(0f, 1f), Vector2.zero);
        stats.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 10;
        stats.gameObject.AddComponent<LayoutElement>().preferredWidth = 1000;
        entry.name = GameUi.Label("Name", stats, "", 400, 50);
        RectTransform cell = GameUi.Box("Knockouts", stats, 80, 50, new Vector2(0.5f, 0.5f), Vector2.zero);
        entry.knockouts = GameUi.Label("Value", cell, "0", 80, 50);
        entry.knockoutMedal = GameUi.Box("Medal", cell, 24, 24, new Vector2(1f, 0.5f), Vector2.zero).gameObject;
        entry.knockoutMedal.AddComponent<Image>().sprite = GameUi.Plain;
        entry.knockoutMedal.SetActive(false);
        GameUi.Label("Ping", stats, "42", 80, 50);
        row.gameObject.SetActive(false);
        return entry;
    }

    /// <summary>Opens the scoreboard and fills one entry per player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        IsVisible = true;
        _board.SetActive(true);
        List<PlayerInfo> players = GameManager.AllPlayers.ToList();
        while (_rows.Count > players.Count) { Destroy(_rows[^1].gameObject); _rows.RemoveAt(_rows.Count - 1); }
        for (int i = 0; i < players.Count; i++)
        {
            if (i == _rows.Count)
            {
                ScoreboardEntry entry = Instantiate(entryPrefab, _entries, false);
                entry.gameObject.SetActive(true);
                ((RectTransform)entry.transform).anchoredPosition = new Vector2(0, -100 - 60 * i);
                _rows.Add(entry);
            }
            _rows[i].Populate(players[i]);
        }
    }

    public void Hide()
    {
        IsVisible = false;
        _board.SetActive(false);
    }

    private void Update()
    {
        KeyControl tab = Keyboard.current.tabKey;
        if (tab.wasPressedThisFrame && !IsVisible) Show();
        else if (!tab.isPressed && IsVisible) Hide();
    }
}
