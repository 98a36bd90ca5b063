// Stand-in for the game's melee plumbing: hurtboxes, hitboxes, OverlapAttack and LayerIndex.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => new LayerMask { value = 1 << intVal };
        public static LayerIndex world => new LayerIndex { intVal = 11 };
        public static LayerIndex entityPrecise => new LayerIndex { intVal = 22 };
    }

    [Flags]
    public enum PhysForceFlags : uint { }

    /// A damageable volume (its collider is a trigger on the entityPrecise layer) that routes hits to a HealthComponent.
    public class HurtBox : MonoBehaviour
    {
        private static readonly List<HurtBox> instancesList = new List<HurtBox>();
        public static ReadOnlyCollection<HurtBox> readOnlyInstancesList { get; } = instancesList.AsReadOnly();
        public HealthComponent healthComponent;
        private Collider attached;

        public Collider collider { get => attached ? attached : attached = GetComponent<Collider>(); set => attached = value; }
        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }

    /// An attack volume: a unit box in the local space of its transform.
    public class HitBox : MonoBehaviour { }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
    }

    public class OverlapAttack
    {
        public struct OverlapInfo
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition, hitOrigin, pushDirection;
        }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public float damage, procCoefficient = 1f;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public Vector3 forceVector;
        public PhysForceFlags physForceFlags;
        public HitBoxGroup hitBoxGroup;
        /// Each target is hit once per attack.
        public readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        /// Finds the enemy hurtboxes touching the hitbox group's boxes and damages them.
        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            var hits = new List<OverlapInfo>();
            foreach (var box in hitBoxGroup.hitBoxes)
            {
                if (!box || !box.isActiveAndEnabled) continue;
                var space = box.transform;
                foreach (var hurtBox in HurtBox.readOnlyInstancesList)
                {
                    var health = hurtBox.healthComponent;
                    if (!health || !hurtBox.collider || ignoredHealthComponentList.Contains(health) || health.gameObject == attacker) continue;
                    if (teamIndex != TeamIndex.None && TeamComponent.GetObjectTeam(health.gameObject) == teamIndex) continue;
                    var point = hurtBox.collider.ClosestPoint(space.position);
                    var local = space.InverseTransformPoint(point);
                    // A hurtbox counts as hit when the point of its collider closest to the hitbox
                    // centre lies inside the unit box, so every hurtbox is tested, unlike the
                    // game's OverlapAttack, which asks physics for the colliders overlapping each
                    // hitbox on the entityPrecise layer.
                    if (Mathf.Abs(local.x) > 0.5f || Mathf.Abs(local.y) > 0.5f || Mathf.Abs(local.z) > 0.5f) continue;
                    ignoredHealthComponentList.Add(health);
                    hits.Add(new OverlapInfo { hurtBox = hurtBox, hitPosition = point, hitOrigin = space.position, pushDirection = (point - space.position).normalized });
                    hitResults?.Add(hurtBox);
                }
            }
            ProcessHits(hits);
            return hits.Count > 0;
        }

        private void ProcessHits(List<OverlapInfo> hitList)
        {
            if (hitList.Count == 0) return;
            // Off the server the hits are dropped here, unlike the game, where a client reports
            // its hits to the server in a network message so that they are still damaged.
            if (NetworkServer.active) PerformDamageServer(hitList);
        }

        /// One HealthComponent.TakeDamage call per hit; a transpiler relies on there being exactly one in the body.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PerformDamageServer(List<OverlapInfo> hitList)
        {
            foreach (var hit in hitList)
            {
                var health = hit.hurtBox ? hit.hurtBox.healthComponent : null;
                if (!health) continue;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, procCoefficient = procCoefficient,
                    damageType = damageType, position = hit.hitPosition, force = forceVector, inflictedHurtbox = hit.hurtBox
                };
                health.TakeDamage(info);
            }
        }
    }
}
