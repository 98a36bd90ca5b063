/*
 * Checks that the totem's equip choice is kept separately for each profile file name. A null or
 * nameless profile reads as equipped and stores nothing. Reading the same config path again after
 * Shutdown restores the choice. Every profile starts equipped.
 */
using System.IO;
using BepInEx.Configuration;
using RoR2;

namespace Invincible.Tests;

public class TotemEquipTests
{
    [Fact]
    public void EquipPreferenceIsKeptPerProfileAndSaved()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
        UserProfile a = new UserProfile { fileName = "ProfileA" }, b = new UserProfile { fileName = "ProfileB" };
        InvincibleTotem.Initialize(new ConfigFile(path, false));
        True(InvincibleTotem.Equipped(a));
        InvincibleTotem.SetEquipped(a, false);
        False(InvincibleTotem.Equipped(a));
        True(InvincibleTotem.Equipped(b));
        // A missing or nameless profile keeps no preference and reads as equipped.
        InvincibleTotem.SetEquipped(null, false);
        True(InvincibleTotem.Equipped(null));
        True(InvincibleTotem.Equipped(new UserProfile()));
        InvincibleTotem.Shutdown();
        // A new ConfigFile on the same path still reads A as unequipped, so the choice is on disk
        // by the time Shutdown returns.
        InvincibleTotem.Initialize(new ConfigFile(path, false));
        False(InvincibleTotem.Equipped(a));
        True(InvincibleTotem.Equipped(b));
        InvincibleTotem.Shutdown();
        File.Delete(path);
    }
}
