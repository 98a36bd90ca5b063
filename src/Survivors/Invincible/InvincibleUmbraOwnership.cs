/*
 * Tracks which player each Vengeance umbra was copied from, so IsOwnUmbra can tell whether a
 * victim is a given player's own umbra. Initialize installs two Harmony postfixes and a server
 * spawn callback, and Shutdown undoes all three and empties both tables. When
 * DoppelgangerSpawnCard.FromMaster builds a card from a player-controlled ROI_InvincibleBody with
 * the artifact on, the card is mapped to that master; when the card spawns successfully, the new
 * master is mapped to the same owner. A subtitle postfix swaps in the umbra subtitle for bodies
 * carrying this survivor's subtitle token and an InvadingDoppelganger item.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace RiskOfInvincible.Survivors.Invincible;

internal static class InvincibleUmbraOwnership
{
    internal const string SubtitleToken = "ROI_INVINCIBLE_UMBRA_SUBTITLE";
    /// <summary>
    /// ConditionalWeakTable does not keep its keys alive, so entries go away with their cards or
    /// masters and no manual removal is needed.
    /// </summary>
    static readonly ConditionalWeakTable<DoppelgangerSpawnCard, CharacterMaster> cardOwners = new();
    static readonly ConditionalWeakTable<CharacterMaster, CharacterMaster> umbraOwners = new();
    static Harmony hooks;
    /// <summary>
    /// Each reference is null-checked before IsArtifactEnabled is called, so this is false outside
    /// a run.
    /// </summary>
    internal static bool VengeanceEnabled => RunArtifactManager.instance && RoR2Content.Artifacts.shadowCloneArtifactDef &&
        RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.shadowCloneArtifactDef);
    internal static void Initialize()
    {
        hooks = new Harmony("com.examplemods.riskofinvincible.invincible.invincibleUmbraOwnership");
        hooks.Patch(AccessTools.Method(typeof(DoppelgangerSpawnCard), nameof(DoppelgangerSpawnCard.FromMaster)),
            postfix: new HarmonyMethod(typeof(InvincibleUmbraOwnership), nameof(RememberSource)));
        hooks.Patch(AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.GetSubtitle)),
            postfix: new HarmonyMethod(typeof(InvincibleUmbraOwnership), nameof(ApplyUmbraSubtitle)));
        SpawnCard.onSpawnedServerGlobal += RememberUmbra;
    }
    internal static void Shutdown()
    {
        SpawnCard.onSpawnedServerGlobal -= RememberUmbra;
        hooks?.UnpatchSelf(); hooks = null; cardOwners.Clear(); umbraOwners.Clear();
    }
    static void RememberSource(CharacterMaster srcCharacterMaster, DoppelgangerSpawnCard __result)
    {
        // Only the server records owners, and only while Vengeance is enabled.
        if (!NetworkServer.active || !VengeanceEnabled || !__result || !srcCharacterMaster) return;
        CharacterBody body = srcCharacterMaster.GetBody();
        if (body && body.isPlayerControlled && body.bodyIndex == BodyCatalog.FindBodyIndex("ROI_InvincibleBody"))
            cardOwners.GetValue(__result, _ => srcCharacterMaster);
    }
    static void ApplyUmbraSubtitle(CharacterBody __instance, ref string __result)
    {
        // Matches on the token rather than the body, so any body using this survivor's subtitle
        // token qualifies once it holds at least one InvadingDoppelganger.
        if (__instance.subtitleNameToken == InvincibleSurvivor.SubtitleToken && __instance.inventory &&
            RoR2Content.Items.InvadingDoppelganger && __instance.inventory.GetItemCountEffective(RoR2Content.Items.InvadingDoppelganger) > 0)
            __result = Language.GetString(SubtitleToken);
    }
    static void RememberUmbra(SpawnCard.SpawnResult result)
    {
        // Ignores failed spawns, other spawn card types and cards that were never recorded.
        if (!result.success || !result.spawnedInstance || result.spawnRequest?.spawnCard is not DoppelgangerSpawnCard card ||
            !cardOwners.TryGetValue(card, out CharacterMaster owner)) return;
        CharacterMaster master = result.spawnedInstance.GetComponent<CharacterMaster>();
        if (master) umbraOwners.GetValue(master, _ => owner);
    }
    /// <summary>
    /// False when either master is null or the victim was never recorded as an umbra.
    /// </summary>
    internal static bool IsOwnUmbra(CharacterMaster player, CharacterMaster victim)
        => player && victim && umbraOwners.TryGetValue(victim, out CharacterMaster owner) && owner == player;
}
