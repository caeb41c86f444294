/*
 * Covers boss gate placement: which boss is next from the defeated keys, whether a ground spot
 * passes the limits and its distance to two lists of points, and seeded spot picking that stops at
 * a count or a draw budget.
 */
using System.Collections.Generic;
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class BossGatesTests
    {
        [Fact]
        public void CurrentBossAndOpenGround()
        {
            Assert.Equal("BarrowWarden", BossGates.CurrentBoss(null).Id);
            Assert.Equal("BarrowWarden", BossGates.CurrentBoss(new[] { "defeated_eikthyr" }).Id);
            // The eikthyr key alone leaves BarrowWarden as the next boss; once the BarrowWarden
            // key is held, in any case, no boss remains.
            Assert.Null(BossGates.CurrentBoss(new[] { "DEFEATED_BarrowWarden" }));

            var o = new XZ(0, 0);
            // With the fourth argument at 30, a second argument of 15 passes and 15.1 fails, and a
            // third argument of 31 passes while 30.5 fails.
            Assert.True(BossGates.SpotOk(o, 15, 31, 30, null, null));
            Assert.False(BossGates.SpotOk(o, 15.1f, 31, 30, null, null));
            Assert.False(BossGates.SpotOk(o, 0, 30.5f, 30, null, null));
            // The first list rejects (180, 239), about 299.2 away, but accepts (300, 0); the
            // second list rejects (0, 499) but accepts (0, 500).
            Assert.True(BossGates.SpotOk(o, 0, 31, 30, new[] { new XZ(300, 0) }, new[] { new XZ(0, 500) }));
            Assert.False(BossGates.SpotOk(o, 0, 31, 30, new[] { new XZ(180, 239) }, null));
            Assert.False(BossGates.SpotOk(o, 0, 31, 30, null, new[] { new XZ(0, 499) }));
        }

        [Fact]
        public void PickSpotsIsSeededAndStopsAtCountOrBudget()
        {
            System.Func<System.Random, XZ?> sample = r => new XZ(r.Next(0, 1000), 0);
            System.Func<XZ, bool> even = p => p.X % 2 == 0;
            // The sampler draws only on the X axis and the filter keeps even X, so all three picks
            // are even and seed 7 repeats the same list.
            var a = BossGates.PickSpots(3, sample, even, 7);
            Assert.Equal(3, a.Count);
            Assert.All(a, p => Assert.True(even(p)));
            Assert.Equal(a, BossGates.PickSpots(3, sample, even, 7));

            int draws = 0;
            // Null samples still use up the budget: exactly 10 draws and nothing picked.
            Assert.Empty(BossGates.PickSpots(2, r => { draws++; return null; }, p => true, 1, 10));
            Assert.Equal(10, draws);
            draws = 0;
            // Picking stops as soon as the count is met, after a single draw.
            Assert.Single(BossGates.PickSpots(1, r => { draws++; return new XZ(0, 0); }, p => true, 1));
            Assert.Equal(1, draws);
        }
    }
}
