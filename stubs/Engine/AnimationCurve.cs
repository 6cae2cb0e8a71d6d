// Stand-in for the Unity engine's AnimationCurve: it holds its keys.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AnimationCurve
    {
        List<(float time, float value)> keys = new List<(float, float)>();

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            var curve = new AnimationCurve();
            // When timeStart equals timeEnd this stub still adds two keys, where Unity's Linear
            // gives a single key.
            curve.keys.Add((timeStart, valueStart));
            curve.keys.Add((timeEnd, valueEnd));
            return curve;
        }
    }
}
