/*
 * Builds a ground-hugging spider-silk decoration out of thin transparent ribbon meshes around the
 * object's position, and keeps a static registry of live webs that Contains tests positions
 * against. Initialise clamps the radius, registers the web and calls BuildWeb. BuildWeb snaps the
 * origin to the ground with GroundAt, fills five SilkMesh layers, and hands each to AddVisual,
 * which makes a child renderer using a material cached by GetSilk. FadeOut and RemoveOnDeath take
 * the web out of the registry and run FadeSilk, which deactivates or destroys it at the end.
 * OnDestroy frees the per-web meshes and material copies but leaves the shared cache alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MuffetMod {
public sealed class MuffetWeb : MonoBehaviour {
    /// <summary>
    /// Webs that Contains considers: added in Initialise, removed by FadeOut, RemoveOnDeath and
    /// OnDestroy.
    /// </summary>
    public static readonly List<MuffetWeb> Active = new List<MuffetWeb>();
    /// <summary>
    /// Shared by every web and keyed by alpha and brightness, so OnDestroy must never destroy these
    /// entries.
    /// </summary>
    private static readonly Dictionary<int, Material> silkMaterials = new Dictionary<int, Material>();
    /// <summary>
    /// One buffer reused by every GroundAt call, so each call's hits must be read before the next
    /// raycast.
    /// </summary>
    private static readonly RaycastHit[] GroundHitBuffer = new RaycastHit[32];

    /// <summary>
    /// Initialise clamps this to 0.5–30 m, and Contains also uses it as the horizontal reach.
    /// </summary>
    public float Radius = 20f;
    private bool built;
    private bool fading;
    private bool destroyAfterFade;
    /// <summary>
    /// Points per ring. FloorRings is the ring count the full Radius would need; only the rings out
    /// to CentralFloorWebRadius are built.
    /// </summary>
    private const int FloorSectors = 132;
    private const int FloorRings = 33;
    private const float CentralFloorWebRadius = 3.2f;
    private const int LongDiagonalStrands = 72;
    private const int TallDiagonalStrands 
        = 44;
    private readonly List<GameObject> visuals = new List<GameObject>();

    /// Removes the web from the active list, dissolves the silk, then destroys the GameObject.
    public void RemoveOnDeath(float seconds) {
        Active.Remove(this);
        // Set before any fade starts, and read again only when FadeSilk finishes, so it takes
        // effect even if a fade is already running.
        destroyAfterFade = true;
        if (!fading) FadeOut(seconds);
    }

    public void FadeOut(float seconds) {
        // Repeat calls are ignored, and the duration is never shorter than 0.3 s.
        if (fading) return;
        fading = true;
        Active.Remove(this);
        StartCoroutine(FadeSilk(Mathf.Max(0.3f, seconds)));
    }

    private IEnumerator FadeSilk(float seconds) {
        List<Material> mats = new List<Material>();
        List<Color> originalColors = new List<Color>();
        foreach (GameObject v in visuals) {
            if (v == null) continue;
            MeshRenderer r = v.GetComponent<MeshRenderer>();
            if (r == null) continue;
            // Reading Renderer.material gives this renderer its own material instance, so fading
            // never alters the cached material other webs share. OnDestroy later destroys these
            // copies.
            Material m = r.material;
            mats.Add(m);
            // The starting colour comes from the first of the three colour properties present, or
            // white if none is present.
            originalColors.Add(m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor")
                : m.HasProperty("_UnlitColor") ? m.GetColor("_UnlitColor")
                : m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white);
        }
        float t = 0f;
        while (t < seconds) {
            t += Time.deltaTime;
            // Eased curve (1 − t/s)^1.5. Halfway through it gives 0.5^1.5 ≈ 0.354, so an alpha of
            // 0.78 drops to about 0.28. The last frame clamps to 0, so the silk ends fully
            // transparent.
            float factor = Mathf.Pow(1f - Mathf.Clamp01(t / seconds), 1.5f);
            for (int i = 0; i < mats.Count; i++) {
                if (mats[i] == null) continue;
                Color col = originalColors[i];
                col.a *= factor;
                if (mats[i].HasProperty("_BaseColor")) mats[i].SetColor("_BaseColor", col);
                if (mats[i].HasProperty("_UnlitColor")) mats[i].SetColor("_UnlitColor", col);
                if (mats[i].HasProperty("_Color")) mats[i].SetColor("_Color", col);
            }
            yield return null;
        }
        // A plain fade only deactivates the object; it has already left Active, and Contains would
        // skip it anyway.
        if (destroyAfterFade) Destroy(gameObject);
        else gameObject.SetActive(false);
    }

    public void Initialise(float radius) {
        // One-shot: later calls are ignored, including any with a different radius.
        if (built) return;
        built = true;
        // For example, 45 becomes 30 and 0.1 becomes 0.5.
        Radius = Mathf.Clamp(radius, 0.5f, 30f);
        MuffetEffects.Ensure();
        // Registered before building, so the web still counts for Contains even if BuildWeb
        // throws. The exception is logged and not rethrown.
        Active.Add(this);
        try {
            BuildWeb();
        } catch (Exception e) {
            MuffetPlugin.Log.LogError("[MuffetWeb] Silk mesh failed: " + e);
        }
    }

    private static Material GetSilk(float alpha, float brightness = 1f) {
        // Both values are quantised to thousandths. For example, alpha 0.24 and brightness 1.05
        // give 240·10000 + 1050 = 2,401,050. The two parts stay apart while brightness is below
        // 10.
        int key = Mathf.RoundToInt(alpha * 1000f) * 10000 + Mathf.RoundToInt(brightness * 1000f);
        // A destroyed Unity material compares equal to null, so it is rebuilt and its entry
        // overwritten.
        if (silkMaterials.TryGetValue(key, out Material cached) && cached != null) return cached;
        // Shaders are tried in order and the first one found wins.
        Shader sh = Shader.Find("HDRP/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Unlit/Color");
        // Initialise's try block catches this and logs it.
        if (sh == null) throw new InvalidOperationException("No silk shader loaded");
        Material m = new Material(sh) { name = "Muffet_Fine_Connected_Silk_" + key };
        // A faintly blue off-white scaled by brightness. At 1.08 the blue channel reaches about
        // 1.026.
        Color c = new Color(0.92f * brightness, 0.93f * brightness, 0.95f * brightness, alpha);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        // Transparent, double-sided setup. Each property is guarded so the path is a no-op on
        // shaders that lack it; Cull.Off = 0 keeps every strand visible from any side.
        if (m.HasProperty("_SurfaceType")) m.SetFloat("_SurfaceType", 1f);
        if (m.HasProperty("_BlendMode")) m.SetFloat("_BlendMode", 0f);
        if (m.HasProperty("_AlphaCutoffEnable")) m.SetFloat("_AlphaCutoffEnable", 0f);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
        if (m.HasProperty("_TransparentZWrite")) m.SetFloat("_TransparentZWrite", 0f);
        if (m.HasProperty("_DoubleSidedEnable")) m.SetFloat("_DoubleSidedEnable", 1f);
        if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
        if (m.HasProperty("_CullModeForward")) m.SetFloat("_CullModeForward", (float)UnityEngine.Rendering.CullMode.Off);
        silkMaterials[key] = m;
        return m;
    }

    private static float GroundAt(Vector3 world) {
        // The ray starts 3 m above the point and runs 8 m down, so it finds surfaces from 3 m
        // above to 5 m below.
        Vector3 origin = world + Vector3.up * 3f;
        int hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, GroundHitBuffer, 8f,
                                               -1,
                                               QueryTriggerInteraction.Ignore);
        RaycastHit[] hits = GroundHitBuffer;
        if (hitCount >= GroundHitBuffer.Length) {
            // A very dense collider stack can exceed the small non-allocating buffer;
            // preserve true 'closest valid hit' semantics by falling back to the full query.
            hits = Physics.RaycastAll(origin, Vector3.down, 8f,
                                      -1,
                                      QueryTriggerInteraction.Ignore);
            hitCount = hits.Length;
        }
        float best = Mathf.Infinity;
        float bestHitY = float.NaN;
        for (int i = 0; i < hitCount; i++) {
                RaycastHit hit = hits[i];
                // Rejects surfaces steeper than about 52° (acos 0.62), and any collider under an
                // object carrying MuffetEnemyAI.
                if (hit.collider == null || hit.normal.y < 0.62f) continue;
                if (hit.collider.GetComponentInParent<MuffetEnemyAI>() != null) continue;
                // On a straight-down ray the shortest distance is the highest walkable surface in
                // the window.
                if (hit.distance < best) {
                    best = hit.distance;
                    bestHitY = hit.point.y;
                }
        }
        // Lifts silk 0.095 m above the surface. Without a hit, it tries the NavMesh within 2 m of
        // a point 1 m up, then falls back to the input height.
        if (!float.IsNaN(bestHitY)) return bestHitY + 0.095f;
        if (UnityEngine.AI.NavMesh.SamplePosition(world + Vector3.up, out UnityEngine.AI.NavMeshHit nav, 2f, -1))
            return nav.position.y + 0.095f;
        return world.y + 0.095f;
    }

    private void AddVisual(string name, SilkMesh builder, float alpha, float brightness = 1f) {
        // Empty layers make no child object and no empty mesh.
        if (builder == null || builder.Strands <= 0) return;
        GameObject go = new GameObject(name);
        // Keeps local coordinates, which matches SilkMesh vertices being built relative to the
        // snapped origin.
        go.transform.SetParent(transform, false);
        go.layer = 0;
        MeshFilter filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = builder.Create(name + "_mesh");
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetSilk(alpha, brightness);
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        visuals.Add(go);
    }

    private static Vector3 Polar(float r, float angle, float y) {
        // Angle in radians; cos goes to x and sin to z on the horizontal plane.
        return new Vector3(r * Mathf.Cos(angle), y, r * Mathf.Sin(angle));
    }

    private void BuildWeb() {
        Vector3 req = transform.position;
        // Snapping first lets every later height be written as GroundAt(o + p) − o.y, a local
        // offset.
        transform.position = new Vector3(req.x, GroundAt(req), req.z);
        Vector3 o = transform.position;

        SilkMesh floor = new SilkMesh();
        SilkMesh softFloor = new SilkMesh();
        SilkMesh upper = new SilkMesh();
        SilkMesh haze = new SilkMesh();
        SilkMesh depth = new SilkMesh();
        // Number of rings built. At Radius 20: 3.2/20·33 = 5.28, which rounds to 5. At Radius 1 it
        // would be 105.6, clamped to 33. It is never 0, which keeps the modulo at attachRing
        // valid.
        int lastRing = Mathf.Clamp(Mathf.RoundToInt(CentralFloorWebRadius / Radius * FloorRings), 1, FloorRings);
        Vector3[,] ground = new Vector3[lastRing + 1, FloorSectors];
        for (int ring = 0; ring <= lastRing; ring++) {
            // Spacing follows the full-radius ring count. At Radius 20, ring 5 sits at 0.24 +
            // 19.76·5/33 ≈ 3.23 m.
            float baseR = 0.24f + (Radius - 0.24f) * ring / FloorRings;
            for (int sector = 0; sector < FloorSectors; sector++) {
                float a = Mathf.PI * 2f * sector / FloorSectors;
                // The wobble is a deterministic ±0.045 m, so the same radius always gives the same
                // pattern.
                float wobble = 0.045f * Mathf.Sin(sector * 1.83f + ring * 2.39f);
                Vector3 p = Polar(baseR + wobble, a, 0f);
                // One raycast per grid point, for example 6·132 = 792 at Radius 20.
                p.y = GroundAt(o + p) - o.y;
                ground[ring, sector] = p;
            }
        }

        // Closed rings, radials and crossing diagonals of the central floor web,
        // out to about CentralFloorWebRadius.
        for (int ring = 0; ring <= lastRing; ring++) {
            for (int sector = 0; sector < FloorSectors; sector++) {
                // Wrapping joins the last sector back to sector 0, closing each ring.
                int next = (sector + 1) % FloorSectors;
                Vector3 a = ground[ring, sector];
                floor.Thread(a, ground[ring, next], 0.0072f, false);
                // The modulo tests give the soft layer a subset of strands: every third ring
                // segment, every fourth radial and every second diagonal.
                if ((sector + ring) % 3 == 0) softFloor.Thread(a, ground[ring, next], 0.0048f, false);
                // The outer ring gets no radials or diagonals, because ring + 1 would run past the
                // array.
                if (ring < lastRing) {
                    floor.Thread(a, ground[ring + 1, sector], 0.0068f, false);
                    if ((sector + ring) % 4 == 0) softFloor.Thread(a, ground[ring + 1, sector], 0.0043f, false);
                    if ((sector + ring) % 2 == 0) {
                        floor.Thread(a, ground[ring + 1, next], 0.0056f, false);
                        softFloor.Thread(a, ground[ring + 1, next], 0.004f, false);
                    }
                }
            }
        }
        for (int sector = 0; sector < FloorSectors; sector++) {
            // Spokes run from a hub 0.07 m up to ring 0, about 0.24 m out.
            floor.Thread(new Vector3(0f, 0.07f, 0f), ground[0, sector], 0.007f, false);
            if (sector % 2 == 0) softFloor.Thread(new Vector3(0f, 0.07f, 0f), ground[0, sector], 0.0045f, false);
        }

        AddVisual("Muffet_Central_Floor_Silk", floor, 0.78f);
        AddVisual("Muffet_Central_Floor_Soft_Silk", softFloor, 0.24f, 1.05f);

        // At Radius 20, innerClear is 18 and hubRatio is 7.6. Below about 4.9 m, hubRatio exceeds
        // innerClear and the Lerp simply runs backwards.
        float innerClear = Mathf.Max(3.0f, Radius * 0.90f);
        float hubRatio = Mathf.Max(4.4f, Radius * 0.38f);
        for (int i = 0; i < LongDiagonalStrands; i++) {
            float t = i / (float)LongDiagonalStrands;
            float a0 = Mathf.PI * 2f * t + 0.22f * Mathf.Sin(i * 0.87f);
            // The far end sits 0.72π–1.04π further round, roughly 130°–187°.
            float a1 = a0 + Mathf.PI * (0.88f + 0.16f * Mathf.Sin(i * 0.51f));
            // Lerp fractions of 0.55–1, so at Radius 20 the ends lie 13.32–18 m out.
            float startR = Mathf.Lerp(hubRatio, innerClear, 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(i * 0.41f)));
            float endR = Mathf.Lerp(hubRatio, innerClear, 0.55f + 0.45f * Mathf.Abs(Mathf.Cos(i * 0.37f)));
            Vector3 s = Polar(startR, a0, 0f);
            Vector3 e = Polar(endR, a1, 0f);
            // Starts sit 1.4–3.08 m above ground and ends 2.9–5.14 m, with the mid point lifted
            // further.
            s.y = GroundAt(o + s) - o.y + 1.4f + 0.28f * (i % 7);
            e.y = GroundAt(o + e) - o.y + 2.9f + 0.32f * ((i + 3) % 8);
            Vector3 mid = Vector3.Lerp(s, e, 0.5f) + Vector3.up * (0.42f + 0.35f * Mathf.Sin(i * 0.63f));
            // Crossed threads add a second ribbon at right angles, so they stay visible edge-on.
            upper.Thread(s, mid, 0.006f, true);
            depth.Thread(mid, e, 0.0048f, false);
            haze.Thread(s, e, 0.0032f, false);
            // One low touch per diagonal binds the strand to the floor web.
            int attachSector = (i * 9) % FloorSectors;
            // For example, lastRing 5 and i = 2 give 2 + 4 = 6, which is clamped to ring 5.
            int attachRing = Mathf.Clamp(2 + (i * 2) % lastRing, 1, lastRing);
            Vector3 attach = ground[attachRing, attachSector] + Vector3.up * 0.04f;
            depth.Thread(mid, attach, 0.004f, false);
        }
        for (int i = 0; i < TallDiagonalStrands; i++) {
            float a0 = Mathf.PI * 2f * i / TallDiagonalStrands + 0.18f * Mathf.Sin(i * 0.74f);
            // Tall strands reach out to 96% of Radius, with fractions from 0.45 to 1.
            float startR = Mathf.Lerp(hubRatio, Radius * 0.96f, 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(i * 0.33f)));
            float endR = Mathf.Lerp(hubRatio, Radius * 0.96f, 0.45f + 0.55f * Mathf.Abs(Mathf.Cos(i * 0.28f)));
            Vector3 s = Polar(startR, a0, 0f);
            // The end turns about 0.69–1.01 rad past the start.
            Vector3 e = Polar(endR, a0 + 0.85f + 0.16f * Mathf.Cos(i * 0.61f), 0f);
            s.y = GroundAt(o + s) - o.y + 0.85f + 0.18f * (i % 5);
            e.y = GroundAt(o + e) - o.y + 4.6f + 0.45f * (i % 6);
            Vector3 mid = Vector3.Lerp(s, e, 0.58f) + new Vector3(0f, 0.2f + 0.25f * Mathf.Sin(i * 0.49f), 0f);
            upper.Thread(s, mid, 0.0058f, true);
            depth.Thread(mid, e, 0.0045f, false);
            // Only even strands add haze, starting 0.75 m higher.
            if (i % 2 == 0) haze.Thread(s + Vector3.up * 0.75f, e, 0.003f, false);
        }
        // A third, very fine diagonal layer of high haze strands.
        for (int i = 0; i < 34; i++) {
            float a0 = Mathf.PI * 2f * i / 34f + 0.13f * Mathf.Cos(i * 0.92f);
            // 0.5 + 0.25·sin keeps the fraction between 0.25 and 0.75.
            Vector3 s = Polar(Mathf.Lerp(hubRatio, Radius * 0.92f, 0.5f + 0.5f * Mathf.Sin(i * 0.37f) * 0.5f), a0, 0f);
            Vector3 e = Polar(Mathf.Lerp(hubRatio, Radius * 0.92f, 0.5f + 0.5f * Mathf.Cos(i * 0.53f) * 0.5f), a0 + 1.3f, 0f);
            s.y = GroundAt(o + s) - o.y + 2.2f + 0.25f * (i % 6);
            e.y = GroundAt(o + e) - o.y + 5.2f + 0.3f * ((i + 2) % 6);
            haze.Thread(s, e, 0.0028f, false);
        }

        AddVisual("Muffet_Connected_Dense_Air_Silk", upper, 0.72f);
        AddVisual("Muffet_Soft_Air_Silk", depth, 0.34f, 1.03f);
        AddVisual("Muffet_Haze_Air_Silk", haze, 0.16f, 1.08f);

        MuffetPlugin.Log.LogInfo("[MuffetWeb] CENTRAL FLOOR WEB + HIGH DIAGONAL SILK: " +
            $"radius={Radius:0.0}m; floor={floor.Strands + softFloor.Strands} air={upper.Strands + depth.Strands + haze.Strands} strands; " +
            $"centerFloorRadius={CentralFloorWebRadius:0.0}m diagonals={LongDiagonalStrands} tallDiagonals={TallDiagonalStrands}.");
    }

    /// <summary>
    /// Tests a vertical cylinder: within 2.5 m of the web origin vertically and Radius
    /// horizontally. With Radius 20, a point 15 m out and 2 m up is inside. Null, inactive and
    /// fading webs are skipped or already gone.
    /// </summary>
    public static bool Contains(Vector3 playerPosition) {
        foreach (MuffetWeb web in Active) {
            if (web == null || !web.isActiveAndEnabled) continue;
            Vector3 d = playerPosition - web.transform.position;
            if (Mathf.Abs(d.y) > 2.5f) continue;
            Vector2 flat = new Vector2(d.x, d.z);
            if (flat.sqrMagnitude <= web.Radius * web.Radius) return true;
        }
        return false;
    }

    /// <summary>
    /// Accumulates many threads into a single mesh per layer.
    /// </summary>
    private sealed class SilkMesh {
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<int> indices = new List<int>();
        public int Strands { get; private set; }

        /// <summary>
        /// Two triangles per ribbon, with u across the width and v along the length.
        /// </summary>
        private void Quad(Vector3 a, Vector3 b, Vector3 side) {
            int start = vertices.Count;
            vertices.Add(a - side); vertices.Add(a + side);
            vertices.Add(b - side); vertices.Add(b + side);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f));
            uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f));
            indices.Add(start); indices.Add(start + 2); indices.Add(start + 1);
            indices.Add(start + 1); indices.Add(start + 2); indices.Add(start + 3);
        }

        public void Thread(Vector3 a, Vector3 b, float width, bool crossed) {
            Vector3 direction = b - a;
            // Segments shorter than 5 mm are dropped and not counted.
            if (direction.sqrMagnitude < 0.000025f) return;
            Vector3 n = direction.normalized;
            Vector3 side = Vector3.Cross(n, Vector3.up);
            // Threads within about 5.7° of vertical make a tiny cross with up, so forward, then
            // right, is used instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(n, Vector3.forward);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            // Offsets by half the width on each side, so the ribbon's total width equals width.
            Quad(a, b, side * (width * 0.5f));
            if (crossed) {
                Vector3 twist = Vector3.Cross(n, side).normalized;
                // The crossing ribbon is 0.76 of the main ribbon's width.
                Quad(a, b, twist * (width * 0.38f));
            }
            // Counts threads, not quads.
            Strands++;
        }

        public Mesh Create(string name) {
            Mesh mesh = new Mesh {
                name = name,
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>
    /// Meshes are per web and destroyed here, and so are the material copies a fade gave each
    /// renderer. Materials from the shared static cache are left alone.
    /// </summary>
    private void OnDestroy() {
        // Also covers webs destroyed without going through a fade.
        Active.Remove(this);
        foreach (GameObject go in visuals) {
            if (go == null) continue;
            MeshFilter f = go.GetComponent<MeshFilter>();
            if (f != null && f.sharedMesh != null) Destroy(f.sharedMesh);
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            // After a fade, sharedMaterial is the renderer's own copy and is not in the cache, so
            // it is destroyed here.
            if (r != null && r.sharedMaterial != null && !silkMaterials.ContainsValue(r.sharedMaterial)) Destroy(r.sharedMaterial);
        }
    }
}
} // namespace MuffetMod
