using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MuffetMod;

/// <summary>
/// Runtime importer for the bundled binary glTF 2.0 (.glb) models. It builds one GameObject per
/// glTF node, named after the node, under a new root that carries a MuffetGltfAnimator.
/// glTF is right-handed and Unity left-handed, so Z is mirrored the same way the animator samples
/// its tracks: positions and normals (x, y, -z), rotations (-x, -y, z, w), and triangle winding
/// reversed so faces keep pointing outwards.
/// </summary>
internal static class GltfRuntime
{
    const uint GlbMagic = 0x46546C67; // glTF
    const uint JsonChunk = 0x4E4F534A; // JSON
    const uint BinChunk = 0x004E4942; // BIN\0

    /// <summary>
    /// The animator is never null: a file without animations gets one with no clips. A file that
    /// is not a version 2 GLB, or whose data runs past its buffer, throws InvalidDataException.
    /// </summary>
    internal static GameObject Import(string path, out MuffetGltfAnimator animator)
    {
        byte[] file = File.ReadAllBytes(path);
        if (file.Length < 12 || BitConverter.ToUInt32(file, 0) != GlbMagic) throw new InvalidDataException("Not a GLB file: " + path);
        if (BitConverter.ToUInt32(file, 4) != 2) throw new InvalidDataException("Unsupported glTF version in " + path);
        // The declared length is trusted only as far as the bytes actually present.
        long total = Math.Min(BitConverter.ToUInt32(file, 8), (long)file.Length);
        string json = null;
        byte[] bin = null;
        int at = 12;
        while (at + 8 <= total)
        {
            int length = BitConverter.ToInt32(file, at);
            uint type = BitConverter.ToUInt32(file, at + 4);
            at += 8;
            if (length < 0 || at + (long)length > total) throw new InvalidDataException("Truncated GLB chunk in " + path);
            // Only the first JSON and the first BIN chunk count; unknown chunks are skipped.
            if (type == JsonChunk && json == null) json = Encoding.UTF8.GetString(file, at, length);
            else if (type == BinChunk && bin == null)
            {
                bin = new byte[length];
                Buffer.BlockCopy(file, at, bin, 0, length);
            }
            at += length;
        }
        if (json == null) throw new InvalidDataException("GLB has no JSON chunk: " + path);
        if (!(GltfJson.Parse(json) is Dictionary<string, object> doc)) throw new InvalidDataException("GLB JSON is not an object: " + path);
        return new Reader(doc, bin ?? new byte[0]).Build(Path.GetFileNameWithoutExtension(path), Path.GetFullPath(path), out animator);
    }

    sealed class Reader
    {
        readonly Dictionary<string, object> doc;
        readonly byte[] bin;
        readonly Dictionary<(int mesh, int skin), (Mesh mesh, Material[] materials)> meshes = new();
        readonly Dictionary<int, Material> materials = new();
        readonly Dictionary<int, Texture2D> textures = new();
        Transform[] nodes;

        internal Reader(Dictionary<string, object> document, byte[] buffer)
        {
            doc = document;
            bin = buffer;
        }

        internal GameObject Build(string name, string key, out MuffetGltfAnimator animator)
        {
            var root = new GameObject(name);
            List<object> nodeList = GltfJson.GetArray(doc, "nodes");
            nodes = new Transform[nodeList.Count];
            // Unnamed nodes get "Node" plus their index, so the animator can still rebind them by
            // name on instantiated copies.
            for (int i = 0; i < nodes.Length; i++) nodes[i] = new GameObject(GltfJson.GetString(nodeList[i], "name", "Node" + i)).transform;
            var parented = new bool[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                foreach (object entry in GltfJson.GetArray(nodeList[i], "children"))
                {
                    int child = entry is double number ? (int)number : -1;
                    // A node listed twice keeps its first parent, and a link that would close a
                    // loop is dropped.
                    if (child < 0 || child >= nodes.Length || parented[child] || nodes[i].IsChildOf(nodes[child])) continue;
                    parented[child] = true;
                    nodes[child].SetParent(nodes[i], false);
                }
            }
            // Every node without a parent hangs from the root, scene member or not, so all of them
            // lie inside the animator's hierarchy.
            for (int i = 0; i < nodes.Length; i++)
            {
                if (!parented[i]) nodes[i].SetParent(root.transform, false);
                Pose(nodeList[i], nodes[i]);
            }

            var blendRenderers = new SkinnedMeshRenderer[nodes.Length];
            int meshCount = 0;
            for (int i = 0; i < nodes.Length; i++)
            {
                int mesh = GltfJson.GetInt(nodeList[i], "mesh", -1);
                if (mesh < 0) continue;
                if (AttachMesh(nodes[i].gameObject, mesh, GltfJson.GetInt(nodeList[i], "skin", -1), out blendRenderers[i])) meshCount++;
            }

            animator = root.AddComponent<MuffetGltfAnimator>();
            animator.Initialise(doc, bin, Floats, nodes, blendRenderers, key);
            MuffetPlugin.Log.LogInfo("[MuffetGLB] Imported " + name + ": nodes=" + nodes.Length + " meshes=" + meshCount +
                " skins=" + GltfJson.GetArray(doc, "skins").Count + " animations=" + GltfJson.GetArray(doc, "animations").Count);
            return root;
        }

        /// <summary>
        /// A matrix wins over TRS when both are present. Missing parts keep the glTF defaults.
        /// </summary>
        static void Pose(object node, Transform t)
        {
            float[] matrix = Numbers(node, "matrix", 16);
            float[] position = Numbers(node, "translation", 3) ?? new float[] { 0f, 0f, 0f };
            float[] rotation = Numbers(node, "rotation", 4) ?? new float[] { 0f, 0f, 0f, 1f };
            float[] scale = Numbers(node, "scale", 3) ?? new float[] { 1f, 1f, 1f };
            if (matrix != null) Decompose(matrix, position, rotation, scale);
            t.localPosition = new Vector3(position[0], position[1], -position[2]);
            t.localRotation = new Quaternion(-rotation[0], -rotation[1], rotation[2], rotation[3]);
            t.localScale = new Vector3(scale[0], scale[1], scale[2]);
        }

        /// <summary>
        /// Splits a column-major glTF matrix into translation, rotation and scale, still in glTF
        /// space. A mirrored matrix (negative determinant) puts the mirror on X scale.
        /// </summary>
        static void Decompose(float[] m, float[] position, float[] rotation, float[] scale)
        {
            position[0] = m[12]; position[1] = m[13]; position[2] = m[14];
            var axes = new Vector3[] { new Vector3(m[0], m[1], m[2]), new Vector3(m[4], m[5], m[6]), new Vector3(m[8], m[9], m[10]) };
            for (int c = 0; c < 3; c++) scale[c] = axes[c].magnitude;
            if (Vector3.Dot(axes[0], Vector3.Cross(axes[1], axes[2])) < 0f) scale[0] = -scale[0];
            if (scale[0] == 0f || scale[1] == 0f || scale[2] == 0f)
            {
                rotation[0] = 0f; rotation[1] = 0f; rotation[2] = 0f; rotation[3] = 1f;
                return;
            }
            for (int c = 0; c < 3; c++) axes[c] = axes[c] / scale[c];
            // r[row, column] of the pure rotation; the columns are the rotated axes.
            float r00 = axes[0].x, r10 = axes[0].y, r20 = axes[0].z;
            float r01 = axes[1].x, r11 = axes[1].y, r21 = axes[1].z;
            float r02 = axes[2].x, r12 = axes[2].y, r22 = axes[2].z;
            float trace = r00 + r11 + r22;
            double s;
            if (trace > 0f)
            {
                s = Math.Sqrt(trace + 1.0) * 2.0;
                rotation[3] = (float)(0.25 * s); rotation[0] = (float)((r21 - r12) / s);
                rotation[1] = (float)((r02 - r20) / s); rotation[2] = (float)((r10 - r01) / s);
            }
            else if (r00 > r11 && r00 > r22)
            {
                s = Math.Sqrt(1.0 + r00 - r11 - r22) * 2.0;
                rotation[3] = (float)((r21 - r12) / s); rotation[0] = (float)(0.25 * s);
                rotation[1] = (float)((r01 + r10) / s); rotation[2] = (float)((r02 + r20) / s);
            }
            else if (r11 > r22)
            {
                s = Math.Sqrt(1.0 + r11 - r00 - r22) * 2.0;
                rotation[3] = (float)((r02 - r20) / s); rotation[0] = (float)((r01 + r10) / s);
                rotation[1] = (float)(0.25 * s); rotation[2] = (float)((r12 + r21) / s);
            }
            else
            {
                s = Math.Sqrt(1.0 + r22 - r00 - r11) * 2.0;
                rotation[3] = (float)((r10 - r01) / s); rotation[0] = (float)((r02 + r20) / s);
                rotation[1] = (float)((r12 + r21) / s); rotation[2] = (float)(0.25 * s);
            }
        }

        /// <summary>
        /// A skinned mesh with morph targets is the face-morph body: it gets a MeshFilter,
        /// MeshRenderer and MuffetSourceSkin, which skins it on the CPU and applies the morphs
        /// that the blink and gaze set. Any other skinned or morphing mesh gets a
        /// SkinnedMeshRenderer, which is also what the animator's weight tracks drive; a plain
        /// mesh gets a MeshFilter and MeshRenderer. Returns false when the mesh has no triangles.
        /// </summary>
        bool AttachMesh(GameObject go, int meshIndex, int skinIndex, out SkinnedMeshRenderer morphRenderer)
        {
            morphRenderer = null;
            Transform[] bones = null;
            Matrix4x4[] bindposes = null;
            object skin = ElementAt("skins", skinIndex);
            if (skin != null)
            {
                List<object> joints = GltfJson.GetArray(skin, "joints");
                bones = new Transform[joints.Count];
                for (int j = 0; j < bones.Length; j++)
                {
                    int joint = joints[j] is double number ? (int)number : -1;
                    if (joint < 0 || joint >= nodes.Length)
                    {
                        MuffetPlugin.Log.LogWarning("[MuffetGLB] Skin " + skinIndex + " names a missing joint; mesh " + meshIndex + " is left unskinned.");
                        bones = null;
                        skinIndex = -1;
                        break;
                    }
                    bones[j] = nodes[joint];
                }
                if (bones != null && bones.Length == 0) { bones = null; skinIndex = -1; }
                if (bones != null) bindposes = BindPoses(skin, bones.Length);
            }
            else skinIndex = -1;

            if (!meshes.TryGetValue((meshIndex, skinIndex), out var built))
            {
                built.mesh = BuildMesh(meshIndex, bindposes, out built.materials);
                meshes[(meshIndex, skinIndex)] = built;
            }
            if (built.mesh == null) return false;

            if (bones != null && built.mesh.blendShapeCount > 0)
            {
                go.AddComponent<MeshFilter>().sharedMesh = built.mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = built.materials;
                go.AddComponent<MuffetSourceSkin>().Configure(built.mesh, bones);
            }
            else if (bones != null || built.mesh.blendShapeCount > 0)
            {
                morphRenderer = go.AddComponent<SkinnedMeshRenderer>();
                morphRenderer.sharedMesh = built.mesh;
                morphRenderer.sharedMaterials = built.materials;
                if (bones != null) morphRenderer.bones = bones;
            }
            else
            {
                go.AddComponent<MeshFilter>().sharedMesh = built.mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = built.materials;
            }
            return true;
        }

        /// <summary>
        /// Without inverse bind matrices, or with the wrong count, every bind pose is identity.
        /// The Z mirror is applied as S * M * S with S = diag(1, 1, -1, 1).
        /// </summary>
        Matrix4x4[] BindPoses(object skin, int jointCount)
        {
            int accessor = GltfJson.GetInt(skin, "inverseBindMatrices", -1);
            float[] m = accessor >= 0 ? Floats(accessor) : new float[0];
            var poses = new Matrix4x4[jointCount];
            for (int j = 0; j < jointCount; j++)
            {
                Matrix4x4 pose = Matrix4x4.identity;
                if (m.Length == jointCount * 16)
                {
                    for (int row = 0; row < 4; row++)
                        for (int column = 0; column < 4; column++)
                            pose[row, column] = m[j * 16 + column * 4 + row] * ((row == 2) != (column == 2) ? -1f : 1f);
                }
                poses[j] = pose;
            }
            return poses;
        }

        /// <summary>
        /// All triangle primitives of one glTF mesh become submeshes of one Mesh, each with its own
        /// material. Primitives in other modes (points, lines, strips) are skipped. Returns null
        /// when nothing is left.
        /// </summary>
        Mesh BuildMesh(int meshIndex, Matrix4x4[] bindposes, out Material[] meshMaterials)
        {
            meshMaterials = null;
            object meshJson = ElementAt("meshes", meshIndex);
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var weights = new List<BoneWeight>();
            var shapes = new List<List<Vector3>>();
            var submeshes = new List<List<int>>();
            var submeshMaterials = new List<Material>();
            bool allNormals = true, anyUv = false;
            foreach (object primitive in GltfJson.GetArray(meshJson, "primitives"))
            {
                if (GltfJson.GetInt(primitive, "mode", 4) != 4) continue;
                object attributes = GltfJson.Get(primitive, "attributes");
                float[] p = Attribute(attributes, "POSITION");
                int count = p.Length / 3;
                if (count == 0) continue;
                int first = positions.Count;
                for (int v = 0; v < count; v++) positions.Add(new Vector3(p[v * 3], p[v * 3 + 1], -p[v * 3 + 2]));

                float[] n = Attribute(attributes, "NORMAL");
                if (n.Length != count * 3) allNormals = false;
                for (int v = 0; v < count; v++) normals.Add(n.Length == count * 3 ? new Vector3(n[v * 3], n[v * 3 + 1], -n[v * 3 + 2]) : Vector3.zero);

                // glTF puts V = 0 at the top of the image and Unity at the bottom.
                float[] uv = Attribute(attributes, "TEXCOORD_0");
                if (uv.Length == count * 2) anyUv = true;
                for (int v = 0; v < count; v++) uvs.Add(uv.Length == count * 2 ? new Vector2(uv[v * 2], 1f - uv[v * 2 + 1]) : Vector2.zero);

                if (bindposes != null)
                {
                    float[] joints = Attribute(attributes, "JOINTS_0");
                    float[] amounts = Attribute(attributes, "WEIGHTS_0");
                    bool weighted = joints.Length == count * 4 && amounts.Length == count * 4;
                    for (int v = 0; v < count; v++) weights.Add(weighted ? Weight(joints, amounts, v, bindposes.Length) : Weight(null, null, v, bindposes.Length));
                }

                List<object> targets = GltfJson.GetArray(primitive, "targets");
                for (int k = 0; k < targets.Count; k++)
                {
                    if (shapes.Count <= k)
                    {
                        // A shape first seen here is zero on the vertices of earlier primitives.
                        var fresh = new List<Vector3>();
                        for (int v = 0; v < first; v++) fresh.Add(Vector3.zero);
                        shapes.Add(fresh);
                    }
                    float[] d = Attribute(targets[k], "POSITION");
                    for (int v = 0; v < count; v++) shapes[k].Add(d.Length == count * 3 ? new Vector3(d[v * 3], d[v * 3 + 1], -d[v * 3 + 2]) : Vector3.zero);
                }
                // Shapes this primitive lacks are zero on its vertices.
                foreach (List<Vector3> shape in shapes)
                    while (shape.Count < positions.Count) shape.Add(Vector3.zero);

                int indexAccessor = GltfJson.GetInt(primitive, "indices", -1);
                int[] indices = indexAccessor >= 0 ? Ints(indexAccessor) : null;
                int indexCount = indices != null ? indices.Length : count;
                var triangles = new List<int>(indexCount);
                for (int t = 0; t + 2 < indexCount; t += 3)
                {
                    int a = indices != null ? indices[t] : t;
                    int b = indices != null ? indices[t + 1] : t + 1;
                    int c = indices != null ? indices[t + 2] : t + 2;
                    if (a < 0 || b < 0 || c < 0 || a >= count || b >= count || c >= count) continue;
                    // Mirroring one axis flips the winding, so the last two corners swap.
                    triangles.Add(first + a); triangles.Add(first + c); triangles.Add(first + b);
                }
                submeshes.Add(triangles);
                submeshMaterials.Add(MaterialAt(GltfJson.GetInt(primitive, "material", -1)));
            }
            if (positions.Count == 0) return null;

            var mesh = new Mesh
            {
                name = GltfJson.GetString(meshJson, "name", "Mesh" + meshIndex),
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
            };
            mesh.SetVertices(positions);
            if (anyUv) mesh.SetUVs(0, uvs);
            mesh.subMeshCount = submeshes.Count;
            for (int s = 0; s < submeshes.Count; s++) mesh.SetTriangles(submeshes[s], s);
            if (allNormals) mesh.normals = normals.ToArray();
            else mesh.RecalculateNormals();
            if (bindposes != null)
            {
                mesh.boneWeights = weights.ToArray();
                mesh.bindposes = bindposes;
            }
            List<object> names = GltfJson.GetArray(GltfJson.Get(meshJson, "extras"), "targetNames");
            var used = new HashSet<string>(StringComparer.Ordinal);
            for (int k = 0; k < shapes.Count; k++)
            {
                string shapeName = k < names.Count && names[k] is string given && given.Length > 0 ? given : "Morph" + k;
                // Unity keeps one shape per name, so a repeated name gets a numeric suffix.
                string unique = shapeName;
                for (int suffix = 1; !used.Add(unique); suffix++) unique = shapeName + "_" + suffix;
                // One full-strength frame at weight 100, the top of Unity's blend shape range.
                mesh.AddBlendShapeFrame(unique, 100f, shapes[k].ToArray(), null, null);
            }
            mesh.RecalculateBounds();
            meshMaterials = submeshMaterials.ToArray();
            return mesh;
        }

        /// <summary>
        /// Keeps the four influences heaviest first and scales them to sum to 1. Joints outside the
        /// skin, or a vertex with no weight at all, fall back to the first joint at full weight.
        /// </summary>
        static BoneWeight Weight(float[] joints, float[] amounts, int vertex, int boneCount)
        {
            var bone = new int[4];
            var weight = new float[4];
            float total = 0f;
            for (int i = 0; i < 4 && joints != null; i++)
            {
                int b = (int)joints[vertex * 4 + i];
                float w = amounts[vertex * 4 + i];
                if (b < 0 || b >= boneCount || w <= 0f) continue;
                bone[i] = b;
                weight[i] = w;
                total += w;
            }
            if (total <= 0f) return new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            // Four entries, so a simple insertion sort is enough.
            for (int i = 1; i < 4; i++)
                for (int j = i; j > 0 && weight[j] > weight[j - 1]; j--)
                {
                    (weight[j], weight[j - 1]) = (weight[j - 1], weight[j]);
                    (bone[j], bone[j - 1]) = (bone[j - 1], bone[j]);
                }
            return new BoneWeight
            {
                boneIndex0 = bone[0], weight0 = weight[0] / total,
                boneIndex1 = bone[1], weight1 = weight[1] / total,
                boneIndex2 = bone[2], weight2 = weight[2] / total,
                boneIndex3 = bone[3], weight3 = weight[3] / total
            };
        }

        /// <summary>
        /// Materials are shared by index; index -1 is the glTF default, plain white. Without a
        /// usable shader the primitive gets no material.
        /// </summary>
        Material MaterialAt(int index)
        {
            if (materials.TryGetValue(index, out Material cached)) return cached;
            object json = ElementAt("materials", index);
            Material material = null;
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
            if (shader != null)
            {
                material = new Material(shader) { name = GltfJson.GetString(json, "name", index >= 0 ? "Material" + index : "Default") };
                object pbr = GltfJson.Get(json, "pbrMetallicRoughness");
                float[] color = Numbers(pbr, "baseColorFactor", 4);
                if (color != null) material.color = new Color(color[0], color[1], color[2], color[3]);
                Texture2D texture = TextureAt(GltfJson.GetInt(GltfJson.Get(pbr, "baseColorTexture"), "index", -1));
                if (texture != null) material.mainTexture = texture;
            }
            materials[index] = material;
            return material;
        }

        /// <summary>
        /// Only images stored in the GLB's own buffer are read (PNG or JPEG). One that fails to
        /// decode is logged and left off the material.
        /// </summary>
        Texture2D TextureAt(int index)
        {
            if (index < 0) return null;
            if (textures.TryGetValue(index, out Texture2D cached)) return cached;
            int source = GltfJson.GetInt(ElementAt("textures", index), "source", -1);
            object image = ElementAt("images", source);
            byte[] bytes = ViewBytes(GltfJson.GetInt(image, "bufferView", -1));
            Texture2D texture = null;
            if (bytes != null)
            {
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(texture, bytes)) texture.name = GltfJson.GetString(image, "name", "Texture" + source);
                else
                {
                    MuffetPlugin.Log.LogWarning("[MuffetGLB] Image " + source + " could not be decoded.");
                    texture = null;
                }
            }
            textures[index] = texture;
            return texture;
        }

        byte[] ViewBytes(int viewIndex)
        {
            object view = ElementAt("bufferViews", viewIndex);
            if (view == null) return null;
            int offset = GltfJson.GetInt(view, "byteOffset", 0);
            int length = GltfJson.GetInt(view, "byteLength", 0);
            if (GltfJson.GetInt(view, "buffer", 0) != 0 || offset < 0 || length <= 0 || offset + (long)length > bin.Length) throw new InvalidDataException("Buffer view " + viewIndex + " lies outside the GLB buffer");
            var bytes = new byte[length];
            Buffer.BlockCopy(bin, offset, bytes, 0, length);
            return bytes;
        }

        float[] Attribute(object attributes, string name)
        {
            int accessor = GltfJson.GetInt(attributes, name, -1);
            return accessor >= 0 ? Floats(accessor) : new float[0];
        }

        /// <summary>
        /// The flat values of one accessor, components per element in order. Normalized integers
        /// are scaled to 0..1 (or -1..1). A missing accessor gives an empty array, and one without
        /// a buffer view gives zeros, as glTF defines.
        /// </summary>
        internal float[] Floats(int index)
        {
            double[] raw = Raw(index, out int type, out bool normalized);
            var values = new float[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                double v = raw[i];
                if (normalized)
                {
                    if (type == 5120) v = Math.Max(v / 127.0, -1.0);
                    else if (type == 5121) v /= 255.0;
                    else if (type == 5122) v = Math.Max(v / 32767.0, -1.0);
                    else if (type == 5123) v /= 65535.0;
                }
                values[i] = (float)v;
            }
            return values;
        }

        int[] Ints(int index)
        {
            double[] raw = Raw(index, out _, out _);
            var values = new int[raw.Length];
            for (int i = 0; i < raw.Length; i++) values[i] = (int)raw[i];
            return values;
        }

        double[] Raw(int index, out int type, out bool normalized)
        {
            object accessor = ElementAt("accessors", index);
            type = GltfJson.GetInt(accessor, "componentType", 5126);
            normalized = GltfJson.Get(accessor, "normalized") is bool flag && flag;
            int count = GltfJson.GetInt(accessor, "count", 0);
            int width = Width(GltfJson.GetString(accessor, "type", ""));
            if (accessor == null || count <= 0 || width == 0) return new double[0];
            var values = new double[count * width];
            object view = ElementAt("bufferViews", GltfJson.GetInt(accessor, "bufferView", -1));
            if (view == null) return values;
            int size = type == 5120 || type == 5121 ? 1 : type == 5122 || type == 5123 ? 2 : type == 5125 || type == 5126 ? 4 : 0;
            if (size == 0) throw new InvalidDataException("Accessor " + index + " has unknown component type " + type);
            int viewOffset = GltfJson.GetInt(view, "byteOffset", 0);
            int viewLength = GltfJson.GetInt(view, "byteLength", 0);
            int stride = GltfJson.GetInt(view, "byteStride", 0);
            if (stride <= 0) stride = width * size;
            long start = viewOffset + (long)GltfJson.GetInt(accessor, "byteOffset", 0);
            long end = start + (long)(count - 1) * stride + width * size;
            if (GltfJson.GetInt(view, "buffer", 0) != 0 || start < 0 || end > viewOffset + (long)viewLength || end > bin.Length)
                throw new InvalidDataException("Accessor " + index + " runs past the GLB buffer");
            for (int e = 0; e < count; e++)
            {
                for (int c = 0; c < width; c++)
                {
                    int at = (int)(start + (long)e * stride + c * size);
                    switch (type)
                    {
                        case 5120: values[e * width + c] = (sbyte)bin[at]; break;
                        case 5121: values[e * width + c] = bin[at]; break;
                        case 5122: values[e * width + c] = BitConverter.ToInt16(bin, at); break;
                        case 5123: values[e * width + c] = BitConverter.ToUInt16(bin, at); break;
                        case 5125: values[e * width + c] = BitConverter.ToUInt32(bin, at); break;
                        default: values[e * width + c] = BitConverter.ToSingle(bin, at); break;
                    }
                }
            }
            return values;
        }

        static int Width(string type)
        {
            switch (type)
            {
                case "SCALAR": return 1;
                case "VEC2": return 2;
                case "VEC3": return 3;
                case "VEC4": case "MAT2": return 4;
                case "MAT3": return 9;
                case "MAT4": return 16;
                default: return 0;
            }
        }

        object ElementAt(string key, int index)
        {
            List<object> list = GltfJson.GetArray(doc, key);
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        /// <summary>
        /// The numbers of a fixed-length array, or null when the key is missing or has another
        /// length.
        /// </summary>
        static float[] Numbers(object o, string key, int length)
        {
            List<object> list = GltfJson.GetArray(o, key);
            if (list.Count != length) return null;
            var values = new float[length];
            for (int i = 0; i < length; i++) values[i] = list[i] is double number ? (float)number : 0f;
            return values;
        }
    }
}
