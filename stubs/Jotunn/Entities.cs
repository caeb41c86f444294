// Stand-in for Jotunn's entities: console commands, and the custom prefabs, items, pieces, recipes,
// status effects and RPCs that the managers register.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        /// <summary>Resource names, resolved to items when the recipe goes into ObjectDB.</summary>
        internal List<RequirementConfig> Requirements { get; }

        internal CustomRecipe(Recipe recipe, List<RequirementConfig> requirements)
        {
            Recipe = recipe;
            Requirements = requirements;
        }

        /// <summary>Fills in each requirement's item once it can be found (it may be added later).</summary>
        internal void Resolve()
        {
            for (int i = 0; i < Requirements.Count; i++)
                Recipe.m_resources[i].m_resItem ??= PrefabManager.Instance.GetPrefab(Requirements[i].Item)?.GetComponent<ItemDrop>();
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>Built from the config's requirements; null when it has none.</summary>
        public CustomRecipe Recipe { get; }

        /// <summary>Clones the vanilla item named basePrefabName into a new prefab called name.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab?.GetComponent<ItemDrop>();
            if (ItemDrop == null) return;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig.Name != null) ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            if (itemConfig.Requirements.Count == 0) return;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_amount = 1;
            recipe.m_enabled = itemConfig.Enabled;
            recipe.m_resources = itemConfig.Requirements
                .Select(r => new Piece.Requirement { m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel }).ToArray();
            Recipe = new CustomRecipe(recipe, itemConfig.Requirements);
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }

        /// <summary>Clones the vanilla piece named basePrefabName into a new prefab called name,
        /// called what the config names it.</summary>
        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Piece piece = PiecePrefab?.GetComponent<Piece>();
            if (piece != null && pieceConfig.Name != null) piece.m_name = pieceConfig.Name;
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
    }

    /// <summary>A named RPC whose packages are delivered on this machine (server and client at once).</summary>
    public class CustomRPC
    {
        private readonly NetworkManager.CoroutineHandler _server, _client;

        internal CustomRPC(NetworkManager.CoroutineHandler serverReceive, NetworkManager.CoroutineHandler clientReceive)
        {
            _server = serverReceive;
            _client = clientReceive;
        }

        /// <summary>What the server sends runs the client handler (the server is a client too); what
        /// another machine sends to the server runs the server handler. Handlers run as coroutines
        /// and read their own copy of the package.</summary>
        public void SendPackage(long target, ZPackage package)
        {
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            NetworkManager.CoroutineHandler handler = server ? _client
                : target == ZRoutedRpc.instance?.GetServerPeerID() ? _server : null;
            if (handler != null)
                Main.Instance.StartCoroutine(handler(ZDOMan.GetSessionID(), new ZPackage(package.GetArray())));
        }
    }
}
