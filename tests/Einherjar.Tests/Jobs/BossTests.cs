/*
 * Drives the boss barrows in the running game. Barrows wraps the console commands and ZDO lookups
 * the tests share, and BossTests places barrows, walks the player through their fog gates, summons
 * and wipes a fight, and checks the reset, the rescue from the sky and the logging of a stuck
 * teleport. Every test records the player's position first and calls Barrows.Cleanup in finally,
 * so the next test starts with no barrows, no Wardens and the player back home.
 */
using System.IO;
using System.Linq;
using Einherjar.Bosses;
using Einherjar.Bosses.Gates;
using UnityEngine;
using Xunit;

namespace Einherjar.Tests
{
    /// <summary>What the barrow and Warden tests share: a barrow placed in front of the player, its
    /// two halves and their parts, moving the player, and putting the world back.</summary>
    internal static class Barrows
    {
        /// <summary>
        /// Set on the first call, so later tests skip the wait for the rest of the run.
        /// </summary>
        private static bool s_started;

        /// <summary>The server's ticks wait ten seconds of game time after it starts.</summary>
        public static void Start()
        {
            if (s_started) return;
            s_started = true;
            // 60 frames of 0.2 s run 12 s of game time, enough to get past that wait.
            World.Frames(60, 0.2f);
        }

        /// <summary>`einherjar_gates here`, then the entrance it placed (the one nearest the player).</summary>
        public static ZDO Place()
        {
            // Earlier barrows may still be standing, so the new one is picked as the entrance
            // nearest the player.
            Assert.Contains("Barrow placed at", World.Run("einherjar_gates here"));
            Vector3 me = World.Player.transform.position;
            return GatePrefabs.AllWithPrefab(GatePrefabs.EntranceName).OrderBy(z => Vector3.Distance(z.GetPosition(), me)).First();
        }

        /// <summary>
        /// The arena is found through the ZDO id that the entrance stores under KLink.
        /// </summary>
        public static ZDO Arena(ZDO entrance) => ZDOMan.instance.GetZDO(entrance.GetZDOID(GatePrefabs.KLink));
        /// <summary>
        /// FindInstance gives the loaded object for the ZDO, and inactive children are searched as
        /// well.
        /// </summary>
        public static T Part<T>(ZDO zdo) => ZNetScene.instance.FindInstance(zdo).GetComponentInChildren<T>(true);
        /// <summary>
        /// Returns what Interact reports, so a refused use shows up as false.
        /// </summary>
        public static bool Use(Interactable part) => part.Interact(World.Player, false, false);
        public static Einherjar.Core.FightState State(ZDO arena) => GatePrefabs.Fight(arena).State;
        public static WardenBrain[] Wardens() => Object.FindObjectsByType<WardenBrain>(FindObjectsSortMode.None);

        /// <summary>Enters through the entrance's fog gate.</summary>
        public static void Enter(ZDO entrance) => Assert.True(Use(Part<GateDoor>(entrance)));

        /// <summary>Offers SummonCost Echoes (given first) at the arena's grave-stone.</summary>
        public static void Summon(ZDO arena)
        {
            // The cost is given first so the offering cannot fail for lack of Echoes, and two
            // frames follow to let the fight start.
            World.Run("einherjar_give " + GatePrefabs.SummonCost.Value);
            Assert.True(Use(Part<GraveAltar>(arena)));
            World.Frames(2);
        }

        public static void MoveTo(Vector3 p)
        {
            World.Player.transform.position = p;
            // The rigidbody is moved as well when there is one, so body and transform agree.
            if (World.Player.m_body != null) World.Player.m_body.position = p;
        }

        /// <summary>A hit from the local player.</summary>
        public static void Hit(Character c, float blunt)
        {
            // The direction runs from the player to the target, and the player is set as the
            // attacker so the hit counts as theirs.
            var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = c.transform.position - World.Player.transform.position };
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(World.Player);
            c.Damage(hit);
        }

        /// <summary>Every barrow and boss removed, the player back home.</summary>
        public static void Cleanup(Vector3 home)
        {
            // Releases any held block input before the Wardens and barrows are cleared and the
            // player is sent home.
            ZInput.SetButton("Block", false);
            World.Run("einherjar_warden clear");
            World.Run("einherjar_gates reset");
            MoveTo(home);
            World.Frames(5);
        }

        /// <summary>
        /// Whole-number coordinates, the form in which a barrow's line in the list output is found.
        /// </summary>
        public static string Fmt(Vector3 p) => $"({p.x:0}, {p.y:0}, {p.z:0})";
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests share the booted
    /// world without overlapping.
    /// </summary>
    [Collection("World")]
    public class BossTests
    {
        [Fact]
        public void GatesCommandPlacesListsTeleportsAndResets()
        {
            Vector3 home = World.Player.transform.position;
            try
            {
                ZDO entrance = Barrows.Place();
                // The barrow's line in the list is found by its printed position, and a new barrow
                // shows as Idle.
                string line = World.Run("einherjar_gates list").Split('\n').First(l => l.Contains(Barrows.Fmt(entrance.GetPosition())));
                Assert.Contains("fight: Idle", line);

                // The id before the colon is passed to tp, and 150 frames give the teleport time
                // to finish.
                World.Run("einherjar_gates tp " + line.Trim().Split(':')[0]);
                World.Frames(150);
                // The player lands beside the entrance, between 5 and 12 m away.
                Assert.InRange(Vector3.Distance(World.Player.transform.position, entrance.GetPosition()), 5f, 12f);

                Assert.Contains("Boss gates reset", World.Run("einherjar_gates reset"));
                Assert.False(entrance.IsValid());
                // After the reset the arena lookup may return null, and that counts as invalid
                // too.
                Assert.False(Barrows.Arena(entrance)?.IsValid() ?? false);
            }
            finally { Barrows.Cleanup(home); }
        }

        [Fact]
        public void BarrowPrefabsFogAndWorldTickPlacement()
        {
            Vector3 home = World.Player.transform.position;
            try
            {
                GameObject arena = ZNetScene.instance.GetPrefab(GatePrefabs.ArenaName);
                // The entrance door leads in and the arena door leads out, told apart by m_leave;
                // the property pattern also fails if the door is missing.
                Assert.True(ZNetScene.instance.GetPrefab(GatePrefabs.EntranceName).GetComponentInChildren<GateDoor>(true) is { m_leave: false });
                Assert.True(arena.GetComponentInChildren<GateDoor>(true).m_leave);
                Assert.NotNull(arena.GetComponentInChildren<GraveAltar>(true));
                Assert.Equal(GatePrefabs.BarrowEnv, arena.GetComponentInChildren<EnvZone>(true).m_environment);
                // The settings file is read from disk under the test root, to check the written
                // section and its defaults.
                string cfg = File.ReadAllText(Path.Combine(World.Root, "config", "einherjar.cfg"));
                Assert.Contains("[Boss Gates]", cfg);
                Assert.Contains("SummonCost = 200", cfg);
                Assert.Contains("MapPrice = 300", cfg);

                // A placed barrow brings the thinned Crypt fog.
                Barrows.Place();
                EnvSetup fog = EnvMan.instance.GetEnv(GatePrefabs.BarrowEnv);
                // The barrow environment is the Crypt fog at 0.12 of its daytime density.
                Assert.Equal(EnvMan.instance.GetEnv("Crypt").m_fogDensityDay * 0.12f, fog.m_fogDensityDay, 5);

                // With no barrow left, the world tick places the current boss's barrows in its biome.
                Barrows.Start();
                // The reset removes the barrow just placed, and 40 frames of 0.1 s then let the
                // world tick place new ones.
                string log = World.Run("einherjar_gates reset") + World.Frames(40, 0.1f);
                Assert.Contains("Boss gates: placed", log);
                var placed = GatePrefabs.AllWithPrefab(GatePrefabs.EntranceName);
                Assert.NotEmpty(placed);
                Assert.All(placed, z =>
                {
                    // Each placed entrance names BarrowWarden as its boss and stands in Meadows,
                    // while its arena sits above 5000 m.
                    Assert.Equal("BarrowWarden", z.GetString(GatePrefabs.KBoss));
                    Assert.Equal(Heightmap.Biome.Meadows, WorldGenerator.instance.GetBiome(z.GetPosition().x, z.GetPosition().z));
                    Assert.True(Barrows.Arena(z).GetPosition().y > 5000f);
                });
            }
            finally { Barrows.Cleanup(home); }
        }

        [Fact]
        public void FogGateLeadsInAndOutAndSealsDuringAFight()
        {
            Vector3 home = World.Player.transform.position;
            try
            {
                ZDO entrance = Barrows.Place(), arena = Barrows.Arena(entrance);
                GateDoor exit = Barrows.Part<GateDoor>(arena);

                Barrows.Enter(entrance);
                // Entering puts the player within 0.1 m of the arena's player spawn point.
                Assert.True(Vector3.Distance(World.Player.transform.position, GatePrefabs.WorldPoint(arena, GatePrefabs.ArenaPlayerSpawn)) < 0.1f);
                Assert.True(Barrows.Use(exit));
                Vector3 outside = GatePrefabs.WorldPoint(entrance, GatePrefabs.EntranceExit);
                // Leaving puts the player back at the entrance's exit point, compared on the
                // ground plane only, and down at the surface.
                Assert.True(Vector2.Distance(new Vector2(outside.x, outside.z), new Vector2(World.Player.transform.position.x, World.Player.transform.position.z)) < 0.1f);
                Assert.True(World.Player.transform.position.y < 100f);

                Barrows.Enter(entrance);
                Barrows.Summon(arena);
                // Once the fight is summoned the exit refuses, the player stays high in the arena,
                // and the door's hover text says why.
                Assert.False(Barrows.Use(exit));
                Assert.True(World.Player.transform.position.y > 4000f);
                Assert.Contains("souls bar the way", exit.GetHoverText());
            }
            finally { Barrows.Cleanup(home); }
        }

        [Fact]
        public void SummonChargesEchoesAndAnEmptyArenaWipes()
        {
            Vector3 home = World.Player.transform.position;
            try
            {
                Barrows.Start();
                ZDO entrance = Barrows.Place(), arena = Barrows.Arena(entrance);
                Barrows.Enter(entrance);
                World.Run("einherjar_give " + GatePrefabs.SummonCost.Value);
                // Read after the gift, so the difference is exactly the summon cost.
                long before = Wallet.State.Echoes;
                Assert.True(Barrows.Use(Barrows.Part<GraveAltar>(arena)));
                World.Frames(2);

                Assert.Equal(before - GatePrefabs.SummonCost.Value, Wallet.State.Echoes);
                Assert.Equal(Einherjar.Core.FightState.Fighting, Barrows.State(arena));
                long pair = arena.GetLong(GatePrefabs.KPair);
                WardenBrain warden = Barrows.Wardens().Single();
                // The arena and its Warden carry the same KPair value, which ties the boss to its
                // fight.
                Assert.Equal(pair, warden.GetComponent<ZNetView>().GetZDO().GetLong(GatePrefabs.KPair));

                // Everybody leaves: the fight wipes and the Warden goes.
                Barrows.MoveTo(home);
                // 80 frames of 0.1 s give 8 s of game time to notice the empty arena.
                string log = World.Frames(80, 0.1f);
                Assert.Contains("wiped, 1 boss(es) removed", log);
                Assert.Equal(Einherjar.Core.FightState.Idle, Barrows.State(arena));
                // Unity's equality reports a destroyed object as null.
                Assert.True(warden == null);
            }
            finally { Barrows.Cleanup(home); }
        }

        [Fact]
        public void ResetCrumblesSkyRescueAndStuckTeleportLog()
        {
            Vector3 home = World.Player.transform.position;
            try
            {
                ZDO entrance = Barrows.Place();
                // The crumble effect is expected 2 m above the entrance position.
                Vector3 stone = entrance.GetPosition() + Vector3.up * 2f;
                World.Run("einherjar_gates reset");
                Assert.Contains(Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None),
                    g => g.name == "vfx_RockDestroyed_large(Clone)" && Vector3.Distance(g.transform.position, stone) < 0.1f);

                // Spawned high above empty land: moved down to the ground.
                Barrows.MoveTo(new Vector3(home.x, 5000f, home.z));
                // Spawning at 5000 m over empty land sets off the rescue, which brings the player
                // down to 30–40 m.
                World.Player.OnSpawned(false);
                string log = World.Frames(90, 0.1f);
                Assert.Contains("nothing under the player", log);
                Assert.InRange(World.Player.transform.position.y, 30f, 40f);

                // A teleport held up by an object that never loads is reported once it is stuck.
                Vector3 target = home + new Vector3(200f, 0f, 0f);
                // A ZDO at the target spot whose object never loads holds up the teleport.
                ZDO never = ZDOMan.instance.CreateNewZDO(target, "vfx_RockHit".GetStableHashCode());
                World.Player.TeleportTo(target, Quaternion.identity, true);
                // 130 frames of 0.1 s run 13 s, past the 12 s after which the wait is logged along
                // with the pending object's prefab.
                log = World.Frames(130, 0.1f);
                Assert.Contains("stuck 12 s", log);
                Assert.Contains("waiting for 1 object(s): vfx_RockHit", log);
                ZDOMan.instance.DestroyZDO(never);
                // Once that ZDO is gone the teleport finishes within two frames.
                World.Frames(2);
                Assert.False(World.Player.IsTeleporting());
            }
            finally { Barrows.Cleanup(home); }
        }
    }
}
