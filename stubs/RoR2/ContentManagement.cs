// Stand-in for RoR2.ContentManagement: content packs, their providers, and the host-side content load that fills the catalogs.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        readonly List<TAsset> assets = new List<TAsset>();
        public void Add(TAsset[] newAssets) => assets.AddRange(newAssets);
        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
        internal void CopyTo(NamedAssetCollection<TAsset> dest) { dest.assets.Clear(); dest.assets.AddRange(assets); }
    }

    public class ContentPack
    {
        public string identifier { get; set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            src.bodyPrefabs.CopyTo(dest.bodyPrefabs); src.masterPrefabs.CopyTo(dest.masterPrefabs);
            src.skillDefs.CopyTo(dest.skillDefs); src.skillFamilies.CopyTo(dest.skillFamilies);
            src.buffDefs.CopyTo(dest.buffDefs); src.unlockableDefs.CopyTo(dest.unlockableDefs);
            src.survivorDefs.CopyTo(dest.survivorDefs);
            src.effectDefs.CopyTo(dest.effectDefs); src.entityStateTypes.CopyTo(dest.entityStateTypes);
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs { }

    public class GetContentPackAsyncArgs
    {
        public readonly ContentPack output;
        public GetContentPackAsyncArgs(ContentPack output) => this.output = output;
    }

    public class FinalizeAsyncArgs { }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        static readonly List<ContentPack> loaded = new List<ContentPack>();
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => loaded;

        /// Host side of the game's content load: collects the providers, runs each provider's three coroutines to
        /// the end (a plain yield plays one engine frame; a yielded IEnumerator runs nested), then fills the catalogs
        /// and collects the achievements. Exceptions from providers propagate.
        public static void LoadContentPacks()
        {
            // The whole load finishes inside this one call, unlike the game, where content loading
            // is asynchronous and spread over frames.
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var p in providers) RunToEnd(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            loaded.Clear();
            foreach (var p in providers)
            {
                var pack = new ContentPack();
                RunToEnd(p.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack)));
                pack.identifier = p.identifier;
                loaded.Add(pack);
            }
            foreach (var p in providers) RunToEnd(p.FinalizeAsync(new FinalizeAsyncArgs()));
            FillCatalogs();
            AchievementManager.CollectAchievementDefs();
        }

        static void RunToEnd(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
                else EngineLoop.FixedStep();
            }
        }

        static void FillCatalogs()
        {
            // Only the buff, body, master and unlockable catalogs are filled; unlike the game,
            // which also builds catalogs for skills, survivors, effects and entity states, those
            // pack collections are gathered but catalogued nowhere here.
            var bodies = new List<GameObject>(); var masters = new List<GameObject>(); var unlockables = new List<UnlockableDef>();
            var buffs = new List<BuffDef>();
            foreach (var pack in loaded)
            {
                bodies.AddRange(pack.bodyPrefabs); masters.AddRange(pack.masterPrefabs);
                unlockables.AddRange(pack.unlockableDefs); buffs.AddRange(pack.buffDefs);
            }
            BuffCatalog.SetBuffDefs(buffs.ToArray());
            BodyCatalog.SetBodyPrefabs(bodies);
            MasterCatalog.SetMasterPrefabs(masters);
            UnlockableCatalog.SetUnlockableDefs(unlockables);
        }
    }
}
