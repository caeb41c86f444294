/*
 * Carries a boss kill to every player who hit that boss, so each of them gets the boss unlock in
 * their own wallet. While a tracked boss takes damage, the owner of its network object appends
 * each attacking player's ID to a list stored on the boss's ZDO. When the boss dies, the owner
 * broadcasts the boss key and that list over the routed RPC registered at game start. Each
 * receiver applies the unlock only if its own profile ID is in the list. If its wallet is not
 * ready yet, it queues the unlock in Pending until ApplyPending is called.
 */
using System.Collections.Generic;
using Einherjar.Core;
using HarmonyLib;
using UnityEngine;

namespace Einherjar.Market
{
    // Boss defeats are server-wide. Only the entity's owner records the vanilla hit log (the defeat
    // check is client-side), so the owner carries it to every client.
    public static class BossUnlockSync
    {
        private const string Rpc = "Einherjar_BossUnlock";
        private const string HittersKey = "Einherjar_Hitters";
        /// <summary>
        /// Unlocks that arrived before the wallet was ready, each paired with the receiving
        /// profile's ID, so ApplyPending applies only those belonging to the profile loaded at that
        /// time.
        /// </summary>
        private static readonly List<KeyValuePair<long, string>> Pending =
            new List<KeyValuePair<long, string>>();

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterOnStart
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance.Register<string, string>(Rpc, OnUnlock);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class RecordHitter
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || __instance is Player || hit == null) return;
                ZNetView view = __instance.m_nview;
                // Only the owner reads and writes the hitter list, so every hit for this boss is
                // recorded on a single side.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // A prefab with no boss key is not tracked, so ordinary creatures never get a
                // hitter list.
                if (BossUnlocks.KeyForBoss(Utils.GetPrefabName(__instance.gameObject)) == null) return;

                Player who = hit.GetAttacker() as Player;
                if (who == null) return;
                ZDO zdo = view.GetZDO();
                string have = zdo.GetString(HittersKey, "");
                string updated = BossUnlocks.AddHitter(have, who.GetPlayerID());
                // Skips the ZDO write when AddHitter returned the list unchanged.
                if (updated != have) zdo.Set(HittersKey, updated);
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class AnnounceDefeat
        {
            private static void Prefix(Character __instance)
            {
                if (__instance == null || __instance is Player) return;
                ZNetView view = __instance.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                string key = BossUnlocks.KeyForBoss(Utils.GetPrefabName(__instance.gameObject));
                if (key == null) return;
                string hitters = view.GetZDO().GetString(HittersKey, "");
                Plugin.Log.LogInfo("Boss unlock: " + key + " for players [" + hitters + "]");
                // No RPC is sent when no player hit was recorded, for example when the boss died
                // only to non-player damage.
                if (hitters.Length > 0)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, key, hitters);
            }
        }

        private static void OnUnlock(long sender, string key, string hitters)
        {
            // A missing game or profile gives 0, which counts as no player, so the message is
            // dropped rather than queued.
            long self = Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0;
            if (self == 0 || !BossUnlocks.HitterIds(hitters).Contains(self)) return;
            if (Wallet.Ready) Apply(key);
            else Pending.Add(new KeyValuePair<long, string>(self, key)); // player not loaded yet
        }

        public static void ApplyPending()
        {
            if (Pending.Count == 0 || !Wallet.Ready) return;
            long self = Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0;
            // Pending is cleared afterwards, so entries recorded under another profile ID are
            // discarded rather than kept.
            foreach (KeyValuePair<long, string> p in Pending.ToArray())
                if (p.Key == self) Apply(p.Value);
            Pending.Clear();
        }

        private static void Apply(string key)
        {
            int before = Wallet.ShopTier;
            // A false result from UnlockBoss skips the save, the message and the refresh; the
            // message appears only if the shop tier rose, for example from 2 to 3.
            if (!Wallet.State.UnlockBoss(key)) return;
            Wallet.Save();
            int tier = Wallet.ShopTier;
            Plugin.Log.LogInfo("Boss unlock: " + key + " saved, shop tier " + before + " -> " + tier);
            if (tier > before)
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    "Echo Shop: tier " + tier + " unlocked");
            UI.EchoShop.Refresh();
        }
    }
}
