/*
 * Spawns short-lived effects at world positions: a point light, a thin line, a wider line that
 * narrows, and a positional sound for world hits. Each effect builds its own GameObject and
 * schedules its destruction, so the only state kept between calls is two materials shared by all
 * lines. Both materials are made from the HDRP Unlit shader the first time they are needed. Every
 * entry method returns early while Runner.Instance is null, and the beam fade and the impact sound
 * run as coroutines on it.
 */
using System.Collections;
using UnityEngine;
using HDLight = UnityEngine.Rendering.HighDefinition.HDAdditionalLightData;
using UnityEngine.Rendering;
using Material = UnityEngine.Material;

namespace HazardPay;

// Muzzle flash light, bullet tracers, beams and impact sounds.
internal static class Effects //sets cool little tracers
{
    private static Material _tracerMat;
    /// <summary>
    /// Each tried flag is set before its shader lookup, so a missing HDRP/Unlit shader is looked up
    /// once. After that the material field stays null and every later call skips that effect.
    /// </summary>
    private static bool _triedMat;
    private static Material _beamMat;
    private static bool _triedBeam;
    internal static void MuzzleFlash(Vector3 pos, Transform parent)
    {
        if (Runner.Instance == null)
            return;

        GameObject go = new GameObject("HazardPay.Flash") { transform = { position = pos } };
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(1.0f, 0.8f, 0.5f);
        l.range = 4f;
        l.shadows = LightShadows.None; // HDRP shadows cost a lot, this is gone in 50ms
        var hd = go.AddComponent<HDLight>();  // HDRP light data
        // Intensity is given in lumens through the HDRP light data, and the range of 4 is set on
        // both the Light and the HDRP data so the two agree.
        hd.SetIntensity(250.0f, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
        hd.SetRange(4f);
        hd.EnableShadows(false);
        Object.Destroy(go, 0.05f);
    }

    //sets tracer from where the gun fires to where it stops
    internal static void Tracer(Vector3 from, Vector3 to)
    {
        Material mat = TracerMaterial();

        if (mat == null || Runner.Instance == null)
            return;

        GameObject go = new GameObject("HazardPay.Tracer");
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.sharedMaterial = mat;
        lr.positionCount = 2;
        lr.SetPosition(0, from);
        lr.SetPosition(1, to);
        lr.startWidth = 0.012f;
        lr.endWidth = 0.006f;
        lr.shadowCastingMode = ShadowCastingMode.Off;
        lr.receiveShadows = false;
        // The tracer shows for 0.06 s with no fade. Its material is shared, so destroying the
        // object leaves the material in place for the next tracer.
        Object.Destroy(go, 0.06f);
    }

    //a wider glowing beam that fades out
    internal static void Beam(Vector3 from, Vector3 to)
    {
        Material mat = BeamMaterial();

        if (mat == null || Runner.Instance == null)
            return;

        GameObject go = new GameObject("HazardPay.Beam");
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.sharedMaterial = mat;
        lr.positionCount = 2;
        lr.SetPosition(0, from);
        lr.SetPosition(1, to);
        lr.startWidth = 0.06f;
        lr.endWidth = 0.04f;
        lr.shadowCastingMode = ShadowCastingMode.Off;
        lr.receiveShadows = false;
        // The fade lasts 0.15 s and the object is destroyed at 0.2 s, so the line has nearly
        // shrunk away before it goes. FadeLine checks for a destroyed renderer on each frame.
        Runner.Instance.StartCoroutine(FadeLine(lr, 0.15f));
        Object.Destroy(go, 0.2f);
    }

    /// <summary>
    /// Scales both widths linearly toward zero from the widths read at the start. Halfway through a
    /// 0.15 s fade, a = 0.5, so the 0.06 start width becomes 0.03 and the 0.04 end width becomes
    /// 0.02.
    /// </summary>
    private static IEnumerator FadeLine(LineRenderer lr, float seconds)
    {
        float t0 = Time.time;
        float w0 = lr.startWidth;
        float w1 = lr.endWidth;
        while (lr != null && Time.time - t0 < seconds)
        {
            //makes the glowing line disappear
            float a = 1f - (Time.time - t0) / seconds;
            lr.startWidth = w0 * a;
            lr.endWidth = w1 * a;
            yield return null;
        }
    }

    private static Material BeamMaterial() // makes the beam glow
    {
        if (_triedBeam)
            return _beamMat;
        _triedBeam = true;

        Shader shader = Shader.Find("HDRP/Unlit");
        if (shader == null)
            return null;
        _beamMat = new Material(shader)
        {
            name = "HazardPay.Beam"
        };
        Color c = new Color(0.75f, 0.88f, 1.0f, 1.0f);
        // _UnlitColor is the colour the HDRP Unlit shader reads, and Material.color is set as well
        // for code that reads the standard colour property.
        _beamMat.SetColor("_UnlitColor", c);
        _beamMat.color = c;
        return _beamMat;
    }

    internal static void Impact(HitInfo h) // on visible impacts
    {
        if (h.Kind != HitInfo.World)
            return;
        StartOfRound sor = StartOfRound.Instance;

        // Surface indexes the game's footstep surface table, and a negative or out-of-range index
        // plays nothing.
        if (sor == null || sor.footstepSurfaces == null || h.Surface < 0 || h.Surface >= sor.footstepSurfaces.Length)
            return;
        AudioClip clip = sor.footstepSurfaces[h.Surface].hitSurfaceSFX;

        if (clip == null || Runner.Instance == null)
            return;
        Runner.Instance.StartCoroutine(PlayAt(clip, h.Point, 0.8f));
    }

    //sets the impact so it can be heard
    private static IEnumerator PlayAt(AudioClip clip, Vector3 pos, float volume)
    {
        GameObject go = new GameObject("HazardPay.Impact");
        go.transform.position = pos;
        AudioSource src = go.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 1f;
        // With linear rolloff the sound is at full volume within 1 m and fades to silence at 25 m.
        src.maxDistance = 25f;
        src.outputAudioMixerGroup = Registry.Mixer;
        src.pitch = Random.Range(0.9f, 1.1f);
        src.PlayOneShot(clip, volume);
        // The object has to outlive the clip, so it waits the clip length plus 0.1 s before
        // destroying it.
        yield return new WaitForSeconds(clip.length + 0.1f);
        Object.Destroy(go);
    }

    //allows the tracer to glow
    private static Material TracerMaterial()
    {
        if (_triedMat)
            return _tracerMat;
        _triedMat = true;

        Shader shader = Shader.Find("HDRP/Unlit");

        if (shader == null)
        {
            Plugin.Log.LogWarning("HazardPay: no HDRP/Unlit shader, so no tracers.");
            return null;
        }
        _tracerMat = new Material(shader)
        {
            name = "HazardPay.Tracer"
        };
        Color c = new Color(1.0f, 0.85f, 0.55f, 0.6f);
        _tracerMat.SetColor("_UnlitColor", c);
        _tracerMat.color = c;
        return _tracerMat;
    }
}
