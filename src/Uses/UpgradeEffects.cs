/*
 * Raises the local player's health, stamina and carry weight by adding rank bonuses to the game's
 * own results. Health and stamina get their flat bonus first, and then the rebirth multiplier
 * scales the total. Nothing changes until the wallet is ready, and other players are left as the
 * game computes them.
 */
using Einherjar.Core;
using Einherjar.EchoLevel;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.Uses
{
    /// Health, stamina and carry from purchased ranks and rebirths, own player only.
    public static class UpgradeEffects
    {
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static class HealthAndStamina
        {
            /// <summary>
            /// Example: 100 food hp, a rank bonus of 20, RebirthHp 0.05 and 2 rebirths give (100 +
            /// 20) × 1.1 = 132, so rebirths also scale the rank bonus.
            /// </summary>
            private static void Postfix(Player __instance, ref float hp, ref float stamina)
            {
                if (__instance != Player.m_localPlayer || !Wallet.Ready) return;
                EinherjarState s = Wallet.State;
                BalanceSettings cfg = EinherjarConfig.Settings;
                hp = (float)((hp + Leveling.BonusHp(s, cfg)) * (1.0 + cfg.RebirthHp * s.Rebirths));
                stamina = (float)((stamina + Leveling.BonusStamina(s, cfg)) * (1.0 + cfg.RebirthStamina * s.Rebirths));
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static class Carry
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (__instance != Player.m_localPlayer || !Wallet.Ready) return;
                // Carry gets only a flat rank bonus, with no rebirth factor.
                __result += (float)Leveling.BonusCarry(Wallet.State, EinherjarConfig.Settings);
            }
        }
    }
}
