/*
 * Checks how EinherjarState turns into the string dictionary the save uses and back, how loading
 * clamps or replaces bad and missing values, and how earned echoes first repay debt while keeping
 * the fractional part.
 */
using System.Collections.Generic;
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class EinherjarStateTests
    {
        /// <summary>
        /// Default settings supply the fallbacks and limits that loading applies.
        /// </summary>
        private readonly BalanceSettings s = new BalanceSettings();

        [Fact]
        public void SaveAndLoadKeepEveryField()
        {
            // Every field gets a value other than its default, so a field lost in the round trip
            // would show up.
            var st = new EinherjarState
            {
                Echoes = 1234, EchoFrac = 0.1, ChargesBought = 2, PotencySteps = 3, FlaskLeft = 4,
                LegacyVigor = 1, LegacyEndurance = 2, LegacyMight = 3, LegacyInsight = 4, Migrated = true,
                FreePoints = 4, AttrRespecs = 3, Rebirths = 2, Respecs = 6, LostXp = 900, LostXpBuyable = true,
                DiscoveredBiomes = 1 | 8 | 512, MarkId = "m-9", MarkEchoes = 70, MarkXp = 80, Debt = 15,
                LastSacrificeUnix = 1700000000, NewestTomb = null, Messages = "a,b", Attrs = new[] { 6, 7, 8, 9, 10 },
            };
            var d = st.ToDictionary();
            // Keys take the "Einherjar." prefix; the old Vigor value keeps its own key, and Attrs
            // index 2 is saved as Attr.Might.
            Assert.Equal("1", d["Einherjar.Vigor"]);
            Assert.Equal("8", d["Einherjar.Attr.Might"]);
            var back = EinherjarState.FromDictionary(d, s);
            // A null NewestTomb comes back as an empty string; every other field returns
            // unchanged.
            Assert.Equal(
                new object[] { 1234L, 0.1, 2, 3, 4, 1, 2, 3, 4, true, 4, 3, 2, 6, 900L, true, 1 | 8 | 512, "m-9", 70L, 80L, 15L, 1700000000L, "", "a,b" },
                new object[] { back.Echoes, back.EchoFrac, back.ChargesBought, back.PotencySteps, back.FlaskLeft,
                    back.LegacyVigor, back.LegacyEndurance, back.LegacyMight, back.LegacyInsight, back.Migrated,
                    back.FreePoints, back.AttrRespecs, back.Rebirths, back.Respecs, back.LostXp, back.LostXpBuyable,
                    back.DiscoveredBiomes, back.MarkId, back.MarkEchoes, back.MarkXp, back.Debt,
                    back.LastSacrificeUnix, back.NewestTomb, back.Messages });
            Assert.Equal(new[] { 6, 7, 8, 9, 10 }, back.Attrs);
        }

        [Fact]
        public void LoadClampsOutOfRangeValuesAndFallsBack()
        {
            var custom = new BalanceSettings { FlaskBaseCharges = 4 };
            // With no data, or with an empty dictionary, FlaskLeft starts from the settings'
            // FlaskBaseCharges.
            Assert.Equal(4, EinherjarState.FromDictionary(null, custom).FlaskLeft);
            Assert.Equal(4, EinherjarState.FromDictionary(new Dictionary<string, string>(), custom).FlaskLeft);

            var st = EinherjarState.FromDictionary(new Dictionary<string, string>
            {
                ["Einherjar.Echoes"] = "-5", ["Einherjar.EchoFrac"] = "1", ["Einherjar.Debt"] = "x",
                ["Einherjar.ChargesBought"] = "4294967297", ["Einherjar.FlaskLeft"] = "99", ["Einherjar.PotencySteps"] = "-2",
                ["Einherjar.Vigor"] = "25", ["Einherjar.Rebirths"] = "11", ["Einherjar.LostXpBuyable"] = "2",
                ["Einherjar.LastSacrificeUnix"] = "-9", ["Einherjar.Attr.Vitality"] = "70", ["Einherjar.Attr.Might"] = "1",
                ["Einherjar.FreePoints"] = "3",
            }, s);
            // Negative echoes and an unreadable debt become 0, and a fraction of 1 is not kept;
            // ChargesBought, FlaskLeft and Rebirths are cut to their caps, and a negative potency
            // or sacrifice time becomes 0.
            Assert.Equal(0, st.Echoes);
            Assert.Equal(0, st.EchoFrac);
            Assert.Equal(0, st.Debt);
            Assert.Equal(7, st.ChargesBought);
            Assert.Equal(10, st.FlaskLeft);
            Assert.Equal(0, st.PotencySteps);
            Assert.Equal(EinherjarState.LegacyMaxSteps, st.LegacyVigor);
            Assert.Equal(10, st.Rebirths);
            // Only "1" would set the flag, so "2" reads as false.
            Assert.False(st.LostXpBuyable);
            Assert.Equal(0, st.LastSacrificeUnix);
            // Vitality 70 is cut to 60 and Might 1 is raised to 5, as are the missing attributes;
            // the cut refunds points but the raise costs none.
            Assert.Equal(new[] { 60, 5, 5, 5, 5 }, st.Attrs);
            Assert.Equal(13, st.FreePoints); // 3 stored + 10 clawed back from Vitality

            var huge = EinherjarState.FromDictionary(new Dictionary<string, string> { ["Einherjar.Attr.Fortitude"] = "1000" }, s);
            // A huge Fortitude refunds 275 points, not the 940 that cutting it to 60 alone would
            // free.
            Assert.Equal(275, huge.FreePoints);
        }

        [Fact]
        public void EarningsRepayTheDebtAndKeepTheFraction()
        {
            var st = new EinherjarState { Debt = 3, EchoFrac = 0.4 };
            // 0.4 + 5.7 = 6.1: 6 whole echoes, of which 3 repay the debt, leaving 3 echoes and 0.1
            // over.
            st.AddEchoes(5.7);
            Assert.Equal(0, st.Debt);
            Assert.Equal(3, st.Echoes);
            Assert.Equal(0.1, st.EchoFrac, 9);
            // NaN, infinity and negative amounts are ignored and change nothing.
            st.AddEchoes(double.NaN);
            st.AddEchoes(double.PositiveInfinity);
            st.AddEchoes(-4);
            Assert.Equal(3, st.Echoes);
            Assert.Equal(0.1, st.EchoFrac, 9);
            var dust = new EinherjarState();
            // Ten additions of 0.1 make one whole echo, and the floating-point remainder stays
            // near zero.
            for (int i = 0; i < 10; i++) dust.AddEchoes(0.1);
            Assert.Equal(1, dust.Echoes);
            Assert.InRange(dust.EchoFrac, 0, 1e-6);
        }
    }
}
