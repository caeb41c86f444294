/*
 * Checks BossUnlocks: the world tier from keys and trophies, mapping a boss name to its key, the
 * three ways a key counts as held, and the comma-separated save lists for keys and hitter ids.
 */
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class BossUnlocksTests
    {
        [Fact]
        public void TierAndUnlocksCountKeysAndTrophiesOnce()
        {
            // Eikthyr, named by both a key and a trophy, counts once, and the bonemass trophy adds
            // one; the barrowwarden key, the deer trophy and null add nothing, which gives 2.
            Assert.Equal(2, BossUnlocks.Tier(new[] { "defeated_eikthyr", "defeated_barrowwarden" },
                new[] { "TrophyEikthyr", "trophybonemass", "TrophyDeer", null }));
            Assert.Equal(0, BossUnlocks.Tier(null, null));
            // The underscore and the case are dropped from "GD_KING" to build its key; a name that
            // is not a boss gives null.
            Assert.Equal("defeated_gdking", BossUnlocks.KeyForBoss("GD_KING"));
            Assert.Null(BossUnlocks.KeyForBoss("Troll"));

            // An empty key always counts as held.
            Assert.True(BossUnlocks.Has("", null, null, null));
            Assert.True(BossUnlocks.Has("defeated_bonemass", null, new[] { "TrophyBonemass" }, null));
            // For boss keys, only the key list (any case) or a trophy counts, and a callback
            // returning true is not enough.
            Assert.True(BossUnlocks.Has("defeated_dragon", new[] { "DEFEATED_DRAGON" }, null, k => false));
            Assert.False(BossUnlocks.Has("defeated_dragon", null, null, k => true));
            Assert.True(BossUnlocks.Has("defeated_barrowwarden", new[] { "defeated_barrowwarden" }, null, null));
            // For a custom key the reverse holds: only the callback decides, and the list is
            // ignored.
            Assert.False(BossUnlocks.Has("custom_key", new[] { "custom_key" }, null, null));
            Assert.True(BossUnlocks.Has("custom_key", null, null, k => k == "custom_key"));
        }

        [Fact]
        public void SaveListsAndHittersRoundTrip()
        {
            // Entries are trimmed, blanks are dropped and case is ignored, so " a, B ,,b" yields
            // two entries; Join output parses back to the same set.
            var set = BossUnlocks.Parse(" a, B ,,b");
            Assert.Equal(2, set.Count);
            Assert.True(set.Contains("A") && set.Contains("b"));
            Assert.True(set.SetEquals(BossUnlocks.Parse(BossUnlocks.Join(set))));
            Assert.Empty(BossUnlocks.Parse(null));

            // AddHitter appends new ids and leaves the string unchanged for a repeat or for zero.
            Assert.Equal("12", BossUnlocks.AddHitter(null, 12));
            Assert.Equal("12,40", BossUnlocks.AddHitter("12", 40));
            Assert.Equal("12,40", BossUnlocks.AddHitter("12,40", 40));
            Assert.Equal("12,40", BossUnlocks.AddHitter("12,40", 0));
            // HitterIds skips non-numbers and zero and removes repeats, but keeps negative ids.
            var ids = BossUnlocks.HitterIds(" 5, x,0,5,-3");
            Assert.Equal(2, ids.Count);
            Assert.True(ids.Contains(5) && ids.Contains(-3));
        }
    }
}
