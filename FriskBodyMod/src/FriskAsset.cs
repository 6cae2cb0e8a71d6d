/*
 * Reads the body asset, a binary file of 1 to 32 meshes followed by an encoded base-colour image,
 * and builds a double-sided lit material from the image. It then loads frisk.arms from the same
 * directory against those meshes before crown repair rewrites their UVs. Height is the fixed span
 * SourceMaxY - SourceMinY, which callers compare with a native body height to get a scale. A
 * malformed field throws instead of returning a partial asset.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using GameNetcodeStuff;
using Unity.Netcode;
using TMPro;

namespace FriskBodyMod
{
    public sealed class FriskAsset
    {
        /// <summary>
        /// Vertical extent of the source meshes; Height = 0.951955 - (-0.952042) = 1.903997.
        /// </summary>
        public const float SourceMinY = -0.952042f; public const float SourceMaxY = 0.951955f;
        public Mesh[] Meshes { get; private set; }
        public Material Material { get; private set; }
        public float Height { get { return SourceMaxY - SourceMinY; } }
        internal FriskArmSurface Arms { get; private set; }

        /// <summary>
        /// File order: 8-byte tag and mesh count; for each mesh its counts, then positions,
        /// normals, UVs and indices as separate arrays; then the texture length and image bytes.
        /// </summary>
        public static FriskAsset Load(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                byte[] magic = reader.ReadBytes(8);
                if (System.Text.Encoding.ASCII.GetString(magic) != "FRSKM001")
                    throw new InvalidDataException("Invalid Frisk mesh file.");

                int meshCount = reader.ReadInt32();
                if (meshCount < 1 || meshCount > 32)
                    throw new InvalidDataException("Invalid mesh count.");

                Mesh[] loadedMeshes = new Mesh[meshCount];
                for (int meshIndex = 0; meshIndex < meshCount; meshIndex++)
                {
                    int vertexCount = reader.ReadInt32();
                    int indexCount = reader.ReadInt32();
                    // Limits reject corrupt counts before any arrays are allocated, and indexCount
                    // must be a multiple of 3 to form whole triangles.
                    if (vertexCount <= 0 || vertexCount > 250000 || indexCount <= 0 ||
                        indexCount > 2000000 || indexCount % 3 != 0)
                        throw new InvalidDataException("Invalid mesh dimensions.");

                    Vector3[] vertices = new Vector3[vertexCount];
                    Vector3[] normals = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    int[] triangles = new int[indexCount];

                    for (int vertex = 0; vertex < vertexCount; vertex++)
                        vertices[vertex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for (int vertex = 0; vertex < vertexCount; vertex++)
                        normals[vertex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for (int vertex = 0; vertex < vertexCount; vertex++)
                        uvs[vertex] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    for (int index = 0; index < indexCount; index++)
                        triangles[index] = reader.ReadInt32();

                    Mesh mesh = new Mesh();
                    mesh.name = "FriskSourceMesh" + meshIndex;
                    // 16-bit indices address at most 65535 vertices, so larger meshes switch to
                    // 32-bit indices.
                    mesh.indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.uv = uvs;
                    mesh.triangles = triangles;
                    mesh.RecalculateBounds();
                    loadedMeshes[meshIndex] = mesh;
                }

                int textureLength = reader.ReadInt32();
                if (textureLength <= 0 || textureLength > 30000000)
                    throw new InvalidDataException("Invalid texture length.");
                byte[] textureBytes = reader.ReadBytes(textureLength);
                // LoadImage replaces the 2x2 size with the decoded image's size; the true flag
                // requests mipmaps for the trilinear filtering set below.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                texture.name = "FriskBaseColor";
                if (!texture.LoadImage(textureBytes))
                    throw new InvalidDataException("Texture could not be decoded.");
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Trilinear;
                texture.anisoLevel = 4;

                // Tries HDRP Lit under two names first, then the built-in Standard shader.
                Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("High Definition Render Pipeline/Lit") ?? Shader.Find("Standard");
                if (shader == null) throw new Exception("No suitable texture shader was found.");
                Material material = new Material(shader);
                material.name = "FriskBodyMaterial";
                // Each property is set only when the chosen shader has it, so the same lines serve
                // both HDRP and Standard property names.
                if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.15f);
                // Cull mode 0 together with double-sided enable makes back faces render too.
                if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", 0f);
                if (material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable", 1f);
 
                string armPath = Path.Combine(Path.GetDirectoryName(filePath), "frisk.arms");
                // Arms load before crown repair, so their per-triangle counts are checked against
                // the meshes as read; the repair keeps each mesh's triangle count, so the bitmask
                // still lines up afterwards.
                FriskArmSurface arms = FriskArmSurface.Load(armPath, loadedMeshes, material);
                FriskCrownRepair.Apply(loadedMeshes);

                return new FriskAsset { Meshes = loadedMeshes, Material = material, Arms = arms };
            }
        }
    }
}
