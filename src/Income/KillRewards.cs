using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Einherjar.Core;

namespace Einherjar.Income
{
    // The kill driver. Each machine whose player is alive and within co-op range of
    // a kill pays its own wallet by the reward formula for that kind of enemy.
    public static class KillRewards
    {
        private const string Rpc = "Einherjar_Kill";

        public enum Kind { Normal, Boss, Lord, MiniBoss }

        public static void Register()
        {
            // The generic argument order is prefab, biome, stars, position, kind, and senders must
            // use it.
            ZRoutedRpc.instance.Register<string, int, int, Vector3, int>(Rpc, OnKill);
        }

        private static float BaseHealth(string prefab)
        {
            // Base HP from the prefab, so world level does not raise the curve.
            var character = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Character>();
            // Returns 0 when the prefab or its Character is not found.
            return character != null ? character.m_health : 0f;
        }

        private static Kind KindOf(Character c, string prefab)
        {
            // The Lord and MiniBoss lists are checked before IsBoss, so listed prefabs take those
            // kinds.
            var bosses = CatalogSync.Bosses;
            if (bosses.Lords.Contains(prefab)) return Kind.Lord;
            if (bosses.MiniBosses.Contains(prefab)) return Kind.MiniBoss;
            return c.IsBoss() ? Kind.Boss : Kind.Normal;
        }

        // Registers the kill RPC when the game starts.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterOnStart
        {
            private static void Postfix() { KillRewards.Register(); }
        }

        // Sends a creature's death to everybody, once, from the machine that owns the creature.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class SendOnDeath
        {
            private static void Prefix(Character __instance)
            {
                ZNetView view = __instance.m_nview;
                if (__instance is Player || view == null || !view.IsValid() || !view.IsOwner()) return;
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                Vector3 pos = __instance.transform.position;
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, prefab, (int)WorldGenerator.instance.GetBiome(pos.x, pos.z),
                    __instance.GetLevel() - 1, pos, (int)KindOf(__instance, prefab));
            }
        }

        /// <summary>
        /// The sender id is ignored; each receiving machine pays only its own local player.
        /// </summary>
        private static void OnKill(long _, string prefab, int biome, int stars, Vector3 pos, int kind)
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !Wallet.Ready) return;
            var s = EinherjarConfig.Settings;
            // Kills farther away than CoopRange pay nothing on this machine.
            if (Vector3.Distance(player.transform.position, pos) > s.CoopRange) return;

            int tier = Wallet.Tier;
            int rebirths = Wallet.State.Rebirths;
            // Boss and MiniBoss share one formula, and unknown kind numbers fall through to
            // KillReward.
            double payout = (Kind)kind switch
            {
                Kind.Boss or Kind.MiniBoss => Balance.BossReward(biome, tier, rebirths, s),
                Kind.Lord => Balance.LordReward(biome, tier, rebirths, s),
                _ => Balance.KillReward(biome, stars, tier, rebirths, s, BaseHealth(prefab)),
            };
            Wallet.Earn(payout);
            IncomeLog.Add(payout);
            if (kind == (int)Kind.Boss || kind == (int)Kind.Lord)
                Einherjar.UI.Banner.Show("GREAT ENEMY FELLED", Einherjar.UI.Banner.Gold, 2.5f, 1.4f);
            else if (kind == (int)Kind.MiniBoss)
                Einherjar.UI.Banner.Show("ENEMY FELLED", Einherjar.UI.Banner.Gold, 2.0f, 1.4f);
            // The shard drop is the same trigger as the payout: this machine's kill.
            Items.EchoShard.GiveForKill(kind != (int)Kind.Normal, stars);
        }
    }
}
