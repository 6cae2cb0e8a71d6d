/*
 * Loads a skinned arm mesh with a cloth material and a lining material from a binary file, and
 * attaches it as a SkinnedMeshRenderer to a given rig. Load checks the file against the body's
 * source meshes and keeps one bit per source triangle, which Replaces later reads; it then builds
 * a two-submesh mesh whose weights pass through FriskSurfaceMath.MatchTorso. On its first call
 * Attach writes the bind poses from the rig's current pose and reuses them on later calls. With
 * hideHands, Attach builds a second mesh through FriskSleeveClip once, caches it and renders that
 * mesh instead. Every renderer Attach creates shares the same meshes and material array.
 */
using System;
using System.IO;
using UnityEngine;
using GameNetcodeStuff;

namespace FriskBodyMod
{
    internal sealed class FriskArmSurface
    {
        /// <summary>
        /// One bit array per source mesh, where bit t is set when triangle t of that mesh is marked
        /// in the file; each array holds (triangleCount + 7) / 8 bytes.
        /// </summary>
        private readonly byte[][] _replaced;
        private readonly Mesh _mesh;
        private readonly Material[] _materials;
        /// <summary>
        /// Clipped mesh built on the first attach with hideHands; null until then.
        /// </summary>
        private Mesh _sleeves;
        /// <summary>
        /// Set once bind poses are written, so later attaches keep the first rig's pose as the bind
        /// pose.
        /// </summary>
        private bool _bound;
        private FriskArmSurface(byte[][] replaced, Mesh mesh, Material[] materials)
        { _replaced = replaced; _mesh = mesh; _materials = materials; }
        /// <summary>
        /// Tests bit (triangle &amp; 7) of byte (triangle &gt;&gt; 3) in the source's array; for
        /// triangle 13 that is byte 1 with mask 1 &lt;&lt; 5 = 32. A source or triangle outside the
        /// loaded ranges throws IndexOutOfRangeException.
        /// </summary>
        public bool Replaces(int source, int triangle)
        { return (_replaced[source][triangle >> 3] & (1 << (triangle & 7))) != 0; }
        public SkinnedMeshRenderer Attach(Transform parent, Transform[] bones, int layer, bool hideHands = false)
        {
            if (!_bound)
            {
                Matrix4x4[] bindposes = new Matrix4x4[bones.Length];
                // Each bind pose maps parent space into that bone's space, so mesh vertices are
                // treated as parent-local and the rig's pose at the first attach becomes the rest
                // pose.
                for (int i = 0; i < bones.Length; i++) bindposes[i] = bones[i].worldToLocalMatrix * parent.localToWorldMatrix;
                _mesh.bindposes = bindposes;
                _bound = true;
            }
            GameObject part = new GameObject("Frisk_SleevesAndHands"); part.layer = layer;
            part.transform.SetParent(parent, false);
            SkinnedMeshRenderer renderer = part.AddComponent<SkinnedMeshRenderer>();
            renderer.bones = bones; renderer.rootBone = parent;
            if (hideHands && _sleeves == null)
            {
                // Each submesh's triangle list is copied out so the clip can rebuild it against
                // its own vertex list.
                int[][] submeshes = new int[_mesh.subMeshCount][];
                for (int s = 0; s < submeshes.Length; s++) submeshes[s] = _mesh.GetTriangles(s);
                FriskSleeveClip clip = new FriskSleeveClip(_mesh.vertices, _mesh.normals, _mesh.uv, _mesh.boneWeights, submeshes);
                _sleeves = new Mesh(); _sleeves.name = "Frisk_WeightedSleeves";
                // 32-bit indices are used whatever the clipped vertex count is, so this mesh is
                // never limited to 65535 vertices.
                _sleeves.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                _sleeves.vertices = clip.Positions.ToArray(); _sleeves.normals = clip.Normals.ToArray(); _sleeves.uv = clip.UV.ToArray();
                // Reuses the source bind poses, so the clipped vertices stay in the same space as
                // the source mesh's vertices.
                _sleeves.boneWeights = clip.Weights.ToArray(); _sleeves.bindposes = _mesh.bindposes;
                _sleeves.subMeshCount = submeshes.Length;
                for (int s = 0; s < submeshes.Length; s++) _sleeves.SetTriangles(clip.Submeshes[s], s);
                _sleeves.RecalculateBounds();
            }
            renderer.sharedMesh = hideHands ? _sleeves : _mesh; renderer.sharedMaterials = _materials;
            // Local bounds are a 2.3-unit cube centred 0.12 below the root, in root-local units.
            renderer.quality = SkinQuality.Bone4; renderer.localBounds = new Bounds(new Vector3(0f, -0.12f, 0f), new Vector3(2.3f, 2.3f, 2.3f));
            renderer.updateWhenOffscreen = true;
            return renderer;
        }
        public static FriskArmSurface Load(string path, Mesh[] source, Material cloth)
        {
            // Layout: 8-byte tag, source count, then a triangle count and bitmask per source, then
            // vertex and index counts, per-vertex data, two index lists, and finally the lining
            // image running to end of file.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "FRSKARM1" || reader.ReadInt32() != source.Length)
                    throw new InvalidDataException("Invalid Frisk arm asset.");
                byte[][] replaced = new byte[source.Length][];
                for (int i = 0; i < source.Length; i++)
                {
                    int count = reader.ReadInt32();
                    // The count must equal submesh 0's index count / 3 of the matching source
                    // mesh, so each bit lines up with the triangle Replaces is asked about.
                    if (count != (int)(source[i].GetIndexCount(0) / 3)) throw new InvalidDataException("Frisk arm data does not match the body.");
                    replaced[i] = reader.ReadBytes((count + 7) / 8);
                    // ReadBytes returns a shorter array at end of stream instead of throwing, so a
                    // short read is turned into EndOfStreamException here.
                    if (replaced[i].Length != (count + 7) / 8) throw new EndOfStreamException();
                }
                int vertices = reader.ReadInt32(); int shortIndices = reader.ReadInt32(); int longIndices = reader.ReadInt32();
                if (vertices < 3 || vertices > 250000 || shortIndices < 3 || longIndices < 3 || shortIndices > 2000000 || longIndices > 2000000 || shortIndices % 3 != 0 || longIndices % 3 != 0)
                    throw new InvalidDataException("Invalid Frisk arm mesh dimensions.");
                Vector3[] positions = new Vector3[vertices]; Vector3[] normals = new Vector3[vertices]; Vector2[] uv = new Vector2[vertices]; BoneWeight[] weights = new BoneWeight[vertices];
                for (int i = 0; i < vertices; i++)
                {
                    positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    // Each vertex stores four bone-index bytes, then four weight bytes scaled to
                    // 0..1; for example, a byte of 128 gives about 0.502.
                    weights[i] = new BoneWeight { boneIndex0 = reader.ReadByte(), boneIndex1 = reader.ReadByte(), boneIndex2 = reader.ReadByte(), boneIndex3 = reader.ReadByte(),
                        weight0 = reader.ReadByte() / 255f, weight1 = reader.ReadByte() / 255f, weight2 = reader.ReadByte() / 255f, weight3 = reader.ReadByte() / 255f };
                }
                int[] shorts = new int[shortIndices]; int[] longs = new int[longIndices];
                for (int i = 0; i < shortIndices; i++) shorts[i] = reader.ReadInt32();
                for (int i = 0; i < longIndices; i++) longs[i] = reader.ReadInt32();
                int textureLength = reader.ReadInt32();
                // The image must end exactly at end of file; one byte too many or too few rejects
                // the asset.
                if (textureLength <= 0 || textureLength != reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Invalid Frisk lining texture.");
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!texture.LoadImage(reader.ReadBytes(textureLength))) throw new InvalidDataException("Invalid Frisk lining image.");
                texture.wrapMode = TextureWrapMode.Repeat;
                // The lining copies the cloth material and swaps only its texture; cloth draws
                // submesh 0 and the lining draws submesh 1.
                Material inside = new Material(cloth); inside.name = "Frisk_SleeveAndShirtInside";
                if (inside.HasProperty("_BaseColorMap")) inside.SetTexture("_BaseColorMap", texture);
                if (inside.HasProperty("_MainTex")) inside.SetTexture("_MainTex", texture);
                Mesh mesh = new Mesh(); mesh.name = "Frisk_WeightedArms"; mesh.indexFormat = vertices > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                mesh.vertices = positions; mesh.normals = normals; mesh.uv = uv;
                // Each weight is replaced by FriskSurfaceMath.MatchTorso's result for that
                // vertex's position before the weights are assigned.
                for (int i = 0; i < vertices; i++) weights[i] = FriskSurfaceMath.MatchTorso(positions[i], weights[i]);
                mesh.boneWeights = weights; mesh.subMeshCount = 2; mesh.SetTriangles(shorts, 0); mesh.SetTriangles(longs, 1); mesh.RecalculateBounds();
                return new FriskArmSurface(replaced, mesh, new Material[] { cloth, inside });
            }
        }
    }
}
