/*
 * Runs the server half of the boss barrows. Each barrow is a pair of persistent objects: an
 * entrance on the ground and an arena 5000 m above it. Both carry the same boss id, the other
 * half's id as a link, and a shared nonzero pair key that also tags the bosses and props spawned
 * for that pair. Update drives two timers: a slower world tick and a half-second fight tick. The
 * fight tick counts living players at each arena, advances that arena's fight, and writes the
 * encoded fight state back onto the arena. Routed RPCs registered in Game.Start answer summon,
 * list and admin requests; every handler returns early when this instance is not the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Einherjar.Bosses.Gates
{
    /// <summary>
    /// Boss gates, server side: places barrow entrances with their arenas, runs the
    /// arena fights, and answers summon, list and admin requests.
    /// </summary>
    public partial class GateServer : MonoBehaviour
    {
        /// <summary>
        /// RPC names are plain strings, so the client side has to register and invoke exactly the
        /// same text.
        /// </summary>
        public const string RpcSummon = "Einherjar_Summon";
        public const string RpcSummonResult = "Einherjar_SummonResult";
        public const string RpcList = "Einherjar_GateList";
        public const string RpcListResult = "Einherjar_GateListResult";
        public const string RpcAdmin = "Einherjar_GateAdmin";
        public const string RpcAdminResult = "Einherjar_GateAdminResult";
        public const string RpcCrumble = "Einherjar_GateCrumble";

        /// <summary>
        /// Seconds after Awake before either tick runs at all.
        /// </summary>
        private const float StartDelay = 10f;
        /// <summary>
        /// Seconds between world ticks; EnsureGates only logs SpawnRetry in its message.
        /// </summary>
        private const float WorldEvery = 5f;
        private const float FightEvery = 0.5f;
        private const float SpawnRetry = 300f;
        private const float LostBossGrace = 20f;

        /// <summary>
        /// Live fight objects keyed by arena id; FightOf fills this lazily, and RemovePair and
        /// RemoveAll clear it.
        /// </summary>
        private readonly Dictionary<ZDOID, Einherjar.Core.ArenaFight> m_fights = new Dictionary<ZDOID, Einherjar.Core.ArenaFight>();
        /// <summary>When each arena's bosses were summoned.</summary>
        private readonly Dictionary<ZDOID, float> m_summonedAt = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Arenas the fight tick walks over; RemoveAll empties it.
        /// </summary>
        private List<ZDO> m_arenas = new List<ZDO>();
        private float m_started;
        private float m_nextWorld;
        private float m_nextFight;
        private float m_nextSpawnTry;
        public static GateServer Instance { get; private set; }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Instance is what the RPC lambdas in Register reach, so there is one active server
        /// component per game.
        /// </summary>
        private void Awake() { Instance = this; m_started = Time.time; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            // Nothing runs on clients, before the gate prefabs load, without a zone system, or
            // during the first StartDelay seconds.
            if (!IsServer || !GatePrefabs.Loaded || ZoneSystem.instance == null || Time.time - m_started < StartDelay) return;
            float now = Time.time;
            try
            {
                // The world tick runs before the fight tick in a frame where both are due, so
                // arena bookkeeping from it is seen by the fight tick.
                if (now >= m_nextWorld) { m_nextWorld = now + WorldEvery; WorldTick(now); }
                // The fight receives the fixed interval as its time step rather than the real
                // elapsed time.
                if (now >= m_nextFight) { m_nextFight = now + FightEvery; FightTick(FightEvery); }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Boss gates: {e}");
                // After an exception the world tick backs off to 30 s instead of 5 s; the fight
                // timer was already advanced, so it keeps its normal pace.
                m_nextWorld = now + 30f;
            }
        }

        /// <summary>
        /// Returns the cached fight for an arena, or builds one from the arena's stored state on
        /// first use.
        /// </summary>
        private Einherjar.Core.ArenaFight FightOf(ZDO arena)
        {
            if (!m_fights.TryGetValue(arena.m_uid, out var fight))
            {
                fight = GatePrefabs.Fight(arena);
                // A rebuilt fight is put into its after-restart state. If that encodes differently
                // from what the arena stored, Write saves the new value and returns true, and any
                // bosses left from before are removed so none survive outside a running fight.
                fight.ResetAfterRestart();
                m_fights[arena.m_uid] = fight;
                if (Write(arena, fight))
                {
                    DestroyBosses(Pair(arena));
                }
            }
            return fight;
        }

        /// <summary>
        /// Writes only on change, and the return value tells callers whether the stored state
        /// actually moved.
        /// </summary>
        private static bool Write(ZDO arena, Einherjar.Core.ArenaFight fight)
        {
            if (arena.GetInt("einherjar_fight", 0) == fight.Encode()) return false;
            arena.Set("einherjar_fight", fight.Encode());
            return true;
        }

        // ------- ticks -------

        private void FightTick(float dt)
        {
            // Invalid arenas are skipped; PlaceOnce runs for every valid arena on each tick,
            // whatever the fight state.
            foreach (ZDO arena in m_arenas)
            {
                if (!arena.IsValid()) continue;
                ArenaProps.PlaceOnce(arena);
                var fight = FightOf(arena);
                if (fight.State != Einherjar.Core.FightState.Fighting) continue;

                Vector3 center = arena.GetPosition();
                // Only players within 30 m horizontally and 40 m vertically of the arena centre
                // count toward the fight.
                int living = LivingNear(center, 30f);
                var result = fight.Tick(living, dt);
                if (result == Einherjar.Core.TickResult.Wiped)
                {
                    // A wiped fight removes every boss carrying this arena's pair key.
                    int n = DestroyBosses(Pair(arena));
                    Plugin.Log.LogInfo($"Boss gates: arena at {Fmt(center)} wiped, {n} boss(es) removed.");
                }
                // Saved after every tick so the stored fight state follows the live one.
                Write(arena, fight);
            }
        }

        /// <summary>Living peers and the local player within the radius.</summary>
        private static int LivingNear(Vector3 p, float radius)
        {
            // Peers count only when ready, near, and when their character object reports positive
            // health.
            int n = 0;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady() || !Near(peer.m_refPos, p, radius)) continue;
                if (Alive(peer.m_characterID)) n++;
            }
            var local = Player.m_localPlayer;
            // The host's own player is counted separately because it is not among the peers.
            if (local != null && !local.IsDead() && Near(local.transform.position, p, radius)) n++;
            return n;
        }

        private static bool Alive(ZDOID character)
        {
            var z = character.IsNone() ? null : ZDOMan.instance.GetZDO(character);
            // A character object without a stored health value counts as alive, because the
            // default is 1.
            return z != null && z.GetFloat(ZDOVars.s_health, 1f) > 0f;
        }

        private static bool Near(Vector3 a, Vector3 b, float r)
        {
            // The 40 m height band keeps ground-level positions from matching an arena 5000 m
            // overhead, even at the same x and z.
            if (Mathf.Abs(a.y - b.y) >= 40f) return false;
            return new Vector2(a.x - b.x, a.z - b.z).sqrMagnitude < r * r;
        }


        /// <summary>Somebody is here.</summary>
        private static bool AnyoneNear(Vector3 p, float r) =>
            ZNet.instance.GetPeers().Any(peer => peer.IsReady() && Near(peer.m_refPos, p, r)) ||
            (Player.m_localPlayer != null && Near(Player.m_localPlayer.transform.position, p, r));

        // ------- summon -------

        private void OnSummon(long sender, ZDOID arenaId)
        {
            if (!IsServer) return;
            // The id comes from a client, so it must resolve to an arena-prefab object before
            // anything happens. The sender always gets a reply, with ok false on any refusal.
            ZDO arena = ZDOMan.instance.GetZDO(arenaId);
            bool ok = false;
            if (arena != null && arena.GetPrefab() == GatePrefabs.ArenaHash)
            {
                // A barrow whose boss is already defeated can be summoned again only when it is
                // marked as a rematch.
                if (!Defeated(arena) || Rematch(arena))
                {
                    var fight = FightOf(arena);
                    ok = fight.TrySummon();
                    // The summon time is recorded, and the new fight state is stored, only when
                    // TrySummon accepted.
                    if (ok) { m_summonedAt[arenaId] = Time.time; Write(arena, fight); }
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSummonResult, ok, arenaId);
        }

        /// <summary>Marked as a rematch barrow.</summary>
        private static bool Rematch(ZDO gate) => gate.GetBool("einherjar_rematch", false);


        private static bool Defeated(ZDO gate)
        {
            // A gate whose boss id matches no known boss counts as defeated, so it can never be
            // summoned unless it is a rematch.
            var boss = Einherjar.Core.BossGates.Bosses.FirstOrDefault(x => x.Id == gate.GetString("einherjar_boss", ""));
            return boss == null || ZoneSystem.instance.GetGlobalKey(boss.DefeatKey);
        }

        // ------- placement -------

        /// <summary>
        /// Put "missing" more barrows in the boss's home biome, on dry flat land,
        /// away from player builds, locations and other barrows.
        /// </summary>
        public int EnsureGates(Einherjar.Core.GateBoss boss, List<ZDO> entrances, int missing)
        {
            // Quietly places nothing if the boss's biome name does not parse or the world
            // generator is absent.
            if (!Enum.TryParse(boss.Biome, out Heightmap.Biome biome)) return 0;
            var wg = WorldGenerator.instance;
            if (wg == null) return 0;
            float water = ZoneSystem.instance.m_waterLevel;

            var keepAway = KeepAway();
            // Location and entrance positions are flattened to x and z; others also grows as spots
            // are accepted further down.
            var locations = ZoneSystem.instance.m_locationInstances.Values
                .Select(l => new Einherjar.Core.XZ(l.m_position.x, l.m_position.z)).ToList();
            var others = entrances.Select(e => new Einherjar.Core.XZ(e.GetPosition().x, e.GetPosition().z)).ToList();

            var spots = Einherjar.Core.BossGates.PickSpots(missing, rng =>
            {
                // Taking the square root makes candidates uniform over the 9000 m disc rather than
                // bunched at the centre. For example, NextDouble 0.25 gives dist 4500, the
                // midpoint in radius, which encloses a quarter of the area.
                double dist = 9000.0 * Math.Sqrt(rng.NextDouble());
                double ang = rng.NextDouble() * Math.PI * 2.0;
                var p = new Einherjar.Core.XZ((float)(Math.Cos(ang) * dist), (float)(Math.Sin(ang) * dist));
                // A candidate outside the boss biome returns null, which rejects it.
                return wg.GetBiome(p.X, p.Z) == biome ? (Einherjar.Core.XZ?)p : null;
            }, p =>
            {
                float height = wg.GetHeight(p.X, p.Z);
                float slope = 0f;
                // Slope is the largest height change to four neighbours 3 m away. The biome is
                // also checked 12 m out in each direction, so spots at a biome edge are rejected.
                foreach (var (dx, dz) in new[] { (3f, 0f), (-3f, 0f), (0f, 3f), (0f, -3f) })
                {
                    slope = Mathf.Max(slope, Mathf.Abs(wg.GetHeight(p.X + dx, p.Z + dz) - height));
                    // A barrow in the next biome over is still a barrow in the wrong place.
                    if (wg.GetBiome(p.X + dx * 4f, p.Z + dz * 4f) != biome) return false;
                }
                // The height difference becomes an angle over the 3 m run; for example, a 3 m rise
                // gives atan2(3, 3), which is 45 degrees.
                float angle = Mathf.Atan2(slope, 3f) * Mathf.Rad2Deg;
                if (!Einherjar.Core.BossGates.SpotOk(p, angle, height, water, keepAway, others)) return false;
                // Spots within 60 m of any generated location are refused.
                if (locations.Any(l => l.DistanceTo(p) < 60f)) return false;
                // Accepted spots join others, so later candidates in the same call are kept apart
                // from them as well.
                others.Add(p);
                return true;
            }, unchecked((int)DateTime.UtcNow.Ticks), 4000);

            var random = new System.Random();
            foreach (var p in spots)
                SpawnAt(new Vector3(p.X, wg.GetHeight(p.X, p.Z), p.Z), (float)random.NextDouble() * 360f, boss.Id);
            if (spots.Count > 0)
                Plugin.Log.LogInfo($"Boss gates: placed {spots.Count} barrow(s) for {boss.Id}: {string.Join(", ", spots.Select(s => $"({s.X:0}, {s.Z:0})"))}");
            if (spots.Count < missing)
                Plugin.Log.LogWarning($"Boss gates: found only {spots.Count} of {missing} spots for {boss.Id}; retrying in {SpawnRetry:0} s.");
            return spots.Count;
        }

        /// <summary>Places to keep barrows away from: the world centre and one point per 50 m cell holding anything a player built, arenas aloft excluded.</summary>
        private static List<Einherjar.Core.XZ> KeepAway()
        {
            // Cells are 50 m squares; for example, an object at (120, -10) falls in cell (2, -1).
            // The first object found in a cell supplies that cell's point, not the cell centre.
            var cells = new HashSet<(int, int)>();
            // The world origin is always a keep-away point.
            var points = new List<Einherjar.Core.XZ> { new Einherjar.Core.XZ(0f, 0f) };
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
            {
                // Only objects with a creator, meaning player-built ones, count.
                if (z.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
                Vector3 pos = z.GetPosition();
                // Objects above 3000 m are skipped, which leaves out the arenas at 5000 m.
                if (pos.y > 3000f) continue;
                if (cells.Add((Mathf.FloorToInt(pos.x / 50f), Mathf.FloorToInt(pos.z / 50f))))
                    points.Add(new Einherjar.Core.XZ(pos.x, pos.z));
            }
            return points;
        }

        public static void SpawnAt(Vector3 pos, float yawDeg, string bossId)
        {
            var rot = Quaternion.Euler(0f, yawDeg, 0f);
            var entrance = Create(GatePrefabs.EntranceHash, pos, rot);
            // The arena sits 5000 m above its entrance.
            var arena = Create(GatePrefabs.ArenaHash, pos + Vector3.up * Einherjar.Core.BossGates.ArenaLift, rot);
            // Both halves get the boss id and each other's id, so either can be found from the
            // other.
            entrance.Set("einherjar_boss", bossId);
            arena.Set("einherjar_boss", bossId);
            entrance.Set("einherjar_link", arena.m_uid);
            arena.Set("einherjar_link", entrance.m_uid);
            // The key combines two non-negative 31-bit draws, shifted and xored into about 62
            // bits, and is redrawn while zero because 0 means unset in Pair.
            long pair; var r = new System.Random(); do { pair = ((long)r.Next() << 31) ^ r.Next(); } while (pair == 0);
            entrance.Set("einherjar_pair", pair);
            arena.Set("einherjar_pair", pair);
            // A new arena starts with stored fight state 0.
            arena.Set("einherjar_fight", 0);
            ArenaProps.PlaceOnce(arena);
        }

        private static ZDO Create(int hash, Vector3 pos, Quaternion rot)
        {
            var z = ZDOMan.instance.CreateNewZDO(pos, hash);
            // Persistent objects are kept in the world save.
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Default;
            z.SetPrefab(hash);
            z.SetRotation(rot);
            return z;
        }

        private static void Destroy(ZDO z)
        {
            if (z == null || !z.IsValid()) return;
            // This session takes ownership before destroying, so the destroy is issued by the
            // owner.
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>The pair key, or 0 when unset.</summary>
        private static long Pair(ZDO z) => z.GetLong("einherjar_pair", 0L);

        /// <summary>
        /// The bosses spawned for a barrow pair.
        /// </summary>
        private static List<ZDO> BossesOf(long pair)
        {
            // A zero key returns nothing; otherwise every boss lacking the key, which reads as 0,
            // would match.
            if (pair == 0) return new List<ZDO>();
            // Only the two Barrow Warden prefabs are searched.
            return GatePrefabs.AllWithPrefab("Einherjar_BarrowWarden").Concat(GatePrefabs.AllWithPrefab("Einherjar_BarrowWarden_Risen")).Where(b => b.GetLong("einherjar_pair", 0L) == pair).ToList();
        }

        private static int DestroyBosses(long pair)
        {
            var bosses = BossesOf(pair);
            foreach (var b in bosses) Destroy(b);
            return bosses.Count;
        }

        /// <summary>Moves graves and echo marks out of the arena, then removes the pair with its bosses and props.</summary>
        private void RemovePair(ZDO arena, ZDO entrance)
        {
            // The arena position decides which graves are moved, using the 40 m radius and height
            // band of Near.
            Vector3 spot = arena.GetPosition();
            // Graves and echo marks in the arena go to the entrance's exit.
            Vector3 outside = entrance != null
                ? GatePrefabs.WorldPoint(entrance, GatePrefabs.EntranceExit)
                : spot - Vector3.up * Einherjar.Core.BossGates.ArenaLift;
            // The exit is put on solid ground if found, else on generator height, and lifted 0.3
            // m.
            if (ZoneSystem.instance.GetSolidHeight(outside, out float h, 1000))
                outside.y = h + 0.3f;
            else
                outside.y = WorldGenerator.instance.GetHeight(outside.x, outside.z) + 0.3f;
            int moved = 0;
            foreach (var g in GatePrefabs.AllWithPrefab("Player_tombstone").Concat(GatePrefabs.AllWithPrefab("Einherjar_EchoMark")))
            {
                if (!Near(g.GetPosition(), spot, 40f)) continue;
                g.SetOwner(ZDOMan.GetSessionID());
                // Items go into rows of three across world x, 1.2 m apart. For example, the fifth
                // item (moved 4) lands at x offset 0 and z offset 1.2 m.
                g.SetPosition(outside + new Vector3(moved % 3 - 1, 0f, moved / 3) * 1.2f);
                moved++;
            }
            if (moved > 0)
                Plugin.Log.LogInfo($"Boss gates: moved {moved} grave(s) out of the arena to {Fmt(outside)}.");

            // Bosses and props go first, while the arena still holds the pair key; after that the
            // cached fight and summon time are dropped.
            DestroyBosses(Pair(arena));
            foreach (var p in ArenaProps.Of(Pair(arena))) Destroy(p);
            m_fights.Remove(arena.m_uid);
            m_summonedAt.Remove(arena.m_uid);
            // The crumble RPC goes to everyone (target 0) with the entrance position, before the
            // entrance is destroyed.
            if (entrance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcCrumble, entrance.GetPosition());
            Destroy(arena);
            Destroy(entrance);
        }

        private static List<ZDO> CurrentEntrances()
        {
            // Returns entrances for the current boss, plus every rematch barrow whatever its boss;
            // when no boss is current, only rematches remain.
            var boss = Einherjar.Core.BossGates.CurrentBoss(ZoneSystem.instance.GetGlobalKeys());
            return GatePrefabs.AllWithPrefab("Einherjar_BarrowEntrance")
                .Where(e => Rematch(e) || (boss != null && e.GetString("einherjar_boss", "") == boss.Id))
                // Main barrows first, rematches after.
                .OrderBy(Rematch).ToList();
        }

        private void OnList(long sender)
        {
            if (!IsServer) return;
            var pkg = new ZPackage();
            var list = CurrentEntrances();
            // The reply is a count followed by that many positions, in the same order the admin
            // list and tp numbering use.
            pkg.Write(list.Count);
            foreach (var e in list) pkg.Write(e.GetPosition());
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcListResult, pkg);
        }

        // ------- admin command -------

        private static bool IsAdmin(long sender)
        {
            // The host's own session is admin only when this is not a dedicated server; otherwise
            // the peer's host name must be on the admin list.
            if (sender == ZDOMan.GetSessionID()) return !ZNet.instance.IsDedicated();
            var p = ZNet.instance.GetPeer(sender);
            return p != null && ZNet.instance.IsAdmin(p.m_socket.GetHostName());
        }

        private static Vector3 RefPos(long sender)
        {
            if (sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null)
                return Player.m_localPlayer.transform.position;
            // An unknown peer gives the world origin.
            return ZNet.instance.GetPeer(sender)?.m_refPos ?? Vector3.zero;
        }

        private static Vector3 Facing(long sender)
        {
            Quaternion rot;
            if (sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null)
                rot = Player.m_localPlayer.transform.rotation;
            else
            {
                var peer = ZNet.instance.GetPeer(sender);
                var z = peer == null || peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (z == null) return Vector3.forward;
                rot = z.GetRotation();
            }
            // Facing is flattened to the ground plane and falls back to world forward when the
            // player looks almost straight up or down.
            var dir = rot * Vector3.forward;
            dir.y = 0f;
            return dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
        }

        private void Reply(long sender, string text) => ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAdminResult, text);

        private void OnAdmin(long sender, string cmd)
        {
            if (!IsServer) return;
            if (!IsAdmin(sender)) { Reply(sender, "Admins only."); return; }
            // An empty or null command becomes the list subcommand.
            var args = (cmd ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "list";
            var boss = Einherjar.Core.BossGates.CurrentBoss(ZoneSystem.instance.GetGlobalKeys());
            var list = CurrentEntrances();

            switch (sub)
            {
                case "list":
                    // Fight state here is decoded fresh from the linked arena object, not taken
                    // from the live cache; an arena that cannot be found shows "?".
                    Reply(sender, $"Current boss: {boss?.Id ?? "none (all beaten)"}; {list.Count} barrow(s)." +
                        string.Concat(list.Select((e, i) => $"\n  {i + 1}: {Fmt(e.GetPosition())}{(Rematch(e) ? "  rematch (" + e.GetString("einherjar_boss", "") + ")" : "")}  fight: " +
                            (ZDOMan.instance.GetZDO(e.GetZDOID("einherjar_link")) is var a && a != null ? GatePrefabs.Fight(a).State.ToString() : "?"))));
                    break;

                case "here":
                    if (boss == null) { Reply(sender, "Every boss is beaten; einherjar_gates reset first."); break; }
                    Vector3 me = RefPos(sender), look = Facing(sender);
                    // 15 m ahead of the caller, with the door toward them.
                    Vector3 at = me + look * 15f;
                    at.y = ZoneSystem.instance.GetGroundHeight(at, out float gh) ? gh : WorldGenerator.instance.GetHeight(at.x, at.z);
                    // The yaw points back toward the caller and subtracts the exit direction's own
                    // yaw, so the door, not the model's forward axis, faces the caller.
                    float yaw = Quaternion.LookRotation(-look).eulerAngles.y - Quaternion.LookRotation(GatePrefabs.ExitDir).eulerAngles.y;
                    var close = GatePrefabs.AllWithPrefab("Einherjar_BarrowEntrance").FirstOrDefault(z => Near(z.GetPosition(), at, 40f));
                    if (close != null) { Reply(sender, "There is already a barrow at " + Fmt(close.GetPosition()) + "; stand 40 m away from it."); break; }
                    SpawnAt(at, yaw, boss.Id);
                    // Pulls the next world tick forward to about one second from now.
                    m_nextWorld = Time.time + 1f;
                    Reply(sender, "Barrow placed at " + Fmt(at) + ", 15 m in front of you, door facing you.");
                    break;

                case "reset":
                    // Defeat keys go too, so every boss is current again.
                    foreach (var b in Einherjar.Core.BossGates.Bosses) ZoneSystem.instance.RemoveGlobalKey(b.DefeatKey);
                    RemoveAll();
                    Reply(sender, "Boss gates reset: defeat keys cleared, all barrows removed; new ones appear in a few seconds.");
                    break;

                case "tp":
                    // The index is 1-based and must lie within the current list, which comes from
                    // CurrentEntrances.
                    if (args.Length < 2 || !int.TryParse(args[1], out int n) || n < 1 || n > list.Count)
                    { Reply(sender, $"Usage: einherjar_gates tp 1..{list.Count}"); break; }
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Einherjar_GateTeleport",
                        GatePrefabs.WorldPoint(list[n - 1], GatePrefabs.EntranceExit + GatePrefabs.ExitDir * 4f));
                    Reply(sender, $"Teleporting to barrow {n}.");
                    break;

                default:
                    Reply(sender, "einherjar_gates [list|here|reset|tp n]");
                    break;
            }
        }

        public void RemoveAll()
        {
            // Each arena is removed with the bosses and props carrying its pair key; entrances are
            // removed in a second pass, each with the crumble effect.
            foreach (var arena in GatePrefabs.AllWithPrefab("Einherjar_BarrowArena"))
            {
                DestroyBosses(Pair(arena));
                foreach (var p in ArenaProps.Of(Pair(arena))) Destroy(p);
                Destroy(arena);
            }
            foreach (var e in GatePrefabs.AllWithPrefab("Einherjar_BarrowEntrance"))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcCrumble, e.GetPosition());
                Destroy(e);
            }
            m_fights.Clear();
            m_summonedAt.Clear();
            m_arenas.Clear();
            // Clearing the spawn timer and setting the world tick two seconds out lets new barrows
            // be placed right away.
            m_nextSpawnTry = 0f;
            m_nextWorld = Time.time + 2f;
        }

        private static string Fmt(Vector3 p) => $"({p.x:0}, {p.y:0}, {p.z:0})";

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Register
        {
            /// <summary>
            /// Runs after Game.Start and registers the RPC handlers through Instance?, so requests
            /// that arrive before the component exists do nothing. The component is added once to
            /// the Game object.
            /// </summary>
            private static void Postfix(Game __instance)
            {
                ZRoutedRpc.instance.Register<ZDOID>(RpcSummon, (long s, ZDOID id) => Instance?.OnSummon(s, id));
                ZRoutedRpc.instance.Register(RpcList, (long s) => Instance?.OnList(s));
                ZRoutedRpc.instance.Register<string>(RpcAdmin, (s, cmd) => Instance?.OnAdmin(s, cmd));
                GateClient.RegisterRpcs();
                if (__instance.GetComponent<GateServer>() == null) __instance.gameObject.AddComponent<GateServer>();
            }
        }
    }
}
