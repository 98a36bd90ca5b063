// Stand-in for the game's effects: EffectManager (records and instantiates), EffectData/Def/Component, shakes and timed destruction.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;

        public void SetNetworkedObjectReference(GameObject networkedObject) { }
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectDef() { }
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
        public string prefabName => prefab ? prefab.name : null;
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public bool DoNotPool;
    }

    public static class EffectManager
    {
        /// Every effect spawned, in order (prefab and a copy of its data).
        public static readonly List<(GameObject prefab, EffectData data)> spawned = new List<(GameObject, EffectData)>();

        /// <summary>
        /// The transmit argument is ignored, so the effect is only recorded and spawned locally,
        /// while the game also sends it to clients when asked to transmit.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab) return;
            var data = effectData.Clone();
            spawned.Add((effectPrefab, data));
            var instance = Object.Instantiate(effectPrefab);
            instance.transform.position = data.origin;
            instance.transform.rotation = data.rotation;
            var component = instance.GetComponent<EffectComponent>();
            if (!component) return;
            component.effectData = data;
            if (component.applyScale) instance.transform.localScale = Vector3.one * data.scale;
        }
    }

    public struct Wave
    {
        public float amplitude, frequency;
    }

    public class ShakeEmitter : MonoBehaviour
    {
        public float duration, age;

        /// <summary>
        /// Only position and duration are kept; the wave, radius and scaling arguments are ignored,
        /// so nothing shakes, unlike the game's emitter.
        /// </summary>
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var shake = new GameObject("ShakeEmitter").AddComponent<ShakeEmitter>();
            shake.transform.position = position;
            shake.duration = duration;
            return shake;
        }

        private void Update() { age += Time.deltaTime; if (age >= duration) Destroy(gameObject); }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration, age;
        private void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }
}
