using System;
using System.Collections.Generic;
using System.Linq;

namespace Einherjar.Core
{
    // --- WEAPON SCALING: attribute, letter grade and tier ---
    //
    // A weapon's requirement grows with its tier:   Req(tier) = ReqBase + ReqPerTier * tier
    // Damage multiplier from the effective attribute E:
    //   E < Req  -> UnderReqDamage
    //   E >= Req -> 1 + ScaleMax * letter * (Curve(E) - Curve(Req))

    public class ScalingRule
    {
        public Attr? Attribute { get; set; }
        public string Letter { get; set; }
        public bool Exempt { get; set; }
        public int? Tier { get; set; }
    }

    public class ScalingFile
    {
        public Dictionary<string, ScalingRule> Families { get; set; }
        public Dictionary<string, ScalingRule> Overrides { get; set; }
    }

    public static class WeaponScaling
    {
        public const int MaxTier = 7;

        private static ScalingRule R(Attr a, string letter) => new ScalingRule { Attribute = a, Letter = letter };

        /// Built-in families (case-insensitive keys, "Unarmed"/"Magic" included).
        public static System.Collections.Generic.Dictionary<string, ScalingRule> DefaultFamilies => new System.Collections.Generic.Dictionary<string, ScalingRule>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Clubs"] = R(Attr.Might, "B"), ["Axes"] = R(Attr.Might, "C"),
            ["Polearms"] = R(Attr.Might, "C"), ["Shield"] = R(Attr.Might, "-"),
            ["Swords"] = R(Attr.Finesse, "C"), ["Knives"] = R(Attr.Finesse, "B"),
            ["Spears"] = R(Attr.Finesse, "C"), ["Bows"] = R(Attr.Finesse, "B"),
            ["Crossbows"] = R(Attr.Finesse, "D"), ["Unarmed"] = R(Attr.Finesse, "C"),
            ["Magic"] = R(Attr.Arcana, "B"),
        };

        /// <summary>
        /// The length check is needed because Contains accepts substrings: "AB" appears inside
        /// "SABCDE-" but is not a grade.
        /// </summary>
        public static bool IsLetter(string letter) =>
            letter != null && "SABCDE-".Contains(letter.Trim().ToUpperInvariant()) && letter.Trim().Length == 1;

        /// Letter grade -> coefficient. '-' / other: 0.
        public static double LetterCoef(string letter)
        {
            // Null, "-" and any unknown letter give 0. DamageMultiplier is then exactly 1 at or
            // above the requirement, while the under-requirement penalty still applies.
            switch ((letter ?? "").Trim().ToUpperInvariant())
            {
                case "S": return 1.00;
                case "A": return 0.85;
                case "B": return 0.70;
                case "C": return 0.50;
                case "D": return 0.30;
                case "E": return 0.15;
                default: return 0.0;
            }
        }

        /// Requirement: Req(tier) = ReqBase + ReqPerTier * tier (negative tiers count as 0).
        public static int Requirement(int tier, BalanceSettings s) => s.ReqBase + s.ReqPerTier * Math.Max(0, tier);

        /// Effective attribute value; Might with a two-handed grip is scaled by TwoHandFactor.
        public static double Effective(Attr a, int value, bool gripped, BalanceSettings s) =>
            a == Attr.Might && gripped ? value * s.TwoHandFactor : value;

        /// Damage multiplier: below the requirement UnderReqDamage; otherwise 1 + ScaleMax * letter * (Curve(E) - Curve(Req)).
        public static double DamageMultiplier(double effective, int requirement, double letterCoef, BalanceSettings s) =>
            effective < requirement
                ? s.UnderReqDamage
                : 1.0 + s.ScaleMax * letterCoef *
                  Math.Max(0, Leveling.Curve(effective, s) - Leveling.Curve(requirement, s));

        /// Attack stamina multiplier: UnderReqStamina below the requirement; otherwise 1.
        public static double StaminaMultiplier(double effective, int requirement, BalanceSettings s) =>
            effective < requirement ? s.UnderReqStamina : 1.0;

        /// Block power multiplier: UnderReqBlock below the requirement; otherwise 1.
        public static double BlockMultiplier(double effective, int requirement, BalanceSettings s) =>
            effective < requirement ? s.UnderReqBlock : 1.0;

        /// Tier inference: the highest tier whose median damage the given damage reaches,
        /// within the tolerance.
        public static int GuessTier(double damage, System.Collections.Generic.IDictionary<int, double> medianByTier, BalanceSettings s)
        {
            // Tier 0 is the answer whenever nothing qualifies, including a null or empty table.
            int best = 0;
            if (medianByTier == null) return best;
            foreach (System.Collections.Generic.KeyValuePair<int, double> kv in medianByTier)
                if (kv.Value > 0 && damage >= kv.Value * (1 - s.TierGuessTolerance) && kv.Key > best)
                    best = kv.Key;
            return best; // 0 = no observations yet: normal ramp.
        }

        /// Median; the average of the two middle values for even counts.
        public static double Median(System.Collections.Generic.IEnumerable<double> values)
        {
            // Sorts a copy; a null or empty input gives 0. [3, 1, 4, 2] sorts to [1, 2, 3, 4],
            // giving (2 + 3) / 2 = 2.5.
            double[] v = (values ?? System.Linq.Enumerable.Empty<double>()).OrderBy(x => x).ToArray();
            if (v.Length == 0) return 0;
            return v.Length % 2 == 1 ? v[v.Length / 2] : (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2.0;
        }
    }
}
