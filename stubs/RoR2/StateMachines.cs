// Stand-in for the game's EntityStateMachine and NetworkStateMachine: state transitions and their replication.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        public EntityState nextState { get; private set; }
        /// Counts state changes so replication can tell a new state from a repeat.
        internal uint stateChanges;
        public bool hasAuthority => Util.HasEffectiveAuthority(gameObject);

        private void Awake() { if (state == null) state = new Uninitialized { outer = this }; }

        private void Start()
        {
            if (nextState != null) { SetState(nextState); return; }
            if (state is Uninitialized && initialStateType.stateType != null) SetState(Instantiate(initialStateType));
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update() => state?.Update();

        private void OnDestroy() { state?.OnExit(); state = null; }

        public static EntityState Instantiate(SerializableEntityStateType type) =>
            type.stateType == null ? null : (EntityState)Activator.CreateInstance(type.stateType);

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            stateChanges++;
            state.OnEnter();
            var networker = GetComponent<NetworkStateMachine>();
            if (networker && hasAuthority) networker.SetDirtyBit(1u);
        }

        public void SetNextState(EntityState newNextState) { newNextState.outer = this; nextState = newNextState; }

        public void SetNextStateToMain() => SetNextState(Instantiate(mainStateType));

        public bool CanInterruptState(InterruptPriority priority) =>
            (nextState ?? state).GetMinimumInterruptPriority() <= priority;

        public bool SetInterruptState(EntityState newNextState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }
    }

    /// Replicates the states of its machines: the authority writes each machine's change count, state type
    /// and the state's OnSerialize; a remote copy reads them and enters a new state after its OnDeserialize.
    public class NetworkStateMachine : NetworkBehaviour
    {
        [SerializeField] private EntityStateMachine[] stateMachines = new EntityStateMachine[0];
        private static readonly List<Type> stateTypes = new List<Type>();
        private readonly Dictionary<EntityStateMachine, uint> applied = new Dictionary<EntityStateMachine, uint>();

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            foreach (var machine in stateMachines)
            {
                var state = machine ? machine.state : null;
                writer.Write(machine ? machine.stateChanges : 0u);
                writer.Write(state == null ? -1 : TypeIndex(state.GetType()));
                state?.OnSerialize(writer);
            }
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            foreach (var machine in stateMachines)
            {
                uint changes = reader.ReadUInt32();
                int index = reader.ReadInt32();
                if (index < 0) continue;
                var state = (EntityState)Activator.CreateInstance(stateTypes[index]);
                state.outer = machine;
                state.OnDeserialize(reader);
                if (!machine || machine.hasAuthority || applied.TryGetValue(machine, out var seen) && seen == changes) continue;
                applied[machine] = changes;
                machine.SetState(state);
            }
        }

        /// <summary>
        /// Indices follow the order of first use in each process, unlike RoR2, which writes each
        /// state's fixed EntityStateCatalog index.
        /// </summary>
        private static int TypeIndex(Type type)
        {
            int index = stateTypes.IndexOf(type);
            if (index < 0) { stateTypes.Add(type); index = stateTypes.Count - 1; }
            return index;
        }
    }
}
