/*
 * Builds the list of items the shop offers, giving each one a tier, a buy price, a sell basis and
 * a value per upgrade quality, and records which items were hidden and why. Items rebuilds lazily
 * when the catalog sync fires Changed, when the ObjectDB instance changes or when the settings
 * object changes; Find reads through Items so its prefab index is current. Build gathers
 * candidates from recipes, station conversions and configured tiers, then derives each candidate's
 * tier from its quality-1 ingredients. When that fails, it guesses the tier from the median armor,
 * block power or damage of known tiers of the same item type. Items that end up with a tier are
 * priced through ItemValuation and EchoMarket, and the curated merchant entries are appended last.
 */
using System.Collections.Generic;
using System.Linq;
using Einherjar.Core;
using Einherjar.Tombstones;
using UnityEngine;

namespace Einherjar.Market
{
    /// <summary>
    /// Merchant entries set only Prefab, Go, Category and Merchant, so their Tier and prices stay
    /// 0.
    /// </summary>
    public class ShopEntry
    {
        public string Prefab;
        public GameObject Go;
        public ShopCategory Category;
        public int Tier;
        /// <summary>
        /// True when the tier came from the stat medians rather than from the ingredient chain.
        /// </summary>
        public bool Guessed;
        public double UnitPrice;
        public double SellPrice;
        public int MaxStack = 1;
        public double[] UpgradeValue = new double[0]; // indexed by m_quality
        public MerchantItem Merchant; // set only on this mod's own special entries

        /// <summary>
        /// Name and Icon assume Go carries an ItemDrop; Build only creates entries for prefabs that
        /// have one.
        /// </summary>
        public string Name => Localization.instance.Localize(Go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        public Sprite Icon => Go.GetComponent<ItemDrop>().m_itemData.GetIcon();
    }

    // Built from the synced catalog and rebuilt when it changes: an item without a recognizable tier
    // is not sold.
    public static class ShopCatalog
    {
        private static ObjectDB _db;
        private static BalanceSettings _settings;
        /// <summary>
        /// Hidden, UnknownMaterials and HiddenWhy are cleared and refilled on every Build.
        /// </summary>
        public static List<string> Hidden { get; } = new List<string>();
        public static SortedSet<string> UnknownMaterials { get; } = new SortedSet<string>();
        public static Dictionary<string, string> HiddenWhy { get; } = new Dictionary<string, string>();

        // Readable recipe per item, also shown as the reason an item is hidden.
        private static readonly Dictionary<string, string> RecipeTexts =
            new Dictionary<string, string>();

        public static string RecipeText(string prefab)
        {
            return RecipeTexts.TryGetValue(prefab, out string text) ? text : "";
        }
        /// <summary>
        /// Starts true so the first access to Items builds the catalog.
        /// </summary>
        private static bool _dirty = true;
        private static List<ShopEntry> _items = new List<ShopEntry>();
        private static Dictionary<string, ShopEntry> _byPrefab = new Dictionary<string, ShopEntry>();

        static ShopCatalog()
        {
            // The server's synced catalog lands later; rebuild when it arrives.
            CatalogSync.Changed += () => _dirty = true;
        }
        public static ShopEntry Find(string prefab)
        {
            _ = Items; // ensure the index is current
            return prefab != null && _byPrefab.TryGetValue(prefab, out ShopEntry e) ? e : null;
        }

        public static List<ShopEntry> Items
        {
            get
            {
                // These are reference comparisons, so a new ObjectDB or a replaced settings object
                // triggers a rebuild even if the catalog sync never fired.
                if (_dirty || _db != ObjectDB.instance || _settings != EinherjarConfig.Settings) Build();
                return _items;
            }
        }

        private static void Build()
        {
            _dirty = false;
            _db = ObjectDB.instance;
            _settings = EinherjarConfig.Settings;
            _items = new List<ShopEntry>();
            _byPrefab = new Dictionary<string, ShopEntry>();
            Hidden.Clear();
            UnknownMaterials.Clear();
            HiddenWhy.Clear();
            RecipeTexts.Clear();
            // With no ObjectDB the catalog stays empty; a later ObjectDB.instance differs from the
            // stored null, so Items rebuilds then.
            if (_db == null) return;

            ShopFile shop = CatalogSync.Shop;
            // Synced item tiers take precedence; shop.Materials only fills prefabs the sync does
            // not already list.
            var tiers = new Dictionary<string, int>(CatalogSync.ItemTiers);
            foreach (KeyValuePair<string, int> m in shop.Materials)
                if (!tiers.ContainsKey(m.Key)) tiers[m.Key] = m.Value;

            _ = RecipeBook.Valuation; // make sure the recipe book is loaded
            Dictionary<string, IReadOnlyList<Ingredient>> conversions = Conversions();
            var val = new ItemValuation(
                p => RecipeBook.RecipeOf(p) ?? (conversions.TryGetValue(p, out var c) ? c : null),
                p => tiers.TryGetValue(p, out int t) ? (int?)t : null, _settings,
                p => EchoMarket.UnitHours(p, shop, _settings));

            // Strict tier: only a recipe whose every ingredient at quality 1 has a known tier counts.
            var strict = new Dictionary<string, int?>();
            // Shared by StrictTier and ProducerFloor to break recipe cycles: a prefab reached
            // again while its own recipe is still being walked counts as unknown in StrictTier and
            // as 0 in ProducerFloor.
            var visiting = new HashSet<string>();
            var floors = new Dictionary<string, int>();

            IReadOnlyList<Ingredient> RecipeOf(string p)
            {
                return RecipeBook.RecipeOf(p) ?? (conversions.TryGetValue(p, out var c) ? c : null);
            }

            int? StrictTier(string p)
            {
                // Lookup order is fixed shop tier, then known tier, then memo, and only then the
                // recipe walk.
                if (shop.Tiers.TryGetValue(p, out int fixedTier)) return fixedTier;
                if (tiers.TryGetValue(p, out int known)) return known;
                if (strict.TryGetValue(p, out int? memo)) return memo;
                IReadOnlyList<Ingredient> recipe = RecipeOf(p);
                if (recipe == null || !visiting.Add(p))
                {
                    // Only a missing recipe marks a material unknown; a cycle returns null without
                    // recording it.
                    if (recipe == null) UnknownMaterials.Add(p);
                    return null;
                }

                int max = 0;
                bool complete = true;
                foreach (Ingredient part in recipe)
                {
                    // Only quality-1 ingredients count, so upgrade materials never raise an item's
                    // tier.
                    if (part.ForQuality != 1) continue;
                    int? t = StrictTier(part.Prefab);
                    if (!t.HasValue) complete = false;
                    else if (t.Value > max) max = t.Value;
                }
                visiting.Remove(p);
                // For example, parts of tier 1 and tier 2 give 2, while a single part with no tier
                // makes the whole item null, and that null is memoized too.
                return strict[p] = complete ? max : (int?)null;
            }

            // Producer floor: the highest known tier among the quality 1 materials, transitively.
            int ProducerFloor(string p)
            {
                if (shop.Tiers.TryGetValue(p, out int fixedTier)) return fixedTier;
                if (tiers.TryGetValue(p, out int known)) return known;
                if (floors.TryGetValue(p, out int memo)) return memo;
                IReadOnlyList<Ingredient> recipe = RecipeOf(p);
                // Unlike StrictTier, unknown parts count as 0 here, so the floor is the highest
                // tier that is actually known anywhere below.
                if (recipe == null || !visiting.Add(p)) return 0;

                int max = 0;
                foreach (Ingredient part in recipe)
                    if (part.ForQuality == 1) max = Mathf.Max(max, ProducerFloor(part.Prefab));
                visiting.Remove(p);
                return floors[p] = max;
            }

            // Candidates: anything with a recipe, a conversion or a known tier.
            var candidateSet = new HashSet<string>(conversions.Keys);
            // Only enabled recipes with at least one resource make their output a candidate.
            foreach (Recipe r in _db.m_recipes)
                if (r != null && r.m_enabled && r.m_item != null && r.m_resources != null &&
                    r.m_resources.Length > 0)
                    candidateSet.Add(r.m_item.gameObject.name);
            var candidates = new List<(GameObject go, ItemDrop.ItemData.SharedData sh,
                ShopCategory cat)>();
            foreach (GameObject go in _db.m_items)
            {
                var sh = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                // Items with no icon, or of a type or quest flag that Sellable rejects, are
                // dropped before any other check.
                if (sh == null || sh.m_icons == null || sh.m_icons.Length == 0 ||
                    sh.m_icons[0] == null || !Sellable(sh)) continue;
                string p = go.name;
                // Blocked prefabs and the mod's own Einherjar_ prefabs never become catalog
                // entries.
                if (shop.Blocked.Contains(p) || p.StartsWith("Einherjar_")) continue;
                // A candidate needs a recipe or conversion, a known tier, a fixed shop tier or an
                // hour price.
                if (!candidateSet.Contains(p) && !tiers.ContainsKey(p) &&
                    !shop.Tiers.ContainsKey(p) && !shop.Hours.ContainsKey(p)) continue;
                candidates.Add((go, sh, Category(sh)));
            }

            // Collects, per item type and strict tier, the stats of candidates that have both a
            // strict tier and a positive stat; these are the samples the medians are taken from.
            var raw = new Dictionary<ItemDrop.ItemData.ItemType, Dictionary<int, List<double>>>();
            foreach ((GameObject go, ItemDrop.ItemData.SharedData sh, _) in candidates)
            {
                int? tier = StrictTier(go.name);
                double stat = Stat(sh);
                if (!tier.HasValue || stat <= 0) continue;
                if (!raw.TryGetValue(sh.m_itemType, out var by))
                    raw[sh.m_itemType] = by = new Dictionary<int, List<double>>();
                if (!by.TryGetValue(tier.Value, out var vals))
                    by[tier.Value] = vals = new List<double>();
                vals.Add(stat);
            }
            // Median stat per tier, only for item types with at least three known tiers.
            Dictionary<ItemDrop.ItemData.ItemType, IDictionary<int, double>> medians = raw
                .Where(kv => kv.Value.Count >= 3)
                .ToDictionary(kv => kv.Key,
                    kv => (IDictionary<int, double>)kv.Value.ToDictionary(t => t.Key,
                        t => WeaponScaling.Median(t.Value)));

            foreach ((GameObject go, ItemDrop.ItemData.SharedData sh, ShopCategory cat) in candidates)
            {
                string prefab = go.name;
                bool guessed = false;
                int? tier = StrictTier(prefab);
                // A tier is guessed only when no strict tier exists and the item's type has
                // medians.
                if (!tier.HasValue && medians.TryGetValue(sh.m_itemType, out IDictionary<int, double> same))
                {
                    tier = EchoMarket.GuessTier(Stat(sh), same, _settings);
                    guessed = tier.HasValue;
                    // The guess is raised to the producer floor: a guess of 2 for an item with a
                    // tier-3 quality-1 material becomes 3.
                    if (guessed) tier = Mathf.Max(tier.Value, ProducerFloor(prefab));
                }
                IReadOnlyList<Ingredient> recipe = RecipeOf(prefab);
                // Each part is written as prefab and amount, plus " (q2)" for an upgrade-only part
                // and " ?" when the part has no strict tier, for example "Wood x0.5 (q2) ?".
                RecipeTexts[prefab] = recipe == null
                    ? "no recipe"
                    : string.Join(", ", recipe.Select(i => string.Format("{0} x{1:0.##}{2}{3}",
                        i.Prefab, i.Amount, i.ForQuality > 1 ? " (q" + i.ForQuality + ")" : "",
                        StrictTier(i.Prefab).HasValue ? "" : " ?")));
                // Items still without a tier are listed as hidden, with their recipe text as the
                // reason.
                if (!tier.HasValue)
                {
                    Hidden.Add(prefab);
                    HiddenWhy[prefab] = RecipeTexts[prefab];
                    continue;
                }

                // Hour-priced items are timed instead of valued by craft cost; a guessed stackable
                // item is priced per step of a fifth of its stack.
                double unit = shop.Hours.TryGetValue(prefab, out double baseHours)
                    ? EchoMarket.PriceOfHours(baseHours, tier.Value, _settings)
                    : EchoMarket.UnitPrice(val.CraftValue(prefab), tier.Value, guessed, _settings) /
                      (guessed && sh.m_maxStackSize > 1 ? Mathf.Max(1, sh.m_maxStackSize / 5) : 1);

                // Upgrade steps: the value each quality adds over quality 1, never below nothing.
                int maxQuality = Mathf.Max(1, sh.m_maxQuality);
                // Sized maxQuality + 1 so it can be indexed by quality directly; slots 0 and 1
                // stay 0.
                var upgrades = new double[maxQuality + 1];
                // For example, a value of 100 at quality 1 and 160 at quality 3 gives upgrades[3]
                // = 60; a lower value gives 0.
                double defBase = val.Value(prefab, 1, 1);
                for (int q = 2; q <= maxQuality; q++)
                    upgrades[q] = System.Math.Max(0, val.Value(prefab, q, 1) - defBase);

                // unit is already divided for guessed stackables: a stack size of 50 divides by
                // 10, while a stack size of 3 divides by 1 because 3 / 5 is 0 in integer division.
                // SellBasis gets the guessed flag only for items that are not hour-priced.
                var entry = new ShopEntry
                {
                    Prefab = prefab, Go = go, Category = cat, Tier = tier.Value, Guessed = guessed,
                    UnitPrice = unit,
                    MaxStack = Mathf.Max(1, sh.m_maxStackSize),
                    UpgradeValue = upgrades,
                    SellPrice = EchoMarket.SellBasis(unit, val.CraftValue(prefab),
                        guessed && !shop.Hours.ContainsKey(prefab), _settings)
                };
                _items.Add(entry);
                // Merchant entries are never added to this index, so Find only returns catalog
                // entries.
                _byPrefab[prefab] = entry;
            }

            // The special shelf: this mod's own curated offers. Always listed, independent of the catalog.
            foreach (MerchantItem m in CatalogSync.Merchant)
            {
                GameObject go = _db.GetItemPrefab(m.Prefab);
                // A merchant prefab that is missing or has no ItemDrop is skipped.
                if (go == null || go.GetComponent<ItemDrop>() == null) continue;
                _items.Add(new ShopEntry
                {
                    Prefab = m.Prefab, Go = go, Category = ShopCategory.Special, Merchant = m
                });
            }
            // Merchant entries all have tier 0 and price 0, so within Special they end up ordered
            // by prefab name.
            _items = _items.OrderBy(e => e.Category).ThenBy(e => e.Tier)
                .ThenBy(e => e.UnitPrice).ThenBy(e => e.Prefab).ToList();
            Plugin.Log.LogInfo("Echo shop: " + _items.Count + " items for sale, " + Hidden.Count +
                " hidden, " + UnknownMaterials.Count + " unknown materials (see einherjar_shop)");
        }

        // Cooking/fermenting/smelting results count as recipes with the station's input as the only
        // ingredient.
        private static Dictionary<string, IReadOnlyList<Ingredient>> Conversions()
        {
            var map = new Dictionary<string, IReadOnlyList<Ingredient>>();
            // Without a ZNetScene there are no conversions, so station outputs contribute no
            // candidates or recipes.
            if (ZNetScene.instance == null) return map;
            void Add(ItemDrop from, ItemDrop to, int produced)
            {
                // The first conversion found for an output is kept; later stations that produce
                // the same item are ignored.
                if (from == null || to == null || map.ContainsKey(to.gameObject.name)) return;
                // The ingredient amount is the input needed per unit of output, so a fermenter
                // yielding 6 per input gives about 0.167.
                map[to.gameObject.name] = new List<Ingredient>
                {
                    new Ingredient(from.gameObject.name, 1.0 / Mathf.Max(1, produced), 1)
                };
            }
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                // The property patterns skip stations whose conversion list is null, and null
                // conversion entries pass nulls, which Add discards.
                if (go.GetComponent<CookingStation>() is { m_conversion: { } c })
                    foreach (CookingStation.ItemConversion k in c) Add(k?.m_from, k?.m_to, 1);
                if (go.GetComponent<Fermenter>() is { m_conversion: { } f })
                    foreach (Fermenter.ItemConversion k in f) Add(k?.m_from, k?.m_to, k?.m_producedItems ?? 1);
                if (go.GetComponent<Smelter>() is { m_conversion: { } sm })
                    foreach (Smelter.ItemConversion k in sm) Add(k?.m_from, k?.m_to, 1);
            }
            return map;
        }

        private static bool Sellable(ItemDrop.ItemData.SharedData sh)
        {
            // These item types are never sold, and quest items of any other type are excluded as
            // well.
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Customization:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Trophy:
                case ItemDrop.ItemData.ItemType.Fish:
                    return false;
                default:
                    return !sh.m_questItem;
            }
        }

        // The stat tiers are guessed from: armor, block power or total damage.
        private static double Stat(ItemDrop.ItemData.SharedData sh)
        {
            // Types that return 0 never enter the medians, so items of those types cannot be
            // guessed and are hidden when they lack a strict tier.
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return sh.m_armor;
                case ItemDrop.ItemData.ItemType.Shield:
                    return sh.m_blockPower;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return sh.m_damages.GetTotalDamage();
                default:
                    return 0;
            }
        }

        private static ShopCategory Category(ItemDrop.ItemData.SharedData sh)
        {
            switch (sh.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // A weapon-type item that uses the Pickaxes skill is filed under Tools.
                    return sh.m_skillType == Skills.SkillType.Pickaxes
                        ? ShopCategory.Tools : ShopCategory.Weapons;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return ShopCategory.Armor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return ShopCategory.Ammo;
                case ItemDrop.ItemData.ItemType.Tool:
                    return ShopCategory.Tools;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return ShopCategory.Food;
                default:
                    return ShopCategory.Materials;
            }
        }
    }
}
