/*
 * Builds the Invincible skins and attaches them to both the body model and the display model. Each
 * skin's only visual effect is to switch on one empty marker object named after its index, and
 * Selected later reads those markers back to find the chosen skin. Each skin gets a generated
 * two-colour icon and, through InvincibleSkinUnlocks, its unlockable and achievement text. The
 * Mohawk skin is built only when InvincibleVisualController.HasMohawk is set, but its unlockable
 * is registered either way.
 */
using RoR2;
using RoR2.ContentManagement;
using R2API;
using System;
using UnityEngine;

namespace RiskOfInvincible.Survivors.Invincible;
internal static class InvincibleSkins {
    internal static readonly string[] Names = new[] { "Invincible", "Blue Suit Mark", "Sinister Mark", "Omni-Mark", "Mohawk Mark" };
    internal const int MohawkIndex = 4;
    /// <summary>
    /// Markers start with only index 0 active, which matches the default skin before any skin is
    /// applied.
    /// </summary>
    static GameObject[] Markers(GameObject model, int count) {
        var markers = new GameObject[count];
        for (var i = 0; i < markers.Length; i++) {
            markers[i] = new($"ROI_InvincibleSkin{i}");
            markers[i].transform.SetParent(model.transform, false);
            markers[i].SetActive(i == 0);
        }
        return markers;
    }
    internal static void Register(GameObject body, GameObject display, ContentPack content) {
        var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
        var displayModel = display.GetComponentInChildren<CharacterModel>(true).gameObject;
        // With the Mohawk, count is 5 and covers every name; without it, count is 4 and stops
        // before the Mohawk index.
        var count = InvincibleVisualController.HasMohawk ? Names.Length : MohawkIndex;
        var markers = Markers(model, count);
        Markers(displayModel, count);
        var skins = new SkinDef[count];
        // The Mohawk unlockable and its text are still registered with no skin, so its achievement
        // has a reward to grant.
        if (count == MohawkIndex) InvincibleSkinUnlocks.Register(content, null, MohawkIndex);
        var blue = new Color(0.08f, 0.35f, 0.85f);
        var gold = new Color(1f, 0.82f, 0.12f);
        var black = new Color(0.03f, 0.04f, 0.07f);
        var primary = new[] { blue, blue, black, new(0.73f, 0.16f, 0.12f), new(0.23f, 0.28f, 0.37f) };
        var secondary = new[] { gold, black, gold, new(0.87f, 0.92f, 0.94f), new(0.07f, 0.09f, 0.15f) };
        for (var i = 0; i < skins.Length; i++) {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = $"ROI_InvincibleSkin{i}";
            skin.nameToken = $"ROI_MARK_SKIN_{i}";
            LanguageAPI.Add(skin.nameToken, Names[i]);
            skin.rootObject = model;
            skin.baseSkins = Array.Empty<SkinDef>();
            // The unlockable is cleared before Register, which sets it again only for indices 1 to
            // 4.
            skin.unlockableDef = null;
            var icon = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var pixels = new Color[1024];
            // p % 32 is the column and p / 32 the row. Pixels with column > row get the primary
            // colour, and the diagonal and the rest get the secondary. For example, p = 1 gives
            // primary, and p = 33 gives secondary.
            for (var p = 0; p < pixels.Length; p++) pixels[p] = p % 32 > p / 32 ? primary[i] : secondary[i];
            icon.SetPixels(pixels);
            icon.Apply();
            skin.icon = Sprite.Create(icon, new(0, 0, 32, 32), new(0.5f, 0.5f));
            InvincibleSkinUnlocks.Register(content, skin, i);
            var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            parameters.gameObjectActivations = new SkinDefParams.GameObjectActivation[count];
            // Each skin turns on only its own marker and turns off every other, so exactly one
            // marker stays active.
            for (var m = 0; m < count; m++) parameters.gameObjectActivations[m] = new() { gameObject = markers[m], shouldActivate = i == m };
            parameters.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
            parameters.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            parameters.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            parameters.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
            skin.skinDefParams = parameters;
            skins[i] = skin;
        }
        // Reuses a skin controller already on the model, or adds one if there is none.
        var skinController = model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>();
        skinController.skins = skins;
        var displaySkins = displayModel.GetComponent<ModelSkinController>();
        // The display model only receives the skins if it already has a controller.
        if (displaySkins) displaySkins.skins = skins;
    }
    /// <summary>
    /// Checks from index 1 upward and returns the first active marker; if none is active or found,
    /// it returns 0, the default skin.
    /// </summary>
    internal static int Selected(UnityEngine.Transform model) {
        for (var i = 1; i < Names.Length; i++) {
            var marker = model.Find($"ROI_InvincibleSkin{i}");
            if (marker && marker.gameObject.activeSelf) return i;
        }
        return 0;
    }
}
