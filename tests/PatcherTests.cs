/*
 * Runs Patcher.Initialize end to end on bundles under a temporary loader root, one root per test
 * instance, and checks the files, settings file, cache record and console log it leaves. Put
 * builds a format 21 bundle with Bundles and returns its raw data; Start captures the log of one
 * Initialize. Tests compare rewritten bundles, unpacked with Bundles.Unpack, against what Put
 * returned.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Mono.Cecil;
using Xunit;

namespace BundleSlimmer.Tests;

/// <summary>The jobs, each through Patcher.Initialize with the loader's root in a temporary folder.</summary>
[Collection("Paths")]
public class PatcherTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "slimmer-" + Guid.NewGuid().ToString("N"));
    readonly string cfg;

    public PatcherTests()
    {
        // Paths.BepInExRootPath and Console are process-wide, hence the Paths collection, whose
        // tests xUnit runs one at a time.
        Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
        Directory.CreateDirectory(Paths.PluginPath);
        cfg = Path.Combine(Paths.ConfigPath, "lcmemfix.BundleSlimmer.cfg");
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Writes a bundle under plugins and returns its data.</summary>
    static byte[] Put(string name, uint kind = Bundles.Lzma, int resource = 400 * 1024, int seed = 1, params int[] loadTypes)
    {
        // With no load types the serialized file holds only the MonoBehaviour.
        var sf = Bundles.SerializedFile(21, true, "clip", loadTypes);
        var data = sf.Concat(Bundles.Resource(resource, seed)).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(Plugin(name)));
        File.WriteAllBytes(Plugin(name), Bundles.Build(data, Bundles.Nodes(sf.Length, resource), kind));
        return data;
    }

    static string Plugin(string name) => Path.Combine(Paths.PluginPath, name);

    static string Start()
    {
        // The stub logger prints to the console, so swapping Console.Out captures the log.
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { Patcher.Initialize(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    [Fact]
    public void Slim()
    {
        // ModA is LZMA and gets rewritten; ModB is stored, counted among the 2, and left byte for
        // byte.
        var data = Put("ModA/x.bundle");
        Put("ModB/y.bundle", Bundles.Stored);
        var stored = File.ReadAllBytes(Plugin("ModB/y.bundle"));

        var log = Start();

        Assert.Equal(data, Bundles.Unpack(Plugin("ModA/x.bundle"), out var b));
        // Once converted: block info at the end, blocks stored (0) or LZ4 (2) with at least one
        // LZ4, each at most 128 KiB.
        Assert.NotEqual(0u, b.Flags & 0x80);
        Assert.Contains((ushort)2, b.BlockFlags);
        Assert.All(b.BlockFlags, f => Assert.True(f == 0 || f == 2));
        Assert.All(b.BlockUncompressed, n => Assert.True(n <= 128 * 1024));
        Assert.Equal(stored, File.ReadAllBytes(Plugin("ModB/y.bundle")));
        Assert.Contains("[1] ModA/x.bundle: 0 MB -> 0 MB", log);
        Assert.Contains("Rewrote 1 of 2 bundles", log);
    }

    [Fact]
    public void Remember()
    {
        Put("a.bundle");
        Put("b.bundle");
        Assert.Contains("Rewrote 2 of 2 bundles", Start());
        // First line v2a, then one line per bundle whose first '|' field is its path.
        var record = File.ReadAllLines(Path.Combine(Paths.CachePath, "lcmemfix.BundleSlimmer.txt"));
        Assert.Equal(new[] { "v2a", "a.bundle", "b.bundle" }, record.Select(l => l.Split('|')[0]));

        Assert.Contains("All bundles already slim", Start());

        // New random bytes make only a.bundle changed.
        Put("a.bundle", seed: 2);
        var log = Start();
        Assert.Contains("Checking 1 new or changed", log);
        Assert.Contains("Rewrote 1 of 1 bundles", log);

        // Changing FixAudio makes both bundles count as changed again.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("FixAudio = true", "FixAudio = false"));
        Assert.Contains("Checking 2 new or changed", Start());
    }

    [Fact]
    public void Settings()
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        // With Enabled = false nothing is printed and the bundle is untouched, but the file is
        // rewritten with every other setting at its default.
        File.WriteAllText(cfg, "# edited\n[General]\nEnabled = false\n");
        Put("a.bundle");
        var before = File.ReadAllBytes(Plugin("a.bundle"));

        Assert.Equal("", Start());
        Assert.Equal(before, File.ReadAllBytes(Plugin("a.bundle")));
        var text = File.ReadAllText(cfg);
        foreach (var line in new[] { "Enabled = false", "FixAudio = true", "Threads = 0", "KeepFreeGB = 3" })
            Assert.Contains(line, text);

        // Enabled returns to its default; 1000000.5 GB is never free, so the bundle is skipped and
        // not recorded, and the next run checks it again.
        File.WriteAllText(cfg, "[General]\nKeepFreeGB = 1000000.5\n");
        var log = Start();
        Assert.Contains("Skipped a.bundle: not enough free disk space", log);
        Assert.Contains("1 left as they were", log);
        Assert.Equal(before, File.ReadAllBytes(Plugin("a.bundle")));
        Assert.Contains("Checking 1 new or changed", Start());
    }

    [Fact]
    public void Safety()
    {
        // Cut short, this bundle cannot convert; the 100 KiB bundle and the file that is no bundle
        // stay untouched and uncounted.
        Put("bad.bundle", resource: 600 * 1024);
        var bad = File.ReadAllBytes(Plugin("bad.bundle"))[..(400 * 1024)];
        File.WriteAllBytes(Plugin("bad.bundle"), bad);
        Put("small.bundle", resource: 100 * 1024);
        var small = File.ReadAllBytes(Plugin("small.bundle"));
        var other = Bundles.Resource(300 * 1024);
        File.WriteAllBytes(Plugin("other.bin"), other);
        File.WriteAllText(Plugin("old.bundle.slimming"), "");
        File.WriteAllText(Plugin("old.bundle.slimming.raw"), "");

        var log = Start();

        Assert.Contains("Could not convert bad.bundle, left as it was", log);
        Assert.Contains("Rewrote 0 of 1 bundles", log);
        Assert.Contains("1 left as they were", log);
        Assert.Equal(bad, File.ReadAllBytes(Plugin("bad.bundle")));
        Assert.Equal(small, File.ReadAllBytes(Plugin("small.bundle")));
        Assert.Equal(other, File.ReadAllBytes(Plugin("other.bin")));
        Assert.Empty(Directory.GetFiles(Paths.PluginPath, "*.slimming*"));

        Directory.Delete(Paths.PluginPath, true);
        Assert.Contains("Stopped", Start());
    }

    [Fact]
    public void LoaderContract()
    {
        // Nothing is named to patch, and Patch leaves an assembly byte for byte as written.
        Assert.Empty(Patcher.TargetDLLs);
        using var assembly = AssemblyDefinition.CreateAssembly(
            new AssemblyNameDefinition("Game", new Version(1, 0)), "Game", ModuleKind.Dll);
        var before = new MemoryStream();
        assembly.Write(before);
        Patcher.Patch(assembly);
        var after = new MemoryStream();
        assembly.Write(after);
        Assert.Equal(before.ToArray(), after.ToArray());
    }

    [Fact]
    public void FixAudio()
    {
        // Only the clip at 0 switches, giving the file built with 1, 1, 2; the MonoBehaviour at 0
        // and the resource stay.
        var data = Put("a.bundle", loadTypes: new[] { 0, 1, 2 });
        Put("lz.bundle", Bundles.Stored, loadTypes: new[] { 0 });
        var fixedData = Bundles.SerializedFile(21, true, "clip", 1, 1, 2);

        var log = Start();

        Assert.Equal(fixedData.Concat(data.Skip(fixedData.Length)), Bundles.Unpack(Plugin("a.bundle"), out _));
        Assert.Contains("a.bundle: 0 MB -> 0 MB, 1 audio clips fixed", log);
        Assert.Contains("lz.bundle: 0 MB -> 0 MB, 1 audio clips fixed", log);
        Assert.Contains("Rewrote 2 of 2 bundles", log);
        Assert.Contains("2 audio clips fixed)", log);

        // With FixAudio off a fresh bundle's data comes back unchanged.
        File.WriteAllText(cfg, "[General]\nFixAudio = false\n");
        data = Put("a.bundle", loadTypes: new[] { 0, 1, 2 });
        Start();
        Assert.Equal(data, Bundles.Unpack(Plugin("a.bundle"), out _));
    }
}
