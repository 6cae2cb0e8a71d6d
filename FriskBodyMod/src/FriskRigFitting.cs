/*
 * Fits one rig onto another. FriskJoint reads a source bone's direction and roll from the source
 * mesh's bind poses and stores them in the bone's local space. It later rebuilds the bone's
 * current frame, either to turn a target bone or to produce a FriskMap. A FriskMap is a move, turn
 * and uniform scale that carries points and whole transforms from the source onto the target.
 * FriskBones supplies the shared lookups: bones by name, bind-time bone matrices, a body basis and
 * ancestry tests.
 */
using System;
using UnityEngine;

namespace FriskBodyMod;

internal struct FriskMap
{
    internal Vector3 From;
    internal Vector3 To;
    internal Quaternion Turn;
    internal float Scale;

    internal Vector3 Point(Vector3 p)
    {
        // Translates From to the origin, scales, turns and moves to To; with From (1,0,0), To
        // zero, no turn and Scale 2, the point (1.5,0,0) maps to (1,0,0).
        return To + Turn * ((p - From) * Scale);
    }

    internal void Apply(Transform source, Transform target)
    {
        target.SetPositionAndRotation(Point(source.position), Turn * source.rotation);
        // localScale is derived so that the target's world scale equals the source's scaled world
        // scale, dividing per axis by the parent's world scale; a target with no parent divides by
        // one.
        Vector3 parent = target.parent == null ? Vector3.one : target.parent.lossyScale;
        Vector3 src = source.lossyScale * Scale;
        target.localScale = new Vector3(
            Div(src.x, parent.x),
            Div(src.y, parent.y),
            Div(src.z, parent.z));
    }

    private static float Div(float a, float b)
    {
        // A near-zero divisor returns the numerator unchanged instead of dividing.
        return Mathf.Abs(b) > 0.0000001f ? a / b : a;
    }
}

internal static class FriskBones
{
    internal static Transform Find(Transform[] bones, params string[] names)
    {
        // Names are tried in the given order, and each one is searched across all bones before the
        // next, so earlier names take priority; matching ignores case, and null is returned when
        // nothing matches.
        if (bones != null)
            foreach (string name in names)
                foreach (Transform bone in bones)
                    if (bone != null && string.Equals(bone.name, name, StringComparison.OrdinalIgnoreCase))
                        return bone;
        return null;
    }

    internal static bool Bind(SkinnedMeshRenderer renderer, Transform bone, out Matrix4x4 matrix)
    {
        matrix = Matrix4x4.identity;
        if (renderer == null || renderer.sharedMesh == null || bone == null) return false;
        int index = Array.IndexOf(renderer.bones, bone);
        Matrix4x4[] binds = renderer.sharedMesh.bindposes;
        if (index < 0 || index >= binds.Length) return false;
        // The inverse of a bind pose is the bone's bind-time transform in mesh space, so callers
        // read its position with MultiplyPoint3x4(Vector3.zero). On any failure the matrix stays
        // identity and false is returned.
        matrix = binds[index].inverse;
        return true;
    }

    /// <summary>
    /// Body axes in the source mesh's space. Right runs from the left to the right upper arm, and
    /// up from the hips to the head, made perpendicular to right. Without those bones, the actor's
    /// directions are used instead.
    /// </summary>
    internal static Quaternion Basis(SkinnedMeshRenderer source, Transform actor)
    {
        // The fallback axes are the actor's directions expressed in the source's local space.
        Vector3 bodyRight = source.transform.InverseTransformDirection(actor.right);
        Vector3 bodyUp = source.transform.InverseTransformDirection(actor.up);
        Matrix4x4 leftBind, rightBind, headBind, pelvisBind;
        Transform leftArm = Find(source.bones, "arm.L_upper", "upperarm.L");
        Transform rightArm = Find(source.bones, "arm.R_upper", "upperarm.R");
        if (Bind(source, leftArm, out leftBind) && Bind(source, rightArm, out rightBind))
            bodyRight = rightBind.MultiplyPoint3x4(Vector3.zero) - leftBind.MultiplyPoint3x4(Vector3.zero);
        Transform head = Find(source.bones, "spine.004", "head");
        Transform pelvis = Find(source.bones, "spine", "hips");
        if (Bind(source, head, out headBind) && Bind(source, pelvis, out pelvisBind))
            bodyUp = headBind.MultiplyPoint3x4(Vector3.zero) - pelvisBind.MultiplyPoint3x4(Vector3.zero);
        // After normalizing, a zero vector stays zero, so a squared length under 0.5 means right
        // was zero or up was parallel to right, and identity is returned; otherwise forward is
        // right cross up.
        bodyRight.Normalize();
        bodyUp = Vector3.ProjectOnPlane(bodyUp, bodyRight).normalized;
        return bodyRight.sqrMagnitude < 0.5f || bodyUp.sqrMagnitude < 0.5f
            ? Quaternion.identity
            : Quaternion.LookRotation(Vector3.Cross(bodyRight, bodyUp).normalized, bodyUp);
    }

    internal static bool Within(Transform bone, Transform ancestor)
    {
        // The walk starts at bone itself, so a bone counts as within itself.
        for (Transform cursor = bone; cursor != null; cursor = cursor.parent)
            if (cursor == ancestor) return true;
        return false;
    }
}

/// <summary>
/// Carries one source bone's orientation onto a target bone. The bone axis and a roll direction are
/// taken at bind time in mesh space and stored in the source bone's local space so that they follow
/// the live bone; _valid stays false when the bind data is missing or degenerate.
/// </summary>
internal sealed class FriskJoint
{
    private readonly Transform _source, _end, _target;
    private readonly Vector3 _axisLocal, _rollLocal, _restAxis;
    private readonly Quaternion _restFrame;
    private readonly bool _valid;
    internal Quaternion RestFrame { get { return _restFrame; } }
    internal Transform Source { get { return _source; } }

    internal FriskJoint(
        SkinnedMeshRenderer mesh, Transform source, Transform end, Transform target,
        Vector3 restAxis, Quaternion basis, bool palm = false)
    {
        _source = source; _end = end; _target = target;
        // _restFrame is the target's rest orientation in its own space: forward along restAxis,
        // with up taken from world forward flattened against it, or from world up when restAxis
        // lies close to forward.
        _restAxis = restAxis.normalized;
        Vector3 up = Vector3.ProjectOnPlane(Vector3.forward, _restAxis);
        if (up.sqrMagnitude < 0.01f) up = Vector3.up;
        _restFrame = Quaternion.LookRotation(_restAxis, up);
        // Without a bind pose the joint stays invalid, and SourceFrame falls back to the live bone
        // rotation.
        if (!FriskBones.Bind(mesh, source, out Matrix4x4 world)) return;
        Vector3 origin = world.MultiplyPoint3x4(Vector3.zero);
        // The default axis is restAxis turned into mesh space by the body basis; an end bone
        // replaces it with the bind-time direction toward that bone.
        Vector3 axis = basis * _restAxis;
        if (FriskBones.Bind(mesh, end, out Matrix4x4 tip))
            axis = tip.MultiplyPoint3x4(Vector3.zero) - origin;
        if (palm)
        {
            // For a palm the axis is the average direction to the source bone's direct finger
            // children; thumbs and names starting with finger1. are skipped, and other children
            // need a finger-like name.
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Transform bone in mesh.bones)
            {
                if (bone == null || bone.parent != source) continue;
                string name = bone.name.ToLowerInvariant();
                if (name.Contains("thumb") || name.StartsWith("finger1.")) continue;
                if (!name.Contains("finger") && !name.Contains("index") &&
                    !name.Contains("middle") && !name.Contains("ring") && !name.Contains("pinky")) continue;
                if (!FriskBones.Bind(mesh, bone, out Matrix4x4 child)) continue;
                sum += child.MultiplyPoint3x4(Vector3.zero) - origin;
                count++;
            }
            if (count > 0) axis = sum / count;
        }
        axis.Normalize();
        // Roll is the basis forward flattened against the axis. When the axis lies nearly along
        // that forward, basis up is used instead, and _restFrame is rebuilt with an up taken from
        // world up, so both frames switch reference together.
        Vector3 roll = Vector3.ProjectOnPlane(basis * Vector3.forward, axis);
        if (roll.sqrMagnitude < 0.01f)
        {
            roll = Vector3.ProjectOnPlane(basis * Vector3.up, axis);
            up = Vector3.ProjectOnPlane(Vector3.up, _restAxis);
            if (up.sqrMagnitude < 0.01f) up = Vector3.right;
            _restFrame = Quaternion.LookRotation(_restAxis, up);
        }
        // A zero axis or zero roll leaves the joint invalid.
        if (axis.sqrMagnitude < 0.5f || roll.sqrMagnitude < 0.00000001f) return;
        // The bind matrix maps bone space to mesh space, so its inverse stores both directions in
        // the bone's own space.
        _axisLocal = world.inverse.MultiplyVector(axis).normalized;
        _rollLocal = world.inverse.MultiplyVector(roll.normalized).normalized;
        _valid = true;
    }

    internal Quaternion SourceFrame()
    {
        if (!_valid || _source == null) return _source == null ? Quaternion.identity : _source.rotation;
        // The live axis runs to the end bone when there is one and it does not sit at the same
        // point; otherwise the stored local axis is used.
        Vector3 axis = _end != null ? _end.position - _source.position : _source.TransformDirection(_axisLocal);
        if (axis.sqrMagnitude < 0.000000001f) axis = _source.TransformDirection(_axisLocal);
        // Roll is made perpendicular to the axis again; if that collapses, a cross product with
        // world right stands in.
        Vector3 roll = Vector3.ProjectOnPlane(_source.TransformDirection(_rollLocal), axis);
        if (roll.sqrMagnitude < 0.000000001f) roll = Vector3.Cross(axis, Vector3.right);
        return Quaternion.LookRotation(axis.normalized, roll.normalized);
    }

    internal void Apply(Quaternion correction)
    {
        if (_source == null || _target == null) return;
        // Turning by the inverse rest frame makes the target's rest axes, seen in world space,
        // line up with the corrected source frame.
        _target.rotation = correction * SourceFrame() * Quaternion.Inverse(_restFrame);
    }

    internal FriskMap MapTo(Transform target, float scale)
    {
        // turn carries the source bone's current frame onto the target's current rest frame, and
        // the map anchors the source bone's position to the target's.
        Quaternion turn = target.rotation * _restFrame * Quaternion.Inverse(SourceFrame());
        return new FriskMap { From = _source.position, To = target.position, Turn = turn, Scale = scale };
    }
}
