using UnityEngine;

namespace RiskOfInvincible.Visuals.GtgVfx;

public static class GtgVfxRuntime
{
    /// <summary>
    /// A new overlay material on a cloud-remap style shader: _MainTex is the texture itself (its owner destroys
    /// it), _TintColor the tint, blended by source alpha over what is behind (additive adds instead), no depth
    /// write, and no remap ramp.
    /// </summary>
    public static Material MaskMaterial(Shader shader, Texture2D texture, Color tint, bool additive, string name)
    {
        var material = new Material(shader) { name = name };
        material.SetTexture("_MainTex", texture);
        material.SetColor("_TintColor", tint);
        // UnityEngine.Rendering.BlendMode: SrcAlpha = 5, One = 1, OneMinusSrcAlpha = 10.
        material.SetFloat("_SrcBlend", 5f);
        material.SetFloat("_DstBlend", additive ? 1f : 10f);
        material.SetFloat("_ZWrite", 0f);
        material.EnableKeyword("DISABLEREMAP");
        return material;
    }
}
