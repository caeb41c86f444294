// Stand-in for the game's items and what holds them: ItemDrop with its item data (quality math,
// tooltip), Inventory (stacks on a grid, saved to a package), ObjectDB (items, recipes, status
// effects by name), Container and TombStone, pieces, recipes, drop tables and the stations that
// convert one item into another.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public enum AiTarget { Enemy, FriendHurt, Friend }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_value, m_maxStackSize = 1, m_maxQuality = 1;
            public bool m_questItem, m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public float m_armor, m_armorPerLevel = 1f;
            public float m_blockPower, m_blockPowerPerLevel, m_timedBlockBonus = 1.5f;
            public float m_movementModifier;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_attackForce = 30f;
            public bool m_blockable = true, m_dodgeable = true;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public Attack m_attack, m_secondaryAttack;
            public float m_food, m_foodStamina, m_foodEitr;
            public StatusEffect m_consumeStatusEffect, m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public EffectList m_hitEffect = new EffectList(), m_triggerEffect = new EffectList(), m_startEffect = new EffectList();
            public float m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 2f, m_aiAttackMaxAngle = 15f;
            public bool m_aiWhenFlying = true, m_aiPrioritized;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own stack and custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, 0f);

        /// <summary>
        /// In this stub worldLevel is ignored and only quality scales the damage, unlike the game,
        /// where a higher world level also raises it.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            d.Add(m_shared.m_damagesPerLevel, Math.Max(0, quality - 1));
            return d;
        }

        public float GetArmor() => GetArmor(m_quality, 0f);
        /// <summary>
        /// worldLevel is ignored here as well, unlike the game, where it raises armor.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDrawStaminaDrain() => m_shared.m_attack != null ? m_shared.m_attack.m_drawStaminaDrain : 0f;
        public float GetDrawEitrDrain() => m_shared.m_attack != null ? m_shared.m_attack.m_drawEitrDrain : 0f;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, 0f, stackOverride, false);

        /// <summary>
        /// This stub builds the tooltip from fixed English labels, unlike the game, whose tooltip
        /// text is made of localization tokens.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showAll = false)
        {
            SharedData s = item.m_shared;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            var sb = new StringBuilder(s.m_description.Length > 0 ? s.m_description + "\n\n" : "");
            sb.Append("Weight: " + (s.m_weight * stack).ToString("0.0"));
            if (s.m_maxStackSize > 1) sb.Append("\nStack: " + stack + "/" + s.m_maxStackSize);
            if (s.m_value > 0) sb.Append("\nValue: " + s.m_value * stack);
            if (s.m_maxQuality > 1) sb.Append("\nQuality: " + qualityLevel);
            if (s.m_useDurability) sb.Append("\nDurability: " + item.m_durability.ToString("0") + "/" + item.GetMaxDurability(qualityLevel).ToString("0"));
            sb.Append(item.GetDamage(qualityLevel, worldLevel).GetTooltipString());
            if (s.m_attack != null && s.m_attack.m_attackStamina > 0f) sb.Append("\nStamina: " + s.m_attack.m_attackStamina.ToString("0"));
            if (s.m_blockPower > 0f) sb.Append("\nBlock: " + item.GetBaseBlockPower(qualityLevel).ToString("0"));
            if (s.m_armor > 0f) sb.Append("\nArmor: " + item.GetArmor(qualityLevel, worldLevel).ToString("0"));
            if (s.m_movementModifier != 0f) sb.Append("\nMovement: " + (s.m_movementModifier * 100f).ToString("+0;-0") + "%");
            if (s.m_setStatusEffect != null) sb.Append("\nSet (" + s.m_setSize + "): " + s.m_setStatusEffect.m_name);
            return sb.ToString();
        }
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    /// <summary>An instance gets its own item data; a ZDO made by another copy restores stack and quality.</summary>
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject)) ?? m_itemData.m_dropPrefab;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        if (zdo.GetInt(ZDOVars.s_stack, 0) > 0)
        {
            m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, 1);
            m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, 1);
            m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        }
        else Save();
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

/// <summary>Stacks of items on a width × height grid.</summary>
public class Inventory
{
    public Action m_onChanged;
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    private void Changed() => m_onChanged?.Invoke();
    private int EmptySlots() => m_width * m_height - m_inventory.Count;

    private bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    /// <summary>Room for the stack, counting free space on matching stacks and empty slots.</summary>
    private bool HasRoom(ItemDrop.ItemData item, int stack) =>
        m_inventory.Where(i => SameStack(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack)
        + EmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize) >= stack;

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && HasRoom(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    /// <summary>Adds the amount in full stacks of the prefab's item; null when it does not fit.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0 || !HasRoom(drop.m_itemData, amount)) return null;
        ItemDrop.ItemData first = null;
        int max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, max);
            item.m_durability = item.GetMaxDurability();
            item.m_equipped = false;
            amount -= item.m_stack;
            AddItem(item);
            first ??= item;
        }
        return first;
    }

    /// <summary>Tops up matching stacks, then takes an empty slot; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !HasRoom(item, item.m_stack)) return false;
        foreach (ItemDrop.ItemData other in m_inventory.Where(i => SameStack(i, item)))
        {
            int move = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += move;
            item.m_stack -= move;
            if (item.m_stack == 0) { Changed(); return true; }
        }
        item.m_gridPos = FreeSlot();
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public int NrOfItems() => m_inventory.Count;

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>Whether every stack of the other inventory would fit in here.</summary>
    internal bool HasRoomFor(Inventory other)
    {
        var probe = new Inventory(m_name, null, m_width, m_height);
        probe.m_inventory.AddRange(m_inventory.Select(i => i.Clone()));
        return other.m_inventory.All(i => probe.AddItem(i.Clone()));
    }

    /// <summary>Takes every stack of the other inventory, which is left empty.</summary>
    internal void MoveAll(Inventory from)
    {
        foreach (ItemDrop.ItemData item in from.m_inventory.ToList())
        {
            item.m_equipped = false;
            if (AddItem(item)) from.m_inventory.Remove(item);
        }
        from.Changed();
    }

    /// <summary>
    /// The format has no version number and fewer fields than the game's inventory package, so a
    /// package written by one cannot be read by the other.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    /// <summary>Replaces the contents with the saved ones; items whose prefab is unknown are left out.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            var custom = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) custom[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    protected virtual void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true, m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
    }

    public string m_name = "";
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
}

/// <summary>An inventory kept in the object's ZDO, so it survives the object.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 8, m_height = 4;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_loading;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += Save;
        byte[] data = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (data == null) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    private void Save()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// This stub opens the chest with no check of privacy, guard stones or whether another player
    /// already has it open, unlike the game.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        InventoryGui.instance?.Show(this);
        return true;
    }

    /// <summary>Moves everything that fits into the character's inventory.</summary>
    internal void TakeAll(Humanoid character) => character.GetInventory().MoveAll(m_inventory);
}

/// <summary>A dead player's grave: a container that belongs to its owner and goes once empty.</summary>
public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "Grave";
    public Container m_container;
    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    protected virtual void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateDespawn();
    }

    private void UpdateDespawn()
    {
        if (m_container.GetInventory().NrOfItems() <= 0) m_nview.Destroy();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    public long GetOwner() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    public string GetOwnerName() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";
    public bool IsOwner() => GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID();
    public string GetHoverName() => m_text;

    public string GetHoverText()
    {
        if (!m_nview.IsValid() || m_container.GetInventory().NrOfItems() == 0) return "";
        return Localization.instance.Localize(m_text + " " + GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    /// <summary>The owner takes everything when it all fits; otherwise the grave opens like a chest.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container.GetInventory().NrOfItems() == 0) return false;
        // Looting here gives the owner no status effect, unlike the game, which grants a
        // corpse-run effect when the owner empties their grave.
        if (IsOwner() && character is Player p && p.GetInventory().HasRoomFor(m_container.GetInventory()))
        {
            m_container.TakeAll(character);
            return true;
        }
        return m_container.Interact(character, hold, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public enum DestructibleType { None, Default, Tree, Character }

[Serializable]
public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;

    /// <summary>Rolls the chance, the number of drops and each drop's item and stack.</summary>
    internal List<(GameObject item, int stack)> Roll()
    {
        var result = new List<(GameObject, int)>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return result;
        float total = m_drops.Sum(d => d.m_weight);
        for (int n = Random.Range(m_dropMin, m_dropMax + 1); n > 0; n--)
        {
            float pick = Random.value * total;
            DropData drop = m_drops.Last();
            foreach (DropData d in m_drops) { if (pick <= d.m_weight) { drop = d; break; } pick -= d.m_weight; }
            result.Add((drop.m_item, Random.Range(drop.m_stackMin, drop.m_stackMax + 1)));
        }
        return result;
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    internal void OnDestroyed()
    {
        foreach (var (item, stack) in m_dropWhenDestroyed.Roll())
            if (item != null) Object.Instantiate(item, transform.position + Vector3.up * 0.5f, Quaternion.identity).GetComponent<ItemDrop>()?.SetStack(stack);
    }
}

/// <summary>A breakable object: health in its ZDO, broken by hits of a high enough tool tier.</summary>
public class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public int m_minToolTier;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public EffectList m_hitEffect = new EffectList(), m_destroyedEffect = new EffectList();
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// This stub subtracts the raw damage with no damage modifiers, unlike the game, where a
    /// destructible's resistances reduce each damage type first.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - (hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe);
        zdo.Set(ZDOVars.s_health, health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        m_nview.Destroy();
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 4; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}
