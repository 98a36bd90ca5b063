/*
 * Attach gives a body prefab a second state machine for flight and a FlightController that names
 * its profile. The machine starts and rests in Idle and is appended to the prefab's
 * NetworkStateMachine array by reflection, so its state changes replicate. FlightState is the
 * machine's flying state: entering adds one anti-gravity granter to the motor and exiting removes
 * it.
 */
using System.Reflection;
using EntityStates;
using RoR2;
using UnityEngine;

namespace RiskOfInvincible.Flight;

public static class FlightSystem
{
    static readonly FieldInfo NetworkedMachines = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Adds the networked "ROI_Flight" machine (Idle, or FlightState while flying) and the controller.</summary>
    public static void Attach(GameObject bodyPrefab, FlightProfile profile)
    {
        EntityStateMachine machine = bodyPrefab.AddComponent<EntityStateMachine>();
        machine.customName = FlightController.MachineName;
        machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
        NetworkStateMachine network = bodyPrefab.GetComponent<NetworkStateMachine>();
        // If the body has no NetworkStateMachine or the private field is not found, the machine is
        // still added but not networked.
        if (network && NetworkedMachines?.GetValue(network) is EntityStateMachine[] machines)
        {
            // Resize fills a new array, so the field only sees the new machine once SetValue
            // stores that array back.
            System.Array.Resize(ref machines, machines.Length + 1);
            machines[machines.Length - 1] = machine;
            NetworkedMachines.SetValue(network, machines);
        }
        // Only the name is kept on the component; FlightProfile.Find maps it back to the profile.
        bodyPrefab.AddComponent<FlightController>().profile = profile.Name;
    }
}

/// <summary>Flight is on: the body ignores gravity.</summary>
public sealed class FlightState : EntityState
{
    public override void OnEnter()
    {
        base.OnEnter();
        Gravity(1);
    }

    public override void OnExit()
    {
        Gravity(-1);
        base.OnExit();
    }

    void Gravity(int change)
    {
        if (!characterMotor) return;
        CharacterGravityParameters gravity = characterMotor.gravityParameters;
        // A count rather than a flag, so other anti-gravity sources stack with flight; OnExit's
        // matching -1 keeps it balanced.
        gravity.channeledAntiGravityGranterCount += change;
        characterMotor.gravityParameters = gravity;
    }
}
