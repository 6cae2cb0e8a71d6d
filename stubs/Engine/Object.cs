// Stand-in for the Unity engine (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour):
// a plain object model with no rendering; message methods are found by name and run by StandInLoop.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        [NonSerialized] internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// Destruction takes effect at once in this stub, unlike Unity, which delays it until after
        /// the current Update loop. A Transform passed here is only marked destroyed, where Unity
        /// refuses to destroy a Transform.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        public static void Destroy(Object obj, float t)
        {
            if (t <= 0) { Destroy(obj); return; }
            // The timer GameObject joins GameObject.All, so GameObject.Find and the scene-wide
            // find calls can return it until it is destroyed, unlike Unity, which creates no
            // object for a delayed Destroy.
            var timer = new GameObject("destroy timer") { hideFlags = HideFlags.HideAndDontSave }.AddComponent<MonoBehaviour>();
            timer.StartCoroutine(Later());
            System.Collections.IEnumerator Later() { yield return new WaitForSeconds(t); Destroy(obj); Destroy(timer.gameObject); }
        }

        public HideFlags hideFlags { get; set; }
        /// <summary>
        /// RuntimeHelpers hash codes can repeat between live objects, unlike Unity's instance IDs,
        /// which are unique.
        /// </summary>
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Does nothing in this stub; Unity moves the root object to a scene that is kept across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.All.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components).OfType<T>()
                .Where(c => includeInactive || !(c is Behaviour b) || b.enabled).ToArray();
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            All.Add(this);
            AddComponent(typeof(Transform));
            foreach (Type t in types) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get => tagName; set => tagName = Tags.Check(value); }
        string tagName = "Untagged";
        public bool CompareTag(string t) => tagName == Tags.Check(t);
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) StandInLoop.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is Transform t && components.Count > 0)
            {
                // A RectTransform takes the place of the plain Transform.
                if (components[0] is RectTransform) return components[0];
                transform.MoveTo(t);
                components[0] = t;
                return t;
            }
            components.Add(c);
            if (activeInHierarchy) StandInLoop.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal void RemoveComponent(Component c)
        {
            StandInLoop.Destroying(c);
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null);
            destroyed = true;
            transform.destroyed = true;
            All.Remove(this);
        }

        /// <summary>
        /// The name is matched whole, unlike Unity, which walks the hierarchy like a path when the
        /// name contains a slash.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            Tags.Check(tag);
            return All.Where(g => g.activeInHierarchy && g.tagName == tag).ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
            // A Plane or Quad gets a CapsuleCollider here, unlike Unity, which gives them a
            // MeshCollider. The mesh has no vertices in any case.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public partial class Component : Object
    {
        [field: NonSerialized] public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
    }

    public partial class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) StandInLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    // The fixed table of tag and layer names the code uses.
    static partial class Tags
    {
        static readonly string[] known = { "Untagged", "Player", "PhysicsProp", "MainCamera", "Enemy", "AINode", "OutsideAINode", "InteractTrigger", "DoNotSet" };
        internal static string Check(string tag) =>
            Array.IndexOf(known, tag) >= 0 ? tag : throw new UnityException("Tag: " + tag + " is not defined.");
    }

    public partial struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            // Unity's built-in layers TransparentFX (1), Ignore Raycast (2) and Water (4) have no
            // names here, so NameToLayer gives -1 for them.
            names[0] = "Default"; names[3] = "Player"; names[5] = "UI"; names[6] = "Props"; names[8] = "Room"; names[9] = "InteractableObject";
            names[14] = "MapRadar"; names[19] = "Enemies"; names[22] = "ScanNode";
        }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
    }
}

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> Live = new List<ScriptableObject>();
        protected ScriptableObject() { Live.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}

namespace UnityEngine
{
    public static partial class Resources
    {
        // Every live object of the type, inactive ones and prefabs included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.All.SelectMany(g => g.components).OfType<T>().Concat(GameObject.All.OfType<T>())
                .Concat(ScriptableObject.Live.OfType<T>()).Distinct().ToArray();
    }
}
