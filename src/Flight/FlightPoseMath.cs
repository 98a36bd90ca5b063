using UnityEngine;

namespace RiskOfInvincible.Flight;

/// <summary>Pose weights from the flight's normalized speed (0..1); the eases are frame-rate independent.</summary>
public static class FlightPoseMath
{
    const float MaxBank = 45f;

    public static float EaseSpeed(float current, float target, float dt) => Ease(current, target, dt, 6f);

    public static float EaseTurn(float current, float target, float dt) => Ease(current, target, dt, 8f);

    /// <summary>Grounded: the dash lean, in from 0.45 to 0.55. Airborne: the streamlined glide, in from 0.86 to 0.92.</summary>
    public static (float Grounded, float Airborne) Weights(float speed) => (Band(speed, .45f, .55f), Band(speed, .86f, .92f));

    /// <summary>The floating arms guide both the lean and the glide.</summary>
    public static float SprintArmGuide(float grounded, float airborne) => Mathf.Max(grounded, airborne);

    /// <summary>Pitch about x in degrees for the aim's height: looking up leans back (negative).</summary>
    public static float AimPitch(float aimY) => -Mathf.Asin(Mathf.Clamp(aimY, -1f, 1f)) * Mathf.Rad2Deg;

    /// <summary>Signed inside-turn weight: positive bends the right side. Full at a 45° bank and full speed.</summary>
    public static float TurnWeight(float bankAngle, float normalizedSpeed) =>
        Mathf.Clamp(bankAngle / MaxBank, -1f, 1f) * Mathf.Clamp01(normalizedSpeed);

    static float Band(float speed, float from, float to) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, speed));

    static float Ease(float current, float target, float dt, float rate) => Mathf.Lerp(current, target, 1f - Mathf.Exp(-rate * dt));
}

public static class FlightLookPose
{
    /// <summary>
    /// The pivot's local rotation with the flight look layered in: while flying, the pose turns about
    /// the world up so its heading points along the flat aim. The heading is square to the pose's right
    /// axis, so pitching (upright lean or streamlined glide) does not change it. The display model (no
    /// flight) keeps the offset.
    /// </summary>
    public static Quaternion Resolve(FlightController flight, Transform modelParent, Quaternion localOffset, bool display, bool enabled)
    {
        if (display || !enabled || !flight || !flight.IsFlying || !modelParent) return localOffset;
        Vector3 heading = Vector3.Cross(modelParent.rotation * localOffset * Vector3.right, Vector3.up);
        Vector3 aim = Vector3.ProjectOnPlane(flight.AimDirection, Vector3.up);
        if (heading.sqrMagnitude < 1e-4f || aim.sqrMagnitude < 1e-4f) return localOffset;
        float yaw = Vector3.SignedAngle(heading, aim, Vector3.up);
        return Quaternion.AngleAxis(yaw, Quaternion.Inverse(modelParent.rotation) * Vector3.up) * localOffset;
    }
}
