/*
 * Tests the readers of private asset files against the placeholder files under the repository's
 * assets folder. Each test starts from a reset engine loop with XDG_DATA_HOME pointing at that
 * folder, and switches it to an empty temporary folder to check the behaviour when the files are
 * absent. Skill icons, reference audio and one-shot sounds are each loaded, played and shut down
 * in turn. Dispose restores the previous XDG_DATA_HOME and deletes the empty folder.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RiskOfInvincible.Audio;
using UnityEngine;

namespace Invincible.Tests;

/// The placeholders under assets/ (XDG_DATA_HOME pointed at it) and the readers of the private files.
public class PrivateAssetTests : IDisposable
{
    /// <summary>
    /// Static, so the upward search runs once and every test in the class shares its result.
    /// </summary>
    static readonly string assets = Assets();
    readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// Each test instance gets its own empty directory, used as a data home with no private files
    /// at all.
    /// </summary>
    readonly string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "none-" + Guid.NewGuid())).FullName;

    public PrivateAssetTests() { EngineLoop.Reset(); Home(assets); }
    public void Dispose() { EngineLoop.Reset(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome); Directory.Delete(empty, true); }

    /// <summary>
    /// Walks up from the test binaries' folder until some ancestor holds assets/RiskOfInvincible,
    /// and returns that assets folder.
    /// </summary>
    internal static string Assets()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "assets", "RiskOfInvincible"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "assets");
    }

    /// <summary>
    /// The readers look for the private files under XDG_DATA_HOME, so changing it partway through a
    /// test changes which files they see.
    /// </summary>
    static void Home(string path) => Environment.SetEnvironmentVariable("XDG_DATA_HOME", path);
    /// <summary>
    /// A new temporary file for each call, so settings bound in one Bind do not carry over into the
    /// next. The false stops the file being saved when it is created.
    /// </summary>
    static ConfigFile Config() => new(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg"), false);

    [Fact]
    public void SkillIconComesFromThePlaceholderElseTheFallback()
    {
        Equal("ROI_MarkSkill_Grasp", InvincibleSkillIcons.Get("Grasp").name);
        // With the empty home there is no icon file, so Get must return exactly the Fallback
        // sprite object set on the next line.
        Home(empty);
        InvincibleSkillIcons.Fallback = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), Vector2.zero);
        Same(InvincibleSkillIcons.Fallback, InvincibleSkillIcons.Get("Meteor"));
    }

    [Fact]
    public void ReferenceAudioManifestPlaysItsEventsElseStaysSilent()
    {
        AkSoundEngine.Record.Clear();
        ReferenceSfx.Bind(Config());
        ReferenceSfx.Load();
        True(ReferenceSfx.Play("punch", Vector3.zero));
        // punch_01's event in the placeholder manifest.
        Contains(2653487759u, AkSoundEngine.Playing.Values);
        ReferenceSfx.Shutdown();
        // Shutdown unloads the bank, which shows up as a recorded line ending in " unloaded".
        Contains(AkSoundEngine.Record, line => line.EndsWith(" unloaded"));

        Home(empty);
        ReferenceSfx.Bind(Config());
        ReferenceSfx.Load();
        // Without the files, Load logs this message and Play then reports failure instead of
        // throwing.
        Contains(Debug.messages, m => m.message.StartsWith("Private reference audio unavailable"));
        False(ReferenceSfx.Play("punch", Vector3.zero));
    }

    [Fact]
    public void OneShotPlaysAtTheMixedVolumeAndShutsDownItsBank()
    {
        var config = Config();
        AudioMix.Bind(config);
        // The volume is set after AudioMix.Bind. Played at 0.8, the RTPC below comes out as 0.5 ×
        // 0.8 × 100 = 40.
        config.Bind("Audio", "Volume", 1f).Value = 0.5f;
        AkSoundEngine.Record.Clear();
        // NoSuchSound has no entry in the manifest, so its Play returns null while HeavyBodyImpact
        // plays.
        PrivateOneShotAudio impact = new("HeavyBodyImpact"), missing = new("NoSuchSound");
        impact.Load(); missing.Load();
        var voice = impact.Play(Vector3.one, 0.8f, true, false);
        // HeavyBodyImpact's event in the placeholder manifest.
        Equal(720052836u, AkSoundEngine.Playing[voice.PlayingId]);
        Equal($"rtpc ROI_Volume=40 on {voice.name}", AkSoundEngine.Record.Last());
        Null(missing.Play(Vector3.one, 1f, true, false));
        impact.Shutdown(); missing.Shutdown();
        // The voice is a Unity object that Shutdown destroys, so it now tests false.
        False(voice);
        Contains(AkSoundEngine.Record, line => line.EndsWith(" unloaded"));
        Null(impact.Play(Vector3.one, 1f, true, false));
    }
}
