// The start: does BepInEx's and the game's part in the game's order, then hands the player a
// console. Tests boot through Boot.Start too.
using System.IO;
using UnityEngine;

namespace Einherjar.Example
{
    public static class Boot
    {
        /// <summary>Frames run after each console line, so timers, coroutines and RPCs settle.</summary>
        public const int FramesPerLine = 5;

        public static Plugin Plugin { get; private set; }
        public static Player Player { get; private set; }

        /// <summary>Loads the plug-ins like BepInEx (Awake, then Start), starts a world on this machine
        /// (prefabs ready, Game.Start) and spawns the local player. Config and catalogs land under root.</summary>
        public static void Start(string root)
        {
            BepInEx.Paths.SetRoot(root);
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<Jotunn.Main>();
            manager.AddComponent<EpicMMOSystem.EpicMMOSystem>();
            manager.AddComponent<CaptainSkillTree.CaptainSkillTree>();
            manager.AddComponent<EpicLoot.EpicLoot>();
            Plugin = manager.AddComponent<Plugin>();
            EngineLoop.Frame();
            GameHost.LoadWorld();
            GameHost.StartGame();
            Player = GameHost.SpawnPlayer();
            EngineLoop.Frame();
        }

        /// <summary>Runs one line as the game's console does, then a few frames.</summary>
        public static void Run(string line)
        {
            global::Console.instance.TryRunCommand(line);
            for (int i = 0; i < FramesPerLine; i++) EngineLoop.Frame();
        }

        private static void Main()
        {
            Start(Path.Combine(Directory.GetCurrentDirectory(), "run"));
            string line;
            while ((line = System.Console.ReadLine()) != null)
                if (line.Trim().Length > 0) Run(line.Trim());
        }
    }
}
