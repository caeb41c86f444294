// Stand-in for the game's session: Game (the started world, the player profile, respawns) and
// PlayerProfile, plus GameHost, the host-only entry that sets up a world on this machine the way
// the game does when a world loads, starts the game and spawns the local player.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The character's saved data: name, id and what the character keeps across deaths.</summary>
public class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;
    internal readonly System.Collections.Generic.Dictionary<string, string> m_customData = new System.Collections.Generic.Dictionary<string, string>();
    internal readonly System.Collections.Generic.HashSet<string> m_trophies = new System.Collections.Generic.HashSet<string>();

    public PlayerProfile(string name)
    {
        m_playerName = name;
        m_playerID = new System.Random().NextInt64(1L, long.MaxValue);
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    internal PlayerProfile m_playerProfile;
    internal float m_respawnAt = -1f;

    protected virtual void Awake() => instance = this;

    /// <summary>The world has started; plug-ins hook in here.</summary>
    public void Start() { }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    internal void RequestRespawn(float delay) => m_respawnAt = Time.time + delay;

    protected virtual void Update()
    {
        if (m_respawnAt < 0f || Time.time < m_respawnAt) return;
        m_respawnAt = -1f;
        GameHost.SpawnPlayer(m_playerProfile.GetName());
    }
}

/// <summary>Host-only: loads a world on this machine (server and client at once), starts it and spawns the player.</summary>
public static class GameHost
{
    /// <summary>Raised by LoadWorld once ZNetScene and ObjectDB hold the vanilla prefabs.</summary>
    public static event Action PrefabsReady;

    /// <summary>A singleton object whose component is set up before its Awake runs, as a scene object would be.</summary>
    private static T Make<T>(string name, Action<T> setup = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    public static void LoadWorld()
    {
        long session = new System.Random().NextInt64(1L, long.MaxValue);
        new ZDOMan(session);
        new ZRoutedRpc(session);
        new WorldGenerator();
        Make<ZNet>("_NetworkMain");
        Make<ZoneSystem>("_ZoneSystem");
        ZNetScene scene = Make<ZNetScene>("_ZNetScene");
        ObjectDB db = Make<ObjectDB>("_ObjectDB");
        Prefabs.Build(scene, db);
        Make<EnvMan>("_EnvMan", e => e.m_environments.AddRange(new[]
        {
            new EnvSetup { m_name = "Clear" },
            new EnvSetup { m_name = "Crypt", m_fogDensityMorning = 0.1f, m_fogDensityDay = 0.1f, m_fogDensityEvening = 0.1f, m_fogDensityNight = 0.1f },
        }));
        Make<MessageHud>("_MessageHud");
        Make<Hud>("_Hud");
        if (Console.instance == null) Make<Console>("_Console");
        Make<Chat>("_Chat");
        Make<Minimap>("_Minimap");
        Make<InventoryGui>("_InventoryGui");
        Make<Menu>("_Menu");
        Make<GameCamera>("_GameCamera");
        PrefabsReady?.Invoke();
        // The music and the events wake after the prefabs, so what a mod adds to them is there.
        Make<MusicMan>("_MusicMan", m =>
        {
            foreach (string name in new[] { "menu", "morning", "evening", "combat", "boss_eikthyr", "boss_goblinking" })
                m.m_music.Add(new MusicMan.NamedMusic { m_name = name, m_loop = true });
        });
        Make<RandEventSystem>("_RandEventSystem", r =>
        {
            foreach (string name in new[] { "army_eikthyr", "boss_eikthyr", "boss_gdking", "boss_bonemass", "boss_goblinking" })
                r.m_events.Add(new RandomEvent { m_name = name, m_forceMusic = name.StartsWith("boss_") ? name : "combat", m_random = !name.StartsWith("boss_") });
        });
    }

    /// <summary>Creates the Game object; the engine's next frame calls its Start, as Unity does.</summary>
    public static void StartGame()
    {
        Make<Game>("_GameMain");
        EngineLoop.Frame();
    }

    /// <summary>The local player, on the ground at the origin, with the profile's saved data.</summary>
    public static Player SpawnPlayer(string name = "Ingrid")
    {
        Game game = Game.instance;
        if (game.m_playerProfile == null || game.m_playerProfile.GetName() != name) game.m_playerProfile = new PlayerProfile(name);
        PlayerProfile profile = game.m_playerProfile;
        game.m_respawnAt = -1f;
        Vector3 pos = Vector3.zero;
        ZoneSystem.instance.GetGroundHeight(pos, out pos.y);
        Player player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), pos, Quaternion.identity).GetComponent<Player>();
        player.m_customData = profile.m_customData;
        player.m_trophies = profile.m_trophies;
        player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
        Player.m_localPlayer = player;
        player.OnSpawned(true);
        return player;
    }
}
