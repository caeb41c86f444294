using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Einherjar.Core
{
    // --- GROUND MESSAGES: composition as data ---
    //
    // One message = a template with a word inserted into its slot {0},
    // or two such parts joined by a conjunction: "<part A>, <conjunction> <part B>".
    //
    // Words come from fixed categories:
    //   Creatures, People, Things, Tactics, Actions, Situations, Places,
    //   Directions, Body, Concepts, Musings
    //
    // Conjunctions: "" (first part only), "and then", "but", "therefore", "or",
    // "in short", "by the way", "so to speak", "all the more", "," (plain comma).

    public static class GroundMessages
    {
        // Display templates; {0} = the word.
        public static readonly string[] Templates =
        {
            "{0} ahead", "No {0} ahead", "{0} required ahead",
            "Be wary of {0}", "Try {0}", "Likely {0}", "Seek {0}",
            "Still no {0}...", "Why is it always {0}?",
            "If only I had {0}...", "Could this be {0}?", "Time for {0}", "Behold, {0}!",
            "Praise {0}!", "Fear not {0}", "Remember {0}", "{0} below", "{0} above",
            "The ravens speak of {0}", "Odin favours {0}", "Skål to {0}!",
            "{0} waits in the mist",
            // Cries
            "{0}", "{0}!", "{0}?", "{0}...",
        };

        // Conjunction list (between messages)
        public static readonly string[] Conjunctions =
        {
            "", "and then", "but", "therefore", "or", "in short",
            "by the way", "so to speak", "all the more", ",",
        };

        // The word categories.
        public static readonly WordCategory[] Categories = new[]
        {
            new WordCategory("Creatures", new[] {
                "an enemy", "a monster", "a boss", "a troll", "a greydwarf", "a skeleton",
                "a draugr", "a blob", "a wraith", "a wolf", "a drake", "a deathsquito",
                "a Fuling", "a lox", "a Seeker", "a Gjall", "a serpent", "a ghost",
                "Eikthyr", "the Elder", "Bonemass", "Moder", "Yagluth", "the Queen", "Fader" }),
            new WordCategory("People", new[] {
                "a Viking", "a friend", "an ally", "a foe", "a liar", "a coward", "a hero",
                "a fool", "a builder", "a hunter", "Haldor", "Hildir", "the Bog Witch",
                "Odin", "Thor", "Loki", "a Valkyrie", "you", "me", "everyone" }),
            new WordCategory("Things", new[] {
                "an item", "treasure", "a chest", "a key", "a portal", "a cart", "a longship",
                "a raft", "a pickaxe", "a hammer", "a torch", "a shield", "a bow", "arrows",
                "mead", "stew", "honey", "coins", "iron", "silver", "black metal", "a trophy",
                "a runestone", "a bed", "a workbench", "a fire" }),
            new WordCategory("Tactics", new[] {
                "rolling", "parrying", "blocking", "a backstab", "a sneak attack",
                "a charged attack", "fire arrows", "frost", "poison resistance",
                "fire resistance", "dodging left", "dodging right", "keeping distance",
                "close combat", "luring them out", "a stagger", "stamina", "patience" }),
            new WordCategory("Actions", new[] {
                "jumping", "sprinting", "sneaking", "swimming", "climbing", "resting",
                "eating", "sailing", "building", "mining", "chopping", "digging",
                "running away", "turning back", "giving up", "shouting", "dancing", "sitting" }),
            new WordCategory("Situations", new[] {
                "an ambush", "a trap", "a shortcut", "a dead end", "a hidden path", "a secret",
                "a cliff", "a long fall", "deep water", "rough seas", "fire", "cold", "darkness",
                "rain", "fog", "a storm", "night", "a raid", "good loot" }),
            new WordCategory("Places", new[] {
                "a camp", "a village", "a crypt", "a burial chamber", "a cave", "a tower",
                "a fortress", "a mine", "a shipwreck", "an altar", "the meadows",
                "the black forest", "the swamp", "the mountain", "the plains", "the mist",
                "the ashlands", "the deep north", "the ocean", "home", "Valhalla" }),
            new WordCategory("Directions", new[] {
                "front", "back", "left", "right", "up", "down", "here", "there", "far away",
                "close by", "the north", "the east", "the south", "the west" }),
            new WordCategory("Body", new[] {
                "head", "neck", "back", "arms", "legs", "feet", "eyes", "hands", "heart", "beard" }),
            new WordCategory("Concepts", new[] {
                "honour", "glory", "courage", "despair", "fear", "hope", "fate", "death", "life",
                "the Echoes", "Odin's eye", "friendship", "greed", "peace", "war", "the old gods" }),
            new WordCategory("Musings", new[] {
                "good luck", "well done", "I did it!", "I've failed...", "here!", "not here!",
                "don't you dare!", "do it!", "so lonely...", "oh no", "it's a trap", "so it begins",
                "praise be", "skål", "this is it", "huh?", "hmm...", "I'm home" }),
        };

        // --- COMPOSITION (pure; zero game dependencies) ---

        /// One part: the word inserted into the template.
        public static string Part(int template, int category, int word)
        {
            // Clamp wraps any index into range, negative ones included, so an out-of-range id
            // taken from stored data still yields a message instead of throwing.
            WordCategory cat = Categories[Clamp(category, Categories.Length)];
            // A bare "{0}" template gives the word alone. Words contain no braces, so
            // string.Format only ever fills the single slot.
            return string.Format(Templates[Clamp(template, Templates.Length)],
                cat.Words[Clamp(word, cat.Words.Length)]);
        }

        /// Two parts joined by a conjunction ("A, and then B").
        public static string Compose(string first, int conjunction, string second)
        {
            // The conjunction index is wrapped like the others. Index 0 ("") and index 9 (",") are
            // matched by text below.
            string conj = Conjunctions[Clamp(conjunction, Conjunctions.Length)];
            // The second part is dropped here, so a one-part message ignores t2, c2 and w2
            // entirely.
            if (conj == "") return first;                       // first part only
            // The plain comma joins without a conjunction word, giving "A, B" rather than "A, ,
            // B".
            if (conj == ",") return first + ", " + second;      // plain comma
            return first + ", " + conj + " " + second;
        }

        /// Composition of two parts: the second part starts lower-case unless its template
        /// opens with the word itself or with "Odin".
        public static string Compose(int t1, int c1, int w1, int conjunction, int t2, int c2, int w2)
        {
            // The second part follows a comma, so its first letter is lowered. With "Be wary of
            // {0}" and "a troll" it becomes "be wary of a troll".
            string part2 = Part(t2, c2, w2);
            string tp2 = Templates[Clamp(t2, Templates.Length)];
            // Templates that open with the word keep the word's own case, so "Eikthyr ahead" is
            // not lowered. Templates opening with "Odin" keep the name capitalised.
            if (!(tp2.StartsWith("{0}") || tp2.StartsWith("Odin")) && part2.Length > 0)
                part2 = char.ToLowerInvariant(part2[0]) + part2.Substring(1);
            return Compose(Part(t1, c1, w1), conjunction, part2);
        }

        /// <summary>
        /// In C# the % result takes the sign of the dividend, so the extra +n and second % are
        /// needed. Clamp(-1, 10) = 9 and Clamp(12, 10) = 2. n must be positive, or this divides by
        /// zero.
        /// </summary>
        public static int Clamp(int i, int n) => (i % n + n) % n;

        /// FIFO ring per player: add id, cap to max, return the oldest ids to delete.
        public static List<string> Add(List<string> own, string id, int max)
        {
            // The list is changed in place; the caller keeps it as the player's ring. Duplicate
            // ids are not checked and take separate slots.
            own.Add(id);
            // A max below 1 counts as 1, so the newest id always survives. With 3 ids, max 3 and
            // one added, drop = 1.
            int drop = own.Count - System.Math.Max(1, max);
            if (drop <= 0) return new List<string>();
            // The removed ids are copied before RemoveRange, so the caller gets the oldest ids in
            // insertion order.
            var removed = own.Take(drop).ToList();
            own.RemoveRange(0, drop);
            return removed;
        }

        public static string Join(IEnumerable<string> ids) => string.Join(",", ids);

        /// <summary>
        /// Null or empty text gives an empty list, and empty entries like "a,,b" are dropped. Ids
        /// must therefore never contain a comma.
        /// </summary>
        public static List<string> Split(string text) =>
            (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        /// Appraise: a player appraises a given beacon once.
        public static bool TryAppraise(ref string appraisers, long playerId)
        {
            var ids = Split(appraisers);
            // Invariant formatting keeps the stored id text the same on every machine, so Contains
            // matches it regardless of locale.
            string id = playerId.ToString(CultureInfo.InvariantCulture);
            // Player id 0 is refused and never stored. The ref string is only rewritten when a new
            // appraiser is added.
            if (playerId == 0 || ids.Contains(id)) return false;
            ids.Add(id);
            appraisers = Join(ids);
            return true;
        }
    }
}
