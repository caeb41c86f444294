/*
 * Exercises the attribute levelling rules in Leveling with default BalanceSettings: Echo-level
 * pricing, staged purchases, the bonus curve, attribute respecs and the one-time refund of legacy
 * ladders. Each test builds an EinherjarState by hand, then checks the returned price or BuyResult
 * together with the state left behind, so a refusal is shown to charge and change nothing.
 */
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class LevelingTests
    {
        /// <summary>
        /// Default settings, on which every figure asserted below depends; changing a default
        /// changes these expectations.
        /// </summary>
        private readonly BalanceSettings s = new BalanceSettings();

        [Fact]
        public void StagedPriceUsesFreePointsThenPricesFromTheEchoLevel()
        {
            // The figures in this file fit an Echo level of the points placed above 5 in each
            // attribute, plus the free points, plus one: (4 + 4) + 2 + 1 = 11.
            var st = new EinherjarState { Attrs = new[] { 9, 9, 5, 5, 5 }, FreePoints = 2 };
            Assert.Equal(11, Leveling.EchoLevel(st, s));
            Assert.Equal(4000, Leveling.LevelCost(1, 0, s));
            // Level 0 is priced the same 4000 as level 1.
            Assert.Equal(4000, Leveling.LevelCost(0, 0, s));
            Assert.Equal(5120, Leveling.LevelCost(11, 0, s));
            // The second argument raises the level-1 price from 4000 to 12000 at tier 2, three
            // times as much.
            Assert.Equal(12000, Leveling.LevelCost(1, 2, s));
            // Both staged points are covered by the two free points, so nothing is charged.
            Assert.Equal(0, Leveling.StagedPrice(st, 2, 0, s));
            // Of five staged points the two free ones go first, and the other three are priced at
            // Echo levels 11, 12 and 13, counting up from the current level.
            Assert.Equal(Leveling.LevelCost(11, 0, s) + Leveling.LevelCost(12, 0, s) + Leveling.LevelCost(13, 0, s),
                Leveling.StagedPrice(st, 5, 0, s));
        }

        [Fact]
        public void TryLevelUpRefusesWithoutChargingAndSpendsFreePointsFirst()
        {
            var st = new EinherjarState { FreePoints = 1 };
            // Null staging, a wrong length, a negative entry and an all-zero array are each
            // refused as NotEligible.
            Assert.Equal(BuyResult.NotEligible, Leveling.TryLevelUp(st, null, 0, s));
            Assert.Equal(BuyResult.NotEligible, Leveling.TryLevelUp(st, new int[4], 0, s));
            Assert.Equal(BuyResult.NotEligible, Leveling.TryLevelUp(st, new[] { -1, 1, 0, 0, 0 }, 0, s));
            Assert.Equal(BuyResult.NotEligible, Leveling.TryLevelUp(st, new int[5], 0, s));
            // Adding 3 to 58 in one attribute passes the cap in the default settings, and the
            // purse must be left untouched.
            var capped = new EinherjarState { Attrs = new[] { 58, 5, 5, 5, 5 }, Echoes = 1000000 };
            Assert.Equal(BuyResult.AtCap, Leveling.TryLevelUp(capped, new[] { 3, 0, 0, 0, 0 }, 0, s));
            Assert.Equal(1000000, capped.Echoes);

            var staged = new[] { 1, 1, 0, 0, 0 };
            // One free point cannot cover two staged points, and the refusal leaves attributes and
            // free points as they were.
            Assert.Equal(BuyResult.NotEnoughEchoes, Leveling.TryLevelUp(st, staged, 0, s));
            Assert.Equal(new[] { 5, 5, 5, 5, 5 }, st.Attrs);
            Assert.Equal(1, st.FreePoints);
            st.Echoes = 4100; // one paid point at echo level 2
            Assert.Equal(BuyResult.Ok, Leveling.TryLevelUp(st, staged, 0, s));
            // The purse ends at exactly 0 and the free point is gone too: the free point was used
            // first, then one paid point.
            Assert.Equal(0, st.Echoes);
            Assert.Equal(0, st.FreePoints);
            Assert.Equal(new[] { 6, 6, 5, 5, 5 }, st.Attrs);
            // Two points placed and none free: 2 + 0 + 1 = 3.
            Assert.Equal(3, Leveling.EchoLevel(st, s));
            var free = new EinherjarState { FreePoints = 3 };
            // One staged point with free points on hand costs nothing and uses up one free point.
            Assert.Equal(BuyResult.Ok, Leveling.TryLevelUp(free, new[] { 0, 0, 1, 0, 0 }, 0, s));
            Assert.Equal(2, free.FreePoints);
        }

        [Fact]
        public void CurveIsPiecewiseAndDrivesTheBonuses()
        {
            // Curve maps an attribute value to a fraction: 0 at 3, then 0.55, 0.725 and 0.95 at
            // 20, 30 and 50, reaching 1 by 70.
            Assert.Equal(0, Leveling.Curve(3, s));
            Assert.Equal(0.55, Leveling.Curve(20, s), 9);
            Assert.Equal(0.725, Leveling.Curve(30, s), 9);
            Assert.Equal(0.95, Leveling.Curve(50, s), 9);
            Assert.Equal(1, Leveling.Curve(70, s));
            // The first three attributes sit at different points of the curve, and all three
            // bonuses are checked on this one state.
            var st = new EinherjarState { Attrs = new[] { 20, 40, 60, 5, 5 } };
            Assert.Equal(66, Leveling.BonusHp(st, s), 9);
            Assert.Equal(54, Leveling.BonusStamina(st, s), 9);
            Assert.Equal(135, Leveling.BonusCarry(st, s), 9);
        }

        [Fact]
        public void RespecReturnsPlacedPointsAndRaisesTheNextPrice()
        {
            // A state with nothing placed has nothing to return, so it is refused however rich it
            // is.
            Assert.Equal(BuyResult.NotEligible, Leveling.TryRespecAttributes(new EinherjarState { Echoes = 99999 }, 0, s));
            var st = new EinherjarState { Attrs = new[] { 10, 5, 7, 5, 5 }, FreePoints = 1, Echoes = 9999 };
            // The first respec costs 10000, so a purse one Echo short is refused and nothing
            // changes.
            Assert.Equal(10000, Leveling.AttrRespecCost(st, 0, s));
            Assert.Equal(BuyResult.NotEnoughEchoes, Leveling.TryRespecAttributes(st, 0, s));
            Assert.Equal(new[] { 10, 5, 7, 5, 5 }, st.Attrs);
            st.Echoes = 10000;
            Assert.Equal(BuyResult.Ok, Leveling.TryRespecAttributes(st, 0, s));
            Assert.Equal(new[] { 5, 5, 5, 5, 5 }, st.Attrs);
            // The points placed above 5 come back as free points, added to the one already free: 5
            // + 2 + 1 = 8.
            Assert.Equal(8, st.FreePoints);
            Assert.Equal(9, Leveling.EchoLevel(st, s));
            Assert.Equal(0, st.Echoes);
            // The respec count has gone up, so the next respec costs 15000.
            Assert.Equal(15000, Leveling.AttrRespecCost(st, 0, s));
        }

        [Fact]
        public void MigrateRefundsTheLegacyLaddersOnceAsOneSequence()
        {
            // LegacyVigor 2 and LegacyMight 1 make three steps refunded as one run; 34725 Echoes
            // for 3.4725 hours comes to 10000 Echoes an hour, and the refund leaves Debt alone.
            var st = new EinherjarState { LegacyVigor = 2, LegacyMight = 1, Debt = 5, Echoes = 1 };
            // UpgradeHours 0, 1 and 2 at tier 0: 1, 1.15 and 1.3225 hours.
            Assert.Equal(34725, Leveling.Migrate(st, 0, s));
            Assert.Equal(34726, st.Echoes);
            Assert.Equal(5, st.Debt);
            Assert.True(st.Migrated);
            Assert.Equal(0, st.LegacyVigor + st.LegacyMight);
            st.LegacyInsight = 3;
            // Once Migrated is set, new legacy values are ignored: the refund is 0 and the purse
            // stays the same.
            Assert.Equal(0, Leveling.Migrate(st, 0, s));
            Assert.Equal(34726, st.Echoes);
        }
    }
}
