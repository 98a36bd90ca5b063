using System.Collections.Generic;
using BepInEx.Configuration;

namespace RiskOfInvincible.Flight;

/// <summary>
/// Per-character flight tuning, bound in the config section "<name> Flight". The six numbers are the
/// defaults, in order: maximum (boost) speed m/s, vertical (descent and takeoff) speed m/s, cruise speed
/// m/s, acceleration m/s², brake deceleration as a multiple of the acceleration, and the clearance in m
/// that flight keeps below an overhead surface. Speeds scale with the body's movement-speed stat.
/// </summary>
public sealed class FlightProfile
{
    /// <summary>
    /// Controllers are cloned with their prefab, which copies only serialized values, so they find
    /// their profile by name.
    /// </summary>
    static readonly Dictionary<string, FlightProfile> named = new();
    readonly ConfigEntry<float> maximum, vertical, cruise, acceleration, brake, clearance;

    public FlightProfile(ConfigFile config, string name, float maximumSpeed, float verticalSpeed, float cruiseSpeed,
        float acceleration, float brakeFactor, float ceilingClearance)
    {
        Name = name;
        string section = name + " Flight";
        ConfigEntry<float> Bind(string key, float value, string text) =>
            config.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<float>(0.1f, 1000f)));
        maximum = Bind("MaximumSpeed", maximumSpeed, "Boost (Sprint) speed, m/s.");
        vertical = Bind("VerticalSpeed", verticalSpeed, "Descent (Ctrl) and takeoff speed, m/s.");
        cruise = Bind("CruiseSpeed", cruiseSpeed, "Flight speed without boost, m/s.");
        this.acceleration = Bind("Acceleration", acceleration, "How fast flight velocity changes, m/s².");
        brake = Bind("BrakeFactor", brakeFactor, "Brake deceleration as a multiple of Acceleration.");
        clearance = Bind("CeilingClearance", ceilingClearance, "Distance kept below an overhead surface, m.");
        named[name] = this;
    }

    internal string Name { get; }
    internal float MaximumSpeed => maximum.Value;
    internal float VerticalSpeed => vertical.Value;
    public float Cruise => cruise.Value;
    internal float Acceleration => acceleration.Value;
    internal float BrakeDeceleration => brake.Value * acceleration.Value;
    internal float CeilingClearance => clearance.Value;

    internal static FlightProfile Find(string name) => name != null && named.TryGetValue(name, out var profile) ? profile : null;
}
