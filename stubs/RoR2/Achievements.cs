// Stand-in for RoR2's achievements: [RegisterAchievement] discovery, per-user install and grant, client and server trackers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Achievements;
using UnityEngine.Networking;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : HG.Reflection.SearchableAttribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;
        public readonly string prerequisiteAchievementIdentifier;
        public readonly Type serverTrackerType;

        /// <summary>
        /// lunarCoinReward is ignored and no AchievementDef keeps it; the game's attribute stores
        /// it in a field.
        /// </summary>
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier;
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
            this.serverTrackerType = serverTrackerType;
        }
    }

    public class AchievementDef
    {
        public string identifier;
        public string unlockableRewardIdentifier;
        public string prerequisiteAchievementIdentifier;
        public Type type;
        public Type serverTrackerType;
    }

    public static class AchievementManager
    {
        static readonly List<AchievementDef> defs = new List<AchievementDef>();
        static bool collected;
        public static readonly ReadOnlyCollection<AchievementDef> readOnlyAchievementDefs = defs.AsReadOnly();

        public static AchievementDef GetAchievementDef(string identifier) => defs.Find(d => d.identifier == identifier);

        /// Finds every concrete BaseAchievement marked [RegisterAchievement] in the opted-in assemblies.
        public static void CollectAchievementDefs()
        {
            defs.Clear();
            collected = true;
            foreach (var a in HG.Reflection.SearchableAttribute.GetInstances<RegisterAchievementAttribute>())
            {
                var type = (Type)a.target;
                if (type.IsAbstract || !typeof(BaseAchievement).IsAssignableFrom(type)) continue;
                defs.Add(new AchievementDef
                {
                    identifier = a.identifier, unlockableRewardIdentifier = a.unlockableRewardIdentifier,
                    prerequisiteAchievementIdentifier = a.prerequisiteAchievementIdentifier, type = type, serverTrackerType = a.serverTrackerType
                });
            }
        }

        internal static void EnsureCollected() { if (!collected) CollectAchievementDefs(); }
    }

    /// The achievements of one local user: installs those not yet earned (prerequisite met) and grants them on the next update.
    public class UserAchievementManager
    {
        public readonly LocalUser localUser;
        readonly List<BaseAchievement> achievements = new List<BaseAchievement>();

        public UserProfile userProfile => localUser.userProfile;

        internal UserAchievementManager(LocalUser localUser)
        {
            this.localUser = localUser;
            AchievementManager.EnsureCollected();
            foreach (var def in AchievementManager.readOnlyAchievementDefs) TryInstall(def);
        }

        void TryInstall(AchievementDef def)
        {
            if (userProfile.HasAchievement(def.identifier)) return;
            if (def.prerequisiteAchievementIdentifier != null && !userProfile.HasAchievement(def.prerequisiteAchievementIdentifier)) return;
            var achievement = (BaseAchievement)Activator.CreateInstance(def.type);
            achievement.achievementDef = def;
            achievement.localUser = localUser;
            achievements.Add(achievement);
            achievement.OnInstall();
        }

        internal void Update()
        {
            foreach (var achievement in achievements.ToArray())
            {
                if (!achievement.shouldGrant) continue;
                var def = achievement.achievementDef;
                achievements.Remove(achievement);
                achievement.OnUninstall();
                userProfile.AddAchievement(def.identifier, true);
                userProfile.GrantUnlockable(UnlockableCatalog.GetUnlockableDef(def.unlockableRewardIdentifier));
                foreach (var next in AchievementManager.readOnlyAchievementDefs)
                    if (next.prerequisiteAchievementIdentifier == def.identifier) TryInstall(next);
            }
        }

        internal void Dispose()
        {
            foreach (var achievement in achievements) achievement.OnUninstall();
            achievements.Clear();
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public AchievementDef achievementDef;
        public LocalUser localUser;
        public BodyIndex requiredBodyIndex { get; private set; } = BodyIndex.None;
        protected bool meetsBodyRequirement { get; private set; }
        internal bool shouldGrant;
        BaseServerAchievement serverTracker;

        public virtual void OnInstall()
        {
            requiredBodyIndex = LookUpRequiredBodyIndex();
            if (requiredBodyIndex == BodyIndex.None) return;
            localUser.onBodyChanged += HandleBodyChanged;
            HandleBodyChanged();
        }

        public virtual void OnUninstall()
        {
            if (requiredBodyIndex != BodyIndex.None)
            {
                localUser.onBodyChanged -= HandleBodyChanged;
                SetMeetsBodyRequirement(false);
            }
            SetServerTracked(false);
        }

        protected virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        protected virtual void OnBodyRequirementMet() { }
        protected virtual void OnBodyRequirementBroken() { }

        /// A user without a body (dead, between stages) keeps the last state.
        void HandleBodyChanged()
        {
            var body = localUser.cachedBody;
            if (body) SetMeetsBodyRequirement(body.bodyIndex == requiredBodyIndex);
        }

        void SetMeetsBodyRequirement(bool value)
        {
            if (value == meetsBodyRequirement) return;
            meetsBodyRequirement = value;
            if (value) OnBodyRequirementMet(); else OnBodyRequirementBroken();
        }

        /// Installs (on the server) or removes the achievement's server tracker for this user's network user.
        protected void SetServerTracked(bool shouldTrack)
        {
            // The tracker is built here on the client achievement, and only while
            // NetworkServer.active; in the game the tracking request goes through the user's
            // network user to the server, which builds it.
            if (shouldTrack == (serverTracker != null)) return;
            if (shouldTrack)
            {
                if (achievementDef.serverTrackerType == null || !NetworkServer.active) return;
                serverTracker = (BaseServerAchievement)Activator.CreateInstance(achievementDef.serverTrackerType);
                serverTracker.networkUser = localUser.currentNetworkUser;
                serverTracker.clientAchievement = this;
                serverTracker.OnInstall();
            }
            else
            {
                var tracker = serverTracker;
                serverTracker = null;
                tracker.OnUninstall();
            }
        }

        /// Marks the achievement; the owner unlocks it and its reward at its next update.
        public void Grant() => shouldGrant = true;
    }

    public class BaseServerAchievement
    {
        public NetworkUser networkUser;
        internal BaseAchievement clientAchievement;

        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }
        protected CharacterBody GetCurrentBody() => networkUser ? networkUser.GetCurrentBody() : null;
        protected bool IsCurrentBody(CharacterBody body) { var current = GetCurrentBody(); return current && current == body; }
        /// Forwarded to the owning client's achievement (one host: a direct call).
        protected void Grant() => clientAchievement?.Grant();
    }

    public class BasePerSurvivorClearGameMonsoonAchievement : BaseAchievement
    {
        protected override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            Run.onClientGameOverGlobal += OnClientGameOverGlobal;
        }

        protected override void OnBodyRequirementBroken()
        {
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            base.OnBodyRequirementBroken();
        }

        void OnClientGameOverGlobal(Run run, RunReport report)
        {
            if (report.gameEnding && report.gameEnding.isWin && run.selectedDifficulty >= DifficultyIndex.Hard) Grant();
        }
    }
}
