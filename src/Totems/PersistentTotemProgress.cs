/*
 * Table fills a per-profile kill cache from disk the first time a profile is read. OnDeath,
 * subscribed by Start, adds to that cache and rewrites the profile's whole file on each counted
 * kill. Stop unsubscribes and empties the cache, so later reads load from the files again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RiskOfInvincible.Core;
using RoR2;

namespace RiskOfInvincible.Totems;

/// <summary>
/// Kills per local profile and body, counted from the server's kill event for bodies that have a
/// totem and kept in AssetFiles.Root/TotemProgress/&lt;profile&gt;.txt as "body=kills" lines.
/// </summary>
public static class PersistentTotemProgress
{
    static readonly Dictionary<string, Dictionary<string, ulong>> profiles = new();

    public static ulong Kills(UserProfile profile, string bodyName) => Table(profile) is { } table && table.TryGetValue(bodyName, out ulong kills) ? kills : 0;

    internal static void Start() => GlobalEventManager.onCharacterDeathServer += OnDeath;
    internal static void Stop() { GlobalEventManager.onCharacterDeathServer -= OnDeath; profiles.Clear(); }

    static void OnDeath(DamageReport report)
    {
        CharacterBody killer = report.attackerBody;
        // Skips deaths with no attacker body, self-kills and kills within the same team.
        if (!killer || killer == report.victimBody || report.attackerTeamIndex == report.victimTeamIndex) return;
        string body = BodyCatalog.GetBodyName(killer.bodyIndex);
        if (TotemRegistry.Find(body) == null) return;
        // A kill counts only for a local user whose current body is the killer, so remote players'
        // kills are never written here.
        foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            if (user.cachedBody == killer && Table(user.userProfile) is { } table)
            {
                table[body] = (table.TryGetValue(body, out ulong kills) ? kills : 0) + 1;
                Directory.CreateDirectory(Path.GetDirectoryName(PathOf(user.userProfile)));
                // The whole table is rewritten each time, so the file always matches the cached
                // counts.
                File.WriteAllLines(PathOf(user.userProfile), table.Select(pair => pair.Key + "=" + pair.Value));
            }
    }

    /// <summary>
    /// Characters not allowed in file names split the name and are rejoined with underscores, so
    /// "a/b" becomes "a_b.txt".
    /// </summary>
    static string PathOf(UserProfile profile) => Path.Combine(AssetFiles.Root, "TotemProgress", string.Join("_", profile.fileName.Split(Path.GetInvalidFileNameChars())) + ".txt");

    /// <summary>
    /// Null for a missing or nameless profile, which therefore reads 0 kills and keeps none.
    /// </summary>
    static Dictionary<string, ulong> Table(UserProfile profile)
    {
        if (profile == null || string.IsNullOrEmpty(profile.fileName)) return null;
        if (!profiles.TryGetValue(profile.fileName, out Dictionary<string, ulong> table))
        {
            profiles.Add(profile.fileName, table = new Dictionary<string, ulong>());
            string path = PathOf(profile);
            if (AssetFiles.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    // Taking the last '=' lets a body name contain '='. Lines with no '=', a
                    // leading '=', or a count that is not a number are skipped. A repeated name
                    // keeps its later value.
                    int split = line.LastIndexOf('=');
                    if (split > 0 && ulong.TryParse(line.Substring(split + 1), out ulong kills)) table[line.Substring(0, split)] = kills;
                }
        }
        return table;
    }
}
