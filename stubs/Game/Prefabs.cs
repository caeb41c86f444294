// Stand-in for the game's own content: the vanilla prefabs that src/ looks up or clones by name
// (items with plain values and recipes, creatures and bosses, pieces, effects, the player and
// the grave), built from compact tables into ZNetScene and ObjectDB under a hidden inactive root.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

internal static class Prefabs
{
    // Effects: sounds (sfx_) get a ZSFX and an AudioSource; all but the loops (_loop) remove themselves after a while.
    private const string Effects =
        "vfx_ghost_spawn vfx_ghost_hit vfx_ghost_death vfx_RockHit vfx_RockDestroyed_large vfx_GP_Activation vfx_Potion_health_medium " +
        "fx_DvergerMage_Nova_ring fx_goblinbrute_groundslam fx_eikthyr_stomp fx_eikthyr_forwardshockwave fx_goblinking_meteor_hit " +
        "sfx_rock_destroyed sfx_club_swing sfx_sledge_swing sfx_fire_loop sfx_skeleton_rise sfx_staff_elder_burst sfx_fader_firewall_fireburst " +
        "sfx_frozenking_spirit_summon sfx_ghost_alert sfx_ghost_idle sfx_ghost_death sfx_wraith_alerted sfx_wraith_idle sfx_wraith_death " +
        "sfx_troll_idle sfx_troll_alerted sfx_troll_hit sfx_troll_attacking sfx_troll_footstep sfx_troll_attack_hit sfx_troll_death " +
        "sfx_gameltroll_footstep sfx_gameltroll_hurt sfx_gameltroll_stomp_attack_impact";

    // Items: prefab, type, then key=value. sk skill, w weight, v value, st max stack, q max quality,
    // damages b s p c pk f fr l po sp, arm armour, mv movement, blk block, tb timed block bonus,
    // sta attack stamina, ei attack eitr, fd food, se status effect on use,
    // r recipe Item:amount[:per level],... and n the amount it makes.
    private const string Items = @"
Wood Material w=2 st=50
Stone Material w=2 st=50
Flint Material w=1 st=50
Resin Material w=0.3 st=100
LeatherScraps Material w=0.5 st=50
DeerHide Material w=1 st=50
Feathers Material w=0.1 st=100
BoneFragments Material w=0.5 st=50
HardAntler Material w=1 st=50
Honey Material w=0.2 st=50
Raspberry Consumable w=0.1 st=50 fd=7
RawMeat Material w=1 st=20
CookedMeat Consumable w=1 st=20 fd=30
Coins Material w=0 st=999 v=1
FineWood Material w=2 st=50
RoundLog Material w=2 st=50
Coal Material w=2 st=50
CopperOre Material w=10 st=30
TinOre Material w=10 st=30
Copper Material w=12 st=30
Tin Material w=12 st=30
Bronze Material w=12 st=30 r=Copper:2,Tin:1
TrollHide Material w=2 st=50
SurtlingCore Material w=1 st=50
GreydwarfEye Material w=0.1 st=50
AncientSeed Material w=0.5 st=50
YmirRemains Material w=0.5 st=50 v=120
Thunderstone Material w=1 st=50 v=50
ElderBark Material w=2 st=50
IronScrap Material w=10 st=30
Iron Material w=12 st=30
Chain Material w=2 st=50 r=Iron:2
Guck Material w=1 st=50
Entrails Material w=1 st=50
SilverOre Material w=12 st=30
Silver Material w=12 st=30
WolfPelt Material w=1 st=50
WolfFang Material w=0.5 st=50
Obsidian Material w=2 st=50
Crystal Material w=1 st=50
FreezeGland Material w=1 st=50
DragonTear Material w=0.5 st=50
BlackMetalScrap Material w=12 st=30
BlackMetal Material w=12 st=30
Flax Material w=0.5 st=50
LinenThread Material w=0.5 st=50 r=Flax:2
LoxPelt Material w=2 st=50
Needle Material w=0.5 st=50
Tar Material w=1 st=50
YggdrasilWood Material w=2 st=50
BlackMarble Material w=2 st=50
Eitr Material w=0.5 st=50
Carapace Material w=1 st=50
ScaleHide Material w=1 st=50
Wisp Material w=0.1 st=50
FlametalNew Material w=12 st=30
AskHide Material w=1 st=50
CharredBone Material w=0.5 st=50
Blackwood Material w=2 st=50
MeadBaseHealthMinor Material w=1 st=1 r=Honey:10,Raspberry:10
MeadHealthMinor Consumable w=0.5 st=10 se=Potion_health_minor
MeadHealthMedium Consumable w=0.5 st=10 se=Potion_health_medium
MeadHealthMajor Consumable w=0.5 st=10 se=Potion_health_major
MeadStaminaMinor Consumable w=0.5 st=10 se=Potion_stamina_minor
FishingBait AmmoNonEquipable w=0.1 st=100 r=Entrails:1 n=20
Fish1 Fish w=2 st=1
TrophyDeer Trophy w=2 st=20
TrophyBoar Trophy w=2 st=20
TrophyNeck Trophy w=2 st=20
TrophyGreydwarf Trophy w=2 st=20
TrophyDraugr Trophy w=2 st=20
TrophyWolf Trophy w=2 st=20
TrophyGoblin Trophy w=2 st=20
TrophySeeker Trophy w=2 st=20
TrophyEikthyr Trophy w=2 st=20
TrophyTheElder Trophy w=2 st=20
TrophyBonemass Trophy w=2 st=20
TrophyDragonQueen Trophy w=2 st=20
TrophyGoblinKing Trophy w=2 st=20
TrophySeekerQueen Trophy w=2 st=20
TrophyFader Trophy w=2 st=20
PlayerUnarmed Hands sk=Unarmed b=2 sta=0
Hammer Tool w=2 q=1 r=Wood:3
Torch Torch sk=Clubs w=1 q=1 b=4 f=4 r=Wood:1,Resin:1
FishingRod OneHandedWeapon sk=Fishing w=1 q=1 r=FineWood:4,LinenThread:2
PickaxeAntler TwoHandedWeapon sk=Pickaxes w=2 pk=20 p=5 r=Wood:10,HardAntler:1
PickaxeBronze TwoHandedWeapon sk=Pickaxes w=2 pk=27 p=10 r=Wood:3,Bronze:10:5
PickaxeIron TwoHandedWeapon sk=Pickaxes w=2 pk=35 p=15 r=Wood:3,Iron:20:10
AxeStone OneHandedWeapon sk=Axes w=2 s=10 c=15 r=Wood:5,Stone:4
AxeFlint OneHandedWeapon sk=Axes w=2 s=20 c=25 r=Wood:4,Flint:6:3
AxeBronze OneHandedWeapon sk=Axes w=2 s=35 c=40 r=Wood:4,Bronze:8:4
AxeIron OneHandedWeapon sk=Axes w=2 s=50 c=60 r=Wood:4,Iron:20:10
Club OneHandedWeapon sk=Clubs w=2 b=12 r=Wood:6:3
MaceBronze OneHandedWeapon sk=Clubs w=2.5 b=35 r=Wood:4,Bronze:8:4
MaceIron OneHandedWeapon sk=Clubs w=2.5 b=55 r=Wood:4,Iron:20:10
MaceSilver OneHandedWeapon sk=Clubs w=2.5 b=75 fr=20 r=Wood:4,Silver:20:10
MaceNeedle OneHandedWeapon sk=Clubs w=2.5 b=100 p=20 r=Needle:5:2,BlackMetal:20:10
SledgeStagbreaker TwoHandedWeapon sk=Clubs w=8 b=20 r=RoundLog:20,HardAntler:1
SledgeIron TwoHandedWeapon sk=Clubs w=12 b=60 pk=50 r=Wood:4,Iron:30:15,YmirRemains:4
KnifeFlint OneHandedWeapon sk=Knives w=0.3 s=10 p=5 r=Wood:2,Flint:4:2
KnifeCopper OneHandedWeapon sk=Knives w=0.3 s=16 p=8 r=Wood:2,Copper:8:4
KnifeChitin OneHandedWeapon sk=Knives w=0.3 s=22 p=12
SpearFlint OneHandedWeapon sk=Spears w=1.5 p=20 r=Wood:5,Flint:10:5,LeatherScraps:2
SpearBronze OneHandedWeapon sk=Spears w=1.5 p=35 r=Wood:5,Bronze:6:3,DeerHide:2
SpearChitin OneHandedWeapon sk=Spears w=1.5 p=40
SpearWolfFang OneHandedWeapon sk=Spears w=1.5 p=55 r=Wood:10,WolfFang:4:2,Silver:2
AtgeirBronze TwoHandedWeapon sk=Polearms w=3 p=35 r=Wood:5,Bronze:8:4
AtgeirIron TwoHandedWeapon sk=Polearms w=3.5 p=55 r=ElderBark:5,Iron:30:15
SwordBronze OneHandedWeapon sk=Swords w=0.8 s=35 r=Wood:2,Bronze:8:4,LeatherScraps:2
SwordIron OneHandedWeapon sk=Swords w=1 s=55 r=Wood:2,Iron:20:10,LeatherScraps:3
SwordSilver OneHandedWeapon sk=Swords w=1 s=75 sp=25 r=Wood:2,Silver:40:20,LeatherScraps:3,Iron:5
SwordBlackmetal OneHandedWeapon sk=Swords w=1 s=95 r=FineWood:2,BlackMetal:20:10,LinenThread:5
SwordCheat OneHandedWeapon sk=Swords w=1 s=1000
Bow Bow sk=Bows w=1 p=22 r=Wood:10,LeatherScraps:8:4
BowFineWood Bow sk=Bows w=1 p=32 r=FineWood:10,RoundLog:10,DeerHide:2
CrossbowArbalest Bow sk=Crossbows w=3 p=150 r=YggdrasilWood:10,BlackMetal:30:10,Iron:4
StaffFireball TwoHandedWeapon sk=ElementalMagic w=2 f=90 sta=0 ei=25 r=YggdrasilWood:10,Eitr:16:8
StaffSkeleton TwoHandedWeapon sk=BloodMagic w=2 sta=0 ei=60 r=YggdrasilWood:10,Eitr:16:8
ArrowWood Ammo w=0.1 st=100 p=22 r=Wood:8 n=20
ArrowFlint Ammo w=0.1 st=100 p=26 r=Wood:8,Flint:2,Feathers:2 n=20
ShieldWood Shield w=4 blk=10 tb=1.5 r=Wood:10:5
ShieldBronzeBuckler Shield w=3 blk=28 tb=2 r=Wood:4,Bronze:10:5
ShieldBanded Shield w=8 blk=42 tb=1.5 r=FineWood:10,Iron:8:4
ShieldIronTower Shield w=14 blk=58 tb=1 mv=-0.05 r=FineWood:10,Iron:15:5
ShieldBlackmetal Shield w=10 blk=70 tb=1.5 r=FineWood:10,BlackMetal:8:4,Chain:5
ArmorRagsChest Chest w=3 arm=1 r=LeatherScraps:5
ArmorLeatherChest Chest w=5 arm=2 r=DeerHide:6:6
ArmorLeatherLegs Legs w=5 arm=2 r=DeerHide:6:6
HelmetLeather Helmet w=1 arm=2 r=DeerHide:6:6
ArmorTrollLeatherChest Chest w=5 arm=6 r=TrollHide:5:2
ArmorTrollLeatherLegs Legs w=5 arm=6 r=TrollHide:5:2
ArmorBronzeChest Chest w=15 arm=8 mv=-0.05 r=Bronze:5:3,DeerHide:2
ArmorBronzeLegs Legs w=15 arm=8 mv=-0.05 r=Bronze:5:3,DeerHide:2
HelmetBronze Helmet w=3 arm=8 r=Bronze:5:3,DeerHide:2
ArmorIronChest Chest w=15 arm=20 mv=-0.05 r=Iron:20:5,DeerHide:2
ArmorIronLegs Legs w=15 arm=20 mv=-0.05 r=Iron:20:5,DeerHide:2
HelmetIron Helmet w=3 arm=20 r=Iron:20:5,Chain:1
ArmorWolfChest Chest w=10 arm=26 r=Silver:20:5,WolfPelt:5,Chain:1
ArmorWolfLegs Legs w=10 arm=26 r=Silver:20:5,WolfPelt:5,WolfFang:4
ArmorPaddedCuirass Chest w=15 arm=32 mv=-0.05 r=Iron:10:5,LinenThread:20
ArmorPaddedGreaves Legs w=15 arm=32 mv=-0.05 r=Iron:10:5,LinenThread:20
HelmetPadded Helmet w=3 arm=32 r=Iron:10:5,LinenThread:15
ArmorCarapaceChest Chest w=10 arm=38 r=Carapace:16:8,ScaleHide:5
ArmorCarapaceLegs Legs w=10 arm=38 r=Carapace:16:8,ScaleHide:5
ArmorFlametalChest Chest w=15 arm=44 mv=-0.05 r=FlametalNew:20:10,AskHide:5
CapeDeerHide Shoulder w=1 arm=1 r=DeerHide:4:4
CapeTrollHide Shoulder w=1 arm=1 r=TrollHide:10:5,BoneFragments:10
CapeWolf Shoulder w=1 arm=1 r=WolfPelt:6:3,Silver:4
BeltStrength Utility w=1 q=1
Lantern Utility w=1 q=1
";

    // Creatures: prefab, health, then key=value: atk damage of its attack, boss the world key its
    // death sets, rag its ragdoll prefab.
    private const string Creatures = @"
Deer 10 atk=0
Boar 10 atk=4
Neck 5 atk=3
Greyling 20 atk=5
Eikthyr 500 atk=20 boss=defeated_eikthyr rag=eikthyr_ragdoll
Greydwarf 40 atk=8
Greydwarf_Elite 300 atk=25
Skeleton 40 atk=15
Troll 600 atk=50
gd_king 2500 atk=60 boss=defeated_gdking rag=gdking_Ragdoll
Draugr 100 atk=40
Blob 50 atk=10
Wraith 100 atk=40
Abomination 800 atk=60
Bonemass 5000 atk=80 boss=defeated_bonemass
Wolf 80 atk=35
Drake 100 atk=45
StoneGolem 800 atk=90
Dragon 7500 atk=100 boss=defeated_dragon
Deathsquito 10 atk=45
Goblin 175 atk=55
Lox 1000 atk=80
GoblinBrute 800 atk=100
GoblinKing 10000 atk=120 boss=defeated_goblinking
Seeker 200 atk=70
Tick 40 atk=30
Gjall 2000 atk=120
SeekerQueen 12500 atk=140 boss=defeated_queen
Charred_Melee 400 atk=110
Fader 15000 atk=160 boss=defeated_fader
Skeleton_Hildir 1500 atk=60
Fenring_Cultist_Hildir 1500 atk=80
GoblinBruteBros 1000 atk=90
GoblinShaman_Hildir 800 atk=70
";

    private static Transform s_root;
    private static Texture2D s_iconTexture;
    private static ZNetScene s_scene;
    private static ObjectDB s_db;
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    internal static void Build(ZNetScene scene, ObjectDB db)
    {
        s_scene = scene;
        s_db = db;
        var root = new GameObject("_VanillaPrefabs");
        root.SetActive(false);
        s_root = root.transform;
        s_iconTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        foreach (string name in Effects.Split(' ')) Effect(name);
        foreach (string name in new[] { "eikthyr_ragdoll", "gdking_Ragdoll" }) MakeRagdoll(name);
        StatusEffects();
        var rows = Rows(Items);
        foreach (var (name, kind, kv) in rows) Item(name, kind, kv);
        foreach (var (name, _, kv) in rows.Where(r => r.kv.ContainsKey("r"))) MakeRecipe(name, kv);
        foreach (var (name, hp, kv) in Rows(Creatures)) Creature(name, float.Parse(hp, C), kv);
        Pieces();
        MakePlayer();
    }

    private static List<(string name, string kind, Dictionary<string, string> kv)> Rows(string table) =>
        table.Split('\n').Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(t => t.Length >= 2)
            .Select(t => (t[0], t[1], t.Skip(2).Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]))).ToList();

    private static float F(Dictionary<string, string> kv, string key, float def = 0f) => kv.TryGetValue(key, out string v) ? float.Parse(v, C) : def;

    private static GameObject Prefab(string name, bool net)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root, false);
        if (net) { go.AddComponent<ZNetView>(); s_scene.m_prefabs.Add(go); }
        else s_scene.m_nonNetViewPrefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static Sprite Icon(string name)
    {
        // Every icon here is a sprite over the same blank 32x32 texture, unlike the game's items,
        // pieces and status effects, which each have their own art.
        Sprite s = Sprite.Create(s_iconTexture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    private static GameObject Get(string name) => s_scene.GetPrefab(name);
    private static ItemDrop ItemOf(string name) => s_db.GetItemPrefab(name)?.GetComponent<ItemDrop>();

    /// <summary>The effects of those names that exist.</summary>
    private static EffectList Fx(params string[] names) => new EffectList
    {
        m_effectPrefabs = names.Select(Get).Where(g => g != null).Select(g => new EffectList.EffectData { m_prefab = g }).ToArray()
    };

    private static void Effect(string name)
    {
        GameObject fx = Prefab(name, false);
        if (name.StartsWith("sfx_")) { fx.AddComponent<ZSFX>(); fx.AddComponent<AudioSource>(); }
        if (!name.EndsWith("_loop")) fx.AddComponent<TimedDestruction>();
    }

    private static void MakeRagdoll(string name)
    {
        GameObject go = Prefab(name, false);
        go.AddComponent<Ragdoll>();
        go.AddComponent<TimedDestruction>().m_timeout = 20f;
        foreach (string bone in new[] { "Hips", "Spine", "Head" })
        {
            GameObject b = Child(go, bone);
            b.AddComponent<Rigidbody>().mass = 20f;
            b.AddComponent<CapsuleCollider>();
        }
    }

    private static void StatusEffects()
    {
        SE_Stats Se(string name, string title, float ttl, string fx)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = title;
            se.m_ttl = ttl;
            se.m_icon = Icon(name);
            se.m_startEffects = Fx(fx);
            s_db.m_StatusEffects.Add(se);
            return se;
        }
        SE_Stats gp = Se("GP_Eikthyr", "Eikthyr", 300f, "vfx_GP_Activation");
        gp.m_cooldown = 1200f;
        gp.m_startMessage = "$se_gp_activated";
        gp.m_staminaRegenMultiplier = 1.6f;
        foreach (string potion in new[] { "Potion_health_minor", "Potion_health_medium", "Potion_health_major", "Potion_stamina_minor" })
            Se(potion, potion.Replace('_', ' '), 10f, "vfx_Potion_health_medium");
    }

    private static bool Weapon(ItemType t) => t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
        || t == ItemType.Bow || t == ItemType.Tool || t == ItemType.Torch || t == ItemType.Hands;

    private static bool Armor(ItemType t) => t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs || t == ItemType.Shoulder
        || t == ItemType.Utility || t == ItemType.Trinket;

    private static void Item(string name, string kind, Dictionary<string, string> kv)
    {
        var type = Enum.Parse<ItemType>(kind);
        GameObject go = Prefab(name, true);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        s_db.m_items.Add(go);
        drop.m_itemData.m_dropPrefab = go;
        ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
        bool gear = Weapon(type) || Armor(type) || type == ItemType.Shield;
        // The display name is the prefab name with a space put before each inner capital, so
        // ShieldBronzeBuckler becomes "Shield Bronze Buckler". The game's items carry localization
        // tokens such as $item_wood instead.
        sh.m_name = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
        sh.m_itemType = type;
        sh.m_icons = new[] { Icon(name) };
        sh.m_weight = F(kv, "w", 1f);
        sh.m_value = (int)F(kv, "v");
        sh.m_maxStackSize = (int)F(kv, "st", gear ? 1 : 50);
        sh.m_maxQuality = (int)F(kv, "q", gear ? 4 : 1);
        sh.m_skillType = kv.TryGetValue("sk", out string skill) ? Enum.Parse<Skills.SkillType>(skill) : Skills.SkillType.None;
        sh.m_useDurability = gear && type != ItemType.Hands;
        sh.m_maxDurability = Armor(type) ? 1000f : 200f;
        sh.m_durabilityPerLevel = Armor(type) ? 200f : 50f;
        drop.m_itemData.m_durability = sh.m_maxDurability;
        sh.m_armor = F(kv, "arm");
        sh.m_armorPerLevel = sh.m_armor > 0f ? 2f : 0f;
        sh.m_movementModifier = F(kv, "mv");
        sh.m_blockPower = F(kv, "blk", Weapon(type) ? 10f : 0f);
        sh.m_blockPowerPerLevel = type == ItemType.Shield ? 5f : 0f;
        sh.m_timedBlockBonus = F(kv, "tb", 1.5f);
        sh.m_food = F(kv, "fd");
        if (kv.TryGetValue("se", out string se)) sh.m_consumeStatusEffect = s_db.GetStatusEffect(se.GetStableHashCode());
        sh.m_damages = new HitData.DamageTypes
        {
            m_blunt = F(kv, "b"), m_slash = F(kv, "s"), m_pierce = F(kv, "p"), m_chop = F(kv, "c"), m_pickaxe = F(kv, "pk"),
            m_fire = F(kv, "f"), m_frost = F(kv, "fr"), m_lightning = F(kv, "l"), m_poison = F(kv, "po"), m_spirit = F(kv, "sp"),
        };
        // Each upgrade adds a sixth of every base damage.
        sh.m_damagesPerLevel = sh.m_damages;
        sh.m_damagesPerLevel.Modify(1f / 6f);
        if (!Weapon(type)) return;
        bool bow = type == ItemType.Bow;
        sh.m_attack = new Attack
        {
            m_attackAnimation = bow ? "bow_fire" : "swing",
            m_attackStamina = F(kv, "sta", bow ? 0f : type == ItemType.TwoHandedWeapon ? 15f : 8f),
            m_attackEitr = F(kv, "ei"),
            m_attackRange = bow ? 30f : sh.m_skillType == Skills.SkillType.Polearms || sh.m_skillType == Skills.SkillType.Spears ? 3f : 2.5f,
            m_drawStaminaDrain = bow ? 10f : 0f,
        };
        sh.m_secondaryAttack = sh.m_attack.Clone();
        sh.m_secondaryAttack.m_attackStamina *= 1.5f;
        sh.m_secondaryAttack.m_damageMultiplier = 1.5f;
    }

    private static void MakeRecipe(string name, Dictionary<string, string> kv)
    {
        // These recipes set no crafting station or station level, so none of them needs a
        // workbench or forge. In the game, most recipes require one.
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + name;
        recipe.m_item = ItemOf(name);
        recipe.m_amount = (int)F(kv, "n", 1f);
        recipe.m_resources = kv["r"].Split(',').Select(r => r.Split(':')).Select(r => new Piece.Requirement
        {
            m_resItem = ItemOf(r[0]), m_amount = int.Parse(r[1], C), m_amountPerLevel = r.Length > 2 ? int.Parse(r[2], C) : 0,
        }).Where(r => r.m_resItem != null).ToArray();
        s_db.m_recipes.Add(recipe);
    }

    private static void Creature(string name, float hp, Dictionary<string, string> kv)
    {
        string n = name.ToLowerInvariant();
        bool boss = kv.ContainsKey("boss");
        // Each creature gets one generated attack item named after it, dealing only the blunt
        // damage from atk. The game's creatures carry their own attack items, usually several per
        // creature with mixed damage types.
        GameObject attack = Prefab(name + "_attack", true);
        ItemDrop weapon = attack.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData sh = weapon.m_itemData.m_shared;
        sh.m_name = name + " attack";
        sh.m_itemType = ItemType.OneHandedWeapon;
        sh.m_damages.m_blunt = F(kv, "atk");
        sh.m_attack = new Attack { m_attackStamina = 0f, m_attackAnimation = "attack" };
        sh.m_aiAttackRange = boss ? 6f : 2f;

        GameObject go = Prefab(name, true);
        go.AddComponent<Rigidbody>().mass = Mathf.Clamp(hp / 10f, 5f, 500f);
        var col = go.AddComponent<CapsuleCollider>();
        col.height = boss ? 5f : 1.8f;
        col.center = Vector3.up * (col.height / 2f);
        go.AddComponent<ZSyncAnimation>();
        Child(go, "Visual").AddComponent<Animator>();
        Humanoid h = go.AddComponent<Humanoid>();
        // Creature names here are the prefab name with underscores turned into spaces, while the
        // game uses localization tokens such as $enemy_greydwarf.
        h.m_name = Regex.Replace(name, "_", " ");
        h.m_health = hp;
        h.m_boss = boss;
        h.m_defeatSetGlobalKey = boss ? kv["boss"] : "";
        h.m_defaultItems = new[] { attack };
        h.m_hitEffects = Fx("sfx_" + n + "_hit");
        h.m_deathEffects = Fx(kv.TryGetValue("rag", out string rag) ? rag : "", "sfx_" + n + "_death");
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_alertedEffects = Fx("sfx_" + n + "_alerted");
        ai.m_idleSound = Fx("sfx_" + n + "_idle");
        go.AddComponent<FootStep>().m_effects.Add(new FootStep.StepEffect { m_effectPrefabs = Fx("sfx_" + n + "_footstep").m_effectPrefabs.Select(e => e.m_prefab).ToArray() });
        go.AddComponent<CharacterDrop>();
    }

    /// <summary>A fire: its flames (with smoke and a small damage area) and, when it warms, a heat area; both show while it burns.</summary>
    private static GameObject Fire(string name, string title, string fuel, float heat, bool infinite = false)
    {
        GameObject go = MakePiece(name, title);
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_new = Child(go, "new");
        (wear.m_worn = Child(go, "worn")).SetActive(false);
        (wear.m_broken = Child(go, "broken")).SetActive(false);
        Fireplace fire = go.AddComponent<Fireplace>();
        fire.m_fuelItem = ItemOf(fuel);
        fire.m_infiniteFuel = infinite;
        fire.m_enabledObject = Child(go, "_enabled");
        if (heat > 0f)
        {
            EffectArea area = Child(fire.m_enabledObject, "heat").AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.Heat;
            area.m_radius = heat;
        }
        fire.m_enabledObjectHigh = Child(go, "_enabled_high");
        Child(fire.m_enabledObjectHigh, "flames").AddComponent<ParticleSystem>();
        Child(fire.m_enabledObjectHigh, "smoke").AddComponent<SmokeSpawner>();
        Child(fire.m_enabledObjectHigh, "light").AddComponent<Light>();
        GameObject aoe = Child(fire.m_enabledObjectHigh, "aoe");
        aoe.AddComponent<Aoe>();
        aoe.AddComponent<SphereCollider>().isTrigger = true;
        return go;
    }

    private static GameObject MakePiece(string name, string title)
    {
        // Pieces made here list no build resources, unlike the game's pieces, which each cost
        // materials to place.
        GameObject go = Prefab(name, true);
        go.GetComponent<ZNetView>().m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = title;
        piece.m_icon = Icon(name);
        return go;
    }

    private static void Pieces()
    {
        Fire("fire_pit", "Campfire", "Wood", 3f);
        Fire("piece_groundtorch", "Standing iron torch", "Resin", 0f);
        Fire("piece_groundtorch_green", "Standing green-burning iron torch", "GreydwarfEye", 0f);
        Fire("piece_groundtorch_blue", "Standing blue-burning iron torch", "GreydwarfEye", 0f);
        Fire("piece_brazierfloor01", "Standing brazier", "Coal", 3f);
        GameObject wall = MakePiece("stone_wall_1x1", "Stone wall 1x1");
        WearNTear wear = wall.AddComponent<WearNTear>();
        wear.m_new = Child(wall, "new");
        wear.m_new.AddComponent<MeshFilter>();
        wear.m_new.AddComponent<MeshRenderer>();
        wear.m_hitEffect = Fx("vfx_RockHit");
        wear.m_destroyedEffect = Fx("vfx_RockDestroyed_large", "sfx_rock_destroyed");
        // The workbench and forge here are bare pieces with no CraftingStation component, unlike
        // the game's, where those pieces are crafting stations.
        MakePiece("piece_workbench", "Workbench");
        MakePiece("forge", "Forge");
        MakePiece("piece_cookingstation", "Cooking station").AddComponent<CookingStation>().m_conversion
            .Add(new CookingStation.ItemConversion { m_from = ItemOf("RawMeat"), m_to = ItemOf("CookedMeat") });
        MakePiece("fermenter", "Fermenter").AddComponent<Fermenter>().m_conversion
            .Add(new Fermenter.ItemConversion { m_from = ItemOf("MeadBaseHealthMinor"), m_to = ItemOf("MeadHealthMinor"), m_producedItems = 6 });
        Smelter smelter = MakePiece("smelter", "Smelter").AddComponent<Smelter>();
        foreach (string ore in new[] { "Copper", "Tin", "Iron", "Silver" })
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ItemOf(ore == "Iron" ? "IronScrap" : ore + "Ore"), m_to = ItemOf(ore) });
        MakePiece("blastfurnace", "Blast furnace").AddComponent<Smelter>().m_conversion
            .Add(new Smelter.ItemConversion { m_from = ItemOf("BlackMetalScrap"), m_to = ItemOf("BlackMetal") });
    }

    private static void MakePlayer()
    {
        GameObject grave = Prefab("Player_tombstone", true);
        grave.GetComponent<ZNetView>().m_persistent = true;
        grave.AddComponent<Container>().m_name = "Grave";
        grave.AddComponent<TombStone>().m_text = "Tombstone";

        GameObject go = Prefab("Player", true);
        go.AddComponent<Rigidbody>().mass = 10f;
        go.AddComponent<CapsuleCollider>().height = 1.8f;
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Animator>();
        Player p = go.AddComponent<Player>();
        p.m_name = "Human";
        p.m_health = p.m_baseHP;
        p.m_tombstone = grave;
        p.m_unarmedWeapon = ItemOf("PlayerUnarmed");
        go.AddComponent<CharacterAnimEvent>();
        go.AddComponent<FootStep>();
    }
}
