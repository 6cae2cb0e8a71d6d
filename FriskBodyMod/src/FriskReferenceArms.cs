/*
 * Loads a binary arm mesh template once from a file beside the plugin assembly and fits it onto a
 * live skinned mesh's bones. BuildFor matches template bones to live bones by name, solves a
 * least-squares affine transform from template bind points to the live bind positions, and rejects
 * the fit when too few bones match or the worst error is too large. It then transforms vertices
 * and normals, remaps bone weights to live indices and reuses the live bind poses, so the new mesh
 * skins with the live bone array. Any exception sets a flag that makes every later call return
 * null without retrying.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace FriskBodyMod;

/// <summary>Decode/fit the replacement arm template to a live skinned rig.</summary>
internal static class FriskReferenceArms
{
    /// <summary>
    /// _names doubles as the loaded marker; Load sets it last, so a load that throws partway is
    /// never treated as complete.
    /// </summary>
    private static string[] _names;
    private static Vector3[] _bindPoints;
    private static Vector3[] _positions;
    private static Vector3[] _normals;
    private static Vector2[] _uv;
    private static BoneWeight[] _weights;
    private static int[] _triangles;
    private static bool _failed;

    /// <summary>
    /// Reads, in order: an 8-byte ASCII header, bone, vertex and index counts, per bone a
    /// length-prefixed UTF-8 name and bind point, then all positions, normals, UVs, bone indices,
    /// weights and triangle indices, each as one block. Counts and name lengths are range-checked,
    /// and the stream must end exactly after the indices.
    /// </summary>
    private static void Load()
    {
        if (_names is not null) return;
        using var reader = new BinaryReader(File.OpenRead(Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "frisk.nativearms")));
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "FRSKNAT1")
            throw new InvalidDataException("Invalid native arm template.");
        var bones = reader.ReadInt32();
        var verts = reader.ReadInt32();
        var indices = reader.ReadInt32();
        if (bones is < 1 or > 128 || verts is < 3 or > 100000 ||
            indices is < 3 or > 500000 || indices % 3 != 0)
            throw new InvalidDataException("Native arm template dimensions are invalid.");
        var names = new string[bones]; var binds = new Vector3[bones];
        for (var i = 0; i < bones; i++)
        {
            var length = reader.ReadInt32(); if (length is < 1 or > 128) throw new InvalidDataException("Invalid bone name.");
            names[i] = Encoding.UTF8.GetString(reader.ReadBytes(length)); binds[i] = Vec(reader);
        }
        _positions = new Vector3[verts]; _normals = new Vector3[verts]; _uv = new Vector2[verts]; _weights = new BoneWeight[verts];
        for (var i = 0; i < verts; i++) _positions[i] = Vec(reader);
        for (var i = 0; i < verts; i++) _normals[i] = Vec(reader);
        for (var i = 0; i < verts; i++) _uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        // Bone indices and weights are stored as separate blocks, so the weights pass below
        // updates the structs filled here.
        for (var i = 0; i < verts; i++) _weights[i] = new BoneWeight { boneIndex0 = reader.ReadInt32(), boneIndex1 = reader.ReadInt32(), boneIndex2 = reader.ReadInt32(), boneIndex3 = reader.ReadInt32() };
        for (var i = 0; i < verts; i++)
        {
            var weight = _weights[i];
            weight.weight0 = reader.ReadSingle(); weight.weight1 = reader.ReadSingle(); weight.weight2 = reader.ReadSingle(); weight.weight3 = reader.ReadSingle();
            _weights[i] = weight;
        }
        _triangles = new int[indices]; for (var i = 0; i < indices; i++) _triangles[i] = reader.ReadInt32();
        if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing native arm data.");
        _names = names; _bindPoints = binds;
    }

    private static Vector3 Vec(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    internal static Mesh BuildFor(SkinnedMeshRenderer source)
    {
        if (_failed) return null;
        try
        {
            Load();
            var liveBones = source.bones;
            var liveBind = source.sharedMesh.bindposes;
            var mapping = new int[_names.Length];
            var livePoints = new Vector3[_names.Length];
            var normal = default(Matrix4x4);
            var rhs = default(Matrix4x4);
            var mapped = 0;
            for (var i = 0; i < mapping.Length; i++)
            {
                // -1 when no live bone matches, even where the bone array has an empty slot; an
                // index past the bind pose array is also treated as unmatched.
                var bone = FriskBones.Find(liveBones, _names[i]);
                mapping[i] = bone != null ? Array.IndexOf(liveBones, bone) : -1;
                if (mapping[i] < 0 || mapping[i] >= liveBind.Length)
                {
                    mapping[i] = -1;
                    continue;
                }
                // Origin of the inverse bind pose, that is the live bone's position in mesh space
                // at bind time.
                livePoints[i] = liveBind[mapping[i]].inverse.MultiplyPoint3x4(Vector3.zero);
                var sourcePoint = new Vector4(_bindPoints[i].x, _bindPoints[i].y, _bindPoints[i].z, 1);
                var target = livePoints[i];
                // Accumulates the normal equations for an affine fit: normal sums p times p
                // transposed over homogeneous template points, rhs sums t times p transposed for
                // the live targets; the fit below is rhs times the inverse of normal.
                for (var row = 0; row < 4; ++row)
                    for (var column = 0; column < 4; ++column)
                        normal[row, column] += sourcePoint[row] * sourcePoint[column];
                for (var column = 0; column < 4; ++column)
                {
                    rhs[0, column] += target.x * sourcePoint[column];
                    rhs[1, column] += target.y * sourcePoint[column];
                    rhs[2, column] += target.z * sourcePoint[column];
                }
                mapped++;
            }
            // Needs at least 12 matched bones before a fit is attempted.
            if (mapped < 12) return null;
            // A tiny ridge on the diagonal keeps the inverse defined when the matched points are
            // nearly coplanar.
            for (var i = 0; i < 3; ++i) normal[i, i] += 1e-06f;
            var matrix = rhs * normal.inverse;
            // Forces the bottom row to 0,0,0,1 so the transform stays affine.
            matrix[3, 0] = matrix[3, 1] = matrix[3, 2] = 0;
            matrix[3, 3] = 1;
            if (Mathf.Abs(matrix.determinant) < 1e-10f) return null;
            // residual is the worst fitted-point error, scale the widest span between matched live
            // points.
            var residual = 0f; var scale = 0f;
            for (var i = 0; i < mapping.Length; i++)
            {
                if (mapping[i] < 0) continue;
                residual = Mathf.Max(residual, (matrix.MultiplyPoint3x4(_bindPoints[i]) - livePoints[i]).magnitude);
                for (var j = 0; j < i; j++) if (mapping[j] >= 0) scale = Mathf.Max(scale, (livePoints[i] - livePoints[j]).magnitude);
            }
            // Rejects a fit whose worst error exceeds 3.5% of that span; e.g. scale 1.6 allows
            // residual up to .056.
            if (scale < .001f || residual > scale * .035f)
            {
                FriskPlugin.Log.LogWarning("Reference arm bind-pose mismatch: retaining native arms. Relative residual=" + (residual / Mathf.Max(scale, .001f)));
                return null;
            }
            var positions = new Vector3[_positions.Length]; var normals = new Vector3[positions.Length]; var weights = new BoneWeight[positions.Length];
            // Normals use the inverse transpose so they stay perpendicular to the surface under
            // non-uniform scale.
            var normalMatrix = matrix.inverse.transpose;
            for (var i = 0; i < positions.Length; i++)
            {
                positions[i] = matrix.MultiplyPoint3x4(_positions[i]); normals[i] = normalMatrix.MultiplyVector(_normals[i]).normalized;
                var w = _weights[i];
                // A vertex with positive weight on an unmatched bone aborts the whole mesh;
                // unmatched indices with zero weight are remapped to bone 0, where that zero
                // weight has no effect.
                if ((w.weight0 > 0 && mapping[w.boneIndex0] < 0) || (w.weight1 > 0 && mapping[w.boneIndex1] < 0) ||
                    (w.weight2 > 0 && mapping[w.boneIndex2] < 0) || (w.weight3 > 0 && mapping[w.boneIndex3] < 0)) return null;
                w.boneIndex0 = Mathf.Max(0, mapping[w.boneIndex0]); w.boneIndex1 = Mathf.Max(0, mapping[w.boneIndex1]);
                w.boneIndex2 = Mathf.Max(0, mapping[w.boneIndex2]); w.boneIndex3 = Mathf.Max(0, mapping[w.boneIndex3]);
                weights[i] = w;
            }
            var triangles = (int[])_triangles.Clone();
            // A negative determinant mirrors the mesh, so each triangle's winding is flipped to
            // keep its facing.
            if (matrix.determinant < 0) for (var i = 0; i < triangles.Length; i += 3) (triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]);
            // 32-bit indices, since the template may hold up to 100000 vertices, beyond the 16-bit
            // limit.
            var mesh = new Mesh { name = "Frisk_ReadableReferenceArms", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = positions; mesh.normals = normals; mesh.uv = _uv; mesh.boneWeights = weights;
            // Live bind poses are reused, so the remapped weights skin against the live bone array
            // unchanged.
            mesh.bindposes = liveBind; mesh.triangles = triangles; mesh.RecalculateBounds();
            FriskPlugin.Log.LogInfo("Native arm template fitted to " + mapped + " bones; relative error=" + (residual / scale).ToString("F5"));
            return mesh;
        }
        catch (Exception error)
        {
            // Any failure, from a missing file to a malformed template, stops all later attempts.
            _failed = true;
            FriskPlugin.Log.LogWarning("Reference arms could not load; preserving native rendering: " + error.Message);
            return null;
        }
    }
}
