using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfInvincible.Totems;

/// <summary>
/// On the server, each fixed frame: every local player's active level (equipped ? level : 0) becomes
/// the count of its entry's LevelBuff on that player's body. ServerLevelsApplied follows whenever a
/// count changed or a body spawned, died, was disabled or changed team.
/// </summary>
public static class TotemSynchronization
{
    public static event Action ServerLevelsApplied;
    static readonly List<(CharacterBody body, bool alive, TeamIndex team)> seen = new();
    static Driver driver;

    internal static void Start(GameObject host) => driver = host.AddComponent<Driver>();
    internal static void Stop() { if (driver) UnityEngine.Object.Destroy(driver); driver = null; seen.Clear(); }

    internal static void Apply()
    {
        if (!NetworkServer.active) return;
        bool changed = false;
        foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
        {
            CharacterBody body = user.cachedBody;
            TotemEntry entry = body ? TotemRegistry.Find(BodyCatalog.GetBodyName(body.bodyIndex)) : null;
            BuffDef buff = entry?.LevelBuff;
            if (!buff) continue;
            int level = entry.Equipped(user.userProfile) ? entry.Level(user.userProfile) : 0;
            if (body.GetBuffCount(buff) != level) { body.SetBuffCount(buff.buffIndex, level); changed = true; }
        }
        int i = 0;
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
        {
            var state = (body, body.isActiveAndEnabled && body.healthComponent && body.healthComponent.alive, body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None);
            if (i == seen.Count) seen.Add(state);
            else if (!seen[i].Equals(state)) seen[i] = state;
            else { i++; continue; }
            changed = true; i++;
        }
        if (i < seen.Count) { seen.RemoveRange(i, seen.Count - i); changed = true; }
        if (changed) ServerLevelsApplied?.Invoke();
    }

    sealed class Driver : MonoBehaviour { void FixedUpdate() => Apply(); }
}
