/*
 * Plays glTF animation clips on a loaded node hierarchy by sampling keyframes into local
 * transforms and blend-shape weights. Initialise parses the clips into a static cache keyed by
 * asset key, records the rest pose, and starts the looping idle clip. EnsureBound later reconnects
 * any instance to that cache through its serialized key and node names, rebuilding node references
 * by name when they are missing. Update advances the time for the current clip, and Sample
 * linearly interpolates each track into the transforms. Sampled rotations are kept for queries by
 * other components.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace MuffetMod {
    // Lightweight embedded glTF animation player.
    public sealed class MuffetGltfAnimator : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance, so a copy that has only the serialized assetKey can find clips
        /// that another instance parsed.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, Clip>> AssetClips = new Dictionary<string, Dictionary<string, Clip>>(StringComparer.OrdinalIgnoreCase);
        class Track { public int node; public string path; public float[] times; public float[] values; public int components; }
        class Clip { public string name; public float duration; public readonly List<Track> tracks = new List<Track>(); }
        [SerializeField] string assetKey;
        [SerializeField] Transform[] nodes;
        [SerializeField] string[] nodeNames;
        [SerializeField] SkinnedMeshRenderer[] morphs;
        [SerializeField] Vector3[] basePos;
        [SerializeField] Vector3[] baseScale;
        [SerializeField] Quaternion[] baseRot;
        readonly Dictionary<Transform, int> nodeIndices = new Dictionary<Transform, int>();
        /// <summary>
        /// Only holds node rotations written by the latest Sample. The dictionary is cleared at the
        /// start of each call.
        /// </summary>
        readonly Dictionary<int, Quaternion> sampledRotations = new Dictionary<int, Quaternion>();
        Dictionary<string, Clip> clips;
        Clip current;
        float elapsed; bool bound; bool reported; bool looping=true;

        /// <summary>
        /// The accessor returns the flattened floats of a glTF accessor index, and it is used for
        /// sampler input times and output values.
        /// </summary>
        internal void Initialise(Dictionary<string,object> doc, byte[] data, Func<int,float[]> accessor, Transform[] loadedNodes, SkinnedMeshRenderer[] blendRenderers, string sourceKey) {
            assetKey = sourceKey;
            nodes=loadedNodes;
            nodeNames=new string[nodes.Length];
            for(int n=0;n<nodes.Length;n++) nodeNames[n]=nodes[n].name;
            morphs=blendRenderers;
            basePos=new Vector3[nodes.Length];baseScale=new Vector3[nodes.Length];baseRot=new Quaternion[nodes.Length];
            for(int i=0;i<nodes.Length;i++){basePos[i]=nodes[i].localPosition;baseScale[i]=nodes[i].localScale;baseRot[i]=nodes[i].localRotation;}
            var cache=new Dictionary<string,Clip>(StringComparer.OrdinalIgnoreCase);
            foreach(var a in GltfJson.GetArray(doc,"animations")){
                var clip=new Clip{name=GltfJson.GetString(a,"name","")};
                var samplers=GltfJson.GetArray(a,"samplers");
                foreach(var ch in GltfJson.GetArray(a,"channels")){
                    var target=GltfJson.Get(ch,"target");
                    // Channels that target nodes outside the loaded array are dropped.
                    int node=GltfJson.GetInt(target,"node",-1);if(node<0||node>=nodes.Length)continue;
                    string path=GltfJson.GetString(target,"path","");
                    int sid=GltfJson.GetInt(ch,"sampler",-1);if(sid<0||sid>=samplers.Count)continue;
                    var s=samplers[sid];
                    var times=accessor(GltfJson.GetInt(s,"input",0));
                    var values=accessor(GltfJson.GetInt(s,"output",0));
                    // Rotation uses 4 floats per key, and translation and scale use 3. For
                    // weights, the count is derived per key: 20 values over 5 keys gives 4 morph
                    // weights.
                    int components=path=="rotation"?4:path=="weights"?(times.Length==0?0:values.Length/times.Length):3;
                    // Tracks whose value count does not match keys times components are skipped,
                    // so Sample never indexes past the value array.
                    if(components<1||times.Length==0||values.Length!=times.Length*components)continue;
                    clip.tracks.Add(new Track{node=node,path=path,times=times,values=values,components=components});
                    clip.duration=Mathf.Max(clip.duration,times[times.Length-1]);
                }
                // Unnamed clips are discarded, and a later clip with the same name replaces an
                // earlier one.
                if(!string.IsNullOrEmpty(clip.name))cache[clip.name]=clip;
            }
            AssetClips[assetKey]=cache;
            // Clearing bound forces the node index to be rebuilt against the nodes just stored.
            bound=false; EnsureBound();
            Play("Idle_6Arms_Breathing",true);
            MuffetPlugin.Log.LogInfo("[MuffetGLB] Source animation cache '"+assetKey+"': clips="+cache.Count+" idle="+cache.ContainsKey("Idle_6Arms_Breathing"));
        }
        bool EnsureBound() {
            if(bound)return true;
            Dictionary<string,Clip> cache;
            if(string.IsNullOrEmpty(assetKey)||baseRot==null||nodeNames==null||nodeNames.Length!=baseRot.Length||!AssetClips.TryGetValue(assetKey,out cache))return false;
            // Serialized node references are trusted only if all are present and lie under this
            // object.
            bool rebind=nodes==null||nodes.Length!=nodeNames.Length;
            if(!rebind)for(int i=0;i<nodes.Length;i++)if(nodes[i]==null||!nodes[i].IsChildOf(transform)){rebind=true;break;}
            if(rebind){
                var found=new Dictionary<string,Transform>(StringComparer.Ordinal);
                // When several transforms share a name, the first one found wins.
                foreach(Transform t in GetComponentsInChildren<Transform>(true))if(!found.ContainsKey(t.name))found[t.name]=t;
                var rebound=new Transform[nodeNames.Length];
                // If any recorded name is missing, binding fails and is attempted again on the
                // next call.
                for(int i=0;i<rebound.Length;i++)if(!found.TryGetValue(nodeNames[i],out rebound[i]))return false;
                nodes=rebound;
                var rendered=new SkinnedMeshRenderer[nodes.Length];
                // Renderers are taken per node, so morphs[i] stays aligned with nodes[i], which
                // Sample relies on for weights tracks.
                for(int i=0;i<nodes.Length;i++)rendered[i]=nodes[i].GetComponent<SkinnedMeshRenderer>();
                morphs=rendered;
            }
            clips=cache;
            nodeIndices.Clear();
            for(int i=0;i<nodes.Length;i++)if(nodes[i]!=null)nodeIndices[nodes[i]]=i;
            bound=true;if(!reported){reported=true;MuffetPlugin.Log.LogInfo("[MuffetGLB] Animator rebound on spawned object: "+assetKey+", nodes="+nodes.Length+", clips="+clips.Count);}return true;
        }
        public bool PlayFirstAvailableClip(bool loop){
            if(!EnsureBound()||clips==null)return false;
            // Plays whichever key the dictionary enumerates first.
            foreach(var key in clips.Keys){Play(key,loop);return true;}
            return false;
        }
        public bool HasClip(string name){return EnsureBound()&&clips.ContainsKey(name);}    
        public bool IsPlayingIdle{get{return EnsureBound()&&current!=null&&current.name=="Idle_6Arms_Breathing";}}
        /// <summary>
        /// A bone that the last sample did not rotate reports its rest rotation.
        /// </summary>
        public bool TryGetSampledLocalRotation(Transform bone,out Quaternion rotation){rotation=Quaternion.identity;int i;if(!EnsureBound()||bone==null||!nodeIndices.TryGetValue(bone,out i))return false;if(!sampledRotations.TryGetValue(i,out rotation))rotation=baseRot[i];return true;}    
        public bool IsPlayingClip(string name){return EnsureBound()&&current!=null&&string.Equals(current.name,name,StringComparison.OrdinalIgnoreCase);}
        public void Play(string clipName,bool loop=false){
            // An unknown clip name leaves the current clip running.
            Clip c; if(!EnsureBound()||!clips.TryGetValue(clipName,out c))return;
            for(int i=0;i<nodes.Length;i++){if(nodes[i]==null)continue;
                // Restores the rest pose and zeroes all morphs, so channels absent from the new
                // clip do not keep values from the old one.
                nodes[i].localPosition=basePos[i];nodes[i].localScale=baseScale[i];nodes[i].localRotation=baseRot[i];
                if(morphs!=null&&i<morphs.Length&&morphs[i]!=null&&morphs[i].sharedMesh!=null)for(int m=0;m<morphs[i].sharedMesh.blendShapeCount;m++)morphs[i].SetBlendShapeWeight(m,0);
            }
            // Names starting with "Idle" loop even when loop is false.
            current=c; looping=loop||clipName.StartsWith("Idle",StringComparison.OrdinalIgnoreCase); elapsed=0; Sample(0);
        }
        void Update(){
            if(!EnsureBound())return;
            if(current==null){if(clips.ContainsKey("Idle_6Arms_Breathing"))Play("Idle_6Arms_Breathing",true);else return;}
            elapsed+=Time.deltaTime;
            // For duration 2 and elapsed 5.3, a looping clip samples 1.3, and a non-looping clip
            // holds at 2. Clips shorter than 0.01 s always sample 0.
            float t = current.duration<0.01f?0:(looping?Mathf.Repeat(elapsed,current.duration):Mathf.Min(elapsed,current.duration));
            Sample(t);
        }
        void Sample(float t){
            sampledRotations.Clear();
            if(current==null)return;
            foreach(var tr in current.tracks){
                // Locate keyframe segment.
                var ft=tr.times; var v=tr.values; int i=0;
                while(i+1<ft.Length && ft[i+1]<=t)i++;
                int j=Mathf.Min(i+1,ft.Length-1);
                float range=Mathf.Max(0.00001f,ft[j]-ft[i]);
                // With times [0, 0.5, 1] and t=0.75, i=1 and j=2, so a=0.5. Past the last key i
                // equals j, so a=0.
                float a=(j==i)?0:Mathf.Clamp01((t-ft[i])/range);
                int si=i*tr.components,sj=j*tr.components;
                var node=nodes[tr.node];if(node==null)continue;
                // In this clip, Head and Chest rotations are not sampled, so those bones keep the
                // rotation they already had.
                if(current.name=="Enraged_EyesRed_6Arms" && tr.path=="rotation" && (nodeNames[tr.node]=="Head"||nodeNames[tr.node]=="Chest"))continue;
                switch(tr.path){
                case "translation":
                    // Negating Z converts glTF's right-handed axes to Unity's left-handed ones.
                    // The rotation case flips X and Y for the same mirror.
                    node.localPosition=Vector3.LerpUnclamped(new Vector3(v[si],v[si+1],-v[si+2]),new Vector3(v[sj],v[sj+1],-v[sj+2]),a);break;
                case "scale":
                    node.localScale=Vector3.LerpUnclamped(new Vector3(v[si],v[si+1],v[si+2]),new Vector3(v[sj],v[sj+1],v[sj+2]),a);break;
                case "rotation":
                    var qa=new Quaternion(-v[si],-v[si+1],v[si+2],v[si+3]);
                    var qb=new Quaternion(-v[sj],-v[sj+1],v[sj+2],v[sj+3]);
                    var finalRot=Quaternion.SlerpUnclamped(qa,qb,a);
                    node.localRotation=finalRot;
                    sampledRotations[tr.node]=finalRot;
                    break;
                case "weights":
                    if(morphs==null||tr.node>=morphs.Length)break;
                    var sr=morphs[tr.node];if(sr==null||sr.sharedMesh==null)break;
                    int count=Mathf.Min(tr.components,sr.sharedMesh.blendShapeCount);
                    // glTF weights run from 0 to 1, while Unity blend-shape weights run from 0 to
                    // 100.
                    for(int m=0;m<count;m++)sr.SetBlendShapeWeight(m,Mathf.LerpUnclamped(v[si+m],v[sj+m],a)*100f);
                    break;
                }
            }
        }
    }
}
