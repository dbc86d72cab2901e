/*
 * Builds blood materials by picking the first supported shader from a fallback list. It then sets
 * properties under both URP and built-in names, so whichever shader was found is configured. Names
 * the chosen shader lacks are skipped. SolidDroplet reuses Create and reverts it to an opaque
 * setup, and Tint colours either naming scheme.
 */
using System;
using UnityEngine;

namespace Crimson;

internal static class BloodMaterial
{
    /// <summary>
    /// Stays at its placeholder until Create finds a shader.
    /// </summary>
    internal static string ShaderName { get; private set; } = "not initialized";

    internal static Material Create(Texture? texture = null, bool unlit = false)
    {
        Shader? found = null;
        // Tried in order; the unlit list leaves out the Lit shaders.
        var names = unlit
            ? new[] { "Universal Render Pipeline/Particles/Unlit (Particles)", "Universal Render Pipeline/Particles/Unlit", "Sprites/Default", "Unlit/Transparent" }
            : new[] { "Universal Render Pipeline/Lit (PBR Workflow)", "Universal Render Pipeline/Lit", "Universal Render Pipeline/Particles/Unlit (Particles)", "Sprites/Default", "Unlit/Transparent" };
        foreach (var name in names)
        {
            var candidate = Shader.Find(name);
            if (candidate && candidate.isSupported) { found = candidate; break; }
        }
        // Throws instead of returning null, so callers must handle the failure.
        if (!found) throw new InvalidOperationException("No supported transparent blood shader is loaded. Blood effects have been disabled; see README.");
        ShaderName = found.name;

        // Queue 3001 draws just after Unity's default transparent queue of 3000.
        var mat = new Material(found) { name = "Crimson blood", renderQueue = 3001 };
        mat.SetOverrideTag("RenderType", "Transparent");
        Set(mat, "_Surface", 1f); Set(mat, "_Blend", 0f); Set(mat, "_Mode", 3f);
        // Standard alpha blending: source times alpha plus destination times one minus alpha.
        Set(mat, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha); Set(mat, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        // Depth writes are off for transparency, and culling is off so both faces render.
        Set(mat, "_ZWrite", 0f); Set(mat, "_Cull", 0f); Set(mat, "_AlphaClip", 0f);
        Set(mat, "_Metallic", 0f); Set(mat, "_Smoothness", 0.54f); Set(mat, "_Glossiness", 0.54f);
        // A negative depth offset pulls the blood toward the camera to reduce z-fighting with the
        // surface under it.
        Set(mat, "_SmoothnessTextureChannel", 0f); Set(mat, "_ColorMode", 0f); Set(mat, "_OffsetFactor", -1f); Set(mat, "_OffsetUnits", -1f);
        Set(mat, "_SoftParticlesEnabled", 0f); Set(mat, "_CameraFadingEnabled", 0f);
        // URP selects shader variants by keyword, so these must agree with the float settings
        // above.
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); mat.EnableKeyword("_ALPHABLEND_ON");
        mat.DisableKeyword("_ALPHATEST_ON"); mat.DisableKeyword("_ALPHAPREMULTIPLY_ON"); mat.DisableKeyword("_ALPHAMODULATE_ON"); mat.DisableKeyword("_FADING_ON");
        mat.SetShaderPassEnabled("ShadowCaster", false);
        // White leaves the texture unchanged until Tint sets a real colour.
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
        if (texture)
        {
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", texture);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", texture);
        }
        return mat;
    }

    internal static Material SolidDroplet()
    {
        // Inherits Create's shader search and can throw the same way.
        var mat = Create(unlit: false);
        mat.name = "Crimson solid liquid"; mat.renderQueue = 2000;
        mat.SetOverrideTag("RenderType", "Opaque");
        // Cull 2 is back-face culling, and a blend of One/Zero with queue 2000 is ordinary opaque
        // geometry.
        Set(mat, "_Surface", 0f); Set(mat, "_Mode", 0f); Set(mat, "_ZWrite", 1f); Set(mat, "_Cull", 2f);
        Set(mat, "_SrcBlend", 1f); Set(mat, "_DstBlend", 0f); Set(mat, "_OffsetFactor", 0f); Set(mat, "_OffsetUnits", 0f);
        Set(mat, "_Smoothness", 0.62f); Set(mat, "_Glossiness", 0.62f);
        mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT"); mat.DisableKeyword("_ALPHABLEND_ON");
        return mat;
    }

    internal static void Set(Material mat, string property, float value)
    {
        // Absent properties are skipped silently, so one call works across all fallback shaders.
        if (mat.HasProperty(property)) mat.SetFloat(property, value);
    }

    internal static void Tint(Material mat, Color color)
    {
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
    }
}
