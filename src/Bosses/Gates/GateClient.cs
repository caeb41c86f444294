/*
 * Runs the client side of the boss-gate feature. It registers routed RPC handlers that act only on
 * messages from the server peer, sends throttled summon and gate-list requests, and applies the
 * replies locally. An accepted summon charges the wallet and spawns the boss facing the player
 * spawn. A list reply replaces LastList and, if a map purchase is pending, pins the nearest
 * unpinned gate and charges for it. GateDoor is the usable stone that moves the local player
 * between the overworld entrance and the arena, and it refuses while the linked fight keeps the
 * gate shut. RegisterRpcs resets the shared request state and has to run before any reply can be
 * handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Einherjar.Bosses.Gates
{
    // Client half of the boss-gate feature.
    public static class GateClient
    {
        /// <summary>
        /// Gate positions from the latest server list reply; null until a reply arrives, and reset
        /// by RegisterRpcs.
        /// </summary>
        public static List<Vector3> LastList { get; private set; }

        // --- summon result -------------------------------------------------
        internal static void RegisterRpcs()
        {
            // Clears throttles, the list and any pending map price so nothing from an earlier
            // registration carries over.
            LastList = null;
            s_pending.Clear();
            s_mapPrice = 0;
            ZRoutedRpc.instance.Register<bool, ZDOID>("Einherjar_SummonResult", OnSummonResult);
            ZRoutedRpc.instance.Register<ZPackage>("Einherjar_GateListResult", OnList);
            ZRoutedRpc.instance.Register<string>("Einherjar_GateAdminResult", (s, text) =>
            {
                if (FromServer(s)) Console.instance?.Print(text);
            });
            // Server-ordered teleport uses the game's TeleportTo, unlike the direct move
            // GateDoor.Move performs.
            ZRoutedRpc.instance.Register<Vector3>(RpcTeleport, (s, pos) =>
            {
                if (FromServer(s)) Player.m_localPlayer?.TeleportTo(pos,
                    Player.m_localPlayer.transform.rotation, true);
            });
            ZRoutedRpc.instance.Register<Vector3>("Einherjar_GateCrumble", OnCrumble);
        }

        /// <summary>
        /// Every handler checks this, so the same RPC names sent by any other peer are ignored.
        /// </summary>
        private static bool FromServer(long sender) => sender == ZRoutedRpc.instance.GetServerPeerID();

        public const string RpcTeleport = "Einherjar_GateTeleport";
        /// <summary>
        /// Time of the last unanswered summon request per arena, used to throttle repeats.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_pending = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Starts far in the past so the first unforced RequestList is never throttled.
        /// </summary>
        private static float s_lastAsk = -999f;

        public static void RequestSummon(ZDOID arena)
        {
            // A repeat for the same arena within 10 s of an unanswered request is dropped: asked
            // at t=3, a retry at t=9 is ignored, one at t=14 is sent.
            if (s_pending.TryGetValue(arena, out var t) && Time.time - t < 10f) return;
            s_pending[arena] = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC("Einherjar_Summon", arena);
        }

        private static void OnSummonResult(long sender, bool ok, ZDOID arenaId)
        {
            if (!FromServer(sender)) return;
            // Removing the entry on any reply lets the player ask again at once.
            s_pending.Remove(arenaId);
            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            if (!ok)
            {
                localPlayer.Message(MessageHud.MessageType.Center, "The grave does not answer");
                return;
            }
            var arena = ZDOMan.instance.GetZDO(arenaId);
            var prefab = ZNetScene.instance.GetPrefab("Einherjar_BarrowWarden");
            if (arena == null || prefab == null)
            {
                Plugin.Log.LogWarning("Boss gates: summon accepted but the arena or the Warden is not loaded here.");
                return;
            }
            // The fee is taken locally only after the server accepts, floored at zero so the
            // balance never goes negative.
            long fee = GatePrefabs.SummonCost.Value;
            Wallet.State.Echoes = Math.Max(0L, Wallet.State.Echoes - fee);
            Wallet.Save();
            // The boss stands at the arena's boss point, turned toward the player spawn; y is
            // zeroed so it faces horizontally without tilting.
            var pos = GatePrefabs.WorldPoint(arena, GatePrefabs.ArenaBossSpawn);
            var toPlayer = GatePrefabs.WorldPoint(arena, GatePrefabs.ArenaPlayerSpawn) - pos;
            toPlayer.y = 0;
            var go = UnityEngine.Object.Instantiate(prefab, pos,
                Quaternion.LookRotation(toPlayer.normalized));
            var warden = go.GetComponent<ZNetView>();
            // Copies the arena's pair value onto the boss ZDO, or 0 when the arena has none.
            if (warden != null && warden.IsValid())
                warden.GetZDO().Set("einherjar_pair", arena.GetLong("einherjar_pair", 0));
            localPlayer.Message(MessageHud.MessageType.Center, "The barrow stirs...");
        }

        // --- list / pins ---------------------------------------------------
        public static void RequestList(bool force = false)
        {
            if (ZRoutedRpc.instance == null) return;
            // Unforced requests are limited to one per 5 s; BuyMap forces one so a purchase always
            // gets a fresh reply.
            if (!force && Time.time - s_lastAsk < 5f) return;
            s_lastAsk = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC("Einherjar_GateList");
        }

        // Price of a pending map purchase; charged only once a pin is actually placed.
        private static long s_mapPrice;

        /// <summary>
        /// Only records the price; OnList charges it when the reply arrives and a pin is actually
        /// placed.
        /// </summary>
        public static void BuyMap(long price)
        {
            s_mapPrice = price;
            RequestList(true);
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // Reply layout is an int count followed by that many Vector3 positions.
            int n = pkg.ReadInt();
            var list = new List<Vector3>(n);
            for (int i = 0; i < n; i++) list.Add(pkg.ReadVector3());
            LastList = list;
            // The price is only taken when a pin is actually placed. Cleared
            // first so a list refreshed later cannot re-spend it.
            long charge = s_mapPrice;
            s_mapPrice = 0;
            // If the wallet isn't ready or the balance is short, nothing is pinned or charged and
            // the price is simply dropped.
            if (charge > 0 && Wallet.Ready && Wallet.State.Echoes >= charge)
            {
                if (PinNearest())
                {
                    Wallet.State.Echoes -= charge;
                    Wallet.Save();
                }
                else
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "No barrows remain");
                }
            }
            // Runs on every list reply, with or without a purchase.
            Einherjar.UI.EchoShop.Refresh();
        }

        // Marks the nearest gate that lacks a pin on the minimap.
        public static bool PinNearest()
        {
            var me = Player.m_localPlayer;
            if (me == null || Minimap.instance == null || LastList == null) return false;
            var pos = me.transform.position;
            // Distance is measured on the horizontal plane only. The cast to Vector3? makes an
            // empty result null instead of a zero vector that would look like a gate at the
            // origin.
            var nearest = LastList.Where(p => !IsPinned(p))
                .OrderBy(p => UnityEngine.Vector2.Distance(
                    new UnityEngine.Vector2(p.x, p.z), new UnityEngine.Vector2(pos.x, pos.z)))
                .Cast<Vector3?>().FirstOrDefault();
            if (nearest == null) return false;
            // The pin name "Barrow" is what IsPinned later looks for.
            Minimap.instance.AddPin((Vector3)nearest, Minimap.PinType.TrollCave, "Barrow", true, false);
            me.Message(MessageHud.MessageType.Center, "A barrow is marked on your map");
            return true;
        }

        /// <summary>
        /// Gates not yet covered by a Barrow pin; zero before any list arrives.
        /// </summary>
        public static int Unpinned => LastList == null ? 0 : LastList.Count(p => !IsPinned(p));

        // A gate counts as pinned when a "Barrow" pin lies within 5 m of it.
        private static bool IsPinned(Vector3 p)
        {
            var m = Minimap.instance;
            // Compares squared horizontal distance with 25 (5 squared) to avoid a square root; a
            // pin 3 m east and 4 m north gives 9+16=25, which is not below 25, so it does not
            // count.
            return m != null && m.m_pins.Any(pin =>
                pin.m_name == "Barrow" &&
                new UnityEngine.Vector2(pin.m_pos.x - p.x, pin.m_pos.z - p.z).sqrMagnitude < 25f);
        }

        // Nearby clients see and hear the stone break; effects are local.
        private static void OnCrumble(long sender, Vector3 pos)
        {
            if (!FromServer(sender)) return;
            var me = Player.m_localPlayer;
            // Players farther than 150 m, or with no scene loaded, get no effects.
            if (me == null || Vector3.Distance(me.transform.position, pos) > 150f ||
                ZNetScene.instance == null) return;
            foreach (var name in new[] { "vfx_RockDestroyed_large", "sfx_rock_destroyed" })
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) continue;
                // Effects appear 2 m above the point, and each instance is destroyed after 10 s so
                // they don't pile up.
                UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(prefab,
                    pos + Vector3.up * 2f, Quaternion.identity), 10f);
            }
        }
    }

    /// <summary>
    /// Door stone that moves the local player between the overworld entrance and the arena; m_leave
    /// picks the direction, and Sealed blocks use while the linked fight keeps the gate shut.
    /// </summary>
    public class GateDoor : MonoBehaviour, Interactable, Hoverable
    {
        public bool m_leave;      // true: exit stone back out to the overworld
        private ZNetView m_nv;

        /// <summary>
        /// Looked up in parents, so the door can sit on a child object of the networked gate.
        /// </summary>
        private void Awake() => m_nv = GetComponentInParent<ZNetView>();
        public string GetHoverName() => "Barrow";
        public string GetHoverText()
        {
            if (Sealed()) return "<color=#7fb2ff>The souls bar the way</color>";
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " +
                (m_leave ? "Leave the barrow" : "Enter the barrow"));
        }

        // Local move with the loading screen shown over it.
        internal static void Move(Player p, Vector3 pos, Quaternion rot)
        {
            // The loading screen covers the instant jump.
            if (Hud.instance != null && Hud.instance.m_loadingScreen != null)
            {
                Hud.instance.m_loadingScreen.gameObject.SetActive(true);
                Hud.instance.m_loadingScreen.alpha = 1f;
            }
            p.transform.SetPositionAndRotation(pos, rot);
            if (p.m_body != null)
            {
                // The rigidbody is set too, and its velocity cleared, so physics neither drags the
                // player back nor keeps old momentum.
                p.m_body.position = pos;
                p.m_body.rotation = rot;
                p.m_body.linearVelocity = Vector3.zero;
            }
            // Resets the air-altitude mark to the new height so the jump isn't measured as a fall
            // from the old height.
            p.m_maxAirAltitude = pos.y;
            p.SetLookDir(rot * Vector3.forward, 0f);
            if (EnvMan.instance != null) EnvMan.instance.ForceInstantEnvironmentSwitch();
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap by the local player on a valid networked door is handled; held presses
            // are ignored.
            if (hold || user != Player.m_localPlayer || m_nv == null || !m_nv.IsValid()) return false;
            if (Sealed())
            {
                user.Message(MessageHud.MessageType.Center, "The souls bar the way");
                return false;
            }
            var here = m_nv.GetZDO();
            var linkZdo = ZDOMan.instance.GetZDO(here.GetZDOID("einherjar_link"));
            Vector3 pos;
            Quaternion rot;
            if (m_leave)
            {
                // Exit target is the linked entrance position plus the EntranceExit offset turned
                // by its rotation; with no link it falls back to this door's position 5000 units
                // lower, with its own rotation.
                var origin = linkZdo != null ? linkZdo.GetPosition()
                                          : here.GetPosition() - Vector3.up * Einherjar.Core.BossGates.ArenaLift;
                var orot = linkZdo != null ? linkZdo.GetRotation() : here.GetRotation();
                pos = origin + orot * GatePrefabs.EntranceExit;
                rot = Quaternion.LookRotation(orot * GatePrefabs.ExitDir);
                // Step outward along the exit direction until the spot is free.
                Vector3 outward = orot * GatePrefabs.ExitDir;
                var solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                // Each try snaps to ground height plus 0.1, then tests a capsule 0.6 to 1.6 m up
                // with radius 0.45 and moves 2 m outward if blocked. Tries run at 0, 2, …, 14 m;
                // if all eight are blocked, the player lands 16 m out, at the last snapped height.
                for (int i = 0; i < 8; i++)
                {
                    if (ZoneSystem.instance.GetSolidHeight(pos, out float h, 1000)) pos.y = h + 0.1f;
                    bool blocked = Physics.CheckCapsule(pos + Vector3.up * 0.6f,
                                                        pos + Vector3.up * 1.6f, 0.45f, solid);
                    if (!blocked) break;
                    pos += outward * 2f;
                }
            }
            else
            {
                // Entering needs the linked arena ZDO; until it is known the door refuses.
                if (linkZdo == null)
                {
                    user.Message(MessageHud.MessageType.Center, "The barrow is still settling...");
                    return false;
                }
                // Arrival is at the arena player spawn, facing the boss spawn horizontally.
                pos = GatePrefabs.WorldPoint(linkZdo, GatePrefabs.ArenaPlayerSpawn);
                var d = GatePrefabs.WorldPoint(linkZdo, GatePrefabs.ArenaBossSpawn) - pos;
                d.y = 0;
                rot = Quaternion.LookRotation(d.normalized);
            }
            // The local player is moved directly through Move rather than TeleportTo.
            if (user is Player pl && pl == Player.m_localPlayer)
            {
                Move(pl, pos, rot);
                return true;
            }
            return user.TeleportTo(pos, rot, false);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// The exit door reads its own fight state and the entrance reads its linked arena's. An
        /// invalid view or an unloaded link counts as open.
        /// </summary>
        private bool Sealed()
        {
            if (m_nv == null || !m_nv.IsValid()) return false;
            var mine = m_nv.GetZDO();
            var other = m_leave ? mine : ZDOMan.instance.GetZDO(mine.GetZDOID("einherjar_link"));
            return other != null && !GatePrefabs.Fight(other).GateOpen;
        }
    }
}
