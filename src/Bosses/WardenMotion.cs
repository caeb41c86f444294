/*
 * Adds presentation on top of the animator's pose each LateUpdate, driven by two ZDO keys that
 * SetState writes on the owner. One key is the ZDOID of a player to look at; the other says
 * whether ground fitting is allowed. Awake finds the bones by name. LateUpdate refreshes the look
 * target from the ZDO, then runs Ground, Look and Trail in that order. Ground and Look blend in
 * and out through smoothed weights and are applied afresh each frame over the pose. Trail switches
 * an ember TrailRenderer on the maul head by the head's measured speed.
 */
using System.Linq;
using UnityEngine;

namespace Einherjar.Bosses;

/// <summary>
/// Client-side body language (every peer, driven by ZDO): head follows the tracked player, the feet
/// are planted on whatever ground is actually under them, the maul trails embers while it swings.
/// All of it is presentation - LateUpdate onto the bones the animator settled.
/// </summary>
public class WardenMotion : MonoBehaviour
{
    internal const string KLook = "einherjar_wlook";
    internal const string KGround = "einherjar_wground";

    /// <summary>
    /// Read in Start to choose the trail colour, so it has to be set before Start runs.
    /// </summary>
    public bool m_risen;
    private ZNetView m_nv = null!;
    private Transform? m_head;
    private Transform? m_pelvis;
    private Leg[] m_legs = System.Array.Empty<Leg>();
    private Transform? m_maul;
    private TrailRenderer? m_trail;
    private Vector3 m_maulLast;
    private float m_lookW;
    private float m_groundW;
    private float m_pelvisDrop;
    private float m_scanAt;
    private Player? m_lookAt;
    private int m_mask;

    private void Awake()
    {
        m_nv = GetComponent<ZNetView>();
        Transform[] bones = GetComponentsInChildren<Transform>(true);
        m_head = bones.FirstOrDefault(t => t.name == "head");
        m_pelvis = bones.FirstOrDefault(t => t.name == "pelvis");
        m_maul = bones.FirstOrDefault(t => t.name == "MaulHead");
        // A leg is kept only if all three of its bones exist. A rig without them leaves m_legs
        // empty, and Ground then does nothing.
        m_legs = new[] { "L", "R" }.Select(s => new Leg
        {
            Thigh = bones.FirstOrDefault(t => t.name == "knee." + s),
            Shin = bones.FirstOrDefault(t => t.name == "ankle." + s),
            Foot = bones.FirstOrDefault(t => t.name == "toe." + s)
        }).Where(l => l.Thigh != null && l.Shin != null && l.Foot != null).ToArray();
        // The layers the foot raycasts may hit; triggers are excluded at the cast itself.
        m_mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
    }

    private void Start()
    {
        // If the maul already carries a MaulTrail child, none is added, m_trail stays null and
        // Trail does nothing.
        if (m_maul != null && m_maul.Find("MaulTrail") == null)
        {
            m_trail = AddTrail(m_maul, m_risen);
        }
    }

    // Owner publishes; every client reads the ZDO in LateUpdate. Change-gated: the ZDO is only
    // written when a value actually changes.
    internal static void SetState(ZNetView nv, Player? look, bool ground)
    {
        ZDO? zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        if (zdo == null)
        {
            return;
        }

        ZDOID id = look != null ? look.GetZDOID() : ZDOID.None;
        if (zdo.GetZDOID(KLook) != id)
        {
            zdo.Set(KLook, id);
        }

        // Both the read and the check use true as the default, so a missing key counts as allowed
        // and a first true is never written.
        if (zdo.GetBool(KGround, true) != ground)
        {
            zdo.Set(KGround, ground);
        }
    }

    private void LateUpdate()
    {
        if (m_nv == null || !m_nv.IsValid())
        {
            return;
        }

        ZDO zdo = m_nv.GetZDO();
        float dt = Time.deltaTime;

        if (Time.time > m_scanAt)
        {
            m_scanAt = Time.time + 0.25f; // look the target up four times a second, not every frame
            ZDOID id = zdo.GetZDOID(KLook);
            // The player is found by matching ZDOIDs among loaded players. An id with no match
            // gives null, and the head eases back.
            m_lookAt = id.IsNone() ? null : Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetZDOID() == id);
        }

        // Ground runs before Look, so the pelvis shift is already in place when Look reads the
        // head position.
        Ground(dt, zdo.GetBool(KGround, true));
        Look(dt);
        Trail(dt);
    }

    // Smoothed head turn, applied on top of the animated head rotation.
    private Quaternion m_look = Quaternion.identity;

    private void Look(float dt)
    {
        if (m_head == null)
        {
            return;
        }

        Quaternion want = Quaternion.identity;
        bool on = m_lookAt != null && !m_lookAt.IsDead();
        if (on)
        {
            on = WardenIK.LookDelta(transform, m_head.position, m_lookAt!.GetEyePoint(), out want);
        }

        // The weight reaches its 0.8 cap in 0.4 s and drains at the same rate, so a lost target
        // fades out instead of snapping.
        m_lookW = Mathf.MoveTowards(m_lookW, on ? 0.8f : 0f, dt * 2f);
        // Frame-rate independent smoothing: at 60 fps the head covers about 9.5 % of the remaining
        // turn each frame. With no target, want is identity, so m_look settles back as well.
        m_look = Quaternion.Slerp(m_look, want, 1f - Mathf.Exp(-dt * 6f));
        if (m_lookW > 0.001f)
        {
            m_head.rotation = Quaternion.Slerp(Quaternion.identity, m_look, m_lookW) * m_head.rotation;
        }
    }

    /// <summary>
    /// Plant the feet on whatever ground is actually under them (a slope, a stair step): each foot
    /// is raised or lowered by the ground height under it, within 0.6 m.
    /// </summary>
    private void Ground(float dt, bool allowed)
    {
        if (m_legs.Length == 0 || m_pelvis == null)
        {
            return;
        }

        m_groundW = Mathf.MoveTowards(m_groundW, allowed ? 1f : 0f, dt * 3f);
        float origin = transform.position.y;
        float minDrop = 0f;
        foreach (Leg l in m_legs)
        {
            float drop = 0f;
            Vector3 p = l.Foot.position;
            // The ray starts 1.5 m above the root and runs 3.5 m, so it finds ground from 1.5 m
            // above to 2 m below the root. A miss leaves drop at 0.
            if (Physics.Raycast(new Vector3(p.x, origin + 1.5f, p.z), Vector3.down, out RaycastHit hit,
                    3.5f, m_mask, QueryTriggerInteraction.Ignore))
            {
                drop = Mathf.Clamp(hit.point.y - origin, -0.6f, 0.6f);
            }

            if (Mathf.Abs(drop) < 0.06f)
            {
                drop = 0f; // flat ground stays the animation, micro-noise is what vibrates
            }

            // The ground weight scales the goal, so when grounding is switched off every offset
            // eases back to 0.
            l.Offset = Mathf.Lerp(l.Offset, drop * m_groundW, 1f - Mathf.Exp(-dt * 7f));
            // minDrop starts at 0, so only feet below the root lower the hips; the pelvis is never
            // raised.
            minDrop = Mathf.Min(minDrop, l.Offset);
        }

        // Sink the hips with the lowest foot, so the legs can reach ground below the body.
        m_pelvisDrop = Mathf.Lerp(m_pelvisDrop, minDrop, 1f - Mathf.Exp(-dt * 4f));
        // With grounding off and the hips settled, the animated pose is left untouched.
        if (m_groundW <= 0.001f && Mathf.Abs(m_pelvisDrop) < 0.002f)
        {
            return;
        }

        // Targets are taken from the animated foot positions before the pelvis moves. Example:
        // ground 0.3 m below the left foot and 0.1 m above the right gives offsets of -0.3 and 0.1
        // and a pelvis drop of -0.3. The left offset equals the drop, so that leg is not
        // re-solved, while the right is solved to its animated spot plus 0.1 m.
        Vector3[] targets = m_legs.Select(l => l.Foot.position + Vector3.up * l.Offset).ToArray();
        m_pelvis.position += Vector3.up * m_pelvisDrop;

        // Only legs whose offset differs from the hip drop are re-solved.
        for (int i = 0; i < m_legs.Length; i++)
        {
            if (Mathf.Abs(m_legs[i].Offset - m_pelvisDrop) > 0.005f)
            {
                Solve(m_legs[i], targets[i]);
            }
        }
    }

    private sealed class Leg
    {
        public Transform Thigh = null!;
        public Transform Shin = null!;
        public Transform Foot = null!;
        /// <summary>
        /// The smoothed vertical offset toward the ground under this foot, in metres, between -0.6
        /// and 0.6.
        /// </summary>
        public float Offset;
    }

    private static void Solve(Leg l, Vector3 target)
    {
        WardenIK.Solve(l.Thigh, l.Shin, l.Foot, target);
    }

    /// <summary>Ember trail on the maul head, off until the maul swings fast enough.</summary>
    private static TrailRenderer AddTrail(Transform maul, bool risen)
    {
        GameObject go = new GameObject("MaulTrail");
        go.transform.SetParent(maul, false);
        TrailRenderer tr = go.AddComponent<TrailRenderer>();
        // Each trail point lives 0.2 s, and the width tapers from 0.9 at the head to 0 at the
        // tail.
        tr.time = 0.2f;
        tr.minVertexDistance = 0.15f;
        tr.emitting = false;
        tr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.9f), new Keyframe(1f, 0f));
        tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        tr.receiveShadows = false;
        // The risen form gets a different colour and a stronger starting alpha, 0.45 against 0.28.
        Color c = risen ? new Color(0.55f, 1f, 0.45f) : new Color(0.75f, 0.72f, 0.66f);
        tr.colorGradient = new Gradient
        {
            colorKeys = new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
            alphaKeys = new[] { new GradientAlphaKey(risen ? 0.45f : 0.28f, 0f), new GradientAlphaKey(0f, 1f) }
        };
        tr.material = TrailMaterial();

        return tr;
    }

    /// <summary>
    /// Shared trail material, copied from a vanilla arrow prefab's trail; Sprites/Default if none is found.
    /// </summary>
    private static UnityEngine.Material? s_trailMat;

    private static UnityEngine.Material TrailMaterial()
    {
        if (s_trailMat != null)
        {
            return s_trailMat;
        }

        TrailRenderer? rend = ZNetScene.instance == null ? null : ZNetScene.instance.m_prefabs
            .Where(g => g != null && g.name.ToLowerInvariant().Contains("arrow"))
            .SelectMany(g => g.GetComponentsInChildren<TrailRenderer>(true))
            .FirstOrDefault(t => t.sharedMaterial != null);
        // The first material found is copied once and reused by every later trail. That includes a
        // Sprites/Default fallback picked while ZNetScene is absent.
        s_trailMat = rend != null ? new UnityEngine.Material(rend.sharedMaterial) : new UnityEngine.Material(Shader.Find("Sprites/Default"));
        Plugin.Log.LogInfo("Barrow Warden: maul trail material from " + (rend != null ? rend.name : "Sprites/Default"));

        return s_trailMat;
    }

    private void Trail(float dt)
    {
        if (m_trail == null || dt <= 0f)
        {
            return;
        }

        Vector3 pos = m_maul!.position;
        // m_maulLast starts at the origin, so the first reading is usually a large jump. The 80
        // m/s ceiling keeps that jump, and others like it, from emitting.
        float speed = (pos - m_maulLast).magnitude / dt;
        m_maulLast = pos;
        m_trail.emitting = speed > 7f && speed < 80f; // the idle jog must not smear the maul
    }
}
