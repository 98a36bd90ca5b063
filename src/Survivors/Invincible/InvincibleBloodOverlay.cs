/*
 * Draws a blood overlay on the character model whose opacity follows lost health. Each skin index
 * maps to a PNG atlas, which is loaded lazily into one shared template material per index. Each
 * component wraps its template in a TemporaryOverlayInstance and sets the tint alpha every
 * LateUpdate. It rebuilds when the visual controller's blood model or skin changes. Initialize
 * must supply the directory and shader before any template can load, and Shutdown clears all live
 * overlays and destroys the templates and their textures.
 */
namespace RiskOfInvincible.Survivors.Invincible;

using System;
using System.Collections.Generic;
using System.IO;
using RiskOfInvincible.Core;
using RiskOfInvincible.Visuals.GtgVfx;
using RoR2;
using UnityEngine;

/// <summary>
/// LateUpdate runs after components with lower execution order, including default-order ones.
/// </summary>
[DefaultExecutionOrder(1100)]
internal sealed class InvincibleBloodOverlay : MonoBehaviour
{
    /// <summary>
    /// The position in this array is the skin index, and each file is named stem plus "_blood.png".
    /// </summary>
    private static readonly string[] stems = { "invincible", "invincible_blue", "capevincible", "omnimark", "mohawkmark" };
    /// <summary>
    /// A stored null records a failed load, so that index is not retried.
    /// </summary>
    private static readonly Dictionary<int, Material> templates = new Dictionary<int, Material>();
    /// <summary>
    /// This set exists so Shutdown can clear the overlays of every live component.
    /// </summary>
    private static readonly HashSet<InvincibleBloodOverlay> instances = new HashSet<InvincibleBloodOverlay>();
    private static string directory;
    private static Shader shader;
    private int skin = -1;
    private CharacterBody body;
    private InvincibleVisualController visual;
    private CharacterModel model;
    private TemporaryOverlayInstance overlay;
    private float amount;
    private bool initialized;

    internal static void Initialize(string modelDirectory, Shader overlayShader)
    {
        directory = modelDirectory;
        shader = overlayShader;
    }

    internal static void Shutdown()
    {
        foreach (InvincibleBloodOverlay instance in instances) if (instance) instance.Clear();
        instances.Clear();
        foreach (Material material in templates.Values)
            if (material)
            {
                Texture texture = material.GetTexture("_MainTex");
                if (texture) UnityEngine.Object.Destroy(texture);
                UnityEngine.Object.Destroy(material);
            }
        templates.Clear();
        shader = null;
        directory = null;
    }

    private static Material Template(int index)
    {
        if (index < 0 || index >= stems.Length || !shader || string.IsNullOrEmpty(directory)) return null;
        if (templates.TryGetValue(index, out Material cached)) return cached;
        // The null placeholder goes in before loading, so a missing or invalid file is tried once
        // and later calls return the cached null.
        templates[index] = null;
        string source = Path.Combine(directory, stems[index] + "_blood.png");
        if (!AssetFiles.Exists(source))
        {
            Debug.LogWarning("Optional Mark blood overlay unavailable: " + source);
            return null;
        }
        Texture2D texture = null;
        try
        {
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = stems[index] + "_GTGBlood",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
            };
            if (!ImageConversion.LoadImage(texture, AssetFiles.ReadAllBytes(source), true))
                throw new InvalidDataException("Invalid blood overlay PNG.");
            // The atlas must be exactly 2048x1024, and the 0.5 horizontal texture scale below
            // samples half its width.
            if (texture.width != 2048 || texture.height != 1024) throw new InvalidDataException("Blood overlay needs the updated left/right atlas.");
            Material material = GtgVfxRuntime.MaskMaterial(shader, texture, Color.white, false, "ROI_" + stems[index] + "_BloodOverlay");
            material.SetTextureScale("_MainTex", new Vector2(0.5f, 1f));
            material.SetInt("_Cull", 2);
            templates[index] = material;
            return material;
        }
        catch (Exception exception)
        {
            // If loading fails, the partially loaded texture is destroyed.
            if (texture) UnityEngine.Object.Destroy(texture);
            Debug.LogWarning("Mark blood overlay unavailable: " + exception.Message);
            return null;
        }
    }

    private void OnEnable() { instances.Add(this); }
    private void Start()
    {
        body = GetComponent<CharacterBody>();
        visual = GetComponent<InvincibleVisualController>();
    }

    private void LateUpdate()
    {
        if (!body || !body.healthComponent || !visual || !visual.BloodModel)
        {
            Clear();
            return;
        }
        // BloodiedMath maps the combined health fraction to the desired opacity.
        float target = BloodiedMath.Target(body.healthComponent.combinedHealthFraction);
        // On the first frame, amount snaps to the target so a character that spawns hurt shows
        // blood at once instead of fading in.
        if (!initialized) { amount = target; initialized = true; }
        else amount = BloodiedMath.Step(amount, target, Time.deltaTime);
        // A new model or skin destroys the old overlay so it is rebuilt from the matching template
        // on the new model.
        if (model != visual.BloodModel || skin != visual.BloodSkinIndex)
        {
            Clear();
            model = visual.BloodModel;
            skin = visual.BloodSkinIndex;
        }
        // When fully faded and no blood is wanted, the overlay is only detached, and the instance
        // is kept for reuse.
        if (amount < 0.001f && target == 0f)
        {
            if (overlay?.assignedCharacterModel) overlay.RemoveFromCharacterModel();
            return;
        }
        if (overlay == null)
        {
            Material template = Template(skin);
            // Without a template, this returns every frame, and the cached null keeps the lookup
            // cheap.
            if (!template) return;
            overlay = new TemporaryOverlayInstance(base.gameObject)
            {
                originalMaterial = template,
                animateShaderAlpha = false,
            };
            overlay.SetupMaterial();
        }
        // The alpha channel carries amount, and with animateShaderAlpha off it is the only thing
        // driving opacity.
        overlay.materialInstance.SetColor("_TintColor", new Color(1f, 1f, 1f, amount));
        // This reattaches after creation or after a detach when faded out.
        if (overlay.assignedCharacterModel != model) overlay.AddToCharacterModel(model);
    }

    internal Material CorpseMaterial()
    {
        // The clone is independent of the template and has full opacity, and the caller owns and
        // must destroy it.
        Material template = visual ? Template(visual.BloodSkinIndex) : null;
        if (!template) return null;
        // Clone the template rather than constructing a second material definition.
        Material clone = new Material(template) { name = "ROI_MarkCorpseBlood" };
        clone.SetColor("_TintColor", Color.white);
        return clone;
    }

    private void Clear()
    {
        overlay?.Destroy();
        overlay = null;
        model = null;
        skin = -1;
    }

    private void OnDisable()
    {
        instances.Remove(this);
        Clear();
        // Resetting these makes a re-enabled component snap to the current health again.
        amount = 0f;
        initialized = false;
    }

    private void OnDestroy()
    {
        instances.Remove(this);
        Clear();
    }
}
