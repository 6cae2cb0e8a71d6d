/*
 * Loads a binary glTF 2.0 file into a Unity GameObject hierarchy and plays its node animations.
 * Coordinates are mirrored into Unity's basis: Z is negated on positions and normals, X and Y on
 * quaternions, V on texture coordinates, and triangle winding is reversed. Open validates the
 * header and chunks, then Build creates one Transform per glTF node, parents them, makes materials
 * and meshes, attaches renderers and reads clips while Root stays inactive. Reader decodes
 * accessors straight from the shared file bytes. Afterwards Animate writes sampled keys onto
 * Nodes, SetMoodVisual changes opacity and glint visibility, and Dispose destroys Root and the
 * assets recorded in _owned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace NapstablookMonster;
internal sealed class GlbScene
{
    /// <summary>
    /// Holds the parsed JSON and the whole file's bytes. Every bufferView offset is added to
    /// _binary, the absolute position where the BIN chunk's data starts.
    /// </summary>
    internal class Reader
    {
        public readonly JObject Json;
        private readonly byte[] _bytes;
        private readonly int _binary;
        public Reader(JObject json, byte[] b, int bin)
        { Json = json; _bytes = b; _binary = bin; }

        public float[] FloatJson(JToken arr)
        {
            if (arr == null) return Array.Empty<float>();
            var a = (JArray)arr;
            var r = new float[a.Count];
            for (var i = 0; i < a.Count; i++) r[i] = (float)a[i];
            return r;
        }
        /// <summary>
        /// With coord true the Z component is negated, which mirrors a position into Unity's basis.
        /// Scale passes false because it is a size along each axis, not a direction.
        /// </summary>
        public Vector3 Vec3Json(JToken t, bool coord)
        { var v=FloatJson(t); return new Vector3(v[0], v[1], coord?-v[2]:v[2]); }
        /// <summary>
        /// Mirroring the Z axis keeps z and w and negates x and y. For example, a glTF turn about Y
        /// stored as (0, s, 0, c) becomes (0, -s, 0, c), the same turn seen in the mirrored frame.
        /// </summary>
        public Quaternion QuaternionJson(JToken t)
        { var v=FloatJson(t); return new Quaternion(-v[0],-v[1],v[2],v[3]); }

        /// <summary>
        /// Copies one bufferView's bytes as stored, without applying byteStride. It is used here
        /// only for embedded image data.
        /// </summary>
        public byte[] BufferViewBytes(int idx)
        {
            var view = (JObject)((JArray)Json["bufferViews"])[idx];
            var start = _binary + ((int?)view["byteOffset"] ?? 0);
            var len = (int)view["byteLength"];
            var output = new byte[len];
            Buffer.BlockCopy(_bytes, start, output, 0, len);
            return output;
        }

        /// <summary>
        /// Resolves an accessor's layout. n is the number of components per element and comp is the
        /// bytes per component. Stride defaults to tight packing, n*comp. For a VEC3 float accessor
        /// with count 100: n=3, comp=4, stride=12, len=300. start adds the BIN, view and accessor
        /// offsets.
        /// </summary>
        private void Accessor(int idx, out int start, out int stride, out int len, out int component, out int count, out int n)
        {
            var acc = (JObject)((JArray)Json["accessors"])[idx];
            var view = (JObject)((JArray)Json["bufferViews"])[(int)acc["bufferView"]];
            component = (int)acc["componentType"]; count = (int)acc["count"];
            var type = (string)acc["type"];
            n = type == "SCALAR"?1:type == "VEC2"?2:type == "VEC3"?3:type == "VEC4"?4:type == "MAT4"?16:1;
            var comp = component == 5126 || component == 5125 ? 4 : component == 5123 || component == 5122 ? 2 : 1;
            stride = (int?)view["byteStride"] ?? (n * comp);
            len = count * n;
            start = _binary + ((int?)view["byteOffset"] ?? 0);
            start += (int?)acc["byteOffset"] ?? 0;
        }

        /// <summary>
        /// Every component type is widened to float, and the accessor's normalized flag is not
        /// applied, so unsigned bytes come back as 0 to 255. Component types not listed yield 0.
        /// </summary>
        public float[] Floats(int idx)
        {
            Accessor(idx, out var start, out var stride, out var len, out var component, out var count, out var n);
            var result = new float[len];
            var comp = component == 5126 || component == 5125 ? 4 : component == 5123 || component == 5122 ? 2 : 1;
            for (var item = 0; item < count; item++)
                for (var componentIndex = 0; componentIndex < n; componentIndex++)
                {
                    // For example, with stride 12 and 4-byte components, item 2, component 1 is
                    // read at start+24+4.
                    var o = start + item * stride + componentIndex * comp;
                    result[item * n + componentIndex] = component switch
                    {
                        5126 => BitConverter.ToSingle(_bytes, o),
                        5125 => BitConverter.ToUInt32(_bytes, o),
                        5123 => BitConverter.ToUInt16(_bytes, o),
                        5122 => BitConverter.ToInt16(_bytes, o),
                        5121 => _bytes[o],
                        _ => 0
                    };
                }
            return result;
        }
        /// <summary>
        /// Index values come through Floats and are cast back to int.
        /// </summary>
        public int[] Indices(int idx)
        { var v=Floats(idx); var r=new int[v.Length]; for(var i=0;i<v.Length;i++)r[i]=(int)v[i]; return r; }
        public Vector3[] Vectors3(int idx, bool flipZ)
        { var v=Floats(idx); var r=new Vector3[v.Length/3]; for(var i=0;i<r.Length;i++)r[i]=new Vector3(v[i*3],v[i*3+1],flipZ?-v[i*3+2]:v[i*3+2]); return r; }
        /// <summary>
        /// The V coordinate is flipped because glTF puts the UV origin at the top and Unity puts it
        /// at the bottom. For example, v=0.25 becomes 0.75.
        /// </summary>
        public Vector2[] Vectors2(int idx)
        { var v=Floats(idx); var r=new Vector2[v.Length/2]; for(var i=0;i<r.Length;i++)r[i]=new Vector2(v[i*2],1-v[i*2+1]); return r; }
        /// <summary>
        /// Reads column-major 4x4 matrices and conjugates them by the Z mirror. An entry is negated
        /// when exactly one of its row or column is 2, so m[2,3] (Z translation) flips while m[2,2]
        /// keeps its sign. Each node matrix in Build is converted the same way.
        /// </summary>
        public Matrix4x4[] BindPoses(int idx)
        { var v=Floats(idx); var r=new Matrix4x4[v.Length/16]; for(var q=0;q<r.Length;q++){var m=Matrix4x4.identity;for(var c=0;c<4;c++)for(var row=0;row<4;row++)m[row,c]=v[q*16+c*4+row]*((row==2)?-1:1)*((c==2)?-1:1);r[q]=m;}return r; }
    }

    public GameObject Root;
    /// <summary>
    /// Indexed by glTF node index, so animation channels and skin joints address transforms
    /// directly.
    /// </summary>
    public Transform[] Nodes;
    /// <summary>
    /// Parallel to _baseMats: entry i of both refers to the same renderer.
    /// </summary>
    public Renderer[] Renderers;
    public Dictionary<string, GlbClip> Clips = new();
    private List<Renderer> _renderers = new();
    private List<Renderer> _glints = new();
    /// <summary>
    /// Snapshot of each renderer's material array after its per-renderer copy is assigned.
    /// SetMoodVisual writes opacity through these instances.
    /// </summary>
    private Material[][] _baseMats;
    // Meshes, materials and textures made for this scene, destroyed with Root in Dispose.
    private readonly HashSet<UnityEngine.Object> _owned = new();
    private bool _isPuddle;

    /// <summary>
    /// The JSON chunk is read from offset 20, after the 12-byte header and its own 8-byte chunk
    /// header. The BIN chunk header follows the JSON padded to 4 bytes, so a jsonLength of 1001
    /// puts binStart at 1024. Trailing NUL and space padding is trimmed before parsing.
    /// </summary>
    public static GlbScene Open(string path, bool isPuddle = false)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < 20 || BitConverter.ToUInt32(data, 0) != 0x46546C67 || BitConverter.ToUInt32(data, 4) != 2) throw new InvalidDataException("GLB 2.0 required: " + path);
        var jsonLength = BitConverter.ToInt32(data, 12); var jsonStart=20; var binStart=jsonStart+((jsonLength+3)/4*4);
        if(binStart+8>data.Length || BitConverter.ToUInt32(data,binStart+4)!=0x004E4942) throw new InvalidDataException("GLB binary chunk missing");
        var json=JObject.Parse(System.Text.Encoding.UTF8.GetString(data,jsonStart,jsonLength).TrimEnd('\0',' '));
        var scene=new GlbScene{ _isPuddle=isPuddle}; scene.Build(new Reader(json,data,binStart+8)); return scene;
    }
    /// <summary>
    /// Build order matters: every node Transform must exist before children and skin joints are
    /// resolved by index. Root stays inactive until renderers, materials and clips are all in
    /// place.
    /// </summary>
    private void Build(Reader r)
    {
        var nodes=(JArray)r.Json["nodes"];
        Nodes=new Transform[nodes.Count];
        Root=new GameObject(_isPuddle ? "Napstablook_Water_GLTF" : "Napstablook_Character_GLTF"); Root.SetActive(false);
        for(var node=0;node<nodes.Count;node++)
        {
            var details=(JObject)nodes[node]; var go=new GameObject((string)details["name"]??"node_"+node);Nodes[node]=go.transform;
            if (details["matrix"] is JArray)
            {
                // Convert the glTF column-major matrix into Unity's basis and
                // decompose it into position, rotation and scale.
                var matrix = r.FloatJson(details["matrix"]);
                var u=Matrix4x4.identity;
                for(var column=0;column<4;column++)for(var row=0;row<4;row++)
                    u[row,column]=matrix[column*4+row]*((row==2)?-1:1)*((column==2)?-1:1);
                // The fourth column is the translation. Each basis column's length is that axis's
                // scale, and LookRotation rebuilds the rotation from the normalised Z and Y axes.
                var position = new Vector3(u.m03, u.m13, u.m23);
                var axisX = new Vector3(u.m00, u.m10, u.m20);
                var axisY = new Vector3(u.m01, u.m11, u.m21);
                var axisZ = new Vector3(u.m02, u.m12, u.m22);
                var scale = new Vector3(axisX.magnitude, axisY.magnitude, axisZ.magnitude);
                // A near-zero axis would divide by zero, so such a node keeps its default identity
                // transform.
                if (scale.x > 0.000001f && scale.y > 0.000001f && scale.z > 0.000001f)
                {
                    go.transform.localPosition = position;
                    go.transform.localRotation = Quaternion.LookRotation(axisZ / scale.z, axisY / scale.y);
                    go.transform.localScale = scale;
                }
            }
            else
            {
                // Missing TRS fields fall back to glTF defaults: zero translation, identity
                // rotation and unit scale.
                go.transform.localPosition = r.Vec3Json(details["translation"] ?? new JArray(0.0,0,0),true);
                go.transform.localRotation = r.QuaternionJson(details["rotation"] ?? new JArray(0.0,0,0,1));
                go.transform.localScale = r.Vec3Json(details["scale"] ?? new JArray(1.0,1,1),false);
            }
        }
        var hasParent=new bool[Nodes.Length];
        // Child indices outside the node range are ignored. SetParent with false keeps the local
        // TRS just assigned. A node listed under several parents ends up under the last one.
        for(var node=0;node<nodes.Count;node++){var children=nodes[node]["children"] as JArray;if(children==null)continue;foreach(var child in children){var childIndex=(int)child;if(childIndex>=0&&childIndex<Nodes.Length){Nodes[childIndex].SetParent(Nodes[node],false);hasParent[childIndex]=true;}}}
        // Nodes that no node lists as a child become direct children of Root.
        for(var i=0;i<Nodes.Length;i++) if(!hasParent[i]) Nodes[i].SetParent(Root.transform,false);
        var mats=MakeMaterials(r,_isPuddle); var meshes=r.Json["meshes"] as JArray; var skins=r.Json["skins"] as JArray;
        var meshMap=new Dictionary<int,Mesh>();
        for(var node=0;node<nodes.Count;node++)
        {
            var details=(JObject)nodes[node]; if(details["mesh"]==null)continue;
            var name = Nodes[node].name;
            // Character scenes drop puddle and ripple parts, and both scene kinds drop eye-fill
            // and disabled nodes, all matched by name substrings.
            if (!_isPuddle && (name.Contains("Puddle") || name.Contains("Ripple") || name.Contains("Circle") || name.Contains("Unused_SparklePlaceholder"))) continue;
            if (name.Contains("EyeSolidFill") || name.Contains("DISABLED")) continue;
            var prims=(JArray)((JObject)meshes[(int)details["mesh"]])["primitives"];
            for(var p=0;p<prims.Count;p++)
            {
                var prim=(JObject)prims[p];
                // The key packs mesh and primitive, so mesh 3, primitive 2 gives 3002. Keys stay
                // distinct only while a mesh has fewer than 1000 primitives.
                var meshKey=(int)details["mesh"]*1000+p;
                // Only unskinned nodes share a mesh. A skinned node always gets its own mesh
                // because its bindposes are written per skin below. Re-adding a shared mesh to the
                // HashSet has no effect.
                var sharedMesh=details["skin"] == null && meshMap.TryGetValue(meshKey, out var reused) ? reused : MakeMesh(r,prim);
                if (details["skin"] == null) meshMap[meshKey] = sharedMesh;
                _owned.Add(sharedMesh);
                var child=new GameObject("render_"+p);child.transform.SetParent(Nodes[node],false);
                // An absent or out-of-range material index falls back to a white default. A null
                // from MakeMaterials, or from the default factory, skips the primitive and leaves
                // its render_ child empty.
                var mat=prim["material"]!=null && (int)prim["material"]<mats.Length ? mats[(int)prim["material"]] : NapstaRuntimeMaterials.Make("Napstablook_Default",Color.white);
                if (mat == null) { NapstablookPlugin.ModLogger.LogWarning("Skipped mesh with no HDRP-supported material: " + name); continue; }
                _owned.Add(mat);
                Renderer renderer;
                if(details["skin"]!=null && skins!=null)
                {
                    var skin=(JObject)skins[(int)details["skin"]]; var joints=(JArray)skin["joints"];
                    var bones=new Transform[joints.Count]; for(var q=0;q<joints.Count;q++)bones[q]=Nodes[(int)joints[q]];
                    sharedMesh.bindposes=r.BindPoses((int)skin["inverseBindMatrices"]);
                    // Skin joint order defines bone order, which the JOINTS_0 indices in MakeMesh
                    // refer to. Fixed bounds of 15 units around the root bone, plus
                    // updateWhenOffscreen, keep the animated mesh from being culled.
                    var smr=child.AddComponent<SkinnedMeshRenderer>(); smr.sharedMesh=sharedMesh;smr.bones=bones;smr.rootBone=bones.Length>0?bones[0]:null;smr.updateWhenOffscreen=true;smr.localBounds=new Bounds(Vector3.zero,Vector3.one*15); renderer=smr;
                }
                else { child.AddComponent<MeshFilter>().sharedMesh=sharedMesh; renderer=child.AddComponent<MeshRenderer>(); }
                // Each renderer gets its own material copy so opacity changes affect only that
                // renderer. The source material in mats is owned as well.
                renderer.sharedMaterial = new Material(mat);
                _owned.Add(renderer.sharedMaterial);
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                _renderers.Add(renderer);
                if(name.Contains("WanderOnly_Glint")||name.Contains("Sparkle")) _glints.Add(renderer);
            }
        }
        Renderers=_renderers.ToArray();
        _baseMats=new Material[Renderers.Length][];
        for(var i=0;i<Renderers.Length;i++)_baseMats[i]=Renderers[i].sharedMaterials;
        ReadClips(r);
        Root.SetActive(true);
    }

    /// <summary>
    /// Puddle scenes are left unchanged. Wander and Spawning cap alpha at 0.54 times fade, so fade
    /// 1 gives 0.54; other states use the clamped fade directly. Glints show only in Wander, every
    /// renderer hides once fade is 0.005 or less, and glint materials keep their opacity.
    /// </summary>
    public void SetMoodVisual(int state, float fade)
    {
        if (_isPuddle) return;
        var pale = state == (int)MoodState.Wander;
        var baseAlpha = pale || state == (int)MoodState.Spawning ? Mathf.Clamp01(0.54f * fade) : Mathf.Clamp01(fade);
        for(var rendererIndex=0;rendererIndex<Renderers.Length;rendererIndex++)
        {
            var renderer=Renderers[rendererIndex];
            if(renderer==null)continue;
            var isGlint=_glints.Contains(renderer);
            renderer.enabled=(!isGlint || pale) && fade>0.005f;
            if(isGlint)continue;
            for(var materialIndex=0;materialIndex<_baseMats[rendererIndex].Length;materialIndex++)
            {
                var material=_baseMats[rendererIndex][materialIndex]; if(material == null) continue;
                NapstaRuntimeMaterials.SetOpacity(material,baseAlpha);
            }
        }
    }

    /// <summary>
    /// Returns the first glint that has a MeshFilter, so skinned glints are skipped. The returned
    /// mesh and material still belong to this scene and are destroyed by Dispose.
    /// </summary>
    internal bool TryGetNativeStarTemplate(out Mesh mesh,out Material material)
    {
        mesh = null;
        material = null;
        foreach (var renderer in _glints)
        {
            if (renderer == null) continue;
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null || renderer.sharedMaterial == null) continue;
            mesh = filter.sharedMesh;
            material = renderer.sharedMaterial;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Destroying Root removes the GameObjects and components but not meshes, materials or
    /// textures, so those are destroyed separately from _owned.
    /// </summary>
    public void Dispose() { if (Root != null) UnityEngine.Object.Destroy(Root); foreach (var asset in _owned) if (asset != null) UnityEngine.Object.Destroy(asset); }

    /// <summary>
    /// Unknown clip names do nothing. Looping wraps time by the duration, so duration 2 and time
    /// 5.5 sample 1.5; otherwise time is clamped to [0, Duration]. Every path is interpolated
    /// linearly, with Slerp for rotations.
    /// </summary>
    public void Animate(string name,float time,bool loop)
    {
        if(!Clips.TryGetValue(name,out var clip))return;
        var sample=loop && clip.Duration>0.001f?time%clip.Duration:Mathf.Clamp(time,0,clip.Duration);
        for(var i=0;i<clip.Channels.Count;i++)
        {
            var channel=clip.Channels[i];if(channel.Node<0||channel.Node>=Nodes.Length)continue;
            var locate=channel.Locate(sample);
            var next=Mathf.Min(locate+1,channel.Times.Length-1);
            var span=channel.Times[next]-channel.Times[locate];
            // With times [0,1,2] and sample 1.5: locate=1, next=2, weight=0.5. Past the last key
            // next equals locate, span is 0, and the last value holds.
            var weight=span<0.00001f?0:Mathf.Clamp01((sample-channel.Times[locate])/span);
            var arity=channel.Arity;
            var start=locate*arity;
            var end=next*arity;
            if(channel.Path=="translation")
            {
                // The interpolated Z is negated to match Vec3Json's mirroring.
                Nodes[channel.Node].localPosition=new Vector3(Mathf.Lerp(channel.Values[start],channel.Values[end],weight),Mathf.Lerp(channel.Values[start+1],channel.Values[end+1],weight),-Mathf.Lerp(channel.Values[start+2],channel.Values[end+2],weight));
            }
            else if(channel.Path=="scale")
            {
                Nodes[channel.Node].localScale=new Vector3(
                    Mathf.Lerp(channel.Values[start],channel.Values[end],weight),
                    Mathf.Lerp(channel.Values[start+1],channel.Values[end+1],weight),
                    Mathf.Lerp(channel.Values[start+2],channel.Values[end+2],weight));
            }
            else if(channel.Path=="rotation")
            {
                // Convert quaternion into Unity's left-handed coordinate basis.
                var from=new Quaternion(-channel.Values[start],-channel.Values[start+1],channel.Values[start+2],channel.Values[start+3]);
                var to=new Quaternion(-channel.Values[end],-channel.Values[end+1],channel.Values[end+2],channel.Values[end+3]);
                Nodes[channel.Node].localRotation=Quaternion.Slerp(from,to,weight);
            }
        }
    }
    /// <summary>
    /// Only translation, scale and rotation channels are kept. A channel without keys, or with
    /// fewer values than keys times arity, is dropped; for example, 10 rotation keys need 40
    /// values. Clip names that repeat overwrite earlier clips.
    /// </summary>
    private void ReadClips(Reader r)
    {
        if(!(r.Json["animations"] is JArray animations))return;
        foreach(var entry in animations)
        {
            var animation=(JObject)entry; var clip=new GlbClip{Name=(string)animation["name"]??"Unnamed"};
            var samplers=(JArray)animation["samplers"];
            foreach(var channelToken in (JArray)animation["channels"])
            {
                var channel=(JObject)channelToken; var sampler=(JObject)samplers[(int)channel["sampler"]];
                var path=(string)channel["target"]["path"]; if(path!="translation"&&path!="scale"&&path!="rotation")continue;
                var times=r.Floats((int)sampler["input"]); if(times.Length==0)continue;
                var track=new GlbTrack{Node=(int)channel["target"]["node"],Path=path,Times=times,Values=r.Floats((int)sampler["output"]),Arity=path=="rotation"?4:3};
                if(track.Values.Length<track.Times.Length*track.Arity)continue;
                // Duration is the latest key time across the clip's kept channels.
                clip.Duration=Mathf.Max(clip.Duration,times[times.Length-1]);clip.Channels.Add(track);
            }
            Clips[clip.Name]=clip;
        }
    }
    /// <summary>
    /// Returns one slot per glTF material, index-aligned with primitive material indices; a slot
    /// stays null when the factory returns null. Character materials are always transparent, while
    /// puddle materials are transparent only with alphaMode BLEND. Smoothness is 1 minus roughness,
    /// so roughness 0.3 gives 0.7.
    /// </summary>
    private Material[] MakeMaterials(Reader r,bool isPuddle)
    {
        var materials=r.Json["materials"] as JArray; var output=new Material[materials==null ? 0 : materials.Count]; var textures=r.Json["textures"] as JArray; var images=r.Json["images"] as JArray;
        var loaded=new Dictionary<int,Texture2D>();
        for(var i=0;i<output.Length;i++)
        {
            var desc=(JObject)materials[i];var pbr=desc["pbrMetallicRoughness"] as JObject;
            var factor=pbr?["baseColorFactor"] as JArray;var color=factor==null?Color.white:new Color((float)factor[0],(float)factor[1],(float)factor[2],(float)factor[3]);
            var transparent=!isPuddle || (string)desc["alphaMode"]=="BLEND";
            var materialName = (string)desc["name"] ?? "glb_mat_" + i;
            var unlit = desc["extensions"]?["KHR_materials_unlit"] != null;
            var cloth = materialName.Contains("Cloth");
            var rough = pbr?["roughnessFactor"] != null ? (float)pbr["roughnessFactor"] : 1f;
            var emissive = desc["emissiveFactor"] as JArray;
            var emission = emissive == null ? Color.black : new Color((float)emissive[0],(float)emissive[1],(float)emissive[2],1f);
            // The glow setting is clamped to [0,1] and defaults to 0.18 when no setting exists.
            // Puddles get 0, cloth gets the full value and other materials half.
            var configuredGlow = NapstablookPlugin.GhostGlow == null ? 0.18f : Mathf.Clamp01(NapstablookPlugin.GhostGlow.Value);
            Material mat = unlit
                ? NapstaRuntimeMaterials.Make(materialName,color,null,transparent)
                : NapstaRuntimeMaterials.MakeLit(materialName,color,null,transparent,
                    1f-rough,isPuddle ? 0f : cloth ? configuredGlow : configuredGlow*0.5f,
                    emission,depthOffset:isPuddle ? 0 : cloth ? -10 : 10,deferred:cloth);
            if (mat == null) continue;
            var baseColorTexture = pbr?["baseColorTexture"]?["index"];
            if (baseColorTexture != null && textures != null && images != null)
            {
                var image = (int)textures[(int)baseColorTexture]["source"];
                // Decoded textures are cached by image index, so an image shared by several
                // materials is decoded once. Only images stored in a bufferView are loaded.
                if (!loaded.TryGetValue(image, out var texture))
                {
                    var imageDescription = (JObject)images[image];
                    if (imageDescription["bufferView"] != null)
                    {
                        var imageBytes = r.BufferViewBytes((int)imageDescription["bufferView"]);
                        // The 2x2 size is replaced by LoadImage. A failed decode destroys the
                        // texture, and because it is not cached, later materials try that image
                        // again.
                        texture = new Texture2D(2,2,TextureFormat.RGBA32,true);
                        if (!texture.LoadImage(imageBytes)) UnityEngine.Object.Destroy(texture);
                        else
                        {
                            texture.wrapMode=TextureWrapMode.Repeat;texture.filterMode=FilterMode.Bilinear;
                            loaded[image]=texture;_owned.Add(texture);
                        }
                    }
                }
                if (texture != null)
                {
                    // The texture is set on whichever base-map property the chosen shader exposes.
                    if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", texture);
                    if (mat.HasProperty("_UnlitColorMap")) mat.SetTexture("_UnlitColorMap", texture);
                    if (mat.HasProperty("_MainTex"))
                        mat.SetTexture("_MainTex",texture);
                }
            }
            output[i]=mat;_owned.Add(mat);
        }
        return output;
    }
    /// <summary>
    /// The vertex count comes from the POSITION accessor, and more than 65535 vertices switches to
    /// 32-bit indices. Positions and normals are Z-mirrored like node transforms.
    /// </summary>
    private static Mesh MakeMesh(Reader r, JObject p)
    {
        var attributes=(JObject)p["attributes"];
        var vertexCount=(int)((JObject)((JArray)r.Json["accessors"])[(int)attributes["POSITION"]])["count"];
        var mesh=new Mesh{name="GLB_NapstablookMesh"};
        if(vertexCount>65535)mesh.indexFormat=IndexFormat.UInt32;
        mesh.vertices=r.Vectors3((int)attributes["POSITION"],true);
        if(attributes["NORMAL"]!=null)mesh.normals=r.Vectors3((int)attributes["NORMAL"],true);
        if(attributes["TEXCOORD_0"]!=null)mesh.uv=r.Vectors2((int)attributes["TEXCOORD_0"]);
        if(attributes["JOINTS_0"]!=null && attributes["WEIGHTS_0"]!=null){
            var joints=r.Floats((int)attributes["JOINTS_0"]);var weights=r.Floats((int)attributes["WEIGHTS_0"]);
            var bone=new BoneWeight[vertexCount];
            // Weights are rescaled to sum to 1: 0.5, 0.3, 0.1, 0 (total 0.9) become about 0.556,
            // 0.333, 0.111, 0. An all-zero set uses total 1 and stays zero.
            for(var i=0;i<vertexCount;i++){var b=i*4;var total=weights[b]+weights[b+1]+weights[b+2]+weights[b+3];if(total<0.000001f)total=1;
                bone[i]=new BoneWeight{boneIndex0=(int)joints[b],boneIndex1=(int)joints[b+1],boneIndex2=(int)joints[b+2],boneIndex3=(int)joints[b+3],weight0=weights[b]/total,weight1=weights[b+1]/total,weight2=weights[b+2]/total,weight3=weights[b+3]/total};}
            mesh.boneWeights=bone;
        }
        // Mirroring flips handedness, so the second and third index of each triangle are swapped,
        // turning (0,1,2) into (0,2,1). Leftover indices beyond a multiple of three are not
        // swapped.
        var raw=r.Indices((int)p["indices"]); for(var i=0;i+2<raw.Length;i+=3){var t=raw[i+1];raw[i+1]=raw[i+2];raw[i+2]=t;} mesh.triangles=raw;
        // Normals are rebuilt only when the file has none, after triangles are set because the
        // calculation needs them.
        if(attributes["NORMAL"]==null)mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}

internal sealed class GlbClip { public string Name; public float Duration; public readonly List<GlbTrack> Channels=new(); }
/// <summary>
/// Values holds Arity floats per key, laid out in the same order as Times.
/// </summary>
internal sealed class GlbTrack
{
    public int Node;
    public int Arity;
    public string Path;
    public float[] Times;
    public float[] Values;
    /// <summary>
    /// Binary search for the last key with Times[m] &lt;= t, assuming ascending times; the upper
    /// midpoint guarantees progress. With times [0,0.5,1] and t=0.7 it returns 1. A t before the
    /// first key returns 0.
    /// </summary>
    public int Locate(float t)
    {
        var a=0;var b=Times.Length-1;while(a<b){var m=(a+b+1)/2;if(Times[m]<=t)a=m;else b=m-1;}return a;
    }
}
