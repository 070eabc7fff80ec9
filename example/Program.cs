/*
 * Does the host's part and no more: given a game folder, it sets the paths, calls the patcher's
 * Initialize as the BepInEx preloader does, then loads each DLL under the plugins folder as the
 * chainloader does and prints each loaded assembly's full name and location.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using ValheimLegacyCompat.Poc;

namespace ValheimLegacyCompat.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe <game folder>");
                return 2;
            }
            string root = Path.GetFullPath(args[0]);
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Paths.PluginPath = Path.Combine(root, "BepInEx", "plugins");
            Paths.ManagedPath = Path.Combine(root, "valheim_Data", "Managed");
            Paths.BepInExAssemblyDirectory = Path.Combine(root, "BepInEx", "core");

            LegacyCompatPocPatcher.Initialize();

            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                var assembly = Assembly.LoadFile(dll);
                Console.WriteLine($"Loaded {assembly.FullName} from {assembly.Location}");
            }
            return 0;
        }
    }
}
