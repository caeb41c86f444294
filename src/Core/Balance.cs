/*
 * Turns hours of play into prices and rewards. Every price is hours times the income rate of the
 * clamped world tier, times EchoScale. The world tier is the count of BossKeys among the world's
 * keys. Kill, boss, lord and discovery rewards scale with the biome factor, kill size, stars, an
 * anti-grind cut for biomes far below the world, and rebirth stacks. The growth helpers give the
 * hours for the n-th purchase, for Price to turn into money. Every number comes from the
 * BalanceSettings passed in, and nothing here holds state.
 */
namespace Einherjar.Core
{
    // ALL balance math lives here. Time is money: seconds spent is the price. Pure.
    public static class Balance
    {
        // Displayed boss/world tiers, in fight order.
        public static readonly string[] BossKeys =
            { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
              "defeated_goblinking", "defeated_queen", "defeated_fader" };
        /// <summary>
        /// Keeps the tier inside the rate table: with the eight default rates, tier 9 reads index 7
        /// and tier -1 reads index 0.
        /// </summary>
        public static int ClampTier(int tier, BalanceSettings s) =>
            System.Math.Max(0, System.Math.Min(s.IncomePerHour.Length - 1, tier));

        // Everything priced in hours goes through the tier's own income rate.
        public static long Price(double hours, int tier, BalanceSettings s) =>
            (long)System.Math.Round(hours * s.IncomePerHour[ClampTier(tier, s)] * s.EchoScale, System.MidpointRounding.AwayFromZero);

        // The world's tier: the number of tier bosses among its boss keys.
        public static int WorldTier(System.Collections.Generic.IEnumerable<string> globalKeys)
        {
            // A missing key list means tier 0.
            if (globalKeys == null) return 0;
            // Matching ignores case, and a key listed twice is counted once.
            var set = new System.Collections.Generic.HashSet<string>(globalKeys, System.StringComparer.OrdinalIgnoreCase);
            // Counts which of the seven BossKeys are present, so the result is 0..7. Any other
            // key, such as defeated_barrowwarden, never raises the tier.
            return System.Linq.Enumerable.Count(BossKeys, set.Contains);
        }

        // Rebirth stacks raise every kind of income.
        private static double IncomeMult(int rebirths, BalanceSettings s) => (1.0 + s.RebirthIncome * rebirths) * s.EchoScale;

        // Size of the kill, from the creature's health against its biome's base health:
        // the exponent keeps the spread mild, clamped to KillSizeMin .. KillSizeMax.
        // 0 health = unmeasured = an ordinary size of 1.
        public static double KillSize(int biome, double health, BalanceSettings s)
        {
            // Non-positive health, a biome missing from BiomeHealth, or a non-positive base health
            // all give the neutral size 1.
            if (health <= 0 || s.BiomeHealth == null || !s.BiomeHealth.TryGetValue(biome, out var baseHealth) || baseHealth <= 0) return 1.0;
            // Example: base 15 and health 60 give 4^0.7 ≈ 2.64. Health 1500 on the same base gives
            // 100^0.7 ≈ 25.1, which the next line clamps to KillSizeMax 8.
            var ratio = System.Math.Pow(health / baseHealth, s.KillHealthExponent);
            return System.Math.Max(s.KillSizeMin, System.Math.Min(s.KillSizeMax, ratio));
        }

        public static double KillReward(int biome, int stars, int worldTier, int rebirths, BalanceSettings s, double health = 0)
        {
            // A biome with no factor pays nothing at all, before any other scaling.
            if (!s.BiomeFactor.TryGetValue(biome, out var f)) return 0; // Special: unknown
            // Negative stars count as 0. Two stars at StarBonus 0.5 give a ×2.
            var r = s.BaseKill * f * KillSize(biome, health, s) * (1.0 + s.StarBonus * System.Math.Max(0, stars));
            // The cut applies only when the world is at least two tiers past the biome: biome tier
            // 2 in world tier 4 gives 2 > 1, so ×0.25, while world tier 3 gives 1 and no cut.
            if (s.BiomeTier.TryGetValue(biome, out var bt) && worldTier - bt > 1) r *= s.AntiGrindFactor;
            // Example: factor 1, size 1, no stars and no rebirths give 2 × 1 × 1 × 1 × (1 + 0) ×
            // 100 = 200.
            return r * IncomeMult(rebirths, s);
        }

        /// <summary>
        /// The reward grows linearly with tier: world tier 2 with no rebirths and no cut gives 100
        /// × 3 × 1 × 100 = 30000.
        /// </summary>
        public static double BossReward(int biome, int worldTier, int rebirths, BalanceSettings s) =>
            s.BossRewardH * (worldTier + 1) * Grind(biome, worldTier, s) * IncomeMult(rebirths, s);

        public static double LordReward(int biome, int worldTier, int rebirths, BalanceSettings s) =>
            s.LordRewardH * (worldTier + 1) * Grind(biome, worldTier, s) * IncomeMult(rebirths, s);

        /// <summary>
        /// Same anti-grind rule as KillReward; a biome missing from BiomeTier is never cut.
        /// </summary>
        private static double Grind(int biome, int worldTier, BalanceSettings s) =>
            s.BiomeTier.TryGetValue(biome, out var bt) && worldTier - bt > 1 ? s.AntiGrindFactor : 1.0;

        /// <summary>
        /// Has no tier or anti-grind term. Example: factor 2.5 with no rebirths gives 30 × 2.5 ×
        /// 100 = 7500; an unknown biome gives 0.
        /// </summary>
        public static double DiscoveryReward(int biome, int rebirths, BalanceSettings s) =>
            s.BiomeFactor.TryGetValue(biome, out var f) ? s.BiomeDiscoveryReward * f * IncomeMult(rebirths, s) : 0;

        /// <summary>
        /// Hours for the next charge after `bought` earlier ones: with 2 bought, 0.33 × 1.3² ≈ 0.56
        /// h.
        /// </summary>
        public static double FlaskChargeHours(int bought, BalanceSettings s) => s.FlaskChargeH * System.Math.Pow(s.FlaskGrowth, bought);
        public static double FlaskPotencyHours(int steps, BalanceSettings s) => s.FlaskPotencyH * System.Math.Pow(s.FlaskGrowth, steps);
        /// <summary>
        /// Compounds per total step: 10 steps give 1.15^10 ≈ 4.05 h.
        /// </summary>
        public static double UpgradeHours(int totalSteps, BalanceSettings s) => s.UpgradeH * System.Math.Pow(s.UpgradeGrowth, totalSteps);
        /// <summary>
        /// Three earlier rebirths give 10 × 1.5³ = 33.75 h.
        /// </summary>
        public static double RebirthHours(int rebirths, BalanceSettings s) => s.RebirthH * System.Math.Pow(s.RebirthGrowth, rebirths);
        // Second respec within a window: +RespecStep per rebuild. Predictable, no table.
        public static double RespecHours(int respecs, BalanceSettings s) => s.RespecH * (1.0 + s.RespecStep * respecs);
    }

    // Every number, one place, defaults separate from logic.
    public class BalanceSettings
    {
        // --- Income: the tier ladder from 100/h (meadows) ---
        public double EchoScale = 100.0;
        /// <summary>
        /// One rate per tier, read through ClampTier; eight entries cover tiers 0..7, which matches
        /// the seven BossKeys.
        /// </summary>
        public double[] IncomePerHour = { 100, 180, 300, 450, 650, 900, 1200, 1500 };

        public int LevelUpAtFire;

        // --- Kills, stars ---
        public double BaseKill = 2.0;                 // the meadows chicken
        /// <summary>
        /// Multiplied by world tier + 1 in BossReward.
        /// </summary>
        public double BossRewardH = 100;
        /// <summary>
        /// Multiplied by world tier + 1 in LordReward.
        /// </summary>
        public double LordRewardH = 60;
        /// <summary>
        /// Multiplied by the biome factor in DiscoveryReward.
        /// </summary>
        public double BiomeDiscoveryReward = 30;
        public double StarBonus = 0.5;
        public double AntiGrindFactor = 0.25;         // more than one tier below the world
        public double CoopRange = 40;

        // Biome -> factor.
        public System.Collections.Generic.Dictionary<int, double> BiomeFactor = new System.Collections.Generic.Dictionary<int, double>
        {
            [1] = 1, [8] = 1.5, [2] = 2.5, [4] = 3.5, [16] = 5.0, [512] = 7.0, [32] = 9.0, [64] = 11.0, [256] = 2.0
        };

        // Biome -> base health of an ordinary kill there.
        public System.Collections.Generic.Dictionary<int, double> BiomeHealth = new System.Collections.Generic.Dictionary<int, double>
        {
            [1] = 15, [8] = 40, [2] = 100, [4] = 100, [16] = 175, [512] = 200, [32] = 400, [64] = 500, [256] = 100
        };
        /// <summary>
        /// The exponent and the clamp bounds used by KillSize.
        /// </summary>
        public double KillHealthExponent = 0.7, KillSizeMin = 0.3, KillSizeMax = 8;

        // Biome -> world tier.
        public System.Collections.Generic.Dictionary<int, int> BiomeTier = new System.Collections.Generic.Dictionary<int, int>
        {
            [1] = 0, [8] = 1, [256] = 1, [2] = 2, [4] = 3, [16] = 4, [512] = 5, [32] = 6, [64] = 7
        };

        // --- Flask and upgrade prices, in hours ---
        public double FlaskChargeH = 0.33, FlaskPotencyH = 0.5, FlaskGrowth = 1.3;
        /// <summary>
        /// Base hours and per-step growth used by UpgradeHours.
        /// </summary>
        public double UpgradeH = 1, UpgradeGrowth = 1.15;

        // --- Level scaling ---
        public int AttrStart = 5, AttrMax = 60;

        public double LevelH = 0.4, LevelGrowth = 1.025;
        public double Curve1At = 20, Curve1Value = 0.55, Curve2At = 40, Curve2Value = 0.90;

        public double VitalityHp = 120;               // +hp per point, over base's 25
        public double FortitudeStamina = 60;          // +stamina per point, over base's 50
        public double FortitudeCarry = 150;           // carried weight per point, over the base 300

        public int ReqBase = 5, ReqPerTier = 4;
        public double UnderReqDamage = 0.6, UnderReqStamina = 1.5, UnderReqBlock = 0.6;
        public double ScaleMax = 0.6;                 // a low-tier scaling grade stops at this share of the stat
        public double TwoHandFactor = 1.5;
        public double TierGuessTolerance = 0.1;       // outside the meadows band: tier guessed by total

        // --- Equip-load situations ---
        public double LoadBase = 30, LoadGrowth = 50;
        public double LightBelow = .3, HeavyFrom = .7;
        // Armor load: armor counts this much of its weight, per tier.
        public double HeavyArmorLoad = .55, MediumArmorLoad = .35, LightArmorLoad = .25;

        public double HeavyMovementAt = -0.04;
        public double LightRollSpeed = 1.2, LightRollDistance = 1.15, LightInvincible = 1.2, LightRollStamina = .85;
        public double HeavyRollSpeed = .8, HeavyRollDistance = .8, HeavyInvincible = .7, HeavyRollStamina = 1.3;

        // --- Rebirth ---
        public double RebirthH = 10, RebirthGrowth = 1.5;
        // Second respec within a window: +50% per extra time. Deliberately mild: the fee
        // is for finding out your build is wrong, not for trying a different one.
        public double RespecH = 1, RespecStep = 0.5, BuyBackH = 1.5;

        // --- The flask ---
        public int FlaskBaseCharges = 3, FlaskMaxCharges = 10;
        public double PotencyBase = .25, PotencyStep = 0.05, PotencyMax = 0.6;
        /// <summary>
        /// Rounded rather than truncated because (0.6 − 0.25) / 0.05 comes out just under 7 in
        /// floating point; rounding gives 7 steps.
        /// </summary>
        public int MaxPotencySteps => (int)System.Math.Round((PotencyMax - PotencyBase) / PotencyStep);

        // --- Rebirth ---
        public int RebirthMaxStacks = 10, RebirthMinLevel = 30;
        /// <summary>
        /// RebirthIncome feeds IncomeMult: 4 rebirths give (1 + 0.05 × 4) = ×1.2.
        /// </summary>
        public double RebirthHp = .03, RebirthStamina = .03, RebirthIncome = .05;

        // Raw mats out: no metascore, so no combat-tier check. A small fixed toll.
        public double RawMaterialFactor = 0.2;
        public double TollCapH = 0.5;
        public double UnitH = 0.005;
        public double TollFactor = 1.0;

        // Sacrifice: an all-mats fraction of the tax, smaller still out of a shrine.
        public double SacrificeFactor = 0.1, SacrificeCapH = 0.5, ShrineRecoverFactor = 2.0;
        public int SacrificeCooldownMin = 30;

        // Reforge. Reforging costs its own curve, deeper than the upgrade curve.
        public int ReforgeMaxLevel = 5;
        public double ReforgeStep = 0.05;                // +5% of base durability per step
        public double ReforgeDurability = 0.1;           // hours at tier 0, level 0
        public double ReforgeFactor = 4.0;               // one tier = 4x the price
        public double ReforgeGrowth = 1.6;               // per step
        public double ReforgeMinH = 0.05;

        // Per rarity.
        public double[] ReforgeRarityFactor = { 1.0, 1.0, 1.0, 1.0, 1.0 }; // Common .. Legendary

        // The merchant: one mark-up instead of three unrelated prices. 1.0 ties it to the
        // rates exactly; 2.0 is two hours of work for an hour's income.
        public double ShopMarkup = 2.0;
        public double ShopMinH = 0.002;
        public double ShopGuessH = 1.0;
        public double ShopDefaultMinutes = 1;

        // Selling hands crafting time back, at a fixed fraction of what it buys.
        public double SellRate = 0.25;

        // Resting: stand near nothing hostile for a few seconds, get something.
        public double RestSeconds = 8;
        public double RestEnemyRange = 15;
        // And after real fighting has happened at all.
        public double RestCombatSeconds = 15;

        // --- Echo shards ---
        public double ShardH = 0.1;                    // hours per shard
        public double ShardStarChance = 0.15;
        public int ShardBossCount = 3;
        public int MaxMessages = 5;

        // --- Weight: the diminishing appraisal ---
        public double AppraiseH = 0.02;

        // How tough enemies are against the player's hits.
        public double EnemyToughness = 1.5;

        // The same for Lords and big bosses.
        public double BossToughness = 1.5;
    }
}
