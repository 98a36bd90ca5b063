/*
 * Registers an impact effect prefab and draws a looping red particle mist around a body while its
 * HumanAdrenaline reports Rush and the body is alive. Register builds a template, clones it into a
 * prefab, destroys the template and adds the EffectDef to the content pack. Per body, Start
 * creates and configures the aura child, and Update keeps it at the core position and starts or
 * stops it on state changes.
 */
using R2API;
using RiskOfInvincible.Combat;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace RiskOfInvincible.Survivors.Invincible
{
    /// <summary>
    /// A soft red mist around the body while Invincible is in the Rush state.
    /// </summary>
    internal sealed class AdrenalineVisuals : MonoBehaviour
    {
        private ParticleSystem aura;
        private CharacterBody body;
        private HumanAdrenaline passive;
        // Registered effect prefab for the impact cue; HeadbuttImpactFeedback supplies its visuals.
        internal static GameObject HeadbuttImpact;

        internal static void Register(ContentPack content, Shader shader)
        {
            GameObject template = new GameObject("ROI_HeadbuttImpactTemplate");
            template.AddComponent<EffectComponent>();
            template.AddComponent<VFXAttributes>().DoNotPool = true;
            // Instances remove themselves after 0.4 s, and DoNotPool keeps the effect system from
            // recycling them.
            template.AddComponent<DestroyOnTimer>().duration = .4f;
            template.AddComponent<HeadbuttImpactFeedback>();
            HeadbuttImpact = PrefabAPI.InstantiateClone(template, "ROI_HeadbuttImpact", false);
            // Only the registered clone is kept, so the scene template can be destroyed.
            UnityEngine.Object.Destroy(template);
            EffectDef definition = new EffectDef(HeadbuttImpact);
            content.effectDefs.Add(new[] { definition });
        }

        internal static Material ImpactMaterial => material;

        private static Material material => CombatEffects.Material;

        private static void Configure(ParticleSystem particles, bool burst)
        {
            // The system is stopped and cleared first because Unity does not support changing
            // duration while a system is playing.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = !burst;
            // A burst is one non-looping 0.2 s pass emitting 12 particles at time 0. The aura
            // loops at 14 per second with a 0.3 s lifetime, so about four particles are alive at
            // once.
            main.duration = burst ? .2f : 1f;
            main.startLifetime = burst ? .16f : .3f;
            main.startSpeed = burst ? 3f : .25f;
            main.startSize = burst ? .12f : .07f;
            main.startColor = new Color(1f, .05f, .02f, burst ? .65f : .25f);
            main.maxParticles = 32;
            // World simulation leaves particles behind as the body moves, giving a trailing mist.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = burst ? 0f : 14f;
            if (burst) emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 12) });
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = burst ? .05f : .45f;
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        }

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            passive = GetComponent<HumanAdrenaline>();
            GameObject auraObject = new GameObject("ROI_AdrenalineAura"); auraObject.transform.SetParent(transform, false);
            aura = auraObject.AddComponent<ParticleSystem>(); Configure(aura, false);
        }

        private void Update()
        {
            if (!aura || !body) return;
            // The child is otherwise at the body root, so it is moved to the core position every
            // frame.
            aura.transform.position = body.corePosition;
            bool rush = passive.IsRush && body.healthComponent && body.healthComponent.alive;
            // Play and Stop are called only on transitions; Stop lets particles already emitted
            // fade out.
            if (rush && !aura.isPlaying) aura.Play();
            else if (!rush && aura.isPlaying) aura.Stop();
        }
    }
}
