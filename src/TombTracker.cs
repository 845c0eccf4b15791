/*
 * Keeps the grave list in memory and loads it lazily whenever the world UID changes, but only once
 * a local player exists. It writes the list back after each change as semicolon-separated entries
 * with five comma-separated fields. Every public member first calls EnsureLoadedForCurrentWorld.
 * WorldContext supplies the world UID, the save key and the text form of a ZDOID.
 * OnGraveListChanged fires after a load, after each registration and after any removal that
 * matched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace FindTomb
{
    /// <summary>
    /// Holds the graves for one world at a time, newest first, capped at MaxTrackedGraves (1 to
    /// MaxGraves), and stores them in the local player's custom data under a key for each world.
    /// </summary>
    public static class TombTrackerManager
    {
        /// <summary>
        /// The configured value is clamped to 1..MaxGraves, so a setting of 0 tracks one grave and
        /// a setting of 9 tracks five.
        /// </summary>
        public const int MaxGraves = 5;
        /// <summary>
        /// Handlers get no arguments and must read Current to see the new list.
        /// </summary>
        public static event Action OnGraveListChanged;

        private static readonly List<TombRecord> _records = new List<TombRecord>();
        /// <summary>
        /// No world is loaded yet while _hasLoadedWorld is false; that flag, not this value, is
        /// tested first.
        /// </summary>
        private static long _loadedWorldUID = long.MinValue;
        private static bool _hasLoadedWorld;

        /// <summary>
        /// Cap is read on each use, so a changed setting applies at the next registration or load.
        /// </summary>
        private static int Cap => Math.Clamp(Plugin.MaxTrackedGraves.Value, 1, MaxGraves);

        /// <summary>
        /// Returns the live list, not a copy; if no world or player is available, the list from the
        /// last load is returned.
        /// </summary>
        public static IReadOnlyList<TombRecord> Current
        {
            get
            {
                EnsureLoadedForCurrentWorld();
                return _records;
            }
        }

        public static void RegisterDeath(ZDOID zdoId, Vector3 position, long deathTimeTicks)
        {
            EnsureLoadedForCurrentWorld();

            // Removing before inserting keeps at most one record per ZDOID and moves a repeated
            // grave to the front.
            _records.RemoveAll(r => r.ZdoId == zdoId);
            _records.Insert(0, new TombRecord(zdoId, position, deathTimeTicks));

            // The oldest records sit at the end, so trimming drops those first: with a cap of 5, a
            // sixth death removes the oldest grave.
            while (_records.Count > Cap)
            {
                _records.RemoveAt(_records.Count - 1);
            }

            // Save writes nothing until a world has been loaded; a record added before that stays
            // only in memory and is cleared by the next load.
            Save();
            GraveTrackingState.ResetOnNewDeath();
            OnGraveListChanged?.Invoke();
        }

        public static bool RemoveByZdoId(ZDOID zdoId)
        {
            EnsureLoadedForCurrentWorld();
            // With no match, nothing is saved and no event fires.
            int removed = _records.RemoveAll(r => r.ZdoId == zdoId);
            if (removed <= 0)
            {
                return false;
            }

            Save();
            OnGraveListChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Positions follow newest-first order: 0 is the latest death, and -1 means absent.
        /// </summary>
        public static int IndexOf(ZDOID zdoId)
        {
            EnsureLoadedForCurrentWorld();
            for (int i = 0; i < _records.Count; i++)
            {
                if (_records[i].ZdoId == zdoId)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void EnsureLoadedForCurrentWorld()
        {
            long worldUID;
            if (!WorldContext.TryGetWorldUID(out worldUID))
            {
                return;
            }

            if (_hasLoadedWorld && worldUID == _loadedWorldUID)
            {
                return;
            }

            // The list is kept in the local player's custom data, so it waits for the player.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Clearing first keeps the records of one world out of another world's list.
            _records.Clear();
            Load(worldUID);
            _loadedWorldUID = worldUID;
            _hasLoadedWorld = true;
            OnGraveListChanged?.Invoke();
        }

        private static void Load(long worldUID)
        {
            Player player = Player.m_localPlayer;
            // Without a local player there is no custom data to load from.
            if (player == null)
            {
                return;
            }

            string saveKey = WorldContext.GetSaveKey(worldUID);
            string raw;
            if (!player.m_customData.TryGetValue(saveKey, out raw) || string.IsNullOrEmpty(raw))
            {
                return;
            }

            // An entry looks like "123:45,10.5,30,-7.25,900". Empty, short or unparsable entries
            // are skipped one by one, so a bad entry doesn't lose the rest.
            string[] entries = raw.Split(';');
            foreach (string entry in entries)
            {
                if (string.IsNullOrEmpty(entry))
                {
                    continue;
                }

                string[] parts = entry.Split(',');
                if (parts.Length != 5)
                {
                    continue;
                }

                ZDOID zdoId;
                if (!WorldContext.TryParseZdoId(parts[0], out zdoId))
                {
                    continue;
                }

                float x;
                float y;
                float z;
                long deathTicks;
                // The invariant culture matches Save, so the decimal point is '.' on any locale
                // and never collides with the comma separator.
                if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                    !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                    !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z) ||
                    !long.TryParse(parts[4], out deathTicks))
                {
                    continue;
                }

                _records.Add(new TombRecord(zdoId, new Vector3(x, y, z), deathTicks));
            }

            // Stored data may hold more entries than the cap; only the first ones, the newest, are
            // kept.
            if (_records.Count > Cap)
            {
                _records.RemoveRange(Cap, _records.Count - Cap);
            }
        }

        private static void Save()
        {
            Player player = Player.m_localPlayer;
            // Without a loaded world, _loadedWorldUID names no world to key the data by.
            if (player == null || !_hasLoadedWorld)
            {
                return;
            }

            string saveKey = WorldContext.GetSaveKey(_loadedWorldUID);
            // An empty list removes the key; Load treats a missing key and an empty value alike.
            if (_records.Count == 0)
            {
                player.m_customData.Remove(saveKey);
                return;
            }

            var sb = new StringBuilder();
            for (int i = 0; i < _records.Count; i++)
            {
                TombRecord r = _records[i];
                if (i > 0)
                {
                    sb.Append(';');
                }

                sb.Append(WorldContext.SerializeZdoId(r.ZdoId))
                  .Append(',')
                  .Append(r.Position.x.ToString(CultureInfo.InvariantCulture))
                  .Append(',')
                  .Append(r.Position.y.ToString(CultureInfo.InvariantCulture))
                  .Append(',')
                  .Append(r.Position.z.ToString(CultureInfo.InvariantCulture))
                  .Append(',')
                  .Append(r.DeathTimeTicks);
            }

            player.m_customData[saveKey] = sb.ToString();
        }
    }

    public static class WorldContext
    {
        public static bool TryGetWorldUID(out long worldUID)
        {
            worldUID = 0L;
            // Both ZNet.instance and ZNet.m_world must be set; otherwise worldUID stays 0 and
            // callers skip their work.
            if (ZNet.instance == null)
            {
                return false;
            }

            World world = ZNet.m_world;
            if (world == null)
            {
                return false;
            }

            worldUID = world.m_uid;
            return true;
        }

        public static string GetSaveKey(long worldUID)
        {
            // World UID 42 gives "FindTomb.W42", and -42 gives "FindTomb.W-42".
            return "FindTomb.W" + worldUID;
        }

        public static string SerializeZdoId(ZDOID id)
        {
            // ID 45 under user 123 becomes "123:45"; the colon stays clear of the comma and
            // semicolon that Load splits on.
            return id.UserID + ":" + id.ID;
        }

        public static bool TryParseZdoId(string text, out ZDOID id)
        {
            id = ZDOID.None;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // The split is at the first colon; "-5:7" parses because the minus sign comes before
            // it, while "5:-7" fails because the object ID is a uint.
            int colon = text.IndexOf(':');
            if (colon < 0)
            {
                return false;
            }

            long userId;
            if (!long.TryParse(text.Substring(0, colon), out userId))
            {
                return false;
            }

            uint objectId;
            if (!uint.TryParse(text.Substring(colon + 1), out objectId))
            {
                return false;
            }

            id = new ZDOID(userId, objectId);
            return true;
        }
    }
}
