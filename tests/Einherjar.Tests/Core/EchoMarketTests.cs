/*
 * Checks EchoMarket pricing and search: unit prices for items and bosses, totals for a count,
 * hours per unit from shop minutes, tier unlocking, guessing a tier from price medians, and word
 * matching for names.
 */
using System.Collections.Generic;
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class EchoMarketTests
    {
        private readonly BalanceSettings s = new BalanceSettings();

        [Fact]
        public void UnitPriceTotalAndHours()
        {
            // For items, 40 gives 80, while 5 and -10 both give the floor of 20; the boss flag
            // ignores the first argument and prices by tier (10000 at 0, 150000 at 9).
            Assert.Equal(80, EchoMarket.UnitPrice(40, 0, false, s), 9);
            Assert.Equal(20, EchoMarket.UnitPrice(5, 0, false, s), 9);
            Assert.Equal(20, EchoMarket.UnitPrice(-10, 0, false, s), 9);
            Assert.Equal(10000, EchoMarket.UnitPrice(40, 0, true, s), 9);
            Assert.Equal(150000, EchoMarket.UnitPrice(40, 9, true, s), 9);
            // 0.3 of one unit still costs 1, 2.5 × 3 = 7.5 rounds to 8, and a count of -2 gives
            // 10, the price of a single unit.
            Assert.Equal(1, EchoMarket.Total(0.3, 0));
            Assert.Equal(8, EchoMarket.Total(2.5, 3));
            Assert.Equal(10, EchoMarket.Total(10, -2));

            var f = new ShopFile();
            f.Minutes["Wood"] = 30;
            f.Minutes["Stone"] = 0;
            // Minutes are looked up regardless of case and turned into hours (30 → 0.5); a stored
            // 0 stays 0, while a missing item or a null file uses 1/60 hour.
            Assert.Equal(0.5, EchoMarket.UnitHours("wood", f, s));
            Assert.Equal(0, EchoMarket.UnitHours("Stone", f, s));
            Assert.Equal(1 / 60.0, EchoMarket.UnitHours("Iron", f, s));
            Assert.Equal(1 / 60.0, EchoMarket.UnitHours("Wood", null, s));
        }

        [Fact]
        public void UnlockGuessAndSearch()
        {
            Assert.True(EchoMarket.Unlocked(2, 2));
            Assert.False(EchoMarket.Unlocked(3, 2));
            var medians = new Dictionary<int, double> { [1] = 50, [2] = 100 };
            // A price of 0 or an empty median table gives no guess; 95 maps to tier 2, whose
            // median of 100 is closer than tier 1's 50.
            Assert.Null(EchoMarket.GuessTier(0, medians, s));
            Assert.Null(EchoMarket.GuessTier(95, new Dictionary<int, double>(), s));
            Assert.Equal(2, EchoMarket.GuessTier(95, medians, s));
            // Every search word must appear in the name, ignoring case, order and extra spaces; a
            // null name matches only a blank query.
            Assert.True(EchoMarket.Matches("Bronze Sword", "sword  BRO"));
            Assert.False(EchoMarket.Matches("Bronze Sword", "sword iron"));
            Assert.False(EchoMarket.Matches(null, "x"));
            Assert.True(EchoMarket.Matches(null, " "));
        }
    }
}
