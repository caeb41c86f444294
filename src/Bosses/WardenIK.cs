/*
 * Static geometry helpers with no state of their own. Solve reposes a thigh, shin and foot chain
 * in world space so the foot reaches a target point. LookDelta computes a clamped world-space
 * rotation that turns a head toward a point. Both read only the transforms and points passed in;
 * the callers pick the targets and blend the results.
 */
using UnityEngine;

namespace Einherjar.Bosses;

/// <summary>
/// Pure-math bones for the Barrow Warden: a two-bone leg solver for the feet and a head tracker
/// clamped to what the neck can show. The targets - terrain heights and the player's eye - are
/// resolved in WardenMotion.
/// </summary>
public static class WardenIK
{
    /// <summary>
    /// Two-bone solve: bend the knee so the hip-to-foot distance matches the (clamped) target
    /// distance, then swing the thigh so the foot points at the target. The foot keeps its
    /// world rotation.
    /// </summary>
    public static void Solve(Transform thigh, Transform shin, Transform foot, Vector3 target)
    {
        Quaternion sole = foot.rotation; // the feet keep their animated orientation

        Vector3 hip = thigh.position, knee = shin.position, ankle = foot.position;
        float len1 = (knee - hip).magnitude, len2 = (ankle - knee).magnitude;
        // Clamped just short of full reach so the cosine below stays off the straight-leg limit,
        // and kept above 0.05 m.
        float d = Mathf.Clamp((target - hip).magnitude, 0.05f, len1 + len2 - 0.01f);

        // Bend axis from the current pose; a straight leg falls back to the parent's right axis.
        Vector3 axis = Vector3.Cross(knee - hip, ankle - knee);
        if (axis.sqrMagnitude < 1e-8f)
        {
            axis = thigh.parent != null ? thigh.parent.right : Vector3.right;
        }

        axis.Normalize();
        float current = Vector3.Angle(hip - knee, ankle - knee); // interior angle at the knee
        // Law of cosines for the knee angle. For example, a thigh and shin of 1 m each with d =
        // 1.5 m give cos = -0.125, about 97 degrees.
        float desired = Mathf.Acos(Mathf.Clamp((len1 * len1 + len2 * len2 - d * d) / (2f * len1 * len2), -1f, 1f)) * Mathf.Rad2Deg;
        Quaternion shin0 = shin.rotation;

        // Which rotation direction reaches the wanted length depends on the rig, so both are
        // measured and the closer one is kept.
        shin.rotation = Quaternion.AngleAxis(current - desired, axis) * shin0;
        float errNow = Mathf.Abs((foot.position - hip).magnitude - d);
        shin.rotation = Quaternion.AngleAxis(desired - current, axis) * shin0;
        float errFlip = Mathf.Abs((foot.position - hip).magnitude - d);
        if (errNow < errFlip)
        {
            shin.rotation = Quaternion.AngleAxis(current - desired, axis) * shin0;
        }

        // The knee bend has already fixed the reach; this swings the whole leg about the hip so
        // the foot lies on the hip-to-target line.
        thigh.rotation = Quaternion.FromToRotation(foot.position - hip, target - hip) * thigh.rotation;

        foot.rotation = sole;
    }

    /// <summary>
    /// Head turn toward the target: yaw clamped to 60 degrees either side, pitch to -20..30.
    /// Returns false past 120 degrees off forward (the caller eases back to nothing).
    /// </summary>
    public static bool LookDelta(Transform body, Vector3 head, Vector3 target, out Quaternion delta)
    {
        Vector3 to = target - head;
        Vector3 flat = new Vector3(to.x, 0f, to.z);
        Vector3 fwd = body.forward;
        fwd.y = 0f;
        float yaw = Vector3.SignedAngle(fwd, flat, Vector3.up);
        // Example: a target 1 m above the head and 2 m away gives -26.6 degrees, which is clamped
        // to -20.
        float pitch = Mathf.Atan2(-to.y, flat.magnitude) * Mathf.Rad2Deg; // up is negative x rotation
        delta = Quaternion.AngleAxis(Mathf.Clamp(yaw, -60f, 60f), Vector3.up) *
                Quaternion.AngleAxis(Mathf.Clamp(pitch, -20f, 30f), body.right);
        // Even when this returns false, delta still holds the clamped turn.
        return Mathf.Abs(yaw) <= 120f;
    }
}
