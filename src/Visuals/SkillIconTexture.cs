using System;
using UnityEngine;

namespace RiskOfInvincible.Visuals;

public static class SkillIconTexture
{
    /// <summary>
    /// Pads the shorter side with transparent pixels, the icon centred; the square copy keeps the name, wrap
    /// and filter and stays readable, and the input is destroyed. A square input comes back as it is.
    /// </summary>
    public static Texture2D FillSquare(Texture2D texture)
    {
        int width = texture.width, height = texture.height, size = Math.Max(width, height);
        if (width == height) return texture;
        Color32[] source = texture.GetPixels32(), pixels = new Color32[size * size];
        int left = (size - width) / 2, bottom = (size - height) / 2;
        for (int y = 0; y < height; y++) Array.Copy(source, y * width, pixels, (y + bottom) * size + left, width);
        var square = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = texture.name,
            wrapMode = texture.wrapMode,
            filterMode = texture.filterMode,
        };
        square.SetPixels32(pixels);
        square.Apply();
        UnityEngine.Object.Destroy(texture);
        return square;
    }
}
