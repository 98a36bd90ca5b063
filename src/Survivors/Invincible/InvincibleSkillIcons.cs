/*
 * Builds skill icon sprites by ID from PNG files under the user's local application data folder
 * and caches each sprite it builds. Get maps a fixed set of IDs to file names and applies
 * substitutions: the Dash icon when the Blitz file is missing, and clean variants for Assault and
 * Meteor when present. It then decodes the image, squares it through SkillIconTexture.FillSquare,
 * recolors the ShieldedFury icon, and wraps the result in a sprite. A missing or undecodable file
 * returns Fallback without caching, so later calls try again.
 */
using RiskOfInvincible.Core;
using RiskOfInvincible.Visuals;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RiskOfInvincible.Survivors.Invincible
{
    internal static class InvincibleSkillIcons
    {
        private static readonly Dictionary<string, Sprite> icons =
            new Dictionary<string, Sprite>();
        internal static Sprite Fallback { get; set; }

        internal static Sprite Get(string id)
        {
            // The cache is checked before the name mapping, so any ID already cached returns at
            // once.
            if (icons.TryGetValue(id, out Sprite cached))
                return cached;
            // An ID outside the mapping throws ArgumentOutOfRangeException.
            var name = id == "Unbreakable" ? "Invincible/ic_passiveFirst_invincible.png"
                : id == "ShieldedFury" ? "Black and Blue/ic_passiveFirst_invincibleblue.png"
                : id == "Assault" ? "Sinister Mark/ic_passiveFirst_capevincible.png"
                : id == "Barrage" ? "Black and Blue/ic_ability_invincibleblue.png"
                : id == "Grasp" ? "Invincible/ic_synergy_invincible.png"
                : id == "Headbutt" ? "Black and Blue/ic_passiveSecond_invincibleblue.png"
                : id == "Dash" ? "Invincible/ic_ability_invincible.png"
                : id == "Blitz" ? "Invincible/ic_supersonic_kregg_mark.png"
                : id == "Meteor" ? "Sinister Mark/ic_ability_capevincible.png"
                : throw new ArgumentOutOfRangeException("id");
            var path = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "RiskOfInvincible",
                "PrivateAssets", "GTGSkillIcons", name);
            // The Dash sprite is cached under Dash, not Blitz, so Blitz checks its file again on
            // every call.
            if (id == "Blitz" && !AssetFiles.Exists(path))
                return Get("Dash");
            if (id == "Assault" || id == "Meteor")
            {
                var cleanName = id == "Assault"
                    ? "ic_passiveFirst_capevincible_primary_clean.png"
                    : "ic_ability_capevincible_special_clean.png";
                var cleanPath = Path.Combine(Path.GetDirectoryName(path), cleanName);
                if (AssetFiles.Exists(cleanPath))
                    path = cleanPath;
            }
            if (!AssetFiles.Exists(path))
                return Fallback;
            // The 2x2 size is a placeholder, since LoadImage resizes the texture to the decoded
            // image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "ROI_MarkSkill_" + id,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            if (!ImageConversion.LoadImage(texture, AssetFiles.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(texture);
                return Fallback;
            }
            texture = SkillIconTexture.FillSquare(texture);
            if (id == "ShieldedFury")
                WarmShieldPalette(texture);
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            sprite.name = texture.name;
            icons.Add(id, sprite);
            return sprite;
        }

        /// <summary>
        /// Blends each pixel toward a color of hue 0.125, weighted by saturation. Pixels below
        /// saturation 0.07 stay unchanged, pixels above 0.24 are fully replaced, and those between
        /// follow a smoothstep, so greys and whites are kept. Example: saturation 0.155 maps to 0.5
        /// and gives a half blend. The target keeps at least 0.62 saturation and 12% more
        /// brightness, clamped to 1.
        /// </summary>
        private static void WarmShieldPalette(Texture2D texture)
        {
            var pixels = texture.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                var source = (Color)pixels[i];
                Color.RGBToHSV(source, out float h, out float s, out float v);
                float select = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.07f, 0.24f, s));
                var circuit = Color.HSVToRGB(0.125f, Mathf.Max(0.62f, s), Mathf.Clamp01(v * 1.12f));
                pixels[i] = Color.Lerp(source, circuit, select);
            }
            texture.SetPixels32(pixels);
            // Apply uploads the changed pixels to the GPU.
            texture.Apply();
        }
    }
}
