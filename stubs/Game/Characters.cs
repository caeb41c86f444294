// Stand-in for the game's characters: Character (health in its ZDO, damage through the "Damage"
// RPC, death and its drops), Humanoid (inventory, equipment, blocking, attacks), Player (stamina, food values,
// dodge, teleport, tombstone on death), the AI that moves creatures, hits and status effects.
// There is no physics: characters move by their move direction, root motion and push.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[Serializable]
public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    /// <summary>
    /// This stub has only four modifiers, whereas the game's enum also has Ignore, VeryResistant
    /// and VeryWeak, which give a quarter and double damage for the last two.
    /// </summary>
    public enum DamageModifier { Normal, Resistant, Weak, Immune }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>Damage to characters; chop and pickaxe only count against trees and rocks.</summary>
        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        internal void Add(DamageTypes o, float times)
        {
            m_blunt += o.m_blunt * times; m_slash += o.m_slash * times; m_pierce += o.m_pierce * times; m_chop += o.m_chop * times;
            m_pickaxe += o.m_pickaxe * times; m_fire += o.m_fire * times; m_frost += o.m_frost * times;
            m_lightning += o.m_lightning * times; m_poison += o.m_poison * times; m_spirit += o.m_spirit * times;
        }

        /// <summary>Armour takes a share of each damage type: dmg²/(dmg+armour).</summary>
        internal void ApplyArmor(float ac)
        {
            // This stub uses a softer curve than the game. The game takes the armour straight off
            // when it is under half the damage and otherwise leaves dmg²/(4·armour). For example,
            // 40 damage against 10 armour leaves 1600/50 = 32 here but 40 − 10 = 30 in the game.
            float A(float d) => d <= 0f ? 0f : d * d / (d + ac);
            m_blunt = A(m_blunt); m_slash = A(m_slash); m_pierce = A(m_pierce); m_fire = A(m_fire);
            m_frost = A(m_frost); m_lightning = A(m_lightning); m_poison = A(m_poison); m_spirit = A(m_spirit);
        }

        internal void ApplyModifier(DamageType type, DamageModifier mod)
        {
            float f = mod == DamageModifier.Resistant ? 0.5f : mod == DamageModifier.Weak ? 1.5f : mod == DamageModifier.Immune ? 0f : 1f;
            if ((type & DamageType.Blunt) != 0) m_blunt *= f;
            if ((type & DamageType.Slash) != 0) m_slash *= f;
            if ((type & DamageType.Pierce) != 0) m_pierce *= f;
            if ((type & DamageType.Fire) != 0) m_fire *= f;
            if ((type & DamageType.Frost) != 0) m_frost *= f;
            if ((type & DamageType.Lightning) != 0) m_lightning *= f;
            if ((type & DamageType.Poison) != 0) m_poison *= f;
            if ((type & DamageType.Spirit) != 0) m_spirit *= f;
        }

        internal string GetTooltipString()
        {
            string s = "";
            void L(string n, float v) { if (v != 0f) s += "\n" + n + ": " + v.ToString("0.#"); }
            L("Blunt", m_blunt); L("Slash", m_slash); L("Pierce", m_pierce); L("Chop", m_chop); L("Pickaxe", m_pickaxe);
            L("Fire", m_fire); L("Frost", m_frost); L("Lightning", m_lightning); L("Poison", m_poison); L("Spirit", m_spirit);
            return s;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_staggerMultiplier = 1f;
    public short m_toolTier;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        ZDO zdo = m_attacker.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(m_attacker);
        ZNetView nv = ZNetScene.instance?.FindInstance(zdo);
        return nv != null ? nv.GetComponent<Character>() : null;
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Fishing }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "", m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public Sprite m_icon;
    public float m_ttl, m_cooldown;
    public EffectList m_startEffects = new EffectList();

    public int NameHash() => name.GetStableHashCode();
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_staggerModifier, m_staminaRegenMultiplier = 1f;
}

/// <summary>The status effects active on a character, each with the time it has run.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<(StatusEffect se, float time)> m_effects = new List<(StatusEffect, float)>();

    public SEMan(Character character) { m_character = character; }

    public bool HaveStatusEffect(int nameHash) => m_effects.Any(e => e.se.NameHash() == nameHash);

    public void AddStatusEffect(StatusEffect se, bool resetTime = false)
    {
        // Effects are matched here by reference and stored as they are, whereas the game matches
        // by name hash and adds a clone of the effect, set up for this character.
        int i = m_effects.FindIndex(e => e.se == se);
        if (i >= 0) { if (resetTime) m_effects[i] = (se, 0f); return; }
        m_effects.Add((se, 0f));
        se.m_startEffects?.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        if (!string.IsNullOrEmpty(se.m_startMessage)) m_character.Message(se.m_startMessageType, se.m_startMessage);
    }

    public void RemoveStatusEffect(int nameHash) => m_effects.RemoveAll(e => e.se.NameHash() == nameHash);

    internal void Update(float dt)
    {
        for (int i = 0; i < m_effects.Count; i++) m_effects[i] = (m_effects[i].se, m_effects[i].time + dt);
        m_effects.RemoveAll(e => e.se.m_ttl > 0f && e.time >= e.se.m_ttl);
    }

    internal void ModifyDamage(HitData hit)
    {
        foreach (var (se, _) in m_effects)
            if (se is SE_Stats s) foreach (var mod in s.m_mods) hit.m_damage.ApplyModifier(mod.m_type, mod.m_modifier);
    }

    internal float StaminaRegenMultiplier() => m_effects.Select(e => e.se is SE_Stats s ? s.m_staminaRegenMultiplier : 1f).Aggregate(1f, (a, b) => a * b);
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private string m_lastTrigger = "";
    private Animator m_animator;

    protected virtual void Awake() => m_animator = GetComponentInChildren<Animator>();

    /// <summary>
    /// SetFloat and SetTrigger only record the value in this stub, whereas the game's
    /// ZSyncAnimation passes it to the Animator and, through the ZDO, to other clients.
    /// </summary>
    public void SetFloat(string name, float value) => m_floats[name] = value;
    public void SetTrigger(string name) => m_lastTrigger = name;
    public void SetSpeed(float speed) { if (m_animator != null) m_animator.speed = speed; }
}

/// <summary>Drives the character's animation-timed motion: the dodge's root motion, scaled by the animator speed.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    public Animator m_animator;
    public Character m_character;
    public float m_dodgeSpeed = 6f;

    protected virtual void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponentInChildren<Animator>();
    }

    protected virtual void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_character == null || !m_character.InDodge()) return;
        float speed = m_animator != null ? m_animator.speed : 1f;
        m_character.AddRootMotion(m_character.transform.forward * (m_dodgeSpeed * speed * fixedDeltaTime));
    }
}

/// <summary>What a creature leaves where it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    internal void OnDeath()
    {
        foreach (Drop d in m_drops)
            if (d.m_prefab != null && Random.value <= d.m_chance)
                Object.Instantiate(d.m_prefab, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>()?.SetStack(Random.Range(d.m_amountMin, d.m_amountMax + 1));
    }
}
public class Ragdoll : MonoBehaviour { }

public class FootStep : MonoBehaviour
{
    public enum GroundMaterial { None, Default, Grass, Stone, Wood, Snow }

    [Serializable]
    public class StepEffect
    {
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
}

public class FootStepCollider : MonoBehaviour
{
    public FootStep.GroundMaterial m_material = FootStep.GroundMaterial.Default;
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "swing";
    public float m_attackStamina = 10f, m_attackEitr, m_attackRange = 2.5f, m_attackRayWidth = 0.5f, m_attackAngle = 90f;
    public float m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f;
    public float m_drawStaminaDrain, m_drawEitrDrain;
    public EffectList m_triggerEffect = new EffectList();
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();
    public float GetAttackStamina() => m_attackStamina;
    public float GetAttackEitr() => m_attackEitr;

    /// <summary>Pays the attack's costs and strikes every character in front within range.</summary>
    internal bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina(), eitr = GetAttackEitr();
        if (stamina > 0f && !character.HaveStamina(stamina))
        {
            if (character is Player) Hud.instance?.StaminaBarEmptyFlash();
            return false;
        }
        // Eitr is only compared with the maximum here and is never spent, whereas the game checks
        // the current eitr and uses it up when the attack starts.
        if (eitr > 0f && character.GetMaxEitr() < eitr) return false;
        character.UseStamina(stamina);
        character.m_zanim?.SetTrigger(m_attackAnimation);
        Transform t = character.transform;
        m_triggerEffect?.Create(t.position, t.rotation, t);
        // Hits land at once here, as the attack starts, whereas in the game they come later, from
        // the attack animation's trigger event.
        foreach (Character target in Character.GetAllCharacters().ToList())
        {
            Vector3 to = target.transform.position - t.position;
            if (target == character || target.IsDead() || to.magnitude > m_attackRange || Vector3.Angle(t.forward, to) > m_attackAngle * 0.5f) continue;
            var hit = new HitData
            {
                m_damage = weapon.GetDamage(),
                m_point = target.GetCenterPoint(),
                m_dir = to.normalized,
                m_pushForce = weapon.m_shared.m_attackForce * m_forceMultiplier,
                m_staggerMultiplier = m_staggerMultiplier,
                m_blockable = weapon.m_shared.m_blockable,
                m_dodgeable = weapon.m_shared.m_dodgeable,
            };
            hit.m_damage.Modify(m_damageMultiplier);
            hit.SetAttacker(character);
            target.Damage(hit);
            weapon.m_shared.m_hitEffect?.Create(hit.m_point, Quaternion.identity);
            // Durability drops by one for each character struck here, whereas the game takes the
            // weapon's durability drain once per attack.
            if (weapon.m_shared.m_useDurability) weapon.m_durability = Mathf.Max(0f, weapon.m_durability - 1f);
        }
        return true;
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public string m_defeatSetGlobalKey = "", m_bossEvent = "";
    public int m_level = 1;
    public float m_health = 10f;
    public float m_speed = 2f, m_runSpeed = 6f, m_turnSpeed = 300f, m_swimDepth = 1.5f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Rigidbody m_body;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Vector3 m_moveDir;
    public Vector3 m_pushForce;
    public float m_maxAirAltitude;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Animator m_animator;
    internal bool m_run;
    protected bool m_running, m_dead, m_tamed;
    protected Vector3 m_lookDir, m_rootMotion, m_currentVel;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        m_maxAirAltitude = transform.position.y;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("Damage", RPC_Damage);
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetFloat(ZDOVars.s_maxHealth, -1f) < 0f) { SetMaxHealth(m_health); SetHealth(m_health); }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_seman.Update(dt);
        UpdateMotion(dt);
        CheckDeath();
    }

    private void UpdateMotion(float dt)
    {
        Vector3 move = IsDead() ? Vector3.zero : m_moveDir;
        move.y = 0f;
        m_running = m_run && move.sqrMagnitude > 0.01f;
        Vector3 step = move * ((m_running ? m_runSpeed : m_speed) * dt) + m_rootMotion + m_pushForce * dt;
        m_currentVel = dt > 0f ? step * (1f / dt) : Vector3.zero;
        m_rootMotion = Vector3.zero;
        m_pushForce = m_pushForce * Mathf.Max(0f, 1f - dt * 5f);
        if (step.sqrMagnitude > 0f) transform.position = transform.position + step;
        if (m_body != null) m_body.linearVelocity = m_currentVel;
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude < 0.001f || InDodge()) return;
        float yaw = transform.eulerAngles.y;
        float delta = Mathf.DeltaAngle(yaw, Quaternion.LookRotation(look).eulerAngles.y);
        if (Mathf.Abs(delta) > 0.01f)
            transform.rotation = Quaternion.Euler(0f, yaw + Mathf.Clamp(delta, -m_turnSpeed * dt, m_turnSpeed * dt), 0f);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        // Damage in this stub has no stagger, no backstab bonus and no creature damage modifiers,
        // whereas the game applies all three before health is lowered.
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        m_seman.ModifyDamage(hit);
        if (this is Player player) hit.m_damage.ApplyArmor(player.GetBodyArmor());
        Vector3 dir = hit.m_dir;
        dir.y = 0f;
        m_pushForce += dir.normalized * (hit.m_pushForce / (m_body != null ? Mathf.Max(1f, m_body.mass) : 1f));
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        float damage = hit.GetTotalDamage();
        if (damage > 0f) SetHealth(GetHealth() - damage);
        CheckDeath();
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    public void CheckDeath()
    {
        if (IsDead()) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>A creature's death: effects, the boss's world key, and the object goes.</summary>
    public virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        GetComponent<CharacterDrop>()?.OnDeath();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey)) ZoneSystem.instance?.SetGlobalKey(m_defeatSetGlobalKey);
        ZNetScene.instance.Destroy(gameObject);
    }

    public float GetHealth()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    }

    public float GetMaxHealth()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    }

    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    /// <summary>
    /// showText is ignored here, whereas the game shows the healed amount as floating text when it
    /// is set.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public virtual float GetStamina() => 0f;
    public virtual float GetMaxStamina() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void AddStamina(float v) { }
    public virtual void UseStamina(float stamina) { }

    /// <summary>Animation movement (a dodge, a leap) added to this frame's motion.</summary>
    public void AddRootMotion(Vector3 vel) => m_rootMotion += vel;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized;
    }

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        m_lookDir = rot * Vector3.forward;
        return true;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public Vector3 GetVelocity() => m_currentVel;

    private float Height()
    {
        CapsuleCollider c = GetComponent<CapsuleCollider>();
        return c != null ? c.height : 1.8f;
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (Height() * 0.5f);
    public Vector3 GetEyePoint() => transform.position + Vector3.up * (Height() * 0.9f);

    public int GetLevel() => m_level;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public virtual bool IsPlayer() => false;
    public virtual bool IsDead() => m_dead;
    public virtual bool IsBlocking() => false;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    protected virtual bool IsDodgeInvincible() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsAttached() => false;
    public bool IsRiding() => false;
    public bool IsRunning() => m_running;
    /// <summary>
    /// This is a fixed true here, whereas the game reports real ground contact. As a result, a
    /// dodge is never refused in this stub for being airborne.
    /// </summary>
    public bool IsOnGround() => true;
    public bool IsSwimming() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - m_swimDepth;
}

public class Humanoid : Character
{
    private const float AttackDuration = 0.8f;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_consumeItemEffects = new EffectList();
    public float m_blockTimer = 9999f, m_blockStaminaDrain = 10f;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    public ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    public int m_inventoryWidth = 8, m_inventoryHeight = 4;
    protected Inventory m_inventory;
    protected bool m_blocking;
    private float m_attackTimer;
    private readonly List<StatusEffect> m_setEffects = new List<StatusEffect>();

    /// <summary>The inventory is made here, so a copy of the prefab never shares it.</summary>
    protected override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        base.Awake();
        if (m_nview == null || !m_nview.IsOwner()) return;
        // Only the first random weapon is given here, whereas the game picks one of m_randomWeapon
        // at random and also hands out random armour, shields and sets.
        foreach (GameObject prefab in m_defaultItems.Concat(m_randomWeapon.Take(1)))
            if (prefab != null && m_inventory.AddItem(prefab, 1) is ItemDrop.ItemData item) EquipItem(item);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        if (m_attackTimer > 0f) m_attackTimer -= dt;
        if (m_blocking && m_blockTimer != -1f) m_blockTimer += dt;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ? m_leftItem : m_unarmedWeapon?.m_itemData);
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem != null ? m_leftItem : GetCurrentWeapon();
    public override bool IsBlocking() => m_blocking && !InAttack();
    public override bool InAttack() => m_attackTimer > 0f;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
        || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);

    /// <summary>Swings the current weapon (its primary or secondary attack).</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack proto = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (proto == null || InAttack() || IsDead() || InDodge()) return false;
        if (!proto.Clone().Start(this, weapon)) return false;
        m_attackTimer = AttackDuration;
        return true;
    }

    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0.1f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = blocker.GetBaseBlockPower(blocker.m_quality) * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float damage = hit.GetTotalDamage();
        UseStamina(m_blockStaminaDrain * Mathf.Clamp01(damage / Mathf.Max(1f, power)));
        if (HaveStamina()) hit.m_damage.Modify(damage <= power ? 0f : 1f - power / damage);
        m_blockTimer = -1f;
        return true;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item)) return false;
        void Free(ItemDrop.ItemData other) { if (other != null) UnequipItem(other, false); }
        bool TwoHands(ItemDrop.ItemData i) => i != null && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                Free(m_rightItem); if (TwoHands(m_leftItem)) Free(m_leftItem); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                Free(m_leftItem); if (TwoHands(m_rightItem)) Free(m_rightItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                Free(m_rightItem); Free(m_leftItem); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Free(m_rightItem); Free(m_leftItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: Free(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: Free(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: Free(m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: Free(m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: Free(m_utilityItem); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: Free(m_trinketItem); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        UpdateSetEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        UpdateSetEffects();
    }

    internal void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) UnequipItem(item, false);
    }

    /// <summary>A set's effect is on while at least its set size of pieces is worn.</summary>
    private void UpdateSetEffects()
    {
        var worn = m_inventory.GetEquippedItems().Where(i => i.m_shared.m_setStatusEffect != null && !string.IsNullOrEmpty(i.m_shared.m_setName));
        var active = worn.GroupBy(i => i.m_shared.m_setName).Where(g => g.Count() >= g.First().m_shared.m_setSize)
            .Select(g => g.First().m_shared.m_setStatusEffect).ToList();
        foreach (StatusEffect se in m_setEffects.Except(active).ToList()) { m_seman.RemoveStatusEffect(se.NameHash()); m_setEffects.Remove(se); }
        foreach (StatusEffect se in active.Except(m_setEffects).ToList()) { m_seman.AddStatusEffect(se); m_setEffects.Add(se); }
    }

    /// <summary>Eats or drinks a consumable, or puts equipment on and off.</summary>
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        Inventory inv = inventory ?? m_inventory;
        if (item == null || !inv.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
            // Food heals at once here. In the game, food goes into the player's food list and
            // raises maximum health and stamina for its duration, and only a few foods can be
            // active at the same time.
            if (item.m_shared.m_food > 0f) Heal(item.m_shared.m_food);
            m_consumeItemEffects.Create(transform.position, Quaternion.identity);
            inv.RemoveOneItem(item);
            return true;
        }
        if (IsItemEquiped(item)) { UnequipItem(item); return true; }
        return EquipItem(item);
    }
}

public class Player : Humanoid
{
    /// <summary>
    /// Dodge timing is fixed here, at 0.8 s in all with invincibility ending after 0.4 s of
    /// animation time, whereas the game takes both moments from the dodge animation's events.
    /// </summary>
    private const float DodgeLength = 0.8f, DodgeMortalAt = 0.4f;
    private static readonly List<Player> s_players = new List<Player>();
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_trophies = new HashSet<string>();
    public GameObject m_tombstone;
    public bool m_autoRun, m_dodgeInvincible, m_inDodge, m_sleeping, m_teleporting;
    public Vector3 m_queuedDodgeDir, m_teleportTargetPos;
    public float m_queuedDodgeTimer, m_teleportTimer;
    public float m_baseHP = 25f, m_baseStamina = 50f, m_maxCarryWeight = 300f, m_dodgeStaminaUsage = 10f;
    public float m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_runStaminaDrain = 10f, m_hardDeathCooldown;
    private float m_stamina = 50f, m_maxStamina = 50f, m_maxEitr, m_staminaRegenTimer, m_foodUpdateTimer, m_dodgeTime;
    private float m_timeSinceDeath = 999999f, m_guardianPowerCooldown;
    private string m_guardianPower = "";
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private bool m_gpHeld, m_autoRunHeld, m_dodgeHeld;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Reads the input buttons, then runs the owner's per-tick updates in the game's order.</summary>
    protected override void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (this == m_localPlayer)
        {
            Vector3 dir = Vector3.zero;
            if (ZInput.GetButton("Forward")) dir.z += 1f;
            if (ZInput.GetButton("Backward")) dir.z -= 1f;
            if (ZInput.GetButton("Right")) dir.x += 1f;
            if (ZInput.GetButton("Left")) dir.x -= 1f;
            bool gp = ZInput.GetButton("GP"), autoRun = ZInput.GetButton("AutoRun"), dodge = ZInput.GetButton("Dodge");
            if (gp && !m_gpHeld) StartGuardianPower();
            SetControls(dir.sqrMagnitude > 0f ? dir.normalized : dir, ZInput.GetButton("Attack"), ZInput.GetButton("SecondaryAttack"),
                ZInput.GetButton("Block"), ZInput.GetButton("Run"), autoRun && !m_autoRunHeld, dodge && !m_dodgeHeld);
            m_gpHeld = gp; m_autoRunHeld = autoRun; m_dodgeHeld = dodge;
        }
        UpdateStats(dt);
        UpdateFood(dt, false);
        UpdateDodge(dt);
        UpdateTeleport(dt);
        base.FixedUpdate();
    }

    /// <summary>Movement directions are in world space (a camera looking along +z).</summary>
    public void SetControls(Vector3 movedir, bool attack, bool secondaryAttack, bool block, bool run, bool autoRun, bool dodge)
    {
        if (IsDead() || InCutscene() || IsTeleporting())
        {
            movedir = Vector3.zero;
            attack = secondaryAttack = block = run = dodge = false;
        }
        if (autoRun) m_autoRun = !m_autoRun;
        Vector3 move = m_autoRun && movedir.sqrMagnitude < 0.01f ? transform.forward : movedir;
        m_moveDir = move;
        if (move.sqrMagnitude > 0.01f && !m_inDodge) SetLookDir(move);
        m_run = run;
        if (block && !m_blocking) m_blockTimer = 0f;
        m_blocking = block;
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
        if (dodge) Dodge(move);
    }

    private void UpdateStats(float dt)
    {
        m_timeSinceDeath += dt;
        m_guardianPowerCooldown -= dt;
        m_staminaRegenTimer -= dt;
        if (m_running) UseStamina(m_runStaminaDrain * dt);
        else if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * m_seman.StaminaRegenMultiplier() * dt);
        if (m_stamina <= 0f) m_run = false;
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        // Food adds nothing in this stub, whereas the game adds the health, stamina and eitr of
        // each food eaten on top of these base values.
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
    }

    /// <summary>Once a second the food values set the maximum health, stamina and eitr.</summary>
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        m_foodUpdateTimer = 0f;
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
    }

    public void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeTimer = 0.5f;
        m_queuedDodgeDir = dodgeDir;
    }

    /// <summary>Starts a queued dodge when there is stamina for it; the dodge runs on animation time.</summary>
    public void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_queuedDodgeTimer > 0f && !m_inDodge && !IsDead() && !InAttack() && IsOnGround())
        {
            float stamina = GetDodgeStaminaUse();
            if (HaveStamina(stamina))
            {
                m_queuedDodgeTimer = 0f;
                m_dodgeInvincible = true;
                m_inDodge = true;
                m_dodgeTime = 0f;
                if (m_queuedDodgeDir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_queuedDodgeDir);
                if (m_body != null) m_body.rotation = transform.rotation;
                m_zanim?.SetTrigger("dodge");
                UseStamina(stamina);
            }
            else Hud.instance?.StaminaBarEmptyFlash();
        }
        if (!m_inDodge) return;
        float was = m_dodgeTime;
        m_dodgeTime += dt * (m_animator != null ? m_animator.speed : 1f);
        if (was < DodgeMortalAt && m_dodgeTime >= DodgeMortalAt) OnDodgeMortal();
        if (m_dodgeTime >= DodgeLength) { m_inDodge = false; m_dodgeInvincible = false; }
    }

    public void OnDodgeMortal() => m_dodgeInvincible = false;
    public float GetDodgeStaminaUse() => m_dodgeStaminaUsage;
    public override bool InDodge() => m_inDodge;
    protected override bool IsDodgeInvincible() => m_dodgeInvincible;

    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>A teleport lands after two seconds, once the target's zone is loaded and the objects around it are there.</summary>
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(m_teleportTargetPos))
            || !ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        if (m_body != null) { m_body.position = m_teleportTargetPos; m_body.linearVelocity = Vector3.zero; }
        m_maxAirAltitude = m_teleportTargetPos.y;
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        m_teleporting = false;
    }

    public override bool IsTeleporting() => m_teleporting;

    public override float GetStamina() => m_stamina;
    public override float GetMaxStamina() => m_maxStamina;
    public override float GetMaxEitr() => m_maxEitr;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor(item.m_quality, 0f);
        return armor;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "") : "";

    internal void SetPlayerID(long playerID, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public Heightmap.Biome GetCurrentBiome() =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position.x, transform.position.z) : Heightmap.Biome.None;

    /// <summary>Sitting is the "sit" emote held in the player's ZDO.</summary>
    public bool IsSitting() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString("emote", "") == "sit";
    /// <summary>
    /// These are fixed answers here: never in a cutscene, in build mode or on a ship. The game
    /// works out each one from the player's state.
    /// </summary>
    public bool InCutscene() => false;
    public bool InPlaceMode() => false;
    public bool IsAttachedToShip() => false;

    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
        if (!sleep) Message(MessageHud.MessageType.Center, "$msg_goodmorning");
    }

    public string GetGuardianPowerName() => m_guardianPower;

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianPowerCooldown = 0f;
    }

    /// <summary>Puts the chosen power's status effect on, when it is off cooldown.</summary>
    public bool StartGuardianPower()
    {
        StatusEffect se = ObjectDB.instance?.GetStatusEffect(m_guardianPower.GetStableHashCode());
        if (se == null || m_guardianPowerCooldown > 0f) return false;
        m_seman.AddStatusEffect(se, true);
        m_guardianPowerCooldown = se.m_cooldown;
        return true;
    }

    public bool HardDeath() => m_timeSinceDeath > m_hardDeathCooldown;

    /// <summary>
    /// spawnValkyrie is ignored here, whereas in the game it sends the Valkyrie that carries a new
    /// character into the world.
    /// </summary>
    public void OnSpawned(bool spawnValkyrie)
    {
        UpdateFood(0f, true);
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
    }

    /// <summary>The player's death: messages, the tombstone with the inventory, a respawn, and the body goes.</summary>
    public override void OnDeath()
    {
        if (!m_nview.IsOwner()) return;
        bool hardDeath = HardDeath();
        m_dead = true;
        m_timeSinceDeath = 0f;
        // A hard death here only changes the messages, whereas the game also lowers the player's
        // skills on a hard death.
        if (!hardDeath) Message(MessageHud.MessageType.TopLeft, "$msg_softdeath");
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        CreateTombStone();
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        Game.instance?.RequestRespawn(10f);
        ZNetScene.instance.Destroy(gameObject);
    }

    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || m_tombstone == null) return;
        UnequipAllItems();
        GameObject go = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        go.GetComponent<Container>().GetInventory().MoveAll(m_inventory);
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        go.GetComponent<TombStone>().Setup(profile.GetName(), profile.GetPlayerID());
    }

    /// <summary>Trophies the player has held are remembered.</summary>
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy && item.m_dropPrefab != null) m_trophies.Add(item.m_dropPrefab.name);
    }
}

public class BaseAI : MonoBehaviour
{
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundInterval = 5f, m_idleSoundChance = 0.5f, m_viewRange = 30f;
    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;
    private float m_idleSoundTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual bool UpdateAI(float dt)
    {
        m_idleSoundTimer += dt;
        if (m_idleSoundTimer >= m_idleSoundInterval)
        {
            m_idleSoundTimer = 0f;
            if (Random.value <= m_idleSoundChance) m_idleSound.Create(transform.position, Quaternion.identity);
        }
        return true;
    }

    /// <summary>
    /// Sides here come only from player against non-player and from taming, whereas the game
    /// compares the characters' factions.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if ((a.IsTamed() && b.IsPlayer()) || (b.IsTamed() && a.IsPlayer())) return false;
        return a.IsPlayer() != b.IsPlayer();
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_character.m_moveDir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero;
        m_character.m_run = run;
        m_character.SetLookDir(dir);
    }

    /// <summary>Heads straight for the point; true once within the distance.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // The character heads in a straight line here, whereas the game's BaseAI follows a path
        // from its pathfinding system.
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist) { StopMoving(); return true; }
        MoveTowards(to, run);
        return false;
    }

    public void StopMoving() => m_character.m_moveDir = Vector3.zero;
    public void LookTowards(Vector3 dir) => m_character.SetLookDir(dir);
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public float m_chaseDistance = 2f;

    /// <summary>Picks the nearest enemy in view, turns alert and closes in on it.</summary>
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 1.5f)) m_targetCreature = null;
        if (m_targetCreature == null)
            m_targetCreature = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, transform.position) <= m_viewRange)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        SetAlerted(m_targetCreature != null);
        if (m_targetCreature == null) { StopMoving(); return true; }
        // The monster here only chases its target, whereas the game's MonsterAI also picks a
        // weapon and attacks once the target is in range.
        MoveTo(dt, m_targetCreature.transform.position, m_chaseDistance, true);
        return true;
    }

    public void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (alert) m_alertedEffects.Create(transform.position, transform.rotation);
        if (m_nview.IsValid()) m_nview.GetZDO().Set("alert", alert);
    }
}
