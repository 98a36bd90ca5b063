using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using RiskOfInvincible.Combat;
using RiskOfInvincible.Audio;
using RiskOfInvincible.Content;
using RiskOfInvincible.Flight;
using RiskOfInvincible.Totems;
using RoR2.ContentManagement;
using UnityEngine.Networking;

namespace RiskOfInvincible.Framework;

/// <summary>
/// Lifecycle of one character plug-in: framework-wide state, then the character's own setup, then
/// its module as a content-pack provider; the character shuts down when the plug-in is destroyed.
/// </summary>
public abstract class CharacterPluginBase : BaseUnityPlugin, IContentPackProvider
{
    /// <summary>
    /// Live character plug-ins: the first one starts the shared state and the last one stops it.
    /// </summary>
    static int live;
    ISurvivorModule module;
    readonly ContentPack content = new ContentPack();

    protected abstract ISurvivorModule CreateModule();
    protected abstract void InitializeCharacter(ConfigFile config);
    protected abstract void ShutdownCharacter();

    protected void Awake()
    {
        if (live++ == 0) { AudioMix.Bind(Config); PersistentTotemProgress.Start(); TotemSynchronization.Start(gameObject); DashCollisionGuard.Hook(); NetworkServer.RegisterHandler(FlightController.MessageId, FlightController.Receive); }
        InitializeCharacter(Config);
        module = CreateModule();
        ContentManager.collectContentPackProviders += Collect;
    }

    protected void OnDestroy()
    {
        ContentManager.collectContentPackProviders -= Collect;
        ShutdownCharacter();
        if (--live == 0) { DashCollisionGuard.Unhook(); TotemSynchronization.Stop(); PersistentTotemProgress.Stop(); CombatContent.Stop(); FlightAudioDriver.Stop(); NetworkServer.UnregisterHandler(FlightController.MessageId); }
    }

    void Collect(ContentManager.AddContentPackProviderDelegate add) => add(this);

    string IContentPackProvider.identifier => "RiskOfInvincible." + module.Identifier;

    IEnumerator IContentPackProvider.LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
    {
        CombatContent.AddTo(content);
        IEnumerator load = module.Load(content, Logger);
        while (true)
        {
            // A yield cannot sit inside a try with a catch, so only the step is guarded.
            try { if (!load.MoveNext()) yield break; }
            catch (Exception e) { Logger.LogError(module.Identifier + " failed to load: " + e); throw; }
            yield return load.Current;
        }
    }

    IEnumerator IContentPackProvider.GenerateContentPackAsync(GetContentPackAsyncArgs args)
    {
        ContentPack.Copy(content, args.output);
        yield break;
    }

    IEnumerator IContentPackProvider.FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
}

/// <summary>
/// Character plug-ins depend on the framework plug-in com.oatmeal.riskofinvincible.core. The framework
/// ships in their own assembly, so it declares that id here and BepInEx registers it from the same file.
/// </summary>
[BepInPlugin("com.oatmeal.riskofinvincible.core", "RiskOfInvincible Core", "0.39.23")]
public sealed class CorePlugin : BaseUnityPlugin { }
