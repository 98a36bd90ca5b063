using R2API;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Combat;

/// <summary>
/// The shared hit spark and effect material. Both are built on first use, so they exist before any survivor's Load;
/// the spark's EffectDef goes into the framework's content (<see cref="CombatContent"/>).
/// </summary>
public static class CombatEffects
{
    static GameObject impact;
    static Material material;

    /// <summary>A transparent particle material: it has _MainTex and applies vertex colour.</summary>
    public static Material Material => material ? material : material = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended")) { name = "ROI_CombatEffect" };

    /// <summary>The hit spark: scaled by EffectData.scale, and shakes the camera by EffectData.genericFloat.</summary>
    public static GameObject Impact => impact ? impact : impact = BuildImpact();

    /// <summary>Ignores a missing prefab; transmit sends the effect to every peer, otherwise only this peer shows it.</summary>
    public static void Spawn(GameObject effectPrefab, EffectData data, bool transmit)
    {
        if (effectPrefab) EffectManager.SpawnEffect(effectPrefab, data, transmit);
    }

    static GameObject BuildImpact()
    {
        GameObject template = new("ROI_CombatImpactTemplate");
        template.AddComponent<EffectComponent>().applyScale = true;
        template.AddComponent<VFXAttributes>();
        template.AddComponent<DestroyOnTimer>().duration = 0.35f;
        ParticleSystem particles = template.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.loop = false;
        main.duration = 0.1f;
        main.startLifetime = 0.12f;
        main.startSpeed = 9f;
        main.maxParticles = 24;
        template.GetComponent<ParticleSystemRenderer>().sharedMaterial = Material;
        template.AddComponent<ImpactSpark>();
        GameObject prefab = template.InstantiateClone("ROI_CombatImpact", false);
        Object.Destroy(template);
        return prefab;
    }

    sealed class ImpactSpark : MonoBehaviour
    {
        void Start()
        {
            EffectData data = GetComponent<EffectComponent>().effectData;
            if (data == null) return;
            GetComponent<ParticleSystem>().Emit(Mathf.RoundToInt(8f + 8f * data.scale));
            if (data.genericFloat > 0f)
                ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = data.genericFloat * 20f, frequency = 30f }, 0.12f, 12f * data.scale, true);
        }
    }
}
