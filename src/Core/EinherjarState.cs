using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Einherjar.Core
{
    /// <summary>
    /// Persistent run state – echoes, shop levels, attributes, rebirths, the lost-XP debt, plus three small runtime values (flask left, newest
    /// tomb, buffered messages). Serialised to a flat dictionary under the "Einherjar." prefix so it rides Valheim's character save. Missing or
    /// unparsable keys come back as defaults.
    /// </summary>
    public class EinherjarState
    {
        /// <summary>Echoes earned but not yet spent. Never drops below zero.</summary>
        public long Echoes;

        /// <summary>
        /// Fractional part of "Echoes", in [0, 1). Fractional earnings accrue here and spill into Echoes once they reach a whole echo.
        /// </summary>
        public double EchoFrac;

        /// <summary>Extra flask charges bought so far, on top of the base count.</summary>
        public int ChargesBought;

        /// <summary>Potency steps bought so far, each raising the flask's heal rate.</summary>
        public int PotencySteps;

        /// <summary>Legacy Vigor ladder rank, converted to echoes by Leveling.Migrate.</summary>
        public int LegacyVigor;

        /// <summary>Legacy Endurance ladder rank, converted to echoes by Leveling.Migrate.</summary>
        public int LegacyEndurance;

        /// <summary>Legacy Might ladder rank, converted to echoes by Leveling.Migrate.</summary>
        public int LegacyMight;

        /// <summary>Legacy Insight ladder rank, converted to echoes by Leveling.Migrate.</summary>
        public int LegacyInsight;

        /// <summary>Rank cap on each legacy attribute ladder.</summary>
        public const int LegacyMaxSteps = 20;

        /// <summary>Whether the legacy ladders have been converted to echoes.</summary>
        public bool Migrated;

        /// <summary>Unallocated attribute points.</summary>
        public int FreePoints;

        /// <summary>Attribute respecs bought so far; each raises the next one's cost.</summary>
        public int AttrRespecs;

        /// <summary>Rebirth stacks bought.</summary>
        public int Rebirths;

        /// <summary>Respecs bought so far; each raises the next one's price.</summary>
        public int Respecs;

        /// <summary>Experience lost on death.</summary>
        public long LostXp;

        /// <summary>True while the lost experience can still be bought back.</summary>
        public bool LostXpBuyable;

        /// <summary>How many distinct biomes have been discovered.</summary>
        public int DiscoveredBiomes;

        /// <summary>Id of the world's current death mark, empty for none.</summary>
        public string MarkId = "";

        /// <summary>Echoes carried by the current death mark.</summary>
        public long MarkEchoes;

        /// <summary>Experience carried by the current death mark.</summary>
        public long MarkXp;

        /// <summary>Echo debt; earnings repay it before they reach Echoes.</summary>
        public long Debt;

        /// <summary>
        /// Saved and restored as is; a negative stored value loads as 0.
        /// </summary>
        public long LastSacrificeUnix;

        /// <summary>Flask charges left.</summary>
        public int FlaskLeft = 3;

        /// <summary>Attribute ranks, one per ladder.</summary>
        public int[] Attrs = { 5, 5, 5, 5, 5 };

        /// <summary>
        /// Saved verbatim; null is written as an empty string.
        /// </summary>
        public string NewestTomb = "";

        /// <summary>
        /// Saved verbatim; null is written as an empty string.
        /// </summary>
        public string Messages = "";

        /// <summary>Bosses this player helped put down, as comma-joined keys (BossUnlocks.Parse/Join).</summary>
        public string BossKeys = "";

        /// <summary>Records a boss key; true only when it was new.</summary>
        public bool UnlockBoss(string key)
        {
            HashSet<string> keys = BossUnlocks.Parse(BossKeys);
            if (!keys.Add(key)) return false;
            BossKeys = BossUnlocks.Join(keys);
            return true;
        }

        /// <summary>Charge ceiling at the current charge purchases: the base charges plus bought extras.</summary>
        public int MaxCharges(BalanceSettings s)
        {
            return s.FlaskBaseCharges + ChargesBought;
        }

        /// <summary>The flask's current heal rate: the base rate grown by the potency steps, capped.</summary>
        public double Potency(BalanceSettings s)
        {
            // Capped at PotencyMax even while steps remain below MaxPotencySteps. Example: base 1,
            // step 0.25 and 3 steps give 1.75 unless PotencyMax is lower.
            return Math.Min(s.PotencyMax, s.PotencyBase + s.PotencyStep * PotencySteps);
        }

        /// <summary>
        /// Bank earnings: whole echoes repay the debt first and then go to Echoes; the fraction is kept.
        /// </summary>
        public void AddEchoes(double amount)
        {
            // Non-positive, NaN and infinite earnings are dropped before EchoFrac is touched.
            // Otherwise EchoFrac would turn NaN or infinite for good.
            if (amount <= 0 || double.IsNaN(amount) || double.IsInfinity(amount))
                return;
            EchoFrac += amount;
            // The 1e-9 absorbs floating-point dust that leaves the sum just under a whole echo.
            long whole = (long)Math.Floor(EchoFrac + 1e-9);
            // When the 1e-9 nudge floors a sum like 2.9999999999 up to 3, the subtraction leaves a
            // tiny negative. Clamping keeps EchoFrac in [0, 1).
            EchoFrac = Math.Max(0, EchoFrac - whole);
            // Example: Debt 3, EchoFrac 0.4 and an earning of 5.7 make 6.1. That gives whole 6: 3
            // repay the debt, 3 reach Echoes and 0.1 stays in EchoFrac.
            long repay = Math.Min(whole, Debt);
            Debt -= repay;
            Echoes += whole - repay;
        }

        /// <summary>Flatten to string pairs for Player.SetCustomData, keys under the "Einherjar." prefix.</summary>
        public Dictionary<string, string> ToDictionary()
        {
            // EchoFrac is written with "R" so the fraction round-trips exactly. Flags are written
            // as "1"/"0" and null strings as "", the forms FromDictionary parses back.
            var d = new Dictionary<string, string>
            {
                [P + "Echoes"] = Echoes.ToString(C),
                [P + "EchoFrac"] = EchoFrac.ToString("R", C),
                [P + "ChargesBought"] = ChargesBought.ToString(C),
                [P + "PotencySteps"] = PotencySteps.ToString(C),
                [P + "FlaskLeft"] = FlaskLeft.ToString(C),
                [P + "Vigor"] = LegacyVigor.ToString(C),
                [P + "Endurance"] = LegacyEndurance.ToString(C),
                [P + "Might"] = LegacyMight.ToString(C),
                [P + "Insight"] = LegacyInsight.ToString(C),
                [P + "Rebirths"] = Rebirths.ToString(C),
                [P + "Respecs"] = Respecs.ToString(C),
                [P + "LostXp"] = LostXp.ToString(C),
                [P + "LostXpBuyable"] = LostXpBuyable ? "1" : "0",
                [P + "DiscoveredBiomes"] = DiscoveredBiomes.ToString(C),
                [P + "MarkId"] = MarkId ?? "",
                [P + "MarkEchoes"] = MarkEchoes.ToString(C),
                [P + "MarkXp"] = MarkXp.ToString(C),
                [P + "Debt"] = Debt.ToString(C),
                [P + "LastSacrificeUnix"] = LastSacrificeUnix.ToString(C),
                [P + "NewestTomb"] = NewestTomb ?? "",
                [P + "Messages"] = Messages ?? "",
                [P + "BossKeys"] = BossKeys ?? "",
                [P + "Migrated"] = Migrated ? "1" : "0",
                [P + "AttrRespecs"] = AttrRespecs.ToString(C),
                [P + "FreePoints"] = FreePoints.ToString(C)
            };
            for (int i = 0; i < Attrs.Length; i++)
                d[P + "Attr." + (Attr)i] = Attrs[i].ToString(C);
            return d;
        }

        /// <summary>Rebuild from a saved dictionary; missing or unparsable keys fall back to defaults and values are clamped to their ranges. Attribute ranks above AttrMax return to the free pool, which is capped at the full ladder span.</summary>
        public static EinherjarState FromDictionary(IDictionary<string, string> d, BalanceSettings s)
        {
            long L(string k, long def)
            {
                if (d.TryGetValue(P + k, out string v) && long.TryParse(v, NumberStyles.Integer, C, out long r))
                {
                    return r;
                }
                return def;
            }
            int I(string k, int def, int min, int max)
            {
                // Clamps in long before narrowing, so an out-of-range saved value lands on min or
                // max instead of wrapping.
                return (int)Math.Max(min, Math.Min(max, L(k, def)));
            }
            string S(string k)
            {
                return d.TryGetValue(P + k, out string v) && v != null
                    ? v
                    : "";
            }
            // FlaskLeft starts at FlaskBaseCharges, not the field's default of 3. So a null
            // dictionary yields base charges and default attributes.
            var st = new EinherjarState { FlaskLeft = s.FlaskBaseCharges };
            // The local functions above touch d only when called, so this check still comes before
            // any lookup.
            if (d == null)
            {
                return st;
            }
            st.Echoes = Math.Max(0, L("Echoes", 0));
            // Only a fraction in [0, 1) is accepted. Anything else, including 1 or more, resets to
            // 0 rather than spilling into Echoes.
            st.EchoFrac = d.TryGetValue(P + "EchoFrac", out string fv)
                          && double.TryParse(fv, NumberStyles.Float, C, out double fd) && fd >= 0 && fd < 1
                              ? fd
                              : 0;
            st.ChargesBought = I("ChargesBought", 0, 0, s.FlaskMaxCharges - s.FlaskBaseCharges);
            st.PotencySteps = I("PotencySteps", 0, 0, s.MaxPotencySteps);
            // Must run after the ChargesBought line. MaxCharges reads the already-clamped
            // ChargesBought to cap the charges left.
            st.FlaskLeft = I("FlaskLeft", s.FlaskBaseCharges, 0, st.MaxCharges(s));
            st.LegacyVigor = I("Vigor", 0, 0, LegacyMaxSteps);
            st.LegacyEndurance = I("Endurance", 0, 0, LegacyMaxSteps);
            st.LegacyMight = I("Might", 0, 0, LegacyMaxSteps);
            st.LegacyInsight = I("Insight", 0, 0, LegacyMaxSteps);
            st.Rebirths = I("Rebirths", 0, 0, s.RebirthMaxStacks);
            st.Respecs = I("Respecs", 0, 0, System.Int32.MaxValue);
            st.LostXp = Math.Max(0, L("LostXp", 0));
            // Only a stored value parsing to 1 reads as true, matching the "1"/"0" that
            // ToDictionary writes.
            st.LostXpBuyable = L("LostXpBuyable", 0) == 1;
            st.DiscoveredBiomes = (int)L("DiscoveredBiomes", 0);
            st.MarkId = S("MarkId");
            st.MarkEchoes = Math.Max(0, L("MarkEchoes", 0));
            st.MarkXp = Math.Max(0, L("MarkXp", 0));
            st.Debt = Math.Max(0, L("Debt", 0));
            st.LastSacrificeUnix = Math.Max(0, L("LastSacrificeUnix", 0));
            st.NewestTomb = S("NewestTomb");
            st.Messages = S("Messages");
            st.BossKeys = S("BossKeys");
            st.Migrated = L("Migrated", 0) == 1;
            st.AttrRespecs = I("AttrRespecs", 0, 0, System.Int32.MaxValue);
            // Free points can never exceed every ladder's full span. Example: AttrStart 5, AttrMax
            // 40 and five ladders cap them at 175. Math.Max keeps the pool at 0 when AttrMax is
            // below AttrStart.
            int pool = Math.Max(0, (s.AttrMax - s.AttrStart) * Leveling.Count);
            st.Attrs = new int[Leveling.Count];
            // Ranks stored above AttrMax are clamped and their excess returned to the free pool.
            long clawed = 0;
            for (int i = 0; i < st.Attrs.Length; i++)
            {
                // Read unclamped to measure the excess. Ranks below AttrStart are raised to it
                // without drawing on the pool.
                long raw = L("Attr." + (Attr)i, s.AttrStart);
                if (raw > s.AttrMax)
                    clawed += raw - s.AttrMax;
                st.Attrs[i] = I("Attr." + (Attr)i, s.AttrStart, s.AttrStart, s.AttrMax);
            }
            // Example: a stored rank of 45 with AttrMax 40 loads as 40 and adds 5 free points,
            // subject to the pool cap.
            long storedFree = Math.Max(0, L("FreePoints", 0)) + clawed;
            st.FreePoints = (int)Math.Min(pool, storedFree);
            return st;
        }

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        private const string P = "Einherjar.";
    }

    /// <summary>Per-item load overrides, keyed by name without regard to case.</summary>
    public class EquipLoadFile
    {
        /// <summary>
        /// Names differing only in case share one entry.
        /// </summary>
        public Dictionary<string, double> Overrides { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Equipment load: the character's load cap and the load classes that set the roll factors.
    /// </summary>
    public static class EquipLoad
    {
        /// <summary>The character's load cap: LoadBase plus LoadGrowth scaled by the attribute curve.</summary>
        public static double MaxLoad(EinherjarState st, BalanceSettings s)
        {
            // Uses the same attribute curve as the attribute bonuses. The cap therefore runs from
            // LoadBase at AttrStart up to LoadBase + LoadGrowth at AttrMax.
            return s.LoadBase + s.LoadGrowth * Leveling.Curve(st.Attrs[(int)Attr.Fortitude], s);
        }

        /// <summary>Armor's load contribution, weighted by the class its movement modifier falls in.</summary>
        public static double ArmorLoad(double armor, double movement, BalanceSettings s)
        {
            // Heavy is tested first, so a modifier at or below HeavyMovementAt counts as heavy
            // even though it is negative. Any other negative modifier is medium, and zero or
            // positive is light. Negative armor contributes 0.
            return Math.Max(0, armor)
                   * (movement <= s.HeavyMovementAt
                          ? s.HeavyArmorLoad
                          : movement < 0
                              ? s.MediumArmorLoad
                              : s.LightArmorLoad);
        }

        /// <summary>Load as a fraction of the cap. A non-positive cap reads as infinite, so every load is Overloaded.</summary>
        public static double Ratio(double load, double max)
        {
            return max > 0 ? load / max : Double.PositiveInfinity;
        }

        /// <summary>
        /// The load class: overloaded above 1, heavy from HeavyFrom, medium from LightBelow, light below.
        /// </summary>
        public static LoadClass Classify(double load, double max, BalanceSettings s)
        {
            double r = Ratio(load, max);
            // The overload edge is strict, so a ratio of exactly 1 is still Heavy. The heavy-first
            // order relies on LightBelow < HeavyFrom from SettingsValid. Example: a load of 30
            // against 60 is 0.5, which is Medium with LightBelow 0.3 and HeavyFrom 0.7.
            return r > 1.0
                       ? LoadClass.Overloaded
                       : r >= s.HeavyFrom ? LoadClass.Heavy : r >= s.LightBelow ? LoadClass.Medium : LoadClass.Light;
        }

        /// <summary>Class after removing and adding the given loads.</summary>
        public static LoadClass Preview(double current, double removed, double added, double max, BalanceSettings s)
        {
            return Classify(current - removed + added, max, s);
        }

        public static RollFactors Roll(LoadClass c, BalanceSettings s)
        {
            switch (c)
            {
                case LoadClass.Light:
                    return new RollFactors {
                        Speed = s.LightRollSpeed,
                        Distance = s.LightRollDistance,
                        Invincible = s.LightInvincible,
                        Stamina = s.LightRollStamina,
                        CanRoll = true
                    };
                case LoadClass.Heavy:
                    return new RollFactors {
                        Speed = s.HeavyRollSpeed,
                        Distance = s.HeavyRollDistance,
                        Invincible = s.HeavyInvincible,
                        Stamina = s.HeavyRollStamina,
                        CanRoll = true
                    };
                // Overloaded forbids the roll; its factors stay neutral.
                case LoadClass.Overloaded:
                    return new RollFactors { Speed = 1, Distance = 1, Invincible = 1, Stamina = 1, CanRoll = false };
                // Medium lands here: neutral factors with rolling allowed.
                default:
                    return new RollFactors { Speed = 1, Distance = 1, Invincible = 1, Stamina = 1, CanRoll = true };
            }
        }
    }

    /// <summary>
    /// Scales the roll speed by a load factor while rolling and divides the scale back out once the roll is over.
    /// </summary>
    public static class RollSpeed
    {
        private static bool Same(float a, float b)
        {
            return Math.Abs(a - b) < 0.0001f;
        }

        /// <summary>
        /// Returns the speed the game should read. <paramref name="lastWritten" /> is the caller's memory of the last scaled value (start it at -1: no scale applied).
        /// </summary>
        public static float Apply(float current, ref float lastWritten, double factor, bool inRoll)
        {
            // Speeds below 0.01 pass through unscaled, leaving the memory untouched.
            if (current < 0.01f)
            {
                return current;
            }
            if (inRoll)
            {
                // Scaling only when current differs from lastWritten keeps the factor from
                // compounding. Once the game reads back last frame's written value, that value is
                // returned unchanged. Example: speed 2 and factor 1.5 give 3 and remember 3, and
                // while the game keeps reporting 3, 3 is returned. A factor of exactly 1 writes
                // nothing, so the memory stays -1.
                return factor != 1 && !Same(current, lastWritten)
                           ? (lastWritten = current * (float)factor)
                           : current;
            }
            // Outside the roll: if the game still reads our scaled value, divide the scale back out; then forget it.
            if (lastWritten < 0)
            {
                return current;
            }
            // Only a value still equal to the written one is divided back; a speed the game has
            // set since is kept. The caller must pass the same factor as during the roll. Example:
            // 3 / 1.5 restores 2.
            float fix = Same(current, lastWritten)
                            ? current / (float)factor
                            : current;
            // Cleared in both branches, so the next roll starts from a fresh scale.
            lastWritten = -1;
            return fix;
        }
    }

    /// <summary>
    /// One recipe ingredient: the item prefab, its amount, and the quality level it belongs to.
    /// </summary>
    public struct Ingredient
    {
        /// <summary>Item prefab name.</summary>
        public string Prefab;

        public double Amount;

        public int ForQuality;

        public Ingredient(string prefab, double amount, int forQuality)
        {
            Prefab = prefab;
            Amount = amount;
            ForQuality= forQuality;
        }
    }

    /// <summary>
    /// Echo value of items: tiered materials by their tier's income rate, crafted items by the value of their recipe's ingredients. Recipe cycles read as zero; results are memoised.
    /// </summary>
    public class ItemValuation
    {
        private readonly Func<string, IReadOnlyList<Ingredient>> _recipeOf;

        private readonly Func<string, int?> _tierOf;

        private readonly BalanceSettings _s;

        /// <summary>Optional per-prefab hours for tiered materials; UnitH when absent.</summary>
        private readonly Func<string, double> _unitHours;

        private readonly Dictionary<string, double> _memo = new Dictionary<string, double>();

        private readonly Dictionary<string, int?> _tierMemo = new Dictionary<string, int?>();

        private readonly HashSet<string> _visiting = new HashSet<string>();

        public ItemValuation(Func<string, IReadOnlyList<Ingredient>> recipeOf, Func<string, int?> tierOf,
            BalanceSettings s, Func<string, double> unitHours = null)
        {
            _recipeOf = recipeOf;
            _tierOf = tierOf;
            _s = s;
            _unitHours = unitHours;
        }

        /// <summary>Echo value of a stack: the unit value at the given quality times the stack size, tiered materials scaled by RawMaterialFactor.</summary>
        public double Value(string prefab, int quality, int stack)
        {
            if (string.IsNullOrEmpty(prefab) || stack <= 0)
            {
                return 0;
            }
            // Qualities below 1 are valued as 1.
            double unit = Unit(prefab, Math.Max(1, quality));
            if (_tierOf(prefab).HasValue)
            {
                // The raw-material factor applies only at this top level. Tiered materials inside
                // a recipe are valued through Unit without it.
                unit *= _s.RawMaterialFactor;
            }
            return unit * stack;
        }

        /// <summary>Value of one quality-1 copy, without the raw-material factor.</summary>
        public double CraftValue(string prefab)
        {
            return string.IsNullOrEmpty(prefab)
                       ? 0
                       : Unit(prefab, 1);
        }

        /// <summary>Tier of a prefab: its own material tier, else the highest tier among its quality-1 ingredients.</summary>
        public int? TierOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            int? fixedTier = _tierOf(prefab);
            if (fixedTier.HasValue)
            {
                return fixedTier;
            }
            if (_tierMemo.TryGetValue(prefab, out int? known))
            {
                return known;
            }
            // Shares _visiting with Unit. A prefab met again on the current path reads as having
            // no tier.
            if (!_visiting.Add(prefab))
            {
                return null;
            }
            int? best = null;
            IReadOnlyList<Ingredient> recipe = _recipeOf(prefab);
            if (recipe != null)
            {
                foreach (Ingredient ing in recipe)
                {
                    // Only quality-1 ingredients set the tier; upgrade ingredients never raise it.
                    if (ing.ForQuality != 1)
                    {
                        continue;
                    }
                    int? t = TierOf(ing.Prefab);
                    if (t.HasValue && (!best.HasValue || t.Value > best.Value))
                    {
                        best = t;
                    }
                }
            }
            _visiting.Remove(prefab);
            // Memoised even when null, so a prefab with no tiered ingredient isn't searched again.
            _tierMemo[prefab] = best;
            return best;
        }

        /// <summary>Value of one unit at the given quality: tiered materials from hours times the tier's income rate, other items from their ingredients up to that quality. Cycles read as 0; quality 1 is memoised.</summary>
        private double Unit(string prefab, int quality)
        {
            int? tier = _tierOf(prefab);
            if (tier.HasValue)
            {
                double hours = _unitHours != null
                                   ? _unitHours(prefab)
                                   : _s.UnitH;
                // Tiered materials end the recursion: their recipe is never read and their value
                // doesn't depend on quality.
                return hours * _s.IncomePerHour[Balance.ClampTier(tier.Value, _s)] * _s.EchoScale;
            }
            // Only quality 1 is memoised, because ingredients are always valued at quality 1.
            // Higher qualities are recomputed on each call.
            if (quality == 1 && _memo.TryGetValue(prefab, out double known))
            {
                return known;
            }
            // A prefab already on the current path is a cycle and adds 0 to its caller. Nothing is
            // memoised on this path.
            if (!_visiting.Add(prefab))
            {
                return 0;
            }
            double costs = 0;
            IReadOnlyList<Ingredient> recipe = _recipeOf(prefab);
            if (recipe != null)
            {
                foreach (Ingredient ing in recipe)
                {
                    // Ingredients of every quality up to the requested one add up. Example:
                    // quality-1 ingredients worth 6 and quality-2 ingredients worth 10 give 16 at
                    // quality 2 and 6 at quality 1. Non-positive amounts are skipped.
                    if (ing.ForQuality <= quality && ing.Amount > 0)
                    {
                        costs += ing.Amount * Unit(ing.Prefab, 1);
                    }
                }
            }
            // Removed before returning, so a later, separate lookup of the same prefab isn't taken
            // for a cycle.
            _visiting.Remove(prefab);
            if (quality == 1)
            {
                _memo[prefab] = costs;
            }
            return costs;
        }
    }

    /// <summary>
    /// Attribute ladders: echo level, point prices, staged level-ups, the attribute curve, respecs
    /// and the legacy migration.
    /// </summary>
    public static class Leveling
    {
        /// <summary>Number of attribute ladders.</summary>
        public const int Count = 5;

        /// <summary>The echo level: one plus the placed and the free points.</summary>
        public static int EchoLevel(EinherjarState st, BalanceSettings s)
        {
            return 1 + Placed(st, s) + st.FreePoints;
        }

        /// <summary>Points placed above AttrStart across all ladders.</summary>
        public static int Placed(EinherjarState st, BalanceSettings s)
        {
            return st.Attrs.Sum(v => v - s.AttrStart);
        }

        /// <summary>Price of staging <paramref name="points" />: points covered by the free pool are free, the rest are priced level by level from the current echo level.</summary>
        public static long StagedPrice(EinherjarState st, int points, int tier, BalanceSettings s)
        {
            // Free points cover the first staged points, and the rest are priced from the current
            // echo level upward. Example: 8 placed and 2 free give level 11. Staging 5 uses the 2
            // free points and pays LevelCost at levels 11, 12 and 13.
            return StagedCost(EchoLevel(st, s), Math.Max(0, points - st.FreePoints), tier, s);
        }

        /// <summary>Cost of one point at the given echo level: LevelH grown by LevelGrowth per level above 1.</summary>
        public static long LevelCost(int level, int tier, BalanceSettings s)
        {
            // Level 1 costs exactly LevelH hours before pricing, and each level above it
            // multiplies by LevelGrowth. Example: LevelH 2 and growth 1.1 make level 3 cost 2.42
            // hours, priced at the tier.
            return Balance.Price(s.LevelH * Math.Pow(s.LevelGrowth, Math.Max(0, level - 1)), tier, s);
        }

        /// <summary>Sum of LevelCost over <paramref name="points" /> consecutive levels starting at <paramref name="level" />.</summary>
        public static long StagedCost(int level, int points, int tier, BalanceSettings s)
        {
            long total = 0L;
            // Zero or negative points cost 0.
            for (int j = 0; j < points; j++)
            {
                total += LevelCost(level + j, tier, s);
            }
            return total;
        }

        /// <summary>Buys a staged allocation, one entry per ladder: NotEligible for a malformed or empty vector, AtCap when a ladder would pass AttrMax, NotEnoughEchoes when broke. Free points are used first.</summary>
        public static BuyResult TryLevelUp(EinherjarState st, int[] staged, int tier, BalanceSettings s)
        {
            // The vector is checked before cap and price, so no rejection charges anything.
            if (staged == null || staged.Length != Count || staged.Any(v => v < 0) || staged.Sum() == 0)
            {
                return BuyResult.NotEligible;
            }
            for (int i = 0; i < Count; i++)
            {
                if (st.Attrs[i] + staged[i] > s.AttrMax)
                {
                    return BuyResult.AtCap;
                }
            }

            int total = staged.Sum();
            // Priced before FreePoints changes, since StagedPrice reads the current free pool and
            // echo level. A refused charge leaves the state untouched.
            if (!Shop.Charge(st, StagedPrice(st, total, tier, s)))
            {
                return BuyResult.NotEnoughEchoes;
            }
            // Consumes at most the staged count from the free pool. The paid remainder raises the
            // echo level through Placed.
            st.FreePoints -= Math.Min(st.FreePoints, total);
            for (int i = 0; i < Count; i++)
            {
                st.Attrs[i] += staged[i];
            }
            return BuyResult.Ok;
        }

        /// <summary>Piecewise-linear attribute curve: 0 at AttrStart, Curve1Value at Curve1At, Curve2Value at Curve2At, 1 at AttrMax.</summary>
        public static double Curve(double attr, BalanceSettings s)
        {
            double[] x = { s.AttrStart, s.Curve1At, s.Curve2At, s.AttrMax };
            double[] y = { 0.0, s.Curve1Value, s.Curve2Value, 1.0 };
            // Ranks at or below AttrStart give 0, and ranks past AttrMax give 1. The divisions
            // rely on strictly rising breakpoints, which SettingsValid enforces. Example:
            // AttrStart 5 and Curve1At 15 with Curve1Value 0.5 give 0.25 at rank 10.
            if (attr <= x[0])
            {
                return 0;
            }
            for (int i = 1; i < x.Length; i++)
            {
                if (attr <= x[i])
                {
                    return y[i - 1] + (y[i] - y[i - 1]) * (attr - x[i - 1]) / (x[i] - x[i - 1]);
                }
            }
            return 1;
        }

        private static double AttrCurve(EinherjarState st, Attr a, BalanceSettings s)
        {
            return Curve(st.Attrs[(int)a], s);
        }

        /// <summary>Vitality's bonus max health.</summary>
        public static double BonusHp(EinherjarState st, BalanceSettings s)
        {
            return s.VitalityHp * AttrCurve(st, Attr.Vitality, s);
        }

        /// <summary>Fortitude's bonus stamina.</summary>
        public static double BonusStamina(EinherjarState st, BalanceSettings s)
        {
            return s.FortitudeStamina * AttrCurve(st, Attr.Fortitude, s);
        }

        /// <summary>Fortitude's bonus carry weight.</summary>
        public static double BonusCarry(EinherjarState st, BalanceSettings s)
        {
            return s.FortitudeCarry * AttrCurve(st, Attr.Fortitude, s);
        }

        /// <summary>
        /// Converts and zeroes the old "Einherjar.Vigor"/"Endurance"/"Might"/"Insight" ladders into echoes at the tier's upgrade prices and marks the state migrated. No-op on an already-migrated record.
        /// </summary>
        public static long Migrate(EinherjarState st, int tier, BalanceSettings s)
        {
            // Returns 0 and changes nothing once migrated, so repeated calls refund only once.
            if (st.Migrated)
            {
                return 0;
            }
            // The four legacy ladders are priced as one continuous sequence, not each from step 0.
            // Example: Vigor 2 and Might 1 refund UpgradeHours(0), (1) and (2).
            int steps = st.LegacyVigor + st.LegacyEndurance + st.LegacyMight + st.LegacyInsight;
            long spend = 0;
            for (int i = 0; i < steps; i++)
            {
                spend += Balance.Price(Balance.UpgradeHours(i, s), tier, s);
            }
            // Added straight to Echoes, bypassing AddEchoes, so the refund doesn't repay Debt.
            st.Echoes += spend;
            st.LegacyVigor = st.LegacyEndurance = st.LegacyMight = st.LegacyInsight = 0;
            st.Migrated = true;
            return spend;
        }

        /// <summary>
        /// Structural validity of a settings set: false with the first violated constraint in <paramref name="why" />.
        /// </summary>
        public static bool SettingsValid(BalanceSettings s, out string why)
        {
            // Only the first failure is reported. The load, threshold and roll checks run only
            // once the attribute, curve, level and requirement checks pass.
            why = null;
            if (s.AttrStart < 0 || s.AttrMax <= s.AttrStart)
            {
                why = "AttrMax must be above AttrStart (>= 0)";
            }
            else if (! (s.AttrStart < s.Curve1At && s.Curve1At < s.Curve2At && s.Curve2At < s.AttrMax))
            {
                why = "need AttrStart < Curve1At < Curve2At < AttrMax";
            }
            else if (! (0 <= s.Curve1Value && s.Curve1Value <= s.Curve2Value && s.Curve2Value <= 1))
            {
                why = "need 0 <= Curve1Value <= Curve2Value <= 1";
            }
            else if (s.LevelH <= 0 || s.LevelGrowth < 1)
            {
                why = "LevelH must be > 0 and LevelGrowth >= 1";
            }
            else if (s.ReqBase < 0 || s.ReqPerTier < 0)
            {
                why = "ReqBase and ReqPerTier must be >= 0";
            }
            else
            {
                if (s.TwoHandFactor < 1 || s.ScaleMax < 0 || s.UnderReqDamage <= 0 || s.UnderReqStamina <= 0
                    || s.UnderReqBlock <= 0 || s.TierGuessTolerance < 0 || s.TierGuessTolerance >= 1)
                {
                    why = "TwoHandFactor >= 1, ScaleMax >= 0, UnderReq* > 0, 0 <= TierGuessTolerance < 1";
                }
                else if (s.LoadBase <= 0 || s.LoadGrowth < 0)
                {
                    why = "LoadBase must be > 0 and LoadGrowth >= 0";
                }
                else if (! (0 < s.LightBelow && s.LightBelow < s.HeavyFrom && s.HeavyFrom <= 1))
                {
                    why = "need 0 < LightBelow < HeavyFrom <= 1";
                }
                else if (new[] {
                                         s.LightRollSpeed, s.LightRollDistance, s.LightInvincible, s.LightRollStamina,
                                         s.HeavyRollSpeed, s.HeavyRollDistance, s.HeavyInvincible, s.HeavyRollStamina
                                     }.Any(v => v <= 0))
                {
                    why = "roll factors must be > 0";
                }
                else if (! (s.HeavyArmorLoad >= 0 && s.MediumArmorLoad >= 0 && s.LightArmorLoad >= 0))
                {
                    why = "armor load factors must be >= 0";
                }
            }
            return why == null;
        }

        /// <summary>
        /// Cost of the attribute respec: RespecH grown by RespecStep for each prior attribute respec.
        /// </summary>
        public static long AttrRespecCost(EinherjarState st, int tier, BalanceSettings s)
        {
            // Grows linearly with prior respecs. Example: RespecH 4, RespecStep 0.5 and two prior
            // respecs give 4 × 2 = 8 hours before pricing.
            return Balance.Price(s.RespecH * (1 + s.RespecStep * st.AttrRespecs), tier, s);
        }

        /// <summary>
        /// The attribute respec: resets every ladder to AttrStart, returns the placed points to the free pool and charges the respec cost. <see cref="BuyResult.NotEligible" /> with no placed points, <see cref="BuyResult.NotEnoughEchoes" /> when broke.
        /// </summary>
        public static BuyResult TryRespecAttributes(EinherjarState st, int tier, BalanceSettings s)
        {
            // Counted before the reset. The same count moves to the free pool, so the echo level
            // is unchanged by a respec.
            int placed = Placed(st, s);
            if (placed <= 0)
            {
                return BuyResult.NotEligible;
            }
            // Charged before any ladder is reset, so a refused charge leaves the ranks as they
            // were.
            if (! Shop.Charge(st, AttrRespecCost(st, tier, s)))
            {
                return BuyResult.NotEnoughEchoes;
            }
            for (int i = 0; i < Count; i++)
            {
                st.Attrs[i] = s.AttrStart;
            }
            st.FreePoints += placed;
            // Counted only after a successful charge, so the next quote rises only for a respec
            // that happened.
            st.AttrRespecs++;
            return BuyResult.Ok;
        }
    }

    /// <summary>
    /// The death mark bookkeeping: what a death drops, recording the spawned mark, and recovering it.
    /// </summary>
    public static class MarkLedger
    {
        /// <summary>
        /// What a death resolves to: the carried echoes and the lost share of the level's experience are dropped and the purse is zeroed; marker creation is left to the scene code. SpawnMark is false when nothing was carried.
        /// </summary>
        public static DeathDrop OnDeath(EinherjarState st, long levelXp, double lossFraction)
        {
            // Lost experience is the floor of levelXp times lossFraction clamped to [0, 1]; a
            // negative levelXp counts as 0. Example: 1000 experience at 0.25 drops 250.
            var drop = new DeathDrop {
                Echoes = st.Echoes,
                Xp = (long)Math.Floor(Math.Max(0, levelXp) * Math.Max(0, Math.Min(1, lossFraction))),
                OldMarkIdToDestroy = st.MarkId ?? ""
            };
            // An earlier mark still standing is forfeited. Its experience replaces LostXp and
            // becomes buyable, and its echoes are cleared with it, not refunded. With no earlier
            // mark, LostXp and its flag keep their values.
            if (drop.OldMarkIdToDestroy != "")
            {
                // The old mark's experience becomes the lost experience, buyable while it is above zero.
                st.LostXp = st.MarkXp;
                st.LostXpBuyable = st.MarkXp > 0;
            }
            // The fractional echo is lost too; Debt is left as is.
            st.Echoes = 0;
            st.EchoFrac = 0;
            // Cleared whether or not a new mark spawns; only Placed fills these fields again.
            ClearMarker(st);
            drop.SpawnMark = drop.Echoes > 0 || drop.Xp > 0;
            return drop;
        }

        /// <summary>Records a mark the scene code spawned.</summary>
        public static void Placed(EinherjarState st, string markId, DeathDrop d)
        {
            // Overwrites any mark recorded before.
            st.MarkId = markId ?? "";
            st.MarkEchoes = d.Echoes;
            st.MarkXp = d.Xp;
        }

        /// <summary>
        /// Picks up a mark by id: banks its echoes and clears the mark. False, with nothing changed, when the id doesn't match the current mark.
        /// </summary>
        public static bool TryRecover(EinherjarState st, string markId, long echoes, long xp)
        {
            // An empty id never matches, so the no-mark state can't be recovered.
            if (string.IsNullOrEmpty(markId) || markId != st.MarkId)
            {
                return false;
            }
            // Banks the caller's echoes through AddEchoes, so Debt is repaid first; MarkEchoes is
            // not read. A negative amount banks nothing.
            st.AddEchoes(Math.Max(0, echoes));
            ClearMarker(st);
            return true;
        }

        /// <summary>Clears the death mark fields.</summary>
        private static void ClearMarker(EinherjarState st)
        {
            st.MarkId = "";
            st.MarkEchoes = 0;
            st.MarkXp = 0;
        }
    }

    public struct P3
    {
        public float X, Y, Z;

        public P3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString()
        {
            // String interpolation formats with the current culture, so the decimal separator
            // follows the machine's locale.
            return $"({X}, {Y}, {Z})";
        }
    }

    /// <summary>
    /// Picks the death mark's spot.
    /// </summary>
    public static class MarkPlacement
    {
        /// <summary>
        /// The mark's spot: under the death when the probe accepts it, otherwise the first accepted spot on rings of eight points growing by <paramref name="step" /> out to <paramref name="maxRadius" />. Above <paramref name="dungeonY" />, with no probe, or with no accepted spot, the death point itself.
        /// </summary>
        public static P3 Choose(P3 death, GroundProbe probe, float maxRadius = 20f, float step = 2f,
            float dungeonY = 4000f)
        {
            // Deaths above dungeonY keep their exact point and are never probed.
            if (death.Y > dungeonY || probe == null)
            {
                return death;
            }
            // A spot counts only when the probe returns true and also sets ok.
            if (probe(death.X, death.Z, out float y, out bool ok) && ok)
            {
                return new P3(death.X, y, death.Z);
            }
            // step must be positive, or the loop never ends. The 0.001 slack keeps maxRadius
            // itself reachable despite float accumulation. Example: step 2 and radius 20 give 10
            // rings, up to 80 probes.
            for (float r = step; r <= maxRadius + 0.001f; r += step)
            {
                for (int i = 0; i < 8; i++)
                {
                    // Eight directions 45° apart, starting along +X and turning toward +Z. The
                    // first accepted spot wins, so nearer rings take precedence.
                    double a = i * Math.PI / 4d;
                    float x = death.X + (float)(Math.Cos(a) * r);
                    float z = death.Z + (float)(Math.Sin(a) * r);
                    if (probe(x, z, out y, out ok) && ok)
                    {
                        return new P3(x, y, z);
                    }
                }
            }
            return death;
        }
    }

    /// <summary>The reforging arithmetic: item levels, their stat and durability multipliers, and the cost of the next level.</summary>
    public static class Reforge
    {
        /// <summary>Custom-data key for the item's level.</summary>
        public const string Key = "Einherjar.Reforge";

        /// <summary>The item's reforge level from its custom-data string: anything blank or not a positive number is level 0.</summary>
        public static int Level(string stored)
        {
            // Negative, zero, blank and unparsable values all read as level 0.
            return Int32.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0
                       ? v
                       : 0;
        }

        /// <summary>The saved form of a level.</summary>
        public static string Store(int level)
        {
            return level.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Stat multiplier: +ReforgeStep per level, up to ReforgeMaxLevel.</summary>
        public static double StatMultiplier(int level, BalanceSettings s)
        {
            return 1 + s.ReforgeStep * Clamp(level, s);
        }

        /// <summary>Durability multiplier: +ReforgeDurability per level, up to ReforgeMaxLevel.</summary>
        public static double DurabilityMultiplier(int level, BalanceSettings s)
        {
            return 1 + s.ReforgeDurability * Clamp(level, s);
        }

        private static int Clamp(int level, BalanceSettings s)
        {
            // Negative levels count as 0 and levels past the cap as the cap, so a non-negative
            // step keeps multipliers at 1 or more.
            return Math.Max(0, Math.Min(level, s.ReforgeMaxLevel));
        }

        /// <summary>
        /// The item's tier: its material tier, or the world tier for an item without one.
        /// </summary>
        public static int ItemTier(int? materialTier, int worldTier)
        {
            return materialTier ?? worldTier;
        }

        /// <summary>
        /// Echo cost of the level after <paramref name="level" />: the item's value, but at least ReforgeMinH hours at the tier's income rate, times ReforgeFactor, ReforgeGrowth per level and the rarity factor. -1 at the level cap.
        /// </summary>
        public static long Cost(double valueQ1, int itemTier, int level, int rarity, BalanceSettings s)
        {
            // -1 doubles as the cap signal. Shop.Charge refuses negative costs, so it can't be
            // charged.
            if (level >= s.ReforgeMaxLevel)
            {
                return -1L;
            }
            // The floor: even a cheap item costs at least ReforgeMinH hours of income at its tier.
            double floor = s.ReforgeMinH * s.IncomePerHour[Balance.ClampTier(itemTier, s)] * s.EchoScale;
            // Rarities outside the table, or a missing table, use factor 1.
            double rarityF = rarity >= 0 && s.ReforgeRarityFactor != null && rarity < s.ReforgeRarityFactor.Length
                                 ? s.ReforgeRarityFactor[rarity]
                                 : 1;
            // Example: value 100 over a floor of 60, ReforgeFactor 0.5, ReforgeGrowth 1.5, level 2
            // and rarity factor 1 give 100 × 0.5 × 2.25 = 112.5, rounded to 113. Level 0 has
            // growth 1.
            return (long)Math.Round(
                            Math.Max(valueQ1, floor) * s.ReforgeFactor * Math.Pow(s.ReforgeGrowth, Math.Max(0, level))
                            * rarityF, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Tap-versus-hold classifier for the roll input. Held past the tap window it reports a sprint; released within the window it reports a tap. While latched, a held input reports a sprint and its release is not a tap.
    /// </summary>
    public sealed class RollTap
    {
        private float _heldFor;

        private bool _wasHeld;

        private bool _latched;

        /// <param name="held">Roll input down right now.</param>
        /// <param name="dt">Seconds since the previous call.</param>
        /// <param name="tapSeconds">Tap window length.</param>
        public RollTapResult Step(bool held, float dt, float tapSeconds)
        {
            var r = new RollTapResult();
            // While latched, time isn't counted and no tap is reported. The first release only
            // clears the latch and returns neither flag.
            if (_latched)
            {
                if (held)
                {
                    r.Sprint = true;
                    return r;
                }
                _latched = false;
                return r;
            }
            if (held)
            {
                _heldFor += dt;
                _wasHeld = true;
                // A non-positive window makes every held frame a sprint and rules out taps.
                // Otherwise the sprint starts on the frame the held time reaches the window, while
                // the input is still down.
                r.Sprint = tapSeconds <= 0 || _heldFor >= tapSeconds;
            }
            else
            {
                // A release after holding the full window or longer isn't a tap, nor is a press
                // whose frames added no time. Example: window 0.25 and three held frames of 0.05
                // sum to 0.15, so the release is a tap.
                r.Tap = _wasHeld && tapSeconds > 0 && _heldFor > 0 && _heldFor < tapSeconds;
                _heldFor = 0;
                _wasHeld = false;
            }
            return r;
        }

        /// <summary>Drops what is in flight and latches: an input still held reads as a sprint until it is released.</summary>
        public void Reset()
        {
            _heldFor = 0;
            _wasHeld = false;
            // Latches even when the input is already up; the next Step then just clears the latch.
            _latched = true;
        }
    }

    /// <summary>
    /// The shop: flask charges, flask potency, rebirths, respecs and the lost-experience buy-back, each priced from its own count at the given tier.
    /// </summary>
    public static class Shop
    {
        /// <summary>Cost of the next purchase at <paramref name="tier" />; -1 for an unknown purchase.</summary>
        public static long Cost(Purchase p, EinherjarState st, int tier, BalanceSettings s)
        {
            switch (p)
            {
                case Purchase.FlaskCharge:
                    return Balance.Price(Balance.FlaskChargeHours(st.ChargesBought, s), tier, s);
                case Purchase.FlaskPotency:
                    return Balance.Price(Balance.FlaskPotencyHours(st.PotencySteps, s), tier, s);
                case Purchase.Rebirth:
                    return Balance.Price(Balance.RebirthHours(st.Rebirths, s), tier, s);
                case Purchase.Respec:
                    return Balance.Price(Balance.RespecHours(st.Respecs, s), tier, s);
                case Purchase.BuyBack:
                    return Balance.Price(s.BuyBackH, tier, s);
                default:
                    return -1L;
            }
        }

        /// <summary>The hard rules: AtCap when capped, NotEligible when not qualified.</summary>
        private static BuyResult Check(Purchase p, EinherjarState st, BalanceSettings s, int playerLevel)
        {
            switch (p)
            {
                case Purchase.FlaskCharge:
                    // Matches the load-time clamp of ChargesBought to FlaskMaxCharges minus
                    // FlaskBaseCharges.
                    return st.MaxCharges(s) < s.FlaskMaxCharges
                               ? BuyResult.Ok
                               : BuyResult.AtCap;
                case Purchase.FlaskPotency:
                    return st.PotencySteps < s.MaxPotencySteps
                               ? BuyResult.Ok
                               : BuyResult.AtCap;
                case Purchase.Rebirth:
                    if (st.Rebirths >= s.RebirthMaxStacks)
                    {
                        return BuyResult.AtCap;
                    }
                    return playerLevel >= s.RebirthMinLevel
                               ? BuyResult.Ok
                               : BuyResult.NotEligible;
                case Purchase.BuyBack:
                    return st.LostXpBuyable
                               ? BuyResult.Ok
                               : BuyResult.NotEligible;
                default:
                    // Respec has no rule of its own and is limited only by price.
                    return BuyResult.Ok;
            }
        }

        /// <summary>
        /// Whether the player can buy: <see cref="BuyResult.AtCap" /> or <see cref="BuyResult.NotEligible" /> from the rules, then <see cref="BuyResult.NotEnoughEchoes" /> if broke, else Ok.
        /// </summary>
        public static BuyResult Can(Purchase p, EinherjarState st, int tier, BalanceSettings s, int playerLevel = 0)
        {
            BuyResult rule = Check(p, st, s, playerLevel);
            if (rule != BuyResult.Ok)
            {
                return rule;
            }
            // Compares the price without charging; TryBuy repeats the same rules before spending.
            return st.Echoes >= Cost(p, st, tier, s)
                       ? BuyResult.Ok
                       : BuyResult.NotEnoughEchoes;
        }

        /// <summary>
        /// Checks the rules <see cref="Can" /> would, charges the cost if they pass, and applies the purchase.
        /// </summary>
        public static BuyResult TryBuy(Purchase p, EinherjarState st, int tier, BalanceSettings s, int playerLevel = 0)
        {
            BuyResult rule = Check(p, st, s, playerLevel);
            if (rule != BuyResult.Ok)
            {
                return rule;
            }
            // Priced from the counts before the increments below, so each purchase pays its
            // current step's price.
            if (! Charge(st, Cost(p, st, tier, s)))
            {
                return BuyResult.NotEnoughEchoes;
            }
            switch (p)
            {
                case Purchase.FlaskCharge:
                    // MaxCharges grows with ChargesBought, so the extra charge below keeps
                    // FlaskLeft within the ceiling.
                    st.ChargesBought++;
                    st.FlaskLeft++; // the fresh charge is available now
                    break;
                case Purchase.FlaskPotency:
                    st.PotencySteps++;
                    break;
                case Purchase.Rebirth:
                    st.Rebirths++;
                    break;
                case Purchase.Respec:
                    st.Respecs++;
                    break;
                // Only the flag changes: LostXp keeps its value and no experience is granted here.
                case Purchase.BuyBack:
                    // Paying ends the buy-back offer.
                    st.LostXpBuyable = false;
                    break;
            }
            return BuyResult.Ok;
        }

        /// <summary>Deducts a cost, refusing negative costs and overdrafts.</summary>
        public static bool Charge(EinherjarState st, long cost)
        {
            // A cost of 0 always succeeds. Charges draw on Echoes directly and never touch Debt.
            if (cost < 0 || st.Echoes < cost)
            {
                return false;
            }
            st.Echoes -= cost;
            return true;
        }
    }

    /// <summary>
    /// Echo shards: a fixed handful from a boss, otherwise a chance per star; each worth ShardH hours at the world tier.
    /// </summary>
    public static class EchoShards
    {
        /// <summary>What a shard is worth at a world tier.</summary>
        public static long Value(int worldTier, BalanceSettings s)
        {
            return Balance.Price(s.ShardH, worldTier, s);
        }

        /// <summary>
        /// How many shards drop: a boss pays a fixed handful, anything else one roll per star against <see cref="BalanceSettings.ShardStarChance" />, with <paramref name="roll" /> in [0, 1). The roll is a parameter so the odds are checkable.
        /// </summary>
        public static int Drops(bool boss, int stars, Func<double> roll, BalanceSettings s)
        {
            if (boss)
            {
                // A negative boss count drops nothing.
                return Math.Max(0, s.ShardBossCount);
            }
            int drops = 0;
            // Zero or negative stars drop nothing, and roll is called once per star. Example: 3
            // stars at chance 0.2 average 0.6 shards.
            for (int i = 0; i < stars; i++)
            {
                if (roll() < s.ShardStarChance)
                {
                    drops++;
                }
            }
            return drops;
        }
    }

    /// <summary>A named category of words.</summary>
    public sealed class WordCategory
    {
        public readonly string Name;

        public readonly string[] Words;

        public WordCategory(string name, params string[] words)
        {
            Name = name;
            // Keeps the array passed in, not a copy.
            Words = words;
        }
    }
}
