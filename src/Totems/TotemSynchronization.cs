/*
 * A Driver component added by Start calls Apply every fixed frame. The client half sends levels.
 * Receive, on the server, sets buff counts and flags the change. The server half of Apply compares
 * the body list against a snapshot from the last pass. Stop destroys the driver, clears both
 * caches and drops the message handler.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Totems;

/// <summary>
/// Each fixed frame, every client sends its local players' active levels (equipped ? level : 0, from
/// their own profiles) to the server when they change; the server writes each as the count of the
/// entry's LevelBuff on that player's body. ServerLevelsApplied follows whenever a count changed or a
/// body spawned, died, was disabled or changed team.
/// </summary>
public static class TotemSynchronization
{
    const short MessageId = 27957;
    public static event Action ServerLevelsApplied;
    /// <summary>
    /// Last pass's body states in list order, compared slot by slot.
    /// </summary>
    static readonly List<(CharacterBody body, bool alive, TeamIndex team)> seen = new();
    /// <summary>
    /// Last level sent per body network id. A new body has a new id, so its first level, even 0, is
    /// always sent.
    /// </summary>
    static readonly Dictionary<NetworkInstanceId, int> sent = new();
    static Driver driver;
    /// <summary>
    /// Set by Receive and consumed by the next server pass of Apply.
    /// </summary>
    static bool levelsChanged;

    internal static void Start(GameObject host)
    {
        driver = host.AddComponent<Driver>();
        NetworkServer.RegisterHandler(MessageId, Receive);
    }

    internal static void Stop()
    {
        if (driver) UnityEngine.Object.Destroy(driver);
        driver = null; seen.Clear(); sent.Clear();
        NetworkServer.UnregisterHandler(MessageId);
    }

    static TotemEntry Entry(CharacterBody body) => body ? TotemRegistry.Find(BodyCatalog.GetBodyName(body.bodyIndex)) : null;

    internal static void Apply()
    {
        if (NetworkClient.active)
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                CharacterBody body = user.cachedBody;
                TotemEntry entry = Entry(body);
                NetworkIdentity identity = body ? body.GetComponent<NetworkIdentity>() : null;
                // A body with no totem entry or no assigned network id (value 0) cannot be
                // addressed on the server, so it is skipped.
                if (entry == null || !identity || identity.netId.Value == 0) continue;
                int level = entry.Equipped(user.userProfile) ? entry.Level(user.userProfile) : 0;
                // An unchanged level is not resent. For example, equipping at level 12 sends 12
                // once, and unequipping sends 0.
                if (sent.TryGetValue(identity.netId, out int last) && last == level) continue;
                sent[identity.netId] = level;
                ClientScene.readyConnection.Send(MessageId, new LevelMessage { Body = identity.netId, Level = level });
            }
        if (!NetworkServer.active) return;
        bool changed = levelsChanged;
        // The flag is read and reset before the scan, so a change that Receive flags later is
        // reported on the next pass.
        levelsChanged = false;
        int i = 0;
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
        {
            // A death, a disable or a team change alters this tuple, so that slot is replaced and
            // counts as a change.
            var state = (body, body.isActiveAndEnabled && body.healthComponent && body.healthComponent.alive, body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None);
            if (i == seen.Count) seen.Add(state);
            else if (!seen[i].Equals(state)) seen[i] = state;
            else { i++; continue; }
            changed = true; i++;
        }
        // Leftover slots mean the list got shorter. For example, 5 seen and 4 now: the last slot
        // is cut and the event fires.
        if (i < seen.Count) { seen.RemoveRange(i, seen.Count - i); changed = true; }
        if (changed) ServerLevelsApplied?.Invoke();
    }

    /// <summary>Only the connection that owns a body sets its level.</summary>
    static void Receive(NetworkMessage message)
    {
        var level = message.ReadMessage<LevelMessage>();
        // Ignores a missing connection or one that does not own the named body.
        if (!NetworkServer.active || message.conn?.clientOwnedObjects.Contains(level.Body) != true) return;
        GameObject found = NetworkServer.FindLocalObject(level.Body);
        CharacterBody body = found ? found.GetComponent<CharacterBody>() : null;
        BuffDef buff = Entry(body)?.LevelBuff;
        // A body without a level buff, or one already at this count, leaves the flag unset.
        if (!buff || body.GetBuffCount(buff) == level.Level) return;
        body.SetBuffCount(buff.buffIndex, level.Level);
        levelsChanged = true;
    }

    sealed class LevelMessage : MessageBase
    {
        public NetworkInstanceId Body;
        public int Level;
        /// <summary>
        /// Deserialize must read the fields in this order: the network id, then the level.
        /// </summary>
        public override void Serialize(NetworkWriter writer) { writer.Write(Body); writer.Write(Level); }
        public override void Deserialize(NetworkReader reader) { Body = reader.ReadNetworkId(); Level = reader.ReadInt32(); }
    }

    sealed class Driver : MonoBehaviour { void FixedUpdate() => Apply(); }
}
