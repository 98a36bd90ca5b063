using UnityEngine;

namespace RiskOfInvincible.Flight;

/// <summary>
/// How a running skill state shares the body with flight. Jump does not toggle flight while one runs
/// (except BlockWhileFlying on the ground). When states on several machines ask, the later member wins.
/// </summary>
public enum FlightSkillMode
{
    /// <summary>
    /// Flight input is held while flying: no steering, toggle or descent; the body keeps its course at
    /// boost speed while the boost is latched (LaunchSprint) and otherwise slows to a hover.
    /// </summary>
    BlockWhileFlying,
    /// <summary>Flight stays as it is (on or off, even on the ground); the skill drives the velocity.</summary>
    Sustain,
    /// <summary>The skill sets the velocity every tick; flight writes none, but touching ground still ends it.</summary>
    OverrideMotion,
    /// <summary>The skill owns gravity and velocity for a dive: flight ends.</summary>
    ReferenceDive,
}

public interface IFlightSkillPolicy
{
    FlightSkillMode FlightMode { get; }
}

/// <summary>
/// A state that asks flight to keep its ceiling (stop rising short of an overhead surface) while it
/// drives the motion itself.
/// </summary>
public interface IFlightCeilingPolicy
{
    bool ProtectFlightCeiling { get; }
}

/// <summary>The body's visual: where flight effects attach.</summary>
public interface IFlightPresentation
{
    Vector3 FlightVaporAnchor { get; }
}
