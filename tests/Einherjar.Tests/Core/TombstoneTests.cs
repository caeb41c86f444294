/*
 * Checks Tombstone's toll and sacrifice limits per world tier, payments from the purse, and the
 * sacrifice cooldown counted in Unix seconds.
 */
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class TombstoneTests
    {
        private readonly BalanceSettings s = new BalanceSettings();

        [Fact]
        public void TollAndSacrificeAreCappedPerWorldTier()
        {
            // The toll rounds up (1000.5 to 1001), is capped at 5000 at tier 0 but not at 9000 on
            // tier 2, and is never negative.
            Assert.Equal(1001, Tombstone.Toll(1000.5, 0, s));
            Assert.Equal(5000, Tombstone.Toll(9000, 0, s));
            Assert.Equal(9000, Tombstone.Toll(9000, 2, s));
            Assert.Equal(0, Tombstone.Toll(-5, 0, s));
            // Recovering at the shrine costs 10000 for a value of 9000, above the 5000 toll at the
            // same tier.
            Assert.Equal(10000, Tombstone.ShrineRecoverCost(9000, 0, s));
            // The sacrifice reward is 3 for 25 and is capped at 5000.
            Assert.Equal(3, Tombstone.SacrificeReward(25, 0, s));
            Assert.Equal(5000, Tombstone.SacrificeReward(100000, 0, s));
        }

        [Fact]
        public void PayingAndTheSacrificeCooldown()
        {
            var st = new EinherjarState { Echoes = 10 };
            // Paying more than the purse holds is refused and takes nothing.
            Assert.False(Tombstone.TryPay(st, 11));
            Assert.Equal(10, st.Echoes);
            Assert.True(Tombstone.TryPay(st, 10));
            // A negative amount is accepted and leaves the purse at 0.
            Assert.True(Tombstone.TryPay(st, -3));
            Assert.Equal(0, st.Echoes);

            Assert.True(Tombstone.CanSacrifice(st, 5, s));
            st.LastSacrificeUnix = 1000;
            // The cooldown lasts 1800 s: 1799 s after the last sacrifice is refused and 1800 s is
            // allowed.
            Assert.False(Tombstone.CanSacrifice(st, 1000 + 1799, s));
            Assert.True(Tombstone.CanSacrifice(st, 1000 + 1800, s));
        }
    }
}
