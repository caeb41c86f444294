/*
 * Pays a one-time reward the first time the local player stands in a biome, keeping visited biomes
 * as bit flags in the saved wallet state.
 */
using UnityEngine;
using Einherjar.Core;

namespace Einherjar.Income
{
    // First-discovery payouts: each biome pays once, checked every two seconds.
    public class BiomeDiscovery : MonoBehaviour
    {
        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            // The next check is set before the guards, so even a skipped check waits two seconds.
            _next = Time.time + 2f;

            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !Wallet.Ready) return;
            int biome = (int)player.GetCurrentBiome();
            if (biome == 0 || (Wallet.State.DiscoveredBiomes & biome) != 0) return;

            // The bit is set and saved even when the reward is 0, so that biome is never paid
            // again.
            Wallet.State.DiscoveredBiomes |= biome;
            double reward = Balance.DiscoveryReward(biome, Wallet.State.Rebirths, EinherjarConfig.Settings);
            Wallet.Earn(reward);
            IncomeLog.Add(reward);
            Wallet.Save();
            if (reward > 0)
                player.Message(MessageHud.MessageType.Center,
                    $"New land: +{Mathf.RoundToInt((float)reward)} Echoes");
        }
    }
}
