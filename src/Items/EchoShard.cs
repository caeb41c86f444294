using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Einherjar.Core;
using Einherjar.UI;

namespace Einherjar.Items
{
    // Echo Shards drop on kills and are used from the inventory to gain Echoes at
    // the current tier's rate. Cloned from vanilla Wisp.
    public static class EchoShard
    {
        /// <summary>
        /// Items are matched by this drop prefab name, so renaming it stops existing shards from
        /// being recognised as Echo Shards.
        /// </summary>
        public const string Prefab = "Einherjar_EchoShard";

        private static GameObject _prefab;

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing first means the item is registered only once, even if vanilla prefabs
            // become available again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            // If the Wisp is missing, _prefab stays null and GiveForKill does nothing.
            if (PrefabManager.Instance.GetPrefab("Wisp") == null)
            {
                Plugin.Log.LogInfo("Echo Shard disabled: no Wisp prefab to clone.");
                return;
            }

            var item = new CustomItem(Prefab, "Wisp", new ItemConfig
            {
                Name = "Echo Shard",
                Description = "A shard of a fallen foe's echo. Use it to gain Echoes; it is worth more as the world grows darker.",
            });

            // The shared data applies to every shard stack, so these settings hold for all of
            // them.
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = 50;
            shared.m_weight = 0.1f;
            shared.m_teleportable = true;
            shared.m_value = 0;
            // A clone of the Wisp must not heal or poison the player when used.
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f;
            shared.m_consumeStatusEffect = null;

            ItemManager.Instance.AddItem(item);
            // _prefab is set only after registration, and GiveForKill uses its null check to tell
            // whether the item exists.
            _prefab = item.ItemPrefab;
        }

        private static bool Is(ItemDrop.ItemData item)
        {
            // This is null-safe for a missing item or a missing drop prefab.
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == Prefab;
        }

        // The drop count comes from the EchoShards formula with a game-random roll.
        // Shards that do not fit in the inventory are dropped in front of the player.
        public static void GiveForKill(bool boss, int stars)
        {
            var player = Player.m_localPlayer;
            if (player == null || _prefab == null) return;

            int count = Einherjar.Core.EchoShards.Drops(boss, stars, () => UnityEngine.Random.value,
                EinherjarConfig.Settings);
            // A zero or negative count gives nothing and shows no message.
            if (count <= 0) return;

            var inventory = player.GetInventory();
            // The whole stack goes either into the inventory or to the ground; it is never split.
            if (inventory.CanAddItem(_prefab, count))
            {
                inventory.AddItem(_prefab, count);
            }
            else
            {
                // The drop spawns one unit ahead of the player and one unit up, as a single item
                // carrying the full count.
                UnityEngine.Object.Instantiate(_prefab, player.transform.position + player.transform.forward + Vector3.up,
                    Quaternion.identity).GetComponent<ItemDrop>().SetStack(count);
            }
            player.Message(MessageHud.MessageType.TopLeft, "Echo Shard", count,
                _prefab.GetComponent<ItemDrop>().m_itemData.GetIcon());
        }

        // Converts inside UseItem so where the shard sits does not matter.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static class Use
        {
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                // Returning true lets vanilla UseItem run for other items and for players other
                // than the local one.
                if (!Is(item) || !(__instance is Player player) || player != Player.m_localPlayer) return true;
                // Returning false skips the original, so the shard is kept while the wallet is not
                // ready.
                if (!Wallet.Ready) return false;
                var inv = inventory ?? player.GetInventory();
                // An item outside the given inventory is left alone.
                if (!inv.ContainsItem(item)) return false;

                // Worth is read at the tier current when the shard is used.
                long worth = Einherjar.Core.EchoShards.Value(Wallet.Tier, EinherjarConfig.Settings);
                inv.RemoveOneItem(item);
                Wallet.Earn(worth);
                player.Message(MessageHud.MessageType.TopLeft,
                    string.Format("Echo Shard: +{0:N0} Echoes", worth));
                // Skipping the original keeps the Wisp's own use behaviour from running.
                return false;
            }
        }

        // The tooltip shows what a shard is worth at the current tier.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                // When the wallet is not ready, the tooltip is left unchanged.
                if (!Is(item) || !Wallet.Ready) return;
                __result += string.Format("\n<color=#c8e6ff>Worth {0:N0} Echoes now</color>",
                    Einherjar.Core.EchoShards.Value(Wallet.Tier, EinherjarConfig.Settings));
            }
        }
    }
}
