/*
 * Draws the railgun's shot: Beam for the path and Impact for the hit point, each building
 * throwaway GameObjects that coroutines on Runner.Instance animate and timed Destroy calls remove.
 * Two materials are built lazily, once per session, each guarded by a tried flag, so a missing
 * HDRP shader is looked up once and leaves the effect reduced. Every renderer gets its own copy of
 * the additive material through SetCol and a MatOwner, so per-frame colour fades on one renderer
 * never tint another. The coroutines read Time.time, so the effects run on scaled game time.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace HazardPay
{
    // The railgun's visuals: beam, impact flash, ring, sparks, scorch decals and light pops,
    // drawn with an additive HDRP Unlit material.
    internal static class RailFx
    {
        /// <summary>
        /// Cached additive material; stays null for the session once _tried is set and HDRP/Unlit
        /// was missing.
        /// </summary>
        private static Material _add;
        private static Material _scorch;
        private static bool _tried;
        private static Texture2D _soft;
        private static bool _triedScorch;

        // The white, additive material shared by the effects; each renderer tints its own copy.
        private static Material Additive()
        {
            if (_tried)
            {
                return _add;
            }
            // Set before the lookup, so a missing shader is reported once and later calls return
            // null at once.
            _tried = true;
            Shader shader = Shader.Find("HDRP/Unlit");
            if (shader == null)
            {
                Plugin.Log.LogWarning("HazardPay: no HDRP/Unlit, so a plain railgun beam.");
                return null;
            }
            _add = new Material(shader) { name = "HazardPay.RailAdditive" };
            // Transparent, additive, double-sided and without depth writes; ValidateMaterial then
            // rebuilds HDRP's keywords and passes from these properties, and a failure is only
            // logged.
            _add.SetFloat("_SurfaceType", 1.0f);
            _add.SetFloat("_BlendMode", 1.0f);
            _add.SetFloat("_ZWrite", 0.0f);
            _add.SetFloat("_CullMode", 0.0f);
            _add.SetFloat("_CullModeForward", 0.0f);
            _add.SetFloat("_DoubleSidedEnable", 1.0f);
            _add.SetColor("_UnlitColor", Color.white);
            _add.mainTexture = Soft();
            _add.SetTexture("_UnlitColorMap", Soft());
            try { HDMaterial.ValidateMaterial(_add); }
            catch (System.Exception e) { Plugin.Log.LogDebug("HazardPay: rail material: " + e.Message); }
            return _add;
        }

        private static Texture2D Soft()
        {
            if (_soft != null)
            {
                return _soft;
            }
            _soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "HazardPay.RailSoft", wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Falls off toward both ends and both edges.
                    float taper = Mathf.Abs(y / 63.0f * 2.0f - 1.0f);
                    float across = Mathf.Abs(x / 63.0f * 2.0f - 1.0f);
                    // Both terms map 0..63 to 0 at the centre and 1 at the ends. Along y the value
                    // falls as (1 - taper)^2.2, so the middle rows are near full and the end rows
                    // reach 0. Across x it stays full until across passes 5/6, leaving about five
                    // columns at each edge to fade. The value fills all four channels, giving a
                    // grey mask with matching alpha.
                    float v = Mathf.Pow(1.0f - taper, 2.2f) * Mathf.Clamp01((1.0f - across) * 6.0f);
                    byte a = (byte)(v * 255.0f);
                    px[y * 64 + x] = new Color32(a, a, a, a);
                }
            }
            _soft.SetPixels32(px);
            _soft.Apply();
            return _soft;
        }

        // Colour through the renderer's own material copy; _UnlitColor is set in gamma space.
        private static void SetCol(Renderer r, Color c)
        {
            // The first call on a renderer swaps its shared material for a private copy held by a
            // MatOwner. Later calls, such as each frame of a fade, reuse that copy.
            MatOwner own = r.GetComponent<MatOwner>();
            if (own == null)
            {
                own = r.gameObject.AddComponent<MatOwner>();
                own.Mat = new Material(r.sharedMaterial);
                r.sharedMaterial = own.Mat;
            }
            LineRenderer lr = r as LineRenderer;
            if (lr != null)
            {
                // Fade reads startColor as its base, so the line's own colour is kept in step with
                // the material.
                lr.startColor = lr.endColor = c;
            }
            // Alpha is forced to 1, so with additive blending only the RGB sets the brightness;
            // channels above 1 stay above 1 after the conversion.
            own.Mat.SetColor("_UnlitColor", new Color(Mathf.LinearToGammaSpace(c.r), Mathf.LinearToGammaSpace(c.g), Mathf.LinearToGammaSpace(c.b), 1.0f));
        }

        // The beam: a white core line, a soft and a wide glow, a plasma spiral round the core,
        // and light pops along the way. All additive; everything fades.
        internal static void Beam(Vector3 from, Vector3 to)
        {
            Material add = Additive();
            // Every coroutine here runs on Runner.Instance; without it nothing is drawn, not even
            // the fallback beam.
            if (Runner.Instance == null)
            {
                return;
            }
            if (add == null)
            {
                // With no material, the plain beam still goes out.
                Effects.Beam(from, to);
                return;
            }
            GameObject fx = new GameObject("HazardPay.RailShot");
            // Channels above 1 are HDR intensities. The core is the narrowest and brightest line,
            // and the glow is the widest.
            LineRenderer core = Line(fx, add, new Color(6.0f, 7.0f, 8.0f, 1.0f), 0.09f, from, to);
            LineRenderer glow = Line(fx, add, new Color(0.35f, 0.75f, 3.2f, 1.0f), 0.55f, from, to);
            LineRenderer bloom = Line(fx, add, new Color(0.25f, 0.45f, 1.6f, 1.0f), 0.22f, from, to);
            LineRenderer snake = Spiral(fx, add, from, to);
            // Each line gets its own length and swell. The core is gone after 0.18 s and narrows
            // toward 0.15 of its width. The bloom lasts 0.75 s and heads toward 1.6x while the
            // square-root term pulls it to zero.
            Runner.Instance.StartCoroutine(Fade(core, 0.18f, 0.15f));
            Runner.Instance.StartCoroutine(Fade(glow, 0.30f, 0.60f));
            Runner.Instance.StartCoroutine(Fade(bloom, 0.75f, 1.60f));
            Runner.Instance.StartCoroutine(Fade(snake, 0.45f, 1.00f));
            // Pops along the beam.
            for (int i = 0; i < 3; i++)
            {
                // Pops sit at 10, 50 and 90 percent of the way from `from` to `to`.
                Vector3 p = Vector3.Lerp(from, to, 0.1f + i * 0.4f);
                Pop(p, new Color(0.55f, 0.75f, 1.0f), 1800.0f, 7.0f, 0.18f);
            }
            // Two seconds outlast the longest fade of 0.75 s, so the lines are already disabled
            // when the root and its children go.
            Object.Destroy(fx, 2.0f);
        }

        private static LineRenderer Line(GameObject root, Material mat, Color c, float width, Vector3 a, Vector3 b)
        {
            GameObject go = new GameObject("Line");
            go.transform.SetParent(root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.widthMultiplier = width;
            SetCol(lr, c);
            lr.textureMode = LineTextureMode.Stretch;
            lr.alignment = LineAlignment.View;
            lr.numCapVertices = 4;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        // A plasma spiral wrapped tightly round the core, narrowing toward the tip.
        private static LineRenderer Spiral(GameObject root, Material mat, Vector3 a, Vector3 b)
        {
            LineRenderer lr = Line(root, mat, new Color(0.6f, 0.9f, 4.0f, 1.0f), 0.035f, a, b);
            Vector3 dir = b - a;
            float len = dir.magnitude;
            if (len < 0.01f)
            {
                // A beam under 1 cm keeps the straight two-point line made above.
                return lr;
            }
            dir /= len;
            // A fixed frame orthogonal to the beam.
            Vector3 u = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 v = Vector3.Cross(u, dir);
            // About 14 points per metre, clamped to 8..1200. A 10 m shot gets 140 points, and
            // anything past about 85.7 m is capped at 1200.
            int n = Mathf.Clamp(Mathf.CeilToInt(len * 14.0f), 8, 1200);
            lr.positionCount = n;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / (n - 1);
                // The angle turns 9 radians per metre of beam, about 1.4 turns per metre, whatever
                // the point count. The radius shrinks from 0.09 at the start to 0.054 at the end.
                float ang = t * len * 9.0f;
                float r = 0.09f * (1.0f - 0.4f * t);
                lr.SetPosition(i, a + dir * (t * len) + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * r);
            }
            return lr;
        }

        // The colour dies off quadratically while the width swells by the given factor.
        private static IEnumerator Fade(LineRenderer lr, float seconds, float grow)
        {
            if (lr == null)
            {
                yield break;
            }
            float t0 = Time.time;
            float w0 = lr.widthMultiplier;
            Color c0 = lr.startColor;
            while (lr != null && Time.time - t0 < seconds)
            {
                float t = (Time.time - t0) / seconds;
                float k = 1.0f - t;
                // At halfway k is 0.5, so the colour drops to a quarter. The core's width becomes
                // 0.09 x 0.575 x 0.707, about 0.037.
                lr.widthMultiplier = w0 * Mathf.Lerp(1.0f, grow, t) * Mathf.Sqrt(k);
                Color cc = c0 * (k * k);
                cc.a = 1.0f;
                SetCol(lr, cc);
                yield return null;
            }
            if (lr != null)
            {
                lr.enabled = false;
            }
        }

        // What the shot does at the end of the beam: a light pop, a flash, an expanding ring
        // on the surface, sparks, and a scorch mark when it hit the world.
        internal static void Impact(Vector3 p, Vector3 normal, bool world)
        {
            Material add = Additive();
            if (Runner.Instance == null)
            {
                return;
            }
            // A zero or tiny normal gives no usable LookRotation, so up is used.
            if (normal.sqrMagnitude < 0.01f)
            {
                normal = Vector3.up;
            }
            // The light pop goes out even without the additive material; the rest needs it.
            Pop(p + normal * 0.3f, new Color(0.7f, 0.85f, 1.0f), 9000.0f, 14.0f, 0.35f);
            if (add == null)
            {
                return;
            }
            GameObject root = new GameObject("HazardPay.RailImpact");
            // Lifted 2 cm off the surface and turned so that local +Z is the normal. The ring's
            // local XY circle then lies on the surface, and the spark cone points outward.
            root.transform.position = p + normal * 0.02f;
            root.transform.rotation = Quaternion.LookRotation(normal);
            Runner.Instance.StartCoroutine(Flash(root, add));
            Runner.Instance.StartCoroutine(Ring(root, add));
            Sparks(root, add, normal);
            if (world)
            {
                Scorch(p, normal);
            }
            // 2.5 s outlasts the flash (0.22 s), the ring (0.45 s) and spark lifetimes of at most
            // 0.7 s. The scorch is not under this root and outlives it.
            Object.Destroy(root, 2.5f);
        }

        // A bright bar facing the camera, shrinking and dying.
        private static IEnumerator Flash(GameObject root, Material mat)
        {
            GameObject go = new GameObject("Flash");
            go.transform.SetParent(root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.positionCount = 2;
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            float t0 = Time.time;
            while (lr != null && Time.time - t0 < 0.22f)
            {
                float k = (Time.time - t0) / 0.22f;
                // Bar length and width share s, so the bar is about square and shrinks from 1.6 to
                // 0.4 over 0.22 s. The camera is looked up each frame, and the root's own right
                // axis stands in when there is none.
                float s = Mathf.Lerp(1.6f, 0.4f, k);
                Transform cam = Camera.main != null ? Camera.main.transform : null;
                Vector3 cu = cam != null ? cam.right : root.transform.right;
                lr.SetPosition(0, root.transform.position - cu * s * 0.5f);
                lr.SetPosition(1, root.transform.position + cu * s * 0.5f);
                lr.widthMultiplier = s;
                Color c = new Color(5.0f, 6.0f, 8.0f, 1.0f) * (1.0f - k);
                c.a = 1.0f;
                SetCol(lr, c);
                yield return null;
            }
            if (lr != null)
            {
                lr.enabled = false;
            }
        }

        // An expanding ring on the surface that thins as it fades.
        private static IEnumerator Ring(GameObject root, Material mat)
        {
            GameObject go = new GameObject("Ring");
            go.transform.SetParent(root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            // Local space keeps the circle in the root's plane, which Impact has turned to face
            // along the normal.
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = 48;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            float t0 = Time.time;
            while (lr != null && Time.time - t0 < 0.45f)
            {
                float k = (Time.time - t0) / 0.45f;
                // Ease-out growth: at k = 0.5 the factor is 0.75, so the radius is 0.1 + 2.3 x
                // 0.75 = 1.825 of the final 2.4.
                float r = Mathf.Lerp(0.1f, 2.4f, 1.0f - (1.0f - k) * (1.0f - k));
                for (int i = 0; i < 48; i++)
                {
                    float ang = i * Mathf.PI * 2 / 48;
                    lr.SetPosition(i, new Vector3(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r, 0.0f));
                }
                lr.widthMultiplier = Mathf.Lerp(0.35f, 0.05f, k);
                Color c = new Color(0.6f, 0.85f, 3.5f, 1.0f) * (1.0f - k);
                c.a = 1.0f;
                SetCol(lr, c);
                yield return null;
            }
            if (lr != null)
            {
                lr.enabled = false;
            }
        }

        private static void Sparks(GameObject root, Material mat, Vector3 normal)
        {
            GameObject go = new GameObject("Sparks");
            go.transform.SetParent(root.transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A newly added system may already be playing, and Unity rejects a duration change
            // while it plays, so the system is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.duration = 0.2f;
            m.loop = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(4.0f, 13.0f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(3.0f, 3.4f, 4.0f, 1.0f), new Color(0.6f, 0.9f, 4.0f, 1.0f));
            m.gravityModifier = 1.2f;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 80;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0.0f;
            // A single burst of 60 at time zero with no continuous rate, within the 80 cap.
            em.SetBursts(new[] { new ParticleSystem.Burst(0.0f, 60) });
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 55.0f;
            shape.radius = 0.05f;
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1.0f, AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 0.0f));
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            SetCol(r, new Color(2.4f, 3.0f, 4.5f, 1.0f));
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.05f;
            r.lengthScale = 2.0f;
            r.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
        }

        // A scorch decal at the contact point, flattened against the surface, that fades
        // out after a while.
        private static void Scorch(Vector3 p, Vector3 normal)
        {
            Material mat = ScorchMaterial();
            if (mat == null)
            {
                return;
            }
            GameObject go = new GameObject("HazardPay.RailScorch");
            go.transform.position = p;
            // Projected into the surface, spun so no two look alike.
            go.transform.rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0.0f, 0.0f, Random.Range(0.0f, 360.0f));
            DecalProjector d = go.AddComponent<DecalProjector>();
            d.material = mat;
            // A zero pivot centres the projection box on the hit point. The box is 0.75 to 1 m
            // wide, stretched up to 15 percent either way on its other side, and 0.3 m deep.
            d.pivot = Vector3.zero;
            float s = Random.Range(0.75f, 1.0f);
            d.size = new Vector3(s, s * Random.Range(0.85f, 1.15f), 0.3f);
            d.fadeFactor = 1.0f;
            Runner.Instance.StartCoroutine(FadeDecal(d, 25.0f));
        }

        /// <summary>
        /// Holds full strength for 60 percent of the time and then fades linearly over the rest.
        /// With 25 s that is 15 s solid and 10 s fading, after which the decal's object is
        /// destroyed.
        /// </summary>
        private static IEnumerator FadeDecal(DecalProjector d, float seconds)
        {
            yield return new WaitForSeconds(seconds * 0.6f);
            float t0 = Time.time;
            float dur = seconds * 0.4f;
            while (d != null && Time.time - t0 < dur)
            {
                d.fadeFactor = 1.0f - (Time.time - t0) / dur;
                yield return null;
            }
            if (d != null)
            {
                Object.Destroy(d.gameObject);
            }
        }

        private static Material ScorchMaterial()
        {
            // Built once per session; if HDRP/Decal is missing, _scorch stays null and Scorch
            // skips every decal.
            if (_triedScorch)
            {
                return _scorch;
            }
            _triedScorch = true;
            Shader shader = Shader.Find("HDRP/Decal");
            if (shader == null)
            {
                return null;
            }
            // Near-black with a ragged edge; the alpha channel is the shape.
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "HazardPay.RailScorch", wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[128 * 128];
            // One random noise offset per session, so every scorch in a session shares this
            // texture, while different sessions differ.
            float o = Random.value * 100.0f;
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float nx = x / 127.0f * 2.0f - 1.0f;
                    float ny = y / 127.0f * 2.0f - 1.0f;
                    float ang = Mathf.Atan2(ny, nx);
                    float dist = Mathf.Sqrt(nx * nx + ny * ny);
                    // A radius wavering with angle and with noise, so the edge is ragged.
                    float warp = 0.22f * Mathf.PerlinNoise(o + Mathf.Cos(ang) * 2.2f, o + Mathf.Sin(ang) * 2.2f) - dist + 0.62f;
                    // nx and ny span -1..1, so dist is 0 at the centre. Alpha is full while warp
                    // is at least 0.25 and zero once dist passes 0.62 plus the noise term. With
                    // angle noise 0.5, the mark is solid out to 0.48 and gone at 0.73, then
                    // mottled by a further factor of 0.75..1.
                    float a = Mathf.Clamp01(warp / 0.25f) * (0.75f + 0.25f * Mathf.PerlinNoise(o + x * 0.09f, y * 0.09f));
                    // Grey levels run from 14 to 32, with blue 4 higher; alpha tops out at 235 of
                    // 255.
                    byte c = (byte)(14.0f + 18.0f * Mathf.PerlinNoise(x * 0.15f, o + y * 0.15f));
                    // A slightly bluish black.
                    px[y * 128 + x] = new Color32(c, c, (byte)(c + 4), (byte)(a * 235.0f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(true);
            _scorch = new Material(shader) { name = "HazardPay.RailScorch" };
            _scorch.SetTexture("_BaseColorMap", tex);
            _scorch.SetColor("_BaseColor", Color.white);
            _scorch.SetFloat("_AffectAlbedo", 1.0f);
            _scorch.SetFloat("_DecalBlend", 1.0f);
            _scorch.enableInstancing = true;
            try { HDMaterial.ValidateMaterial(_scorch); }
            catch (System.Exception e) { Plugin.Log.LogDebug("HazardPay: scorch material: " + e.Message); }
            return _scorch;
        }

        // A short-lived point light whose intensity falls off over its own length.
        private static void Pop(Vector3 pos, Color color, float lumen, float range, float seconds)
        {
            // The Light settings are repeated on HDAdditionalLightData, which HDRP reads for
            // intensity, range and shadows.
            GameObject go = new GameObject("HazardPay.RailLight") { transform = { position = pos } };
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = range;
            l.shadows = LightShadows.None;
            HDAdditionalLightData hd = go.AddComponent<HDAdditionalLightData>();
            hd.SetIntensity(lumen, LightUnit.Lumen);
            hd.SetRange(range);
            hd.EnableShadows(false);
            Runner.Instance.StartCoroutine(FadeLight(hd, lumen, seconds));
            // Destroyed 50 ms after the fade ends, so FadeLight's last frames still find the
            // light.
            Object.Destroy(go, seconds + 0.05f);
        }

        private static IEnumerator FadeLight(HDAdditionalLightData hd, float lumen, float seconds)
        {
            float t0 = Time.time;
            while (hd != null && Time.time - t0 < seconds)
            {
                float k = 1.0f - (Time.time - t0) / seconds;
                // Quadratic falloff: halfway through, an 1800 lm pop is at 450 lm. The loop stops
                // without setting zero, and the Destroy in Pop removes the light.
                hd.SetIntensity(lumen * k * k, LightUnit.Lumen);
                yield return null;
            }
        }

        // The per-renderer material copy for the effects above; destroyed with the renderer.
        private sealed class MatOwner : MonoBehaviour
        {
            /// <summary>
            /// Set once in SetCol and never replaced, so each renderer frees exactly one copy.
            /// </summary>
            internal Material Mat;
            private void OnDestroy()
            {
                if (Mat != null)
                {
                    Object.Destroy(Mat);
                }
            }
        }
    }
}
