/*
 * Binds the entries of einherjar.cfg: income, biome and reforge settings as admin-only strings,
 * one admin-only entry for each public double or int field of BalanceSettings found by reflection,
 * and client-only input and display keys. Settings builds a BalanceSettings from the current entry
 * values on first read and caches it. Any SettingChanged event or Jotunn configuration sync clears
 * that cache and the reforge blocklist set and resets WeaponRules, so the next read rebuilds them.
 * Build falls back to defaults separately for the income array, the rarity array, the group of
 * leveling fields and each biome map. Init must run before Settings or ReforgeBlocked is read,
 * since both dereference the bound entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Einherjar.Core;
using Einherjar.EchoLevel;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar
{
    /// <summary>The settings in einherjar.cfg. Income and balance entries are admin-only and synced from the
    /// server; any edit or synchronization rebuilds the balance.</summary>
    public static class EinherjarConfig
    {
        /// <summary>
        /// Kept as text entries and parsed into arrays, maps or a set on each rebuild.
        /// </summary>
        private static ConfigEntry<string> _income, _biomeFactor, _biomeHealth, _biomeTier, _reforgeRarity, _reforgeBlocklist;
        /// <summary>
        /// Maps each reflected BalanceSettings field to its entry so Build can copy values back by
        /// FieldInfo without naming the fields.
        /// </summary>
        private static readonly Dictionary<FieldInfo, ConfigEntryBase> _numbers = new Dictionary<FieldInfo, ConfigEntryBase>();
        /// <summary>
        /// Blocklist set built on first read of ReforgeBlocked; null means it is rebuilt from the
        /// entry.
        /// </summary>
        private static HashSet<string> _blocked;
        /// <summary>
        /// Cached balance; null means the next Settings read calls Build.
        /// </summary>
        private static BalanceSettings _settings;

        // 3 - Client: local display and input, never synced, read live every time it is used.
        public static ConfigEntry<KeyboardShortcut> FlaskKey, ShopKey;
        public static ConfigEntry<bool> Banners, SoulsRoll, RollDebug;
        public static ConfigEntry<float> RollTapSeconds, BackstepDistance, BackstepSpeed;
        public static ConfigEntry<Vector2> HudPosition, XpBarPosition;
        public static ConfigEntry<bool> DebugIncomeLog, CompactXpBar, HudAlwaysVisible;
        public static ConfigEntry<float> XpBarScale, XpBarBackgroundAlpha, ShopScale;

        /// <summary>The current balance, rebuilt after any edit to the balance (or client display) config.</summary>
        public static BalanceSettings Settings => _settings ?? (_settings = Build());

        private const string BalanceSection = "2 - Balance (synced from server)";
        /// <summary>
        /// Invariant culture so numbers are written and parsed with a dot whatever the system
        /// locale, for both defaults and user edits.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public static void Init(ConfigFile cfg)
        {
            // A fresh default instance supplies the default value of every entry bound below.
            var d = new BalanceSettings();
            // Admin-only entries, synced from the server.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // Default text is the default array joined with ", "; Build accepts an edit only with
            // the same count and every value positive.
            _income = cfg.Bind("1 - Income (synced from server)", "IncomePerHour",
                string.Join(", ", Array.ConvertAll(d.IncomePerHour, v => v.ToString(C))),
                new ConfigDescription(
                    "Echoes a normal player earns per hour of fighting, for world tier 0..7 (bosses defeated)."
                    + " Every price is hours x this.", null, adminOnly));
            // Join writes each key as its Heightmap.Biome name, e.g. "Meadows=1", which
            // ParseBiomes reads back by name.
            _biomeFactor = cfg.Bind(BalanceSection, "BiomeFactor", Join(d.BiomeFactor),
                new ConfigDescription("Kill/discovery reward multiplier per biome (Biome=value, comma separated).", null, adminOnly));
            _biomeHealth = cfg.Bind(BalanceSection, "BiomeHealth", Join(d.BiomeHealth),
                new ConfigDescription(
                    "Base health of a typical enemy per biome (Biome=health)."
                    + " Kills pay (creature health / this)^KillHealthExponent, so small creatures pay less and big ones more.", null, adminOnly));
            _biomeTier = cfg.Bind(BalanceSection, "BiomeTier", Join(d.BiomeTier),
                new ConfigDescription("Biome tier for the anti-grind rule (Biome=tier).", null, adminOnly));
            _reforgeRarity = cfg.Bind(BalanceSection, "ReforgeRarityFactor",
                string.Join(", ", Array.ConvertAll(d.ReforgeRarityFactor, v => v.ToString(C))),
                new ConfigDescription("Reforge price multiplier for EpicLoot items: Magic, Rare, Epic, Legendary, Mythic.", null, adminOnly));
            // Empty by default, which gives an empty ReforgeBlocked set.
            _reforgeBlocklist = cfg.Bind(BalanceSection, "ReforgeBlocklist", "",
                new ConfigDescription("Item prefab names that cannot be Reforged (comma separated), e.g. a modded item that misbehaves.", null, adminOnly));

            // The numeric knobs (Echo Level and the rest) come from BalanceSettings itself.
            foreach (FieldInfo f in typeof(BalanceSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
                // Only double and int fields get an entry; fields of other types are skipped here.
                // The key is the field name, so renaming a field binds a new key with its default
                // value.
                if (f.FieldType == typeof(double))
                    _numbers[f] = cfg.Bind(BalanceSection, f.Name, (double)f.GetValue(d),
                        new ConfigDescription("See docs/design.md.", null, admin));
                else if (f.FieldType == typeof(int))
                    _numbers[f] = cfg.Bind(BalanceSection, f.Name, (int)f.GetValue(d),
                        new ConfigDescription("See docs/design.md.", null, admin));
            }

            FlaskKey = cfg.Bind("3 - Client", "FlaskKey", new KeyboardShortcut(KeyCode.F), "Drink from the Echo Flask.");
            ShopKey = cfg.Bind("3 - Client", "ShopKey", new KeyboardShortcut(KeyCode.K), "Open or close the Echo Shop.");
            SoulsRoll = cfg.Bind("3 - Client", "SoulsRoll", true, "Souls roll: tap Run to roll (toward held keys, backstep with none), hold to sprint. Ignores the game's Toggle Run setting while on. Keyboard only.");
            // The acceptable range makes BepInEx clamp an out-of-range value, e.g. 5 becomes 1.
            RollTapSeconds = cfg.Bind("3 - Client", "RollTapSeconds", 0.25f, new ConfigDescription("Souls roll: Run released within this many seconds rolls; held longer sprints.", new AcceptableValueRange<float>(0.05f, 1f)));
            BackstepDistance = cfg.Bind("3 - Client", "BackstepDistance", 0.5f, new ConfigDescription("Souls roll: backstep (tap with no direction) distance as a share of a normal roll.", new AcceptableValueRange<float>(0.1f, 1f)));
            BackstepSpeed = cfg.Bind("3 - Client", "BackstepSpeed", 1.0f, new ConfigDescription("Souls roll: backstep animation speed (x normal roll); raise it (e.g. 1.4) for a quicker hop back. You face front again when it ends.", new AcceptableValueRange<float>(0.5f, 3f)));
            RollDebug = cfg.Bind("3 - Client", "RollDebug", false, "Log input and movement around each roll to LogOutput.log (to find why movement stops after a roll).");
            Banners = cfg.Bind("3 - Client", "Banners", true, "Souls-style screen banners: YOU DIED, ECHOES RETRIEVED, GREAT ENEMY FELLED.");
            HudPosition = cfg.Bind("3 - Client", "HudPosition", new Vector2(-24f, 64f),
                "Echoes panel position, pixels from the bottom-right corner (negative x = left).");
            HudAlwaysVisible = cfg.Bind("3 - Client", "HudAlwaysVisible", false,
                "Always show the Echoes panel. Off: it shows while the inventory or Echo Shop is open and for a few seconds after your Echoes or flask change.");
            CompactXpBar = cfg.Bind("3 - Client", "CompactXpBar", true,
                "Replace EpicMMO's XP bar (OldXPBar = true) with a thin minimal bar. Needs a game restart to undo.");
            XpBarPosition = cfg.Bind("3 - Client", "XpBarPosition", new Vector2(0f, -14f),
                "Minimal XP bar position, pixels from the top centre of the screen (negative y = down).");
            XpBarScale = cfg.Bind("3 - Client", "XpBarScale", 1f, "Minimal XP bar size (1 = 360 px wide).");
            XpBarBackgroundAlpha = cfg.Bind("3 - Client", "XpBarBackgroundAlpha", 0.45f, "Opacity of the minimal XP bar's dark track (0 = invisible).");
            ShopScale = cfg.Bind("3 - Client", "ShopScale", 1.35f, "Echo Shop window size (1 = 880 x 480 px at 1080p).");
            DebugIncomeLog = cfg.Bind("3 - Client", "DebugIncomeLog", false, "Log Echoes earned per real hour every 10 minutes (for balancing).");

            // SettingChanged fires for every entry in the file, so client-only edits also clear
            // both caches and reset WeaponRules.
            cfg.SettingChanged += (_, __) => { _settings = null; _blocked = null; WeaponRules.Reset(); };
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => { _settings = null; _blocked = null; WeaponRules.Reset(); };
        }

        /// <summary>
        /// The text is split on commas, trimmed, and empty names are dropped, then matched
        /// case-insensitively: " Club , ,sword" gives {Club, sword}, and "CLUB" is blocked.
        /// </summary>
        public static HashSet<string> ReforgeBlocked => _blocked ?? (_blocked = new HashSet<string>(
            (_reforgeBlocklist?.Value ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0),
            StringComparer.OrdinalIgnoreCase));

        private static BalanceSettings Build()
        {
            var s = new BalanceSettings();
            // Each entry was bound with its field's type, so BoxedValue can be set on the field
            // directly.
            foreach (var kv in _numbers)
                kv.Key.SetValue(s, kv.Value.BoxedValue);

            double[] income = ParseNumbers(_income.Value);
            // Accepted only when the count equals the default array's length and every value is
            // positive; otherwise the defaults from new BalanceSettings stay and a log line is
            // written.
            if (income != null && income.Length == s.IncomePerHour.Length && Array.TrueForAll(income, v => v > 0))
                s.IncomePerHour = income;
            else
                Plugin.Log.LogInfo("IncomePerHour needs 8 positive numbers; using defaults.");

            double[] rarity = ParseNumbers(_reforgeRarity.Value);
            if (rarity != null && rarity.Length == s.ReforgeRarityFactor.Length && Array.TrueForAll(rarity, v => v > 0))
                s.ReforgeRarityFactor = rarity;
            else
                Plugin.Log.LogInfo("ReforgeRarityFactor needs 5 positive numbers; using defaults.");

            // When the check fails, only the fields named below go back to their defaults; every
            // other numeric field keeps its config value. Each name must be a public field of
            // BalanceSettings, or GetField returns null and SetValue throws.
            if (!Leveling.SettingsValid(s, out string balanceError))
            {
                Plugin.Log.LogInfo("Echo Level settings in einherjar.cfg are invalid (" + balanceError + "); using the Echo Level defaults.");
                var defaults = new BalanceSettings();
                string[] leveling =
                {
                    "AttrStart", "AttrMax", "LevelH", "LevelGrowth", "Curve1At", "Curve1Value", "Curve2At", "Curve2Value",
                    "ReqBase", "ReqPerTier", "UnderReqDamage", "UnderReqStamina", "UnderReqBlock", "ScaleMax",
                    "TwoHandFactor", "TierGuessTolerance", "LoadBase", "LoadGrowth",
                    "LightBelow", "HeavyFrom", "LightRollSpeed", "LightRollDistance", "LightInvincible", "LightRollStamina",
                    "HeavyRollSpeed", "HeavyRollDistance", "HeavyInvincible", "HeavyRollStamina",
                    "HeavyArmorLoad", "MediumArmorLoad", "LightArmorLoad", "HeavyMovementAt"
                };
                foreach (string name in leveling)
                {
                    FieldInfo f = typeof(BalanceSettings).GetField(name);
                    f.SetValue(s, f.GetValue(defaults));
                }
            }

            s.BiomeFactor = ParseBiomes(_biomeFactor.Value, s.BiomeFactor, v => v);
            s.BiomeHealth = ParseBiomes(_biomeHealth.Value, s.BiomeHealth, v => v);
            // The int conversion truncates, so "Swamp=2.7" gives tier 2.
            s.BiomeTier = ParseBiomes(_biomeTier.Value, s.BiomeTier, v => (int)v);
            return s;
        }

        private static double[] ParseNumbers(string text)
        {
            // Null counts as empty text, and an empty part fails to parse, so one bad part rejects
            // the whole list: "1, 2, x" and "1,,2" both give null.
            string[] parts = (text ?? "").Split(',');
            var result = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, C, out result[i]))
                    return null;
            return result;
        }

        private static string Join<T>(Dictionary<int, T> d)
            => string.Join(", ", d.Select(kv => string.Format("{0}={1}", (Heightmap.Biome)kv.Key, Convert.ToString(kv.Value, C))));

        /// <summary>
        /// Each pair must read Name=number; pairs without exactly one '=', or with a non-numeric
        /// value, are dropped. Unknown biome names throw ArgumentException, which is caught and
        /// skipped. A repeated biome keeps its last value. When anything parses, the result fully
        /// replaces the fallback, so "Meadows=1, Swamp=x" yields a map holding only Meadows.
        /// </summary>
        private static Dictionary<int, T> ParseBiomes<T>(string text, Dictionary<int, T> fallback, Func<double, T> conv)
        {
            var result = new Dictionary<int, T>();
            foreach (string pair in (text ?? "").Split(','))
            {
                string[] kv = pair.Split('=');
                if (kv.Length == 2 && double.TryParse(kv[1].Trim(), NumberStyles.Float, C, out double v))
                    try { result[(int)(Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), kv[0].Trim(), true)] = conv(v); } catch (ArgumentException) { }
            }
            if (result.Count == 0)
                Plugin.Log.LogInfo("Biome list in einherjar.cfg could not be read; using defaults.");
            return result.Count == 0 ? fallback : result;
        }
    }
}
