/*
 * Tests WeaponScaling: scaling letters and their coefficients, the attribute requirement for each
 * tier, two-handed Might, the damage, stamina and block multipliers around the requirement, and
 * guessing a tier from an item's value.
 */
using System.Collections.Generic;
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class WeaponScalingTests
    {
        private readonly BalanceSettings s = new BalanceSettings();

        [Fact]
        public void LettersRequirementAndTwoHandedMight()
        {
            // Letters are trimmed and read regardless of case, and "-" counts as a letter; several
            // characters, empty, null and letters out of range do not.
            Assert.True(WeaponScaling.IsLetter(" b "));
            Assert.True(WeaponScaling.IsLetter("-"));
            Assert.False(WeaponScaling.IsLetter("AB"));
            Assert.False(WeaponScaling.IsLetter(""));
            Assert.False(WeaponScaling.IsLetter("Z"));
            Assert.False(WeaponScaling.IsLetter(null));
            Assert.Equal(0.85, WeaponScaling.LetterCoef("a"));
            Assert.Equal(0, WeaponScaling.LetterCoef("-"));
            Assert.Equal(0, WeaponScaling.LetterCoef(null));
            // Tier 2 needs 13, and a negative tier stops at 5.
            Assert.Equal(13, WeaponScaling.Requirement(2, s));
            Assert.Equal(5, WeaponScaling.Requirement(-3, s));
            // Two-handed use raises effective Might by half (10 to 15) and leaves the other
            // attributes alone.
            Assert.Equal(15, WeaponScaling.Effective(Attr.Might, 10, true, s));
            Assert.Equal(10, WeaponScaling.Effective(Attr.Might, 10, false, s));
            Assert.Equal(10, WeaponScaling.Effective(Attr.Finesse, 10, true, s));
        }

        [Fact]
        public void MultipliersAroundTheRequirement()
        {
            // One point short already gives the whole penalty: damage and block x0.6, stamina
            // x1.5.
            Assert.Equal(0.6, WeaponScaling.DamageMultiplier(12, 13, 0.7, s));
            Assert.Equal(1.5, WeaponScaling.StaminaMultiplier(12, 13, s));
            Assert.Equal(0.6, WeaponScaling.BlockMultiplier(12, 13, s));
            Assert.Equal(1, WeaponScaling.DamageMultiplier(13, 13, 0.7, s));
            Assert.Equal(1, WeaponScaling.StaminaMultiplier(13, 13, s));
            Assert.Equal(1, WeaponScaling.BlockMultiplier(13, 13, s));
            Assert.Equal(1 + 0.6 * 0.7 * (0.9 - 0.55 * 8 / 15), WeaponScaling.DamageMultiplier(40, 13, 0.7, s), 9);
            // A coefficient of 0 turns off any bonus above the requirement.
            Assert.Equal(1, WeaponScaling.DamageMultiplier(40, 13, 0, s));
        }

        [Fact]
        public void TierGuessWithinToleranceAndMedian()
        {
            var medians = new Dictionary<int, double> { [3] = 200, [1] = 50, [2] = 100, [5] = 0 };
            // The default tolerance lets 90 reach tier 2's median of 100, but 89 falls back to
            // tier 1; 10 is below every tier, and null medians give 0.
            Assert.Equal(2, WeaponScaling.GuessTier(90, medians, s));
            Assert.Equal(1, WeaponScaling.GuessTier(89, medians, s));
            Assert.Equal(0, WeaponScaling.GuessTier(10, medians, s));
            Assert.Equal(0, WeaponScaling.GuessTier(1000, null, s));
            // An even count takes the average of the middle two (2 and 3), an odd count takes the
            // middle value, and null gives 0.
            Assert.Equal(2.5, WeaponScaling.Median(new double[] { 3, 1, 4, 2 }));
            Assert.Equal(3, WeaponScaling.Median(new double[] { 5, 1, 3 }));
            Assert.Equal(0, WeaponScaling.Median(null));
        }
    }
}
