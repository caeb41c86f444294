/*
 * BepInEx entry point. Awake stores the instance and logger, binds the config, applies Harmony
 * patches one class at a time, then sets up catalogs, prefabs, console commands, HUD pieces,
 * components on the plugin object and the shop tabs. Start then creates the EpicMMO bridge, so Xp
 * stays null until Start has run.
 */
using BepInEx;
using Einherjar.Commands;
using Einherjar.Integration;
using Einherjar.Uses;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using Einherjar.UI;
using Einherjar.UI.Tabs;
using Einherjar.Income;
using Einherjar.Items;
using Einherjar.Messages;
using Einherjar.Mark;

namespace Einherjar
{
    /// <summary>
    /// Jotunn requires every peer to run this mod, with a version matching down to the minor
    /// number.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "einherjar";
        public const string Name = "Einherjar";
        public const string Version = "0.7.1";

        public static Plugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log { get; private set; }
        public static IXpSystem Xp { get; private set; }

        /// <summary>Patch each class on its own so one bad patch (say, on a version-sensitive game method) cannot
        /// stop the mod from loading.</summary>
        private static void PatchEach(Harmony harmony)
        {
            // Each type gets its own try, so a class whose patch throws is logged and skipped
            // while the rest are still patched.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    Log.LogInfo("Patch " + type.FullName + " skipped: " + e.GetBaseException().Message);
                }
            }
        }

        private void Awake()
        {
            // Log is set first because later steps in Awake log through Plugin.Log, including
            // CatalogSync's parsing and EinherjarConfig.Build.
            Instance = this;
            Log = Logger;
            // Config is bound before the catalogs load, and the balance is rebuilt later from
            // whatever these entries hold.
            EinherjarConfig.Init(Config);
            PatchEach(new Harmony(Guid));
            // Registers the catalog RPC and reads the local YAML files at once, so the catalogs
            // are filled before any player joins.
            CatalogSync.Init();
            MarkPrefab.Init();
            Bosses.Gates.GatePrefabs.Init(Config);

            CommandManager.Instance.AddConsoleCommand(new XpInfoCommand());
            CommandManager.Instance.AddConsoleCommand(new DebugCommand());
            CommandManager.Instance.AddConsoleCommand(new GiveCommand());
            CommandManager.Instance.AddConsoleCommand(new GiveXpCommand());
            CommandManager.Instance.AddConsoleCommand(new ClearMarksCommand());
            CommandManager.Instance.AddConsoleCommand(new DumpCommand());
            CommandManager.Instance.AddConsoleCommand(new TollCommand());
            CommandManager.Instance.AddConsoleCommand(new ScalingCommand());
            CommandManager.Instance.AddConsoleCommand(new SetAttrCommand());
            CommandManager.Instance.AddConsoleCommand(new EquipLoadCommand());
            CommandManager.Instance.AddConsoleCommand(new ShopCommand());
            CommandManager.Instance.AddConsoleCommand(new FxCommand());
            CommandManager.Instance.AddConsoleCommand(new GatesCommand());
            CommandManager.Instance.AddConsoleCommand(new Bosses.WardenCommand());

            EchoHud.Attach();
            Banner.Attach();
            EchoShard.Init();
            MessagePrefab.Init();
            Bosses.BossDump.Init();
            // These components live on the plugin's GameObject, so they run for as long as it
            // exists.
            gameObject.AddComponent<FireRest>();
            gameObject.AddComponent<ShopHotkey>();
            gameObject.AddComponent<BiomeDiscovery>();
            gameObject.AddComponent<IncomeLog>();
            gameObject.AddComponent<Uses.Flask>();

            // Each UI tab registers itself; the shop presumably lists them in this order.
            StatsTab.Register();
            LevelUpTab.Register();
            UpgradeTabs.Register();
            RebirthTab.Register();
            ReforgeTab.Register();
            ShopTab.Register();
            RecoverTab.Register();
            MessageTab.Register();
            Log.LogInfo("Einherjar " + Version + " loaded");
        }

        private void Start()
        {
            // Start runs after every plugin's Awake, so EpicMMO's XpSystem is available by now.
            Xp = EpicMmoBridge.Create();
        }
    }
}
