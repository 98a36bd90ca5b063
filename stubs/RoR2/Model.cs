// Stand-in for the game's model side: ModelLocator, CharacterModel (renderer infos, overlays) and TemporaryOverlayInstance.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform { get; set; }
    }

    public class ItemDisplayRuleSet : ScriptableObject { }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
        }

        public struct LightInfo
        {
        }

        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public bool forceUpdate;
        public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();
    }

    public class TemporaryOverlayInstance
    {
        public Material originalMaterial, materialInstance;
        public bool animateShaderAlpha;
        public CharacterModel assignedCharacterModel;

        /// <summary>
        /// The gameObject argument is ignored in this stub, and the overlay changes no renderer; in
        /// the game it is drawn over the model's materials.
        /// </summary>
        public TemporaryOverlayInstance(GameObject gameObject) { }

        public void SetupMaterial() { if (originalMaterial) materialInstance = new Material(originalMaterial); }

        public void AddToCharacterModel(CharacterModel characterModel)
        {
            if (!characterModel || assignedCharacterModel == characterModel) return;
            RemoveFromCharacterModel();
            characterModel.temporaryOverlays.Add(this);
            assignedCharacterModel = characterModel;
        }

        public void RemoveFromCharacterModel()
        {
            if (assignedCharacterModel) assignedCharacterModel.temporaryOverlays.Remove(this);
            assignedCharacterModel = null;
        }

        public void Destroy()
        {
            RemoveFromCharacterModel();
            if (materialInstance) Object.Destroy(materialInstance);
            materialInstance = null;
        }
    }
}
