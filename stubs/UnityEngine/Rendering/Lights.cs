// Stand-in for UnityEngine's Light (with LightType, LightShadows) and the HDRP pieces the plug-in uses:
// HDAdditionalLightData, LightUnit, DecalProjector and HDMaterial. Nothing is lit; values are kept.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit
    {
        Lumen = 0,
        Candela = 1,
        Lux = 2,
        Nits = 3,
        Ev100 = 4
    }

    // HDRP's per-light data beside the Light; range and shadows go through to the Light as HDRP does.
    [RequireComponent(typeof(Light))]
    public sealed class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; set; }
        public LightUnit lightUnit { get; set; } = LightUnit.Lumen;

        public float range
        {
            get => Legacy != null ? Legacy.range : 10f;
            set { if (Legacy != null) Legacy.range = value; }
        }

        public void SetIntensity(float intensity) => this.intensity = intensity;

        public void SetIntensity(float intensity, LightUnit unit)
        {
            lightUnit = unit;
            this.intensity = intensity;
        }

        public void SetRange(float range) => this.range = range;

        public void EnableShadows(bool enabled)
        {
            if (Legacy != null) Legacy.shadows = enabled ? LightShadows.Soft : LightShadows.None;
        }

        private Light Legacy => GetComponent<Light>();
    }

    public sealed class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
        public float fadeFactor { get; set; } = 1f;
    }

    public static class HDMaterial
    {
        // Sets the keywords and queue the surface properties call for; false for a non-HDRP shader.
        public static bool ValidateMaterial(Material material)
        {
            // The only checks here are a shader name starting with "HDRP/", _SurfaceType and
            // _BlendMode; HDRP's own validation also sets many other keywords and properties from
            // the material's settings.
            if (material == null || material.shader == null || !material.shader.name.StartsWith("HDRP/"))
                return false;
            bool transparent = material.GetFloat("_SurfaceType") >= 1f;
            if (transparent)
            {
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.SetOverrideTag("RenderType", "Transparent");
                material.renderQueue = (int)RenderQueue.Transparent;
                material.DisableKeyword("_BLENDMODE_ALPHA");
                material.DisableKeyword("_BLENDMODE_ADD");
                material.DisableKeyword("_BLENDMODE_PRE_MULTIPLY");
                int blend = (int)material.GetFloat("_BlendMode");
                material.EnableKeyword(blend == 1 ? "_BLENDMODE_ADD" : blend == 4 ? "_BLENDMODE_PRE_MULTIPLY" : "_BLENDMODE_ALPHA");
            }
            else
            {
                material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.SetOverrideTag("RenderType", "");
                material.renderQueue = (int)RenderQueue.Geometry;
            }
            return true;
        }
    }
}
