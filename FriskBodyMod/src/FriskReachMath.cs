/*
 * Pure vector geometry for reach corrections. TwoBone places an elbow and wrist so a chain of two
 * fixed bone lengths points at a target, and SharedAnchor finds the point nearest a desired
 * position that lies within a distance band around each of two centres. Limits supplies the
 * shortest and longest reachable span for two lengths, Perpendicular picks a bend direction when
 * the given one degenerates, and Inside with Consider test candidate points and keep the one
 * closest to the desired position.
 */
using UnityEngine;

namespace FriskBodyMod;

/// <summary>Deterministic planar two-bone correction and coupled-anchor projection.</summary>
internal static class FriskReachMath
{
    private const float Epsilon = 1e-6f;

    /// <summary>
    /// Normalises, returning the fallback instead of dividing by a near-zero length.
    /// </summary>
    private static Vector3 Direction(Vector3 value, Vector3 fallback)
    {
        var length = value.magnitude;
        return length > Epsilon ? value / length : fallback;
    }

    internal static Vector3 Perpendicular(Vector3 axis, Vector3 preferred)
    {
        var result = Vector3.ProjectOnPlane(preferred, axis);
        // If preferred is parallel to axis, a world axis is projected instead: right, or up when
        // the axis lies mostly along x.
        if (result.sqrMagnitude < 1e-10f) result = Vector3.ProjectOnPlane(Mathf.Abs(axis.x) < .7f ? Vector3.right : Vector3.up, axis);
        return Direction(result, Vector3.right);
    }

    internal static void Limits(float upper, float lower, out float min, out float max)
    {
        // Shrinks the span by a tiny margin so the solved chain never fully folds or fully
        // straightens. Example: upper .3, lower .25 gives thickness .0001, min .0501, max .5499.
        var thickness = Mathf.Min(.0001f, Mathf.Min(upper, lower) * .01f);
        min = Mathf.Abs(upper - lower) + thickness;
        max = upper + lower - thickness;
    }

    internal static bool TwoBone(Vector3 shoulder, Vector3 elbow, Vector3 wrist, Vector3 target, Vector3 pole,
        out Vector3 solvedElbow, out Vector3 solvedWrist)
    {
        solvedElbow = elbow; solvedWrist = wrist;
        var upper = (elbow - shoulder).magnitude; var lower = (wrist - elbow).magnitude;
        if (upper < Epsilon || lower < Epsilon) return false;
        var shoulderToTarget = target - shoulder;
        // The aim axis falls back to the current wrist direction, then straight down, when the
        // target sits on the shoulder.
        var axis = Direction(shoulderToTarget, Direction(wrist - shoulder, Vector3.down));
        Limits(upper, lower, out var min, out var max);
        var reach = Mathf.Clamp(shoulderToTarget.magnitude, min, max);
        // Law-of-cosines split: along is the elbow's distance along the axis, across its offset
        // from it. Example: upper .3, lower .25, reach .4 gives along .234 and across about .187.
        var along = (upper * upper - lower * lower + reach * reach) / (2 * reach);
        var across = Mathf.Sqrt(Mathf.Max(0, upper * upper - along * along));
        // Keeps the elbow's existing bend plane; only when the elbow lies on the axis does the
        // pole decide it.
        var plane = Vector3.ProjectOnPlane(elbow - shoulder, axis);
        if (plane.sqrMagnitude < 1e-10f) plane = Perpendicular(axis, pole);
        solvedElbow = shoulder + axis * along + plane.normalized * across;
        // The wrist lands at the clamped reach, so an out-of-range target leaves it short of or
        // past the target on the same line.
        solvedWrist = shoulder + axis * reach;
        return true;
    }

    /// <summary>
    /// Returns false on invalid bands or bands that cannot overlap; otherwise result is desired
    /// itself when it already fits both bands, or else the nearest fitting candidate among radial
    /// projections onto each band's boundary spheres and the circles where those spheres meet, with
    /// false if none fits.
    /// </summary>
    internal static bool SharedAnchor(Vector3 desired, Vector3 a, float amin, float amax, Vector3 b, float bmin, float bmax, out Vector3 result)
    {
        result = desired;
        if (amin < 0 || bmin < 0 || amax < amin || bmax < bmin) return false;
        if (Inside(desired, a, amin, amax) && Inside(desired, b, bmin, bmax)) return true;
        var delta = b - a; var distance = delta.magnitude;
        // Coincident centres: the two bands intersect into one range, and desired is pushed
        // radially into it.
        if (distance < Epsilon)
        {
            var min = Mathf.Max(amin, bmin); var max = Mathf.Min(amax, bmax);
            if (min > max) return false;
            var direction = Direction(desired - a, Vector3.down);
            result = a + direction * Mathf.Clamp((desired - a).magnitude, min, max); return true;
        }
        // Rejects centres too far apart for the outer spheres to meet, or one band lying wholly
        // inside the other's inner radius.
        if (distance > amax + bmax + Epsilon || distance + amax < bmin - Epsilon || distance + bmax < amin - Epsilon) return false;
        var axis = delta / distance; var best = float.PositiveInfinity;
        for (var side = 0; side < 2; ++side)
        {
            var limit = side == 0 ? amin : amax;
            var direction = Direction(desired - a, axis); Consider(a + direction * limit, desired, a, amin, amax, b, bmin, bmax, ref best, ref result);
            var other = side == 0 ? bmin : bmax;
            direction = Direction(desired - b, -axis); Consider(b + direction * other, desired, a, amin, amax, b, bmin, bmax, ref best, ref result);
            for (var opposite = 0; opposite < 2; ++opposite)
            {
                other = opposite == 0 ? bmin : bmax;
                // Skips shell pairs whose spheres do not intersect; otherwise along and across
                // locate their circle, and the point on it facing desired is tried.
                if (distance > limit + other + Epsilon || distance < Mathf.Abs(limit - other) - Epsilon) continue;
                var along = (limit * limit - other * other + distance * distance) / (2 * distance);
                var across = Mathf.Sqrt(Mathf.Max(0, limit * limit - along * along));
                var start = a + axis * along;
                var lateral = Perpendicular(axis, desired - start);
                Consider(start + lateral * across, desired, a, amin, amax, b, bmin, bmax, ref best, ref result);
            }
        }
        return !float.IsPositiveInfinity(best);
    }

    private static bool Inside(Vector3 p, Vector3 centre, float min, float max)
    {
        var length = (p - centre).magnitude;
        // The 2e-6 tolerance lets points placed exactly on a boundary sphere still count after
        // float rounding.
        return length >= min - 2e-6f && length <= max + 2e-6f;
    }

    private static void Consider(Vector3 candidate, Vector3 desired, Vector3 a, float amin, float amax, Vector3 b, float bmin, float bmax,
        ref float best, ref Vector3 result)
    {
        if (!Inside(candidate, a, amin, amax) || !Inside(candidate, b, bmin, bmax)) return;
        var error = (candidate - desired).sqrMagnitude;
        if (error < best) { best = error; result = candidate; }
    }
}
