using System.Collections;
using BepInEx.Logging;
using RoR2.ContentManagement;

namespace RiskOfInvincible.Content;

/// <summary>
/// One character's content. CharacterPluginBase runs Load as part of the game's content load.
/// </summary>
public interface ISurvivorModule
{
    string Identifier { get; }
    IEnumerator Load(ContentPack content, ManualLogSource log);
}
