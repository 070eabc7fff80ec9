/*
 * Stand-in for the BepInEx mod loader, which is not served here: only the members the patcher
 * calls. The host's start (example/ or a test) sets the four paths from a game folder, and each log
 * line goes to the console with its source's name.
 */
using System;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
        public static string PluginPath { get; set; }
        public static string ManagedPath { get; set; }
        public static string BepInExAssemblyDirectory { get; set; }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine($"[Info:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error:{SourceName}] {data}");
    }
}
