/*
 * Turns a weapon held by the local player into a burden rule (attribute, letter, tier, whether the
 * tier was guessed, whether it is a shield) and, with the wallet's attribute values, into damage,
 * stamina and block multipliers through WeaponScaling. Rules are cached per prefab name. When
 * ObjectDB.instance changes, Reset empties the cache, the logged notes and the family medians. The
 * tier comes from a weapons override first, then from Valuation.TierOf on the prefab, and
 * otherwise is guessed by comparing the item's total damage with median damages of tiered vanilla
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Einherjar.Core;
using Einherjar.Reforging;
using static Einherjar.Tombstones.RecipeBook;

namespace Einherjar.EchoLevel
{
    // Weapon burden: classification (vanilla skill -> family -> attribute, exemptions), tier lookup,
    // and the modifier evaluation an item currently produces. Pure data -> numbers.
    public static class WeaponRules
    {
        /// <summary>
        /// The cache also stores default rules for exempt items, so their exemption is not worked
        /// out again on every call.
        /// </summary>
        private static readonly Dictionary<string, Rule> Cache = new Dictionary<string, Rule>();
        /// <summary>
        /// Holds "prefab|message" keys so that each note is logged once until the next Reset.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        private struct Rule
        {
            /// <summary>
            /// Ok is false in default(Rule), so a default rule means "not a burden weapon".
            /// </summary>
            public bool Ok;
            public Attr Attribute;
            public string Letter;
            public int Tier;
            public bool Guessed;
            public bool Shield;
        }

        /// <summary>
        /// _medians holds family → tier → median damage, _allMedians holds tier → median across all
        /// families, and _builtFor is the ObjectDB they were computed from.
        /// </summary>
        private static Dictionary<string, Dictionary<int, double>> _medians;
        private static Dictionary<int, double> _allMedians;
        private static ObjectDB _builtFor;

        public static void Reset()
        {
            Cache.Clear();
            Reported.Clear();
            _medians = null;
            _builtFor = null;
        }

        /// <summary>
        /// The item type is checked for Shield before the skill. Both magic skills share the
        /// "Magic" family, and any other skill returns null, which Classify treats as a custom
        /// item.
        /// </summary>
        private static string VanillaFamily(ItemDrop.ItemData.SharedData sh)
        {
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Shield) return "Shield";
            switch (sh.m_skillType)
            {
                case Skills.SkillType.Axes:       return "Axes";
                case Skills.SkillType.Clubs:      return "Clubs";
                case Skills.SkillType.Polearms:   return "Polearms";
                case Skills.SkillType.Swords:     return "Swords";
                case Skills.SkillType.Knives:     return "Knives";
                case Skills.SkillType.Spears:     return "Spears";
                case Skills.SkillType.Bows:       return "Bows";
                case Skills.SkillType.Crossbows:  return "Crossbows";
                case Skills.SkillType.Unarmed:    return "Unarmed";
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return "Magic";
            }
            return null;
        }

        private static bool IsExempt(ItemDrop.ItemData item)
        {
            var sh = item.m_shared;
            // Utility roles, regardless of the skill they carry: torches, tools, ammo, pickaxes
            // and fishing gear are never "weapons".
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Torch
                || sh.m_itemType == ItemDrop.ItemData.ItemType.Tool) return true;
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                || sh.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) return true;
            if (sh.m_skillType == Skills.SkillType.Pickaxes || sh.m_skillType == Skills.SkillType.Fishing) return true;
            Player p = Player.m_localPlayer;
            // The player's own unarmed weapon is matched by reference and exempted.
            if (p != null && p.m_unarmedWeapon != null && ReferenceEquals(item, p.m_unarmedWeapon.m_itemData))
                return true;
            // This is the final catch: any non-shield item with no total damage is exempt, while
            // shields count even without damage.
            return sh.m_itemType != ItemDrop.ItemData.ItemType.Shield
                && sh.m_damages.GetTotalDamage() <= 0f;
        }

        private static Attr ShapeAttribute(ItemDrop.ItemData.SharedData sh)
        {
            // An eitr cost wins first (Arcana), then a two-handed type gives Might, and everything
            // else gets Finesse.
            if (sh.m_attack != null && sh.m_attack.m_attackEitr > 0f) return Attr.Arcana;
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || sh.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return Attr.Might;
            return Attr.Finesse;
        }

        // The family's standard: what we compare a custom item's damage against.
        private static double BaseDamage(ItemDrop.ItemData.SharedData sh)
            => sh.m_damages.GetTotalDamage();

        private static void BuildReferences()
        {
            var db = ObjectDB.instance;
            // With no ObjectDB items nothing is built, and _medians stays null.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // References are rebuilt only when they are missing or were built for a different
            // ObjectDB.
            if (_medians != null && _builtFor == db) return;
            var byFamily = new Dictionary<string, Dictionary<int, List<double>>>();
            var all = new Dictionary<int, List<double>>();
            foreach (var go in db.m_items)
            {
                var d = go != null ? go.GetComponent<ItemDrop>() : null;
                var sh = d?.m_itemData?.m_shared;
                // Shields are left out of the damage references, since their damage isn't what the
                // references compare.
                if (sh == null || sh.m_itemType == ItemDrop.ItemData.ItemType.Shield) continue;
                string fam = VanillaFamily(sh);
                double dmg = BaseDamage(sh);
                if (fam == null || dmg <= 0) continue;
                int? tier = Valuation.TierOf(go.name);
                if (tier == null) continue; // only real, named materials are standards
                if (!byFamily.TryGetValue(fam, out var t)) byFamily[fam] = t = new Dictionary<int, List<double>>();
                if (!t.TryGetValue(tier.Value, out var l)) t[tier.Value] = l = new List<double>();
                l.Add(dmg);
                if (!all.TryGetValue(tier.Value, out var l2)) all[tier.Value] = l2 = new List<double>();
                l2.Add(dmg);
            }
            // Each damage list is reduced to its median per tier.
            _medians = byFamily.ToDictionary(kv => kv.Key,
                kv => kv.Value.ToDictionary(t => t.Key, t => WeaponScaling.Median(t.Value)));
            _allMedians = all.ToDictionary(t => t.Key, t => WeaponScaling.Median(t.Value));
            _builtFor = db;
        }

        private static void Note(string prefab, string what)
        {
            // Notes raised before CatalogSync.IsFinal are dropped without being added to Reported,
            // so the same note can still be logged later.
            if (!CatalogSync.IsFinal) return;
            if (Reported.Add(prefab + "|" + what))
                Plugin.Log.LogInfo($"Echo Level: '{prefab}' {what}. Fix it in Einherjar/weapons.yaml (overrides) if this is wrong.");
        }

        private static Rule Classify(ItemDrop.ItemData item, string prefab)
        {
            var sh = item.m_shared;
            var f = CatalogSync.Scaling;
            ScalingRule ovr = null;
            f.Overrides?.TryGetValue(prefab, out ovr);
            // An override marked Exempt, or an item IsExempt rejects, returns default(Rule), so Ok
            // is false.
            if ((ovr != null && ovr.Exempt) || IsExempt(item)) return default;

            string vanilla = VanillaFamily(sh);
            var rule = new Rule { Ok = true, Shield = vanilla == "Shield" };
            if (vanilla != null && f.Families.TryGetValue(vanilla, out var def))
            {
                // A family definition without an attribute defaults to Might.
                rule.Attribute = def.Attribute ?? Attr.Might;
                rule.Letter = def.Letter;
            }
            else
            {
                // For an unknown family the attribute comes from the item's shape and the letter
                // is "C". The note is skipped when an override supplies the attribute.
                rule.Attribute = ShapeAttribute(sh);
                rule.Letter = "C";
                if (ovr?.Attribute == null)
                    Note(prefab, $"uses a custom skill; treated as {rule.Attribute} C");
            }
            // Override attribute and letter are applied last, so they win over both the family
            // definition and the shape.
            if (ovr?.Attribute != null) rule.Attribute = ovr.Attribute.Value;
            if (!string.IsNullOrEmpty(ovr?.Letter)) rule.Letter = ovr.Letter;
            // Tier: an override wins, then the item's own material, else a guess from its damage.
            if (ovr?.Tier != null)
                rule.Tier = Math.Max(0, ovr.Tier.Value);
            else if (Valuation.TierOf(prefab) is int own)
                rule.Tier = own;
            else
            {
                BuildReferences();
                Dictionary<int, double> refs = null;
                // The item's own family medians are used when present. Custom skills, and families
                // with no tiered references, fall back to the medians across all families.
                if (vanilla != null) _medians?.TryGetValue(vanilla, out refs);
                if (refs == null || refs.Count == 0) refs = _allMedians;
                rule.Tier = WeaponScaling.GuessTier(BaseDamage(sh), refs, EinherjarConfig.Settings);
                rule.Guessed = true;
                Note(prefab, $"has no known material; tier guessed from its damage as {rule.Tier}");
            }
            return rule;
        }

        private static bool TryRule(ItemDrop.ItemData item, out Rule rule)
        {
            rule = default;
            string prefab = ReforgeItems.PrefabOf(item);
            if (item?.m_shared == null || prefab == null) return false;
            // A different ObjectDB makes every cached rule and median stale, so everything is
            // reset before the lookup.
            if (_builtFor != null && _builtFor != ObjectDB.instance)
                Reset();
            if (!Cache.TryGetValue(prefab, out rule))
            {
                // Nothing is cached while ObjectDB is missing, so a later call can still classify
                // the item.
                if (ObjectDB.instance == null) return false;
                Cache[prefab] = rule = Classify(item, prefab);
            }
            return rule.Ok;
        }

        // Gripped for one-handers = offhand free. Everything else held in two hands naturally.
        public static bool IsGripped(Player p, ItemDrop.ItemData item)
        {
            // Bows and two-handers are always gripped, and one-handers only with an empty left
            // hand. Every other type, including torches and shields, returns false.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    return true;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    return p.GetLeftItem() == null;
            }
            return false;
        }

        public static bool IsLocalHeld(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            return item != null && Wallet.Ready && p != null && p.GetInventory() != null
                && p.GetInventory().ContainsItem(item);
        }

        // Burden evaluation for a weapon the local player is holding, else false. attrs, when
        // supplied, is used in place of the wallet's attributes.
        public static bool TryEvaluate(ItemDrop.ItemData item, out Evaluation e, int[] attrs = null)
        {
            e = default;
            // Only items in the local player's inventory, with a ready wallet, are evaluated.
            // Exempt items fail through TryRule.
            if (!IsLocalHeld(item) || !TryRule(item, out var rule)) return false;
            var s = EinherjarConfig.Settings;
            Player p = Player.m_localPlayer;
            e.Attribute = rule.Attribute;
            e.Letter = rule.Letter;
            e.Tier = rule.Tier;
            e.TierGuessed = rule.Guessed;
            e.IsShield = rule.Shield;
            e.Requirement = WeaponScaling.Requirement(rule.Tier, s);
            // Shields are never treated as gripped, whatever is in the other hand.
            e.Gripped = !rule.Shield && IsGripped(p, item);
            // The attribute array, whether passed in or the wallet's, is indexed by the enum value
            // of the rule's attribute.
            e.Effective = WeaponScaling.Effective(rule.Attribute, (attrs ?? Wallet.State.Attrs)[(int)rule.Attribute], e.Gripped, s);
            // The letter's coefficient affects only the damage multiplier. Stamina and block
            // depend on the effective value against the requirement alone.
            e.Damage = WeaponScaling.DamageMultiplier(e.Effective, e.Requirement, WeaponScaling.LetterCoef(rule.Letter), s);
            e.Stamina = WeaponScaling.StaminaMultiplier(e.Effective, e.Requirement, s);
            e.Block = WeaponScaling.BlockMultiplier(e.Effective, e.Requirement, s);
            return true;
        }
    }
}
