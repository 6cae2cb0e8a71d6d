// Stand-in for the Unity engine's further rendering, scene, animator and audio members the program
// uses: plain values, nothing drawn or played.
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}

namespace UnityEngine
{
    public partial class Material
    {
        public void SetInt(string name, int value) => SetFloat(name, value);
    }

    public partial class Object
    {
        public static Object FindObjectOfType(System.Type type) => FindObjectsOfType(type).FirstOrDefault();
    }

    public partial class AudioSource
    {
        public float time { get; set; }
    }
}
