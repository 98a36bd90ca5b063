/*
 * An entity state on its own dedicated state machine that carries a horizontal heading and, on the
 * authority, returns to Idle after 1.7 s. Register must run on the body prefab during content
 * setup. It adds the machine, appends it to the NetworkStateMachine's private stateMachines array
 * so the state replicates, registers the state type, and caps the position transmit interval at
 * 0.04 s.
 */
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible
{
    public sealed class InvincibleLandingSlide : EntityState
    {
        internal const string MachineName = "ROI_InvincibleLanding";
        internal Vector3 Heading;

        internal float PresentationAge { get { return age; } }

        internal static void Register(GameObject body, ContentPack content)
        {
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = MachineName;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var network = body.GetComponent<NetworkStateMachine>();
            // The array field is private, so it is read and replaced through reflection. Appending
            // leaves the positions of existing machines unchanged.
            var field = AccessTools.Field(typeof(NetworkStateMachine), "stateMachines");
            var machines = (EntityStateMachine[])field.GetValue(network);
            Array.Resize(ref machines, machines.Length + 1);
            machines[machines.Length - 1] = machine;
            field.SetValue(network, machines);
            content.entityStateTypes.Add(new[] { typeof(InvincibleLandingSlide) });
            var replication = body.GetComponent<CharacterNetworkTransform>();
            if (replication)
                replication.positionTransmitInterval = Mathf.Min(replication.positionTransmitInterval, 0.04f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state. Other peers follow through state replication.
            if (isAuthority && fixedAge >= 1.7f)
                outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(Heading);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // The received heading is flattened onto the horizontal plane and normalized. A
            // vertical or zero vector becomes zero.
            Heading = Vector3.ProjectOnPlane(reader.ReadVector3(), Vector3.up).normalized;
        }
    }
}
