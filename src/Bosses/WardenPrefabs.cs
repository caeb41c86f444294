/*
 * Builds the Barrow Warden's two networked prefabs, the first form and the risen one, from the
 * barrow bundle once the vanilla prefabs are ready. Create first sets up what the forms draw on:
 * the voice library, the move effects, the bundled clips the library lacks, the boss music and the
 * rewards. Build then clones the vanilla troll, whose body already carries everything the brain
 * drives, swaps its look for the bundle's visual, adds the Warden's components and sounds, and
 * registers the clone.
 */
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.Bosses;

/// <summary>
/// Einherjar_BarrowWarden and Einherjar_BarrowWarden_Risen: troll clones wearing the bundle's
/// body, run by a WardenBrain. Only the risen form's death sets the defeat key.
/// </summary>
public static class WardenPrefabs
{
    /// <summary>
    /// The vanilla creature cloned for both forms: Humanoid, MonsterAI, ZNetView, ZSyncAnimation and
    /// FootStep are all on it.
    /// </summary>
    private const string Base = "Troll";

    public static void Create(AssetBundle bundle)
    {
        // The library must hold the voices before AddClip clones one of them as its template.
        WardenSfx.Init();
        WardenVfx.Register(bundle);
        // The bundled sounds the Warden asks its library for that Defs does not clone: our name,
        // volume, reach, loop. The grave whispers hang on the body as a loop.
        foreach ((string clip, float vol, float dist, bool loop) in new[]
                 {
                     ("warden_gravewhispers", 0.8f, 30f, true), ("warden_heartbeat", 1f, 35f, false),
                     ("warden_deathgroan", 1f, 80f, false), ("warden_soulriser", 1f, 60f, false),
                     ("warden_soulburst", 1f, 90f, false),
                 })
        {
            WardenSfx.AddClip(clip, bundle.LoadAsset<AudioClip>(clip), vol, dist, loop);
        }

        // Before Build, so EventFor already knows whether the Warden's own themes are there.
        WardenMusic.Init(bundle);
        WardenRewards.Create(bundle);
        Build("Einherjar_BarrowWarden", bundle.LoadAsset<GameObject>("BarrowWarden_Visual"), false);
        Build("Einherjar_BarrowWarden_Risen", bundle.LoadAsset<GameObject>("BarrowWarden_Risen_Visual"), true);
    }

    private static void Build(string name, GameObject visual, bool risen)
    {
        GameObject go = PrefabManager.Instance.CreateClonedPrefab(name, Base);
        if (go == null)
        {
            Plugin.Log.LogWarning($"Barrow Warden: no {Base} to clone, {name} skipped.");
            return;
        }

        // The bundle's body, with the bones the brain and the motion look up, replaces the troll's.
        Transform old = go.transform.Find("Visual");
        if (old != null)
        {
            Object.DestroyImmediate(old.gameObject);
        }

        GameObject vis = Object.Instantiate(visual, go.transform, false);
        vis.name = "Visual";

        Humanoid h = go.GetComponent<Humanoid>();
        // The brain scales this by the players present when the fight starts.
        h.m_health = risen ? WardenTuning.HealthP2 : WardenTuning.HealthP1;
        h.m_boss = true;
        h.m_bossEvent = WardenMusic.EventFor(risen);
        // The brain plays the Warden's own death; none of the troll's is kept.
        h.m_deathEffects = new EffectList();
        // The first form never dies: it rises again as the second (WardenBrain.Revive).
        if (risen)
        {
            h.m_defeatSetGlobalKey = "defeated_barrowwarden";
            // Its death leaves the trophy and the soul the altar takes.
            go.GetComponent<CharacterDrop>().m_drops = new[] { WardenRewards.TrophyPrefab, WardenRewards.SoulPrefab }
                .Where(p => p != null).Select(p => new CharacterDrop.Drop { m_prefab = p }).ToList();
        }

        // m_risen is set before the prefab is ever instantiated, so every copy starts in its phase.
        go.AddComponent<WardenBrain>().m_risen = risen;
        go.AddComponent<WardenMotion>().m_risen = risen;
        go.AddComponent<WardenGlow>();
        go.AddComponent<SwayBones>();
        WardenSfx.Apply(go, vis, risen);

        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        Plugin.Log.LogInfo($"Barrow Warden: {name} ready ({h.m_health} HP, event {h.m_bossEvent}).");
    }
}
