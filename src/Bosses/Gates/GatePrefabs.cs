/*
 * Registers two networked prefabs, a barrow entrance and a barrow arena, from an embedded asset
 * bundle once the vanilla prefabs are available, and adds a custom fog environment for the arena.
 * Build turns each visual into a persistent prefab with smokeless fires, a fog-gate door and stone
 * footsteps. For the arena it also adds a grave altar, a forced environment zone, a walkable floor
 * and the urn and pillar spots. It also reads the spawn and exit markers into static parent-local
 * points, which WorldPoint later turns into world positions on any placed instance. Two Harmony
 * postfixes on Player rescue a local player left floating high in the air and log teleports that
 * stay pending.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace Einherjar.Bosses.Gates;

/// <summary>
/// The two gate pieces, the entrance and the arena, built from the barrowgate
/// asset bundle, with the ZDO keys and spawn points they share.
/// </summary>
public static class GatePrefabs
{
    /// <summary>
    /// Prefab names, also hashed below for matching ZDOs.
    /// </summary>
    public const string EntranceName = "Einherjar_BarrowEntrance";
    public const string ArenaName = "Einherjar_BarrowArena";

    /// <summary>
    /// Keys under which gate ZDOs keep their data; of these, only KFight is read in this class,
    /// through Fight.
    /// </summary>
    public const string KBoss = "einherjar_boss";
    public const string KLink = "einherjar_link";
    public const string KRematch = "einherjar_rematch";
    public const string KPair = "einherjar_pair";
    /// Packed fight state, see <see cref="Core.ArenaFight"/>.
    public const string KFight = "einherjar_fight";

    /// <summary>
    /// Bound in Init as admin-only entries under the "Boss Gates" section.
    /// </summary>
    public static ConfigEntry<int> SummonCost, MapPrice;

    /// <summary>
    /// True only once both prefabs have been built without an exception.
    /// </summary>
    public static bool Loaded { get; private set; }
    /// <summary>
    /// These defaults hold until Build overwrites them from the bundle's markers; all are local to
    /// the prefab root.
    /// </summary>
    public static Vector3 ArenaPlayerSpawn = new Vector3(0f, 0.2f, -17.6f);
    public static Vector3 ArenaBossSpawn = new Vector3(0f, 0.5f, 1f);
    public static Vector3 EntranceExit = new Vector3(0f, 0.2f, -5f);
    /// Unit direction back out of the barrow (toward the exit marker).
    public static Vector3 ExitDir
    {
        get
        {
            // Drops height, then falls back to forward when the exit lies within 0.1 m of the root
            // horizontally; the default (0, 0.2, -5) gives (0, 0, -1).
            Vector3 d = EntranceExit; d.y = 0f;
            return d.sqrMagnitude > 1e-2f ? d.normalized : Vector3.forward;
        }
    }

    /// <summary>The slab's walkable top, parent-local units (from the extracted prefab).</summary>
    public const float SlabTop = 0.12f;

    /// <summary>
    /// The barrow environment: a copy of Crypt with its fog thinned and
    /// tinted and without its particle systems.
    /// </summary>
    public const string BarrowEnv = "Einherjar_Barrow";

    /// <summary>
    /// Does nothing if there is no EnvMan or the barrow environment is already registered, so it
    /// can be called repeatedly.
    /// </summary>
    public static void EnsureEnv()
    {
        if (EnvMan.instance == null || EnvMan.instance.GetEnv(BarrowEnv) != null) { return; }
        EnvSetup src = EnvMan.instance.GetEnv("Crypt");
        if (src == null) { Plugin.Log.LogWarning("Boss gates: no Crypt environment to copy"); return; }
        // Edits go to a clone, so the Crypt environment itself keeps its fog and particles.
        EnvSetup env = src.Clone();
        env.m_name = BarrowEnv;
        // Every density is scaled to 12 %; a Crypt density of 0.1 would become 0.012.
        env.m_fogDensityMorning *= 0.12f;
        env.m_fogDensityDay *= 0.12f;
        env.m_fogDensityEvening *= 0.12f;
        env.m_fogDensityNight *= 0.12f;
        // None of Crypt's particle systems.
        env.m_psystems = new GameObject[0];
        Color fog = new Color(0.07f, 0.09f, 0.13f);
        // One colour for all four times of day, so the arena fog never shifts tint.
        env.m_fogColorMorning = env.m_fogColorDay = env.m_fogColorEvening = env.m_fogColorNight = fog;
        EnvMan.instance.AppendEnvironment(env);
    }

    /// <summary>
    /// Prefab creation waits for the vanilla prefabs because FireTemplate copies the fire_pit
    /// prefab.
    /// </summary>
    public static void Init(ConfigFile cfg)
    {
        ConfigurationManagerAttributes adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
        SummonCost = cfg.Bind("Boss Gates", "SummonCost", 200,
            new ConfigDescription("Echoes offered at a barrow's grave-stone to summon its boss.", null, adminOnly));
        MapPrice = cfg.Bind("Boss Gates", "MapPrice", 300,
            new ConfigDescription("Echoes for a Barrow Map (pins the nearest boss entrance).", null, adminOnly));
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    private static void Create()
    {
        // Unsubscribes first so the prefabs are built only once per run.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        AssetBundle bundle = null;
        using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("Einherjar.Assets.barrowgate"))
        {
            if (s != null)
            {
                byte[] data = new byte[s.Length];
                // A Stream may return fewer bytes than Length per call; LoadFromMemory
                // is not given the actual bytes read, so an unchecked single Read
                // could silently hand it a truncated image.
                int off = 0;
                while (off < data.Length)
                {
                    int n = s.Read(data, off, data.Length - off);
                    // A zero or negative count ends the loop early; any unread tail of the buffer
                    // then stays zero.
                    if (n <= 0) { break; }
                    off += n;
                }
                bundle = AssetBundle.LoadFromMemory(data);
            }
        }
        // Without a bundle, Loaded stays false and nothing is registered.
        if (bundle == null) { Plugin.Log.LogWarning("Boss gates disabled: barrowgate bundle missing."); return; }
        try
        {
            // One fire template serves both prefabs; it is null if fire_pit is absent, and Build
            // then places no fires.
            GameObject fire = FireTemplate();
            Build(EntranceName, bundle.LoadAsset<GameObject>("BarrowEntrance_Visual"), false, fire);
            Build(ArenaName, bundle.LoadAsset<GameObject>("BarrowArena_Visual"), true, fire);
            Loaded = true;
            // The Warden's sounds, effects, music, rewards and prefabs come from the same bundle.
            WardenPrefabs.Create(bundle);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Boss gates disabled: {e}"); }
        // Unloading with false frees the bundle but keeps the objects already loaded from it.
        bundle.Unload(false);
    }

    /// <summary>
    /// A flat ring of walkable collider over the arena floor at the slab's top,
    /// from 0.01 m to 25.9 m out from the arena centre.
    /// </summary>
    private static void AddWalkRing(Transform root, Transform vis)
    {
        // 96 segments, each with an inner and an outer vertex, and two triangles (six indices) per
        // segment; j wraps so segment 95 joins back to 0.
        const int n = 96;
        Vector3[] v = new Vector3[n * 2];
        int[] tri = new int[n * 6];
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            Vector3 e = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // Just off the centre, and right out to the ring's edge.
            v[i * 2] = e * 0.01f + Vector3.up * SlabTop;
            v[i * 2 + 1] = e * 25.9f + Vector3.up * SlabTop;
            int j = (i + 1) % n;
            tri[i * 6] = i * 2; tri[i * 6 + 1] = j * 2; tri[i * 6 + 2] = i * 2 + 1;
            tri[i * 6 + 3] = j * 2; tri[i * 6 + 4] = j * 2 + 1; tri[i * 6 + 5] = i * 2 + 1;
        }
        Mesh walk = new Mesh { name = "barrow_walk_ring", vertices = v, triangles = tri };
        walk.RecalculateNormals();
        walk.RecalculateBounds();
        // Keep the upward face (whatever the strip's own winding works out to).
        if (walk.normals.Length > 0 && walk.normals[0].y < 0f)
        {
            System.Array.Reverse(tri);
            walk.triangles = tri;
            walk.RecalculateNormals();
        }
        GameObject wgo = new GameObject("WalkRing");
        // Parented without keeping world position, so SlabTop stays in the root's local units.
        wgo.transform.SetParent(root, false);
        // Same layer as the visual's first mesh collider.
        MeshCollider floor = vis.GetComponentsInChildren<MeshCollider>(true).FirstOrDefault();
        // Without a mesh collider on the visual, the ring stays on the default layer.
        if (floor != null) { wgo.layer = floor.gameObject.layer; }
        wgo.AddComponent<MeshCollider>().sharedMesh = walk;
        // Stone under foot.
        wgo.AddComponent<FootStepCollider>().m_material = FootStep.GroundMaterial.Stone;
    }

    /// <summary>Recolour a fireplace to soul fire, what the barrow wants.</summary>
    private static void SoulFire(GameObject f)
    {
        foreach (ParticleSystem ps in f.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Each particle system starts in a random colour between the two light blues.
            ParticleSystem.MainModule m = ps.main;
            m.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.35f, 0.75f, 1f), new Color(0.6f, 0.95f, 1f));
        }
        foreach (Light l in f.GetComponentsInChildren<Light>(true))
        {
            l.color = new Color(0.45f, 0.75f, 1f);
            // Shadows are turned off on every recoloured light.
            l.shadows = LightShadows.None;
        }
    }

    private static GameObject FireTemplate()
    {
        Fireplace fp = PrefabManager.Instance.GetPrefab("fire_pit")?.GetComponent<Fireplace>();
        // Uses the high-quality enabled object when there is one, otherwise the plain enabled
        // object.
        return fp == null ? null : (fp.m_enabledObjectHigh != null ? fp.m_enabledObjectHigh : fp.m_enabledObject);
    }

    private static void StripSmoke(GameObject f)
    {
        // DestroyImmediate is used because this runs on prefabs being built, not on live scene
        // objects.
        foreach (SmokeSpawner sp in f.GetComponentsInChildren<SmokeSpawner>(true))
        { Object.DestroyImmediate(sp); }
        foreach (Smoke s in f.GetComponentsInChildren<Smoke>(true))
        { Object.DestroyImmediate(s.gameObject); }
        foreach (ParticleSystem ps in f.GetComponentsInChildren<ParticleSystem>(true)
                     .Where(p => p.name.ToLowerInvariant().Contains("smoke")).ToList())
        { if (ps != null) Object.DestroyImmediate(ps.gameObject); }
        // Shrink the fire's area of effect to the flames: at most 0.35 m
        // radius (0.7 m box) in world units.
        foreach (Aoe aoe in f.GetComponentsInChildren<Aoe>(true))
        {
            foreach (var c in aoe.GetComponentsInChildren<Collider>(true))
            {
                // s is the larger horizontal world scale, floored at 0.01; at scale 2 a sphere
                // radius is capped at 0.175 local, which is 0.35 m in the world, and Min never
                // enlarges a collider.
                float s = Mathf.Max(0.01f, Mathf.Max(c.transform.lossyScale.x, c.transform.lossyScale.z));
                if (c is SphereCollider sc) { sc.radius = Mathf.Min(sc.radius, 0.35f / s); }
                else if (c is CapsuleCollider cc) { cc.radius = Mathf.Min(cc.radius, 0.35f / s); }
                else if (c is BoxCollider bc) { bc.size = new Vector3(Mathf.Min(bc.size.x, 0.7f / s), bc.size.y, Mathf.Min(bc.size.z, 0.7f / s)); }
            }
        }
    }

    private static Transform Find(GameObject root, string name)
    {
        // First match in hierarchy order, including inactive children; null when no transform has
        // that name.
        return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    }

    private static void Build(string name, GameObject visual, bool arena, GameObject fire)
    {
        // The empty prefab arrives with a primitive renderer, filter and collider, which are
        // removed so only the visual shows.
        GameObject go = PrefabManager.Instance.CreateEmptyPrefab(name, true);
        Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
        Object.DestroyImmediate(go.GetComponent<MeshFilter>());
        Object.DestroyImmediate(go.GetComponent<Collider>());
        // The ZNetView is added by Jotunn; make it persistent, of the default type.
        ZNetView nv = go.GetComponent<ZNetView>();
        nv.m_persistent = true;
        nv.m_type = ZDO.ObjectType.Default;

        GameObject vis = Object.Instantiate(visual, go.transform, false);
        vis.name = "Visual";
        // Stone footsteps on every solid collider of the visual.
        foreach (Collider c in vis.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger))
        {
            // Colliders that already have a FootStepCollider keep their own material.
            if (c.GetComponent<FootStepCollider>() == null) { c.gameObject.AddComponent<FootStepCollider>().m_material = FootStep.GroundMaterial.Stone; }
        }
        // A vanilla fire at each FX_Fire_ marker, without smoke; soul-coloured
        // in the arena.
        foreach (Transform ph in vis.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("FX_Fire_")).ToList())
        {
            if (fire != null)
            {
                GameObject f = Object.Instantiate(fire, ph, false);
                // The template may be inactive; switch the copy on.
                f.SetActive(true);
                // The copy sits exactly on its marker.
                f.transform.localPosition = Vector3.zero;
                f.transform.localRotation = Quaternion.identity;
                StripSmoke(f);
                if (arena) { SoulFire(f); }
            }
        }

        // The fog gate gets a box collider around its mesh and a GateDoor,
        // which leads out when it is the arena's.
        Transform gate = Find(vis, "FogGate");
        if (gate != null)
        {
            // The box matches the mesh bounds but is at least 0.6 local units on each axis; bounds
            // 4 × 3 × 0.05 give 4 × 3 × 0.6.
            Bounds b = gate.GetComponent<MeshFilter>().sharedMesh.bounds;
            BoxCollider ac = gate.gameObject.AddComponent<BoxCollider>();
            ac.center = b.center;
            ac.size = new Vector3(Mathf.Max(b.size.x, 0.6f), Mathf.Max(b.size.y, 0.6f), Mathf.Max(b.size.z, 0.6f));
            // Only the arena's gate has m_leave set.
            gate.gameObject.AddComponent<GateDoor>().m_leave = arena;
        }

        go.AddComponent<GateVisuals>();

        if (arena)
        {
            // Markers are stored in root-local space so WorldPoint can place them on any instance,
            // whatever its position and rotation.
            ArenaPlayerSpawn = go.transform.InverseTransformPoint(Find(vis, "Spawn_Player").position);
            ArenaBossSpawn = go.transform.InverseTransformPoint(Find(vis, "Spawn_Boss").position);
            Vector3 grave = go.transform.InverseTransformPoint(Find(vis, "Point_GraveStone").position);
            // A horizontal unit vector from the grave-stone toward the boss spawn.
            Vector3 toBoss = ArenaBossSpawn - grave; toBoss.y = 0f; toBoss.Normalize();
            // The fight is started from the grave-stone (an offering): the altar
            // sits just in front of it, toward the boss.
            GameObject altar = new GameObject("GraveAltar");
            altar.transform.SetParent(go.transform, false);
            // 0.7 m toward the boss and 1.3 m up, turned so its forward points from the boss back
            // toward the grave-stone.
            altar.transform.localPosition = grave + toBoss * 0.7f + Vector3.up * 1.30f;
            altar.transform.localRotation = Quaternion.LookRotation(-toBoss);
            altar.AddComponent<BoxCollider>().size = new Vector3(2.0f, 2.9f, 1.0f);
            altar.AddComponent<GraveAltar>();

            // An environment zone over the arena that forces the barrow environment.
            GameObject zone = new GameObject("EnvZone");
            zone.transform.SetParent(go.transform, false);
            int trigLayer = LayerMask.NameToLayer("character_trigger");
            // If the character_trigger layer does not exist, the zone stays on the default layer.
            if (trigLayer >= 0) { zone.layer = trigLayer; }
            BoxCollider ec = zone.AddComponent<BoxCollider>();
            ec.isTrigger = true;
            ec.size = new Vector3(60f, 40f, 60f);
            // The box spans 60 × 60 m across and from -5 to 35 m in local height, enough to cover
            // the 51.8 m wide walk ring.
            ec.center = new Vector3(0f, 15f, 0f);
            EnvZone envZone = zone.AddComponent<EnvZone>();
            envZone.m_environment = BarrowEnv;
            envZone.m_force = true;

            // Walkable floor over the whole arena.
            AddWalkRing(go.transform, vis.transform);

            // Urn and pillar spots for the arena props: local position and yaw.
            ArenaProps.UrnSpots.Clear();
            ArenaProps.PillarSpots.Clear();
            foreach (Transform t in vis.GetComponentsInChildren<Transform>(true))
            {
                // Markers named neither Point_Urn_ nor Point_Pillar_ are skipped.
                List<(Vector3 p, float y)> list = t.name.StartsWith("Point_Urn_") ? ArenaProps.UrnSpots : t.name.StartsWith("Point_Pillar_") ? ArenaProps.PillarSpots : null;
                if (list == null) { continue; }
                Vector3 fw = go.transform.InverseTransformDirection(t.forward); fw.y = 0f;
                // Yaw comes from the marker's flattened forward, or is 0 when that forward has
                // almost no horizontal length.
                list.Add((go.transform.InverseTransformPoint(t.position), fw.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(fw).eulerAngles.y : 0f));
            }
        }
        else
        {
            Transform exit = Find(vis, "Spawn_Exit");
            // Without the marker, EntranceExit keeps its default of (0, 0.2, -5).
            if (exit != null) { EntranceExit = go.transform.InverseTransformPoint(exit.position); }
            else Plugin.Log.LogWarning("Boss gates: entrance has no Spawn_Exit marker, using the default.");
        }

        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        string where = arena
            ? $"player spawn {ArenaPlayerSpawn}, boss spawn {ArenaBossSpawn})."
            : $"exit {EntranceExit}).";
        // The log counts all renderers, inactive ones included.
        Plugin.Log.LogInfo($"Boss gates: {name} ready ({vis.GetComponentsInChildren<Renderer>(true).Length} renderers; {where}");
    }

    /// <summary>Stable hashes of the two prefab names.</summary>
    public static int EntranceHash => EntranceName.GetStableHashCode();
    public static int ArenaHash => ArenaName.GetStableHashCode();

    /// <summary>All ZDOs of a prefab, across sectors.</summary>
    public static List<ZDO> AllWithPrefab(string prefab)
    {
        // The iterative call returns false until it has visited every sector; i carries its
        // position between calls.
        List<ZDO> list = new List<ZDO>();
        int i = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref i)) { }
        return list;
    }

    /// <summary>
    /// Rotates the local offset by the ZDO's rotation, then adds its position; turned 180° in yaw,
    /// (0, 0.2, -5) becomes position + (0, 0.2, 5).
    /// </summary>
    public static Vector3 WorldPoint(ZDO zdo, Vector3 local) { return zdo.GetPosition() + zdo.GetRotation() * local; }
    /// <summary>
    /// A null arena decodes as 0.
    /// </summary>
    public static Core.ArenaFight Fight(ZDO arena) { return Core.ArenaFight.Decode(arena != null ? arena.GetInt(KFight) : 0); }
}

/// <summary>
/// Recover players stranded where a gate used to be.
///
/// Six seconds after the local player spawns, if they are above 4000 m with
/// nothing solid within 200 m below, they are moved to the ground and told
/// that the barrow is gone.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
static class GateRescue
{
    static void Postfix(Player __instance)
    {
        // Only the local player is checked.
        if (__instance != Player.m_localPlayer) { return; }
        // Runs as a coroutine on the player, so the check is tied to that player object.
        __instance.StartCoroutine(Check(__instance));
    }

    private static System.Collections.IEnumerator Check(Player p)
    {
        // Let the world settle.
        yield return new WaitForSeconds(6f);
        // Conditions are checked again after the wait because the player may have died, changed or
        // already landed.
        if (p == null || p != Player.m_localPlayer || p.IsDead() || p.transform.position.y < 4000f) { yield break; }
        Vector3 pos = p.transform.position;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        // Something solid below: the player stands in a gate, nothing to do.
        if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, 200f, mask)) { yield break; }
        // Terrain height, or 30 when there is no world generator.
        float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(pos.x, pos.z) : 30f;
        Plugin.Log.LogInfo($"Boss gates: nothing under the player at {pos}, moving them to the ground.");
        // Lands 1 m above whichever is higher, the terrain or the water level; terrain at -20 with
        // water at 30 gives y = 31.
        p.TeleportTo(new Vector3(pos.x, Mathf.Max(h, ZoneSystem.instance?.m_waterLevel ?? 30f) + 1f, pos.z), p.transform.rotation, true);
        p.Message(MessageHud.MessageType.Center, "The barrow is gone");
    }
}

/// <summary>
/// Watchdog for a teleport that never lands. Once per teleport that is still
/// pending after twelve seconds, this logs the target, whether its zone is
/// loaded and the objects of that zone that have no instance yet. It never
/// interferes with the teleport itself.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
static class TeleportWatch
{
    /// <summary>
    /// Ensures one report per teleport; cleared whenever the local player is not teleporting.
    /// </summary>
    private static bool s_logged;
    static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) { return; }
        if (!__instance.m_teleporting) { s_logged = false; return; }
        // Past twelve seconds the teleport counts as stuck.
        if (s_logged || __instance.m_teleportTimer < 12f) { return; }
        if (ZNetScene.instance == null) { return; }
        // Set before the report, so a stuck teleport is reported only once.
        s_logged = true;
        var target = __instance.m_teleportTargetPos;
        List<ZDO> pending = new List<ZDO>();
        // Gathers the ZDOs of the sectors around the target's zone.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(target),
            new SimulationDistance(1, 0, false), pending, null);
        // Pending objects are those with a valid prefab but no instance in the scene yet.
        var missing = pending.FindAll(z => ZNetScene.instance.IsPrefabZDOValid(z)
            && ZNetScene.instance.FindInstance(z) == null);
        // Lists at most 15 objects, each by prefab name (or hash when the prefab is unknown),
        // position and ZDO type.
        Plugin.Log.LogWarning(
            $"Teleport to {target} stuck {__instance.m_teleportTimer:F0} s; zone loaded={ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(target))}; "
            + $"waiting for {missing.Count} object(s): "
            + string.Join(", ", missing.GetRange(0, System.Math.Min(15, missing.Count)).ConvertAll(z =>
                { var p = ZNetScene.instance.GetPrefab(z.GetPrefab()); return (p != null ? p.name : z.GetPrefab().ToString()) + $" {z.GetPosition()} type={z.Type}"; })));
    }
}
