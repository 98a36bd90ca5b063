using UnityEngine;

namespace RiskOfInvincible.Flight;

/// How a running skill state shares the body with flight. Jump does not toggle flight while one runs
/// (except BlockWhileFlying on the ground). When states on several machines ask, the later member wins.
public enum FlightSkillMode
{
    /// Flight input is held while flying: no steering, toggle or descent; the body keeps its course at
    /// boost speed while the boost is latched (LaunchSprint) and otherwise slows to a hover.
    BlockWhileFlying,
    /// Flight stays as it is (on or off, even on the ground); the skill drives the velocity.
    Sustain,
    /// The skill sets the velocity every tick; flight writes none, but touching ground still ends it.
    OverrideMotion,
    /// The skill owns gravity and velocity for a dive: flight ends.
    ReferenceDive,
}

public interface IFlightSkillPolicy
{
    FlightSkillMode FlightMode { get; }
}

/// A state that asks flight to keep its ceiling (stop rising short of an overhead surface) while it
/// drives the motion itself.
public interface IFlightCeilingPolicy
{
    bool ProtectFlightCeiling { get; }
}

/// The body's visual: where flight effects attach.
public interface IFlightPresentation
{
    Vector3 FlightVaporAnchor { get; }
}
