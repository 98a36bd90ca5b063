// Stand-in for RoR2's users: profiles, local users, network users, the local user list and the application's per-frame event.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class UserProfile
    {
        public string fileName;
        public string name;
        public readonly List<string> achievementsList = new List<string>();
        readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();

        public bool HasAchievement(string achievementName) => achievementsList.Contains(achievementName);
        /// <summary>
        /// isExternal is ignored in this stub, which only adds the name once; in the game the flag
        /// decides whether the platform's achievement system is told as well.
        /// </summary>
        public void AddAchievement(string achievementName, bool isExternal)
        {
            if (!HasAchievement(achievementName)) achievementsList.Add(achievementName);
        }
        public bool HasUnlockable(UnlockableDef unlockableDef) => unlockableDef && unlockables.Contains(unlockableDef);
        public void GrantUnlockable(UnlockableDef unlockableDef)
        {
            if (unlockableDef && !unlockables.Contains(unlockableDef)) unlockables.Add(unlockableDef);
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile { get; internal set; }
        NetworkUser networkUser;
        public NetworkUser currentNetworkUser
        {
            get => networkUser;
            set { networkUser = value; if (value) value.localUser = this; }
        }
        public CharacterMaster cachedMaster { get; private set; }
        public CharacterBody cachedBody { get; private set; }
        public event Action onBodyChanged;
        internal UserAchievementManager achievementManager;

        /// Follows network user -> master -> body; raises onBodyChanged when the body differs from last time.
        internal void RebuildControlChain()
        {
            cachedMaster = networkUser ? networkUser.master : null;
            var body = cachedMaster ? cachedMaster.GetBody() : null;
            if (ReferenceEquals(body, cachedBody)) return;
            cachedBody = body;
            onBodyChanged?.Invoke();
        }
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();

        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        /// Signs a profile in as a local user and installs its achievements (after the content load).
        public static LocalUser AddUser(UserProfile userProfile)
        {
            var user = new LocalUser { userProfile = userProfile };
            users.Add(user);
            user.achievementManager = new UserAchievementManager(user);
            return user;
        }

        public static void ClearUsers()
        {
            foreach (var user in users) user.achievementManager.Dispose();
            users.Clear();
        }

        /// One frame for the local users: control chains (body changes), then pending achievement grants.
        internal static void Update()
        {
            foreach (var user in users.ToArray()) user.RebuildControlChain();
            foreach (var user in users.ToArray()) user.achievementManager.Update();
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();

        public LocalUser localUser;
        GameObject masterObjectValue;
        /// The player's master; its bodies count as player controlled.
        public GameObject masterObject
        {
            get => masterObjectValue;
            set { masterObjectValue = value; var body = GetCurrentBody(); if (body) body.isPlayerControlled = true; }
        }
        SurvivorDef survivorPreference;

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public SurvivorDef GetSurvivorPreference() => survivorPreference;
        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef) => survivorPreference = survivorDef;
        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    public class RoR2Application : MonoBehaviour
    {
        /// Raised every frame after the local users' control chains and achievements were updated.
        public static event Action onUpdate;

        void Update()
        {
            LocalUserManager.Update();
            onUpdate?.Invoke();
        }
    }
}
