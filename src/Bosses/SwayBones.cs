/*
 * Makes bones whose names start with "sway." swing behind the animated pose. Start builds one
 * segment per bone with a tip point and a length, and Reset puts each tip at its rest position.
 * Each LateUpdate runs after animation has posed the bones: every tip moves by verlet integration
 * with gravity, is pulled back toward its rest point and limited to MaxAngle, and then its bone
 * turns to face it. Segments run in name order, so a parent whose name sorts first is turned
 * before its child reads its position.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Einherjar.Bosses;

/// Cheap verlet sway. Bones named "sway.*" are driven, in name order.
/// A segment's tip is its child sway bone or, on the last one, the bone's
/// direction from its parent carried on by the same length. Each frame it
/// swings from where the animation put it.
public class SwayBones : MonoBehaviour
{
    sealed class Seg
    {
        public Transform Bone;
        public Quaternion RestLocal;
        /// <summary>
        /// The local rotation this component last gave the bone; a bone that still holds it was
        /// not posed by the animation this frame.
        /// </summary>
        public Quaternion Swayed;
        public Vector3 TipLocal; // child bone, or carried on from the parent on a last one
        public float Length;
        /// <summary>
        /// Current and previous tip positions in world space; their difference is the carried
        /// velocity.
        /// </summary>
        public Vector3 Cur, Prev;
    }

    /// <summary>
    /// Fraction of the gap to the rest tip that is closed per 60 Hz frame.
    /// </summary>
    public float Stiffness = 0.10f;
    /// <summary>
    /// Fraction of carried velocity lost per 60 Hz frame.
    /// </summary>
    public float Damping = 0.12f;
    public float Gravity = 4f;
    public float MaxAngle = 55f;

    readonly List<Seg> m_segs = new List<Seg>();

    void Start()
    {
        m_renderer = GetComponentInChildren<SkinnedMeshRenderer>();
        var chains = GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("sway."))
            .OrderBy(t => t.name).ToList();
        foreach (Transform bone in chains)
        {
            // Only a sway bone directly below counts as the child; other children are ignored.
            Transform child = chains.FirstOrDefault(c => c.parent == bone);
            Vector3 tip = child != null ? child.position
                : bone.position + (bone.position - bone.parent.position).normalized * Vector3.Distance(bone.position, bone.parent.position);
            // A sway bone with neither a sway child nor a sway parent gets no segment.
            if (child == null && !bone.parent.name.StartsWith("sway.")) continue;
            m_segs.Add(new Seg
            {
                Bone = bone,
                RestLocal = bone.localRotation,
                TipLocal = bone.InverseTransformPoint(tip),
                Length = Vector3.Distance(bone.position, tip),
            });
        }
        Reset();
    }

    Vector3 m_lastRoot;
    bool m_ready;

    void Reset()
    {
        foreach (Seg s in m_segs) { s.Bone.localRotation = s.Swayed = s.RestLocal; s.Cur = s.Prev = s.Bone.TransformPoint(s.TipLocal); }
        m_lastRoot = transform.position;
        m_ready = m_segs.Count > 0;
    }

    Renderer m_renderer;

    void LateUpdate()
    {
        if (!m_ready) return;
        // Capping dt at 0.05 stops a long frame from flinging the tips far.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        if (dt <= 0f) return;
        // Re-seed while the renderer is unseen, or after the root jumped
        // more than 3m between frames.
        if ((m_renderer != null && !m_renderer.isVisible) || (transform.position - m_lastRoot).sqrMagnitude > 9f)
        { Reset(); return; }
        m_lastRoot = transform.position;
        // Converts per-60 Hz rates to dt: at dt 1/30, a Stiffness of 0.1 gives k = 1 - 0.9² =
        // 0.19.
        float k = 1f - Mathf.Pow(1f - Stiffness, dt * 60f);
        float d = Mathf.Pow(1f - Damping, dt * 60f);
        foreach (Seg s in m_segs)
        {
            // Dangles from the animated pose; a bone the animation leaves alone dangles from its rest.
            if (s.Bone.localRotation == s.Swayed) s.Bone.localRotation = s.RestLocal;
            Vector3 pos = s.Bone.position;
            Vector3 restTip = s.Bone.TransformPoint(s.TipLocal);
            Vector3 p = s.Cur + (s.Cur - s.Prev) * d + Vector3.down * (Gravity * dt * dt);
            p += (restTip - p) * k;
            Vector3 rest = restTip - pos, now = p - pos;
            float ang = Vector3.Angle(rest, now);
            // Slerping by MaxAngle/ang lands exactly MaxAngle from rest, e.g. 55/110 goes halfway.
            if (ang > MaxAngle) now = Vector3.Slerp(rest.normalized, now.normalized, MaxAngle / ang) * now.magnitude;
            // Keeps the tip at the segment's length from the bone.
            p = pos + now.normalized * s.Length;
            s.Prev = s.Cur; s.Cur = p;
            s.Bone.rotation = Quaternion.FromToRotation(rest, p - pos) * s.Bone.rotation;
            s.Swayed = s.Bone.localRotation;
        }
    }
}
