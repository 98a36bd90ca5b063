using System.IO;
using System.Linq;
using Invincible.Example;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Invincible.Tests;

/// The passive's jobs as the example plays them: the plug-in started through the example's host, a run on the
/// Invincible body with two beetles that headbutt it (24 damage a hit on 180 health; no crits), frames stepped with buttons held.
public class PassiveJobTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), "passive-" + Guid.NewGuid());
    readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly List<DamageReport> reports = new();
    Session session;
    CharacterBody body;

    /// The private-asset folder holds only the Unbreakable shield's two pictures, from the placeholders.
    public PassiveJobTests()
    {
        var shield = Path.Combine("RiskOfInvincible", "PrivateAssets", "GTGShield");
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "assets", shield))) dir = dir.Parent;
        Directory.CreateDirectory(Path.Combine(home, shield));
        foreach (var file in Directory.GetFiles(Path.Combine(dir.FullName, "assets", shield))) File.Copy(file, Path.Combine(home, shield, Path.GetFileName(file)));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        LocalUserManager.ClearUsers();
        EngineLoop.Reset();
        GlobalEventManager.onServerDamageDealt += reports.Add;
    }

    public void Dispose()
    {
        GlobalEventManager.onServerDamageDealt -= reports.Add;
        LocalUserManager.ClearUsers();
        EngineLoop.Reset();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome);
        Directory.Delete(home, true);
    }

    void Start(ulong kills, string[] enemies, params string[] allies)
    {
        Host.StartGame();
        Host.StartPlugins(Path.Combine(home, "config"));
        ContentManager.LoadContentPacks();
        session = Host.StartRun("ROI_Invincible", new Dictionary<SkillSlot, int>(), 0, enemies, false, allies, kills);
        body = session.player.GetBody();
        // No critical hits, so every hit deals its plain damage.
        foreach (var each in session.enemies.Concat(session.allies).Select(e => e.master.GetBody()).Append(body)) { each.baseCrit = 0f; each.RecalculateStats(); }
    }

    static readonly string[] Beetles = { "BeetleMaster", "BeetleMaster" };
    void Play(float seconds, params string[] held) { for (var i = 0; i < Mathf.RoundToInt(seconds * 50f); i++) Host.Step(session, new HashSet<string>(held), Vector3.forward); }
    /// Steps frames until the condition holds, failing past the time limit.
    void Until(Func<bool> done, float limit, params string[] held) { while (!done()) { True(Time.fixedTime < limit, "timed out"); Play(0.02f, held); } }
    /// Steps until the body is immune (Unbreakable saved it) and returns the time.
    float UntilSaved() { Until(() => body.HasBuff(HumanAdrenaline.Unbreakable), 15f); return Time.fixedTime; }
    bool BeetlesDead() => session.enemies.All(e => !e.master.GetBody() || !e.master.GetBody().healthComponent.alive);
    int Count(BuffDef buff) => body.GetBuffCount(buff);
    HealthComponent Health => body.healthComponent;
    IEnumerable<DamageReport> Dealt => reports.Where(r => r.attackerBody == body);
    IEnumerable<DamageReport> Taken => reports.Where(r => r.victimBody == body);

    [Fact]
    public void AdrenalineComesFromDamageGivesItsBonusesByCountAndDecaysOutOfCombat()
    {
        Start(0, Beetles);
        Play(8.45f);
        // Seven headbutts (the second beetle waits behind the first), 2.67 each (24 of 180 × 2 / 10), the three that
        // left health under 40% doubled: 27.
        Equal(7, Taken.Count());
        Equal(27, Count(HumanAdrenaline.Resource));
        Equal(1.054f, body.attackSpeed, 3);
        var saved = UntilSaved();
        Equal(100, Count(HumanAdrenaline.Resource));
        // While immune, punch both beetles dead: each punch deals 12 × 2 × 1.25 at 100.
        Until(BeetlesDead, saved + 3f, "primary");
        All(Dealt, r => Equal(30f, r.damageDealt, 3));
        Equal(1.2f, body.attackSpeed, 3);
        float lastHit = Time.fixedTime;
        // The lock holds 100 for 10 s; decay began 5 s after the last hit, so it runs partway up its ramp once the lock ends.
        Play(saved + 9.9f - Time.fixedTime);
        Equal(100, Count(HumanAdrenaline.Resource));
        Play(2.1f);
        float expected = 100f - AdrenalineMath.DecayLoss(saved + 10f - lastHit, Time.fixedTime - saved - 10f, 5f, 5f);
        InRange(Count(HumanAdrenaline.Resource), (int)expected - 1, (int)expected + 2);
        True(expected < 95f);
    }

    [Fact]
    public void UnbreakableLeavesFivePercentThenImmunityLockAndRechargeAndASecondLethalHitKills()
    {
        Start(0, Beetles);
        var saved = UntilSaved();
        Equal(9f, Health.combinedHealth, 1);
        Equal(new[] { 100, 1, 1, 90 }, new[] { HumanAdrenaline.Resource, HumanAdrenaline.Unbreakable, HumanAdrenaline.RushLock, HumanAdrenaline.Cooldown }.Select(Count));
        Play(0.02f);
        var shields = body.GetComponentsInChildren<ParticleSystem>().Where(p => p.name.StartsWith("ROI_GTG_Immunity")).ToList();
        Equal(2, shields.Count);
        All(shields, p => True(p.isPlaying && p.particleCount == 1));
        // Immune for 3 s: the beetles' headbutts are refused and health only regenerates.
        int hits = reports.Count;
        for (var health = Health.health; Time.fixedTime < saved + 2.98f; health = Health.health) { Play(0.02f); True(Health.health >= health); }
        True(reports.Count == hits);
        Play(0.04f);
        Equal(0, Count(HumanAdrenaline.Unbreakable));
        All(shields, p => False(p.isPlaying));
        // The next lethal hit, during the recharge and reduced 15% at 100 Adrenaline, is not saved.
        Until(() => !Health.alive, saved + 8f);
        Equal(24f * 0.85f, Taken.Last().damageDealt, 3);
        Equal(0, Count(HumanAdrenaline.Unbreakable));
        Play(0.02f);
        IsType<EntityStates.GenericCharacterDeath>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
    }

    [Fact]
    public void TheHudShowsAdrenalineUnderTheHealthBarAndUnbreakablesState()
    {
        Start(0, Beetles);
        Play(0.1f);
        var panel = session.hud.mainUIPanel.transform.Find("ROI_AdrenalineHud") as RectTransform;
        var bar = session.hud.healthBar.barContainer;
        var corners = new Vector3[4];
        bar.GetWorldCorners(corners);
        Equal(corners[0] - Vector3.up * 4f, panel.position);
        Equal(bar.rect.size, panel.rect.size);
        var icon = panel.Find("Unbreakable").GetComponent<Image>();
        var pip = icon.transform.Find("Ready").GetComponent<Image>();
        var fill = panel.Find("Adrenaline/Track/Fill") as RectTransform;
        string Tip(string path) => panel.Find(path).GetComponent<TooltipProvider>() is var t ? t.overrideTitleText + ": " + t.overrideBodyText : null;
        Equal(new Color(1f, 1f, 1f, 0.75f), icon.color);
        True(pip.enabled);
        Equal("Unbreakable: Ready — crossing below 5% combined health grants 3 seconds of invulnerability.", Tip("Unbreakable"));
        Play(8.35f);
        // 27 of 100: the fill is 0.27 of the track, its colour a third of the way from green to amber by smoothstep.
        Equal(0.27f, fill.anchorMax.x, 3);
        Equal(Color.Lerp(new Color(.34f, .65f, .44f, .8f), new Color(.76f, .62f, .3f, .83f), Mathf.SmoothStep(0f, 1f, 0.27f) * 2f), panel.Find("Adrenaline/Track/Fill").GetComponent<Image>().color);
        StartsWith("Adrenaline  27 / 100: Builds mainly from taking damage", Tip("Adrenaline"));
        var saved = UntilSaved();
        Play(0.5f);
        Equal(1f, fill.anchorMax.x);
        Equal(new Color(.9f, .28f, .22f, .9f), fill.GetComponent<Image>().color);
        Equal(new Color(1f, .83f, .35f, .95f), icon.color);
        True(pip.enabled);
        Equal("Unbreakable: Invulnerable — Unbreakable active.", Tip("Unbreakable"));
        Play(saved + 3.1f - Time.fixedTime);
        Equal(new Color(.26f, .26f, .26f, .4f), icon.color);
        False(pip.enabled);
        Equal("Unbreakable: Recharging.", Tip("Unbreakable"));
        Until(() => !Health.alive, 20f);
        Play(0.02f);
        False(panel.gameObject.activeSelf);
    }

    [Fact]
    public void TheRushAuraPlaysAt100AndImpactsGrowInRushAndUnderUnbreakable()
    {
        Start(0, Beetles);
        Play(0.1f);
        var aura = body.transform.Find("ROI_AdrenalineAura").GetComponent<ParticleSystem>();
        False(aura.isPlaying);
        var saved = UntilSaved();
        Play(0.02f);
        True(aura.isPlaying);
        Equal(body.corePosition, aura.transform.position);
        EffectManager.spawned.Clear();
        Play(0.2f, "primary");
        Play(saved + 3.05f - Time.fixedTime);
        Play(0.3f, "primary");
        // A punch while immune (1.6 × 1.35), then one in the Rush after immunity.
        Equal(new[] { 2.16f, 1.6f }, EffectManager.spawned.Where(e => e.prefab.name == "ROI_CombatImpact").Select(e => (float)Math.Round(e.data.scale, 2)));
        // The punches go on until the beetles are dead; once the 10 s lock ends Adrenaline decays and the aura stops.
        Play(saved + 9.9f - Time.fixedTime);
        True(aura.isPlaying);
        Until(() => !aura.isPlaying, saved + 10.5f);
        True(Count(HumanAdrenaline.Resource) < 100);
    }

    [Fact]
    public void TheTotemLevelFromSavedKillsGivesDamageKillHealsStillStandingAndGoingSteady()
    {
        Start(18000, Beetles);
        Play(0.1f);
        Equal(50, Count(HumanAdrenaline.TotemLevel));
        Equal(12f * 1.15f, body.damage, 3);
        Equal(1, Count(GoingSteadyEffects.TeamCooldown));
        Equal(0.93f, body.skillLocator.primary.cooldownScale, 3);
        var saved = UntilSaved();
        // Each kill while immune heals 3% of full health; the end of immunity heals 20%.
        float before = Health.health;
        Until(BeetlesDead, saved + 3f, "primary");
        Equal(before + 2 * 5.4f + (Time.fixedTime - saved) * 1f, Health.health, 0.5f);
        Play(saved + 2.98f - Time.fixedTime);
        before = Health.health;
        Play(0.04f);
        Equal(before + 36f + 0.04f, Health.health, 1);
        LocalUserManager.ClearUsers();
        EngineLoop.Reset();

        // Level 30 (6480 of 18000 kills) with an Invincible ally: team cooldowns for both, +5% damage beside an Earth's Defender.
        Start(6480, new string[0], "ROI_InvincibleMaster");
        Play(0.1f);
        var ally = session.allies[0].master.GetBody();
        Equal(1, ally.GetBuffCount(GoingSteadyEffects.TeamCooldown));
        Equal(1, Count(GoingSteadyEffects.AllyAttack));
        Equal(12f * 1.09f * 1.05f, body.damage, 3);
        var totem = TotemRegistry.Find("ROI_InvincibleBody");
        var profile = LocalUserManager.GetFirstLocalUser().userProfile;
        Equal("<style=cIsDamage>+9% damage</style> | 1.5% max HP per kill | Going Steady", $"{totem.PrimaryBonus(30)} | {totem.SecondaryBonus(30)} | {totem.PassiveNames(30)}");
        Equal("Going Steady • Still Standing", totem.PassiveNames(50));
        Contains("Going Steady</style>: Reduce your team's", totem.UpgradeText(30));
        // Unequipped for this profile: no level on the body, no bonus.
        totem.SetEquipped(profile, false);
        Play(0.1f);
        Equal(0, Count(HumanAdrenaline.TotemLevel));
        Equal(0, ally.GetBuffCount(GoingSteadyEffects.TeamCooldown));
        Equal(12f, body.damage, 3);
    }
}
