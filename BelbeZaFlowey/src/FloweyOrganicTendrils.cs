/*
 * Grows procedural tube-mesh tendrils on named rig joints and reshapes them on every Tick. The
 * constructor indexes the joints by name and builds one noise texture and four tinted materials.
 * For each side and limb joint that is present, it then adds a child object with a dynamic mesh.
 * Each Cluster keeps that mesh, the vertex array bound to it and the random per-tendril
 * parameters, and Tick rewrites those vertices from the time and a state string. Triangles, UVs
 * and colours are set once in Add. Dispose destroys every created object, and the constructor
 * calls it if any step throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelbeZa.Flowey;

internal sealed class FloweyOrganicTendrils
{
    /// <summary>
    /// Each tendril is a tube of Rings circles with Sides vertices each, so 84 vertices and
    /// (12-1)*7*2 = 154 triangles per tendril.
    /// </summary>
    private const int Rings = 12;
    private const int Sides = 7;
    /// <summary>
    /// Holds one entry per joint actually found, in creation order, which is the order Tick walks.
    /// </summary>
    private readonly List<Cluster> clusters = new();
    /// <summary>
    /// Four palettes; Add takes palette modulo this length, so any palette index maps in range.
    /// </summary>
    private readonly Material[] materials = new Material[4];
    private Texture2D organicTexture;
    /// <summary>
    /// Sum of the counts of joints that were found; a missing joint adds nothing.
    /// </summary>
    private int totalTendrils;

    internal int Count => totalTendrils;

    internal FloweyOrganicTendrils(Transform root, Transform[] joints)
    {
        // Ordinal lookup, so joint names must match exactly in case; null joints are skipped and a
        // later duplicate name replaces an earlier one.
        Dictionary<string, Transform> lookup = new(StringComparer.Ordinal);
        foreach (Transform joint in joints)
        {
            if (joint != null)
            {
                lookup[joint.name] = joint;
            }
        }
        // On any failure the partly built texture, materials and clusters are destroyed before the
        // exception is rethrown.
        try
        {
            CreateMaterials();
            foreach (string side in new[] { "L", "R" })
            {
                // Flips the x component of every direction, so left tendrils lean toward -x of the
                // joint and right ones toward +x.
                int signX = side == "L" ? -1 : 1;
                // With every joint present each side gets 23 arm tendrils plus 2 rows of 10 leg
                // tendrils, so 86 tendrils on 24 joints in all.
                Add(lookup, "Rig_" + side + "_Arm_Shoulder", 4, false, signX, 0);
                Add(lookup, "Rig_" + side + "_Arm_Elbow", 5, false, signX, 1);
                Add(lookup, "Rig_" + side + "_Arm_Wrist", 5, false, signX, 2);
                Add(lookup, "Rig_" + side + "_Arm_Claw", 3, false, signX, 0);
                Add(lookup, "Rig_" + side + "_Arm_Branch", 3, false, signX, 3);
                Add(lookup, "Rig_" + side + "_Arm_BranchTip", 3, false, signX, 1);
                foreach (string row in new[] { "Front", "Rear" })
                {
                    Add(lookup, "Rig_" + side + "_" + row + "_Leg_Hip", 4, true, signX, 3);
                    Add(lookup, "Rig_" + side + "_" + row + "_Leg_Knee", 3, true, signX, 0);
                    Add(lookup, "Rig_" + side + "_" + row + "_Leg_Ankle", 3, true, signX, 1);
                }
            }
            FloweyPlugin.Log.LogInfo("FLOWEY Omega: " + totalTendrils + " living 3D tendrils anchored to " + clusters.Count + " arm/leg joints; writhing during chase and attack");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Maps NextDouble's [0,1) onto [min,max); for example 0.25 with min -1 and max 1 gives -0.5.
    /// </summary>
    private static float Range(System.Random r, float min, float max)
    {
        return min + (float)r.NextDouble() * (max - min);
    }

    private void CreateMaterials()
    {
        // Mipmapped and set to repeat so the UV scales set in Add tile it along the tube.
        organicTexture = new Texture2D(96, 96, TextureFormat.RGBA32, true);
        organicTexture.name = "FLOWEY_OrganicFibrousSkin";
        organicTexture.wrapMode = TextureWrapMode.Repeat;
        organicTexture.filterMode = FilterMode.Bilinear;
        Color[] pixels = new Color[96 * 96];
        for (int row = 0; row < 96; row++)
        {
            for (int col = 0; col < 96; col++)
            {
                float u = col / 96f;
                float v = row / 96f;
                // broad gives low-frequency blotches, fine raises |sin| to the 10th power so it
                // stays near zero except on thin ridges that darken, and grain adds speckle; for
                // example broad 0.5, fine 0 and grain 0.5 give 0.65+0.25+0.055 = 0.955 before the
                // clamp.
                float broad = Mathf.PerlinNoise(u * 13.1f + 1.8f, v * 4.9f + 3.4f);
                float fine = Mathf.Pow(Mathf.Abs(Mathf.Sin(u * 36f + Mathf.Sin(v * 15f) * 1.8f)), 10f);
                float grain = Mathf.PerlinNoise(u * 26.7f, v * 22.1f);
                float shade = Mathf.Clamp(0.65f + broad * 0.5f - fine * 0.2f + grain * 0.11f, 0.22f, 1.06f);
                // Green and blue are scaled slightly below red, which warms the grey.
                pixels[row * 96 + col] = new Color(shade, shade * (0.93f + broad * 0.04f), shade * (0.91f + grain * 0.05f), 1f);
            }
        }
        organicTexture.SetPixels(pixels);
        // Uploads the pixels and rebuilds the mip levels while keeping the texture readable.
        organicTexture.Apply(true, false);
        // Tries each shader name in turn; if none is found the throw reaches the constructor's
        // catch, which disposes.
        Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Diffuse");
        if (shader == null)
        {
            throw new InvalidOperationException("FLOWEY tendril: surface shader missing");
        }
        Color[] tints = new[]
        {
            new Color(0.38f, 0.11f, 0.15f, 1f),
            new Color(0.20f, 0.29f, 0.16f, 1f),
            new Color(0.29f, 0.15f, 0.24f, 1f),
            new Color(0.36f, 0.23f, 0.17f, 1f)
        };
        for (int m = 0; m < materials.Length; m++)
        {
            Material material = new(shader);
            material.name = "FLOWEY_OrganicTendril_" + m;
            // Each property is set only when the found shader has it, so the same code serves each
            // fallback shader.
            material.color = tints[m];
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", tints[m]);
            }
            if (material.HasProperty("_BaseColorMap"))
            {
                material.SetTexture("_BaseColorMap", organicTexture);
            }
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", organicTexture);
            }
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.28f);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0.02f);
            }
            // Opaque surface with both faces drawn, so the thin tubes stay visible from either
            // side.
            if (material.HasProperty("_SurfaceType"))
            {
                material.SetFloat("_SurfaceType", 0f);
            }
            if (material.HasProperty("_DoubleSidedEnable"))
            {
                material.SetFloat("_DoubleSidedEnable", 1f);
            }
            if (material.HasProperty("_CullMode"))
            {
                material.SetFloat("_CullMode", 0f);
            }
            // 2000 is the opaque geometry queue.
            material.renderQueue = 2000;
            material.enableInstancing = true;
            materials[m] = material;
        }
    }

    private void Add(Dictionary<string, Transform> lookup, string name, int count, bool leg, int side, int palette)
    {
        if (!lookup.TryGetValue(name, out Transform joint))
        {
            return;
        }
        // The seed depends only on the joint name, so a joint grows the same tendrils on every
        // run; unchecked lets the hash wrap on overflow.
        int seed = 563 + 23 * name.Length;
        foreach (char character in name)
        {
            seed = unchecked(seed * 31 + character);
        }
        System.Random r = new(seed);
        Tendril[] grown = new Tendril[count];
        for (int i = 0; i < count; i++)
        {
            Tendril tendril = new();
            // Used only by leg tendrils, to spread their outward lean.
            float rootAngle = Range(r, -Mathf.PI, Mathf.PI);
            // Root offset within a small box around the joint, biased forward in z from -0.08 to
            // 0.12.
            tendril.root = new Vector3(Range(r, -.095f, .095f), Range(r, -.11f, .11f), Range(r, -.08f, .12f));
            Vector3 rawDirection;
            if (leg)
            {
                // Leg directions lean outward by side but add a cosine term of up to ±0.5 that can
                // cancel it, and point mostly downward with y in -1.1..0.36.
                rawDirection = new Vector3(side * Range(r, .22f, .85f) + Mathf.Cos(rootAngle) * .5f, Range(r, -1.1f, .36f), Range(r, -.9f, 1.05f));
                // The first tendril of each joint is the long one: 1.3x for legs, 1.25x for arms,
                // and 1.14x thicker below.
                tendril.length = Range(r, .43f, 1.17f) * (i == 0 ? 1.3f : 1f);
            }
            else
            {
                rawDirection = new Vector3(side * Range(r, .4f, 1f), Range(r, -.75f, .6f), Range(r, -.95f, 1f));
                tendril.length = Range(r, .55f, 1.45f) * (i == 0 ? 1.25f : 1f);
            }
            tendril.direction = rawDirection.normalized;
            // Crossing with a near-parallel vector would give a near-zero axis, so forward
            // replaces up when the direction is within about 25 degrees of vertical.
            Vector3 helper = Mathf.Abs(Vector3.Dot(tendril.direction, Vector3.up)) > .9f ? Vector3.forward : Vector3.up;
            // direction, axisA and axisB form a perpendicular unit frame; Tick draws each ring and
            // its sway in the axisA/axisB plane.
            tendril.axisA = Vector3.Cross(tendril.direction, helper).normalized;
            tendril.axisB = Vector3.Cross(tendril.direction, tendril.axisA).normalized;
            tendril.radius = Range(r, .026f, .067f) * (i == 0 ? 1.14f : 1f);
            tendril.phase = Range(r, -6f, 6f);
            tendril.frequency = Range(r, 1.3f, 4.3f);
            tendril.curl = Range(r, 2f, 5.3f);
            tendril.twitch = Range(r, .13f, .36f);
            grown[i] = tendril;
        }
        GameObject host = new("FLOWEY_Writhing_" + name);
        // worldPositionStays false keeps the host at the joint's origin, so all mesh coordinates
        // are in joint space.
        host.transform.SetParent(joint, false);
        MeshFilter filter = host.AddComponent<MeshFilter>();
        MeshRenderer renderer = host.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = materials[palette % materials.Length];
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        renderer.receiveShadows = true;
        Mesh mesh = new();
        mesh.name = "FLOWEY_LivingTendrils_" + name;
        // Marked dynamic because Tick replaces the vertex positions on every call.
        mesh.MarkDynamic();
        int vertsPerTendril = Rings * Sides;
        // Positions stay all zero until the first Tick shapes them.
        Vector3[] vertices = new Vector3[vertsPerTendril * count];
        Vector2[] uv = new Vector2[vertices.Length];
        Color[] colors = new Color[vertices.Length];
        // Two triangles for each side of each gap between adjacent rings: 11*7*6 = 462 indices per
        // tendril.
        int[] triangles = new int[count * (Rings - 1) * Sides * 6];
        int t = 0;
        for (int i = 0; i < count; i++)
        {
            for (int ring = 0; ring < Rings; ring++)
            {
                for (int tubeSide = 0; tubeSide < Sides; tubeSide++)
                {
                    // Vertex layout is tendril block, then ring, then side; Tick fills vertices
                    // with its running counter in exactly this order.
                    int id = i * vertsPerTendril + ring * Sides + tubeSide;
                    // The texture repeats 1.7 times around the tube and 2.8 times along it.
                    uv[id] = new Vector2(tubeSide / (float)Sides * 1.7f, ring / (float)(Rings - 1) * 2.8f);
                    // Vertex colour brightness runs from 0.6 to 1.0, banded by ring and offset per
                    // tendril.
                    float tone = .8f + .2f * Mathf.Sin(i * 3.1f + ring * 1.7f);
                    colors[id] = new Color(tone, tone * .85f, tone * .87f, 1f);
                }
            }
            for (int ring = 0; ring < Rings - 1; ring++)
            {
                for (int tubeSide = 0; tubeSide < Sides; tubeSide++)
                {
                    int a = i * vertsPerTendril + ring * Sides + tubeSide;
                    // The modulo closes the tube by joining side 6 back to side 0.
                    int b = i * vertsPerTendril + ring * Sides + (tubeSide + 1) % Sides;
                    // c and d are the same two sides on the next ring out.
                    int c = a + Sides;
                    int d = b + Sides;
                    triangles[t++] = a;
                    triangles[t++] = b;
                    triangles[t++] = c;
                    triangles[t++] = b;
                    triangles[t++] = d;
                    triangles[t++] = c;
                }
            }
        }
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.colors = colors;
        mesh.triangles = triangles;
        // Fixed 7-unit cube around the joint, so culling never relies on bounds computed from
        // vertex positions; Tick sets it again after each update.
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(7f, 7f, 7f));
        filter.sharedMesh = mesh;
        clusters.Add(new Cluster
        {
            host = host,
            mesh = mesh,
            vertices = vertices,
            tendrils = grown
        });
        totalTendrils += count;
    }

    /// <summary>
    /// Rebuilds every vertex of every cluster from the time and state; unrecognised states, idle
    /// included, get 0.32 activity and Death gets 0, leaving the tendrils straight.
    /// </summary>
    internal void Tick(float now, string state)
    {
        float activity = state switch
        {
            "Attack" => 1.7f,
            "HitStun" => 1.95f,
            "Walk" => 1.25f,
            "Death" => 0f,
            _ => .32f
        };
        foreach (Cluster cluster in clusters)
        {
            int next = 0;
            foreach (Tendril tendril in cluster.tendrils)
            {
                float timePhase = now * tendril.frequency + tendril.phase;
                for (int ring = 0; ring < Rings; ring++)
                {
                    float uRing = ring / (float)(Rings - 1);
                    // Squaring keeps the base fixed and puts most of the sway at the tip: at
                    // mid-length the push is a quarter of the tip's.
                    float anchored = uRing * uRing;
                    // For example length 1, twitch 0.2 and Attack activity 1.7 give a tip push of
                    // 0.34 units.
                    float push = tendril.length * tendril.twitch * anchored * activity;
                    Vector3 center = tendril.root +
                        tendril.direction * (tendril.length * uRing) +
                        tendril.axisA * (push * Mathf.Sin(timePhase * 1.28f + uRing * tendril.curl * 1.6f)) +
                        tendril.axisB * (push * .78f * Mathf.Cos(timePhase * 1.65f - uRing * tendril.curl));
                    // Adds an extra flick over the outer 30% of each tendril, growing from zero at
                    // uRing 0.7 to full at the tip. Death has none, so the tips freeze straight too.
                    if (uRing > .7f && activity > 0f)
                    {
                        float local = (uRing - .7f) / .3f;
                        center += tendril.axisB * (tendril.length * .13f * local * local *
                            Mathf.Sin(timePhase * 1.55f + local * 4.3f));
                    }
                    // Radius thins toward the tip; the Max keeps the tip ring from collapsing to
                    // zero, and at mid-length taper is about 0.555.
                    float taper = Mathf.Pow(Mathf.Max(.007f, 1f - uRing), .85f);
                    // The radius swells and pinches by up to 17% in bands that slide along the
                    // tendril over time.
                    float organicBulge = 1f + .17f * Mathf.Sin(uRing * 29f + timePhase * .52f);
                    float currentRadius = tendril.radius * taper * organicBulge;
                    for (int side = 0; side < Sides; side++)
                    {
                        float angle = side * Mathf.PI * 2f / Sides;
                        // next advances in the same tendril, ring and side order that Add used for
                        // indices.
                        cluster.vertices[next++] = center +
                            currentRadius * (tendril.axisA * Mathf.Cos(angle) + tendril.axisB * Mathf.Sin(angle));
                    }
                }
            }
            cluster.mesh.vertices = cluster.vertices;
            // Normals must be recomputed because every position moved.
            cluster.mesh.RecalculateNormals();
            cluster.mesh.bounds = new Bounds(Vector3.zero, new Vector3(7f, 7f, 7f));
        }
    }

    /// <summary>
    /// Per-tendril parameters fixed at growth: the root offset and a unit frame in joint space,
    /// plus the size and the timing that Tick animates.
    /// </summary>
    private sealed class Tendril
    {
        internal Vector3 root;
        internal Vector3 direction;
        internal Vector3 axisA;
        internal Vector3 axisB;
        internal float length;
        internal float radius;
        internal float phase;
        internal float frequency;
        internal float curl;
        internal float twitch;
    }

    /// <summary>
    /// vertices is the same array handed to mesh, reused and reassigned by every Tick.
    /// </summary>
    private sealed class Cluster
    {
        internal GameObject host;
        internal Mesh mesh;
        internal Vector3[] vertices;
        internal Tendril[] tendrils;
    }

    /// <summary>
    /// Called by the constructor's catch as well as by owners; Object.Destroy removes the objects
    /// at the end of the frame.
    /// </summary>
    internal void Dispose()
    {
        foreach (Cluster cluster in clusters)
        {
            if (cluster.host != null)
            {
                UnityEngine.Object.Destroy(cluster.host);
            }
            if (cluster.mesh != null)
            {
                UnityEngine.Object.Destroy(cluster.mesh);
            }
        }
        clusters.Clear();
        foreach (Material material in materials)
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        if (organicTexture != null)
        {
            UnityEngine.Object.Destroy(organicTexture);
        }
    }
}
