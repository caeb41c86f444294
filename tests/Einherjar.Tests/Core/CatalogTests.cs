/*
 * Feeds YAML text to each Catalog parser and checks what is kept, clamped, warned about or
 * replaced on bad input: merchant stock, boss lists, item tiers, shop settings, equip load
 * overrides and weapon scaling. Broken or empty documents give an error and empty or default
 * results, while a bad single entry becomes a warning and the rest of the file is kept.
 */
using System.Linq;
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void MerchantKeepsValidItemsAndStocksByKey()
        {
            // Only Coins and Wood survive: Stone has amount 0, the fourth entry has no prefab,
            // Resin has 0 hours and the last entry is null, all without an error.
            var items = Catalog.ParseMerchant(
                "- prefab: Coins\n  amount: 10\n  hours: 0.5\n  requiredKey: defeated_eikthyr\n" +
                "- prefab: Wood\n  amount: 5\n  hours: 0.1\n  requiredKey: ~\n" +
                "- prefab: Stone\n  amount: 0\n  hours: 1\n" +
                "- amount: 1\n  hours: 1\n" +
                "- prefab: Resin\n  amount: 1\n  hours: 0\n" +
                "- ~\n", out var error);
            Assert.Null(error);
            Assert.Equal(new[] { "Coins", "Wood" }, items.Select(i => i.Prefab));
            // A null `~` required key is read as an empty string.
            Assert.Equal("", items[1].RequiredKey);
            // Wood needs no key, so it is always stocked; Coins appears only when the callback
            // accepts its key, and a null list stocks nothing.
            Assert.Equal(new[] { "Wood" }, Catalog.Available(items, k => false).Select(i => i.Prefab));
            Assert.Equal(2, Catalog.Available(items, k => k == "defeated_eikthyr").Count());
            Assert.Empty(Catalog.Available(null, k => true));

            // Malformed YAML gives an empty list and an error instead of throwing.
            Assert.Empty(Catalog.ParseMerchant("- prefab: [", out error));
            Assert.NotNull(error);
        }

        [Fact]
        public void BossesAndItemTiersFallBackWhenBroken()
        {
            // Either list is enough by itself; the missing one comes back empty, not null.
            var b = Catalog.ParseBosses("lords: [Troll]", out var error);
            Assert.Null(error);
            Assert.Equal(new[] { "Troll" }, b.Lords);
            Assert.Empty(b.MiniBosses);
            b = Catalog.ParseBosses("miniBosses: [Skeleton]", out error);
            Assert.Null(error);
            Assert.Empty(b.Lords);
            // An unknown key, malformed YAML, a comment-only document and blank text each give an
            // error and two empty lists.
            foreach (var bad in new[] { "other: 1", "lords: [", "# only a comment", "  " })
            {
                b = Catalog.ParseBosses(bad, out error);
                Assert.NotNull(error);
                Assert.Empty(b.Lords);
                Assert.Empty(b.MiniBosses);
            }

            var tiers = Catalog.ParseItemTiers("materials:\n  Wood: 0\n  Iron: 9\n", out error);
            Assert.Null(error);
            Assert.Equal(9, tiers["Iron"]);
            // A document without a materials map gives an empty result and this exact message.
            Assert.Empty(Catalog.ParseItemTiers("items: {}", out error));
            Assert.Equal("no 'materials' map", error);
        }

        [Fact]
        public void ShopAndEquipLoadWarnPerEntry()
        {
            // Material keys are lowercased and Iron's 9 comes back as 7; blocked names are trimmed
            // and lowercased, and the empty name is dropped.
            var f = Catalog.ParseShop(
                "materials: { Iron: 9 }\nblocked: [' Coins ', '']\nminutes: { Wood: '0', Bad: 'x' }\n" +
                "hours: { Sword: '0', Axe: '1.5' }\ntiers: { Axe: -2, Club: 3 }\n", out var error, out var warnings);
            Assert.Null(error);
            Assert.Equal(7, f.Materials["iron"]);
            Assert.Single(f.Blocked);
            Assert.Contains("coins", f.Blocked);
            // A zero is kept in minutes but dropped in hours, and a non-number in minutes is
            // dropped; Axe's negative tier rises to 0.
            Assert.Equal(0, f.Minutes["Wood"]);
            Assert.False(f.Minutes.ContainsKey("Bad"));
            Assert.Equal(1.5, f.Hours["Axe"]);
            Assert.False(f.Hours.ContainsKey("Sword"));
            Assert.Equal(0, f.Tiers["Axe"]);
            Assert.Equal(3, f.Tiers["Club"]);
            // The three warnings are counted across all sections of the one file.
            Assert.Equal(3, warnings.Count);
            // A non-numeric material fails the whole file with an error instead of a warning,
            // while empty text parses with no error.
            Assert.Empty(Catalog.ParseShop("materials: { Iron: heavy }", out error, out _).Materials);
            Assert.NotNull(error);
            Catalog.ParseShop("", out error, out _);
            Assert.Null(error);

            // Keys are lowercased; "heavy" and "-1" are dropped, leaving one override alongside
            // two warnings.
            var load = Catalog.ParseEquipLoad("overrides:\n  ArmorIronChest: 0.5\n  Cape: heavy\n  Helm: '-1'\n", out error, out warnings);
            Assert.Null(error);
            Assert.Equal(0.5, load.Overrides["armorironchest"]);
            Assert.Single(load.Overrides);
            Assert.Equal(2, warnings.Count);
            // Without an overrides map the result is empty and an error is set; blank text is not
            // an error.
            Assert.Empty(Catalog.ParseEquipLoad("nope: 1", out error, out _).Overrides);
            Assert.NotNull(error);
            Catalog.ParseEquipLoad(" ", out error, out _);
            Assert.Null(error);
        }

        [Fact]
        public void ScalingMergesOntoFreshDefaults()
        {
            // Family names match regardless of case (axes updates Axes), a letter Z is refused and
            // Clubs keeps B while still taking Finesse, and Hammers is not a known family, so it
            // is not added.
            var f = Catalog.ParseScaling(
                "families:\n  axes: { letter: A }\n  Clubs: { letter: Z, attribute: Finesse }\n  Hammers: { letter: B }\n" +
                "overrides:\n  MyAxe: { letter: Q, tier: 9, exempt: true }\n", out var error, out var warnings);
            Assert.Null(error);
            Assert.Equal("A", f.Families["Axes"].Letter);
            Assert.Equal(Attr.Might, f.Families["Axes"].Attribute);
            Assert.Equal("B", f.Families["Clubs"].Letter);
            Assert.Equal(Attr.Finesse, f.Families["Clubs"].Attribute);
            Assert.False(f.Families.ContainsKey("Hammers"));
            // Override names are looked up regardless of case; the letter Q is refused and left
            // null, tier 9 is clamped to 7, and four warnings cover the refused values.
            var o = f.Overrides["MYAXE"];
            Assert.Null(o.Letter);
            Assert.Equal(7, o.Tier);
            Assert.True(o.Exempt);
            Assert.Equal(4, warnings.Count);

            // Broken YAML returns fresh defaults, so Axes shows C again and the A from the
            // previous parse does not carry over.
            f = Catalog.ParseScaling("families: [", out error);
            Assert.NotNull(error);
            Assert.Equal("C", f.Families["Axes"].Letter);
            Assert.Empty(f.Overrides);
            Catalog.ParseScaling("other: 1", out error);
            Assert.Equal("no 'families' or 'overrides' map", error);
        }
    }
}
