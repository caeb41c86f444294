/*
 * Checks the sell side of EchoMarket, boss-key unlocking on EinherjarState and BossUnlocks, and
 * that every default data file embedded in Catalog parses with no error or warning. The sell tests
 * follow a price from its basis (SellBasis), through upgrades and durability (SellUnit), to the
 * rounded total (SellTotal), all under default BalanceSettings.
 */
using System.Collections.Generic;
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests.Core
{
    public class SellSideTests
    {
        private static readonly BalanceSettings S = new BalanceSettings();

        [Fact]
        public void SellBasisPaysTheRateOfPriceOrOfCraftValueWhereLower()
        {
            // Known value 40: buys for 80, sells for a quarter of that.
            Assert.Equal(20, EchoMarket.SellBasis(80, 40, false, S), 6);
            // A floor-priced or hour-priced item pays back only its crafting; none pays nothing.
            Assert.Equal(1, EchoMarket.SellBasis(20, 2, false, S), 6);
            // A craft value of 0 pays nothing back, even against a price of 500.
            Assert.Equal(0, EchoMarket.SellBasis(500, 0, false, S), 6);
            // A guessed tier is paid from its price.
            Assert.Equal(25, EchoMarket.SellBasis(100, 0, true, S), 6);
        }

        [Fact]
        public void SellUnitAddsTheUpgradeAndScalesByDurability()
        {
            // With the second argument at 12 and durability at 1, 0.25 × 2 × 12 = 6 is added to
            // the basis of 20, giving 26.
            Assert.Equal(20 + 0.25 * 2 * 12, EchoMarket.SellUnit(20, 12, 1, S), 6);
            // With nothing added, a durability of 0.5 halves the basis: 20 × 0.5 = 10.
            Assert.Equal(10, EchoMarket.SellUnit(20, 0, 0.5, S), 6);
        }

        [Fact]
        public void SellTotalRoundsDownAndMayBeZero()
        {
            // SellTotal rounds 0.3 down to 0 while Total rounds the same unit up to 1; 0.75 × 10 =
            // 7.5 goes down to 7, and zero units pay 0.
            Assert.Equal(0, EchoMarket.SellTotal(0.3, 1));
            Assert.Equal(1, EchoMarket.Total(0.3, 1));
            Assert.Equal(7, EchoMarket.SellTotal(0.75, 10));
            Assert.Equal(0, EchoMarket.SellTotal(5, 0));
        }

        [Fact]
        public void ConfirmIgnoresADoubleClick()
        {
            // A second click 0.1 s after the first is refused, and one a full second later is
            // accepted.
            Assert.False(EchoMarket.ConfirmAccepted(10f, 10.1f));
            Assert.True(EchoMarket.ConfirmAccepted(10f, 11f));
        }

        [Fact]
        public void BossKeysUnlockOnceAndSurviveTheSave()
        {
            var st = new EinherjarState();
            // Unlocking ignores case, so the upper-case key counts as a duplicate and is refused.
            Assert.True(st.UnlockBoss("defeated_eikthyr"));
            Assert.False(st.UnlockBoss("DEFEATED_EIKTHYR"));
            Assert.True(st.UnlockBoss("defeated_gdking"));

            // A round trip through ToDictionary and FromDictionary keeps both keys, and two keys
            // give tier 2.
            var back = EinherjarState.FromDictionary(st.ToDictionary(), S);
            HashSet<string> keys = BossUnlocks.Parse(back.BossKeys);
            Assert.Equal(2, keys.Count);
            Assert.Equal(2, BossUnlocks.Tier(keys, null));
            Assert.False(back.UnlockBoss("defeated_gdking"));
        }

        [Fact]
        public void EveryEmbeddedDefaultParses()
        {
            // Each parse reports through its out string, and some also through a warnings list;
            // null and empty mean there was no error or warning.
            Assert.NotEmpty(Catalog.ParseMerchant(Catalog.DefaultText("merchant.yaml"), out string e1));
            Assert.Null(e1);
            BossList bosses = Catalog.ParseBosses(Catalog.DefaultText("bosses.yaml"), out string e2);
            Assert.Null(e2);
            Assert.NotEmpty(bosses.Lords);
            Assert.NotEmpty(bosses.MiniBosses);
            // Copper is given tier 1 in the embedded items file.
            Assert.Equal(1, Catalog.ParseItemTiers(Catalog.DefaultText("items.yaml"), out string e3)["Copper"]);
            Assert.Null(e3);
            ScalingFile scaling = Catalog.ParseScaling(Catalog.DefaultText("weapons.yaml"), out string e4, out List<string> w4);
            Assert.Null(e4);
            Assert.Empty(w4);
            Assert.True(scaling.Overrides["SwordCheat"].Exempt);
            Assert.Equal(Attr.Arcana, scaling.Families["Magic"].Attribute);
            EquipLoadFile load = Catalog.ParseEquipLoad(Catalog.DefaultText("weights.yaml"), out string e5, out List<string> w5);
            Assert.Null(e5);
            Assert.Empty(w5);
            Assert.NotEmpty(load.Overrides);
            ShopFile shop = Catalog.ParseShop(Catalog.DefaultText("shop.yaml"), out string e6, out List<string> w6);
            Assert.Null(e6);
            Assert.Empty(w6);
            Assert.NotEmpty(shop.Materials);
            Assert.Contains("SwordCheat", shop.Blocked);
        }
    }
}
