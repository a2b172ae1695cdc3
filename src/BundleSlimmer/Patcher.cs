using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;

namespace BundleSlimmer;

/// <summary>
/// Converts LZMA asset bundles in the plugins folder to chunked LZ4, so that Unity reads them
/// from disk on demand instead of unpacking every bundle it loads into memory.
///
/// Runs at preloader start, before any bundle is opened. Bundles that need no change
/// are left alone, so on later starts this does nothing but list the plugins folder.
/// </summary>
public static class Patcher
{
    /// <summary>Smaller files are not checked.</summary>
    const long MinFileBytes = 256 * 1024;

    const long GB = 1L << 30;
    const long MB = 1L << 20;

    /// <summary>
    /// Bump this when the conversion changes, so bundles converted by an older version are redone.
    /// </summary>
    const string ManifestVersion = "2";

    static ManualLogSource log;

    /// <summary>
    /// No game assemblies are patched; this preloader only rewrites files.
    /// </summary>
    public static IEnumerable<string> TargetDLLs => Array.Empty<string>();

    /// <summary>Unused: this patches files, not game code.</summary>
    public static void Patch(AssemblyDefinition assembly) { }

    public static void Initialize()
    {
        log = Logger.CreateLogSource("BundleSlimmer");

        var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, "lcmemfix.BundleSlimmer.cfg"), true);
        var enabled = cfg.Bind("General", "Enabled", true,
            "Convert LZMA asset bundles in BepInEx/plugins to chunked LZ4 before the game starts. " +
            "Unity unpacks a whole LZMA bundle into RAM; LZ4 bundles are read from disk as needed.");
        var fixAudio = cfg.Bind("General", "FixAudio", true,
            "Also switch bundle audio clips from Decompress On Load (raw PCM held in RAM) to " +
            "Compressed In Memory.");
        var threads = cfg.Bind("General", "Threads", 0, "Bundles converted at the same time. 0 = half the CPU cores.");
        var keepFree = cfg.Bind("General", "KeepFreeGB", 3f,
            "Skip a bundle if converting it would leave less than this much free space on the drive.");

        if (!enabled.Value) return;
        try
        {
            // Zero or less picks half the cores, never fewer than one.
            Run(threads.Value > 0 ? threads.Value : Math.Max(1, Environment.ProcessorCount / 2),
                (long)(keepFree.Value * GB), fixAudio.Value);
        }
        catch (Exception e)
        {
            // Never stop the game from starting; the bundles themselves still load as before.
            log.LogError("Stopped: " + e);
        }
    }

    static void Run(int threads, long keepFree, bool fixAudio)
    {
        var timer = Stopwatch.StartNew();
        var manifestPath = Path.Combine(Paths.CachePath, "lcmemfix.BundleSlimmer.txt");
        // A different audio setting changes the version, so every bundle is checked again.
        var version = ManifestVersion + (fixAudio ? "a" : "");
        var done = LoadManifest(manifestPath, version);
        // Starts from earlier entries, so files removed since are still kept and unchanged ones
        // stay recorded.
        var finished = new ConcurrentDictionary<string, string>(done);

        var pending = new List<string>();
        foreach (var path in Directory.EnumerateFiles(Paths.PluginPath, "*", SearchOption.AllDirectories))
        {
            if (path.EndsWith(".slimming", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".slimming.raw", StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(path); // left behind by an interrupted run
                continue;
            }
            try
            {
                var fi = new FileInfo(path);
                if (fi.Length < MinFileBytes) continue;
                var key = Name(path);
                // A bundle is skipped only if its size and write time both match the record.
                if (done.TryGetValue(key, out var stamp) && stamp == Stamp(fi)) continue;
                if (Converter.LooksLikeBundle(path)) pending.Add(path);
            }
            catch (Exception e)
            {
                log.LogDebug($"Skipped {Name(path)}: {e.Message}");
            }
        }

        if (pending.Count == 0)
        {
            log.LogInfo($"All bundles already slim ({timer.ElapsedMilliseconds} ms)");
            return;
        }

        log.LogMessage($"Checking {pending.Count} new or changed asset bundles. Converting them makes them read from disk " +
                       "instead of sitting unpacked in RAM. This happens once per mod version and can take a few minutes.");
        var converted = 0;
        var failed = 0;
        var clips = 0;
        long before = 0, after = 0;
        // Largest first, so the longest conversions start early and do not leave one thread
        // finishing alone.
        Parallel.ForEach(pending.OrderByDescending(p => new FileInfo(p).Length).ToList(),
            new ParallelOptions { MaxDegreeOfParallelism = threads },
            path =>
            {
                var oldSize = new FileInfo(path).Length;
                var r = ConvertOne(path, keepFree, fixAudio);
                if (r == null) { Interlocked.Increment(ref failed); return; }
                // Stamped after the rewrite, so the file's new size and time are what match next
                // start.
                finished[Name(path)] = Stamp(new FileInfo(path));
                // Bundles needing no change are still recorded, so they are not read again.
                if (!r.Rewritten) return;
                var newSize = new FileInfo(path).Length;
                Interlocked.Add(ref before, oldSize);
                Interlocked.Add(ref after, newSize);
                Interlocked.Add(ref clips, r.ClipsFlipped);
                var n = Interlocked.Increment(ref converted);
                log.LogInfo($"[{n}] {Name(path)}: {oldSize / MB} MB -> {newSize / MB} MB" +
                            (r.ClipsFlipped > 0 ? $", {r.ClipsFlipped} audio clips fixed" : ""));
            });

        SaveManifest(manifestPath, version, finished);
        log.LogMessage($"Rewrote {converted} of {pending.Count} bundles in {timer.Elapsed.TotalSeconds:F0} s " +
                       $"({before / MB} MB -> {after / MB} MB on disk, {clips} audio clips fixed)" +
                       (failed > 0 ? $", {failed} left as they were" : ""));
    }

    static Converter.Result ConvertOne(string path, long keepFree, bool fixAudio)
    {
        var temp = path + ".slimming";
        try
        {
            long rawSize;
            using (var f = File.OpenRead(path)) rawSize = Converter.Read(f).UncompressedSize;

            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            // Room is kept for both the raw side file and the output, each assumed up to the
            // uncompressed size.
            if (drive.AvailableFreeSpace - 2 * rawSize < keepFree)
            {
                log.LogWarning($"Skipped {Name(path)}: not enough free disk space ({drive.AvailableFreeSpace / GB} GB free)");
                return null;
            }

            var r = Converter.Convert(path, temp, fixAudio);
            if (!r.Rewritten) return r;
            // Checked before the original is replaced; any mismatch throws and keeps the original.
            Converter.Verify(temp, r.Checksum, r.RawSize);
            // Swapped in one step, so a failed swap leaves the original in place for the catch below.
            File.Replace(temp, path, null);
            return r;
        }
        catch (Exception e)
        {
            // Unity loads bundles with native code: a broken rewrite would not be caught, so
            // never replace the original without it checking out whole.
            log.LogWarning($"Could not convert {Name(path)}, left as it was: {e.Message}");
            TryDelete(temp);
            return null;
        }
    }

    /// <summary>Size and time are what identify a file: no need to read a 15 GB bundle to hash it.</summary>
    static string Stamp(FileInfo fi) => $"{fi.Length}:{fi.LastWriteTimeUtc.Ticks}";

    static Dictionary<string, string> LoadManifest(string path, string version)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path)) return map;
            var lines = File.ReadAllLines(path);
            // A missing or different version line discards all records.
            if (lines.Length == 0 || lines[0] != "v" + version) return map;
            foreach (var line in lines.Skip(1))
            {
                // Splits at the last bar, so a bar in the file name is kept in the key.
                var i = line.LastIndexOf('|');
                if (i > 0) map[line.Substring(0, i)] = line.Substring(i + 1);
            }
        }
        catch (Exception e)
        {
            log.LogWarning("Could not read the list of finished bundles, checking all of them: " + e.Message);
        }
        return map;
    }

    static void SaveManifest(string path, string version, IDictionary<string, string> map)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string> { "v" + version };
            lines.AddRange(map.OrderBy(kv => kv.Key).Select(kv => kv.Key + "|" + kv.Value));
            File.WriteAllLines(path, lines);
        }
        catch (Exception e)
        {
            log.LogWarning("Could not save the list of finished bundles: " + e.Message);
        }
    }

    /// <summary>
    /// Relative to the plugins folder, so the record does not depend on where the game is
    /// installed.
    /// </summary>
    static string Name(string path) => path.Substring(Paths.PluginPath.Length).TrimStart('\\', '/');

    static void TryDelete(string path) { try { File.Delete(path); } catch { } }
}
