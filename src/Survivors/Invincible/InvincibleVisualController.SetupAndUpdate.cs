/*
 * Overlays a separately loaded rigged mesh and clip set on a character's existing model, and
 * drives it from that character's entity state machines. Static Bind registers the config entries,
 * and Load reads the skin assets, doing work only on its first call. Per instance, Start builds a
 * bone hierarchy and skinned renderer under the native model (EnsureVisual), hands that renderer
 * to the CharacterModel, remaps ChildLocator entries and disables the native animators. Each
 * frame, Update advances clipTime, runs the landing, walk and idle helpers, then picks a clip by
 * checking death, stun and specific skill states in a fixed priority before generic and grounded
 * fallbacks. All clip changes go through Select, which snapshots the current bone pose into
 * blendFrom. Objects without a CharacterBody are treated as a display and play GTG_landing instead
 * of idle.
 */
using BepInEx.Configuration;
using EntityStates;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Core;
using RiskOfInvincible.Flight;
using RiskOfInvincible.Visuals;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Pose = RiskOfInvincible.Visuals.PrivateModelAsset.Pose;

namespace RiskOfInvincible.Survivors.Invincible
{
    /// <summary>
    /// Plays Mark's rigged assets over his native cosmetic model and feeds the
    /// native movement state into them. Legacy clip discrete events are
    /// intentionally not fired.
    /// </summary>
    public sealed partial class InvincibleVisualController : MonoBehaviour, IFlightPresentation, ICarryPresentation
    {
        /// <summary>
        /// Set only by Load when a portrait PNG exists and decodes; otherwise it stays null.
        /// </summary>
        internal static Texture2D Portrait { get; private set; }
        /// <summary>
        /// True only when the optional fifth skin loaded; that slot stays null when its file is
        /// absent or its load threw.
        /// </summary>
        internal static bool HasMohawk => skinAssets[InvincibleSkins.MohawkIndex] != null;

        /// <summary>
        /// Keeps the longer of the remaining and requested pause, but caps each request at 0.08 s.
        /// For example, PauseImpact(0.2) with 0.03 s left sets 0.08. Update stops advancing
        /// clipTime while this is positive.
        /// </summary>
        public void PauseImpact(float duration) { impactPause = Mathf.Max(impactPause, Mathf.Min(0.08f, duration)); }
        /// <summary>
        /// Reports "fallback" until EnsureVisual has built a rig, so it never matches a real clip
        /// name before then.
        /// </summary>
        internal string CurrentClip => asset == null || bones == null ? "fallback" : asset.Clips[clipIndex].Name;
        internal RoR2.CharacterModel BloodModel => characterModel;
        internal int BloodSkinIndex => skinIndex;
        internal static string PrivateModelDirectory => privateDirectory?.Value;
        public Vector3 FlightVaporAnchor
        {
            get
            {
                // Prefer the torso (Hips→Chest) over the feet so the dust trail
                // sits at chest/belt height rather than at the legs.
                if (!boneMap.TryGetValue("Chest", out var chest) ||
                    !boneMap.TryGetValue("Hips", out var hips))
                    return transform.position + Vector3.up;
                // A factor of 0.70 puts the anchor 70% of the way from hips to chest; hips at y=1
                // and chest at y=2 give y=1.7.
                return Vector3.Lerp(hips.position, chest.position, 0.70f);
            }
        }
        /// <summary>
        /// Without a Hand.R bone, the anchor is 1.2 units to the object's right and one unit up.
        /// </summary>
        public Vector3 GrabAnchor => boneMap.TryGetValue("Hand.R", out Transform hand) ? hand.position : transform.position + transform.right * 1.2f + Vector3.up;
        /// <summary>
        /// Select zeroes blendAge; overwriting it with 1 starts the dive with a full second of
        /// blend age. This is set even when PlaySkillClip returned early.
        /// </summary>
        internal void BeginGrabDive() { PlaySkillClip("ROI_GrabDive"); blendAge = 1f; }
        public void PlaySkillClip(string name)
        {
            // Unknown names are ignored here instead of falling back to GTG_idle inside Select.
            // The clip plays once as a combat clip, so the fallback selection at the end of Update
            // waits until it is Finished.
            if (asset == null || bones == null || !clips.ContainsKey(name)) return;
            Select(name, false, true);
        }

        internal void PlayDirectHitFlinch()
        {
            // A flinch is skipped while ragdolling, when dead, or while a combat clip is looping
            // or still running. Hits therefore only replace idle or movement clips or spent
            // attacks.
            if (bones == null || deathRagdollStarted || body.healthComponent == null || !body.healthComponent.alive || combatClip && (loop || !Finished)) return;
            PlaySkillClip("GTG_hit");
        }

        /// <summary>
        /// Position and rotation are interpolated separately; t=0 returns a's values and t=1
        /// returns b's.
        /// </summary>
        private static Pose HoverMix(Pose a, Pose b, float t) => new()
        {
            Position = Vector3.Lerp(a.Position, b.Position, t),
            Rotation = Quaternion.Slerp(a.Rotation, b.Rotation, t)
        };

        /// <summary>
        /// Must run before Load and before any instance starts, because Load, EnsureVisual and
        /// Update read these entries' Value directly.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            groundedHoverMovement = config.Bind("Invincible Visuals", "GroundedHoverMovement", true,
                "Mark stands when stationary and enters a level-legged hover when moving. Sprint blends into his native hover stance. Disable to use the older walk trial.");
            // AcceptableValueList limits the entry to the two listed strings. Load is the only
            // reader, hence the restart note.
            groundedWalkSource = config.Bind("Invincible Visuals", "GroundedWalkSource", "Captain", new ConfigDescription(
                "Legacy grounded walking source, used only when GroundedHoverMovement is disabled. Restart after changing.", new AcceptableValueList<string>("Captain", "Henry")));
            // The default resolves under the user's local application data folder.
            privateDirectory = config.Bind("Invincible Visuals", "PrivateModelDirectory",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RiskOfInvincible", "PrivateAssets", "InvincibleGTG"),
                "Optional directory override for bundled models and animations. Restart after changing.");
            // Limited to 0.5–4; EnsureVisual multiplies the 71f height target passed to
            // SurvivorHeight.Apply by this value.
            visualScale = config.Bind("Invincible Visuals", "ModelScale", 1.2f,
                new ConfigDescription("Visual scale only; collision dimensions are unchanged.", new AcceptableValueRange<float>(0.5f, 4f)));
        }

        /// <summary>
        /// After the first call, returns only whether the base asset loaded; a failed attempt is
        /// never retried. A throw from the base, blue or cape load aborts and returns false. A
        /// failure at index 3 falls back to the cape asset, and a mohawk failure is only logged.
        /// </summary>
        internal static bool Load(Shader shader)
        {
            if (loadAttempted) return baseAsset != null;
            loadAttempted = true;
            try
            {
                // baseAsset is both skin 0 and the fallback EnsureVisual uses for any null skin
                // slot.
                baseAsset = skinAssets[0] = PrivateModelAsset.Load(shader, privateDirectory.Value, "invincible");
                // henryWalk stays null while hover movement is on; Update checks this before
                // choosing GTG_recover_to_ground.
                if (!groundedHoverMovement.Value)
                    henryWalk = HenryWalkAsset.Load(privateDirectory.Value, groundedWalkSource.Value);
                skinAssets[1] = PrivateModelAsset.Load(shader, privateDirectory.Value, "invincible_blue");
                skinAssets[2] = PrivateModelAsset.Load(shader, privateDirectory.Value, "capevincible");
                try
                {
                    skinAssets[3] = PrivateModelAsset.Load(shader, privateDirectory.Value, "omnimark");
                    // Zeroes smoothness, cutout and forced-specular properties only where the
                    // shader exposes them; the two keywords are disabled regardless.
                    Material mask = skinAssets[3].Material;
                    if (mask.HasProperty("_Smoothness")) mask.SetFloat("_Smoothness", 0f);
                    if (mask.HasProperty("_EnableCutout")) mask.SetFloat("_EnableCutout", 0f);
                    if (mask.HasProperty("_ForceSpecOn")) mask.SetFloat("_ForceSpecOn", 0f);
                    mask.DisableKeyword("CUTOUT");
                    mask.DisableKeyword("FORCE_SPEC");
                }
                catch (Exception maskError)
                {
                    // Reuses the index-2 asset object itself, so slots 2 and 3 then share one
                    // Material.
                    skinAssets[3] = skinAssets[2];
                    Debug.LogWarning("Omnimark private skin unavailable; Sinister Mark fallback retained: " + maskError.Message);
                }
                // In Unity's CullMode, 0 is Off, so both faces of these two skins render.
                for (int i = 2; i <= 3; i++)
                    if (skinAssets[i].Material.HasProperty("_Cull")) skinAssets[i].Material.SetInt("_Cull", 0);

                // The fifth skin is optional.
                if (AssetFiles.Exists(Path.Combine(privateDirectory.Value, "mohawkmark_runtime.rxm")))
                {
                    // On failure the slot stays null, so HasMohawk is false and EnsureVisual falls
                    // back to baseAsset for that index.
                    try { skinAssets[InvincibleSkins.MohawkIndex] = PrivateModelAsset.Load(shader, privateDirectory.Value, "mohawkmark"); }
                    catch (Exception mohawkError) { Debug.LogWarning("Mohawk Mark preview unavailable: " + mohawkError.Message); }
                }

                string portraitPath = Path.Combine(privateDirectory.Value, "invincible_gtg_portrait.png");
                // The gtg-named portrait is preferred; the plain portrait file is tried only when
                // it is absent.
                if (!AssetFiles.Exists(portraitPath)) portraitPath = Path.Combine(privateDirectory.Value, "invincible_portrait.png");
                if (AssetFiles.Exists(portraitPath))
                {
                    // LoadImage replaces the 2x2 size with the decoded image's dimensions.
                    Portrait = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // On a decode failure Portrait is reset to null, so callers see no portrait
                    // rather than a blank texture.
                    if (!ImageConversion.LoadImage(Portrait, AssetFiles.ReadAllBytes(portraitPath))) Portrait = null;
                }
                // Reached even when the portrait and the mohawk skin are absent.
                return true;
            }
            catch (Exception error)
            {
                // Logging makes a missing/bad bundle obvious in the launch log
                // without crashing the remaining mod.
                Debug.LogWarning("Invincible private model unavailable; retaining native fallback: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// body stays null on display objects. Later code uses this to tell a display from a
        /// playing character. The per-skin asset swap happens in EnsureVisual.
        /// </summary>
        private void Awake()
        {
            asset = baseAsset;
            body = GetComponent<CharacterBody>();
            flight = GetComponent<FlightController>();
            machines = GetComponents<EntityStateMachine>();
        }

        private void Start()
        {
            if (asset == null) return;
            // This is the map for the base asset; EnsureVisual rebuilds it for the selected skin.
            for (int i = 0; i < asset.Clips.Length; i++) clips[asset.Clips[i].Name] = i;
            healthBefore = body && body.healthComponent ? body.healthComponent.health : 0f;
            EnsureVisual();
        }

        /// <summary>
        /// Unity calls OnEnable before Start, so on first enable bones is null and EnsureVisual
        /// plays the entrance. This branch only replays it when a display object is re-enabled
        /// after a rig exists.
        /// </summary>
        private void OnEnable()
        {
            if (!body && bones != null)
            {
                BeginSelectionAudio();
                Select("GTG_landing", false, false);
                // Forces a restart even when GTG_landing was already current and Select returned
                // early.
                clipTime = 0f;
                Debug.Log("INVINCIBLE_DISPLAY_ENTRANCE replay GTG_landing");
            }
        }

        private bool BeginSelectionAudio()
        {
            // The preview controller is searched in parents; with none, a null networkUser is
            // passed.
            return InvincibleSelectionAudio.Begin(transform.position, GetComponentInParent<CharacterSelectSurvivorPreviewDisplayController>()?.networkUser);
        }

        /// <summary>
        /// Rebuilds only when the model transform or the selected skin changed. On a skin change on
        /// the same model, the current clip, time, loop and combat flags are carried over so the
        /// animation continues.
        /// </summary>
        private void EnsureVisual()
        {
            ModelLocator locator = GetComponent<ModelLocator>();
            // The ModelLocator's transform is preferred; otherwise the first CharacterModel in
            // children, including inactive ones.
            Transform modelTransform = locator && locator.modelTransform ? locator.modelTransform : GetComponentInChildren<CharacterModel>(true)?.transform;
            if (modelTransform == null) return;
            int selectedSkin = InvincibleSkins.Selected(modelTransform);
            if (modelTransform == currentModel && selectedSkin == skinIndex) return;
            // A rig exists and the model is unchanged, meaning only the skin changed.
            bool preserve = pivot && modelTransform == currentModel;
            string existingClip = preserve ? CurrentClip : null;
            // Captured before Select resets clipTime, loop and combatClip.
            float existingTime = clipTime;
            bool existingLoop = loop;
            bool existingCombat = combatClip;
            if (modelTransform != currentModel)
            {
                // The renderer and animator lists are refreshed only for a new model.
                sourceRenderers = modelTransform.GetComponentsInChildren<Renderer>(true)
                    .Where(r => r is SkinnedMeshRenderer || r is MeshRenderer).ToArray();
                sourceAnimators = modelTransform.GetComponentsInChildren<Animator>(true);
            }

            skinIndex = selectedSkin;
            asset = skinAssets[skinIndex] ?? baseAsset;
            if (pivot)
            {
                // Destroy takes effect at the end of the frame; deactivating first hides the old
                // rig at once.
                pivot.gameObject.SetActive(false);
                Destroy(pivot.gameObject);
            }
            // This instance owns the mesh copy, so it is destroyed along with the old rig.
            if (ownedMesh) Destroy(ownedMesh);
            clips.Clear();
            for (int i = 0; i < asset.Clips.Length; i++) clips[asset.Clips[i].Name] = i;
            currentModel = modelTransform;
            pivot = new GameObject("InvincibleGTGVisual").transform;
            pivot.SetParent(modelTransform, false);
            var heightAsset = asset;
            SurvivorHeight.Apply(pivot, heightAsset.Mesh, heightAsset.BoneNames, 71f * visualScale.Value,
                !body, transform, SurvivorHeight.IdleSole(heightAsset, body ? "GTG_idle_collection" : "GTG_landing", !body, "GTG_idle"));
            bones = new Transform[asset.BoneNames.Length];
            // Cleared because every bone transform is replaced below.
            walkMap = null;
            blendFrom = new Pose[bones.Length];
            boneMap.Clear();
            // Parents must precede children in the asset's bone order, since
            // bones[asset.Parents[i]] must already exist. A negative parent index roots the bone
            // under the pivot.
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = new GameObject(asset.BoneNames[i]).transform;
                bone.SetParent(asset.Parents[i] < 0 ? pivot : bones[asset.Parents[i]], false);
                bone.localPosition = asset.Rest[i].Position;
                bone.localRotation = asset.Rest[i].Rotation;
                bones[i] = bone;
                boneMap[asset.BoneNames[i]] = bone;
            }
            // Array.IndexOf yields -1 when the rig has no Hips bone.
            hips = Array.IndexOf(asset.BoneNames, "Hips");
            // Taken while every bone is at rest, so the mesh, expressed in pivot space, renders
            // unchanged in the rest pose.
            Matrix4x4[] bindPoses = bones.Select(b => b.worldToLocalMatrix * pivot.localToWorldMatrix).ToArray();
            // Instantiate copies the mesh, so the bindpose and UV edits never touch the shared
            // asset mesh.
            ownedMesh = UnityEngine.Object.Instantiate(asset.Mesh);
            ownedMesh.bindposes = bindPoses;
            if (skinIndex == 3) SplitOmniBloodUVs(ownedMesh);
            skin = pivot.gameObject.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = ownedMesh;
            skin.sharedMaterial = asset.Material;
            skin.bones = bones;
            // Assumes at least one bone and treats bone 0 as the root.
            skin.rootBone = bones[0];
            skin.updateWhenOffscreen = true;
            // An oversized direct-renderer bound prevents the GTG mesh from
            // popping away on pitch/roll.
            skin.localBounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(4f, 5f, 4f));
            PrepareCapeRig();
            characterModel = modelTransform.GetComponent<CharacterModel>() ?? modelTransform.GetComponentInChildren<CharacterModel>(true);
            // RegisterRenderer needs characterModel and skin set above; RemapAttachments needs
            // boneMap and currentModel.
            RegisterRenderer();
            RemapAttachments();
            foreach (Animator animator in sourceAnimators)
            {
                // Disabling the native animators stops their pose output; fireEvents off also
                // suppresses their animation events.
                animator.fireEvents = false;
                animator.enabled = false;
            }
            // For display objects only, native particles and trails are stopped, cleared and
            // hidden.
            if (!body)
            {
                foreach (ParticleSystem ps in modelTransform.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.playOnAwake = false;
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ps.gameObject.SetActive(false);
                }
                foreach (TrailRenderer trail in modelTransform.GetComponentsInChildren<TrailRenderer>(true))
                    trail.enabled = false;
            }
            bool playEntrance = !body && !preserve;
            if (playEntrance) BeginSelectionAudio();
            // A preserved rig keeps its clip and flags. Otherwise play uses looping GTG_idle and a
            // display plays GTG_landing once; combat is carried over only when preserved.
            Select(preserve ? existingClip : body ? "GTG_idle" : "GTG_landing",
                preserve ? existingLoop : body, preserve && existingCombat);
            // Restores the captured time after Select zeroed it.
            if (preserve)
                clipTime = existingTime;
            else
                clipTime = body || playEntrance ? 0f
                    : (asset.Clips[clipIndex].Frames.Length - 1f) / asset.Clips[clipIndex].Fps;
            if (playEntrance) Debug.Log("INVINCIBLE_DISPLAY_ENTRANCE start GTG_landing duration=2.7s");
            blendAge = 0.14f;
            // Poses the new bones immediately, before the first Update.
            ApplyPose(0f);
            Debug.Log("INVINCIBLE_VISUAL owner=" + name + " vertices=" + ownedMesh.vertexCount +
                " bones=" + bones.Length + " clips=" + asset.Clips.Length +
                " skin=" + InvincibleSkins.Names[skinIndex] + " nativeAnimatorDisabled=True");
        }

        /// <summary>
        /// Points the native ChildLocator's named entries at the new bones, so lookups by those
        /// names follow the rig. The array is cloned and written back through the ChildPairs
        /// reflection field.
        /// </summary>
        private void RemapAttachments()
        {
            ChildLocator locator = currentModel.GetComponent<ChildLocator>() ?? currentModel.GetComponentInChildren<ChildLocator>(true);
            if (!locator || ChildPairs == null) return;
            var pairs = ((ChildLocator.NameTransformPair[])ChildPairs.GetValue(locator));
            var map = new Dictionary<string, string>
            {
                ["Pelvis"] = "Hips",
                ["Stomach"] = "Spine",
                ["Chest"] = "Chest",
                ["Head"] = "Head"
            };
            // Builds keys such as "CalfL" → "Shin.L" and "LowerArmR" → "Forearm.R".
            foreach (string side in new[] { "L", "R" })
                foreach (var limb in new[] { ("UpperArm", "UpperArm"), ("LowerArm", "Forearm"), ("Hand", "Hand"), ("Thigh", "Thigh"), ("Calf", "Shin"), ("Foot", "Foot") })
                    map[limb.Item1 + side] = limb.Item2 + "." + side;
            var remapped = (ChildLocator.NameTransformPair[])pairs.Clone();
            for (int i = 0; i < remapped.Length; i++)
            {
                // Entries without a mapping, or whose target bone is missing, keep their original
                // transform.
                if (map.TryGetValue(remapped[i].name, out string target) && boneMap.TryGetValue(target, out Transform bone))
                    remapped[i].transform = bone;
                // Each muzzle gets a new marker at its hand's origin, so the rig requires Hand.L
                // and Hand.R. Old markers sit under old bones and go away with the old pivot.
                if (remapped[i].name == "MuzzleLeft" || remapped[i].name == "MuzzleRight")
                {
                    Transform hand = boneMap[remapped[i].name == "MuzzleLeft" ? "Hand.L" : "Hand.R"];
                    Transform marker = new GameObject(remapped[i].name + "_GTG").transform;
                    marker.SetParent(hand, false);
                    remapped[i].transform = marker;
                }
            }
            ChildPairs.SetValue(locator, remapped);
        }

        /// <summary>
        /// Replaces the renderer list with only this skinned renderer, so the native renderers are
        /// no longer handled by the CharacterModel. forceUpdate makes it refresh; the call is
        /// skipped if skin is already the sole entry.
        /// </summary>
        private void RegisterRenderer()
        {
            if (!characterModel || !skin) return;
            RoR2.CharacterModel.RendererInfo[] existing = characterModel.baseRendererInfos;
            if (existing.Length == 1 && existing[0].renderer == skin) return;

            RoR2.CharacterModel.RendererInfo info = new RoR2.CharacterModel.RendererInfo
            {
                renderer = skin,
                defaultMaterial = asset.Material,
                defaultShadowCastingMode = ShadowCastingMode.On
            };
            characterModel.baseRendererInfos = new[] { info };
            characterModel.forceUpdate = true;
        }

        /// <summary>
        /// Unknown names fall back to GTG_idle, which must exist. A repeat request with the same
        /// clip and flags is ignored once clipTime is past 0. This lets Update call it every frame
        /// without restarting: the first call sets time 0, Update adds deltaTime, and later calls
        /// return early.
        /// </summary>
        private void Select(string name, bool looping, bool combat)
        {
            if (!clips.TryGetValue(name, out int newIndex)) newIndex = clips["GTG_idle"];
            if (clipIndex == newIndex && loop == looping && combatClip == combat && clipTime > 0f) return;
            // Computed before clipIndex changes, so CurrentClip is still the outgoing clip.
            recoveringFromBarrage = !combat && CurrentClip == BarrageClip;
            if (name == BarrageClip) CaptureBarrageGaze();
            // The current pose is snapshotted so the new clip can blend from it.
            for (int i = 0; i < bones.Length; i++)
                blendFrom[i] = new Pose { Position = bones[i].localPosition, Rotation = bones[i].localRotation };
            clipIndex = newIndex;
            clipTime = 0f;
            blendAge = 0f;
            loop = looping;
            combatClip = combat;
        }

        /// <summary>
        /// A clip ends at its last frame's time, (frames - 1) / fps; 31 frames at 30 fps finish at
        /// 1.0 s.
        /// </summary>
        private bool Finished => clipTime >= (asset.Clips[clipIndex].Frames.Length - 1f) / asset.Clips[clipIndex].Fps;

        private void Update()
        {
            if (asset == null || bones == null || deathRagdollStarted) return;
            impactPause = Mathf.Max(0f, impactPause - Time.deltaTime);
            if (impactPause <= 0f)
                clipTime += Time.deltaTime * (combatClip && body && CurrentClip != "ROI_Stomp" && CurrentClip != "ROI_BlueHeadbutt" &&
                     CurrentClip != "ROI_MeteorDive" && CurrentClip != "ROI_MeteorImpact" ?
                     Mathf.Clamp(body.attackSpeed, 0.5f, 2f) * (GetComponent<HumanAdrenaline>()?.IsRush == true ? 1.1f : 1f) : 1f);
            blendAge += Time.deltaTime;
            // These helpers also run for display objects, which stop at the body check below.
            UpdateFallLanding();
            UpdateGroundWalk();
            UpdateStandingIdle(Time.deltaTime);
            if (!body) return;

            if (body.healthComponent && !body.healthComponent.alive)
            {
                // When the ragdoll does not start, a one-shot fall clip plays instead; returning
                // keeps later checks from overriding it.
                if (!BeginDeathRagdoll()) Select("GTG_fall_to_ground", false, false);
                return;
            }
            var assault = machines.Select(m => m.state).OfType<ViltrumiteAssault>().FirstOrDefault();
            // Returns to idle once, on the frame the assault state ends.
            if (wasAssault && assault == null) Select("GTG_idle", true, false);
            wasAssault = assault != null;
            // Stun and freeze win over every skill clip checked below.
            if (machines.Any(m => m.state is EntityStates.StunState || m.state is EntityStates.FrozenState))
            {
                Select("GTG_stun", true, false);
                return;
            }
            bool headbutting = machines.Any(m => m.state is ViltrumiteHeadbutt || m.state is HeadbuttCharge);
            // Resets to idle only if the headbutt clip is still showing when both headbutt states
            // end.
            if (wasHeadbutting && !headbutting && CurrentClip == "GTG_Blue_passive2_end")
                Select("GTG_idle", true, false);
            wasHeadbutting = headbutting;

            // From here, each check returns, so the first match wins: blitz, grounded meteor aim,
            // meteor strike, meteor impact, assault, grasp, release, barrage, headbutt, dash, dash
            // launch.
            var blitz = machines.Select(m => m.state).OfType<ViltrumiteBlitz>().FirstOrDefault();
            if (blitz != null) { Select(blitz.AnimationClip, false, true); return; }
            var meteorAim = machines.Select(m => m.state).OfType<MeteorLaunchAim>().FirstOrDefault();
            if (meteorAim != null && meteorAim.GroundedEntry) { Select("GTG_idle", true, true); return; }
            var stomp = machines.Select(m => m.state).OfType<MeteorStrike>().FirstOrDefault();
            if (stomp != null) { Select(stomp.IsAirborne ? "ROI_MeteorDive" : "ROI_Stomp", false, true); return; }
            var meteorImpact = machines.Select(m => m.state).OfType<MeteorImpact>().FirstOrDefault();
            if (meteorImpact != null) { Select(meteorImpact.Airborne ? "ROI_MeteorImpact" : "ROI_Stomp", false, true); return; }
            if (assault != null) { Select(assault.AnimationClip, false, true); return; }
            var grasp = machines.Select(m => m.state).OfType<CrushingGrasp>().FirstOrDefault();
            if (grasp != null)
            {
                string graspClip = grasp.PresentationPhase switch
                {
                    GraspPresentation.HeldImpact => "GTG_idle",
                    GraspPresentation.ThrowRelease => "GTG_attack_B",
                    _ => "ROI_GrabDive"
                };
                // Held phases loop; only the throw release plays once.
                Select(graspClip, grasp.PresentationPhase != GraspPresentation.ThrowRelease, true);
                return;
            }
            var releasedGrasp = machines.Select(m => m.state).OfType<GraspRelease>().FirstOrDefault();
            if (releasedGrasp != null)
            {
                // A slam or animated throw holds looping idle; otherwise the reach clip plays
                // once.
                bool objectThrow = releasedGrasp.Slam || releasedGrasp.AnimatedThrow;
                Select(objectThrow ? "GTG_idle" : "ROI_GrabReach", objectThrow, true);
                return;
            }
            if (machines.Any(m => m.state is HyperspeedBarrage)) { Select(BarrageClip, true, true); return; }
            if (machines.Select(m => m.state).OfType<ViltrumiteHeadbutt>().Any() ||
                machines.Any(m => m.state is HeadbuttCharge)) { Select("GTG_Blue_passive2_end", false, true); return; }
            var dash = machines.Select(m => m.state).OfType<SupersonicDash>().FirstOrDefault();
            // The flight charge pose uses idle as a non-combat clip, so attack speed does not
            // scale it.
            if (dash != null) { bool flightChargePose = dash.UseFlightChargePose; Select(flightChargePose ? "GTG_idle" : "GTG_ability_anticipation", true, !flightChargePose); return; }
            if (machines.Any(m => m.state is SupersonicDashLaunch)) { Select(flight && flight.IsFlying || !body.characterMotor.isGrounded ? "ROI_FlightStreamlined" : "GTG_dash", true, true); return; }

            // The flight machine is skipped. Every other machine's state is recorded each frame,
            // so each change is seen once. The clip is chosen from the state's type name; other
            // skills alternate A and B (counter 0 → A, 1 → B).
            foreach (EntityStateMachine machine in machines)
            {
                if (machine.customName == "ROI_Flight") continue;
                EntityState state = machine.state;
                bool stateChanged = !lastStates.TryGetValue(machine, out EntityState previous) || previous != state;
                lastStates[machine] = state;
                if (state is not BaseSkillState) continue;
                // A new skill state does not interrupt a running combat clip; its change is still
                // consumed because lastStates was updated above.
                if (!stateChanged || combatClip && !Finished) continue;
                string typeName = state.GetType().Name;
                Select(typeName.Contains("Dodge") ? "GTG_dash" :
                    typeName.Contains("Barrage") || typeName.Contains("FMJ") ? "GTG_passive_1" :
                    alternatingAttack++ % 2 == 0 ? "GTG_attack_A" : "GTG_attack_B", false, true);
            }
            if (ApplyLandingSelection()) return;

            if (SelectGroundTakeoff()) return;
            // A one-shot clip plays out before the grounded fallback below.
            if (!loop && !Finished) return;
            bool grounded = body.characterMotor && body.characterMotor.isGrounded;
            // GTG_recover_to_ground plays only on the landing frame, when not flying and both the
            // legacy walk asset and hover movement are off.
            if (!wasGrounded && grounded && (flight == null || !flight.IsFlying) &&
                henryWalk == null && !groundedHoverMovement.Value)
                Select("GTG_recover_to_ground", false, false);
            else if (flight != null && flight.IsFlying) Select("GTG_idle", true, false);
            else if (!grounded) Select("GTG_idle", true, false);
            else Select("GTG_idle", true, false);
            // Early returns above skip this line, so wasGrounded updates only on frames that reach
            // the fallback.
            wasGrounded = grounded;
        }
    }
}
