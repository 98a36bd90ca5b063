// The example: plays the host's part around the plug-in (BepInEx loading it, the game loading content, running and
// stepping frames), reading input lines from stdin and printing what the plug-in did. Usage: see README.md.
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using Console = System.Console;
using Object = UnityEngine.Object;

namespace Invincible.Example;

/// The player's master and the enemies (name, master) of one run.
public sealed class Session
{
    /// <summary>
    /// Set once by StartRun; PrintState reads its body each step, and a dead player's master can
    /// still be present with no body.
    /// </summary>
    public CharacterMaster player;
    /// <summary>
    /// Each entry's name is the master prefab name plus its 1-based position in its own list, so
    /// two identical masters read as "X#1" and "X#2"; a master may later be destroyed, which is why
    /// readers test it before use.
    /// </summary>
    public readonly List<(string name, CharacterMaster master)> enemies = new(), allies = new();
    public HUD hud;
}

/// The host's steps, shared by Program and the tests.
public static class Host
{
    /// <summary>
    /// The words an input line may hold after its duration: the first six become input bank button
    /// states, the four directions build the move vector, and "descend" is sent as a held
    /// LeftControl key.
    /// </summary>
    public static readonly string[] Buttons = { "primary", "secondary", "utility", "special", "jump", "sprint", "descend", "forward", "back", "left", "right" };

    /// As the game at launch (a lab build: cheats on): its application object with the console, and its shipped assets.
    public static void StartGame()
    {
        // Play calls this before StartPlugins, so the application object and the console exist,
        // with cheats on, before any plug-in's Awake runs.
        new GameObject("RoR2Application", typeof(RoR2Application), typeof(RoR2.Console));
        RoR2.Console.cheats = true;
        GameAssets.Register();
    }

    /// As BepInEx: the config folder, then one object holding every plug-in of the plug-in assembly, dependencies first.
    public static GameObject StartPlugins(string configDirectory)
    {
        // The assignment inside the call sets BepInEx's config path and creates that folder in one
        // step, before any plug-in is added and binds its config there.
        Directory.CreateDirectory(Paths.ConfigPath = configDirectory);
        var manager = new GameObject("BepInEx_Manager");
        // Only concrete BaseUnityPlugin types carrying BepInPlugin are added; ordering is by how
        // many BepInDependency attributes each has, so a type with none comes before one with one,
        // and OrderBy keeps GetTypes order among equal counts.
        foreach (var type in typeof(RiskOfInvincible.Framework.CorePlugin).Assembly.GetTypes()
                     .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin)))
                     .OrderBy(t => t.GetCustomAttributes<BepInDependency>().Count()))
            manager.AddComponent(type);
        // Destroying this single object, as Play does at the end, removes every plug-in added
        // here.
        return manager;
    }

    /// As the game: a run on a flat floor, the signed-in player (after the character select) on the survivor's body with
    /// the loadout and skin (locked choices refused unless every unlockable is granted), its HUD, the named enemy masters
    /// in front and ally masters behind. A kill count is first saved as the profile's totem progress of the survivor's body.
    public static Session StartRun(string survivorName, IDictionary<SkillSlot, int> loadout, int skin, IEnumerable<string> enemyMasters, bool unlockAll,
        IEnumerable<string> allyMasters = null, ulong? kills = null)
    {
        // On the world layer so character motors treat it as ground; centred at y -0.5 with height
        // 1, its top is at y 0, just under the bodies spawned at y 1.
        var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
        new GameObject("Run", typeof(Run), typeof(RunArtifactManager));
        var packs = ContentManager.allLoadedContentPacks;
        // The survivor is matched by cachedName; on a miss the ArgumentException lists every
        // registered name, and Main prints it with the usage text.
        var survivor = packs.SelectMany(p => p.survivorDefs).FirstOrDefault(s => s.cachedName == survivorName)
            ?? throw new ArgumentException($"no survivor {survivorName}; registered: {string.Join(", ", packs.SelectMany(p => p.survivorDefs).Select(s => s.cachedName))}");
        var profile = new UserProfile { fileName = "Example", name = "Example" };
        // The progress file is named after the profile's fileName, so it is always
        // TotemProgress/Example.txt under the asset root.
        var progress = Path.Combine(RiskOfInvincible.Core.AssetFiles.Root, "TotemProgress", profile.fileName + ".txt");
        // Written only when a kill count is given, as one line "<body prefab name>=<count>",
        // replacing the file; without --kills a file left by an earlier run is kept as it is.
        if (kills is { } count) { Directory.CreateDirectory(Path.GetDirectoryName(progress)); File.WriteAllText(progress, $"{survivor.bodyPrefab.name}={count}\n"); }
        // Granted before the skin and loadout checks below, so with --unlock-all the Unlocked
        // checks pass for every locked choice.
        if (unlockAll) foreach (var unlockable in packs.SelectMany(p => p.unlockableDefs)) profile.GrantUnlockable(unlockable);
        var user = LocalUserManager.AddUser(profile);
        var networkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
        user.currentNetworkUser = networkUser;
        networkUser.SetSurvivorPreferenceClient(survivor);
        // As the character select screen: the survivor's display in the chosen skin for a moment (5 frames), then the run.
        var select = new GameObject("CharacterSelect", typeof(RoR2.UI.CharacterSelectController));
        var display = Object.Instantiate(survivor.displayPrefab);
        display.AddComponent<CharacterSelectSurvivorPreviewDisplayController>().networkUser = networkUser;
        var skins = display.GetComponentInChildren<ModelSkinController>();
        // Valid indices run from 0 to the skin count minus one; with 3 skins, 3 or -1 throw.
        if (skin < 0 || skin >= skins.skins.Length) throw new ArgumentException($"the survivor has {skins.skins.Length} skins");
        Unlocked(profile, skins.skins[skin].unlockableDef, skins.skins[skin].name);
        skins.ApplySkin(skin);
        // Five fixed frames at 50 per second give the select screen and preview display 0.1 s
        // before they are destroyed.
        for (var frame = 0; frame < 5; frame++) EngineLoop.FixedStep();
        Object.Destroy(select);
        Object.Destroy(display);
        var session = new Session { player = Object.Instantiate(MasterCatalog.FindMasterPrefab("PlayerMaster")).GetComponent<CharacterMaster>() };
        session.player.bodyPrefab = survivor.bodyPrefab;
        session.player.teamIndex = TeamIndex.Player;
        networkUser.masterObject = session.player.gameObject;
        // Spawned at the origin one unit above the floor top; this body is the one the loadout and
        // skin are applied to below.
        var body = session.player.SpawnBody(new Vector3(0f, 1f, 0f), Quaternion.identity);
        // The game's HUD for the local user: a main panel holding the health bar, and the scoreboard, closed.
        session.hud = new GameObject("HUD", typeof(RectTransform)).AddComponent<HUD>();
        session.hud.localUserViewer = user;
        session.hud.mainUIPanel = new GameObject("MainContainer", typeof(RectTransform));
        session.hud.mainUIPanel.transform.SetParent(session.hud.transform, false);
        ((RectTransform)session.hud.mainUIPanel.transform).sizeDelta = new Vector2(1920f, 1080f);
        session.hud.healthBar = new GameObject("HealthBar", typeof(RectTransform)).AddComponent<HealthBar>();
        session.hud.healthBar.barContainer = (RectTransform)session.hud.healthBar.transform;
        session.hud.healthBar.barContainer.SetParent(session.hud.mainUIPanel.transform, false);
        session.hud.healthBar.barContainer.sizeDelta = new Vector2(360f, 24f);
        // A new RectTransform is anchored at its parent's centre, so this offset puts the 360 by
        // 24 bar towards the panel's lower left.
        session.hud.healthBar.barContainer.anchoredPosition = new Vector2(-700f, -450f);
        session.hud.scoreboardPanel = new GameObject("Scoreboard", typeof(RectTransform));
        session.hud.scoreboardPanel.transform.SetParent(session.hud.transform, false);
        // Hidden so the scoreboard starts out closed.
        session.hud.scoreboardPanel.SetActive(false);
        // Slots missing from the loadout keep the body's default variant.
        foreach (var (slot, index) in loadout)
        {
            var skill = body.skillLocator.GetSkill(slot);
            // An empty slot gives no variants, so any index for it throws at the range check and
            // SetBaseSkill is never reached with a null skill.
            var variants = skill ? skill.skillFamily.variants : new RoR2.Skills.SkillFamily.Variant[0];
            if (index < 0 || index >= variants.Length) throw new ArgumentException($"{slot} has {variants.Length} variants");
            Unlocked(profile, variants[index].unlockableDef, variants[index].skillDef.skillName);
            skill.SetBaseSkill(variants[index].skillDef);
        }
        // The display skinned earlier was a separate object, so the same skin index is applied
        // again to the spawned body's model.
        body.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(skin);
        // Enemies go to the Monster team on the row at z 12, and allies to the Player team on the
        // row at z -6, behind the player.
        foreach (var (names, list, team, z) in new[] { (enemyMasters.ToList(), session.enemies, TeamIndex.Monster, 12f), ((allyMasters ?? new string[0]).ToList(), session.allies, TeamIndex.Player, -6f) })
            for (var i = 0; i < names.Count; i++)
            {
                var prefab = MasterCatalog.FindMasterPrefab(names[i]) ?? throw new ArgumentException("no master " + names[i]);
                var master = new MasterSummon
                {
                    masterPrefab = prefab, position = new Vector3((i - (names.Count - 1) * 0.5f) * 4f, 1f, z),
                    rotation = Quaternion.LookRotation(new Vector3(0f, 0f, -z)), teamIndexOverride = team, ignoreTeamMemberLimit = true
                }.Perform();
                list.Add(($"{names[i]}#{i + 1}", master));
            }
        return session;
    }

    /// <summary>
    /// A null unlockable tests false, so choices that need no unlockable always pass.
    /// </summary>
    static void Unlocked(UserProfile profile, UnlockableDef unlockable, string what)
    {
        if (unlockable && !profile.HasUnlockable(unlockable))
            throw new ArgumentException($"{what} is locked by {unlockable.cachedName} (--unlock-all grants every unlockable)");
    }

    /// As the local player typing a line into the developer console.
    public static void Console(string command) => RoR2.Console.instance.SubmitCmd(LocalUserManager.GetFirstLocalUser().currentNetworkUser, command);

    /// The melee target highlight as drawn: each ring's target (the body at its centre) and whether it has the selected colour.
    public static (CharacterBody target, bool selected)[] MeleeRings(CharacterBody body)
    {
        // Without this component no ring counts as selected, since the colour comparison is
        // skipped.
        var presentation = body.GetComponent<RiskOfInvincible.Combat.IMeleeTargetPresentation>();
        return Object.FindObjectsOfType<LineRenderer>().Where(r => r.name == "ROI_MeleeTargetRing").Select(r =>
        {
            // A ring's centre is the mean of its line points; for four points at (±1, 0, 0) and
            // (0, 0, ±1) it is the origin.
            var center = Enumerable.Range(0, r.positionCount).Aggregate(Vector3.zero, (sum, i) => sum + r.GetPosition(i)) / r.positionCount;
            // The target is whichever body's foot position lies closest to that centre, checked
            // over every live CharacterBody.
            return (CharacterBody.readOnlyInstancesList.OrderBy(b => (b.footPosition - center).sqrMagnitude).FirstOrDefault(),
                presentation != null && r.startColor.Equals(presentation.SelectedColor));
        }).ToArray();
    }

    /// One fixed frame (1/50 s) with the controls held on the player's input bank, as the player's controller feeds it.
    public static void Step(Session session, HashSet<string> held, Vector3 aim)
    {
        // With no master or body the input bank is skipped, but the descend key and the frame step
        // still happen.
        var body = session.player ? session.player.GetBody() : null;
        var bank = body ? body.inputBank : null;
        if (bank)
        {
            bank.aimDirection = aim;
            // Aim is flattened onto the ground plane; aim (0, 0, 1) gives forward (0, 0, 1) and
            // right = up × forward = (1, 0, 0), while a straight-up aim flattens to zero and
            // leaves no movement direction.
            Vector3 forward = Vector3.ProjectOnPlane(aim, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, forward);
            // +1 for the plus word, -1 for the minus word, and 0 when both or neither are held.
            float Axis(string plus, string minus) => (held.Contains(plus) ? 1f : 0f) - (held.Contains(minus) ? 1f : 0f);
            // Normalised, so forward plus right gives about (0.71, 0, 0.71) instead of a longer
            // diagonal, and no held direction gives a zero vector.
            bank.moveVector = (forward * Axis("forward", "back") + right * Axis("right", "left")).normalized;
            bank.skill1.PushState(held.Contains("primary"));
            bank.skill2.PushState(held.Contains("secondary"));
            bank.skill3.PushState(held.Contains("utility"));
            bank.skill4.PushState(held.Contains("special"));
            bank.jump.PushState(held.Contains("jump"));
            bank.sprint.PushState(held.Contains("sprint"));
        }
        // Input.held keeps its keys across steps, so LeftControl stays down only while the current
        // line holds descend and is released on the next line without it.
        if (held.Contains("descend")) Input.held.Add(KeyCode.LeftControl); else Input.held.Remove(KeyCode.LeftControl);
        EngineLoop.FixedStep();
    }
}

public static class Program
{
    /// <summary>
    /// Printed after the message of any ArgumentException that reaches Main.
    /// </summary>
    const string Usage = "options: --config DIR  --survivor NAME (ROI_Invincible)  --loadout primary=N,secondary=N,utility=N,special=N  --skin N  --enemy MASTER (repeatable)  --ally MASTER (repeatable)  --kills N  --unlock-all";

    public static int Main(string[] args)
    {
        // The stand-ins echo every log line as it happens; this host prints them itself, after each step.
        TextWriter output = Console.Out, errors = Console.Error;
        // The original writers were saved above, so Play and Records still print to the real
        // console through them.
        Console.SetOut(TextWriter.Null);
        Console.SetError(TextWriter.Null);
        // Invariant culture makes float.Parse read "0.5" with a dot, and formatted numbers print
        // with a dot, on any system locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Play(args, output); return 0; }
        catch (Exception e) { Records(output); errors.WriteLine(e is ArgumentException ? e.Message + "\n" + Usage : e.ToString()); return 1; }
    }

    static void Play(string[] args, TextWriter o)
    {
        string config = Path.Combine(Path.GetTempPath(), "invincible-example", "config"), survivor = "ROI_Invincible";
        var loadout = new Dictionary<SkillSlot, int>();
        var enemies = new List<string>();
        var allies = new List<string>();
        ulong? kills = null;
        int skin = 0;
        bool unlockAll = false;
        // Each option taking a value reads the next argument through args[++i], which also skips
        // past it.
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--config": config = args[++i]; break;
                case "--survivor": survivor = args[++i]; break;
                case "--skin": skin = int.Parse(args[++i]); break;
                case "--enemy": enemies.Add(args[++i]); break;
                case "--ally": allies.Add(args[++i]); break;
                case "--kills": kills = ulong.Parse(args[++i]); break;
                case "--unlock-all": unlockAll = true; break;
                case "--loadout":
                    // "primary=1,utility=2" sets Primary to 1 and Utility to 2; slot names are
                    // case-insensitive, and a slot given twice keeps its last value.
                    foreach (var pair in args[++i].Split(','))
                        loadout[Enum.Parse<SkillSlot>(pair.Split('=')[0], true)] = int.Parse(pair.Split('=')[1]);
                    break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }

        Host.StartGame();
        var plugins = Host.StartPlugins(config);
        o.WriteLine($"plug-ins: {string.Join(", ", plugins.GetComponents<BaseUnityPlugin>().Select(p => p.Info.Metadata.GUID + " " + p.Info.Metadata.Version))}; config {config}; Harmony patches: {Patches()}");
        // Content packs are loaded after the plug-ins exist, so the packs they contribute are
        // among those printed next.
        ContentManager.LoadContentPacks();
        PrintContent(o);
        Records(o);
        var session = Host.StartRun(survivor, loadout, skin, enemies, unlockAll, allies, kills);
        var body = session.player.GetBody();
        o.WriteLine($"run: {survivor} as {body.name}, loadout {string.Join(", ", new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special }.Select(s => body.skillLocator.GetSkill(s)).Where(s => s).Select(s => s.skillDef.skillName))}, skin {skin}");
        var profile = LocalUserManager.GetFirstLocalUser().userProfile;
        // With no totem registered for the body's name, the totem lines are left out.
        if (RiskOfInvincible.Totems.TotemRegistry.Find(BodyCatalog.GetBodyName(body.bodyIndex)) is { } totem)
        {
            int level = totem.Level(profile);
            o.WriteLine($"totem: {totem.Name} ({totem.CharacterName}), {totem.Kills(profile)} kills of {totem.MasteryKills.Value}, level {level}, {(totem.Equipped(profile) ? "equipped" : "not equipped")}");
            o.WriteLine($"  bonuses: {totem.PrimaryBonus(level)} | {totem.SecondaryBonus(level)} ({totem.SecondaryStyle}) | passives: {totem.PassiveNames(level)}");
            o.WriteLine($"  mastery {totem.MasteryName}: {totem.MasteryDescription}");
            // Newlines become " / " so the upgrade text stays on one output line.
            o.WriteLine($"  upgrade at level {level}: {totem.UpgradeText(level).Replace("\n", " / ")}");
        }
        Records(o);

        var held = new HashSet<string>();
        var aim = Vector3.forward;
        string line;
        // Input ends at end of stream; each line either runs a console command or holds buttons
        // for a duration.
        while ((line = Console.In.ReadLine()) != null)
        {
            // A null separator array splits on any whitespace, and empty entries from repeated
            // spaces are dropped.
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # are skipped.
            if (words.Length == 0 || words[0].StartsWith('#')) continue;
            if (words[0] == "console")
            {
                // Substring(7) drops the word "console" from the trimmed line and submits the
                // rest.
                Host.Console(line.Trim().Substring(7));
                o.WriteLine("> " + line.Trim());
                Records(o);
                continue;
            }
            // Buttons are held only for the line that names them, while aim carries over to later
            // lines until changed.
            held.Clear();
            for (var w = 1; w < words.Length; w++)
                if (words[w] == "aim") aim = new Vector3(float.Parse(words[++w]), float.Parse(words[++w]), float.Parse(words[++w]));
                else if (Host.Buttons.Contains(words[w])) held.Add(words[w]);
                else throw new ArgumentException($"unknown button {words[w]}; buttons: {string.Join(" ", Host.Buttons)}, aim x y z");
            // The first word is seconds, turned into fixed frames at 50 per second: "0.5" runs 25
            // steps, "2" runs 100, and "0" runs none and only prints the state.
            for (int frame = 0, frames = (int)Math.Round(float.Parse(words[0]) * 50f); frame < frames; frame++) Host.Step(session, held, aim);
            o.WriteLine("> " + string.Join(" ", words));
            PrintState(o, session);
            Records(o);
        }
        // Destroying the manager object removes every plug-in, and the patch count after that
        // shows which Harmony patches remain.
        Object.Destroy(plugins);
        o.WriteLine($"plug-ins destroyed; Harmony patches left: {Patches()}");
        Records(o);
    }

    static void PrintContent(TextWriter o)
    {
        foreach (var pack in ContentManager.allLoadedContentPacks)
        {
            o.WriteLine("content pack " + pack.identifier);
            List(o, "bodies", pack.bodyPrefabs.Select(p => p.name));
            List(o, "masters", pack.masterPrefabs.Select(p => p.name));
            List(o, "survivors", pack.survivorDefs.Select(s => $"{s.cachedName} \"{Language.GetString(s.displayNameToken)}\""));
            List(o, "buffs", pack.buffDefs.Select(b => b.name));
            List(o, "effects", pack.effectDefs.Select(e => e.prefabName));
            List(o, "entity states", pack.entityStateTypes.Select(t => t.Name));
            List(o, "unlockables", pack.unlockableDefs.Select(u => u.cachedName));
            foreach (var family in pack.skillFamilies)
                o.WriteLine($"  skill family {family.name}: {string.Join(", ", family.variants.Select(v => v.skillDef.skillName + Lock(v.unlockableDef)))}");
            // Skill variants and buffs are listed together; only those with an icon sprite appear,
            // each with its texture name and size.
            List(o, "icons", pack.skillFamilies.SelectMany(f => f.variants).Select(v => (v.skillDef.skillName, v.skillDef.icon))
                .Concat(pack.buffDefs.Select(b => (b.name, icon: b.iconSprite))).Where(i => i.icon)
                .Select(i => $"{i.Item1} {i.icon.texture.name} {i.icon.texture.width}x{i.icon.texture.height}"));
            foreach (var survivor in pack.survivorDefs)
                foreach (var prefab in new[] { survivor.bodyPrefab, survivor.displayPrefab })
                    o.WriteLine($"  {prefab.name}: {string.Join(", ", prefab.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Where(n => n != "Transform").Distinct())}");
            foreach (var master in pack.masterPrefabs.Where(m => m.GetComponent<RoR2.CharacterAI.AISkillDriver>()))
                o.WriteLine($"  AI of {master.name}: {string.Join(", ", master.GetComponents<RoR2.CharacterAI.AISkillDriver>().Select(d => $"{d.customName} ({d.skillSlot} {d.minDistance:0.#}-{d.maxDistance:0.#})"))}");
            foreach (var body in pack.bodyPrefabs)
            {
                var skins = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
                // Bodies without a skin controller on their model print no skins line.
                if (skins) o.WriteLine($"  skins of {body.name}: {string.Join(", ", skins.skins.Select(s => Language.GetString(s.nameToken) + Lock(s.unlockableDef)))}");
            }
        }
        o.WriteLine($"language tokens: {LanguageAPI.Tokens.Count}; achievements: {string.Join(", ", AchievementManager.readOnlyAchievementDefs.Select(a => a.identifier))}");
    }

    /// <summary>
    /// Counts every prefix, postfix, transpiler and finalizer over all patched methods, so one
    /// method holding a prefix and a postfix counts 2.
    /// </summary>
    static int Patches() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
        .Sum(p => p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count + p.Finalizers.Count);

    /// <summary>
    /// Adds " [name]" only when a choice needs an unlockable, and nothing otherwise.
    /// </summary>
    static string Lock(UnlockableDef unlockable) => unlockable ? $" [{unlockable.cachedName}]" : "";

    static void List(TextWriter o, string label, IEnumerable<string> items)
    {
        var all = items.ToArray();
        // Empty categories print nothing at all.
        if (all.Length > 0) o.WriteLine($"  {label} ({all.Length}): {string.Join(", ", all)}");
    }

    static string V(Vector3 v) => $"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";

    static void PrintState(TextWriter o, Session session)
    {
        var body = session.player.GetBody();
        // The time is still printed, so the step can be matched to a moment in the run.
        if (!body) o.WriteLine($"t={Time.fixedTime:0.00} the player has no body");
        else
        {
            var motor = body.characterMotor;
            var health = body.healthComponent;
            o.WriteLine($"t={Time.fixedTime:0.00} pos={V(body.transform.position)} vel={V(motor.velocity)}{(motor.isGrounded ? " grounded" : "")}" +
                        $" health={health.health:0.0}/{health.fullHealth:0.0} shield={health.shield:0.0}/{health.fullShield:0.0}");
            o.WriteLine($"  buffs: {string.Join(", ", BuffCatalog.buffDefs.Where(b => body.GetBuffCount(b) > 0).Select(b => $"{b.name}x{body.GetBuffCount(b)}"))}");
            var primary = body.skillLocator ? body.skillLocator.primary : null;
            // Without a primary skill the cooldown scale is printed as 1.
            o.WriteLine($"  stats: damage {body.damage:0.00}, attack speed {body.attackSpeed:0.00}, cooldown scale {(primary ? primary.cooldownScale : 1f):0.000}" +
                        string.Concat(body.GetComponentsInChildren<ParticleSystem>().Where(p => p.isPlaying || p.particleCount > 0).Select(p => $", {p.name} {(p.isPlaying ? "playing" : "stopped")} ({p.particleCount})")));
            o.WriteLine($"  states: {States(body)}");
            // The model: the plug-in's controller's clip (and the corpse it left at death), and the character model's overlays.
            var visual = body.GetComponent<RiskOfInvincible.Survivors.Invincible.InvincibleVisualController>();
            var overlays = body.modelLocator.modelTransform.GetComponent<CharacterModel>().temporaryOverlays;
            if (visual || overlays.Count > 0)
                o.WriteLine("  model: " + string.Join(", ", new[] { visual ? "clip " + visual.CurrentClip : null, visual && visual.DeathCorpse ? "corpse" : null }
                    .Concat(overlays.Select(v => $"overlay {v.originalMaterial.name} {v.materialInstance.GetColor("_TintColor").a:0.00}")).Where(p => p != null)));
            // A ring on a session enemy is named with its session name; otherwise the default
            // tuple's null name falls back to the body's own name, or stays empty with no target.
            var rings = Host.MeleeRings(body).Select(r => (session.enemies.FirstOrDefault(e => e.master && e.master.GetBody() == r.target).name ?? r.target?.name) + (r.selected ? " (selected)" : "")).ToArray();
            if (rings.Length > 0) o.WriteLine($"  melee target rings: {string.Join(", ", rings)}");
        }
        foreach (var (kind, list) in new[] { ("enemy", session.enemies), ("ally", session.allies) })
            foreach (var (name, master) in list)
            {
                var other = master ? master.GetBody() : null;
                var ai = master ? master.GetComponent<RoR2.CharacterAI.BaseAI>() : null;
                var driver = ai ? ai.skillDriverEvaluation.dominantSkillDriver : null;
                // An enemy or ally with no master, no body or a dead body is reported as dead.
                o.WriteLine(other && other.healthComponent.alive
                    ? $"  {kind} {name}: health={other.healthComponent.health:0.0}/{other.healthComponent.fullHealth:0.0} at {V(other.transform.position)}" +
                      string.Concat(BuffCatalog.buffDefs.Where(b => other.GetBuffCount(b) > 0).Select(b => $" {b.name}x{other.GetBuffCount(b)}")) +
                      $"; {States(other)}{(driver ? $"; AI: {driver.customName}" : "")}"
                    : $"  {kind} {name}: dead");
            }
        var hud = Hud(session.hud);
        // Printed only when the text differs from the last HUD line, so an unchanged HUD adds
        // nothing to the output.
        if (hud != lastHud) o.WriteLine(lastHud = hud);
    }

    /// <summary>
    /// One "name=state" pair per state machine; a machine with no state prints an empty state name.
    /// </summary>
    static string States(CharacterBody body) => string.Join(", ", body.GetComponents<EntityStateMachine>().Select(m => $"{m.customName}={m.state?.GetType().Name}"));

    static string lastHud;

    /// What the HUD shows besides the health bar: each panel's pieces (size, colour, shown or not) and tooltips.
    static string Hud(HUD hud)
    {
        var bar = hud.healthBar.barContainer;
        // The main panel itself and the health bar are left out, since the bar is reported by its
        // corners below.
        var parts = hud.mainUIPanel.GetComponentsInChildren<RectTransform>(true).Where(r => r != hud.mainUIPanel.transform && r != bar).Select(r =>
        {
            var image = r.GetComponent<UnityEngine.UI.Image>();
            var tip = r.GetComponent<TooltipProvider>();
            // Only direct children of the main panel get a position; deeper pieces print just
            // their size and state.
            return $"{r.name}{(r.gameObject.activeInHierarchy ? "" : " hidden")}{(r.parent == hud.mainUIPanel.transform ? " at " + V(r.position) : "")} {r.rect.width:0.#}x{r.rect.height:0.#}" +
                   (image ? $" {(image.enabled ? "" : "off ")}{image.color}" : "") + (tip ? $" \"{tip.overrideTitleText}\": {tip.overrideBodyText}" : "");
        });
        var corners = new Vector3[4];
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so entries 0 and 2
        // span the bar's diagonal.
        bar.GetWorldCorners(corners);
        return $"  hud: health bar from {V(corners[0])} to {V(corners[2])}; " + string.Join("; ", parts);
    }

    /// <summary>
    /// How many of the profile's achievements Records has already printed.
    /// </summary>
    static int achievementsShown;

    /// What was logged (BepInEx, Unity), spawned as an effect, posted to the sound engine or granted to the player's profile since the last call.
    static void Records(TextWriter o)
    {
        // Effects with the same prefab and scale are merged into one line with their count, then
        // the list is cleared so each is reported once.
        foreach (var effect in EffectManager.spawned.GroupBy(e => $"{e.prefab.name} scale {e.data.scale:0.00}"))
            o.WriteLine($"  effect {effect.Key} x{effect.Count()}");
        EffectManager.spawned.Clear();
        var profile = LocalUserManager.GetFirstLocalUser()?.userProfile;
        // Only achievements earned since the last call are printed; with no local user yet nothing
        // is.
        foreach (var id in profile?.achievementsList.Skip(achievementsShown) ?? Enumerable.Empty<string>())
        {
            var reward = UnlockableCatalog.GetUnlockableDef(AchievementManager.GetAchievementDef(id).unlockableRewardIdentifier);
            o.WriteLine($"  achievement {id} \"{Language.GetString("ACHIEVEMENT_" + id.ToUpperInvariant() + "_NAME")}\": {(profile.HasUnlockable(reward) ? reward.cachedName + " in the profile" : "no unlockable")}");
        }
        // Storing the new count means later calls skip these achievements.
        achievementsShown = profile?.achievementsList.Count ?? 0;
        foreach (var line in BepInEx.Logging.Logger.Entries) o.WriteLine("  log " + line);
        foreach (var (type, message) in Debug.messages) o.WriteLine($"  debug {type}: {message}");
        foreach (var line in AkSoundEngine.Record) o.WriteLine("  sound " + line);
        // Every source is cleared only after all were printed, so each record appears exactly once
        // across calls.
        BepInEx.Logging.Logger.Entries.Clear();
        Debug.messages.Clear();
        AkSoundEngine.Record.Clear();
    }
}
