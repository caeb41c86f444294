using System;
using System.IO;
using Einherjar.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Einherjar.Tests
{
    /// <summary>One world for every job test: the plug-in booted by the example's own code. Plug-in
    /// state is static, so the tests share it and run one at a time.</summary>
    public sealed class World
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "einherjar-tests-" + Guid.NewGuid().ToString("N"));
        public static string Boot;

        public World()
        {
            if (Boot == null) Boot = Capture(() => Example.Boot.Start(Root));
        }

        public static Player Player => global::Player.m_localPlayer;

        /// <summary>Runs a console line as the start does, returning what it printed and logged.</summary>
        public static string Run(string line) => Capture(() => Example.Boot.Run(line));

        /// <summary>Runs n frames of dt seconds each, with the keys pressed in the first.</summary>
        public static string Frames(int n, float dt = 0.02f, params KeyCode[] press) => Capture(() =>
        {
            if (press.Length > 0) Input.Press(press);
            for (int i = 0; i < n; i++) EngineLoop.Frame(dt);
        });

        public static string Capture(Action run)
        {
            TextWriter old = System.Console.Out;
            StringWriter text = new StringWriter();
            System.Console.SetOut(text);
            try { run(); }
            finally { System.Console.SetOut(old); }
            return text.ToString();
        }
    }

    [CollectionDefinition("World")]
    public class WorldCollection : ICollectionFixture<World> { }
}
