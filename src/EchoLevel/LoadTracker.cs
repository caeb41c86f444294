using System;
using System.Collections.Generic;
using Einherjar.Core;
using HarmonyLib;
using UnityEngine;

namespace Einherjar.EchoLevel
{
    /// <summary>
    /// Player-side equipment load tracker.
    /// </summary>
    public static class LoadTracker
    {
        // ---- presentation (Settings thresholds / colours) ------------------

        public static string Hex(LoadClass c) => c == LoadClass.Overloaded ? "#ff6060"
                                               : c == LoadClass.Heavy       ? "#ffb060"
                                               : c == LoadClass.Light       ? "#9fdcff" : "#ffffff";

        public static string Line(double load, double max)
        {
            var c = EquipLoad.Classify(load, max, EinherjarConfig.Settings);
            // A ratio of 0.425 from EquipLoad.Ratio prints as "43%", because the format rounds to
            // whole percent. The colour comes from Hex, which falls back to white for any class it
            // does not list.
            return $"Equip load {load:0.0} / {max:0.0}  <color={Hex(c)}>{c} ({EquipLoad.Ratio(load, max) * 100:0}%)</color>";
        }

        /// <summary>What counts as gear: anything worn or held — armour,
        /// shields, weapons, bows, torches, tools, utility items and
        /// trinkets. Resources, consumables and trophies do not.</summary>
        public static bool IsGear(ItemDrop.ItemData item)
        {
            // An item without shared data is never gear, so a null item and a broken item are
            // treated the same.
            if (item?.m_shared == null) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default: return false;
            }
        }

        /// <summary>A single item's load contribution.
        /// Override (exact prefab name) → chest/leg armour from its armour
        /// rating → shared m_weight. Ammo never counts.</summary>
        public static double ItemLoad(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return 0;
            var t = item.m_shared.m_itemType;
            // Ammo returns 0 before the override lookup, so an override keyed on an ammo prefab
            // name never applies.
            if (t == ItemDrop.ItemData.ItemType.Ammo
                || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable) return 0;

            // Overrides are keyed on the drop prefab's name, so an item with no drop prefab can
            // only use the armour or weight rules.
            var name = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (name != null && CatalogSync.EquipLoad.Overrides.TryGetValue(name, out var o))
                return o;

            // An override wins over this rule. Armour-derived load applies only to chest and leg
            // pieces with positive armour; a zero-armour piece falls through to m_weight.
            if ((t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs)
                && item.m_shared.m_armor > 0f)
                return EquipLoad.ArmorLoad(item.m_shared.m_armor,
                    item.m_shared.m_movementModifier, EinherjarConfig.Settings);

            // Negative weights clamp to 0, so no item can lower the total.
            return System.Math.Max(0f, item.m_shared.m_weight);
        }

        // ---- live totals ----------------------------------------------------
        // Count each equipped/hidden ItemData once.

        public static double Current(Player p)
        {
            var total = 0.0;
            // A null player carries no load.
            if (p == null) return 0;
            foreach (var item in Worn(p)) total += ItemLoad(item);
            return total;
        }

        /// <summary>The max-load formula — the only capacity number. Falls
        /// back to the base load until the wallet is ready.</summary>
        public static double Max() =>
            Wallet.Ready ? EquipLoad.MaxLoad(Wallet.State, EinherjarConfig.Settings)
                         : EinherjarConfig.Settings.LoadBase;

        public static LoadClass CurrentClass(Player p) =>
            EquipLoad.Classify(Current(p), Max(), EinherjarConfig.Settings);

        /// <summary>The class equipping <paramref name="item"/> would give:
        /// current load minus what this exact item would displace (hidden
        /// ref handled like a real equip) plus the candidate's own load.</summary>
        public static LoadClass PreviewEquip(Player p, ItemDrop.ItemData item, out double ratio)
        {
            var cur = Current(p);
            var max = Max();
            double replaced = 0;
            var ownLoad = ItemLoad(item);
            bool alreadyWorn = p.IsItemEquiped(item)
                               || ReferenceEquals(item, p.m_hiddenRightItem)
                               || ReferenceEquals(item, p.m_hiddenLeftItem);
            if (alreadyWorn)
            {
                // Putting back (or re-setting) an item already on you: it's
                // already counted in `cur`, so the projection is just `cur`.
                replaced = ownLoad;
            }
            else
            {
                // Sums what the candidate would push out of its slot or slots, as listed by
                // Replaced.
                foreach (var r in Replaced(p, item)) replaced += ItemLoad(r);
            }
            // Example: cur 30, replaced 8, own 12 gives a projected 34.
            var projected = cur - replaced + ownLoad;
            ratio = EquipLoad.Ratio(projected, max);
            return EquipLoad.Classify(projected, max, EinherjarConfig.Settings);
        }

        private static IEnumerable<ItemDrop.ItemData> Replaced(Player p, ItemDrop.ItemData item)
        {
            // The live hand item is preferred, with the hidden one as fallback, so a hidden weapon
            // still counts as displaced.
            var ri = p.m_rightItem ?? p.m_hiddenRightItem;
            var li = p.m_leftItem ?? p.m_hiddenLeftItem;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return One(p.m_helmetItem);
                case ItemDrop.ItemData.ItemType.Chest: return One(p.m_chestItem);
                case ItemDrop.ItemData.ItemType.Legs: return One(p.m_legItem);
                case ItemDrop.ItemData.ItemType.Shoulder: return One(p.m_shoulderItem);
                case ItemDrop.ItemData.ItemType.Utility: return One(p.m_utilityItem);
                case ItemDrop.ItemData.ItemType.Trinket: return One(p.m_trinketItem);
                case ItemDrop.ItemData.ItemType.Bow:                // displaces both
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return Two(ri, li);
                case ItemDrop.ItemData.ItemType.Shield:             // left hand
                    // A shield frees the left hand and also frees the right when it holds a
                    // two-hander or bow.
                    return Two(li, ri != null && IsBothHands(ri) ? ri : null);
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:    // right hand
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    // A one-handed item frees the right hand and also frees the left when it holds
                    // a two-hander or bow.
                    return Two(ri, li != null && IsBothHands(li) ? li : null);
                default:
                    // Other types displace nothing, so their load is simply added.
                    return new ItemDrop.ItemData[0];
            }
        }

        private static bool IsBothHands(ItemDrop.ItemData i) =>
            i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon
                                    or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                                    or ItemDrop.ItemData.ItemType.Bow;

        private static IEnumerable<ItemDrop.ItemData> One(ItemDrop.ItemData a) { if (a != null) yield return a; }
        private static IEnumerable<ItemDrop.ItemData> Two(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a != null) yield return a;
            // When both hands hold the same item, it is yielded once and subtracted once.
            if (b != null && !ReferenceEquals(a, b)) yield return b;
        }

        /// <summary>Each worn/held item exactly once. Hidden hand items count
        /// while they are still in the inventory.</summary>
        public static IEnumerable<ItemDrop.ItemData> Worn(Player p)
        {
            // Tracks items already yielded, so an item that is both equipped and in a hidden slot
            // counts once.
            var seen = new HashSet<ItemDrop.ItemData>();
            foreach (var item in p.GetInventory().GetEquippedItems())
                if (item != null && seen.Add(item)) yield return item;
            // A hidden hand item counts only while it is still in the inventory. Once dropped or
            // moved away, it stops adding load.
            foreach (var hid in new[] { p.m_hiddenRightItem, p.m_hiddenLeftItem })
                if (hid != null && p.GetInventory().ContainsItem(hid) && seen.Add(hid)) yield return hid;
        }
    }
}
