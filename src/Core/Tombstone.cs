using System;

namespace Einherjar.Core
{
    // --- DEATH & RETURN economy (calculation-only; the gameplay layer applies it) ---

    public static class Tombstone
    {
        /// <summary>
        /// Negative values are treated as 0, and halves round away from zero, so 2.5 becomes 3 and
        /// a cost is never negative.
        /// </summary>
        private static long Round(double v) =>
            (long)Math.Round(Math.Max(0, v), MidpointRounding.AwayFromZero);

        /// TOLL: a portion of the given worth, capped per world tier.
        public static long Toll(double value, int worldTier, BalanceSettings s) =>
            Math.Min(Round(value * s.TollFactor), Balance.Price(s.TollCapH, worldTier, s));

        /// Cost of recovering at a shrine: the toll scaled by the shrine factor.
        public static long ShrineRecoverCost(double value, int worldTier, BalanceSettings s) =>
            Round(Toll(value, worldTier, s) * s.ShrineRecoverFactor);

        /// Deducts the cost from the player's Echoes; a non-positive cost is always paid.
        public static bool TryPay(EinherjarState st, long cost)
        {
            // A zero or negative cost succeeds without touching Echoes.
            if (cost <= 0) return true;
            if (st.Echoes < cost) return false;
            st.Echoes -= cost;
            return true;
        }

        /// SACRIFICE: a small portion of the worth of an item. The cap per world tier
        /// keeps sacrifices from becoming an unbounded Echo income.
        public static long SacrificeReward(double value, int worldTier, BalanceSettings s) =>
            Math.Min(Round(value * s.SacrificeFactor), Balance.Price(s.SacrificeCapH, worldTier, s));

        /// <summary>
        /// A stored time of 0 or less means no sacrifice yet. The cooldown is given in minutes; 60L
        /// keeps the seconds arithmetic in long.
        /// </summary>
        public static bool CanSacrifice(EinherjarState st, long nowUnix, BalanceSettings s) =>
            st.LastSacrificeUnix <= 0 || nowUnix - st.LastSacrificeUnix >= s.SacrificeCooldownMin * 60L;
    }
}
