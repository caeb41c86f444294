/*
 * Checks ItemValuation, which prices an item from its recipe, the shop hours of its raw materials
 * and the requested quality and amount, and which finds an item's tier from the tiers of its
 * ingredients. A small recipe table with a negative line and a two-recipe cycle is the test data
 * for both.
 */
using System.Collections.Generic;
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class ItemValuationTests
    {
        /// <summary>
        /// Club has a negative Wood line and an Iron line at quality 2; A and B each use the other,
        /// forming a cycle.
        /// </summary>
        private static readonly Dictionary<string, Ingredient[]> Recipes = new Dictionary<string, Ingredient[]>
        {
            ["Club"] = new[] { new Ingredient("Wood", 4, 1), new Ingredient("Iron", 2, 2), new Ingredient("Wood", -3, 1) },
            ["Sword"] = new[] { new Ingredient("Iron", 1, 1), new Ingredient("Club", 1, 1) },
            ["A"] = new[] { new Ingredient("B", 1, 1), new Ingredient("Wood", 1, 1) },
            ["B"] = new[] { new Ingredient("A", 1, 1) },
        };

        /// <summary>
        /// Tiers are known only for Wood (0) and Iron (3); unitHours can replace the hours per unit
        /// of each material.
        /// </summary>
        private static ItemValuation Make(System.Func<string, double> unitHours = null) => new ItemValuation(
            p => Recipes.TryGetValue(p, out var r) ? r : null,
            p => p == "Wood" ? 0 : p == "Iron" ? 3 : (int?)null,
            new BalanceSettings(), unitHours);

        [Fact]
        public void ValueAddsIngredientsUpToTheQualityAndCutsRawMaterials()
        {
            var v = Make();
            // Wood: 0.005 h at 100/h = 50; Iron: 0.005 h at 450/h = 225.
            Assert.Equal(100, v.Value("Wood", 1, 10), 6);
            Assert.Equal(50, v.CraftValue("Wood"), 6);
            // At quality 1 only the four Wood count and the negative line is skipped (200);
            // quality 2 adds two Iron (200 + 450 = 650); quality 0 counts as 1, giving 2 × 200.
            Assert.Equal(200, v.CraftValue("Club"), 6);
            Assert.Equal(650, v.Value("Club", 2, 1), 6);
            Assert.Equal(400, v.Value("Club", 0, 2), 6);
            // Sword is one Iron plus one Club: 225 + 200; an amount of 0, a null name or an
            // unknown item are worth 0.
            Assert.Equal(425, v.Value("Sword", 1, 1), 6);
            Assert.Equal(0, v.Value("Club", 1, 0));
            Assert.Equal(0, v.Value(null, 1, 1));
            Assert.Equal(0, v.CraftValue("Unknown"));
            // Doubling Iron's hours per unit doubles its worth from 225 to 450.
            Assert.Equal(450, Make(p => p == "Iron" ? 0.01 : 0.005).CraftValue("Iron"), 6);
        }

        [Fact]
        public void TierComesFromQualityOneIngredientsAndCyclesEnd()
        {
            var v = Make();
            // Iron's tier comes straight from the table; Club takes only its quality 1
            // ingredients, so its Iron is skipped and its tier is Wood's 0.
            Assert.Equal(3, v.TierOf("Iron"));
            Assert.Equal(0, v.TierOf("Club"));
            // Sword takes the highest tier among its ingredients, Iron's 3; unknown and empty
            // names have no tier.
            Assert.Equal(3, v.TierOf("Sword"));
            Assert.Null(v.TierOf("Unknown"));
            Assert.Null(v.TierOf(""));
            // The A ↔ B loop is cut off instead of recursing, so A's tier and value come from its
            // Wood alone.
            Assert.Equal(0, v.TierOf("A"));
            Assert.Equal(50, v.CraftValue("A"), 6);
        }
    }
}
