/*
 * Builds two destructible network prefabs, an urn and a pillar, from bundled meshes, then places
 * and breaks instances of them around an arena. Create borrows the vanilla stone wall's hit and
 * destroy effects and its material, and calls Make for each model. PlaceOnce writes persistent
 * ZDOs at the spot lists, tags them with the arena's pair id and marks the arena so this happens
 * only once. Of finds them again by that tag, and Smash breaks any urn or pillar within a radius
 * with a single overwhelming hit.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.Bosses.Gates;

/// <summary>
/// Two destructible arena props, an urn and a pillar, built from bundled
/// models with stone wall effects. Breaking the urn may drop coins.
/// </summary>
public static class ArenaProps
{
    public const string Urn = "Einherjar_BarrowUrn", Pillar = "Einherjar_BarrowPillar", KProps = "einherjar_props";

    public static void Create(GameObject urnModel, GameObject pillarModel)
    {
        // If the wall prefab is missing, the props get no hit or destroy effects and keep the
        // model's own material.
        GameObject wall = PrefabManager.Cache.GetPrefab<GameObject>("stone_wall_1x1");
        WearNTear fx = wall != null ? wall.GetComponent<WearNTear>() : null;
        Material mat = wall != null ? wall.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial : null;
        // Health 1 means any hit breaks the urn, while the pillar takes 450.
        Make(Urn, urnModel, 1f, fx, mat, true);
        Make(Pillar, pillarModel, 450f, fx, mat, false);
    }

    private static void Make(string name, GameObject model, float health, WearNTear fx, Material vanillaMat, bool coins)
    {
        MeshFilter mf = model != null ? model.GetComponentInChildren<MeshFilter>(true) : null;
        if (mf == null)
        {
            Plugin.Log.LogWarning($"Arena props: no model for {name}");
            return;
        }

        // The empty prefab's own renderer, filter and collider are removed, so only the child
        // model built below is drawn and collides.
        GameObject go = PrefabManager.Instance.CreateEmptyPrefab(name, true);
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>());
        UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());

        ZNetView nv = go.GetComponent<ZNetView>();
        nv.m_persistent = true;
        nv.m_type = ZDO.ObjectType.Default;
        // NameToLayer gives -1 for an unknown layer, and in that case the default layer stays.
        int lay = LayerMask.NameToLayer("static_solid");
        if (lay >= 0)
        {
            go.layer = lay;
        }

        GameObject vis = new("model");
        vis.transform.SetParent(go.transform, false);
        vis.layer = go.layer;
        vis.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
        Material m = mf.GetComponent<MeshRenderer>().sharedMaterial;
        vis.AddComponent<MeshRenderer>().sharedMaterial = vanillaMat != null ? WardenRewards.Material(vanillaMat, m) : m;
        // The collider sits on the child, which is why IsOurs and Smash look up the Destructible
        // in the parent.
        vis.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;

        Destructible des = go.AddComponent<Destructible>();
        des.m_health = health;
        // Tier 0 lets any tool or weapon damage the prop.
        des.m_minToolTier = 0;
        des.m_destructibleType = DestructibleType.Default;
        if (fx != null)
        {
            des.m_hitEffect = fx.m_hitEffect;
            des.m_destroyedEffect = fx.m_destroyedEffect;
        }

        if (coins)
        {
            GameObject c = PrefabManager.Cache.GetPrefab<GameObject>("Coins");
            if (c is not null)
            {
                // Half the time the urn drops one stack of 1 to 4 coins; otherwise it drops
                // nothing.
                go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = new DropTable
                {
                    m_dropChance = 0.5f,
                    m_dropMin = 1,
                    m_dropMax = 1,
                    m_drops = new List<DropTable.DropData> { new() { m_item = c, m_stackMin = 1, m_stackMax = 4, m_weight = 1f } },
                };
            }
        }

        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
    }

    /// <summary>Spots relative to the arena, each with a yaw in degrees.</summary>
    public static readonly List<(Vector3, float)> UrnSpots = new(), PillarSpots = new();

    public static bool IsOurs(Component c)
    {
        // Uses StartsWith rather than equality, because spawned instances carry a suffix such as
        // (Clone) after the prefab name.
        return c != null && c.GetComponentInParent<Destructible>() is { } d && (d.name.StartsWith(Urn) || d.name.StartsWith(Pillar));
    }

    /// <summary>
    /// Creates the props once per arena, tagged with the arena's pair id.
    /// </summary>
    public static void PlaceOnce(ZDO arena)
    {
        // Does nothing when the arena is already marked or both spot lists are empty. In the empty
        // case the flag stays unset, so a later call with the spots filled still places the props.
        if (arena.GetBool(KProps) || UrnSpots.Count == 0 && PillarSpots.Count == 0)
        {
            return;
        }

        // Set before any ZDO is created, so a second call for this arena returns early.
        arena.Set(KProps, true);
        long pair = arena.GetLong("einherjar_pair");
        foreach ((List<(Vector3 local, float yaw)> spots, int prefab) in new[] { (UrnSpots, Urn.GetStableHashCode()), (PillarSpots, Pillar.GetStableHashCode()) })
        {
            foreach ((Vector3 local, float yaw) in spots)
            {
                ZDO z = ZDOMan.instance.CreateNewZDO(GatePrefabs.WorldPoint(arena, local), prefab);
                z.Persistent = true;
                z.Type = ZDO.ObjectType.Default;
                z.SetPrefab(prefab);
                // Yaw is relative to the arena's rotation, so the layout turns with the arena.
                z.SetRotation(arena.GetRotation() * Quaternion.Euler(0f, yaw, 0f));
                z.Set("einherjar_pair", pair);
            }
        }
    }

    public static List<ZDO> Of(long pair)
    {
        // Pair 0 always yields an empty list, so props tagged with 0 are never returned.
        return pair == 0 ? new List<ZDO>() : GatePrefabs.AllWithPrefab(Urn).Concat(GatePrefabs.AllWithPrefab(Pillar)).Where(z => z.GetLong("einherjar_pair") == pair).ToList();
    }

    /// <summary>
    /// Breaks every prop of ours within <paramref name="radius"/> of a point.
    /// </summary>
    public static void Smash(Vector3 at, float radius, Character by)
    {
        HashSet<Destructible> done = new();
        // Queries every layer but ignores trigger colliders.
        foreach (Collider col in Physics.OverlapSphere(at, radius, ~0, QueryTriggerInteraction.Ignore))
        {
            if (!IsOurs(col))
            {
                continue;
            }

            Destructible d = col.GetComponentInParent<Destructible>();
            // One prop can have several colliders inside the sphere, and the set makes sure each
            // prop is hit only once.
            if (!done.Add(d))
            {
                continue;
            }

            // High tool tier and heavy blunt damage: one hit breaks it.
            HitData hit = new() { m_point = d.transform.position + Vector3.up, m_dir = (d.transform.position - at).normalized, m_toolTier = 10 };
            hit.m_damage.m_blunt = 2000f;
            if (by != null)
            {
                hit.SetAttacker(by);
            }

            // Blunt damage of 2000 is far above the pillar's 450 health, and the direction points
            // away from the smash centre.
            d.Damage(hit);
        }
    }
}
