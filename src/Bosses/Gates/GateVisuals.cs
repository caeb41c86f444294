/*
 * Runs the boss gate's fog look and the grave-stone altar, both driven by state kept in the
 * world's ZDOs. On Awake the gate finds its fog renderer and records the fog's starting colours.
 * The first time an entrance loads on its owning client, it settles onto the ground, clears nearby
 * growth, and sets a flag so this never runs again. Every frame the fog texture scrolls, and twice
 * a second the gate reads the fight record to switch between the open and the sealed look. The
 * altar reads the same kind of fight record to choose its hover text, and sends a summon request
 * when the player can pay.
 */
using Einherjar.Core;
using UnityEngine;

namespace Einherjar.Bosses.Gates
{
    /// <summary>
    /// A gate's fog animation and sealed look. An entrance is settled onto the
    /// ground once, and the plants and rocks around it are cleared.
    /// </summary>
    public class GateVisuals : MonoBehaviour
    {
        private ZNetView m_nv;
        /// <summary>
        /// Renderer.material hands back this renderer's own material instance, so colour and offset
        /// changes touch only this gate's fog.
        /// </summary>
        private Material m_fog;
        /// <summary>
        /// Both base colours are kept so the sealed look is always built from them and never stacks
        /// on an earlier change.
        /// </summary>
        private Color m_baseEmission;
        private Color m_baseColor;
        /// <summary>
        /// The last look that was applied; colours are only rewritten when the polled state differs
        /// from this.
        /// </summary>
        private bool m_sealed;
        /// <summary>
        /// Time.time at which Update next reads the fight state.
        /// </summary>
        private float m_next;

        private void Awake()
        {
            GatePrefabs.EnsureEnv();
            m_nv = GetComponent<ZNetView>();
            // Tries the usual child path first, then falls back to a search by name.
            Renderer fog = transform.Find("Visual/FogGate")?.GetComponent<Renderer>() ?? FindFog();
            if (fog != null)
            {
                m_fog = fog.material;
                m_baseEmission = m_fog.GetColor("_EmissionColor");
                m_baseColor = m_fog.GetColor("_Color");
            }
        }

        // The fog's own material copy goes with the gate.
        private void OnDestroy()
        {
            if (m_fog != null) Destroy(m_fog);
        }

        private Renderer FindFog()
        {
            // Passing true also searches inactive children; the first renderer named FogGate is
            // used.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (r.name == "FogGate") return r;
            return null;
        }

        private void Start()
        {
            if (m_nv == null || !m_nv.IsValid()) return;
            // Only entrance gates are settled, only by the ZDO owner so a single client moves it,
            // and only while the persisted flag is unset.
            if (m_nv.GetZDO().GetPrefab() == GatePrefabs.EntranceHash && m_nv.IsOwner() && !m_nv.GetZDO().GetBool("einherjar_cleared", false))
            {
                SettleOnGround();
                ClearVegetation();
                // The flag is set after both steps, so later loads and other clients skip this
                // block.
                m_nv.GetZDO().Set("einherjar_cleared", true);
            }
        }

        /// <summary>
        /// Probes the ground at the gate and four points around it, and moves the
        /// gate to 0.3 below the lowest ground found.
        /// </summary>
        private void SettleOnGround()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return;
            Vector3 pos = transform.position;
            // MaxValue marks that no probe has found ground yet.
            float ground = float.MaxValue;
            // The offsets are rotated by the gate's rotation, so the four side probes sit 5 units
            // out along the gate's own axes.
            foreach (Vector3 offset in new[] { Vector3.zero, new(5, 0, 0), new(-5, 0, 0), new(0, 0, 5), new(0, 0, -5) })
            {
                // The lowest height wins, so no side of the entrance is left floating above a dip.
                if (zones.GetGroundHeight(pos + transform.rotation * offset, out float h)) ground = Mathf.Min(ground, h);
            }
            // Example: lowest ground 10.0 gives a target of 9.7; a gate at y 9.72 is within 0.05
            // of it and stays where it is.
            if (ground == float.MaxValue || Mathf.Abs(ground - 0.3f - pos.y) < 0.05f) return; // no ground found or already settled
            pos.y = ground - 0.3f;
            transform.position = pos;
            // The new position is also written to the ZDO, so other clients and later loads see
            // the settled spot.
            m_nv.GetZDO().SetPosition(pos);
            Plugin.Log.LogInfo($"Boss gates: entrance settled onto the ground at {pos}.");
        }

        private void ClearVegetation()
        {
            int n = 0;
            foreach (Collider c in Physics.OverlapSphere(transform.position, 11f))
            {
                ZNetView nv = c.GetComponentInParent<ZNetView>();
                // Skips the gate itself, invalid views, and anything with a non-zero creator, so
                // only naturally spawned objects can be removed.
                if (nv == null || nv == m_nv || !nv.IsValid() || nv.GetZDO().GetLong(ZDOVars.s_creator, 0) != 0) continue;
                GameObject go = nv.gameObject;
                if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null || go.GetComponent<MineRock>() != null
                    || go.GetComponent<MineRock5>() != null || go.GetComponent<Destructible>() != null || go.GetComponent<Pickable>() != null)
                {
                    // Ownership is claimed first, so this client owns each object before it
                    // destroys it.
                    nv.ClaimOwnership();
                    nv.Destroy();
                    n++;
                }
            }
            if (n > 0) Plugin.Log.LogInfo($"Boss gates: cleared {n} plants/rocks at an entrance.");
        }

        private void Update()
        {
            if (m_fog == null) return;
            float now = Time.time;
            // The scroll runs every frame, including between polls, and the fog flows downward
            // faster while sealed (0.25 against 0.06 per second).
            m_fog.mainTextureOffset = new Vector2(now * 0.03f, -now * (m_sealed ? 0.25f : 0.06f));
            // The fight state is read at most every 0.5 seconds.
            if (now < m_next) return;
            m_next = now + 0.5f;
            bool isSealed = Sealed();
            if (isSealed == m_sealed) return;
            m_sealed = isSealed;
            // While sealed, the glow is the base emission times 3.2; when open, it returns to the
            // base.
            m_fog.SetColor("_EmissionColor", m_sealed ? m_baseEmission * 3.2f : m_baseEmission);
            Color c = m_baseColor;
            // The fog gets more opaque while sealed: a base alpha of 0.5 becomes 0.85, and 0.7 is
            // capped at 1.0.
            if (m_sealed) c.a = Mathf.Min(1f, c.a + 0.35f);
            m_fog.SetColor("_Color", c);
        }

        private bool Sealed()
        {
            if (m_nv == null || !m_nv.IsValid()) return false;
            ZDO zdo = m_nv.GetZDO();
            // An arena gate reads its own ZDO; any other gate follows its einherjar_link id to the
            // arena's ZDO.
            ZDO root = zdo.GetPrefab() == GatePrefabs.ArenaHash ? zdo : ZDOMan.instance.GetZDO(zdo.GetZDOID("einherjar_link"));
            // If the linked ZDO can't be found, the gate shows as open.
            return root != null && !GatePrefabs.Fight(root).GateOpen;
        }
    }

    /// <summary>The grave-stone: offering Echoes on it requests the boss summon.</summary>
    public class GraveAltar : MonoBehaviour, Interactable, Hoverable
    {
        private ZNetView m_nv;

        private void Awake()
        {
            // Looked up on the parent, so the altar's collider can sit on a child of the networked
            // object.
            m_nv = GetComponentInParent<ZNetView>();
        }

        public string GetHoverName() => "Grave-stone";

        public string GetHoverText()
        {
            FightState state = State();
            if (state == FightState.Won) return "The grave is empty";
            if (state == FightState.Fighting) return "<color=#7fb2ff>Its guardian is awake</color>";
            // $KEY_Use is localized to the bound use key, and the cost is shown with thousands
            // separators.
            return Localization.instance.Localize($"[<color=yellow><b>$KEY_Use</b></color>] Offer {GatePrefabs.SummonCost.Value:N0} Echoes");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Ignores held use, other characters, and an altar with no valid ZDO.
            if (hold || user != Player.m_localPlayer || m_nv == null || !m_nv.IsValid()) return false;
            // Offering is only accepted while no fight is running and none has been won.
            if (State() != FightState.Idle) return false;
            if (!Wallet.Ready) return false;
            long cost = GatePrefabs.SummonCost.Value;
            long have = Wallet.State.Echoes;
            if (have < cost)
            {
                // Example: a cost of 500 with 320 Echoes shows "You need 180 more Echoes".
                user.Message(MessageHud.MessageType.Center, $"You need {cost - have:N0} more Echoes");
                return false;
            }
            // No Echoes are taken here; the altar only sends a request with its own ZDO id.
            GateClient.RequestSummon(m_nv.GetZDO().m_uid);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public float GetHoverOffset() => 0f;

        private FightState State()
        {
            // An altar with no valid ZDO reports Idle, so its hover text still shows the offer.
            if (m_nv == null || !m_nv.IsValid()) return FightState.Idle;
            return GatePrefabs.Fight(m_nv.GetZDO()).State;
        }
    }
}
