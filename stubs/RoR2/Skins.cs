// Stand-in for RoR2's skins and survivor defs: SkinDef(+Params) applied by ModelSkinController, SurvivorDef, UnlockableDef.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public CharacterModel.LightInfo[] lightReplacements;

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }
        public struct MeshReplacement { }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDef[] baseSkins;
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        public UnlockableDef unlockableDef;

        /// Applies base skins, then this skin's object activations. Each target is found in modelObject by its
        /// path below rootObject, so a skin authored on one model also applies to copies of it (spawned bodies,
        /// the display model).
        public void Apply(GameObject modelObject)
        {
            if (baseSkins != null) foreach (var skin in baseSkins) if (skin) skin.Apply(modelObject);
            // Only object activations are applied here; RoR2's SkinDef.Apply also sets renderer
            // materials and replaces meshes.
            if (!skinDefParams || skinDefParams.gameObjectActivations == null) return;
            foreach (var activation in skinDefParams.gameObjectActivations)
            {
                var target = Resolve(activation.gameObject, modelObject.transform);
                if (target) target.SetActive(activation.shouldActivate);
            }
        }

        GameObject Resolve(GameObject source, Transform model)
        {
            if (!source) return null;
            var path = new List<string>();
            var t = source.transform;
            while (t && (!rootObject || t != rootObject.transform)) { path.Add(t.name); t = t.parent; }
            if (!t) return source;
            for (var i = path.Count - 1; i >= 0 && model; i--) model = model.Find(path[i]);
            return model ? model.gameObject : null;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex { get; private set; } = -1;

        /// A model that no one skinned before its first frame gets the default skin.
        void Start()
        {
            if (currentSkinIndex < 0) ApplySkin(0);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            currentSkinIndex = skinIndex;
            skins[skinIndex].Apply(gameObject);
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName { get; set; }
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
        public UnlockableDef unlockableDef;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName { get; set; }
        public string nameToken;
        public Sprite achievementIcon;
    }
}
