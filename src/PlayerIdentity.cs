using System;
using System.Collections.Generic;
using Epic.OnlineServices;
using Epic.OnlineServices.Connect;

namespace BonkBook
{
    // A resolved player identity: `key` is the stats-file key ("steam:<id>" when known, an "eos:" fallback meant to be replaced once the client's Steam
    // id is learned, otherwise "name:<name>"), `name` is the best display name.
    public readonly struct ResolvedPlayer
    {
        public ResolvedPlayer(string key, string name) { Key = key; Name = name; }

        public string Key { get; }
        public string Name { get; }

        /// <summary>
        /// Key is null on a default-constructed value, so IsSteam throws on one; only values built
        /// through the constructor with a non-null key are safe to test.
        /// </summary>
        public bool IsSteam => Key.StartsWith(PlayerIdentity.SteamPrefix, StringComparison.Ordinal);
    }

    // Stats-key resolution. Key priority: "steam:" > "eos:" > "name:".
    // A remote's Steam id is only learned client-side, from the game's EOS external account info.
    internal static class PlayerIdentity
    {
        public const string SteamPrefix = "steam:";
        public const string EosPrefix = "eos:";
        public const string NamePrefix = "name:";

        // A remote's EOS puid is stable, so once its Steam id is known we keep it, keyed by the puid's string.
        private static Dictionary<string, string> _steamIdByPuid = new Dictionary<string, string>();

        // One cached entry per guid: the client's EOS handle and its string once readable, and the latest name seen.
        private static readonly Dictionary<ulong, CachedPlayer> ByGuid = new Dictionary<ulong, CachedPlayer>();
        /// <summary>
        /// The local PlayerInfo the cache was built for, compared by reference; a different
        /// instance wipes the cache.
        /// </summary>
        private static PlayerInfo _cacheOwner;

        private sealed class CachedPlayer
        {
            public ProductUserId Puid;     // EOS product user id handle; null until readable
            public string PuidString;      // its string; null until readable
            public string Name = "";       // latest name learned for this PlayerInfo, stored stripped of its <noparse> markers
        }

        private static void EnsureCacheOwner()
        {
            // When the local PlayerInfo changes (menu <-> lobby), the cache and the pending list start over.
            PlayerInfo local = GameManager.LocalPlayerInfo;
            // A missing local player keeps the cache as it is. Only a switch to another non-null
            // instance resets it.
            if (local == null || local == _cacheOwner) return;
            ByGuid.Clear();
            Pending.Clear();
            _cacheOwner = local;
        }

        // A remote client's Steam id is only learnable once the game has its EOS external account info; until then its stats key is a fallback.
        // Poll re-resolves each of those until the key reaches "steam:".
        private sealed class PendingPlayer
        {
            public PlayerInfo Player;
            public string Key = "";
        }

        private static readonly List<PendingPlayer> Pending = new List<PendingPlayer>();

        // Fires when a remote client's stats key upgrades to a higher-ranked one (old key, new key, display name).
        public static event Action<string, string, string> KeyUpgraded;

        // Fires when a remote client's Steam id learned at runtime is newly mapped to its EOS puid (puid string, steam id),
        // so the caller can remember the alias in its own cache.
        public static event Action<string, string> SteamIdLearned;

        // The tracker hands over its alias map, so learned Steam ids land in it.
        public static void AttachAliasMap(Dictionary<string, string> steamIdByPuid)
        {
            // This replaces the current map outright, so aliases learned before the call stay only
            // in the old dictionary.
            _steamIdByPuid = steamIdByPuid;
        }

        // Steam id for a stats key, if that key says it is one.
        public static bool SteamIdOf(string key, out ulong steamId)
        {
            steamId = 0;
            string digits = null;
            if (key.StartsWith(SteamPrefix, StringComparison.Ordinal)) digits = key.Substring(SteamPrefix.Length);
            else if (key.StartsWith(EosPrefix, StringComparison.Ordinal))
                _steamIdByPuid.TryGetValue(key.Substring(EosPrefix.Length), out digits);
            // "eos:" keys go through the alias map. Anything else, a non-numeric suffix or a zero
            // id returns false: "steam:123" gives 123, while "name:Bob" and "steam:0" give false.
            return digits != null && ulong.TryParse(digits, out steamId) && steamId != 0;
        }

        // Returns 0 when no local player exists yet (e.g. before a round).
        public static ulong LocalGuid
        {
            get
            {
                PlayerId pid = GameManager.LocalPlayerId;
                return pid != null ? pid.Guid : 0UL;
            }
        }

        // Non-null only while the guid still maps to a live PlayerInfo instance.
        public static bool TryGetPlayer(ulong guid, out PlayerInfo info)
        {
            info = null;
            // Guid 0 means no player (see LocalGuid), so it never reaches the game lookup.
            return guid != 0 && GameManager.TryFindPlayerByGuid(guid, out info) && info != null;
        }

        public static ResolvedPlayer Resolve(ulong guid)
        {
            EnsureCacheOwner();

            CachedPlayer entry;
            // A guid that is neither live nor cached gets a throwaway entry with no puid, so its
            // key is always "name:".
            if (TryGetPlayer(guid, out PlayerInfo player))
                entry = Observe(guid, player);        // live: records the puid, refreshes the name
            else if (!ByGuid.TryGetValue(guid, out entry))
                entry = new CachedPlayer { Name = GetName(guid, null) };    // never seen: last-resort name, not cached

            ResolvedPlayer result = BuildKey(entry);
            // a still-upgradeable key of a live player keeps it enrolled for Poll
            if (!result.IsSteam && player != null) Track(player, result.Key);
            return result;
        }

        // Prime the cache for everyone the game currently knows: the local user and every remote PlayerInfo.
        public static void Prewarm()
        {
            EnsureCacheOwner();

            PlayerInfo me = GameManager.LocalPlayerInfo;
            if (me != null && me.PlayerId != null) Observe(me.PlayerId.Guid, me);

            List<PlayerInfo> remotes = GameManager.RemotePlayers;
            if (remotes == null) return;
            foreach (PlayerInfo info in remotes)
            {
                if (info == null || info.PlayerId == null) continue;
                // TryGetSteamId may fill the alias map and raise SteamIdLearned. The local player
                // is observed but not looked up.
                TryGetSteamId(Observe(info.PlayerId.Guid, info));   // learn the Steam id too, so a player already mapped re-keys under "steam:"
            }
        }

        // The game's lobby roster: the local user first, then the remote players.
        public static void GetLobbyPlayers(List<(ulong guid, ResolvedPlayer player, bool local)> result)
        {
            result.Clear();
            PlayerInfo me = GameManager.LocalPlayerInfo;
            if (me == null || me.PlayerId == null) return;
            ulong localGuid = me.PlayerId.Guid;
            result.Add((localGuid, Resolve(localGuid), true));
            List<PlayerInfo> remotes = GameManager.RemotePlayers;
            if (remotes != null)
                foreach (PlayerInfo info in remotes)
                {
                    if (info == null || info.PlayerId == null) continue;
                    ulong g = info.PlayerId.Guid;
                    // Guid 0 and a second entry for the local guid are skipped, so the local user
                    // appears exactly once.
                    if (g != 0 && g != localGuid) result.Add((g, Resolve(g), false));
                }
        }

        // Re-resolve every still-upgradeable remote and announce each key that moves up in rank.
        public static void Poll()
        {
            EnsureCacheOwner();
            // The loop runs backwards because entries are removed inside it.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                PendingPlayer pending = Pending[i];
                if (pending.Player == null || pending.Player.PlayerId == null)
                {
                    Pending.RemoveAt(i);
                    continue;
                }
                ResolvedPlayer fresh = BuildKey(Observe(pending.Player.PlayerId.Guid, pending.Player));
                // Only upward moves are announced. A same-rank change, such as "name:Bob" to
                // "name:Bobby", leaves pending.Key unchanged and raises no event.
                if (fresh.Key != pending.Key && Rank(fresh.Key) > Rank(pending.Key))
                {
                    string old = pending.Key;
                    pending.Key = fresh.Key;
                    Plugin.Log.LogDebug($"Identity upgraded: {old} -> {fresh.Key} ({fresh.Name})");
                    KeyUpgraded?.Invoke(old, fresh.Key, fresh.Name);
                }
                // The key is announced before the entry is dropped, so a "name:" to "steam:" jump
                // still fires once.
                if (fresh.IsSteam) Pending.RemoveAt(i);   // fallback keys stay enrolled until the Steam id arrives
            }
        }

        /// <summary>
        /// steam 3, eos 2, anything else (including "name:") 1.
        /// </summary>
        private static int Rank(string key)
            => key.StartsWith(SteamPrefix, StringComparison.Ordinal) ? 3
             : key.StartsWith(EosPrefix, StringComparison.Ordinal) ? 2 : 1;

        /// <summary>
        /// There is at most one entry per PlayerInfo, matched by reference; a repeat call
        /// overwrites its key in place unless the key rose in rank, which Poll announces.
        /// </summary>
        private static void Track(PlayerInfo info, string key)
        {
            foreach (PendingPlayer p in Pending)
                if (p.Player == info) { if (Rank(key) <= Rank(p.Key)) p.Key = key; return; }
            Pending.Add(new PendingPlayer { Player = info, Key = key });
        }

        // Records the client's EOS product user id handle and its string, and the best name currently visible.
        private static CachedPlayer Observe(ulong guid, PlayerInfo info)
        {
            // The entry is created even when no puid is readable yet, so the name alone is still
            // remembered.
            if (!ByGuid.TryGetValue(guid, out CachedPlayer entry))
                ByGuid[guid] = entry = new CachedPlayer();

            try
            {
                ProductUserId puid = info.PlayerId != null ? info.PlayerId.EosProductUserId : null;
                // Puid and PuidString are set together and never cleared, so once readable they
                // stay. A read that throws keeps the previous values.
                if (puid != null && puid.IsValid())
                {
                    string s = puid.ToString();
                    if (!string.IsNullOrEmpty(s)) { entry.Puid = puid; entry.PuidString = s; }
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug($"Could not read EOS product user id for guid {guid}: {e.Message}"); }

            // Remember the best name whenever one is visible, so a later lookup can answer from here.
            string latest = GetName(guid, info);
            // An empty name never overwrites a known one.
            if (!string.IsNullOrEmpty(latest)) entry.Name = latest;

            return entry;
        }

        private static ResolvedPlayer BuildKey(CachedPlayer entry)
        {
            // With no name, the fallback key becomes "name:Unknown".
            string name = string.IsNullOrEmpty(entry.Name) ? "Unknown" : entry.Name;
            string steamId = TryGetSteamId(entry);
            if (steamId != null) return new ResolvedPlayer(SteamPrefix + steamId, name);
            if (entry.PuidString != null) return new ResolvedPlayer(EosPrefix + entry.PuidString, name);
            return new ResolvedPlayer(NamePrefix + name, name);
        }

        // The client's Steam id: from the alias map, else read client-side from the game's EOS external-account info
        // for its puid. Only AccountIdType Steam counts; other account types are not Steam ids.
        private static string TryGetSteamId(CachedPlayer entry)
        {
            // Without a puid string there is nothing to look up or alias.
            if (entry.PuidString == null) return null;
            string steamDigits;
            // A cached alias answers without calling the EOS lookup again.
            if (!_steamIdByPuid.TryGetValue(entry.PuidString, out steamDigits))
            {
                if (entry.Puid == null) return null;
                ExternalAccountInfo info = default;
                try
                {
                    if (BEosLobbyManager.TryGetExternalAccountInfoFor(entry.Puid, out info)
                        && info.AccountIdType == ExternalAccountType.Steam)
                    {
                        string digits = info.AccountId;
                        // The account id must parse as ulong; otherwise nothing is stored and the
                        // lookup is retried on the next call.
                        if (!string.IsNullOrEmpty(digits) && ulong.TryParse(digits, out _))
                        {
                            // The id is stored before the event fires, so handlers already see it
                            // in the map.
                            _steamIdByPuid[entry.PuidString] = digits;
                            SteamIdLearned?.Invoke(entry.PuidString, digits);
                            return digits;
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogDebug($"Steam id lookup failed for {entry.PuidString}: {e.Message}"); }
                // Failures are not cached, so every call retries. This is what lets Poll
                // eventually reach "steam:".
                return null;
            }
            return steamDigits;
        }

        // Display names may arrive wrapped in the game's <noparse>...</noparse> guard; the markers are stripped from anything shown.
        internal static string PlainName(string s) => (s ?? "").Replace("<noparse>", "").Replace("</noparse>", "");

        // The game's name manager first, then the PlayerInfo's synced name, then the manager's fallback name,
        // then a "Player <guid>" last resort.
        private static string GetName(ulong guid, PlayerInfo info)
        {
            try
            {
                bool fallback;
                string name = PlainName(PlayerNameManager.GetPlayerName(guid, out fallback).nameWithNoParsedRichText);
                // A name-manager hit wins unless the manager only gave a fallback; then prefer the synced player name.
                if (!fallback && name.Length > 0) return name;

                // PlainName turns null into "", so a missing synced name falls through.
                string synced = PlainName(info != null && info.PlayerId != null ? info.PlayerId.PlayerNameNoRichText : null);
                if (synced.Length > 0) return synced;
                if (name.Length > 0) return name;
            }
            catch (Exception e) { Plugin.Log.LogDebug($"Name lookup failed for guid {guid}: {e.Message}"); }
            // This is also reached when a lookup throws. Guid 42 gives "Player 42", which is never
            // empty.
            return "Player " + guid;
        }
    }
}
