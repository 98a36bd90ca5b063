/*
 * Registers the Invincible character as a BepInEx plugin that depends on the shared core plugin.
 * The base class builds the survivor module from CreateModule and calls the two character hooks,
 * which start and stop every Invincible-specific system. InitializeCharacter reads the config for
 * flight, adrenaline and totem progress. Its order matters: InvincibleTotem binds its config
 * before the totem entry that reads it is registered.
 */
using BepInEx;
using RiskOfInvincible.Content;
using RiskOfInvincible.Framework;
using RiskOfInvincible.Survivors.Invincible;
using RiskOfInvincible.Totems;

namespace RiskOfInvincible
{
    [BepInPlugin(Guid, "Invincible", Version)]
    [BepInDependency("com.oatmeal.riskofinvincible.core", MinimumCoreVersion)]
    public sealed class Plugin : CharacterPluginBase
    {
        public const string Guid = "com.oatmeal.riskofinvincible.invincible";
        public const string Version = "0.38.62";
        public const string MinimumCoreVersion = "0.39.23";

        protected override ISurvivorModule CreateModule() => new InvincibleSurvivor();
        protected override void InitializeCharacter(BepInEx.Configuration.ConfigFile config)
        {
            // Each subsystem is started here and stopped in ShutdownCharacter, so anything added
            // to one list needs a matching call in the other.
            InvincibleMeleeContactNetwork.Initialize();
            InvincibleKnockbackPlayback.Initialize();
            InvincibleUmbraOwnership.Initialize();
            InvincibleSurvivor.BindFlight(config);
            HumanAdrenaline.Initialize(config);
            AdrenalineHud.Initialize();
            InvincibleTotem.Initialize(config);
            // Registered after InvincibleTotem.Initialize because the entry forwards MasteryKills,
            // which is bound there.
            TotemRegistry.Register(new InvincibleTotemEntry());
            InvincibleTotemRuntime.Initialize(gameObject);
        }
        protected override void ShutdownCharacter()
        {
            InvincibleMeleeContactNetwork.Shutdown();
            InvincibleKnockbackPlayback.Shutdown();
            InvincibleBloodOverlay.Shutdown();
            InvincibleUmbraOwnership.Shutdown();
            InvincibleTotemRuntime.Shutdown();
            AdrenalineHud.Shutdown();
            ReferenceSfx.Shutdown();
            HeadbuttImpactAudio.Shutdown();
            InvincibleSelectionAudio.Shutdown();
            EntranceAudio.Shutdown();
            HumanAdrenaline.Shutdown();
            InvincibleTotem.Shutdown();
            // This key must equal InvincibleTotem.BodyName, because the entry registered above
            // reports that name as its BodyName.
            TotemRegistry.Unregister("ROI_InvincibleBody");
        }
    }
}
