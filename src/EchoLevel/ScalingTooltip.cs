/*
 * Adds Einherjar lines to item tooltips through two postfixes on GetTooltip. Both run at the
 * lowest priority and append to the finished text. One shows a weapon's attribute requirement, its
 * penalties when the requirement is unmet, or its scaling bonus when met. The other shows the
 * item's equip load and, for unequipped gear in the player's own inventory, the load class it
 * would bring.
 */
using Einherjar.Core;
using Einherjar.Uses;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.EchoLevel
{
    /// Item tooltips: requirement status and scaling for weapons, and the equip
    /// load line for gear in the local player's inventory.
    public static class ScalingTooltip
    {
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(int))]
        private static class Tooltip
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                ItemDrop.ItemData item = __instance;
                if (__result == null || !Wallet.Ready) return;
                if (!WeaponRules.TryEvaluate(item, out Evaluation ev)) return;

                BalanceSettings cfg = EinherjarConfig.Settings;
                // The attribute enum's integer value is the index into the player's attribute
                // array.
                int have = Wallet.State.Attrs[(int)ev.Attribute];
                string req = $"Requires {ev.Attribute} {ev.Requirement}";
                string line;
                if (!ev.Met)
                {
                    // Example: UnderReqDamage 0.6 reads as "40% less damage", and UnderReqStamina
                    // 1.3 as "30% more stamina".
                    line = $"\n<color=#ff6060>{req}</color> (you have {have})"
                        + (ev.IsShield
                           ? $"\n<color=#ff6060>Too heavy: {(1.0 - cfg.UnderReqBlock) * 100.0:0}% less block</color>"
                           : $"\n<color=#ff6060>Unable to wield properly: {(1.0 - cfg.UnderReqDamage) * 100.0:0}% less damage and block, {(cfg.UnderReqStamina - 1.0) * 100.0:0}% more stamina and Eitr</color>");
                }
                else
                {
                    // A requirement counted as met while the player's score is below it is
                    // labelled as met two-handed.
                    line = $"\n<color=#9fdcff>{req}</color>" + (have < ev.Requirement ? " (met two-handed)" : "");
                    // The scaling line appears only for non-shields whose letter has a positive
                    // coefficient; a Damage factor of 1.12 shows "+12% damage".
                    if (!ev.IsShield && WeaponScaling.LetterCoef(ev.Letter) > 0.0)
                        line += $"\n<color=#9fdcff>Scaling: {ev.Attribute} {ev.Letter}</color>  +{(ev.Damage - 1.0) * 100.0:0}% damage";
                }
                // The Contains check keeps the line from being appended twice when the tooltip is
                // built again.
                if (!__result.Contains(line)) __result += line;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(int))]
        private static class LoadLine
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                Player p = Player.m_localPlayer;
                if (__result == null || p == null || !Wallet.Ready || !LoadTracker.IsGear(__instance)) return;
                // Only items actually in the local player's inventory get a load line.
                if (!p.GetInventory().ContainsItem(__instance)) return;
                string line = $"\nEquip load {LoadTracker.ItemLoad(__instance):0.0}";
                // The preview is skipped for equipped items and for items hidden from the hands.
                if (!p.IsItemEquiped(__instance) && __instance != p.m_hiddenRightItem && __instance != p.m_hiddenLeftItem)
                {
                    LoadClass after = LoadTracker.PreviewEquip(p, __instance, out double now);
                    line += $"\nEquipping: <color={LoadTracker.Hex(after)}>{after} ({now * 100.0:0}%)</color>";
                }
                if (!__result.Contains(line)) __result += line;
            }
        }
    }
}
