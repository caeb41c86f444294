using System;
using System.Collections.Generic;
using System.Linq;

namespace Einherjar.Core
{
    /// <summary>
    /// The Echo market: what an item is worth in Echoes, from its material value or its tier, and the item-name search.
    /// </summary>
    public static class EchoMarket
    {
        /// <summary>Echo price of one unit: the material value times ShopMarkup, or ShopGuessH at the tier when the value is only guessed; never below ShopMinH at the tier.</summary>
        public static double UnitPrice(double materialValue, int tier, bool guessed, BalanceSettings s)
        {
            double floor = PriceOfHours(s.ShopMinH, tier, s);
            // A guessed value ignores materialValue and charges ShopGuessH at the tier.
            if (guessed) return Math.Max(floor, PriceOfHours(s.ShopGuessH, tier, s));
            // The material value is already in Echoes and is only marked up. A negative value
            // counts as 0, so the floor applies. For example, a value of 40 gives 80, above the
            // tier-0 floor of 0.002 * 100 * 100 = 20.
            return Math.Max(floor, Math.Max(0, materialValue) * s.ShopMarkup);
        }

        /// <summary>Hours of work for one unit: the shop file's minutes for the prefab, or ShopDefaultMinutes, divided by 60.</summary>
        public static double UnitHours(string prefab, ShopFile f, BalanceSettings s)
        {
            // A null prefab, a null file or a missing entry falls back to ShopDefaultMinutes. An
            // entry of 0 minutes makes the unit free of work.
            double minutes = f != null && prefab != null && f.Minutes.TryGetValue(prefab, out double m) ? m : s.ShopDefaultMinutes;
            return minutes / 60.0;
        }

        /// <summary>Echo price of a span of work at a tier: the hours at the tier's income, times the Echo scale.</summary>
        public static double PriceOfHours(double hours, int tier, BalanceSettings s)
        {
            return hours * s.IncomePerHour[Balance.ClampTier(tier, s)] * s.EchoScale;
        }

        /// <summary>What a whole purchase costs: unit price times amount, at least 1.</summary>
        public static long Total(double unitPrice, int amount)
        {
            // An amount below 1 counts as 1, and the total never drops below 1. For example, a
            // unit price of 0.3 rounds to 0, which is raised to 1.
            return Math.Max(1L, (long)Math.Round(unitPrice * Math.Max(1, amount), MidpointRounding.AwayFromZero));
        }

        /// <summary>What one unit sells for: SellRate of its buy price, but of its marked-up craft value where that is lower
        /// (a floor-priced or hour-priced item pays back only its crafting). A guessed tier has no craft value to trust.</summary>
        public static double SellBasis(double unitPrice, double craftValue, bool guessed, BalanceSettings s)
        {
            return s.SellRate * (guessed ? unitPrice : Math.Min(unitPrice, Math.Max(0, craftValue) * s.ShopMarkup));
        }

        /// <summary>What one carried unit sells for: its basis plus its quality's upgrade value at the same rate, times its remaining durability share.</summary>
        public static double SellUnit(double sellBasis, double upgradeValue, double health, BalanceSettings s)
        {
            return (sellBasis + s.SellRate * s.ShopMarkup * upgradeValue) * health;
        }

        /// <summary>What selling count units pays: whole Echoes only, rounded down, so it may be 0 (unlike Total).</summary>
        public static long SellTotal(double unit, int count)
        {
            return Math.Max(0L, (long)Math.Floor(unit * Math.Max(0, count)));
        }

        /// <summary>Whether the second click of a sell-all "Sure?" counts: it must come at least 0.3 s after the first, so a double-click sells nothing.</summary>
        public static bool ConfirmAccepted(double armedAt, double now)
        {
            return now - armedAt >= 0.3;
        }

        /// <summary>The tier unlock rule: an item is buyable at world_tier >= its tier.</summary>
        public static bool Unlocked(int itemTier, int worldTier)
        {
            return itemTier <= worldTier;
        }

        /// <summary>Tier guess for an unresolved item from its strongest stat against the medians per tier; null when there is nothing to compare.</summary>
        public static int? GuessTier(double stat, IDictionary<int, double> medianByTier, BalanceSettings s)
        {
            // A stat of 0 or less, or an empty median table, gives no guess rather than tier 0.
            return stat <= 0 || medianByTier == null || medianByTier.Count == 0
                ? (int?)null
                : WeaponScaling.GuessTier(stat, medianByTier, s);
        }

        /// <summary>Name search: every word of the query must appear in the name (case-insensitive); an empty query matches everything.</summary>
        public static bool Matches(string name, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            // Words are split on spaces only. A missing name matches no non-empty query.
            return !string.IsNullOrEmpty(name)
                && query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .All(word => name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
