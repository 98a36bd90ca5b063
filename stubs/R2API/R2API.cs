// Stand-in for R2API's LanguageAPI (token table read by RoR2.Language) and PrefabAPI (detached prefab copies).
using System.Collections.Generic;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        /// Token -> text added by mods; RoR2.Language.GetString resolves tokens here.
        public static Dictionary<string, string> Tokens { get; } = new Dictionary<string, string>();

        public static void Add(string key, string value) => Tokens[key] = value;
    }

    public static class PrefabAPI
    {
        private static GameObject holder;

        /// A copy kept under an inactive holder, so it stays a dormant prefab until the game instantiates it.
        /// registerNetwork: a single host has no client to announce network prefabs to.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("ModdedPrefabs");
                holder.SetActive(false);
            }
            var clone = Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            return clone;
        }
    }
}
