using System;
using System.Collections.Generic;
using System.Linq;
using Einherjar.Core;
using UnityEngine;
using Einherjar.Tombstones;

namespace Einherjar.Market
{
    public class ShopEntry
    {
        public string Prefab;
        public GameObject Go;
        public ShopCategory Category;
        public int Tier;
        public bool Guessed;
        public double UnitPrice;
        public int MaxStack = 1;
        public MerchantItem Merchant;       // set for special (merchant) items
        /// <summary>
        /// Name and Icon assume Go has an ItemDrop. Build only creates entries from prefabs that
        /// have one.
        /// </summary>
        public string Name => Localization.instance.Localize(Go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        public Sprite Icon => Go.GetComponent<ItemDrop>().m_itemData.GetIcon();
    }

    /// The shop's content: sellable items with a known or derived tier, priced from the balance
    /// settings, plus the merchant's special items.
    public static class ShopCatalog
    {
        static ObjectDB _db;
        static BalanceSettings _settings;
        static bool _dirty = true;
        static List<ShopEntry> _items = new List<ShopEntry>();
        public static List<string> Hidden { get; } = new List<string>();          // items without a tier
        public static SortedSet<string> UnknownMaterials { get; } = new SortedSet<string>();     // ingredients with no tier and no recipe
        // Why each hidden prefab is hidden: its recipe recap.
        public static Dictionary<string, string> HiddenWhy { get; } = new Dictionary<string, string>();
        public static string RecipeText(string prefab) => RecipeTexts.TryGetValue(prefab, out var t) ? t : "";   // recipe recap for the detail page
        static readonly Dictionary<string, string> RecipeTexts = new Dictionary<string, string>();

        static ShopCatalog()
        {
            CatalogSync.Changed += () => _dirty = true;   // an applied offering invalidates the catalog
        }

        public static List<ShopEntry> Items
        {
            get
            {
                // Reference checks: a new ObjectDB or a replaced settings object forces a rebuild,
                // as does an applied offering.
                if (_dirty || _db != ObjectDB.instance || _settings != EinherjarConfig.Settings)
                    Build();
                return _items;
            }
        }

        static void Build()
        {
            _dirty = false;
            _db = ObjectDB.instance;
            _settings = EinherjarConfig.Settings;
            _items = new List<ShopEntry>();
            Hidden.Clear();
            UnknownMaterials.Clear();
            HiddenWhy.Clear();
            RecipeTexts.Clear();
            // With no ObjectDB the catalogue stays empty. Since _db is then null, the next rebuild
            // waits until ObjectDB.instance is set.
            if (_db == null) return;
            var s = _settings;
            // Configured material tiers fill in where the item tiers have none.
            var shop = CatalogSync.Shop;
            // Item tiers take precedence; a material tier only fills a prefab with no item tier.
            var tiers = new Dictionary<string, int>(CatalogSync.ItemTiers);
            foreach (var kv in shop.Materials)
                if (!tiers.ContainsKey(kv.Key)) tiers[kv.Key] = kv.Value;
            // Read only for its side effect; the value is discarded.
            _ = RecipeBook.Valuation;
            IReadOnlyDictionary<string, IReadOnlyList<Ingredient>> conversions = Conversions();   // smelting/cooking/fermenting products
            var val = new ItemValuation(p => RecipeBook.RecipeOf(p) ?? (conversions.TryGetValue(p, out var c) ? c : null),
                                        p => tiers.TryGetValue(p, out int t) ? (int?)t : null,
                                        s, p => EchoMarket.UnitHours(p, shop, s));
            var strict = new Dictionary<string, int?>();     // tiers derived from ingredients, null where one is unknown
            var visiting = new HashSet<string>();            // recursion guard
            var floor = new Dictionary<string, int>();       // lowest tier a guessed item may get

            IReadOnlyList<Ingredient> RecipeFor(string p) => RecipeBook.RecipeOf(p) ?? (conversions.TryGetValue(p, out var found) ? found : null);

            // Precedence: shop tier, then item or material tier, then cache, then the highest tier
            // among the recipe's ingredients. For ingredients of tiers 2 and 4 this gives 4. One
            // unknown ingredient makes the result null, and a null result is cached too.
            int? Strict(string p)
            {
                if (shop.Tiers.TryGetValue(p, out int shopTier)) return shopTier;
                if (tiers.TryGetValue(p, out int itemTier)) return itemTier;
                if (strict.TryGetValue(p, out int? known)) return known;
                var recipe = RecipeFor(p);
                // A prefab already on the stack is a recipe cycle; it yields null without being
                // recorded as an unknown material.
                if (recipe == null || !visiting.Add(p))
                {
                    if (recipe == null) UnknownMaterials.Add(p);
                    return null;
                }
                int max = 0;
                bool complete = true;
                foreach (var i in recipe)
                {
                    // Only base-quality ingredients count; upgrade costs do not raise the tier.
                    if (i.ForQuality != 1) continue;
                    int? it = Strict(i.Prefab);
                    if (it == null) complete = false;
                    else if (it.Value > max) max = it.Value;
                }
                visiting.Remove(p);
                return strict[p] = complete ? max : (int?)null;
            }

            // Like Strict, but unknown ingredients count as 0, so the result is a lower bound. For
            // ingredients of tier 3 and unknown it gives 3. Strict and Floor share the visiting
            // set and never call each other.
            int Floor(string p)
            {
                if (shop.Tiers.TryGetValue(p, out int shopTier)) return shopTier;
                if (tiers.TryGetValue(p, out int itemTier)) return itemTier;
                if (floor.TryGetValue(p, out int known)) return known;
                var recipe = RecipeFor(p);
                if (recipe == null || !visiting.Add(p)) return 0;
                int max = 0;
                foreach (var i in recipe)
                    if (i.ForQuality == 1) max = Mathf.Max(max, Floor(i.Prefab));
                visiting.Remove(p);
                return floor[p] = max;
            }

            // Products of conversions, plus items of enabled recipes that need at least one
            // resource.
            var have = new HashSet<string>(conversions.Keys);
            foreach (Recipe r in _db.m_recipes)
            {
                if (r == null || !r.m_enabled || r.m_item == null || r.m_resources == null || r.m_resources.Length == 0) continue;
                have.Add(r.m_item.gameObject.name);          // craftable now
            }
            var candidates = new List<(GameObject go, ItemDrop.ItemData.SharedData sh, ShopCategory cat)>();
            foreach (GameObject go in _db.m_items)
            {
                var sh = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (sh == null || sh.m_icons == null || sh.m_icons.Length == 0 || sh.m_icons[0] == null) continue;
                if (!Sellable(sh)) continue;
                string prefab = go.name;
                // The mod's own Einherjar_ prefabs are never sold.
                if (shop.Blocked.Contains(prefab) || prefab.StartsWith("Einherjar_")) continue;
                // An item needs a recipe, a conversion, a configured tier or configured hours to
                // be listed.
                if (!have.Contains(prefab) && !tiers.ContainsKey(prefab) && !shop.Tiers.ContainsKey(prefab) && !shop.Hours.ContainsKey(prefab)) continue;   // no recipe and no configured value
                candidates.Add((go, sh, Category(sh)));
            }
            // Calibration: this catalogue's own curve (tier -> median stat) per item type,
            // used to guess a tier where none can be derived.
            var byType = new Dictionary<ItemDrop.ItemData.ItemType, Dictionary<int, List<double>>>();
            foreach (var c in candidates)
            {
                int? t = Strict(c.go.name);
                double stat = Stat(c.sh);
                // Only items with a derived tier and a positive stat shape the curve; item types
                // where Stat gives 0 never calibrate.
                if (t == null || stat <= 0) continue;
                if (!byType.TryGetValue(c.sh.m_itemType, out var byTier)) byType[c.sh.m_itemType] = byTier = new Dictionary<int, List<double>>();
                if (!byTier.TryGetValue(t.Value, out var list)) byTier[t.Value] = list = new List<double>();
                list.Add(stat);
            }
            // Count is the number of distinct tiers, so a type needs items on at least three
            // tiers, not just three items.
            var calib = byType.Where(kv => kv.Value.Count >= 3)
                              .ToDictionary(kv => kv.Key, kv => (IDictionary<int, double>)kv.Value.ToDictionary(t => t.Key, t => WeaponScaling.Median(t.Value)));
            foreach (var c in candidates)
            {
                string prefab = c.go.name;
                bool guess = false;
                int? tier = Strict(prefab);
                // Guesses are only made for calibrated types. A guessed tier is raised to Floor,
                // so it is never below its highest known ingredient.
                if (tier == null && calib.TryGetValue(c.sh.m_itemType, out var cal))
                {
                    tier = EchoMarket.GuessTier(Stat(c.sh), cal, s);
                    guess = tier != null;
                    if (guess) tier = Mathf.Max(tier.Value, Floor(prefab));
                }
                var rec = RecipeBook.RecipeOf(prefab) ?? (conversions.TryGetValue(prefab, out var cr) ? cr : null);
                RecipeTexts[prefab] = rec == null ? "no recipe" :
                    string.Join(", ", rec.Select(i => $"{i.Prefab} x{i.Amount:0.##}{(i.ForQuality > 1 ? " (q" + i.ForQuality + ")" : "")}{(Strict(i.Prefab) == null ? " ?" : "")}"));
                if (tier == null) { Hidden.Add(prefab); HiddenWhy[prefab] = RecipeTexts[prefab]; continue; }
                // Configured hours override crafting value. A guessed stackable price is divided
                // by stack/5, at least 1: a stack of 50 divides by 10, a stack of 4 by 1.
                double unitPrice = shop.Hours.TryGetValue(prefab, out var gift) ? EchoMarket.Hours(gift, tier.Value, s)
                                 : EchoMarket.UnitPrice(val.CraftValue(prefab), tier.Value, guess, s) / (guess && c.sh.m_maxStackSize > 1 ? Mathf.Max(1, c.sh.m_maxStackSize / 5) : 1);
                _items.Add(new ShopEntry { Prefab = prefab, Go = c.go, Category = c.cat, Tier = tier.Value, Guessed = guess,
                                           UnitPrice = unitPrice, MaxStack = Mathf.Max(1, c.sh.m_maxStackSize) });
            }
            // Merchant entries keep Tier 0, UnitPrice 0 and MaxStack 1; their terms are on
            // Merchant.
            foreach (var m in CatalogSync.Merchant)
            {
                GameObject go = _db.GetItemPrefab(m.Prefab);
                if (go == null || go.GetComponent<ItemDrop>() == null) continue;
                _items.Add(new ShopEntry { Prefab = m.Prefab, Go = go, Category = ShopCategory.Special, Merchant = m });
            }
            // Ordered by category enum order, then tier, price and prefab name, so the listing is
            // stable between builds.
            _items = _items.OrderBy(e => e.Category).ThenBy(e => e.Tier).ThenBy(e => e.UnitPrice).ThenBy(e => e.Prefab).ToList();
            Plugin.Log.LogInfo($"Echo shop: {_items.Count} items for sale, {Hidden.Count} hidden, {UnknownMaterials.Count} unknown materials (see einherjar_shop)");
        }

        /// Products of cooking stations, fermenters and smelters, each made from one input
        /// (1/N per produced item); the first conversion found for a product wins.
        static Dictionary<string, IReadOnlyList<Ingredient>> Conversions()
        {
            var map = new Dictionary<string, IReadOnlyList<Ingredient>>();
            var zns = ZNetScene.instance;
            // Without a ZNetScene no conversions are known, so only recipe items can have derived
            // tiers.
            if (zns == null) return map;
            foreach (GameObject prefab in zns.m_prefabs)
            {
                if (prefab == null) continue;
                var cook = prefab.GetComponent<CookingStation>();
                if (cook?.m_conversion != null)
                    foreach (var c in cook.m_conversion) Conv(c?.m_from, c?.m_to, 1, map);
                var ferm = prefab.GetComponent<Fermenter>();
                if (ferm?.m_conversion != null)
                    foreach (var c in ferm.m_conversion) Conv(c?.m_from, c?.m_to, c?.m_producedItems ?? 1, map);
                var smelt = prefab.GetComponent<Smelter>();
                if (smelt?.m_conversion != null)
                    foreach (var c in smelt.m_conversion) Conv(c?.m_from, c?.m_to, 1, map);
            }
            return map;
        }

        static void Conv(ItemDrop from, ItemDrop to, int produced, Dictionary<string, IReadOnlyList<Ingredient>> map)
        {
            // Prefab scan order decides which conversion wins for a product made in several
            // places.
            if (from == null || to == null || map.ContainsKey(to.gameObject.name)) return;
            // Max(1, ...) keeps a produced count of 0 from dividing by zero.
            map[to.gameObject.name] = new List<Ingredient> { new Ingredient(from.gameObject.name, 1.0 / Mathf.Max(1, produced), 1) };
        }

        /// Sellable at all: not a customization, hands, trophy or fish item, and not a quest item.
        static bool Sellable(ItemDrop.ItemData.SharedData sh)
        {
            var t = sh.m_itemType;
            if (t == ItemDrop.ItemData.ItemType.Customization || t == ItemDrop.ItemData.ItemType.Hands
                || t == ItemDrop.ItemData.ItemType.Trophy || t == ItemDrop.ItemData.ItemType.Fish) return false;
            return !sh.m_questItem;
        }

        /// The stat that tracks comparative worth: armor value, shield block power, weapon damage.
        static double Stat(ItemDrop.ItemData.SharedData sh) => sh.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder
                or ItemDrop.ItemData.ItemType.Helmet  => sh.m_armor,
            ItemDrop.ItemData.ItemType.Shield         => sh.m_blockPower,
            ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Ammo
                                                      => sh.m_damages.GetTotalDamage(),
            _ => 0,
        };

        /// <summary>
        /// Types not listed fall to Materials. A pickaxe counts as a tool whatever its item type.
        /// </summary>
        static ShopCategory Category(ItemDrop.ItemData.SharedData sh) => sh.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow
                or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Torch
                                                                    => sh.m_skillType == Skills.SkillType.Pickaxes ? ShopCategory.Tools : ShopCategory.Weapons,  // pickaxes count as tools, not weapons
            ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder
                or ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Trinket
                                                                    => ShopCategory.Armor,
            ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable                           => ShopCategory.Ammo,
            ItemDrop.ItemData.ItemType.Tool                                                                          => ShopCategory.Tools,
            ItemDrop.ItemData.ItemType.Consumable                                                                    => ShopCategory.Food,
            _                                                                                                        => ShopCategory.Materials,
        };
    }
}
