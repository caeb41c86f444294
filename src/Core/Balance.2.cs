using System;
using System.Collections.Generic;
using System.Linq;

namespace Einherjar.Core
{
    /// <summary>
    /// Reward and cost formulas for Echoes. Amounts in balance.yaml are hours of work, converted by EchoScale
    /// (and the tier income for prices); fractional sums are rounded only at the end.
    /// </summary>
    public static class Balance
    {
        /// <summary>Global keys of the bosses; every one that is set raises the world tier.</summary>
        public static readonly string[] BossKeys = new string[]
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader",
        };

        /// <summary>Effective world tier: how many of the boss keys are set on the server.</summary>
        public static int WorldTier(IEnumerable<string> globalKeys)
        {
            if (globalKeys == null) return 0;
            // Each boss key counts at most once, however often or in whatever casing it appears
            // among the global keys, so the tier stays within 0..7. For example,
            // "defeated_eikthyr", "DEFEATED_EIKTHYR" and "defeated_gdking" give tier 2.
            return BossKeys.Count(k => globalKeys.Any(g => string.Equals(g, k, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Income multiplier: grows with the number of rebirths and includes the Echo scale.</summary>
        static double IncomeMult(int rebirths, BalanceSettings s)
        {
            // With 2 rebirths, RebirthIncome 0.05 and EchoScale 100, this gives (1 + 0.1) * 100 =
            // 110.
            return (1 + s.RebirthIncome * rebirths) * s.EchoScale;
        }

        /// <summary>How big this kill counts: its Health over the reference health of its biome, raised to KillHealthExponent and clamped.
        /// Unknown biomes and unknown health both count as one kill.</summary>
        public static double KillSize(int biome, double health, BalanceSettings s)
        {
            // A health of 0 (the KillReward default), a biome without a reference, or a reference
            // of 0 or less returns the neutral size 1 instead of dividing by it.
            if (health <= 0 || s.BiomeHealth == null || !s.BiomeHealth.TryGetValue(biome, out double take) || take <= 0) return 1;
            // For a Plains kill with 700 health, the ratio is 700/175 = 4, and 4^0.7 is about
            // 2.64. The result is then clamped to KillSizeMin..KillSizeMax.
            double size = Math.Pow(health / take, s.KillHealthExponent);
            return Math.Max(s.KillSizeMin, Math.Min(s.KillSizeMax, size));
        }

        /// <summary>Reward for a regular kill, by biome, size, stars and the anti-grind factor for biomes far below the world tier.
        /// Unknown biomes pay nothing.</summary>
        public static double KillReward(int biome, int stars, int worldTier, int rebirths, BalanceSettings s, double health = 0)
        {
            if (!s.BiomeFactor.TryGetValue(biome, out double f)) return 0;
            // Negative stars count as 0. For a Swamp kill of size 1 with 2 stars, this is 2 * 2.5
            // * 1 * (1 + 0.5*2) = 10 before the income multiplier.
            double h = s.BaseKill * f * KillSize(biome, health, s) * (1 + s.StarBonus * Math.Max(0, stars));
            // Only biomes two or more tiers below the world tier are cut; one tier below still
            // pays in full. A Meadows kill (tier 0) at world tier 2 pays a quarter. This is the
            // same rule as Grind and must stay in step with it.
            if (s.BiomeTier.TryGetValue(biome, out int tier) && worldTier - tier > 1) h *= s.AntiGrindFactor;
            return h * IncomeMult(rebirths, s);
        }

        /// <summary>
        /// Reward for the main bosses. It grows linearly with the world tier and starts at tier 0
        /// with one BossRewardH. It does not check BiomeFactor, so an unknown biome still pays,
        /// with no anti-grind cut.
        /// </summary>
        public static double BossReward(int biome, int worldTier, int rebirths, BalanceSettings s)
        {
            return s.BossRewardH * (worldTier + 1) * Grind(biome, worldTier, s) * IncomeMult(rebirths, s);
        }

        /// <summary>Reward for the lesser bosses.</summary>
        public static double LordReward(int biome, int worldTier, int rebirths, BalanceSettings s)
        {
            return s.LordRewardH * (worldTier + 1) * Grind(biome, worldTier, s) * IncomeMult(rebirths, s);
        }

        /// <summary>
        /// Anti-grind factor for boss rewards: AntiGrindFactor when the biome is more than one tier
        /// below the world tier, otherwise 1. Biomes missing from BiomeTier are never cut.
        /// </summary>
        static double Grind(int biome, int worldTier, BalanceSettings s)
        {
            return s.BiomeTier.TryGetValue(biome, out int tier) && worldTier - tier > 1 ? s.AntiGrindFactor : 1;
        }

        public static double DiscoveryReward(int biome, int rebirths, BalanceSettings s)
        {
            // Discovery pays by biome factor only. The world tier and the anti-grind rule do not
            // apply here.
            if (!s.BiomeFactor.TryGetValue(biome, out double f)) return 0;
            return s.BiomeDiscoveryReward * f * IncomeMult(rebirths, s);
        }

        /// <summary>The n-th flask charge or potency upgrade costs: base * growth^n, so every extra level is dearer than the last.</summary>
        public static double FlaskChargeHours(int bought, BalanceSettings s) { return s.FlaskChargeH * Math.Pow(s.FlaskGrowth, bought); }
        /// <summary>
        /// At FlaskGrowth 1.3, the third level (steps = 2) costs 0.5 * 1.69 = 0.845 hours.
        /// </summary>
        public static double FlaskPotencyHours(int steps, BalanceSettings s) { return s.FlaskPotencyH * Math.Pow(s.FlaskGrowth, steps); }

        /// <summary>Cost of the next attribute level after `totalSteps` bought: UpgradeH * UpgradeGrowth^totalSteps.</summary>
        public static double UpgradeHours(int totalSteps, BalanceSettings s)
        {
            // At UpgradeGrowth 1.15, the level after 10 bought costs about 4.05 hours.
            return s.UpgradeH * Math.Pow(s.UpgradeGrowth, totalSteps);
        }

        /// <summary>Cost of the next rebirth: RebirthH * RebirthGrowth^rebirths.</summary>
        public static double RebirthHours(int rebirths, BalanceSettings s)
        {
            return s.RebirthH * Math.Pow(s.RebirthGrowth, rebirths);
        }

        /// <summary>Cost of the next respec (k resets done cost RespecH*(1+RespecStep*k)).</summary>
        public static double RespecHours(int respecs, BalanceSettings s)
        {
            // Respecs grow linearly, unlike the geometric growth of upgrades and rebirths.
            return s.RespecH * (1 + s.RespecStep * respecs);
        }

        /// <summary>Snaps a tier into the index range of BalanceSettings.IncomePerHour.</summary>
        public static int ClampTier(int tier, BalanceSettings s)
        {
            // Negative tiers use the first income and tiers past the end use the last, so tier 7
            // and higher share the final entry.
            return Math.Max(0, Math.Min(s.IncomePerHour.Length - 1, tier));
        }

        /// <summary>Price of a service: the work of `hours` at the income of `tier` times EchoScale, rounded.
        /// Only this conversion step gets rounded, so callers add up unrounded fractions first.</summary>
        public static long Price(double hours, int tier, BalanceSettings s)
        {
            // Here 0.5 hours at tier 2 gives 0.5 * 300 * 100 = 15000. A half is rounded up, so 2.5
            // becomes 3 rather than 2.
            return (long)Math.Round(hours * s.IncomePerHour[ClampTier(tier, s)] * s.EchoScale, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>balance.yaml settings; amounts are hours of work, converted into Echoes via EchoScale.</summary>
    public class BalanceSettings
    {
        /// <summary>
        /// This scale is used both in IncomeMult for rewards and in Price for costs, so changing it
        /// scales earnings and prices together.
        /// </summary>
        public double EchoScale = 100;
        /// <summary>
        /// This array is indexed by world tier 0..7. The seven boss keys give at most tier 7, which
        /// matches the eight entries.
        /// </summary>
        public double[] IncomePerHour = { 100, 180, 300, 450, 650, 900, 1200, 1500 };
        public double BaseKill = 2, BossRewardH = 100, LordRewardH = 60, BiomeDiscoveryReward = 30;
        public double StarBonus = 0.5;     // a 2-star creature pays (1 + StarBonus*2) times the base
        public double AntiGrindFactor = 0.25;
        public double CoopRange = 40;

        /// <summary>Kill and discovery reward factor per biome. Biomes missing here pay nothing.</summary>
        public Dictionary<int, double> BiomeFactor = new Dictionary<int, double>
        {
            { 1, 1 },      // Meadows
            { 8, 1.5 },    // BlackForest
            { 2, 2.5 },    // Swamp
            { 4, 3.5 },    // Mountain
            { 16, 5 },     // Plains
            { 512, 7 },    // Mistlands
            { 32, 9 },     // Ashlands
            { 64, 11 },    // DeepNorth
            { 256, 2 },    // Ocean
        };

        /// <summary>Reference health per biome that a kill's Health is measured against.</summary>
        public Dictionary<int, double> BiomeHealth = new Dictionary<int, double>
        {
            { 1, 15 },     // Meadows
            { 8, 40 },     // BlackForest
            { 2, 100 },    // Swamp
            { 4, 100 },    // Mountain
            { 16, 175 },   // Plains
            { 512, 200 },  // Mistlands
            { 32, 400 },   // Ashlands
            { 64, 500 },   // DeepNorth
            { 256, 100 },  // Ocean
        };

        /// <summary>How hard size follows the health ratio: 1 pays in proportion, below 1 shrinks the spread.</summary>
        public double KillHealthExponent = 0.7;
        /// <summary>Floor and ceiling of the kill size.</summary>
        public double KillSizeMin = 0.3;
        public double KillSizeMax = 8;

        /// <summary>Tier of every biome; kills more than one tier below the world tier pay AntiGrindFactor.</summary>
        public Dictionary<int, int> BiomeTier = new Dictionary<int, int>
        {
            { 1, 0 }, { 8, 1 }, { 256, 1 }, { 2, 2 }, { 4, 3 }, { 16, 4 }, { 512, 5 }, { 32, 6 }, { 64, 7 },
        };

        public double FlaskChargeH = 0.33;  // base price of one charge level, growing by FlaskGrowth per level
        public double FlaskPotencyH = 0.5;  // base price of one potency level
        public double FlaskGrowth = 1.3;    // every additional level costs this much more than the last
        public double UpgradeH = 1;          // base price of an attribute level
        public double UpgradeGrowth = 1.15;   // factor per attribute level already bought
        public int AttrStart = 5, AttrMax = 60; // per attribute: starting and maximum level
        public double LevelH = 0.4;
        public double LevelGrowth = 1.025;
        public double Curve1At = 20, Curve1Value = 0.55;
        public double Curve2At = 40, Curve2Value = 0.9;
        public double VitalityHp = 120, FortitudeStamina = 60, FortitudeCarry = 150;
        public int ReqBase = 5, ReqPerTier = 4;
        public double UnderReqDamage = 0.6, UnderReqStamina = 1.5, UnderReqBlock = 0.6;
        public double ScaleMax = 0.6;
        public double TwoHandFactor = 1.5;
        public double TierGuessTolerance = 0.1;
        public double LoadBase = 30, LoadGrowth = 50;
        public double LightBelow = 0.3, HeavyFrom = 0.7;
        public double HeavyArmorLoad = 0.55, MediumArmorLoad = 0.35, LightArmorLoad = 0.25;
        public double HeavyMovementAt = -0.04;
        public double LightRollSpeed = 1.2, LightRollDistance = 1.15, LightInvincible = 1.2, LightRollStamina = 0.85;
        public double HeavyRollSpeed = 0.8, HeavyRollDistance = 0.8, HeavyInvincible = 0.7, HeavyRollStamina = 1.3;
        public double RebirthH = 10;          // price of the first rebirth (+50% per additional one)
        public double RebirthGrowth = 1.5;   // first rebirth 10, second 15, third 22.5 hours, ...
        public double RespecH = 1;            // respecs cost 1, 1.5, 2, 2.5 hours, ...
        public double RespecStep = 0.5;
        public double BuyBackH = 1.5;
        public int FlaskBaseCharges = 3, FlaskMaxCharges = 10;
        public double PotencyBase = 0.25, PotencyStep = 0.05, PotencyMax = 0.6;
        /// <summary>
        /// Rounding the result, rather than truncating it, keeps a quotient that floating point
        /// lands just below a whole number at that number. With the defaults, (0.6 - 0.25) / 0.05 =
        /// 7 steps.
        /// </summary>
        public int MaxPotencySteps => (int)Math.Round((PotencyMax - PotencyBase) / PotencyStep);
        public int RebirthMaxStacks = 10;
        public int RebirthMinLevel = 30;
        public int LevelUpAtFire;
        public double RebirthHp = 0.03, RebirthStamina = 0.03, RebirthIncome = 0.05;
        public double RawMaterialFactor = 0.2;
        public double TollCapH = 0.5;
        public double UnitH = 0.005;
        public double TollFactor = 1.0;
        public double SacrificeFactor = 0.1;
        public double SacrificeCapH = 0.5;
        public double ShrineRecoverFactor = 2.0;
        public int    SacrificeCooldownMin = 30;
        public int    ReforgeMaxLevel = 5;
        public double ReforgeStep = 0.05;          // +5% per stack
        public double ReforgeFactor = 4.0;
        public double ReforgeGrowth = 1.6;
        public double ReforgeDurability = 0.10;    // durability bonus per stack (+10%)
        public double ReforgeMinH = 0.05;          // minimum per stack
        public double[] ReforgeRarityFactor = { 1.0, 1.0, 1.0, 1.0, 1.0 };
        public double ShopMarkup = 2.0;               // shop price is twice the material value
        public double ShopMinH = 0.002;               // price floor in hours at the item's tier
        public double ShopGuessH = 1.0;               // hours charged for items whose value is only guessed from the tier
        public double ShopDefaultMinutes = 1.0;       // minutes per unit when the shop file has no entry for the prefab
        public double RestSeconds = 8.0;
        public double RestEnemyRange = 20.0;
        public double RestCombatSeconds = 15.0;
        public double ShardH = 0.1;
        public double ShardStarChance = 0.15;
        public int    ShardBossCount = 3;
        public int    MaxMessages = 5;
        public double AppraiseH = 0.02, EnemyToughness = 1.5, BossToughness = 1.5;
    }
}
