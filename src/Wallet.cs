using System;
using System.Collections.Generic;
using Einherjar.Core;
using HarmonyLib;

namespace Einherjar
{
    /// <summary>The local player's Echoes, stored in their character save (and therefore in their .fch file).</summary>
    public static class Wallet
    {
        private static EinherjarState _state;
        private static Player _owner;

        /// <summary>
        /// Ready turns false as soon as the local player is no longer the one loaded from, until
        /// Load runs again.
        /// </summary>
        public static bool Ready => _state != null && _owner != null && _owner == Player.m_localPlayer;
        /// <summary>
        /// Never null, but before Load this is a fresh state that Save will not write, because
        /// _owner is still null.
        /// </summary>
        public static EinherjarState State => _state ?? (_state = new EinherjarState());
        public static int Tier => Balance.WorldTier(ZoneSystem.instance?.GetGlobalKeys());
        /// <summary>The player's own shop tier: the bosses they helped put down or hold the trophy of.</summary>
        public static int ShopTier => BossUnlocks.Tier(BossUnlocks.Parse(State.BossKeys), Player.m_localPlayer?.m_trophies);
        /// <summary>Whether the player has beaten the boss of key; a key outside the boss table opens with the world's global key.</summary>
        public static bool HasBoss(string key) => BossUnlocks.Has(key, BossUnlocks.Parse(State.BossKeys),
            Player.m_localPlayer?.m_trophies, k => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k));
        public static event Action Changed;

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class LoadOnSpawn
        {
            private static void Postfix(Player __instance)
            {
                // OnSpawned also runs for other players' characters; only the local one is loaded.
                if (__instance != Player.m_localPlayer)
                    return;
                Load(__instance);
                // Runs after Load, so the wallet is ready while the server's catalogs may still be
                // on the way, with IsFinal false until then.
                CatalogSync.RequestFromServer();
            }
        }

        public static void Load(Player p)
        {
            _owner = p;
            _state = EinherjarState.FromDictionary(p.m_customData, EinherjarConfig.Settings);
            long refund = Leveling.Migrate(_state, Tier, EinherjarConfig.Settings);
            // A refund changes the state, so it is written back right away.
            if (refund > 0)
            {
                Save();
                p.Message(MessageHud.MessageType.Center, string.Format("Upgrades refunded: {0:N0} Echoes", refund));
                Plugin.Log.LogInfo("Echo Level: refunded old upgrades as " + refund.ToString("N0") + " Echoes.");
            }
            else if (!p.m_customData.ContainsKey("Einherjar.Migrated"))
            {
                Save();
            }
            Changed?.Invoke();
            // Boss unlocks that arrived before the wallet was ready.
            Market.BossUnlockSync.ApplyPending();
            // A grave pulled while no player stood to take it.
            Tombstones.GraveRemote.TakeUnclaimed();
        }

        /// <summary>Replace the state from a snapshot (for example a backup) and save it.</summary>
        public static void Restore(IDictionary<string, string> snapshot)
        {
            _state = EinherjarState.FromDictionary(snapshot, EinherjarConfig.Settings);
            Save();
        }

        public static void Save()
        {
            Player p = _owner;
            // Writes only to the player the state was loaded from, and only while that player is
            // still local, so one character's Echoes never land in another's save.
            if (p == null || p != Player.m_localPlayer || _state == null)
                return;
            // Keys are set or overwritten, never removed. A key that ToDictionary no longer
            // returns stays in m_customData.
            foreach (KeyValuePair<string, string> kv in _state.ToDictionary())
                p.m_customData[kv.Key] = kv.Value;
            Changed?.Invoke();
        }

        public static void Earn(double amount)
        {
            // Zero, negative amounts and calls before Load add nothing.
            if (!Ready || amount <= 0)
                return;
            State.AddEchoes(amount);
            Save();
        }
    }
}
