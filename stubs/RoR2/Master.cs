// Stand-in for RoR2's masters and spawning: CharacterMaster, MasterSummon, spawn cards (umbra cards included) and RoR2Content defs, umbra invasions.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;
        GameObject bodyObject;

        public Inventory inventory => GetComponent<Inventory>();
        public GameObject GetBodyObject() => bodyObject ? bodyObject : null;
        public CharacterBody GetBody() => bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;

        /// Instantiates bodyPrefab at the pose, links it to this master and gives it the master's team.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            bodyObject = Object.Instantiate(bodyPrefab, position, rotation);
            var body = bodyObject.GetComponent<CharacterBody>();
            if (body)
            {
                body.bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
                body.masterObject = gameObject;
                foreach (var user in NetworkUser.readOnlyInstancesList) if (user.masterObject == gameObject) body.isPlayerControlled = true;
            }
            var team = bodyObject.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            bodyObject.SetActive(true);
            // A player's body belongs to that player's connection (one host: the local one).
            if (body && body.isPlayerControlled) NetworkServer.SpawnWithClientAuthority(bodyObject, NetworkServer.localConnection);
            return body;
        }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        /// <summary>
        /// Read by nothing in this stub, so Perform spawns no matter how many members the team has;
        /// in the game the team's member limit is checked unless this is set.
        /// </summary>
        public bool ignoreTeamMemberLimit;
        public Action<CharacterMaster> preSpawnSetupCallback;

        public CharacterMaster Perform()
        {
            var prefabMaster = masterPrefab ? masterPrefab.GetComponent<CharacterMaster>() : null;
            if (!prefabMaster) return null;
            var summonerTeam = summonerBodyObject ? summonerBodyObject.GetComponent<TeamComponent>() : null;
            var master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            master.gameObject.SetActive(true);
            master.teamIndex = teamIndexOverride ?? (summonerTeam ? summonerTeam.teamIndex : prefabMaster.teamIndex);
            preSpawnSetupCallback?.Invoke(master);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public TeamIndex? teamIndexOverride;
        public DirectorSpawnRequest(SpawnCard spawnCard) => this.spawnCard = spawnCard;
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public static event Action<SpawnResult> onSpawnedServerGlobal;

        public struct SpawnResult
        {
            public GameObject spawnedInstance;
            public DirectorSpawnRequest spawnRequest;
            public bool success;
        }

        /// Spawns through the card's Spawn and raises onSpawnedServerGlobal with the result.
        public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            var result = new SpawnResult { spawnRequest = spawnRequest };
            Spawn(position, rotation, spawnRequest, ref result);
            onSpawnedServerGlobal?.Invoke(result);
            return result;
        }

        protected virtual void Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest, ref SpawnResult result)
        {
            if (!prefab) return;
            result.spawnedInstance = Object.Instantiate(prefab, position, rotation);
            result.spawnedInstance.SetActive(true);
            result.success = true;
        }
    }

    public class CharacterSpawnCard : SpawnCard
    {
        protected virtual Action<CharacterMaster> GetPreSpawnSetupCallback() => null;

        protected override void Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest, ref SpawnResult result)
        {
            var master = new MasterSummon
            {
                masterPrefab = prefab, position = position, rotation = rotation, ignoreTeamMemberLimit = true,
                teamIndexOverride = spawnRequest?.teamIndexOverride, preSpawnSetupCallback = GetPreSpawnSetupCallback()
            }.Perform();
            result.spawnedInstance = master ? master.gameObject : null;
            result.success = master;
        }
    }

    public class DoppelgangerSpawnCard : CharacterSpawnCard
    {
        CharacterMaster srcCharacterMaster;

        /// Card for an umbra of the master: its AI master, running the source's body, marked with InvadingDoppelganger.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DoppelgangerSpawnCard FromMaster(CharacterMaster srcCharacterMaster)
        {
            if (!srcCharacterMaster) return null;
            var card = CreateInstance<DoppelgangerSpawnCard>();
            card.srcCharacterMaster = srcCharacterMaster;
            card.prefab = MasterCatalog.FindAiMasterForBody(srcCharacterMaster.bodyPrefab);
            return card;
        }

        /// <summary>
        /// Only the body prefab and the InvadingDoppelganger item are set here; the game's umbra
        /// also gets a copy of the source master's items.
        /// </summary>
        protected override Action<CharacterMaster> GetPreSpawnSetupCallback() => master =>
        {
            if (srcCharacterMaster) master.bodyPrefab = srcCharacterMaster.bodyPrefab;
            if (master.inventory) master.inventory.GiveItem(RoR2Content.Items.InvadingDoppelganger);
        };
    }

    public class ArtifactDef : ScriptableObject { }

    public class RoR2Content
    {
        public static class Artifacts
        {
            static ArtifactDef shadowClone;
            /// <summary>
            /// Made fresh by name on first use instead of taken from the game's content, so each
            /// def here equals only itself.
            /// </summary>
            public static ArtifactDef shadowCloneArtifactDef => shadowClone ? shadowClone : shadowClone = Def<ArtifactDef>("ShadowClone");
        }

        public static class Items
        {
            static ItemDef invadingDoppelganger;
            public static ItemDef InvadingDoppelganger => invadingDoppelganger ? invadingDoppelganger : invadingDoppelganger = Def<ItemDef>("InvadingDoppelganger");
        }

        static T Def<T>(string name) where T : ScriptableObject
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }
    }
}

namespace RoR2.Artifacts
{
    public static class DoppelgangerInvasionManager
    {
        public static event Action<DamageReport> onDoppelgangerDeath;

        static DoppelgangerInvasionManager() => GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;

        static void OnCharacterDeath(DamageReport report)
        {
            var inventory = report.victimMaster ? report.victimMaster.inventory : null;
            if (inventory && inventory.GetItemCountEffective(RoR2Content.Items.InvadingDoppelganger) > 0) onDoppelgangerDeath?.Invoke(report);
        }

        /// Spawns an umbra of every player master that has a body, next to it, on the monster team.
        public static void PerformInvasion()
        {
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                var body = user.master ? user.master.GetBody() : null;
                if (!body) continue;
                var card = DoppelgangerSpawnCard.FromMaster(user.master);
                card.DoSpawn(body.transform.position + body.transform.forward * 10f, body.transform.rotation,
                    new DirectorSpawnRequest(card) { teamIndexOverride = TeamIndex.Monster });
            }
        }
    }
}
