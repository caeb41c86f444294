/*
 * Builds a per-prefab ingredient table from the live ObjectDB recipes and wraps it, with
 * CatalogSync's tiers and the balance settings, in a cached ItemValuation. RecipeOf and ValueOf
 * both read through the Valuation getter, which rebuilds the table and the valuation whenever any
 * of those inputs changes. ValueOf sums that valuation over an inventory's stacks.
 */
using System.Collections.Generic;
using System.Linq;
using Einherjar.Core;
using UnityEngine;

namespace Einherjar.Tombstones
{
    /// <summary>Turns the recipe list into an ItemValuation; tiers come from CatalogSync.</summary>
    public static class RecipeBook
    {
        private static readonly Dictionary<string, List<Ingredient>> _recipes = new Dictionary<string, List<Ingredient>>();
        private static readonly HashSet<string> _enabled = new HashSet<string>();
        private static ObjectDB _db;
        private static Dictionary<string, int> _tiers;
        private static BalanceSettings _settings;
        private static ItemValuation _valuation;

        public static ItemValuation Valuation
        {
            get
            {
                // Inputs are compared by reference. A new ObjectDB, a new tier dictionary or a new
                // settings object triggers a rebuild, but edits inside the same objects do not.
                if (_valuation != null && _db == ObjectDB.instance && ReferenceEquals(_tiers, CatalogSync.ItemTiers) && ReferenceEquals(_settings, EinherjarConfig.Settings))
                    return _valuation;
                _db = ObjectDB.instance;
                _tiers = CatalogSync.ItemTiers;
                _settings = EinherjarConfig.Settings;
                Build();
                // The tier lookup keeps this captured dictionary, while the recipe lookup reads
                // the shared table that Build refills in place.
                var tiers = _tiers;
                _valuation = new ItemValuation(
                    p => { List<Ingredient> r; return _recipes.TryGetValue(p, out r) ? r : null; },
                    p => { int t; return tiers.TryGetValue(p, out t) ? t : (int?)null; },
                    _settings);
                return _valuation;
            }
        }

        public static System.Collections.Generic.IReadOnlyList<Ingredient> RecipeOf(string prefab)
        {
            _ = Valuation;   // keep the table fresh for the caller
            List<Ingredient> r;
            return prefab != null && _recipes.TryGetValue(prefab, out r) ? r : null;
        }

        private static void Build()
        {
            _recipes.Clear();
            _enabled.Clear();
            if (_db == null) return;
            foreach (Recipe r in _db.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_resources == null) continue;
                string prefab = r.m_item.gameObject.name;
                // The first recipe seen for a prefab wins, unless this one is enabled and only
                // disabled ones were seen before it. So a disabled recipe followed by an enabled
                // one keeps the enabled one.
                if (_recipes.ContainsKey(prefab) && !(r.m_enabled && !_enabled.Contains(prefab))) continue;
                if (r.m_enabled) _enabled.Add(prefab);
                int max = r.m_item.m_itemData.m_shared.m_maxQuality;
                var list = new List<Ingredient>();
                foreach (Piece.Requirement req in r.m_resources)
                {
                    if (req == null || req.m_resItem == null) continue;
                    string mat = req.m_resItem.gameObject.name;
                    // Level-one amounts are per crafted item: 10 of a material for a recipe
                    // yielding 5 gives 2, and a yield below 1 counts as 1.
                    if (req.m_amount > 0)
                        list.Add(new Ingredient(mat, (double)req.m_amount / System.Math.Max(1, r.m_amount), 1));
                    // Upgrade amounts grow with the level and ignore the yield: 4 per level with a
                    // maximum quality of 3 gives 4 at level 2 and 8 at level 3.
                    for (int level = 2; level <= max; level++)
                        if (req.m_amountPerLevel > 0)
                            list.Add(new Ingredient(mat, req.m_amountPerLevel * (level - 1), level));
                }
                _recipes[prefab] = list;
            }
        }

        public static double ValueOf(Inventory inv)
        {
            if (inv == null) return 0;
            ItemValuation v = Valuation;
            double total = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                total += v.Value(it.m_dropPrefab != null ? it.m_dropPrefab.name : null, it.m_quality, it.m_stack);
            return total;
        }
    }
}
