/*
 * Refills the flask's charges to the wallet state's maximum whenever the local player dies or
 * wakes from sleep, then saves the wallet. A postfix on OnDeath calls Refill directly, while a
 * prefix and postfix pair on SetSleeping compares the sleeping flag before and after the call.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Einherjar.Core;

namespace Einherjar.Flask
{
    // Refills the flask on death and on waking from sleep.
    public static class FlaskRefill
    {
        public static void Refill()
        {
            // Until the wallet is loaded, nothing is written.
            if (!Wallet.Ready) return;
            var state = Wallet.State;
            state.FlaskLeft = state.MaxCharges(EinherjarConfig.Settings);
            Wallet.Save();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class OnDeath
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) FlaskRefill.Refill();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        private static class OnWakeUp
        {
            private static void Prefix(Player __instance, out bool __state)
            {
                // The pre-call flag reaches Postfix through __state, so only a sleeping-to-awake
                // change refills.
                __state = __instance.m_sleeping;
            }

            private static void Postfix(Player __instance, bool sleep, bool __state)
            {
                if (__state && !sleep && __instance == Player.m_localPlayer) FlaskRefill.Refill();
            }
        }
    }
}
