/*
 * Builds Unity objects at runtime from files in an asset folder: a multi-mesh model from a custom
 * binary format, a sprite from an image file, and an AudioClip from a 16-bit PCM WAV. LoadModel
 * reads mesh records one after another from a single stream. Each record becomes a Mesh, a
 * Material and a child GameObject, placed under one of two groups beneath a common root. On
 * malformed input the loaders throw instead of returning null, so a caller that wants a fallback
 * must catch.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelbeZa.Flowey
{
    internal static class FloweyAssets
    {
        /// <summary>
        /// The string is stored as a 32-bit little-endian byte count followed by that many UTF-8
        /// bytes. Counts outside 0..255 are rejected before anything is allocated, and a short read
        /// throws EndOfStreamException. A count of 0 gives an empty string, which LoadModel reads
        /// as "no texture".
        /// </summary>
        private static string ReadString(BinaryReader br)
        {
            int n = br.ReadInt32();
            if (n < 0 || n > 255) throw new InvalidDataException("Invalid model string length");
            byte[] b = br.ReadBytes(n);
            if (b.Length != n) throw new EndOfStreamException();
            return System.Text.Encoding.UTF8.GetString(b);
        }
        /// <summary>
        /// Each record is read in this order: name, texture file name, an RGBA color as four
        /// floats, the vertex count, interleaved x,y,z,u,v floats for each vertex, the index count,
        /// and then the indices. For example, vc = 4 and ic = 6 gives two triangles over four
        /// vertices. The file must begin with the ASCII bytes "FLW1" and a mesh count from 1 to 24.
        /// </summary>
        public static GameObject LoadModel(string file, string assetDir)
        {
            GameObject root = new GameObject("FLOWEY_Model");
            GameObject flower = new GameObject("FLOWEY_Flower");
            flower.transform.SetParent(root.transform, false);
            GameObject ground = new GameObject("FLOWEY_Ground");
            ground.transform.SetParent(root.transform, false);
            using (BinaryReader br = new BinaryReader(File.OpenRead(file)))
            {
                if (System.Text.Encoding.ASCII.GetString(br.ReadBytes(4)) != "FLW1") throw new InvalidDataException("FLOWEY model header invalid");
                int count = br.ReadInt32();
                if (count < 1 || count > 24) throw new InvalidDataException("FLOWEY mesh count invalid");
                for (int i = 0; i < count; i++)
                {
                string name = ReadString(br);
                string texFile = ReadString(br);
                Color color = new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                int vc = br.ReadInt32();
                if (vc < 3 || vc > 250000) throw new InvalidDataException("Bad vertex count");
                Vector3[] vertices = new Vector3[vc];
                Vector2[] uvs = new Vector2[vc];
                for (int j = 0; j < vc; j++)
                {
                    vertices[j] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    uvs[j] = new Vector2(br.ReadSingle(), br.ReadSingle());
                }
                int ic = br.ReadInt32();
                if (ic < 3 || ic > 1500000 || ic % 3 != 0) throw new InvalidDataException("Bad face count");
                int[] triangles = new int[ic];
                // Every index is checked against vc while it is read, so a bad reference fails
                // here with a format error rather than inside the Mesh API.
                for (int j = 0; j < ic; j++) { triangles[j] = br.ReadInt32(); if (triangles[j] < 0 || triangles[j] >= vc) throw new InvalidDataException("Bad face index"); }
                // UInt32 indices are required because vc may be as high as 250000, which is above
                // the 65535 limit of 16-bit indices.
                Mesh mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
                // The format stores no normals, so they are computed from the triangles. Bounds
                // are recalculated after the vertices are set.
                mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds();
                Texture2D tex = null;
                if (!string.IsNullOrEmpty(texFile)) {
                    // The 2x2 size is only a starting size, because LoadImage resizes the texture
                    // to match the decoded image. The file name is resolved relative to assetDir.
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!tex.LoadImage(File.ReadAllBytes(Path.Combine(assetDir, texFile)))) throw new InvalidDataException("Texture load failed: " + texFile);
                    tex.wrapMode = TextureWrapMode.Clamp;
                }
                // Name prefixes choose the shader. Ground, bubble and evil-face meshes try
                // HDRP/Unlit first, and all other meshes try HDRP/Lit first. Each list falls back
                // to built-in pipeline shaders when the earlier ones are not found.
                bool isGround = name.StartsWith("FLOWEY_Ground_", StringComparison.Ordinal);
                bool isBubble = name.StartsWith("FLOWEY_Bubble_", StringComparison.Ordinal);
                bool emissiveFace = name.StartsWith("FLOWEY_Flower_EvilFace", StringComparison.Ordinal);
                Shader sh = (isGround || isBubble || emissiveFace)
                    ? (Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit") ?? Shader.Find("Standard"))
                    : (Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Diffuse"));
                if (sh == null) throw new InvalidOperationException("Could not load supported material shader");
                Material material = new Material(sh);
                // The color is written to the generic color and also to the HDRP properties
                // _BaseColor and _UnlitColor, for whichever of them the chosen shader exposes.
                material.name = "FLOWEY_" + i; material.color = color;
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
                if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
                if (tex != null) { material.mainTexture = tex; if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", tex); }
                // A _CullMode of 0 means CullMode.Off, so both faces of every triangle are drawn.
                if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", 0f);
                // Meshes are split with the same ground prefix that isGround tests: ground meshes
                // go under the ground group and all others under the flower group.
                GameObject targetParent = name.StartsWith("FLOWEY_Ground_", StringComparison.Ordinal) ? ground : flower;
                GameObject go = new GameObject(name); go.transform.SetParent(targetParent.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            }
            return root;
        }
        public static Sprite LoadIcon(string file)
        {
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(File.ReadAllBytes(file))) throw new InvalidDataException("Icon PNG load failed");
            // The sprite covers the whole decoded image, has a centered pivot and uses 100 pixels
            // per world unit.
            return Sprite.Create(tex, new Rect(0,0,tex.width,tex.height), new Vector2(.5f,.5f), 100f);
        }

        /// <summary>
        /// Reads the RIFF/WAVE header, then walks the chunks by their id and size. It keeps the fmt
        /// fields and the data bytes and skips every other chunk. Only format tag 1 (PCM) at 16
        /// bits, with 1 or 2 channels and a rate of at least 8000 Hz, is accepted.
        /// </summary>
        public static AudioClip LoadPcmWav(string path)
        {
            using (FileStream f = File.OpenRead(path))
            using (BinaryReader r = new BinaryReader(f))
            {
                if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF")
                    throw new InvalidDataException("Not a RIFF WAV");
                // The overall RIFF size is read and ignored, because the chunk loop is bounded by
                // the real stream length.
                r.ReadUInt32();
                if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE")
                    throw new InvalidDataException("Not a WAVE");

                ushort channels = 0, bits = 0;
                int rate = 0;
                ushort formatTag = 0;
                byte[] pcmBytes = null;

                while (f.Position + 8 <= f.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
                    uint size = r.ReadUInt32();
                    long next = f.Position + size;
                    // A chunk that declares more bytes than are left in the file is rejected
                    // before any of it is read.
                    if (next > f.Length) throw new InvalidDataException("WAV chunk overrun");
                    if (id == "fmt ")
                    {
                        formatTag = r.ReadUInt16();
                        channels = r.ReadUInt16();
                        rate = r.ReadInt32();
                        // The byte rate and block align fields are skipped.
                        r.ReadInt32();
                        r.ReadUInt16();
                        bits = r.ReadUInt16();
                    }
                    else if (id == "data")
                    {
                        pcmBytes = r.ReadBytes((int)size);
                    }
                    // RIFF chunks are word-aligned, so an odd-sized chunk is followed by one pad
                    // byte. For example, size 17 moves to next + 1. Seeking here also skips any
                    // extension bytes in fmt that were not read.
                    f.Position = next + (size % 2);
                }

                if (formatTag != 1 || bits != 16 || channels < 1 || channels > 2 || rate < 8000 || pcmBytes == null)
                    throw new InvalidDataException("Expected mono/stereo PCM16 WAV");

                // For example, 4000 data bytes in stereo gives 4000 / (2 * 2) = 1000 frames and a
                // float array of 2000 samples. Sample i is read from byte offset i * 2.
                int samples = pcmBytes.Length / (channels * 2);
                float[] data = new float[samples * channels];
                for (int i = 0; i < data.Length; i++)
                    data[i] = BitConverter.ToInt16(pcmBytes, i * 2) / 32768f;

                // With stream set to false, the clip holds its samples in memory, which lets
                // SetData fill it. The length is given in frames per channel.
                AudioClip clip = AudioClip.Create("FLOWEY_Your_Best_Friend", samples, channels, rate, false);
                clip.SetData(data, 0);
                return clip;
            }
        }
    }
}
