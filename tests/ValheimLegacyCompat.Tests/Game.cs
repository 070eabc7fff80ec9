using System;
using System.IO;
using BepInEx;
using LegacyCompat;
using Mono.Cecil;
using ValheimLegacyCompat.Poc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimLegacyCompat.Tests
{
    /// <summary>
    /// One copy of the game folder that the build lays out, for the whole run: the patcher keeps
    /// its roots and its hook for the rest of the process, so every test shares them.
    /// </summary>
    internal static class Game
    {
        public static readonly string Root = Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game"),
            Path.Combine(Path.GetTempPath(), "lc-game-" + Guid.NewGuid().ToString("N")));
        public static readonly string Managed = Path.Combine(Root, "valheim_Data", "Managed");
        public static readonly string Core = Path.Combine(Root, "BepInEx", "core");
        public static readonly string Plugins = Path.Combine(Root, "BepInEx", "plugins");
        public static readonly string LegacyMod = Path.Combine(Plugins, "ValheimCuisine", "ValheimCuisine.dll");
        public static readonly string PlainMod = Path.Combine(Plugins, "PlainMod", "PlainMod.dll");
        public static readonly ModuleDefinition Module = ReadModule(Path.Combine(Managed, "assembly_valheim.dll"));
        private static bool _started;

        /// <summary>Does the host's part once: sets the paths and calls Initialize as the preloader does.</summary>
        public static void Start()
        {
            if (_started) return;
            _started = true;
            Paths.BepInExRootPath = Path.Combine(Root, "BepInEx");
            Paths.PluginPath = Plugins;
            Paths.ManagedPath = Managed;
            Paths.BepInExAssemblyDirectory = Core;
            LegacyCompatPocPatcher.Initialize();
        }

        public static ModuleDefinition ReadModule(string path)
            => ModuleDefinition.ReadModule(path, new ReaderParameters { AssemblyResolver = RuleEngine.BuildResolver(Managed, Core, Plugins) });

        /// <summary>The legacy mod, read afresh so each test may change it.</summary>
        public static ModuleDefinition ReadLegacyMod() => ReadModule(LegacyMod);

        private static string Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string dest = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest);
            }
            Directory.CreateDirectory(Path.Combine(to, "BepInEx", "patchers"));
            return to;
        }
    }
}
