using System;
using System.Collections;
using RoR2;

namespace RiskOfInvincible.Survivors.Invincible;

/// <summary>Cheat console commands that run the lab probes beside the sender's body, on the server.</summary>
internal static class InvincibleLabCommands
{
    [ConCommand(commandName = "roi_adrenaline_probe", flags = ConVarFlags.Cheat | ConVarFlags.ExecuteOnServer,
        helpText = "Checks Unbreakable's save, immunity, cooldown and lock on a summoned Invincible.")]
    private static void CCAdrenalineProbe(ConCommandArgs args) => Start(args, HumanAdrenaline.LabProbe);

    [ConCommand(commandName = "roi_totem_probe", flags = ConVarFlags.Cheat | ConVarFlags.ExecuteOnServer,
        helpText = "Checks the totem's damage, Still Standing and kill healing on a summoned Invincible.")]
    private static void CCTotemProbe(ConCommandArgs args) => Start(args, HumanAdrenaline.TotemLabProbe);

    /// <summary>The probe waits on game time, so it runs as a coroutine of the sender's body.</summary>
    private static void Start(ConCommandArgs args, Func<CharacterBody, IEnumerator> probe)
    {
        CharacterBody body = args.GetSenderBody();
        body.StartCoroutine(probe(body));
    }
}
