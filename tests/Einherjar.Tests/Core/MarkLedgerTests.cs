/*
 * Covers MarkLedger's death and recovery bookkeeping. OnDeath moves the carried Echoes and a share
 * of experience into a DeathDrop and gives up the standing mark, Placed records the new mark, and
 * TryRecover pays a mark out only for its own id and only once.
 */
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class MarkLedgerTests
    {
        [Fact]
        public void DeathDropsThePurseAndForfeitsTheStandingMark()
        {
            var st = new EinherjarState { Echoes = 500, EchoFrac = 0.5, Debt = 7, MarkId = "old", MarkEchoes = 40, MarkXp = 120 };
            // A 0.25 share of 1000 experience gives 250, and the fractional EchoFrac is dropped
            // instead of being paid out.
            var d = MarkLedger.OnDeath(st, 1000, 0.25);
            Assert.Equal(500, d.Echoes);
            Assert.Equal(250, d.Xp);
            Assert.Equal("old", d.OldMarkIdToDestroy);
            Assert.True(d.SpawnMark);
            // The old mark's experience turns into LostXp that can be bought back, while Debt is
            // left as it was.
            Assert.Equal(120, st.LostXp);
            Assert.True(st.LostXpBuyable);
            Assert.Equal(0, st.Echoes);
            Assert.Equal(0, st.EchoFrac);
            Assert.Equal(7, st.Debt);
            Assert.Equal("", st.MarkId);
            Assert.Equal(0, st.MarkEchoes);

            // No earlier mark: the lost experience stays; nothing carried spawns no mark.
            st.LostXp = 33;
            // Negative experience and an empty purse leave nothing to carry, so no mark is
            // spawned.
            d = MarkLedger.OnDeath(st, -5, 0.5);
            Assert.False(d.SpawnMark);
            Assert.Equal(33, st.LostXp);
            // A share above 1 still yields only the 100 experience there is.
            Assert.Equal(100, MarkLedger.OnDeath(st, 100, 3).Xp);
        }

        [Fact]
        public void RecoverBanksThroughTheDebtOnlyForTheCurrentMark()
        {
            var st = new EinherjarState { Debt = 20 };
            Assert.False(MarkLedger.TryRecover(st, "", 50, 0));
            MarkLedger.Placed(st, "m1", new DeathDrop { Echoes = 50, Xp = 9 });
            Assert.Equal(50, st.MarkEchoes);
            Assert.Equal(9, st.MarkXp);
            Assert.False(MarkLedger.TryRecover(st, "m2", 50, 9));
            Assert.Equal("m1", st.MarkId);
            // The 50 recovered Echoes pay off the 20 of Debt first, and the remaining 30 reach the
            // purse.
            Assert.True(MarkLedger.TryRecover(st, "m1", 50, 9));
            Assert.Equal(0, st.Debt);
            Assert.Equal(30, st.Echoes);
            Assert.Equal("", st.MarkId);
            Assert.Equal(0, st.MarkXp);
            Assert.False(MarkLedger.TryRecover(st, "m1", 50, 9));
        }
    }
}
