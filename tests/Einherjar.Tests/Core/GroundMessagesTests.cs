/*
 * Checks GroundMessages: building message parts from wrapped indices, joining two parts, the ring
 * of the player's own messages that drops the oldest, splitting the saved list, and appraising
 * each player only once.
 */
using System.Collections.Generic;
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class GroundMessagesTests
    {
        [Fact]
        public void ComposeWrapsIndicesAndLowersTheSecondPart()
        {
            // Indices wrap in both directions, so -1, 11 and -25 still choose valid entries.
            Assert.Equal("a boss ahead", GroundMessages.Part(0, 0, 2));
            Assert.Equal("an enemy...", GroundMessages.Part(-1, 11, -25));
            // Clamp wraps modulo the count: -1 becomes 9 and 12 becomes 2 with a count of 10.
            Assert.Equal(9, GroundMessages.Clamp(-1, 10));
            Assert.Equal(2, GroundMessages.Clamp(12, 10));
            // The second part is joined with a word chosen by the fourth argument and starts in
            // lower case.
            Assert.Equal("Eikthyr ahead, but be wary of a troll", GroundMessages.Compose(0, 0, 18, 2, 3, 0, 3));
            Assert.Equal("a boss ahead, or Eikthyr ahead", GroundMessages.Compose(0, 0, 2, 4, 0, 0, 18));
            Assert.Equal("a boss ahead, Odin favours Odin", GroundMessages.Compose(0, 0, 2, -1, 19, 1, 13));
            // When both parts come out the same, only one is kept.
            Assert.Equal("a boss ahead", GroundMessages.Compose(0, 0, 2, 0, 3, 0, 3));
        }

        [Fact]
        public void RingDropsTheOldestAndAppraisalCountsOnce()
        {
            var own = new List<string> { "a", "b" };
            // Adding to a ring of capacity 3 drops and returns the oldest entries; a capacity of 0
            // still keeps the new one and returns all the older ones.
            Assert.Empty(GroundMessages.Add(own, "c", 3));
            Assert.Equal(new[] { "a" }, GroundMessages.Add(own, "d", 3));
            Assert.Equal(new[] { "b", "c", "d" }, own);
            Assert.Equal(new[] { "b", "c", "d" }, GroundMessages.Add(own, "e", 0));
            Assert.Equal(new[] { "e" }, own);
            // Split drops empty entries, and null gives an empty list.
            Assert.Equal(new[] { "a", "b" }, GroundMessages.Split("a,,b"));
            Assert.Empty(GroundMessages.Split(null));

            string who = null;
            // Each id is recorded once, zero is refused and negative ids are allowed; the record
            // is a comma-joined list of ids.
            Assert.True(GroundMessages.TryAppraise(ref who, 7));
            Assert.False(GroundMessages.TryAppraise(ref who, 7));
            Assert.False(GroundMessages.TryAppraise(ref who, 0));
            Assert.True(GroundMessages.TryAppraise(ref who, -12));
            Assert.Equal("7,-12", who);
        }
    }
}
