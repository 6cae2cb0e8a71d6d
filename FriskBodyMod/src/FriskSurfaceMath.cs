/*
 * Computes skin bone weights: a fixed weighting banded along Y for the body, plus helpers that
 * blend, repack and re-target four-bone weights over an 18-entry bone table.
 */
using UnityEngine;

namespace FriskBodyMod;

internal static class FriskSurfaceMath
{
    internal const float CuffHeight = -0.435f;

    internal static BoneWeight Mix(int a, int b, float t)
    {
        // t is clamped and smoothed so that weights ease in and out of each band; Mix(2, 2, 0)
        // gives bone 2 a weight of one.
        t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));
        return new BoneWeight { boneIndex0 = a, boneIndex1 = b, weight0 = 1f - t, weight1 = t };
    }

    internal static BoneWeight BodyWeight(Vector3 p)
    {
        float y = p.y;
        // Bands run down the Y axis, each crossfading between two bones; at y = 0.0725, t = 0.0475
        // / 0.095 = 0.5, so bones 15 and 2 get 0.5 each. Below -0.60 the bone chain is picked by
        // the sign of X.
        if (y >= 0.12f) return Mix(2, 2, 0f);
        if (y > 0.025f) return Mix(15, 2, (y - 0.025f) / 0.095f);
        if (y > -0.08f) return Mix(1, 15, (y + 0.08f) / 0.105f);
        if (y > -0.40f) return Mix(1, 1, 0f);
        if (y > -0.60f) return Mix(0, 1, (y + 0.60f) / 0.20f);
        int a = p.x < 0f ? 9 : 12, b = a + 1, c = a + 2;
        if (y > -0.70f) return Mix(a, 0, (y + 0.70f) / 0.10f);
        if (y > -0.790f) return Mix(b, a, (y + 0.790f) / 0.090f);
        if (y > -0.880f) return Mix(c, b, (y + 0.880f) / 0.090f);
        return Mix(c, c, 0f);
    }

    internal static int Index(BoneWeight w, int slot)
    {
        // Slot 3 and any other slot fall through to the fourth entry.
        switch (slot) { case 2: return w.boneIndex2; case 1: return w.boneIndex1; case 0: return w.boneIndex0; }
        return w.boneIndex3;
    }

    internal static float Weight(BoneWeight w, int slot)
    {
        switch (slot) { case 2: return w.weight2; case 1: return w.weight1; case 0: return w.weight0; }
        return w.weight3;
    }

    private static void Add(float[] values, BoneWeight w, float factor)
    {
        // Bone indices index values directly, so every index must be below the table length, which
        // is 18 in this file.
        for (int i = 0; i < 4; i++) values[Index(w, i)] += Weight(w, i) * factor;
    }

    private static BoneWeight Pack(float[] values)
    {
        int[] indices = new int[4];
        float[] weights = new float[4];
        for (int k = 0; k < 4; k++)
        {
            // Each round takes the largest remaining entry, with ties going to the lowest index,
            // and zeroes it; when fewer than four entries are non-zero, the leftover slots get
            // index 0 with zero weight.
            int best = 0;
            for (int i = 1; i < values.Length; i++) if (values[i] > values[best]) best = i;
            indices[k] = best; weights[k] = values[best]; values[best] = 0f;
        }
        float sum = weights[0] + weights[1] + weights[2] + weights[3];
        // All-zero input falls back to full weight on bone 1; otherwise the four weights are
        // scaled to sum to one.
        if (sum < 0.00000001f) return Mix(1, 1, 0f);
        return new BoneWeight
        {
            boneIndex0 = indices[0], boneIndex1 = indices[1], boneIndex2 = indices[2], boneIndex3 = indices[3],
            weight0 = weights[0] / sum, weight1 = weights[1] / sum, weight2 = weights[2] / sum, weight3 = weights[3] / sum
        };
    }

    internal static BoneWeight Blend(BoneWeight a, BoneWeight b, float t)
    {
        float[] values = new float[18];
        // With a fully on bone 2, b fully on bone 15 and t = 0.25, the result is 0.75 on bone 2
        // and 0.25 on bone 15.
        Add(values, a, 1f - t); Add(values, b, t);
        return Pack(values);
    }

    /// <summary>
    /// Replaces the torso share of a vertex weight with the body weight for its
    /// position, keeping the shares of all other bones.
    /// </summary>
    internal static BoneWeight MatchTorso(Vector3 point, BoneWeight original)
    {
        float[] values = new float[18];
        float torso = 0f;
        for (int i = 0; i < 4; i++)
        {
            int bone = Index(original, i);
            float amount = Weight(original, i);
            // For example, 0.6 on bone 1 and 0.4 on bone 5 at y = 0.0725 become 0.3 on bone 15,
            // 0.3 on bone 2 and 0.4 on bone 5.
            if (bone == 1) torso += amount;
            else values[bone] += amount;
        }
        Add(values, BodyWeight(point), torso);
        return Pack(values);
    }

    internal static float ArmWeight(BoneWeight w)
    {
        float sum = 0f;
        for (int i = 0; i < 4; i++)
        {
            // The result is the summed weight on bones 3 to 8 inclusive.
            int bone = Index(w, i); if (bone >= 3 && bone <= 8) sum += Weight(w, i);
        }
        return sum;
    }
}
