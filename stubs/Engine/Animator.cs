// Stand-in for the Unity engine's Animator: a controller is a list of state names on layer 0; Play
// switches the current state, parameters are stored. No bones move.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class RuntimeAnimatorController : Object
    {
        public List<string> states = new List<string>();
    }

    public partial class AnimationClip : Object { }

    public partial struct AnimatorStateInfo
    {
        internal string state;
        public int shortNameHash => Animator.StringToHash(state ?? "");
        public bool IsName(string name) => name == state || name == "Base Layer." + state;
    }

    public partial struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public partial class Animator
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        string current;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        // A stable hash of a state or parameter name (FNV-1a).
        public static int StringToHash(string name)
        {
            // Unity's StringToHash uses another algorithm, so these hashes differ from the real
            // engine's.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        string CurrentState => current ?? runtimeAnimatorController?.states.FirstOrDefault();

        public bool HasState(int layerIndex, int stateID) =>
            layerIndex == 0 && runtimeAnimatorController != null && runtimeAnimatorController.states.Any(s => StringToHash("Base Layer." + s) == stateID || StringToHash(s) == stateID);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f)
        {
            string s = runtimeAnimatorController?.states.FirstOrDefault(n => StringToHash("Base Layer." + n) == stateNameHash || StringToHash(n) == stateNameHash);
            // An unknown hash is ignored silently here; Unity logs a warning that the state could
            // not be found.
            if (s != null) current = s;
        }

        /// <summary>
        /// Does nothing here; Unity's Animator.Update advances the state machine by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out var v) && v is bool b && b;
        public void SetTrigger(string name) => parameters[name] = true;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { state = CurrentState };
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            CurrentState == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = new AnimationClip { name = CurrentState } } };
    }
}
