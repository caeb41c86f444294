/*
 * Tests Shop pricing and buying. Cost prices each purchase from its own counter in EinherjarState,
 * Can checks eligibility, caps and funds, and TryBuy runs the same checks before it charges and
 * applies the purchase. A refused purchase is shown to leave both the purse and the counters
 * untouched.
 */
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class ShopTests
    {
        private readonly BalanceSettings s = new BalanceSettings();

        [Fact]
        public void EachPurchaseIsPricedFromItsOwnCount()
        {
            var st = new EinherjarState { ChargesBought = 2, PotencySteps = 1, Rebirths = 3, Respecs = 2 };
            // The first charge costs 3300 and the first rebirth 100000 (see the budget below); two
            // charges already bought raise the charge to 5577, and three rebirths raise the
            // rebirth to 337500.
            Assert.Equal(5577, Shop.Cost(Purchase.FlaskCharge, st, 0, s));
            Assert.Equal(6500, Shop.Cost(Purchase.FlaskPotency, st, 0, s));
            Assert.Equal(337500, Shop.Cost(Purchase.Rebirth, st, 0, s));
            Assert.Equal(20000, Shop.Cost(Purchase.Respec, st, 0, s));
            // BuyBack is priced by the tier argument, 15000 at tier 0 and 27000 at tier 1, and not
            // by any counter.
            Assert.Equal(15000, Shop.Cost(Purchase.BuyBack, st, 0, s));
            Assert.Equal(27000, Shop.Cost(Purchase.BuyBack, st, 1, s));
            // An unknown purchase is priced at -1.
            Assert.Equal(-1, Shop.Cost((Purchase)99, st, 0, s));
        }

        [Fact]
        public void TryBuyChecksTheRulesThenChargesAndApplies()
        {
            const long rich = 100000000;
            // Seven charges or seven potency steps is the cap, however full the purse.
            Assert.Equal(BuyResult.AtCap, Shop.TryBuy(Purchase.FlaskCharge, new EinherjarState { ChargesBought = 7, Echoes = rich }, 0, s));
            Assert.Equal(BuyResult.AtCap, Shop.TryBuy(Purchase.FlaskPotency, new EinherjarState { PotencySteps = 7, Echoes = rich }, 0, s));
            // Rebirth's extra argument must reach 30, so 29 is refused.
            Assert.Equal(BuyResult.NotEligible, Shop.TryBuy(Purchase.Rebirth, new EinherjarState { Echoes = rich }, 0, s, 29));
            // Ten rebirths is the cap, even when the extra argument is 99.
            Assert.Equal(BuyResult.AtCap, Shop.Can(Purchase.Rebirth, new EinherjarState { Rebirths = 10, Echoes = rich }, 0, s, 99));
            // Without LostXpBuyable there is nothing to buy back.
            Assert.Equal(BuyResult.NotEligible, Shop.Can(Purchase.BuyBack, new EinherjarState { Echoes = rich }, 0, s));

            var st = new EinherjarState { Echoes = 3299, LostXp = 500, LostXpBuyable = true };
            Assert.Equal(BuyResult.NotEnoughEchoes, Shop.Can(Purchase.FlaskCharge, st, 0, s));
            Assert.Equal(BuyResult.NotEnoughEchoes, Shop.TryBuy(Purchase.FlaskCharge, st, 0, s));
            Assert.Equal(3299, st.Echoes);
            Assert.Equal(0, st.ChargesBought);

            // This is just enough for a charge (3300), a buy-back (15000) and a rebirth (100000)
            // in that order, so the purse ends at 0.
            st.Echoes = 3300 + 15000 + 100000;
            Assert.Equal(BuyResult.Ok, Shop.TryBuy(Purchase.FlaskCharge, st, 0, s));
            Assert.Equal(1, st.ChargesBought);
            Assert.Equal(4, st.FlaskLeft);
            Assert.Equal(BuyResult.Ok, Shop.TryBuy(Purchase.BuyBack, st, 0, s));
            Assert.False(st.LostXpBuyable);
            // Buying back clears the flag but leaves the LostXp figure in place.
            Assert.Equal(500, st.LostXp);
            Assert.Equal(BuyResult.Ok, Shop.TryBuy(Purchase.Rebirth, st, 0, s, 30));
            Assert.Equal(1, st.Rebirths);
            Assert.Equal(0, st.Echoes);

            // Charging 0 succeeds, and a negative amount is refused.
            Assert.True(Shop.Charge(st, 0));
            Assert.False(Shop.Charge(new EinherjarState { Echoes = 5 }, -1));
        }
    }
}
