/*
 * Holds three small pieces of Invincible behaviour. SlideIdleHandoff is a timer that eases a
 * weight from 0 to 1 over 0.28 s after Step is told to begin. UnbreakableShield is a component
 * that shows a steady bubble and a one-shot pulse around the body while it has the Unbreakable
 * buff, using textures loaded from a local folder. UtilityChargeRules decides when hover is
 * locked. Load must run before a shield's Start so its materials exist; without a texture file,
 * the matching effect is never created.
 */
using System;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Survivors.Invincible
{
    internal sealed class SlideIdleHandoff
    {
        internal const float Duration = 0.28f;
        /// <summary>
        /// Negative means idle; otherwise, seconds since the last begin.
        /// </summary>
        private float age = -1f;
        internal bool Active => age >= 0f;
        internal float Weight
        {
            get
            {
                // Smoothstep of progress: at 0.14 s, t is 0.5 and the weight 0.5. When idle the
                // weight is 1, matching the end of the blend, so it does not jump.
                var t = Active ? Math.Min(1f, age / Duration) : 1f;
                return t * t * (3f - 2f * t);
            }
        }
        /// <summary>
        /// Call once per update. A disallowed call resets the timer, and begin restarts it at 0
        /// without advancing on that call. Otherwise an active timer advances by a non-negative dt
        /// and goes idle once it reaches 0.28 s.
        /// </summary>
        internal void Step(bool begin, bool allowed, float dt)
        {
            if (!allowed)
            {
                Reset();
                return;
            }
            if (begin)
            {
                age = 0f;
                return;
            }
            if (!Active) return;
            age += Math.Max(0f, dt);
            if (age >= Duration) Reset();
        }
        internal void Reset() => age = -1f;
    }

    /// <summary>
    /// Runs after components with a lower execution order in each update phase.
    /// </summary>
    [DefaultExecutionOrder(210)]
    internal sealed class UnbreakableShield : MonoBehaviour
    {
        private static Material loopMaterial;
        private static Material pulseMaterial;
        private CharacterBody body;
        private InvincibleVisualController visual;
        private ParticleSystem bubble, pulse;
        /// <summary>
        /// Immunity seen in the previous LateUpdate, used to detect when it starts and ends.
        /// </summary>
        private bool wasImmune;
        /// <summary>
        /// A missing or unreadable image leaves its material null.
        /// </summary>
        internal static void Load()
        {
            var directory = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "RiskOfInvincible", "PrivateAssets", "GTGShield");
            loopMaterial = LoadMaterial(System.IO.Path.Combine(directory, "shield_loop.png"));
            pulseMaterial = LoadMaterial(System.IO.Path.Combine(directory, "shield_pulse.png"));
        }
        private static Material LoadMaterial(string path)
        {
            if (!Core.AssetFiles.Exists(path)) return null;
            // LoadImage replaces the 2x2 placeholder with the image's own size; clamped wrapping
            // keeps the edges from repeating.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            if (!ImageConversion.LoadImage(texture, Core.AssetFiles.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            // Copies the shared combat effect material and swaps in the loaded texture.
            var material = new Material(Combat.CombatEffects.Material)
            { name = "ROI_GTG_" + System.IO.Path.GetFileNameWithoutExtension(path) };
            material.SetTexture("_MainTex", texture);
            return material;
        }
        private void Start()
        {
            body = GetComponent<CharacterBody>();
            visual = GetComponent<InvincibleVisualController>();
            // Each effect exists only if its material loaded.
            if (loopMaterial) bubble = Create("ROI_GTG_ImmunityBubble", loopMaterial, 3.15f, new Color(1f, 0.8897644f, 0.3254717f, 0.7529412f));
            if (pulseMaterial) pulse = Create("ROI_GTG_ImmunityPulse", pulseMaterial, 5.6f, new Color(1f, 0.8745098f, 0.345098f, 0.7f));
        }
        /// <summary>
        /// Builds a child particle system with emission and shape turned off. Particles appear only
        /// through explicit Emit calls in LateUpdate, with at most 2 alive, each living 0.3 s.
        /// </summary>
        private ParticleSystem Create(string name, Material material, float size, Color color)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(transform, false);
            var shield = gameObject.AddComponent<ParticleSystem>();
            shield.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = shield.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = 0.3f;
            main.startSpeed = 0f;
            main.startSize = size;
            main.startColor = color;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 2;
            var emission = shield.emission;
            emission.enabled = false;
            var shape = shield.shape;
            shape.enabled = false;
            // Only the pulse fades, from full alpha to 0 over its lifetime.
            if (name == "ROI_GTG_ImmunityPulse")
            {
                var colorFade = shield.colorOverLifetime;
                colorFade.enabled = true;
                var gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                colorFade.color = gradient;
            }
            var renderer = shield.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return shield;
        }
        private void LateUpdate()
        {
            var immune = body && body.healthComponent && body.healthComponent.alive &&
                         body.HasBuff(HumanAdrenaline.Unbreakable);
            // Centres on the visual controller's anchor when present, else on the body core, else
            // on this transform.
            var center = visual ? visual.FlightVaporAnchor :
                body ? body.corePosition : transform.position;
            if (bubble) bubble.transform.position = center;
            if (pulse) pulse.transform.position = center;
            if (immune)
            {
                if (bubble)
                {
                    // Clearing and emitting one particle every frame keeps exactly one fresh
                    // bubble on screen while immune.
                    bubble.Clear();
                    bubble.Emit(1);
                    if (!bubble.isPlaying) bubble.Play();
                }
                // The pulse fires once, on the frame immunity begins.
                if (!wasImmune && pulse)
                {
                    pulse.Clear();
                    pulse.Play();
                    pulse.Emit(1);
                }
            }
            else if (wasImmune)
            {
                // On the frame immunity ends, both effects stop and clear.
                if (bubble) bubble.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (pulse) pulse.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            wasImmune = immune;
        }
    }
    internal static class UtilityChargeRules
    {
        /// <summary>
        /// A lock already in place stays. Otherwise hover locks when flying with full charge (1 or
        /// more) outside the flight pose, so a charge of 0.99, or being in the flight pose, leaves
        /// it unlocked.
        /// </summary>
        internal static bool HoverLocked(
            bool locked, float charge, bool flying, bool flightPose) =>
            locked || (flying && charge >= 1f && !flightPose);
    }

}
