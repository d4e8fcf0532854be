/*
 * Defines a bolt-action rifle on top of GunItem: tuning comes from Rules, hip shots get a random
 * spread while aimed shots go straight, and reloads run in steps sized by Rules.SniperStep. After
 * the base Update, two visual effects update each frame. The holder's own view hides the rifle
 * model while scoped, and other players looking down the barrel of a scoped rifle see a lit glint
 * at the muzzle. The glint object, its light and a billboard quad are built the first time they
 * are needed, and the quad's material is created once and shared by all rifles.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace HazardPay;

public class SniperItem : GunItem
{
    internal override WeaponKind Kind => WeaponKind.Sniper;
    internal override int Capacity => Rules.SniperMag;
    internal override float Interval => Rules.SniperInterval;
    internal override float AimFov => Rules.SniperAimFov;
    internal override float NoiseRange => Rules.SniperNoise;
    protected override bool LongGun => true;
    protected override bool SteppedReload => true;
    protected override bool SharesAim => true;
    /// <summary>
    /// Scales the base scope sensitivity by the player's setting relative to 0.75, so a setting of
    /// 0.75 leaves Rules.SniperAimSensitivity as it is; the result stays within 0.1 to 1.
    /// </summary>
    protected override float AimSensitivity => Mathf.Clamp(Rules.SniperAimSensitivity * Plugin.ScopeSensitivity.Value / 0.75f, 0.1f, 1f);
    protected override float AimWalk => Rules.SniperAimWalk;
    protected override bool CanReload(int spare) => Rules.SniperStep(Rounds, spare).seconds > 0;

    internal override List<HitInfo> HostShoot(PlayerControllerB shooter, Vector3 origin, Vector3 dir, bool aimed)
    {
        // Only unaimed shots are spread by Rules.SniperHipSpread.
        var d = aimed ? dir : Hits.Spread(dir, Rules.SniperHipSpread);
        return Hits.Bullet(this, shooter, origin, d, Rules.SniperRange, Rules.SniperForce, Rules.SniperPlayerDamage);
    }

    internal override float HostReloadSeconds(int spare) => Rules.SniperStep(Rounds, spare).seconds;
    internal override void HostFinishReload(PlayerControllerB holder)
    {
        // The step size is worked out from the holder's actual ammo count rather than the spare
        // passed to the timing calls, and the result is capped at Capacity.
        int n = Rules.SniperStep(Rounds, Ammo.Count(holder, AmmoType)).add;
        if (n > 0) Rounds = Mathf.Min(Capacity, Rounds + Ammo.Take(holder, AmmoType, n));
    }
    internal override float HostNextReloadSeconds(int spare) => Rules.SniperStep(Rounds, spare).seconds;

    protected override void AfterShot(ulong shooter, bool mine)
    {
        // The bolt animation plays only if a round remains to chamber.
        if (Rounds > 0) Anim?.Trigger(WeaponAnim.Bolt);
    }

    internal override void AnimReloadStep(WeaponAnim a, bool first, bool empty, float seconds)
    {
        if (first) a.Trigger(empty ? WeaponAnim.ReloadEmpty : WeaponAnim.Reload);
        // An empty reload step lasting at least 2.39 s plays the clip animation, and every other
        // step loads single rounds.
        a.Trigger(empty && seconds >= 2.39f ? WeaponAnim.ClipIn : WeaponAnim.RoundIn);
    }

    private GameObject _glint;
    private UnityEngine.Rendering.HighDefinition.HDAdditionalLightData _glintLight;
    private Transform _glintQuad;
    private static Material _glintMat;

    public override void Update()
    {
        base.Update();
        UpdateGlint();
        UpdateScopedHide();
    }

    private bool _modelHidden;
    private Renderer[] _modelRenderers;

    /// <summary>
    /// The rifle vanishes from its holder's view while the scope is up: it's in the way.
    /// Renderers rather than the gameobject, because pocketing parks it with the same
    /// switch, and that must not read as shouldering.
    /// </summary>
    private void UpdateScopedHide()
    {
        bool raise = IsLocalHolder && Aiming && !isPocketed;
        // Renderers are touched only when the wanted state changes, and the first time they are
        // gathered from under the child named Model.
        if (raise == _modelHidden) return;
        _modelHidden = raise;
        if (_modelRenderers == null)
        {
            var body = transform.Find("Model");
            _modelRenderers = body != null ? body.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        }
        // When the scope drops because the rifle went into a pocket, the renderers are left to the
        // pocketing.
        if (!raise && isPocketed) return;
        foreach (var r in _modelRenderers)
            if (r != null) r.enabled = !raise;
    }

    /// <summary>
    /// A little dot of light at the muzzle that others see when the scope points at them,
    /// with a glare card turned toward the camera so it still reads at range.
    /// </summary>
    private void UpdateGlint()
    {
        var me = LocalPlayer;
        float lit = 0f;
        // A glint can show only on other players' views of a held, unpocketed rifle whose holder
        // is aiming.
        if (OthersAiming && !IsLocalHolder && playerHeldBy != null && !isPocketed && me != null && me.gameplayCamera != null)
        {
            var toEye = me.gameplayCamera.transform.position - MuzzlePosition;
            // lit stays 0 until the cosine between the barrel and the direction to this camera
            // reaches 0.85, then rises to 1 when looking straight down the barrel. For example, a
            // cosine of 0.925 gives 0.5 and 150 lumens.
            lit = Mathf.InverseLerp(0.85f, 1f, Vector3.Dot(transform.forward, toEye.normalized));
        }
        if (lit <= 0f)
        {
            if (_glint != null && _glint.activeSelf) _glint.SetActive(false);
            return;
        }
        if (_glint == null) BuildGlint();
        if (!_glint.activeSelf) _glint.SetActive(true);
        // The glint sits a little behind and above the muzzle.
        _glint.transform.position = MuzzlePosition - transform.forward * 0.25f + transform.up * 0.05f;
        _glintLight.SetIntensity(300f * lit, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
        if (_glintQuad != null)
        {
            var cam = me.gameplayCamera.transform;
            // The quad is turned to face the camera, using the camera's up so that it keeps its
            // on-screen orientation.
            _glintQuad.rotation = Quaternion.LookRotation(_glintQuad.position - cam.position, cam.up);
            float gap = Vector3.Distance(cam.position, _glintQuad.position);
            // Size grows with distance so that the glint stays readable: 0.012 per metre, kept
            // within 0.04 to 1.2 and scaled by lit, so 50 m gives 0.6 when fully lit.
            _glintQuad.localScale = Vector3.one * Mathf.Clamp(gap * 0.012f, 0.04f, 1.2f) * lit;
        }
    }

    private void BuildGlint()
    {
        _glint = new GameObject("HazardPay.Glint");
        _glint.transform.SetParent(transform, false);
        var l = _glint.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(1f, 0.97f, 0.9f);
        l.shadows = LightShadows.None;
        _glintLight = _glint.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
        _glintLight.SetRange(2f);
        _glintLight.EnableShadows(false);
        var mat = GlintMaterial();
        // Without the material only the light is built, and _glintQuad stays null, which
        // UpdateGlint checks.
        if (mat == null) return;
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The collider is removed so that the card takes no part in physics.
        Object.Destroy(quad.GetComponent<Collider>());
        quad.name = "Billboard";
        quad.transform.SetParent(_glint.transform, false);
        var mr = quad.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        _glintQuad = quad.transform;
    }

    /// <summary>
    /// Transparent HDRP unlit with a soft blob and a horizontal streak painted on,
    /// so at distance it reads as a glint and not a dot.
    /// </summary>
    private static Material GlintMaterial()
    {
        // The material is built once and cached statically; a missing HDRP/Unlit shader returns
        // null, and the next build tries again.
        if (_glintMat != null) return _glintMat;
        var shader = Shader.Find("HDRP/Unlit");
        if (shader == null) return null;
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Pixel coordinates are mapped to -1..1 around the centre.
                float dx = (x - 31.5f) / 31.5f, dy = (y - 31.5f) / 31.5f;
                float core = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                // core is a radial falloff. cross is a thin horizontal band that falls to zero
                // about a twelfth of the half-height from the centre line and fades toward the
                // left and right edges.
                float cross = Mathf.Clamp01(1f - Mathf.Abs(dy) * 12f) * Mathf.Clamp01(1f - Mathf.Abs(dx));
                // Alpha combines the cubed core with 0.7 of the streak, clamped to 1.
                tex.SetPixel(x, y, new Color(1f, 0.97f, 0.9f, Mathf.Clamp01(core * core * core + cross * 0.7f)));
            }
        tex.Apply();
        var m = new Material(shader) { name = "HazardPay.Glint" };
        _glintMat = m;
        _glintMat.SetTexture("_UnlitColorMap", tex);
        _glintMat.SetColor("_UnlitColor", Color.white);
        _glintMat.SetFloat("_SurfaceType", 1f);   // transparent
        _glintMat.SetFloat("_BlendMode", 1f);     // additive
        _glintMat.SetOverrideTag("RenderType", "Transparent");
        // Source and destination blends of One add the card's colour to what lies behind it, and
        // depth writes are off.
        _glintMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        _glintMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        _glintMat.SetInt("_ZWrite", 0);
        _glintMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        _glintMat.EnableKeyword("_BLENDMODE_ADD");
        _glintMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        return _glintMat;
    }
}
