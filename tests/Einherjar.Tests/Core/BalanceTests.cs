/*
 * Pins the echo economy in Balance against default BalanceSettings: shop price by hours and world
 * tier, world tier counted from boss keys, and the kill, boss, lord and discovery rewards with
 * their scaling and clamping.
 */
using System;
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class BalanceTests
    {
        /// <summary>
        /// Default settings; every expected number below depends on them.
        /// </summary>
        private readonly BalanceSettings s = new BalanceSettings();

        [Fact]
        public void PriceUsesTheClampedTierRate()
        {
            Assert.Equal(15000, Balance.Price(0.5, 2, s));
            // Tiers 7 and 12 give the same price, so the tier is clamped at the top; tier -1 is
            // clamped at the bottom and prices one hour at 10000.
            Assert.Equal(Balance.Price(1, 7, s), Balance.Price(1, 12, s));
            Assert.Equal(10000, Balance.Price(1, -1, s));
            var one = new BalanceSettings { IncomePerHour = new[] { 1.0 }, EchoScale = 1 };
            // A single rate of 1.0 and a scale of 1 make tier 5 fall back to that one entry, and
            // 2.5 hours come out as 3 echoes.
            Assert.Equal(3, Balance.Price(2.5, 5, one));
        }

        [Fact]
        public void WorldTierCountsEachBossKeyOnceIgnoringCase()
        {
            // Case is ignored and duplicates count once; eikthyr and gdking count, while
            // barrowwarden and "other" add nothing, which gives 2.
            Assert.Equal(2, Balance.WorldTier(new[]
                { "DEFEATED_EIKTHYR", "defeated_eikthyr", "Defeated_GDKing", "defeated_barrowwarden", "other" }));
            Assert.Equal(0, Balance.WorldTier(null));
        }

        [Fact]
        public void KillRewardScalesBySizeStarsRebirthsAndCutsFarLowerBiomes()
        {
            Assert.Equal(200, Balance.KillReward(1, 0, 0, 0, s), 6);
            // An unknown first argument (999) pays nothing.
            Assert.Equal(0, Balance.KillReward(999, 3, 0, 0, s));
            // Size clamps to 8 on a huge kill and to 0.3 on a tiny one.
            Assert.Equal(1600, Balance.KillReward(1, 0, 0, 0, s, 1500), 6);
            Assert.Equal(60, Balance.KillReward(1, 0, 0, 0, s, 1), 6);
            // Swamp (factor 2.5, health 100, tier 2): 4x health, two stars, four rebirths.
            double full = 2 * 2.5 * Math.Pow(4, 0.7) * 2 * 1.2 * 100;
            Assert.Equal(full, Balance.KillReward(2, 2, 3, 4, s, 400), 6);
            // Raising the third argument from 3 to 4 cuts the same kill to a quarter.
            Assert.Equal(full * 0.25, Balance.KillReward(2, 2, 4, 4, s, 400), 6);
            // Negative stars pay the same as zero stars.
            Assert.Equal(200, Balance.KillReward(1, -2, 0, 0, s), 6);
        }

        [Fact]
        public void BossLordAndDiscoveryRewards()
        {
            Assert.Equal(30000, Balance.BossReward(2, 2, 0, s), 6);
            // An out-of-range boss argument still pays 80000 instead of zero, unlike kill and
            // discovery rewards.
            Assert.Equal(80000, Balance.BossReward(999, 7, 0, s), 6);
            Assert.Equal(60 * 3 * 0.25 * 100, Balance.LordReward(1, 2, 0, s), 6);
            Assert.Equal(9000, Balance.DiscoveryReward(2, 4, s), 6);
            Assert.Equal(0, Balance.DiscoveryReward(999, 0, s));
        }
    }
}
