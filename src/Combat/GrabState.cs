using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Combat;

/// <summary>Grab phase, published as the GrabState.PhaseBuff count (0: no grab).</summary>
public enum GrabPhase { None, LockingChest, Diving, Striking }

/// <summary>Visual phase of CrushingGrasp; the values line up with GrabPhase.</summary>
public enum GraspPresentation { None, HeldImpact, Diving, ThrowRelease }

/// <summary>Present and enabled on a body while a grab holds it.</summary>
public interface IGrabOccupancy { }

/// <summary>Where the carrier's visual holds a victim.</summary>
public interface ICarryPresentation
{
    Quaternion CarryFrameRotation { get; }
    Vector3 CarryPosition(CharacterBody victim);
}

public static class GrabState
{
    static BuffDef phaseBuff;

    /// <summary>Hidden buff whose count on the grabbing body is (int)GrabPhase. Made on first use, so it
    /// exists before any survivor loads; it takes part in the game only once added to a content pack.</summary>
    public static BuffDef PhaseBuff => phaseBuff ? phaseBuff : phaseBuff = Create();

    static BuffDef Create()
    {
        var buff = ScriptableObject.CreateInstance<BuffDef>();
        buff.name = "ROI_GrabPhase";
        buff.canStack = true;
        buff.isHidden = true;
        return buff;
    }

    internal static void Publish(CharacterBody body, GrabPhase phase)
    {
        if (body && NetworkServer.active) body.SetBuffCount(PhaseBuff.buffIndex, (int)phase);
    }
}
