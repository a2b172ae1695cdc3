// Stand-in for the BepInEx mod loader's Paths: the loader's folders under one settable root.
using System.IO;

namespace BepInEx;

public static class Paths
{
    /// <summary>The loader's root folder, the game folder's BepInEx; the host sets it.</summary>
    public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");

    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

    public static string CachePath => Path.Combine(BepInExRootPath, "cache");

    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
}
