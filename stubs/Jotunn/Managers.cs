// Stand-in for Jotunn's smaller managers: console commands (through the game's Console), custom
// items, recipes and status effects (into ObjectDB), pieces, RPCs delivered on this machine,
// config sync (a local host is admin) and item icon renders (a blank sprite, a frame later).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ??= new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd) => global::Console.AddCommand(cmd.Name, cmd.Help, cmd.Run);
    }

    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ??= new ItemManager();

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<StatusEffect> _effects = new List<StatusEffect>();

        /// <summary>False for an item without an ItemDrop or whose name was already added.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemDrop == null || _items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            Register();
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect.StatusEffect == null || _effects.Contains(customStatusEffect.StatusEffect)) return false;
            _effects.Add(customStatusEffect.StatusEffect);
            Register();
            return true;
        }

        /// <summary>Puts every added item, recipe and status effect into the current ObjectDB.</summary>
        internal void Register()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (CustomItem item in _items)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                if (item.Recipe == null) continue;
                item.Recipe.Resolve();
                if (!db.m_recipes.Contains(item.Recipe.Recipe)) db.m_recipes.Add(item.Recipe.Recipe);
            }
            foreach (StatusEffect effect in _effects)
                if (!db.m_StatusEffects.Contains(effect)) db.m_StatusEffects.Add(effect);
        }
    }

    public class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance => _instance ??= new PieceManager();

        /// <summary>Adds the piece's prefab to the game's prefabs; false if it is missing or its name is taken.</summary>
        public bool AddPiece(CustomPiece customPiece)
            => customPiece.PiecePrefab != null && PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
    }

    public class NetworkManager
    {
        private static NetworkManager _instance;
        public static NetworkManager Instance => _instance ??= new NetworkManager();

        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        /// <summary>On one machine a package goes straight to the handlers, so the name routes nothing.</summary>
        public CustomRPC AddRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
            => new CustomRPC(serverReceive, clientReceive);
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager _instance;
        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        /// <summary>Raised when a server's admin-only settings arrive; a local host receives none.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>True on the server, which a local host is.</summary>
        public bool PlayerIsAdmin => ZNet.instance != null && ZNet.instance.IsServer();
    }

    public class RenderManager
    {
        private static RenderManager _instance;
        public static RenderManager Instance => _instance ??= new RenderManager();

        /// <summary>The angle item icons are drawn from.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public class RenderRequest
        {
            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;

            public RenderRequest(GameObject target) => Target = target;
        }

        /// <summary>Nothing is drawn: the next frame calls back with a blank sprite of the asked
        /// size named after the target. False for a missing target.</summary>
        public bool EnqueueRender(RenderRequest renderRequest, Action<Sprite> callback)
        {
            if (renderRequest.Target == null) return false;
            Main.Instance.StartCoroutine(Render(renderRequest, callback));
            return true;
        }

        private static IEnumerator Render(RenderRequest request, Action<Sprite> callback)
        {
            yield return null;
            var texture = new Texture2D(request.Width, request.Height, TextureFormat.RGBA32, false);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, request.Width, request.Height), new Vector2(0.5f, 0.5f));
            sprite.name = request.Target.name;
            callback(sprite);
        }
    }
}
