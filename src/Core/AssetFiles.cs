using System;
using System.IO;
using System.Text;

namespace RiskOfInvincible.Core;

/// <summary>
/// Private files by absolute path. Their folder is Root, %LOCALAPPDATA%/RiskOfInvincible
/// ($XDG_DATA_HOME or ~/.local/share on Linux .NET). DoNotVerify: a data folder that does not exist yet
/// would otherwise give "" and a path relative to the working directory.
/// </summary>
public static class AssetFiles
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RiskOfInvincible");
    public static bool Exists(string path) => File.Exists(path);
    public static byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
    public static string ReadAllText(string path) => File.ReadAllText(path, Encoding.UTF8);
    public static Stream OpenRead(string path) => File.OpenRead(path);
}
