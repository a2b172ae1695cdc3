// Does the mod loader's part at game start: points the loader's folders at a game folder, starts
// the patcher, then hands it the game assemblies it names.
// Usage: dotnet run --project examples/Preloader -- <game folder>
using System.IO;
using System.Linq;
using BepInEx;
using BundleSlimmer;
using Mono.Cecil;

var game = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
Patcher.Initialize();

var managed = Directory.GetDirectories(game, "*_Data").Select(d => Path.Combine(d, "Managed")).FirstOrDefault(Directory.Exists);
foreach (var name in Patcher.TargetDLLs)
{
    var file = managed == null ? null : Path.Combine(managed, name);
    if (file == null || !File.Exists(file)) continue;
    using var assembly = AssemblyDefinition.ReadAssembly(file);
    Patcher.Patch(assembly);
}
