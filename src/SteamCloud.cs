using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using BepInEx.Configuration;
using Steamworks;
using RemoteStorage = global::Steamworks.SteamRemoteStorage;

namespace BonkBook;



/// <summary>
/// The app's Steam Cloud file: BonkBook.json.gz, the complete saved state gzip-compressed.
/// Cloud writes are whole-file, and a write always leaves GameReserveBytes free for the game's
/// own cloud files.
///
/// Sync model: the local file is canonical and refreshed from the cloud copy once Steam is
/// ready; every save writes both.
/// </summary>
public sealed class SteamCloud
{
    public const string FileName = "BonkBook.json.gz";
    /// <summary>
    /// 256 * 1024 = 262,144 bytes, used for both the file cap and the reserve.
    /// </summary>
    public const long MaxFileBytes = 256 * 1024;
    public const long GameReserveBytes = 256 * 1024;
    private const float PollSeconds = 1f;
    private const float GiveUpSeconds = 300f;
    private enum State
    {
        Off,         // disabled, or Steam could never be initialised
        Waiting,     // Steam still starting up: polling before the first sync
        Ready,
        Unavailable, // disabled for this session; local-file-only saving continues unchanged
    }


    public SteamCloud(bool enabled, string disabledReason)
    {
        _state = enabled ? State.Waiting : State.Off;
        Plugin.Log.LogInfo(enabled
            ? "Steam Cloud: enabled (waiting for Steam to initialise before syncing)."
            : $"Steam Cloud: disabled ({disabledReason}).");
    }

    /// <summary>True once Steam is up: only now may the cloud be WRITTEN,
    /// so a game started without Steam can never overwrite a longer saved history.</summary>
    public bool IsReady => _state == State.Ready;

    /// <summary>
    /// Waiting-state poll (~1/s) until Steam initialises. True exactly once, on the transition
    /// to Ready, where the caller pulls the cloud copy before ever writing.
    /// </summary>
    public bool PollReady(float now)
    {
        if (_state != State.Waiting || now < _nextPoll) return false;
        _nextPoll = now + PollSeconds;
        // The give-up clock starts at the first poll, not at construction.
        if (_waitStarted < 0f) _waitStarted = now;
        try
        {
            // Steam can take a long time to start: keep polling quietly and only give up after
            // GiveUpSeconds.
            if (!SteamValid())
            {
                // After 300 s of polls without Steam, the session stays local-only for good.
                if (now - _waitStarted >= GiveUpSeconds)
                    MakeUnavailable($"Steam was not initialised after {GiveUpSeconds:0} s");
                return false;
            }
            // Both flags are needed: account cloud off means nothing is writable.
            if (!CloudEnabled(out var account, out var app))
            {
                // The account flag is named first, so when it is true, the app flag is the one
                // that is off.
                MakeUnavailable($"Steam Cloud is off for {(account ? "this game" : "this Steam account")} (account {account}, app {app})");
                return false;
            }
            // Leaving Waiting here makes every later call fail the first check, so true is
            // returned only once.
            _state = State.Ready;
            Plugin.Log.LogInfo($"Steam Cloud: available{QuotaText()}; syncing '{FileName}' (max {MaxFileBytes / 1024} KB, "
                + $"always leaving {GameReserveBytes / 1024} KB free for the game).");
            return true;
        }
        catch (Exception e)
        {
            MakeUnavailable($"{e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The cloud copy's JSON, or null when there is none / it cannot be read (any error marks
    /// the session unavailable: local-file saving continues; no cloud file is ever deleted).
    /// </summary>
    public string? ReadText()
    {
        if (_state != State.Ready) return null;
        try
        {
            // A missing cloud file is not an error: the session stays Ready and the next save
            // creates the file.
            if (!CloudFileExists(FileName)) return null;
            var data = CloudFileRead(FileName);
            if (data is null || data.Length == 0)
            {
                // Exists with unreadable content: refuse the session, so the next write can never
                // overwrite a history we merely failed to read.
                MakeUnavailable($"'{FileName}' exists but could not be read; leaving it untouched");
                return null;
            }
            return Decode(data);
        }
        catch (Exception e)
        {
            MakeUnavailable($"reading the cloud copy failed ({e.GetType().Name}: {e.Message}); leaving it untouched");
            return null;
        }
    }

    /// <summary>
    /// The most a write may grow the file to while never leaving less than
    /// <see cref="GameReserveBytes"/> free: the remaining quota plus this file's own present size.
    /// </summary>
    public long Budget()
    {
        // The quota is unsigned. Capping it at half of long.MaxValue keeps the cast and the
        // addition below from overflowing.
        var free = (long)Math.Min(QuotaRemaining(), long.MaxValue / 2);
        // Counting the file's own size lets an overwrite reuse the space the file already takes.
        var own = CloudFileExists(FileName) ? Math.Max(0, CloudFileSize(FileName)) : 0;
        // For example, 200 KB remaining with a 100 KB file gives 300 − 256 = 44 KB (45,056 bytes).
        // With 100 KB remaining and no file the result is negative, so every write is refused.
        return Math.Min(MaxFileBytes, free + own - GameReserveBytes);
    }

    public void ReportNoRoom(long budget, int needed)
    {
        if (_quotaLogged) return;

        _quotaLogged = true;
        Plugin.Log.LogWarning($"Steam Cloud: not enough cloud space (room for {Math.Max(0L, budget)} bytes while keeping "
            + $"{GameReserveBytes / 1024} KB free for the game, need {needed}); stats are saved locally only until there is room.");
    }

    private bool _quotaLogged; // cloud out of room for this file's budget: warned once

    public void Write(byte[] gz, int jsonLength)
    {

        if (_state != State.Ready) return;
        try
        {
            var budget = Budget();
            // When over budget, nothing is written and the cloud copy stays as it was.
            if (gz.Length > budget)
            {
                ReportNoRoom(budget, gz.Length);
                return;
            }
            if (!CloudFileWrite(FileName, gz))
            {
                if (!_writeFailLogged)
                {
                    _writeFailLogged = true;
                    Plugin.Log.LogWarning("Steam Cloud: write failed; stats are still saved locally (will keep trying on later saves).");
                }
                return;
            }
            // Clearing both flags lets a later failure warn again.
            if (_writeFailLogged || _quotaLogged) { _writeFailLogged = _quotaLogged = false; Plugin.Log.LogInfo("Steam Cloud: writing works again."); }
            if (!_firstWriteLogged)
            {
                _firstWriteLogged = true;
                Plugin.Log.LogInfo($"Steam Cloud: saved '{FileName}': {gz.Length} bytes compressed ({jsonLength} bytes of JSON){QuotaText()}. "
                    + "Later saves are logged at Debug level.");
            }
            else Plugin.Log.LogDebug($"Steam Cloud: saved '{FileName}' ({gz.Length} bytes compressed, {jsonLength} bytes of JSON).");
        }
        catch (Exception e)
        {
            if (!_writeFailLogged)
            {
                _writeFailLogged = true;
                Plugin.Log.LogWarning($"Steam Cloud: write failed ({e.GetType().Name}: {e.Message}); stats are still saved locally.");
            }
        }
    }

    /// <summary>Turn the cloud layer off for the rest of the session (e.g. an unreadable cloud copy).</summary>
    public void Disable(string reason)
    {
        // Off and Unavailable are left as they are, so no second warning is logged.
        if (_state == State.Ready || _state == State.Waiting) MakeUnavailable(reason);
    }

    // ------------------------------------------------------------------ codec

    /// <summary>JSON to gzip-compressed bytes (UTF-8, compression-level optimal), in memory only.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static byte[] Gzip(string json)
    {
        // The output has no byte-order mark.
        var raw = new UTF8Encoding(false).GetBytes(json);

        // This is only a starting capacity; the stream grows as needed.
        using var output = new MemoryStream(raw.Length / 4 + 64);
        // The GZipStream must be disposed before ToArray, because disposing writes the final block
        // and the gzip footer. leaveOpen keeps output readable afterwards.
        using (var gz = new GZipStream(output, CompressionLevel.Optimal, true)) gz.Write(raw, 0, raw.Length);
        return output.ToArray();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string Decode(byte[] data)
    {
        // A corrupt or non-gzip file throws here, and ReadText turns that into Unavailable.
        using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var reader = new StreamReader(gz, Encoding.UTF8);
        return reader.ReadToEnd();
    }


    private void MakeUnavailable(string reason)
    {
        _state = State.Unavailable;

        Plugin.Log.LogWarning($"Steam Cloud: unavailable ({reason}); stats are saved locally only.");
    }

    private static string QuotaText()
    {
        try
        {
            var total = QuotaTotal();
            // A zero total quota gives no quota text.
            return total > 0 ? $" (quota: {QuotaRemaining() / 1024} KB free of {total / 1024} KB)" : "";
        }
        catch (Exception) { return ""; }
    }
    private State _state;
    private float _nextPoll;
    private bool _writeFailLogged;   // first cloud write failure this session: warned once
    private bool _firstWriteLogged;  // first successful write: Info (later ones observable at Debug)
    private float _waitStarted = -1f; // when the wait for Steam began: bounds the wait before giving up
    // Steam-touching seams, each kept in its own small non-inlined frame.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool SteamValid() => SteamClient.IsValid;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool CloudEnabled(out bool account, out bool app)
    {
        account = RemoteStorage.IsCloudEnabledForAccount;
        app = RemoteStorage.IsCloudEnabledForApp;
        return account && app;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool CloudFileExists(string name) => RemoteStorage.FileExists(name);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int CloudFileSize(string name) => RemoteStorage.FileSize(name);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static byte[]? CloudFileRead(string name) => RemoteStorage.FileRead(name);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool CloudFileWrite(string name, byte[] data) => RemoteStorage.FileWrite(name, data);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static ulong QuotaRemaining() => RemoteStorage.QuotaRemainingBytes;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static ulong QuotaTotal() => RemoteStorage.QuotaBytes;
}
