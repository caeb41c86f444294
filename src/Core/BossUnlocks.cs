/*
 * Works out which bosses are beaten, counting an owned trophy the same as its global defeat key.
 * Case-insensitive tables map boss and trophy prefabs onto shared keys. All merges the given keys
 * with the keys derived from trophies, and both Tier and Has read that merged set. Parse and Join
 * move key sets in and out of comma-joined save strings. AddHitter and HitterIds keep a
 * comma-joined list of distinct nonzero ids.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Einherjar.Core
{
    // Boss unlocking is a TIER, not another axis: every trophy or global key is one peak
    // of the same value, and the ladder is how many of the WORLDS' SEVEN fights you have
    // won.
    public static class BossUnlocks
    {
        /// <summary>
        /// Shared by every table and set here, so keys and prefab names match regardless of case.
        /// </summary>
        private static readonly System.StringComparer Ci = System.StringComparer.OrdinalIgnoreCase;

        // Boss prefab -> its beaten-key.
        private static readonly Dictionary<string, string> BossToKey = new Dictionary<string, string>(Ci)
        {
            ["Eikthyr"] = "defeated_eikthyr",
            ["gd_king"] = "defeated_gdking",
            ["Bonemass"] = "defeated_bonemass",
            ["Dragon"] = "defeated_dragon",
            ["GoblinKing"] = "defeated_goblinking",
            ["SeekerQueen"] = "defeated_queen",
            ["Fader"] = "defeated_fader",
            // The first form never dies; its hitters carry over to the risen form.
            ["Einherjar_BarrowWarden"] = "defeated_barrowwarden",
            ["Einherjar_BarrowWarden_Risen"] = "defeated_barrowwarden",
        };

        // Trophy prefab -> the same key.
        private static readonly Dictionary<string, string> TrophyToKey = new Dictionary<string, string>(Ci)
        {
            ["TrophyEikthyr"] = "defeated_eikthyr",
            ["TrophyTheElder"] = "defeated_gdking",
            ["TrophyBonemass"] = "defeated_bonemass",
            ["TrophyDragonQueen"] = "defeated_dragon",
            ["TrophyGoblinKing"] = "defeated_goblinking",
            ["TrophySeekerQueen"] = "defeated_queen",
            ["TrophyFader"] = "defeated_fader",
        };

        // Anything in neither map is ignored.
        public static string KeyForBoss(string prefab) => prefab != null && BossToKey.TryGetValue(prefab, out var k) ? k : null;
        /// <summary>
        /// Null or unmapped names give null, which All skips.
        /// </summary>
        public static string KeyForTrophy(string trophy) => trophy != null && TrophyToKey.TryGetValue(trophy, out var k) ? k : null;

        // The trophies you own, as ledger keys, next to the keys actually on you.
        private static HashSet<string> All(IEnumerable<string> keys, IEnumerable<string> trophies)
        {
            // Null inputs count as empty. A key and the same key from a trophy collapse into one
            // entry.
            var all = new HashSet<string>(keys ?? System.Linq.Enumerable.Empty<string>(), Ci);
            foreach (var t in trophies ?? System.Linq.Enumerable.Empty<string>())
            {
                var k = KeyForTrophy(t);
                if (k != null) all.Add(k);
            }
            return all;
        }

        /// <summary>Bosses down - the tier. Keys and trophies both count, each once.</summary>
        public static int Tier(IEnumerable<string> keys, IEnumerable<string> trophies)
        {
            var all = All(keys, trophies);
            // Only the seven BossKeys count. Example: the key defeated_eikthyr plus the trophies
            // TrophyEikthyr and TrophyBonemass give tier 2.
            int tier = 0; foreach (var k in Balance.BossKeys) if (all.Contains(k)) tier++;
            return tier;
        }

        // The ONLY unlock check. Unknown keys only open through a WORLD key.
        public static bool Has(string key, IEnumerable<string> keys, IEnumerable<string> trophies,
                               System.Func<string, bool> worldKey)
        {
            // An empty requirement is always met.
            if (string.IsNullOrEmpty(key)) return true;
            // For a key outside the boss table, only the worldKey callback decides, and keys and
            // trophies are ignored; a null callback means locked.
            if (!Known.Contains(key)) return worldKey != null && worldKey(key);
            // For a known key, owning the matching trophy is enough.
            return All(keys, trophies).Contains(key);
        }

        /// <summary>
        /// Static initialisers run in text order, so BossToKey is already filled when this set is
        /// built.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>(BossToKey.Values, Ci);

        // Comma-joined lists as they travel through the save tables.
        public static HashSet<string> Parse(string list) =>
            new HashSet<string>(((list ?? "").Split(',')).Select(x => x.Trim()).Where(x => x.Length > 0), Ci);
        /// <summary>
        /// Parse reverses this, trimming each entry and dropping blanks. The order is whatever
        /// order the set enumerates in.
        /// </summary>
        public static string Join(IEnumerable<string> keys) => string.Join(",", keys);

        // A boss's distinct hitters, comma-joined, each id appended once.
        public static string AddHitter(string list, long id)
        {
            // Null is treated as an empty list.
            list = list ?? "";
            // Zero is never stored, and a repeated id returns the list unchanged: "12,40" plus 40
            // stays "12,40", while plus 7 gives "12,40,7".
            if (id == 0 || HitterIds(list).Contains(id)) return list;
            // Invariant culture keeps the digits the same on every machine, matching the parse in
            // HitterIds.
            var token = id.ToString(CultureInfo.InvariantCulture);
            return list.Length == 0 ? token : list + "," + token;
        }

        // The ids back out of such a list.
        public static HashSet<long> HitterIds(string list)
        {
            var ids = new HashSet<long>();
            // Tokens that fail to parse, and zeros, are dropped: " 5, x,0,5" gives {5}.
            foreach (var token in (list ?? "").Split(','))
                if (long.TryParse(token.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v != 0)
                    ids.Add(v);
            return ids;
        }
    }
}
