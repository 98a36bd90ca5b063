using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RiskOfInvincible.Audio;
using RiskOfInvincible.Visuals.GtgVfx;
using UnityEngine;

namespace Invincible.Tests;

/// The placeholders under assets/ (XDG_DATA_HOME pointed at it) and the readers of the private files.
public class PrivateAssetTests : IDisposable
{
    static readonly string assets = Assets();
    readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "none-" + Guid.NewGuid())).FullName;

    public PrivateAssetTests() { EngineLoop.Reset(); Home(assets); }
    public void Dispose() { EngineLoop.Reset(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome); Directory.Delete(empty, true); }

    internal static string Assets()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "assets", "RiskOfInvincible"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "assets");
    }

    static void Home(string path) => Environment.SetEnvironmentVariable("XDG_DATA_HOME", path);
    static string Gtg => Path.Combine(assets, "RiskOfInvincible", "PrivateAssets", "InvincibleGTG");
    static ConfigFile Config() => new(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg"), false);

    [Theory]
    [InlineData("invincible")]
    [InlineData("invincible_blue")]
    [InlineData("capevincible")]
    [InlineData("omnimark")]
    [InlineData("mohawkmark")]
    public void PlaceholderModelHasTheBonesAndClipsTheRigIndexes(string name)
    {
        var asset = PrivateModelAsset.Load(Shader.Find("HGStandard"), Gtg, name);
        foreach (var bone in new[] { "Hips", "Chest", "Clavicle.L", "UpperArm.R", "Armature_l_Arm_ElbowSHJnt", "Forearm.L", "Hand.R",
            "Thigh.L", "Shin.R", "Foot.L", "Foot.R", "Armature_r_Leg_ToeSHJnt" })
            Contains(bone, asset.BoneNames);
        var frames = asset.Clips.ToDictionary(c => c.Name, c => c.Frames.Length);
        foreach (var (clip, least) in new[] { ("GTG_idle", 97), ("GTG_landing", 31), ("GTG_dash", 2), ("ROI_FlightStreamlined", 2),
            ("GTG_idle_collection", 2), ("ROI_GrabReach", 1), ("GTG_attack_B", 36), ("GTG_recover_to_ground", 21) })
            True(frames[clip] >= least, clip);
        // About 1.8 m standing, feet at the ground.
        InRange(asset.Mesh.bounds.max.y - SurvivorHeight.IdleSole(asset, "GTG_idle_collection", false, "GTG_idle"), 1.7f, 1.9f);
    }

    [Fact]
    public void PlaceholderWalkPackMatchesThePlaceholderBones()
    {
        var walk = HenryWalkAsset.Load(Gtg, "Captain");
        var bones = PrivateModelAsset.Load(Shader.Find("HGStandard"), Gtg, "invincible").BoneNames;
        True(walk.Names.Length >= 15 && walk.Names.All(bones.Contains));
    }

    [Fact]
    public void FillSquarePadsTheShortSideAroundTheIcon()
    {
        var icon = new Texture2D(3, 1, TextureFormat.RGBA32, false) { name = "ROI_MarkSkill_X", wrapMode = TextureWrapMode.Clamp };
        icon.SetPixels32(new[] { new Color32(1, 0, 0, 255), new Color32(2, 0, 0, 255), new Color32(3, 0, 0, 255) });
        var square = SkillIconTexture.FillSquare(icon);
        Equal((3, 3, "ROI_MarkSkill_X", TextureWrapMode.Clamp), (square.width, square.height, square.name, square.wrapMode));
        Equal(new byte[] { 0, 0, 0, 1, 2, 3, 0, 0, 0 }, square.GetPixels32().Select(p => p.r).ToArray());
        Equal(6, square.GetPixels32().Count(p => p.a == 0));
        False(icon);
        Same(square, SkillIconTexture.FillSquare(square));
    }

    [Fact]
    public void SkillIconComesFromThePlaceholderElseTheFallback()
    {
        Equal("ROI_MarkSkill_Grasp", InvincibleSkillIcons.Get("Grasp").name);
        Home(empty);
        InvincibleSkillIcons.Fallback = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), Vector2.zero);
        Same(InvincibleSkillIcons.Fallback, InvincibleSkillIcons.Get("Meteor"));
    }

    [Fact]
    public void BloodAtlasPlaceholdersAreTheLeftRightSizeAndBlank()
    {
        foreach (var stem in new[] { "invincible", "invincible_blue", "capevincible", "omnimark", "mohawkmark" })
        {
            var atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            True(ImageConversion.LoadImage(atlas, File.ReadAllBytes(Path.Combine(Gtg, stem + "_blood.png")), true));
            Equal((2048, 1024), (atlas.width, atlas.height));
            var material = GtgVfxRuntime.MaskMaterial(Shader.Find("Hopoo Games/FX/Cloud Remap"), atlas, Color.white, false, "ROI_" + stem + "_BloodOverlay");
            Same(atlas, material.GetTexture("_MainTex"));
            Equal(Color.white, material.GetColor("_TintColor"));
        }
    }

    [Fact]
    public void ReferenceAudioManifestPlaysItsEventsElseStaysSilent()
    {
        ReferenceSfx.Bind(Config());
        ReferenceSfx.Load();
        True(ReferenceSfx.Play("punch", Vector3.zero));
        Contains(AkSoundEngine.GetIDFromString("punch_01"), AkSoundEngine.Playing.Values);
        ReferenceSfx.Shutdown();
        Empty(AkSoundEngine.LoadedBanks);

        Home(empty);
        ReferenceSfx.Bind(Config());
        ReferenceSfx.Load();
        Contains(Debug.messages, m => m.message.StartsWith("Private reference audio unavailable"));
        False(ReferenceSfx.Play("punch", Vector3.zero));
    }

    [Fact]
    public void OneShotPlaysAtTheMixedVolumeAndShutsDownItsBank()
    {
        var config = Config();
        AudioMix.Bind(config);
        config.Bind("Audio", "Volume", 1f).Value = 0.5f;
        PrivateOneShotAudio impact = new("HeavyBodyImpact"), missing = new("NoSuchSound");
        impact.Load(); missing.Load();
        var voice = impact.Play(Vector3.one, 0.8f, true, false);
        Equal(AkSoundEngine.GetIDFromString("HeavyBodyImpact"), AkSoundEngine.Playing[voice.PlayingId]);
        Equal($"rtpc ROI_Volume=40 on {voice.name}", AkSoundEngine.Record.Last());
        Null(missing.Play(Vector3.one, 1f, true, false));
        impact.Shutdown(); missing.Shutdown();
        False(voice);
        Empty(AkSoundEngine.LoadedBanks);
        Null(impact.Play(Vector3.one, 1f, true, false));
    }
}
