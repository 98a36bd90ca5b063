/*
 * Draws a fading white vapor trail behind a flying body: Start builds the trail once, then
 * LateUpdate moves it to the presentation's anchor each frame and emits only while flying fast
 * without braking.
 */
using RiskOfInvincible.Core;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Flight;

/// <summary>A vapor trail behind a body in fast flight, at the visual's vapor anchor (else the body's core).</summary>
public sealed class FlightVaporEffect : MonoBehaviour
{
    /// <summary>Normalized speed from which the trail shows: the dash-lean band.</summary>
    const float FromSpeed = 0.55f;
    /// <summary>
    /// Shared by every instance and created on the first Start that needs it.
    /// </summary>
    static Material material;
    FlightController flight;
    CharacterBody body;
    TrailRenderer trail;

    void Start()
    {
        flight = GetComponent<FlightController>();
        body = GetComponent<CharacterBody>();
        // With no controller or in batch mode no trail exists, so LateUpdate returns early every
        // frame.
        if (!flight || Application.isBatchMode) return;
        if (!material) material = new Material(Shader.Find("Sprites/Default"));
        trail = new GameObject("ROI_FlightVapor").AddComponent<TrailRenderer>();
        trail.transform.SetParent(transform, false);
        trail.sharedMaterial = material;
        trail.time = 0.35f;
        trail.startWidth = 0.5f;
        trail.endWidth = 0f;
        trail.startColor = new Color(1f, 1f, 1f, 0.35f);
        trail.endColor = new Color(1f, 1f, 1f, 0f);
        trail.emitting = false;
    }

    void LateUpdate()
    {
        if (!trail) return;
        IFlightPresentation presentation = ComponentPolicies.Find<IFlightPresentation>(gameObject);
        // Falls back to the body's core, then this object's own position.
        trail.transform.position = presentation != null ? presentation.FlightVaporAnchor : body ? body.corePosition : transform.position;
        // At normalized speed 0.5 nothing is emitted; from 0.55 it is.
        trail.emitting = flight && flight.IsFlying && !flight.IsBraking && flight.NormalizedSpeed >= FromSpeed;
    }
}
