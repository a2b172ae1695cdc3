// Stand-in for the BepInEx mod loader's logging: each message is one console line.
using System;

namespace BepInEx.Logging;

public static class Logger
{
    public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void LogError(object data) => Log("Error", data);

    public void LogWarning(object data) => Log("Warning", data);

    public void LogMessage(object data) => Log("Message", data);

    public void LogInfo(object data) => Log("Info", data);

    public void LogDebug(object data) => Log("Debug", data);

    /// <summary>
    /// Writes straight to the console; BepInEx hands each message to its registered log listeners
    /// instead.
    /// </summary>
    void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
}
