// The host's part: the game's player body as a plain skinned mannequin, T-posed, facing +Z, about 2 m
// tall: one small triangle per bone, weighted to that bone, with the game's bone names.
using System.Collections.Generic;
using UnityEngine;

static class PlayerRig
{
    // name, parent index, position in the body's space.
    static readonly (string name, int parent, Vector3 at)[] Body =
    {
        ("spine", -1, new Vector3(0, 0.95f, 0)), ("spine.001", 0, new Vector3(0, 1.1f, 0)), ("spine.002", 1, new Vector3(0, 1.3f, 0)),
        ("spine.003", 2, new Vector3(0, 1.52f, 0)), ("spine.004", 3, new Vector3(0, 1.65f, 0)),
        ("shoulder.L", 2, new Vector3(-0.08f, 1.45f, 0)), ("arm.L_upper", 5, new Vector3(-0.2f, 1.45f, 0)),
        ("arm.L_lower", 6, new Vector3(-0.46f, 1.45f, 0)), ("hand.L", 7, new Vector3(-0.7f, 1.45f, 0)),
        ("finger_index.L", 8, new Vector3(-0.8f, 1.45f, 0.02f)),
        ("shoulder.R", 2, new Vector3(0.08f, 1.45f, 0)), ("arm.R_upper", 10, new Vector3(0.2f, 1.45f, 0)),
        ("arm.R_lower", 11, new Vector3(0.46f, 1.45f, 0)), ("hand.R", 12, new Vector3(0.7f, 1.45f, 0)),
        ("finger_index.R", 13, new Vector3(0.8f, 1.45f, 0.02f)),
        ("thigh.L", 0, new Vector3(-0.11f, 0.9f, 0)), ("shin.L", 15, new Vector3(-0.11f, 0.5f, 0)), ("foot.L", 16, new Vector3(-0.11f, 0.08f, 0)),
        ("toe.L", 17, new Vector3(-0.11f, 0.02f, 0.12f)),
        ("thigh.R", 0, new Vector3(0.11f, 0.9f, 0)), ("shin.R", 19, new Vector3(0.11f, 0.5f, 0)), ("foot.R", 20, new Vector3(0.11f, 0.08f, 0)),
        ("toe.R", 21, new Vector3(0.11f, 0.02f, 0.12f)),
    };

    // The whole body under `parent`, drawn by a renderer named `name`.
    public static SkinnedMeshRenderer Build(Transform parent, string name) => Build(parent, name, Body, Vector3.zero);

    // First-person arms: the shoulder-to-finger chains, hung below the camera.
    public static SkinnedMeshRenderer Arms(Transform camera)
    {
        var arms = new List<(string, int, Vector3)> { ("arms_root", -1, new Vector3(0, 1.45f, 0)) };
        foreach (int side in new[] { 5, 10 })
            for (int i = 0; i < 5; i++)
                arms.Add((Body[side + i].name, i == 0 ? 0 : arms.Count - 1, Body[side + i].at));
        return Build(camera, "ScavengerModelArms", arms.ToArray(), new Vector3(0, -1.75f, 0.3f));
    }

    static SkinnedMeshRenderer Build(Transform parent, string name, (string name, int parent, Vector3 at)[] layout, Vector3 offset)
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(parent, false);
        holder.transform.localPosition = offset;
        var bones = new Transform[layout.Length];
        for (int i = 0; i < layout.Length; i++)
        {
            bones[i] = new GameObject(layout[i].name).transform;
            bones[i].SetParent(layout[i].parent < 0 ? holder.transform : bones[layout[i].parent], false);
            bones[i].position = holder.transform.TransformPoint(layout[i].at);
        }
        var vertices = new List<Vector3>();
        var weights = new List<BoneWeight>();
        var triangles = new List<int>();
        var bindposes = new Matrix4x4[layout.Length];
        for (int i = 0; i < layout.Length; i++)
        {
            bindposes[i] = bones[i].worldToLocalMatrix * holder.transform.localToWorldMatrix;
            foreach (var corner in new[] { new Vector3(-0.03f, 0, 0), new Vector3(0.03f, 0, 0), new Vector3(0, 0.05f, 0) })
            {
                triangles.Add(vertices.Count);
                vertices.Add(layout[i].at + corner);
                weights.Add(new BoneWeight { boneIndex0 = i, weight0 = 1f });
            }
        }
        var mesh = new Mesh { name = name + "Mesh", vertices = vertices.ToArray(), boneWeights = weights.ToArray(), bindposes = bindposes, triangles = triangles.ToArray() };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        var renderer = holder.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.bones = bones;
        renderer.rootBone = bones[0];
        renderer.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "ScavengerSuit" };
        return renderer;
    }
}
