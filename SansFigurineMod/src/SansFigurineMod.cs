/*
 * Loads the runtime assets for a holdable figurine scrap item and gates its use. WaveLoader turns
 * a PCM16 WAV file into an AudioClip, and SansMeshLoader builds a mesh and a textured material
 * from a custom binary file and a PNG. SansRunner forwards Unity's frame, GUI and quit callbacks
 * to static Plugin methods. SansFigurineScrap catches clicks from mouse polling or from
 * ItemActivate, throttles them locally and hands them to Plugin.RequestUse, while ServerCanUse
 * applies a separate server-side cooldown. SansFigurineHeldVisual keeps the child model upright
 * and facing the holder while the item is held.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SansFigurineMod
{
    public enum SansLanguage
    {
        Korean,
        English
    }

    internal static class WaveLoader
    {
        /// <summary>
        /// Reads the whole file, walks its chunks, and converts the samples to floats. If a chunk
        /// id repeats, the last "fmt " or "data" chunk read is the one used.
        /// </summary>
        internal static AudioClip Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            // 44 bytes is the size of the smallest standard RIFF/WAVE header, so shorter input is
            // rejected before any chunk is read.
            if (data.Length < 44 || ReadFour(data, 0) != "RIFF" || ReadFour(data, 8) != "WAVE") throw new InvalidDataException("Not a RIFF WAV: " + path);
            int offset = 12, channels = 0, rate = 0, bitsPerSample = 0, dataOffset = -1, dataSize = 0;
            ushort fmtCode = 0;
            while (offset + 8 <= data.Length)
            {
                string id = ReadFour(data, offset); int size = BitConverter.ToInt32(data, offset + 4);
                // The sum is computed as a long, so a huge declared size cannot overflow and slip
                // past the bounds check.
                if (size < 0 || offset + 8L + size > data.Length) throw new InvalidDataException("Invalid WAV chunk");
                if (id == "fmt ") { fmtCode = BitConverter.ToUInt16(data, offset + 8); channels = BitConverter.ToUInt16(data, offset + 10); rate = BitConverter.ToInt32(data, offset + 12); bitsPerSample = BitConverter.ToUInt16(data, offset + 22); }
                if (id == "data") { dataOffset = offset + 8; dataSize = size; }
                // Chunks are padded to even length, so odd sizes skip one extra byte: a size of 5
                // advances 8 + 5 + 1 = 14 bytes.
                offset += 8 + size + (size & 1);
            }
            if (fmtCode != 1 || bitsPerSample != 16 || channels < 1 || channels > 2 || rate < 8000 || dataOffset < 0) throw new NotSupportedException("Only mono/stereo PCM16 WAV is supported: " + path);
            // Integer division drops any trailing partial frame: 10 data bytes in stereo give 10 /
            // 2 / 2 = 2 frames and 4 samples.
            int frames = dataSize / 2 / channels; float[] samples = new float[frames * channels];
            // Dividing by 32768 maps -32768 to -1.0 and 32767 to just under 1.0.
            for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, dataOffset + i * 2) / 32768f;
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, channels, rate, false);
            if (!clip.SetData(samples, 0)) throw new InvalidOperationException("Failed to set WAV data");
            return clip;
        }
        private static string ReadFour(byte[] bytes, int start) { return Encoding.ASCII.GetString(bytes, start, 4); }
    }
    public sealed class SansRunner : MonoBehaviour { private void Update() { Plugin.TickInstance(); } private void LateUpdate() { Plugin.LateTickInstance(); } private void OnGUI() { Plugin.GuiInstance(); } private void OnApplicationQuit() { Plugin.ShutdownInstance(); } }

    internal static class SansMeshLoader
    {
        internal struct Imported { internal Mesh Mesh; internal Material Material; internal Texture2D Texture; }
        /// <summary>
        /// Expects an 8-byte magic, then int32 vertex and index counts, then 32 bytes per vertex
        /// (position xyz, uv, normal xyz), then uint32 indices. The file must be exactly that long.
        /// </summary>
        internal static Imported Import(string assetFolder)
        {
            string meshPath = Path.Combine(assetFolder, "sans_mesh.bin"), texPath = Path.Combine(assetFolder, "sans_texture.png");
            Mesh mesh = new Mesh(); mesh.name = "SansFigurineRuntimeMesh";
            using (BinaryReader br = new BinaryReader(File.OpenRead(meshPath)))
            {
                byte[] magic = br.ReadBytes(8);
                if (!Encoding.ASCII.GetString(magic).Equals("SANSMSH1")) throw new InvalidDataException("Unsupported Sans mesh data format");
                int vertexCount = br.ReadInt32();
                int indexCount = br.ReadInt32();
                // The 60000 cap keeps the vertex count inside the 16-bit index range that a new
                // Mesh uses by default.
                if (vertexCount < 3 || vertexCount > 60000 || indexCount < 3 || indexCount > 600000 || indexCount % 3 != 0) throw new InvalidDataException("Invalid Sans mesh vertex/index counts");
                // For example, 3 vertices and 3 indices require 16 + 96 + 12 = 124 bytes, with no
                // trailing data allowed.
                long expected = 16L + vertexCount * 32L + indexCount * 4L;
                if (br.BaseStream.Length != expected) throw new InvalidDataException("Sans mesh data is incomplete or has an invalid size");
                Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                Vector2[] uv = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                }
                int[] indices = new int[indexCount];
                for (int i = 0; i < indexCount; i++) { uint index = br.ReadUInt32(); if (index >= (uint)vertexCount) throw new InvalidDataException("Index outside vertex array"); indices[i] = (int)index; }
                // Vertices are assigned before triangles because Unity checks triangle indices
                // against the current vertex array.
                mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = indices; mesh.normals = normals; mesh.RecalculateBounds();
                Plugin.Log.LogInfo("Sans figure geometry loaded: " + vertexCount + " vertices, " + (indexCount / 3) + " triangles.");
            }
            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
            // decoded PNG.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(texPath))) throw new InvalidDataException("Could not decode Sans PNG texture");
            texture.name = "SansFigurineTexture"; texture.wrapMode = TextureWrapMode.Repeat;
            // Tries the HDRP Lit shader under both of its names before falling back to Standard.
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("High Definition Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null) throw new InvalidOperationException("Could not find a usable material shader");
            Material material = new Material(shader);
            material.name = "SansFigurineRuntimeMaterial";
            // Only the texture and colour properties that the chosen shader exposes are set, so
            // one path serves both HDRP and Standard.
            if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            return new Imported { Mesh = mesh, Material = material, Texture = texture };
        }
    }

    public sealed class SansFigurineHeldVisual : MonoBehaviour
    {
        private static readonly Vector3 DefaultModelOffset = new Vector3(0f, 0.17f, 0f);
        private SansFigurineScrap scrap;
        private Transform model;
        private bool wasHeld;

        /// <summary>
        /// Looks up the scrap component and the child named "SansFigureModel" lazily, and does
        /// nothing until both exist.
        /// </summary>
        private void LateUpdate()
        {
            if (scrap == null) scrap = GetComponent<SansFigurineScrap>();
            if (scrap == null) return;
            if (model == null) model = transform.Find("SansFigureModel");
            if (model == null) return;

            PlayerControllerB holder = scrap.playerHeldBy;
            if (scrap.isHeld && holder != null)
            {
                Vector3 facing = holder.transform.forward;
                facing.y = 0f;
                // If the holder looks straight up or down, the flattened vector is near zero, so
                // the last rotation is kept rather than calling LookRotation on it.
                if (facing.sqrMagnitude > 0.0001f) model.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
                // The position is set in world space, 0.17 units straight up, so the model stays
                // upright whatever the item's own rotation is.
                model.position = transform.position + Vector3.up * 0.17f;
                if (!wasHeld)
                {
                    wasHeld = true;
                    Plugin.Log.LogInfo("Sans held visual aligned upright toward holder.");
                }
                return;
            }

            // The default local pose is restored once, on the first frame after the item is
            // released.
            if (wasHeld)
            {
                model.localPosition = DefaultModelOffset;
                model.localRotation = Quaternion.identity;
                wasHeld = false;
            }
        }
    }

    public sealed class SansFigurineScrap : GrabbableObject
    {
        private int lastRequestedFrame = -1;
        private float nextLocalActivation;
        private float nextServerActivation;
        private float pendingFatalUntil;
        /// <summary>
        /// Cleared for good the first time Input throws InvalidOperationException, after which only
        /// ItemActivate triggers use.
        /// </summary>
        private bool legacyMousePollingEnabled = true;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            try { Plugin.Log.LogInfo("Sans figurine NetworkObject spawned: " + NetworkObjectId.ToString()); }
            catch (Exception) { }
        }
        public override void Update()
        {
            base.Update();
            if (!legacyMousePollingEnabled || !CanUseLocally()) return;
            bool mouseClicked;
            try { mouseClicked = Input.GetMouseButtonDown(0); }
            catch (InvalidOperationException)
            {
                legacyMousePollingEnabled = false;
                Plugin.Log.LogWarning("Legacy mouse polling unavailable; using ItemActivate callbacks.");
                return;
            }
            if (mouseClicked) TryUse("mouse");
        }
        /// <summary>
        /// isBeingUsed is reset after every activation, and only a button-down press counts as a
        /// use attempt.
        /// </summary>
        public override void ItemActivate(bool used, bool buttonDown = true) { base.ItemActivate(used, buttonDown); isBeingUsed = false; if (buttonDown) TryUse("activate"); }
        /// <summary>
        /// Blocks local use until the given seconds plus a 0.35 s margin have passed.
        /// ClearFatalPending lifts the block early.
        /// </summary>
        internal void PrepareFatalSound(float seconds) { pendingFatalUntil = Time.realtimeSinceStartup + seconds + .35f; }
        internal void ClearFatalPending() { pendingFatalUntil = 0f; }
        /// <summary>
        /// Only the owning, living holder of an unpocketed item may click, and not while a fatal
        /// sound window is pending.
        /// </summary>
        private bool CanUseLocally() { return Time.realtimeSinceStartup >= pendingFatalUntil && isHeld && !isPocketed && playerHeldBy != null && playerHeldBy.IsOwner && !playerHeldBy.isPlayerDead; }
        private void TryUse(string inputSource)
        {
            if (!CanUseLocally()) return;
            // The frame check stops one click from firing twice via both mouse polling and
            // ItemActivate. The 0.18 s cooldown means a click at 10.0 s blocks another until 10.18
            // s.
            if (lastRequestedFrame == Time.frameCount || Time.realtimeSinceStartup < nextLocalActivation) return;
            lastRequestedFrame = Time.frameCount;
            nextLocalActivation = Time.realtimeSinceStartup + .18f;
            Plugin.Log.LogInfo("Sans click pressed (" + inputSource + ")");
            Plugin.RequestUse(this);
        }
        /// <summary>
        /// Returning true also starts the 0.15 s server cooldown, so each call that succeeds
        /// consumes that window.
        /// </summary>
        internal bool ServerCanUse() { if (Time.realtimeSinceStartup < nextServerActivation) return false; nextServerActivation = Time.realtimeSinceStartup + .15f; return true; }
    }
}
