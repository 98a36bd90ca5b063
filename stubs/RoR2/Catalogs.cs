// Stand-in for RoR2's body, master and unlockable catalogs: name <-> index maps filled by the content load.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs = new GameObject[0];
        static readonly Dictionary<string, BodyIndex> byName = new Dictionary<string, BodyIndex>();

        public static BodyIndex FindBodyIndex(string bodyName) =>
            bodyName != null && byName.TryGetValue(bodyName, out var index) ? index : BodyIndex.None;
        public static BodyIndex FindBodyIndex(GameObject bodyObject) => bodyObject ? FindBodyIndex(bodyObject.name) : BodyIndex.None;
        public static string GetBodyName(BodyIndex bodyIndex) => GetBodyPrefab(bodyIndex)?.name;
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) =>
            bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex] : null;

        /// Called by the content load: index = position in the list, and each prefab's CharacterBody learns its index.
        internal static void SetBodyPrefabs(List<GameObject> prefabs)
        {
            bodyPrefabs = prefabs.ToArray();
            byName.Clear();
            for (var i = 0; i < bodyPrefabs.Length; i++)
            {
                byName[bodyPrefabs[i].name] = (BodyIndex)i;
                var body = bodyPrefabs[i].GetComponent<CharacterBody>();
                if (body) body.bodyIndex = (BodyIndex)i;
            }
        }
    }

    public class MasterCatalog
    {
        static readonly Dictionary<string, GameObject> byName = new Dictionary<string, GameObject>();
        static readonly List<GameObject> masters = new List<GameObject>();

        public static GameObject FindMasterPrefab(string name) => name != null && byName.TryGetValue(name, out var prefab) ? prefab : null;

        /// The AI master whose bodyPrefab is the given body (used for umbras).
        public static GameObject FindAiMasterForBody(GameObject bodyPrefab)
        {
            foreach (var master in masters)
                if (master.GetComponent<CharacterMaster>()?.bodyPrefab == bodyPrefab && master.GetComponent<CharacterAI.BaseAI>()) return master;
            return null;
        }

        internal static void SetMasterPrefabs(List<GameObject> prefabs)
        {
            masters.Clear(); masters.AddRange(prefabs);
            byName.Clear();
            foreach (var prefab in prefabs) byName[prefab.name] = prefab;
        }
    }

    public static class UnlockableCatalog
    {
        static readonly Dictionary<string, UnlockableDef> byName = new Dictionary<string, UnlockableDef>();

        public static UnlockableDef GetUnlockableDef(string name) => name != null && byName.TryGetValue(name, out var def) ? def : null;

        internal static void SetUnlockableDefs(List<UnlockableDef> defs)
        {
            byName.Clear();
            foreach (var def in defs) byName[def.cachedName] = def;
        }
    }
}
