// Stand-in for the game's world: ZoneSystem (global keys, 64 m zones, a flat ground),
// WorldGenerator (biomes in rings around the origin, so each main biome lies somewhere),
// environments, effect areas and fires, breakable pieces, effect lists, sound and music,
// and the random boss events. Nothing is rendered or heard.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class Heightmap
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

/// <summary>The land: rings of biomes 1000 m wide around the origin, flat ground above the sea.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public float m_groundHeight = 32f, m_seaFloor = 10f, m_ringWidth = 1000f;

    private static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    public WorldGenerator() { instance = this; }

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        int ring = (int)(Mathf.Sqrt(wx * wx + wy * wy) / m_ringWidth);
        return ring < Rings.Length ? Rings[ring] : Heightmap.Biome.Ocean;
    }

    public float GetHeight(float wx, float wy) => GetBiome(wx, wy) == Heightmap.Biome.Ocean ? m_seaFloor : m_groundHeight;
}

public class ZoneSystem : MonoBehaviour
{
    public struct LocationInstance
    {
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    public const float ZoneSize = 64f;
    public float m_waterLevel = 30f;
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    protected virtual void Awake() => instance = this;

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    /// <summary>The flat world needs no generating, so every zone is ready.</summary>
    public bool IsZoneLoaded(Vector2i zone) => true;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        // Always succeeds with the generator's height at that x and z, even over ocean; the game's
        // version raycasts against the terrain and can return false.
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    /// <summary>Solid ground within the margin above or below the point (the terrain is the only solid here).</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        GetGroundHeight(p, out height);
        return Mathf.Abs(p.y - height) <= heightMargin;
    }

    /// <summary>The floor below the point.</summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        GetGroundHeight(p, out height);
        return height <= p.y;
    }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public Color m_fogColorMorning, m_fogColorDay, m_fogColorEvening, m_fogColorNight;
    public float m_fogDensityMorning = 0.01f, m_fogDensityDay = 0.01f, m_fogDensityEvening = 0.01f, m_fogDensityNight = 0.01f;
    public GameObject[] m_psystems = new GameObject[0];

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    protected virtual void Awake() => instance = this;

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);

    /// <summary>The environment has no visible effect here, so there is nothing to blend.</summary>
    public void ForceInstantEnvironmentSwitch() { }
}

public class EnvZone : MonoBehaviour
{
    public string m_environment = "";
    public bool m_force;
}

/// <summary>An area with effects (heat of a fire, ...) around its object while it is enabled.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, NoMonsters = 16 }

    private static readonly List<EffectArea> s_areas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 3f;

    protected virtual void OnEnable() => s_areas.Add(this);
    protected virtual void OnDisable() => s_areas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_areas.FirstOrDefault(a => a != null && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius);
}

/// <summary>A fire that burns its fuel (kept in the ZDO) and shows its flames while it burns.</summary>
public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh;
    public ItemDrop m_fuelItem;
    public bool m_infiniteFuel;
    public float m_startFuel = 3f, m_secPerFuel = 3000f;
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f) m_nview.GetZDO().Set("fuel", m_startFuel);
    }

    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat("fuel", 0f);
        if (!m_infiniteFuel && fuel > 0f && m_nview.IsOwner()) zdo.Set("fuel", fuel = Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        bool burning = m_infiniteFuel || fuel > 0f;
        // m_enabledObjectLow is never touched, and m_enabledObjectHigh shows whenever the fire
        // burns; the game switches between the low and high flames by how much fuel is left.
        foreach (GameObject go in new[] { m_enabledObject, m_enabledObjectHigh })
            if (go != null && go.activeSelf != burning) go.SetActive(burning);
    }
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken;
    public EffectList m_hitEffect = new EffectList(), m_destroyedEffect = new EffectList();
}

public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class Smoke : MonoBehaviour { }
public class SmokeSpawner : MonoBehaviour { }
public class Aoe : MonoBehaviour { }
public class CamShaker : MonoBehaviour { }

/// <summary>Removes its object a while after it appears (effects).</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 5f;
    protected virtual void Awake() => Object.Destroy(gameObject, m_timeout);
}

/// <summary>Effect prefabs spawned together at a point.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// variant is ignored, so every enabled entry with a prefab spawns; the game skips entries
    /// whose own variant differs when a non-negative variant is passed.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs ?? new EffectData[0])
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale = Vector3.one * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
    public string m_closedCaptionToken = "";
}

public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f, m_fadeInTime = 3f;
        public bool m_alwaysFadeout, m_loop;
    }

    public static MusicMan instance;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    public Dictionary<int, NamedMusic> m_musicHashes = new Dictionary<int, NamedMusic>();

    /// <summary>Indexes the tracks by the stable hash of their names.</summary>
    protected virtual void Awake()
    {
        instance = this;
        foreach (NamedMusic m in m_music) m_musicHashes[m.m_name.GetStableHashCode()] = m;
    }
}

[Serializable]
public class RandomEvent
{
    public string m_name = "", m_forceMusic = "";
    public bool m_enabled = true, m_random = true;

    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();

    protected virtual void Awake() => instance = this;
}
