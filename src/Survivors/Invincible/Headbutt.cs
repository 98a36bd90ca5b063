/*
 * Checks and relays melee contact claims for the Invincible survivor between the owning client and
 * the server. InvincibleMeleeContactRules holds pure distance, angle and timing tests on
 * System.Numerics vectors, and Numeric converts Unity vectors into that form.
 * InvincibleMeleeContactNetwork sends a Contact message from the client. On the server, Receive
 * checks that the sending connection owns the attacker, then hands the claim to whichever running
 * entity state matches: a ViltrumiteHeadbutt for single contacts (First -1, Count 1) or a
 * HyperspeedBarrage for punch batches (First >= 0). The receive handler is tied to server start
 * and stop through Initialize and Shutdown, and InvincibleMeleePresentation collects target
 * candidates for highlighting.
 */
using RiskOfInvincible.Combat;
using RoR2;
using RoR2.Networking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible
{
    internal static class InvincibleMeleeContactRules
    {
        /// <summary>
        /// Largest number of barrage punches one message may confirm. Count travels as a byte, so
        /// values up to 255 can arrive, and BarrageBatch rejects anything above this.
        /// </summary>
        internal const int MaxBatch = 32;

        /// <summary>
        /// With a unit aim, the dot product must be at least 0.58 of the offset's length, which
        /// allows about 54.5 degrees off aim. A zero offset passes, because 0 &gt;= 0.
        /// </summary>
        internal static bool AssaultFacing(System.Numerics.Vector3 offset, System.Numerics.Vector3 aim)
        {
            return System.Numerics.Vector3.Dot(offset, aim) >= offset.Length() * 0.58f;
        }

        /// <summary>
        /// Accepts a batch of punches first .. first+count-1 only if first lies beyond the last
        /// processed index, so confirmed punches cannot be replayed. The int.MaxValue check keeps
        /// first+count-1 from overflowing. The batch must also fit a window around the current
        /// animation time, measured through BarrageTiming.PunchTime. Example: with rate 0.1 and
        /// animationTime 1.0, the first punch must fall at or after 0.965 and the last at or before
        /// 1.02.
        /// </summary>
        internal static bool BarrageBatch(int first, int count, int processed, float animationTime,
            float rate)
        {
            if (first < 0 || first <= processed || count < 1 || count > MaxBatch || first >
                int.MaxValue - count || !float.IsFinite(rate) || rate <= 0f || !float.IsFinite(animationTime))
            {
                return false;
            }
            return BarrageTiming.PunchTime(first) >= animationTime - rate * 0.35f &&
                BarrageTiming.PunchTime(first + count - 1) <= animationTime + rate * 0.2f;
        }

        /// <summary>
        /// Compares squared distances, so no square root is needed.
        /// </summary>
        internal static bool NearbyOrigin(System.Numerics.Vector3 origin, System.Numerics.Vector3 server, float maxDistance)
        {
            return System.Numerics.Vector3.DistanceSquared(origin, server) <= maxDistance * maxDistance;
        }

        /// <summary>
        /// Each call raises factor by 0.4*dt/snapshotInterval, capped at normal. Negative dt adds
        /// nothing, and the interval is floored at 0.001 to avoid division by zero. Example: factor
        /// 0.2, interval 0.04 and dt 0.02 give 0.2 + 0.2 = 0.4, so climbing from 0 to 1 takes 0.1
        /// s, or 2.5 snapshot intervals.
        /// </summary>
        internal static float RestoreInterpolation(float factor, float normal,
            float snapshotInterval, float dt)
        {
            return MathF.Min(normal, factor + MathF.Max(0f, dt) * 0.4f /
                MathF.Max(0.001f, snapshotInterval));
        }

        /// <summary>
        /// A step passes only if it is longer than 0.04, no longer than 1 + 0.14*speed (8 at speed
        /// 50), and, with a unit aim, within about 44 degrees of aim (cos 0.72).
        /// </summary>
        internal static bool ReplicatedStep(System.Numerics.Vector3 start, System.Numerics.Vector3 end,
            System.Numerics.Vector3 aim, float speed)
        {
            var offset = end - start;
            var length = offset.Length();
            return length > 0.04f && length <= 1f + speed * 0.14f &&
                System.Numerics.Vector3.Dot(offset, aim) >= length * 0.72f;
        }

        /// <summary>
        /// Non-finite or out-of-range age (0 to 0.56 s) and non-finite speed fail at once. Both
        /// ends must lie within a speed-scaled tolerance of the server position, and the end must
        /// lie within a growing travel radius of the launch point. It may sit at most 3 units
        /// behind launch along aim. The segment may be at most 1 + 0.06*speed long and must point
        /// roughly along aim, with short segments judged more loosely because of the -0.2 slack.
        /// </summary>
        internal static bool HeadbuttPath(System.Numerics.Vector3 start, System.Numerics.Vector3 end,
            System.Numerics.Vector3 server, System.Numerics.Vector3 launch, System.Numerics.Vector3 aim,
            float age, float speed)
        {
            if (!float.IsFinite(age) || age < 0f || age > 0.56f ||
                !float.IsFinite(speed))
            {
                return false;
            }
            // Tolerance is 24% of speed, kept between 7 and 20. Example: speed 50 gives 12.
            var originTolerance = Math.Clamp(speed * 0.24f, 7f, 20f);
            // Travel radius grows with age until age reaches 0.22. Example: at speed 50, age 0.1
            // gives 3 + 50*0.34 = 20, and any age from 0.22 on gives 3 + 50*0.46 = 26.
            var travel = 3f + speed * Math.Min(age + 0.24f, 0.46f);
            var offset = end - start;
            var fromLaunch = end - launch;
            return NearbyOrigin(start, server, originTolerance) && NearbyOrigin(end, server, originTolerance) &&
                fromLaunch.LengthSquared() <= travel * travel &&
                offset.LengthSquared() <= MathF.Pow(1f + speed * 0.06f, 2f) &&
                System.Numerics.Vector3.Dot(fromLaunch, aim) >= -3f &&
                System.Numerics.Vector3.Dot(offset, aim) >= offset.Length() * 0.25f - 0.2f;
        }
    }

    internal static class InvincibleMeleeContactNetwork
    {
        /// <summary>
        /// Custom UNet message ID. Register throws rather than overwrite a handler that already
        /// uses it.
        /// </summary>
        private const short MessageId = 27956;
        /// <summary>
        /// True only while this class's Receive is installed, so Register and Unregister can be
        /// called repeatedly.
        /// </summary>
        private static bool registered;

        internal static System.Numerics.Vector3 Numeric(this Vector3 value)
        {
            return new System.Numerics.Vector3(value.x, value.y, value.z);
        }

        /// <summary>
        /// 12% of the victim's speed, kept between 0.85 and 2.1. Example: speed 10 gives 1.2, and
        /// speed 30 gives 3.6, which is clamped to 2.1.
        /// </summary>
        internal static float ContactTolerance(CharacterBody victim)
        {
            return Mathf.Clamp(CombatPhysics.Velocity(victim).magnitude * 0.12f, 0.85f, 2.1f);
        }

        /// <summary>
        /// Rebuilds the core position from the newest replicated snapshot by adding the body's
        /// current core-to-transform offset. A serverTime of zero is treated as no snapshot yet,
        /// and the method then falls back to the local corePosition.
        /// </summary>
        internal static Vector3 LatestCore(CharacterBody owner, CharacterNetworkTransform replication)
        {
            if (!replication)
                return owner.corePosition;
            var latest = replication.newestNetSnapshot;
            return latest.serverTime > 0f
                ? latest.position + (owner.corePosition - owner.transform.position)
                : owner.corePosition;
        }

        internal static void Initialize()
        {
            NetworkManagerSystem.onStartServerGlobal += Register;
            NetworkManagerSystem.onStopServerGlobal += Unregister;
            // The start event will not fire again for a server that is already running, so
            // registration happens here directly.
            if (NetworkServer.active)
                Register();
        }

        internal static void Shutdown()
        {
            NetworkManagerSystem.onStartServerGlobal -= Register;
            NetworkManagerSystem.onStopServerGlobal -= Unregister;
            Unregister();
        }

        private static void Register()
        {
            if (registered)
                return;
            if (NetworkServer.handlers.ContainsKey(MessageId))
                throw new InvalidOperationException("Invincible melee contact message ID is already registered.");
            NetworkServer.RegisterHandler(MessageId, Receive);
            registered = true;
        }

        private static void Unregister()
        {
            // The handler is removed only if it is still Receive, which leaves any other handler
            // under this ID in place. The flag is cleared either way.
            if (registered && NetworkServer.handlers.TryGetValue(MessageId, out NetworkMessageDelegate handler) &&
                handler == Receive)
            {
                NetworkServer.UnregisterHandler(MessageId);
            }
            registered = false;
        }

        /// <summary>
        /// Runs on the client. It sends nothing when the owner has no assigned net ID, or when a
        /// victim is given without one. A null victim is sent as ID 0, which Receive reads as no
        /// target. The defaults first -1 and count 1 mark a headbutt contact.
        /// </summary>
        internal static void Send(CharacterBody owner, CharacterBody victim, uint cast,
            Vector3 start, Vector3 end, int first = -1, byte count = 1)
        {
            var ownerIdentity = owner.GetComponent<NetworkIdentity>();
            var victimIdentity = victim ? victim.GetComponent<NetworkIdentity>() : null;
            if (!ownerIdentity || ownerIdentity.netId.Value == 0 ||
                (victim && (!victimIdentity || victimIdentity.netId.Value == 0)))
            {
                return;
            }
            var machines = owner.GetComponent<NetworkStateMachine>();
            var connection = ClientScene.readyConnection;
            Contact message = new Contact
            {
                Owner = ownerIdentity.netId,
                Victim = victimIdentity ? victimIdentity.netId : default(NetworkInstanceId),
                Cast = cast,
                Start = start,
                End = end,
                First = first,
                Count = count
            };
            // Prefers the ready connection on the state machine's network channel and otherwise
            // falls back to the singleton client's default send.
            if (machines && connection != null && connection.isConnected)
            {
                connection.SendByChannel(MessageId, message, machines.GetNetworkChannel());
            }
            else if (NetworkManager.singleton &&
                (NetworkManager.singleton.client?.isConnected ?? false))
            {
                NetworkManager.singleton.client.Send(MessageId, message);
            }
        }

        private static void Receive(NetworkMessage message)
        {
            if (!NetworkServer.active || message.conn == null)
                return;
            var payload = message.ReadMessage<Contact>();
            var objectFound = NetworkServer.FindLocalObject(payload.Owner);
            var identity = objectFound ? objectFound.GetComponent<NetworkIdentity>() : null;
            // Drops the claim unless the sending connection owns the attacker object, so a client
            // can only report contacts for its own body.
            if (!identity || message.conn.clientOwnedObjects?.Contains(identity.netId) != true)
                return;
            GameObject targetFound = payload.Victim.Value == 0
                ? null
                : NetworkServer.FindLocalObject(payload.Victim);
            var target = targetFound ? targetFound.GetComponent<CharacterBody>() : null;
            // A nonzero victim ID that no longer resolves to a body drops the message instead of
            // being handed on as a null target.
            if (payload.Victim.Value != 0 && !target)
                return;
            foreach (var machine in objectFound.GetComponents<EntityStateMachine>())
            {
                // First -1 with Count 1 and First >= 0 exclude each other, so a message reaches at
                // most one kind of state. Other combinations reach neither.
                if (payload.First == -1 && payload.Count == 1 &&
                    machine.state is ViltrumiteHeadbutt headbutt)
                {
                    headbutt.ConfirmRemoteContact(target, payload.Cast, payload.Start, payload.End);
                    continue;
                }
                if (payload.First >= 0 && machine.state is HyperspeedBarrage barrage)
                {
                    barrage.ConfirmRemoteContact(target, payload.Cast, payload.Start,
                        payload.First, payload.Count);
                }
            }
        }

        /// <summary>
        /// Serialize and Deserialize must keep the same field order (Owner, Victim, Cast, First,
        /// Count, Start, End), which differs from the declaration order.
        /// </summary>
        private sealed class Contact : MessageBase
        {
            public NetworkInstanceId Owner;
            public NetworkInstanceId Victim;
            public uint Cast;
            public Vector3 Start;
            public Vector3 End;
            public int First;
            public byte Count;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Owner);
                writer.Write(Victim);
                writer.Write(Cast);
                writer.Write(First);
                writer.Write(Count);
                writer.Write(Start);
                writer.Write(End);
            }

            public override void Deserialize(NetworkReader reader)
            {
                Owner = reader.ReadNetworkId();
                Victim = reader.ReadNetworkId();
                Cast = reader.ReadUInt32();
                First = reader.ReadInt32();
                Count = reader.ReadByte();
                Start = reader.ReadVector3();
                End = reader.ReadVector3();
            }
        }
    }

    internal sealed class InvincibleMeleePresentation : MonoBehaviour, IMeleeTargetPresentation
    {
        public Color SelectedColor { get { return new Color(1f, 0.88f, 0.4f, 0.72f); } }
        public Color CandidateColor { get { return new Color(0.95f, 0.95f, 0.8f, 0.28f); } }

        /// <summary>
        /// Returns with nothing when the GraspPhase buff count is exactly 1 or when the primary
        /// skill's state is not a ViltrumiteMelee. Barrage reaches 18 units and other melee 16.
        /// Candidates are appended and never cleared here, and contact is only a scratch ref.
        /// </summary>
        public void CollectMeleeTargets(List<CharacterBody> candidates, out CharacterBody selected)
        {
            selected = null;
            var attacker = GetComponent<CharacterBody>();
            if (attacker.GetBuffCount(HumanAdrenaline.GraspPhase) == 1)
                return;
            var meleeType = attacker.skillLocator?.primary?.skillDef?.activationState.stateType;
            if (meleeType == null || !typeof(ViltrumiteMelee).IsAssignableFrom(meleeType))
                return;
            var range = meleeType == typeof(HyperspeedBarrage) ? 18f : 16f;
            selected = GrabContactGeometry.Target(attacker, range);
            var contact = default(Vector3);
            foreach (var candidate in CharacterBody.readOnlyInstancesList)
            {
                if (GrabContactGeometry.Targetable(attacker, candidate, range, ref contact))
                    candidates.Add(candidate);
            }
        }
    }
}
