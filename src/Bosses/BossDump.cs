/*
 * Writes a plain-text description of selected boss and ragdoll prefabs once vanilla prefabs are
 * registered. Write first compares the file's header line with the game version plus Rev and
 * returns if they match. Otherwise it builds the whole text in a StringBuilder and overwrites the
 * file. For each boss it records scalar component fields through Fields, collider size, each
 * default or random weapon with its attacks and effects, and animation clips. For each ragdoll it
 * records rigidbodies, joints, colliders and the Ragdoll component, and any missing prefab is
 * noted as not found without stopping the dump.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.Bosses;

/// <summary>
/// For building new bosses by copy-and-modify: on vanilla prefabs available, writes the
/// scalar fields of each boss prefab's main components and every attack of its items to
/// BepInEx/einherjar_bossdump.txt. Rewritten whenever the game version changes, so it
/// always describes the installed game; the file pertains to the game version it was
/// written for.
/// </summary>
internal static class BossDump
{
    // The dump is skipped when the file's first line already carries this version;
    // bump it when the dump changes its content, so existing installations rewrite it.
    private const string Rev = " r2";

    public static void Init()
    {
        // This only subscribes to the event, so the lookups in Write happen after PrefabManager
        // can find vanilla prefabs.
        PrefabManager.OnVanillaPrefabsAvailable += Write;
    }

    /// <summary>
    /// Bosses are looked up by prefab name; any missing from this installation get a "not found"
    /// line.
    /// </summary>
    private static readonly string[] Bosses = new[]
    {
        "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen",
        "Fader", "Troll", "GoblinBrute", "BossSvalt_TW", "BossAsmodeus_TW"
    };

    // Ragdolls whose construction is dumped as well.
    private static readonly string[] Ragdolls = new[]
    {
        "eikthyr_ragdoll", "gdking_Ragdoll", "TMMonsterItemBossSvalt_ragdoll_TW",
        "TMMonsterItemBossAsmodeusRagdoll_TW"
    };

    private static void Write()
    {
        // Unsubscribing first makes the dump run at most once per session, even if the event fires
        // again.
        PrefabManager.OnVanillaPrefabsAvailable -= Write;
        string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "einherjar_bossdump.txt");
        string version = Version.GetVersionString();
        // Only the first line is read. The header "# <version> r2" must match exactly, so a new
        // game version or a new Rev causes a rewrite.
        if (File.Exists(path) && File.ReadLines(path).FirstOrDefault() == "# " + version + Rev)
        {
            return;
        }
        var sb = new StringBuilder("# " + version + Rev + "\n");
        foreach (string name in Bosses)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) { sb.Append("\n=== " + name + ": not found\n"); continue; }
            sb.Append("\n=== " + name + "\n");
            // Humanoid is preferred over Character. Components the prefab lacks come out null and
            // are skipped below.
            foreach (var comp in new Component[] { (Component)prefab.GetComponent<Humanoid>() ?? prefab.GetComponent<Character>(),
                prefab.GetComponent<MonsterAI>(), prefab.GetComponent<FootStep>(),
                prefab.GetComponent<CharacterDrop>(), prefab.GetComponent<Rigidbody>() })
            {
                if (comp != null) Fields(sb, comp.GetType().Name, comp);
            }
            CapsuleCollider col = prefab.GetComponent<CapsuleCollider>();
            if (col != null) sb.Append($"  CapsuleCollider r={col.radius} h={col.height} c={col.center}\n");
            Humanoid h = prefab.GetComponent<Humanoid>();
            if (h != null)
            {
                // Default items and random weapons are listed together. Null arrays count as
                // empty, and null entries are dropped.
                foreach (GameObject item in (h.m_defaultItems ?? Array.Empty<GameObject>()).Concat(h.m_randomWeapon ?? Array.Empty<GameObject>()).Where(i => i != null))
                {
                    ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (shared == null) continue;
                    sb.Append($"  -- item {item.name}: aiAttackRange={shared.m_aiAttackRange} min={shared.m_aiAttackRangeMin} "
                        + $"interval={shared.m_aiAttackInterval} maxAngle={shared.m_aiAttackMaxAngle} "
                        + $"aiWhenFlying={shared.m_aiWhenFlying} prio={shared.m_aiPrioritized} targetType={shared.m_aiTargetType} "
                        + $"dmg={Dmg(shared.m_damages)} push={shared.m_attackForce} "
                        + $"blockable={shared.m_blockable} dodgeable={shared.m_dodgeable}\n");
                    Fields(sb, "    attack", shared.m_attack);
                    // A secondary attack is dumped only when it names an animation.
                    if (shared.m_secondaryAttack != null && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation))
                        Fields(sb, "    secondary", shared.m_secondaryAttack);
                    sb.Append("    hitEffects: " + Fx(shared.m_hitEffect) + " | triggerEffects: " + Fx(shared.m_triggerEffect)
                        + " | startEffects: " + Fx(shared.m_startEffect) + "\n");
                }
            }
            // This also searches inactive children. Distinct below drops repeated name-and-length
            // entries when a clip is used more than once.
            Animator anim = prefab.GetComponentInChildren<Animator>(true);
            if (anim != null && anim.runtimeAnimatorController != null)
            {
                sb.Append("  clips: " + string.Join(", ", anim.runtimeAnimatorController.animationClips
                    .Select(a => a.name + " " + a.length.ToString("F2") + "s" + (a.isLooping ? " loop" : ""))
                    .Distinct()) + "\n");
            }
        }
        // Ragdoll construction: bodies, joints and colliders.
        foreach (string name in Ragdolls)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) { sb.Append("\n=== ragdoll " + name + ": not found\n"); continue; }
            var bodies = prefab.GetComponentsInChildren<Rigidbody>(true);
            // Joints and colliders are grouped by component type, giving tokens such as
            // "CharacterJointx3".
            sb.Append($"\n=== ragdoll {name}: bodies {bodies.Length}, mass {bodies.Sum(r => r.mass):F0}, "
                + "joints " + string.Join(" ", prefab.GetComponentsInChildren<Joint>(true).GroupBy(j => j.GetType().Name)
                    .Select(g => g.Key + "x" + g.Count())) + ", colliders "
                + string.Join(" ", prefab.GetComponentsInChildren<Collider>(true).GroupBy(c => c.GetType().Name)
                    .Select(g => g.Key + "x" + g.Count())) + "\n");
            sb.Append("  bodies: " + string.Join(", ", bodies.Select(r =>
                r.name + " " + r.mass.ToString("F0") + "kg drag " + r.linearDamping.ToString("F2")
                + "/" + r.angularDamping.ToString("F2"))) + "\n");
            Ragdoll rd = prefab.GetComponent<Ragdoll>();
            if (rd != null) Fields(sb, "Ragdoll", rd);
        }
        // Any older dump is overwritten in one call, after all sections are built.
        File.WriteAllText(path, sb.ToString());
        Plugin.Log.LogInfo("Boss dump written to " + path);
    }

    /// <summary>
    /// Appends one line of "name=value" pairs for the public instance fields of o. Only numbers,
    /// bools, strings, enums, vectors, effect lists and Unity object names are kept. Fields that
    /// throw on read, are null, or print as empty, "0", "False" or "(none)" are left out. "m_" is
    /// removed from field names, so m_health 500 becomes "health=500".
    /// </summary>
    private static void Fields(StringBuilder sb, string label, object o)
    {
        var parts = new List<string>();
        foreach (var f in o.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            object v;
            try { v = f.GetValue(o); } catch { continue; }
            if (v == null) continue;
            string s;
            if (v is EffectList e) s = Fx(e);
            else if (v is float || v is int || v is bool || v is string || v is Enum || v is Vector3) s = v.ToString();
            else if (v is UnityEngine.Object uo) s = uo.name;
            else continue;
            if (string.IsNullOrEmpty(s) || s == "0" || s == "False" || s == "(none)") continue;
            parts.Add(f.Name.Replace("m_", "") + "=" + s);
        }
        sb.Append("  " + label + ": " + string.Join(", ", parts) + "\n");
    }

    /// <summary>
    /// Joins the effect prefab names with "+", skipping empty slots; a null list gives an empty
    /// string.
    /// </summary>
    private static string Fx(EffectList e) =>
        e?.m_effectPrefabs == null ? "" :
        string.Join("+", e.m_effectPrefabs.Where(p => p?.m_prefab != null).Select(p => p.m_prefab.name));

    /// <summary>
    /// Lists every damage type, zeros included, in a fixed order, so lines can be compared across
    /// bosses.
    /// </summary>
    private static string Dmg(HitData.DamageTypes d) =>
        $"blunt {d.m_blunt} slash {d.m_slash} pierce {d.m_pierce} fire {d.m_fire} frost {d.m_frost} "
        + $"lightning {d.m_lightning} poison {d.m_poison} spirit {d.m_spirit} chop {d.m_chop} pickaxe {d.m_pickaxe}";
}
