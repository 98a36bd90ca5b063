/*
 * Runs the example's start (plug-ins, content load and a run) with XDG_DATA_HOME pointed at either
 * the repository's assets folder of placeholder files or a fresh temp folder. It then steps the
 * game at 50 frames a second and inspects the player's body. Forget clears the static caches kept
 * by the visual controller, icon loader and reference audio, and runs before and after every test.
 * With placeholders the tests check the rig, clips, skins, blood overlay, icons and posted sounds.
 * Without them they check the stock look, the fallback icon and silence.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Invincible.Example;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace Invincible.Tests;

/// The private model, skins, blood, icons and audio, each played from the plug-in's start as the example plays it,
/// with the placeholders under assets/ and without them.
public class VisualJobTests : IDisposable
{
    /// <summary>
    /// Reaches by reflection the private static fields and property that Forget resets.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Four levels up from the test binaries' folder; Start gives it to XDG_DATA_HOME when
    /// placeholders are wanted, and Asset reads expected data from it.
    /// </summary>
    static readonly string assets = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../assets"));
    /// <summary>
    /// A per-test folder used as the plug-ins' config root and, without placeholders, as the data
    /// home; Dispose deletes it.
    /// </summary>
    readonly string config = Path.Combine(Path.GetTempPath(), "visual-" + Guid.NewGuid());
    /// <summary>
    /// Saved so Dispose can put the process-wide variable back.
    /// </summary>
    readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    Session session;

    public VisualJobTests() { EngineLoop.Reset(); Forget(); }

    public void Dispose()
    {
        EngineLoop.Reset();
        Forget();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome);
        if (Directory.Exists(config)) Directory.Delete(config, true);
    }

    /// <summary>
    /// Computed on each use through the session, so these follow the player's current body and
    /// model.
    /// </summary>
    CharacterBody Body => session.player.GetBody();
    InvincibleVisualController Visual => Body.GetComponent<InvincibleVisualController>();
    Transform Model => Body.modelLocator.modelTransform;
    /// <summary>
    /// Takes the first match anywhere under the visual rig, not only among direct children, and
    /// throws if no bone has that name.
    /// </summary>
    Transform Bone(string name) => Model.Find("InvincibleGTGVisual").GetComponentsInChildren<Transform>().First(t => t.name == name);
    /// <summary>
    /// Degrees between two rotations: twice the arc cosine of the absolute dot product. The
    /// absolute value treats q and -q as one rotation, and Min stops rounding just above 1 from
    /// making acos NaN. Rotations 90 degrees apart have a dot of about 0.7071, whose arc cosine is
    /// 45 degrees, doubled to 90.
    /// </summary>
    static double Angle(Quaternion a, Quaternion b) => 2 * Math.Acos(Math.Min(1f, Math.Abs(Quaternion.Dot(a, b)))) * 180 / Math.PI;
    /// <summary>
    /// Reads a named asset straight from the placeholder folder and serves as the expected pose and
    /// clip data.
    /// </summary>
    static PrivateModelAsset.Data Asset(string name) =>
        PrivateModelAsset.Load(Shader.Find("HGStandard"), Path.Combine(assets, "RiskOfInvincible", "PrivateAssets", "InvincibleGTG"), name);

    /// The private model and the icons load once per process, the reference audio keeps its retry and cooldown clocks
    /// across engine resets and the signed-in users stay (the game starts each once, with a clock that never goes
    /// back): forgotten before and after each test, so no test sees another's (the whole model, not only its load flag:
    /// a later failed load keeps the last loaded asset, and the next start would take it).
    internal static void Forget()
    {
        var visual = typeof(InvincibleVisualController);
        visual.GetField("loadAttempted", Hidden).SetValue(null, false);
        visual.GetField("baseAsset", Hidden).SetValue(null, null);
        // Array.Clear empties the entries in place and leaves the static array and its length as
        // they are.
        Array.Clear((Array)visual.GetField("skinAssets", Hidden).GetValue(null));
        visual.GetProperty("Portrait", Hidden).SetValue(null, null);
        ((IDictionary)typeof(InvincibleSkillIcons).GetField("icons", Hidden).GetValue(null)).Clear();
        typeof(ReferenceSfx).GetField("nextLoad", Hidden).SetValue(null, 0f);
        ((IDictionary)typeof(ReferenceSfx).GetField("nextSound", Hidden).GetValue(null)).Clear();
        LocalUserManager.ClearUsers();
        // Tests match the log and the Wwise record by content, so both must start empty.
        Debug.messages.Clear();
        AkSoundEngine.Record.Clear();
    }

    /// The plug-in's start, content load and a run, as the example does it.
    void Start(bool placeholders, int skin = 0, Dictionary<SkillSlot, int> loadout = null, params string[] enemies)
    {
        // The placeholder choice is made only through this variable; the plug-ins get the same
        // config folder either way.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", placeholders ? assets : config);
        Host.StartGame();
        Host.StartPlugins(config);
        ContentManager.LoadContentPacks();
        // A missing loadout becomes an empty one; the skin index and enemy names pass straight
        // through.
        session = Host.StartRun("ROI_Invincible", loadout ?? new(), skin, enemies, true);
    }

    void Play(float seconds, params string[] held)
    {
        // Frames are seconds times 50, rounded: 0.1 s is 5 steps and 0.3 s is 15, each stepped
        // with the given inputs held and Vector3.forward.
        for (var frame = 0; frame < Mathf.RoundToInt(seconds * 50f); frame++) Host.Step(session, new HashSet<string>(held), Vector3.forward);
    }

    [Fact]
    public void ThePrivateModelPlaysTheBodysStateOnItsRigWithTheStockModelHidden()
    {
        // Skin 2, the primary slot's second variant and one BeetleMaster; half a second leaves the
        // body in its idle clip.
        Start(true, 2, new() { [SkillSlot.Primary] = 1 }, "BeetleMaster");
        Play(0.5f);
        Equal("GTG_idle", Visual.CurrentClip);
        var rig = Model.Find("InvincibleGTGVisual").GetComponent<SkinnedMeshRenderer>();
        // The rig is the only renderer the CharacterModel drives. Every other renderer, inactive
        // ones included, is switched off, so only the private model shows.
        Same(rig, Model.GetComponent<CharacterModel>().baseRendererInfos.Single().renderer);
        All(Model.GetComponentsInChildren<Renderer>(true).Where(r => r != rig), r => False(r.enabled));
        var cape = Asset("capevincible");
        var capeRoot = Array.IndexOf(cape.BoneNames, "Cape_c_02SHJnt");
        // After half a second of idle the cape root has turned more than 1 degree from the asset's
        // rest pose, so the cape is being posed rather than left at rest.
        True(Angle(cape.Rest[capeRoot].Rotation, Bone("Cape_c_02SHJnt").localRotation) > 1f);

        Play(1f, "forward");
        // Holding primary for 0.3 s after a second of moving plays the barrage clip with both fist
        // trails emitting; a second without input brings back idle.
        Play(0.3f, "primary");
        Equal("ROI_BlueBarrage", Visual.CurrentClip);
        Equal(2, Model.GetComponentsInChildren<TrailRenderer>().Count(t => t.name == "Barrage fist motion blur" && t.emitting));
        Play(1f);
        Equal("GTG_idle", Visual.CurrentClip);
        Play(0.5f, "utility");
        Equal("GTG_ability_anticipation", Visual.CurrentClip);
        // After half a second of holding utility the Chest bone still matches frame 0 of the
        // anticipation clip within 0.1 degree.
        var charge = cape.Clips.Single(c => c.Name == "GTG_ability_anticipation").Frames[0][Array.IndexOf(cape.BoneNames, "Chest")];
        True(Angle(charge.Rotation, Bone("Chest").localRotation) < 0.1f);

        // Zero health kills the body. The death corpse then holds the same rig renderer, not a
        // copy, the CharacterModel's renderer list is empty, and no renderer under the model is
        // enabled. The corpse check uses Unity's object truth test, which fails for null and
        // destroyed objects.
        Body.healthComponent.Networkhealth = 0f;
        Play(0.1f);
        var corpse = Visual.DeathCorpse;
        True(corpse && corpse.GetComponentInChildren<SkinnedMeshRenderer>() == rig);
        Empty(Model.GetComponent<CharacterModel>().baseRendererInfos);
        All(Model.GetComponentsInChildren<Renderer>(true), r => False(r.enabled));
    }

    [Fact]
    public void SkinsAreRegisteredWithTheirUnlockablesAndTheModelIsRebuiltForTheSelectedOne()
    {
        // Skin 3 is Omni-Mark, whose blood atlas split changes the mesh checked below.
        Start(true, 3);
        var skins = Model.GetComponent<ModelSkinController>().skins;
        // Display names come back through Language in InvincibleSkins.Names order. The default
        // skin has no unlockable, and each of the other four has its own.
        Equal(InvincibleSkins.Names, skins.Select(s => Language.GetString(s.nameToken)));
        Equal(new[] { null, "ROI.Skins.Invincible.BlueSuit", "ROI.Skins.Invincible.Sinister", "ROI.Skins.Invincible.OmniMark", "ROI.Skins.Invincible.Mohawk" },
            skins.Select(s => s.unlockableDef ? s.unlockableDef.cachedName : null));
        Play(0.1f);
        Equal(3, InvincibleSkins.Selected(Model));
        // Omni-Mark splits the blood atlas by side: the two vertices the placeholder's quad shares across x = 0 are copied.
        Equal(Asset("omnimark").Mesh.vertexCount + 2, Model.Find("InvincibleGTGVisual").GetComponent<SkinnedMeshRenderer>().sharedMesh.vertexCount);

        // Clearing the log first means the single INVINCIBLE_VISUAL line counted comes from this
        // switch. Exactly one rig afterwards shows the rebuild replaces the old one instead of
        // adding a second.
        Debug.messages.Clear();
        Model.GetComponent<ModelSkinController>().ApplySkin(1);
        Play(0.1f);
        Equal(1, InvincibleSkins.Selected(Model));
        Single(Debug.messages, m => m.message.StartsWith("INVINCIBLE_VISUAL") && m.message.Contains("skin=Blue Suit Mark"));
        Single(Model.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name == "InvincibleGTGVisual");
    }

    [Fact]
    public void TheBloodOverlayRisesAsHealthFallsAndFadesAsItRecovers()
    {
        Start(true);
        Play(0.2f);
        var overlays = Model.GetComponent<CharacterModel>().temporaryOverlays;
        Empty(overlays);
        var health = Body.healthComponent;
        // At 40% health the overlay appears and rises over time rather than jumping. After 0.1 s
        // its alpha is still between 0.15 and 0.3, and a second later it is within 0.01 of
        // BloodiedMath.Target.
        health.Networkhealth = health.fullHealth * 0.4f;
        Play(0.1f);
        var overlay = Single(overlays);
        float Amount() => overlay.materialInstance.GetColor("_TintColor").a;
        InRange(Amount(), 0.15f, 0.3f);
        Play(1f);
        var wounded = Amount();
        InRange(wounded - BloodiedMath.Target(health.combinedHealthFraction), -0.01f, 0.01f);
        var atlas = overlay.originalMaterial.GetTexture("_MainTex");
        // The overlay samples the 2048 by 1024 blood atlas from the placeholder folder.
        Equal((2048, 1024), (atlas.width, atlas.height));
        // Back at full health the alpha fades gradually, to 30 to 45 percent of the wounded value
        // after 0.6 s, and five more seconds remove the overlay.
        health.Networkhealth = health.fullHealth;
        Play(0.6f);
        InRange(Amount() / wounded, 0.3f, 0.45f);
        Play(5f);
        Empty(overlays);

        // A model folder without the blood atlas: a warning, and the wounds show no overlay.
        InvincibleBloodOverlay.Shutdown();
        InvincibleBloodOverlay.Initialize(config, Shader.Find("Hopoo Games/FX/Cloud Remap"));
        health.Networkhealth = health.fullHealth * 0.2f;
        Play(0.5f);
        Empty(overlays);
        Contains(Debug.messages, m => m.message == "Optional Mark blood overlay unavailable: " + Path.Combine(config, "invincible_blood.png"));
    }

    [Fact]
    public void SkillAndBuffIconsComeFromThePrivatePngsSquared()
    {
        Start(true);
        // Only the survivor's own content pack, found by its identifier.
        var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == "RiskOfInvincible.Invincible");
        // Every variant's icon from every skill family comes first, then the two named buffs'
        // icons in pack order: seven skill defs plus two buffs make nine.
        var icons = pack.skillFamilies.SelectMany(f => f.variants).Select(v => v.skillDef.icon)
            .Concat(pack.buffDefs.Where(b => b.name is "ROI_Unbreakable" or "ROI_AdrenalineLock").Select(b => b.iconSprite)).ToList();
        Equal(9, icons.Count);
        // Each placeholder PNG loads as a 2 by 2 texture, so all nine icons are square.
        All(icons, icon => Equal((2, 2), (icon.texture.width, icon.texture.height)));
        // Index 7 is the first of the two buff icons, since the seven skill icons come first.
        Equal("ROI_MarkSkill_ShieldedFury", icons[7].texture.name);
        // The placeholder's blue pixel turns gold on the shield icon, its grey one stays; the padding row is clear.
        var pixels = icons[7].texture.GetPixels32();
        Color.RGBToHSV(pixels[0], out var hue, out _, out _);
        Equal((0.125f, new Color32(128, 128, 128, 255), (byte)0, (byte)0), ((float)Math.Round(hue, 3), pixels[1], pixels[2].a, pixels[3].a));
    }

    [Fact]
    public void TheReferenceBankSelectionEntranceHeadbuttAndFlightSoundsArePosted()
    {
        // Matches record lines that start with "post " and contain " on " followed by the given
        // text.
        bool Posted(string line, string emitter) => line.StartsWith("post ") && line.Contains($" on {emitter}");
        Start(true, 0, new() { [SkillSlot.Secondary] = 1 }, "BeetleMaster");
        // At start the reference bank reports its clip and category counts and the Wwise engine.
        Contains(Debug.messages, m => m.message == "INVINCIBLE_REFERENCE_AUDIO clips=1 categories=1 engine=Wwise");
        // There is exactly one entrance post. The last word of its line is the playing id, and the
        // record must also hold a stop for that id with a 200 ms fade.
        var entrance = Single(AkSoundEngine.Record, line => Posted(line, "ROI_Entrance_2D -> playing "));
        Contains("rtpc ROI_Volume=85 on ROI_Entrance_2D", AkSoundEngine.Record);
        Contains($"stop playing {entrance.Split(' ').Last()} fade 200 ms", AkSoundEngine.Record);

        // Cleared so the checks below see only sounds from the steps that follow.
        AkSoundEngine.Record.Clear();
        Play(1f, "forward");
        Play(0.6f, "primary");
        Contains(AkSoundEngine.Record, line => Posted(line, "ROI_ReferenceSfx_punch -> playing "));
        // Punches post on their own emitter at volume 70.
        Contains("rtpc ROI_Volume=70 on ROI_ReferenceSfx_punch", AkSoundEngine.Record);
        // The secondary slot holds its second variant here, so holding it 0.4 s and then letting
        // go for 0.6 s must post the heavy body impact.
        Play(0.4f, "secondary");
        Play(0.6f);
        Contains(AkSoundEngine.Record, line => Posted(line, "ROI_HeavyBodyImpact_2D"));
        // A jump, forward flight, then sprinting forward post the takeoff, boost and wind sounds.
        Play(0.4f, "jump");
        Play(1f, "forward");
        Play(1f, "forward", "sprint");
        foreach (var sound in new[] { "FlightTakeoff", "FlightBoost", "FlightWind" })
            Contains(AkSoundEngine.Record, line => Posted(line, $"ROI_{sound}_2D"));
    }

    [Fact]
    public void WithoutThePlaceholdersTheStockLookStaysAndEverySoundIsSilent()
    {
        // The data home here is the fresh config folder, so none of the private files exist and
        // each loader logs a warning.
        Start(false, 0, null, "BeetleMaster");
        foreach (var warning in new[] { "Invincible private model unavailable; retaining native fallback", "Private reference audio unavailable",
                     "Private sound Entrance unavailable", "Private sound HeavyBodyImpact unavailable" })
            Contains(Debug.messages, m => m.type == LogType.Warning && m.message.StartsWith(warning));
        Play(1f, "forward");
        Play(0.6f, "primary");
        // No visual controller or blood overlay is added and every renderer stays on. Four skins
        // are listed, one fewer than with placeholders, yet the Mohawk unlockable is still in the
        // catalog.
        Null(Visual);
        Null(Body.GetComponent<InvincibleBloodOverlay>());
        All(Model.GetComponentsInChildren<Renderer>(true), r => True(r.enabled));
        Equal(4, Model.GetComponent<ModelSkinController>().skins.Length);
        NotNull(UnlockableCatalog.GetUnlockableDef("ROI.Skins.Invincible.Mohawk"));
        // Every slot's skill falls back to one shared sprite whose texture is Commando's body
        // icon.
        var fist = InvincibleSkillIcons.Fallback;
        Equal("texCommandoBodyIcon", fist.texture.name);
        All(new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special }, slot => Same(fist, Body.skillLocator.GetSkill(slot).skillDef.icon));
        // No sound is posted at all, so missing audio stays silent.
        DoesNotContain(AkSoundEngine.Record, line => line.StartsWith("post"));
    }
}
