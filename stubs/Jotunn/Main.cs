// Stand-in for Jotunn's plug-in entry (Jotunn.Main) and the global ConfigurationManagerAttributes
// tag class. Main is loaded by the host before the plug-ins that depend on it; once the game's
// prefabs are ready it raises OnVanillaPrefabsAvailable, then puts everything added to the managers
// into ZNetScene and ObjectDB.
using BepInEx;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>Runs the managers' coroutines (RPC handlers, renders).</summary>
        internal static Main Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            GameHost.PrefabsReady += PrefabsReady;
        }

        private static void PrefabsReady()
        {
            GUIManager.MakeFront();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PrefabManager.Instance.Register();
            ItemManager.Instance.Register();
        }
    }
}

/// <summary>Tags a config entry for the configuration manager; admin-only entries are the ones a
/// server would sync.</summary>
public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly { get; set; }
}
