/*
 * Applies the requirement and scaling factors from a weapon's evaluation to the game's combat
 * values. Each postfix runs at the lowest priority and multiplies the finished result. An item
 * that doesn't evaluate, or a factor of exactly 1.0, leaves the value as the game computed it.
 * Attack stamina and eitr are only changed for the local player's attacks, while the item-based
 * damage, draw drains and block change wherever they are computed.
 */
using Einherjar.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.EchoLevel
{
    /// Damage, stamina, eitr and block factors from weapon requirements and
    /// scaling. Attack costs are only changed for the local player's attacks.
    public static class ScalingPatches
    {
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float))]
        private static class Damage
        {
            // runs last, so the factor applies to the final damage
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                // Shields are skipped here because their penalty comes through the Block patch;
                // Modify scales every damage type in the result, so a factor of 0.6 cuts each one
                // to 60%.
                if (WeaponRules.TryEvaluate(__instance, out Evaluation ev) && !ev.IsShield && ev.Damage != 1.0)
                    __result.Modify((float)ev.Damage);
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
        private static class Stamina
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Attack __instance, ref float __result)
            {
                if (__instance.m_character != Player.m_localPlayer) return;
                // The weapon read here is the attack's own weapon, not whatever the player has
                // equipped at that moment.
                if (WeaponRules.TryEvaluate(__instance.m_weapon, out Evaluation ev) && ev.Stamina != 1.0)
                    __result *= (float)ev.Stamina;
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr))]
        private static class Eitr
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Attack __instance, ref float __result)
            {
                if (__instance.m_character != Player.m_localPlayer) return;
                // Eitr uses the same Stamina factor, matching the tooltip's "more stamina and
                // Eitr".
                if (WeaponRules.TryEvaluate(__instance.m_weapon, out Evaluation ev) && ev.Stamina != 1.0)
                    __result *= (float)ev.Stamina;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
        private static class DrawStamina
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Draw drains have no local-player check, so the factor applies to this item
                // whoever holds it.
                if (WeaponRules.TryEvaluate(__instance, out Evaluation ev) && ev.Stamina != 1.0)
                    __result *= (float)ev.Stamina;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawEitrDrain))]
        private static class DrawEitr
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (WeaponRules.TryEvaluate(__instance, out Evaluation ev) && ev.Stamina != 1.0)
                    __result *= (float)ev.Stamina;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), typeof(int))]
        private static class Block
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Block has no shield check, so the factor applies to both weapons and shields.
                if (WeaponRules.TryEvaluate(__instance, out Evaluation ev) && ev.Block != 1.0)
                    __result *= (float)ev.Block;
            }
        }
    }
}
