// The host program: a stand-in for BepInEx's loader and for the game and its player. It loads the
// plug-in as BepInEx does (a GameObject with Plugin, so Awake runs), then reads one command a line
// from standard input, echoes it, acts it out through the game's stand-in and runs frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Epic.OnlineServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Only FormatException, ArgumentException, IndexOutOfRangeException and InvalidOperationException
/// from a bad command are printed with "?", and reading goes on; "quit" or the end of input sends
/// OnApplicationQuit to every behaviour and destroys every root object.
/// </summary>
internal static class Program
{
    private const float FrameSeconds = 1f / 60f;
    private static readonly List<GameObject> Roots = new();
    private static ulong _nextGuid = 1;

    private static int Main(string[] args)
    {
        string Option(string name, string fallback)
        {
            int i = Array.IndexOf(args, name);
            return Path.GetFullPath(i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback);
        }
        string folder = Path.Combine(Directory.GetCurrentDirectory(), "host-data");
        BepInEx.Paths.ConfigPath = Option("--config", Path.Combine(folder, "config"));
        // The data folder comes from --data or host-data/data, unlike Unity, where
        // persistentDataPath is read-only and set by the platform.
        Application.persistentDataPath = Option("--data", Path.Combine(folder, "data"));
        // Steam cloud files go to a plain local folder here, whereas Steamworks keeps them in the
        // user's Steam cloud storage through the Steam client.
        Steamworks.SteamRemoteStorage.Folder = Option("--cloud", Path.Combine(folder, "cloud"));
        ManualLogSource.ShowDebug = args.Contains("--debug");

        // The game's scene: input, icons, the Tab scoreboard and its menus.
        Roots.Add(new GameObject("EventSystem"));
        EventSystem.current = Roots[^1].AddComponent<EventSystem>();
        Roots.Add(new GameObject("PlayerIconManager"));
        Roots[^1].AddComponent<PlayerIconManager>();
        foreach (Type menu in new[] { typeof(Scoreboard), typeof(PauseMenu), typeof(MatchSetupMenu) })
            Roots.Add(new GameObject(menu.Name, typeof(RectTransform), menu));

        // BepInEx's part: the plug-in component on its manager object.
        new GameObject("BepInEx_Manager").AddComponent<BonkBook.Plugin>();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(word[0].Length).Trim();
            try
            {
                if (word[0] == "quit") break;
                Run(word, rest);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or InvalidOperationException)
            {
                Console.WriteLine($"  ? {e.Message}");
            }
        }
        Quit();
        return 0;
    }

    /// <summary>Acts out one command; every command but frames and wait is followed by one frame.</summary>
    private static void Run(string[] word, string rest)
    {
        int frames = 1;
        switch (word[0])
        {
            case "local": GameManager.LocalPlayerInfo = NewPlayer(word); Mirror.NetworkClient.active = true; break;
            case "join": GameManager.RemotePlayers.Add(NewPlayer(word)); break;
            case "leave": GameManager.RemotePlayers.Remove(Player(word[1])); break;
            case "eos": Player(word[1]).PlayerId.EosProductUserId = new ProductUserId(word[2]); break;
            case "link": BEosLobbyManager.SteamIdByPuid[Player(word[1]).PlayerId.EosProductUserId.ToString()] = word[2]; break;
            case "disconnect": Mirror.NetworkClient.active = false; GameManager.RemotePlayers.Clear(); GameManager.LocalPlayerInfo = null; break;
            case "course" when word[1] == "start": CourseManager.StartCourse(); break;
            case "course" when word[1] == "end": CourseManager.EndCourse(); break;
            case "state": CourseManager.SetState(Enum.Parse<MatchState>(word[1], true)); break;
            case "range": DrivingRangeManager.HasInstance = word[1] == "on"; break;
            case "ko": GameMessages.ShowKnockoutMessage(Player(word[1]).PlayerId, Player(word[2]).PlayerId); break;
            case "elim": GameMessages.ShowEliminationMessage(Player(word[1]).PlayerId, Player(word[2]).PlayerId); break;
            case "selfko": GameMessages.ShowSelfKnockoutMessage(Player(word[1]).PlayerId); break;
            case "selfelim": GameMessages.ShowSelfEliminationMessage(Player(word[1]).PlayerId); break;
            case "press": Keyboard.current[Enum.Parse<Key>(word[1], true)].Press(); break;
            case "release": Keyboard.current[Enum.Parse<Key>(word[1], true)].Release(); break;
            case "click": Click(rest); break;
            case "type": Type(rest); break;
            case "scroll": Mouse.current.scroll.Value = new Vector2(0, float.Parse(word[1])); break;
            case "menu": UnityEngine.Object.FindObjectsByType<MatchSetupMenu>(FindObjectsSortMode.None)[0].Open(); break;
            case "steam": Steamworks.SteamClient.IsValid = word[1] == "on"; break;
            case "quota": Steamworks.SteamRemoteStorage.QuotaBytes = ulong.Parse(word[1]); break;
            case "frames": frames = int.Parse(word[1]); break;
            case "wait": frames = (int)Math.Round(float.Parse(word[1], System.Globalization.CultureInfo.InvariantCulture) / FrameSeconds); break;
            case "print": Print(); frames = 0; break;
            default: throw new ArgumentException("unknown command: " + word[0]);
        }
        for (int i = 0; i < frames; i++) Frame();
    }

    /// <summary>A player from "&lt;id&gt; &lt;name&gt; [team]": id is steam:&lt;digits&gt;, eos:&lt;puid&gt; or a plain name-only "-".</summary>
    private static PlayerInfo NewPlayer(string[] word)
    {
        ulong guid = _nextGuid++;
        string id = word[1], puid = null;
        if (id.StartsWith("eos:")) puid = id.Substring(4);
        else if (id.StartsWith("steam:"))
        {
            puid = "puid" + guid;
            BEosLobbyManager.SteamIdByPuid[puid] = id.Substring(6);
        }
        var info = new PlayerInfo
        {
            PlayerId = new PlayerId { Guid = guid, EosProductUserId = puid != null ? new ProductUserId(puid) : null, PlayerNameNoRichText = word[2] },
            Team = word.Length > 3 ? int.Parse(word[3]) : 0,
        };
        Console.WriteLine($"  {word[2]} has guid {guid}");
        return info;
    }

    private static PlayerInfo Player(string name)
        => GameManager.AllPlayers.FirstOrDefault(p => p.PlayerId.PlayerNameNoRichText == name)
           ?? throw new ArgumentException("no player named " + name);

    /// <summary>One frame: Update, then LateUpdate, on every live behaviour, then the clock moves on.</summary>
    private static void Frame()
    {
        foreach (string message in new[] { "Update", "LateUpdate" })
            foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (b != null && b.isActiveAndEnabled) b.Send(message);
        Time.frameCount++;
        // The clock moves by a fixed 1/60 s each frame, unlike Unity, where unscaledTime and
        // realtimeSinceStartup follow real elapsed time, so "wait 1" is exactly 60 frames no
        // matter how fast the host runs.
        Time.unscaledTime += FrameSeconds;
        Time.realtimeSinceStartup += FrameSeconds;
        Mouse.current.scroll.Value = Vector2.zero;
    }

    private static void Quit()
    {
        foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            b.Send("OnApplicationQuit");
        foreach (GameObject root in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                     .Where(t => t.parent == null).Select(t => t.gameObject).ToList())
            UnityEngine.Object.Destroy(root);
    }

    /// <summary>What reads as the control's text: its own label, else its name.</summary>
    private static string TextOf(Component c)
        => c.GetComponentsInChildren<TMP_Text>().Select(t => t.PlainText.Trim()).FirstOrDefault(t => t.Length > 0 && !(c is TMP_InputField f && t == f.text)) ?? c.name;

    private static void Click(string text)
    {
        Selectable target = UnityEngine.Object.FindObjectsByType<Selectable>(FindObjectsSortMode.None)
            .FirstOrDefault(s => s.interactable && string.Equals(TextOf(s), text, StringComparison.OrdinalIgnoreCase));
        if (target == null) throw new ArgumentException($"nothing to click reads '{text}'");
        EventSystem.current.SetSelectedGameObject(target.gameObject);
        if (target is Button button) button.onClick.Invoke();
    }

    private static void Type(string text)
    {
        GameObject focused = EventSystem.current.currentSelectedGameObject;
        if (focused == null || !focused.TryGetComponent(out TMP_InputField field)) throw new ArgumentException("no text field is focused");
        field.text = text;
    }

    /// <summary>
    /// The visible UI as a screen would show it: for each top object, its texts and named images
    /// line by line from the top, those side by side joined with " | "; then the cursor and the
    /// game's input modes.
    /// </summary>
    private static void Print()
    {
        Canvas.ForceUpdateCanvases();
        var corners = new Vector3[4];
        foreach (Transform root in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null))
        {
            var items = new List<(float y, float x, string text)>();
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>())
            {
                string text = g is TMP_Text t ? t.PlainText.Trim()
                    : g is Image { sprite: not null } image && g.GetComponentsInChildren<TMP_Text>().Length == 0 && !g.name.EndsWith("Background")
                        ? $"[{(image.sprite.name.Length > 0 ? image.sprite.name : g.name)}]" : "";
                if (text.Length == 0) continue;
                g.rectTransform.GetWorldCorners(corners);
                items.Add(((corners[0].y + corners[1].y) / 2f, corners[0].x, text));
            }
            if (items.Count == 0) continue;
            Console.WriteLine($"  == {root.name} ==");
            // Items whose middles lie within 8 units of a line's first item share its line.
            var lines = new List<List<(float y, float x, string text)>>();
            foreach (var item in items.OrderByDescending(i => i.y))
                if (lines.Count > 0 && lines[^1][0].y - item.y < 8f) lines[^1].Add(item);
                else lines.Add(new() { item });
            foreach (var line in lines)
                Console.WriteLine("  " + string.Join(" | ", line.OrderBy(i => i.x).Select(i => i.text)));
        }
        Console.WriteLine($"  (cursor {(CursorManager.isCursorForceUnlocked ? "free" : "locked")}, input {InputManager.CurrentModeMask})");
    }
}
