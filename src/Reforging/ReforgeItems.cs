/*
 * Stores an item's reforge level in its custom data and prices the next reforge from its recipe
 * valuation, tier, level and the rarity given by EpicLootBridge. Harmony postfixes, run last,
 * scale damage, armour and block by the level's stat multiplier and max durability by a separate
 * multiplier, and add the level to the tooltip. Items at level 0 are left untouched by every
 * patch.
 */
using System.Collections.Generic;
using Einherjar.Core;
using Einherjar.Integration;
using Einherjar.Tombstones;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.Reforging
{
    public static class ReforgeItems
    {
        public static int LevelOf(ItemDrop.ItemData item)
        {
            // A null item, missing custom data or missing key gives level 0. Otherwise the stored
            // string is decoded by Reforge.Level.
            return item != null && item.m_customData != null && item.m_customData.TryGetValue("Einherjar.Reforge", out var raw)
                ? Reforge.Level(raw) : 0;
        }

        public static void SetLevel(ItemDrop.ItemData item, int level)
        {
            // Overwrites any earlier value, and expects m_customData to exist, which CanReforge
            // requires.
            item.m_customData["Einherjar.Reforge"] = Reforge.Store(level);
        }

        public static string PrefabOf(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }

        // Only single items that deal damage, armour or block; tools and torches are left alone.
        public static bool CanReforge(ItemDrop.ItemData item)
        {
            // Stackable items are refused, as are items with no custom data to hold the level.
            if (item?.m_shared == null || item.m_shared.m_maxStackSize > 1 || item.m_customData == null) return false;
            var prefab = PrefabOf(item);
            if (prefab == null || EinherjarConfig.ReforgeBlocked.Contains(prefab)) return false;

            var shared = item.m_shared;
            if (shared.m_itemType is ItemDrop.ItemData.ItemType.Tool
                or ItemDrop.ItemData.ItemType.Torch) return false;

            // Any one of damage, armour or block above zero is enough.
            return shared.m_damages.GetTotalDamage() > 0f || shared.m_armor > 0f || shared.m_blockPower > 0f;
        }

        // What the next reforge costs.
        public static long NextCost(ItemDrop.ItemData item)
        {
            var s = EinherjarConfig.Settings;
            var prefab = PrefabOf(item);

            var valuation = RecipeBook.Valuation;
            var tier = valuation.TierOf(prefab);
            // HashSet.Add is true only the first time a prefab name is seen, so each unknown
            // prefab is logged once.
            if (!tier.HasValue && ReportedUnknown.Add(prefab))
                Plugin.Log.LogInfo($"Reforge: no material of '{prefab}' has a tier; it is priced at the world tier. Add its materials to items.yaml to fix.");

            var itemTier = Reforge.ItemTier(tier, Wallet.Tier);
            double materials = valuation.Value(prefab, 1, 1);
            int level = LevelOf(item);
            int rarity = EpicLootBridge.RarityOf(item);
            return Reforge.Cost(materials, itemTier, level, rarity, s);
        }

        /// <summary>
        /// The prefab names already reported as lacking a tier, kept so the log is not repeated.
        /// </summary>
        private static readonly HashSet<string> ReportedUnknown = new();

        private static double Stat(ItemDrop.ItemData item)
            => Reforge.StatMultiplier(LevelOf(item), EinherjarConfig.Settings);

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
            new System.Type[] { typeof(int), typeof(float) })]
        private static class Damage
        {
            // Running last means this multiplies the result after other postfixes have changed it.
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                // Modify scales every damage type by the stat multiplier.
                if (LevelOf(__instance) > 0) __result.Modify((float)Stat(__instance));
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor),
            new System.Type[] { typeof(int), typeof(float) })]
        private static class Armor
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // The same multiplier as damage, applied to the final armour value.
                if (LevelOf(__instance) > 0) __result *= (float)Stat(__instance);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower),
            new System.Type[] { typeof(int) })]
        private static class Block
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // The same multiplier again, applied to the base block power.
                if (LevelOf(__instance) > 0) __result *= (float)Stat(__instance);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability),
            new System.Type[] { typeof(int) })]
        private static class Durability
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                int level = LevelOf(__instance);
                if (level <= 0) return;

                // Not the same chart as the stat, so the two can be tuned apart.
                __result *= (float)Reforge.DurabilityMultiplier(level, EinherjarConfig.Settings);
            }
        }

        // Adds the "+3" to the tooltip's name and a line to its text, once each.
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
        private static class TooltipName
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
            {
                int level = LevelOf(item);
                if (level <= 0 || tooltip == null) return;

                // The EndsWith check stops the suffix from stacking when the tooltip is rebuilt.
                // At level 3 the topic gains " +3" in gold.
                const string Marker = " <color=#ffd173>+{0}</color>";
                string suffix = string.Format(Marker, level);
                if (tooltip.m_topic != null && !tooltip.m_topic.EndsWith(suffix))
                    tooltip.m_topic += suffix;

                var s = EinherjarConfig.Settings;
                string line = string.Format("\n<color=#ffd173>Reforged +{0}</color>: +{1:0}% damage/armor/block",
                    level, (Reforge.StatMultiplier(level, s) - 1.0) * 100.0);
                // The line is added only if no "Reforged +" text is already there, so repeated
                // builds add it once.
                if (tooltip.m_text != null && !tooltip.m_text.Contains("Reforged +"))
                    tooltip.m_text += line;
            }
        }
    }
}
