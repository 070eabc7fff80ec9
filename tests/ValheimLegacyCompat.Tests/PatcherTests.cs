/*
 * Exercises the patcher end to end through the shared game copy. Game.Start sets the paths and
 * installs the load hook, and after that every Assembly.LoadFile call goes through the hook. The
 * tests then read back three things: the diagnostic logs written under BepInEx, the console log
 * lines, and where each loaded assembly came from, either a repaired copy in LegacyCompatCache or
 * its original path. The hook and the cache last for the whole process, so these tests depend on
 * shared state and run without parallelism.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using LegacyCompat;
using Mono.Cecil;
using Mono.Cecil.Cil;
using ValheimLegacyCompat.Poc;
using Xunit;

namespace ValheimLegacyCompat.Tests
{
    public class PatcherTests
    {
        /// <summary>
        /// Reads the one log file that matches the pattern. Single throws if there is no match or
        /// more than one, so a second log of the same kind fails the test.
        /// </summary>
        private static string Diagnostics(string pattern)
            => File.ReadAllText(Directory.GetFiles(Path.Combine(Game.Root, "BepInEx", "LegacyCompatDiagnostics"), pattern).Single());

        /// <summary>
        /// Console.Out is restored in finally, so an action that throws still leaves later output
        /// going to the console. Returns all the text the action wrote.
        /// </summary>
        private static string CaptureConsole(Action action)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(previous); }
            return output.ToString();
        }

        [Fact]
        public void InitializeInstallsTheLoadHookOnceAndPatchOnlyLogs()
        {
            Game.Start();
            // Start may already have run in another test; this direct call is then a later
            // invocation, and the initializer log keeps both entries for the process.
            LegacyCompatPocPatcher.Initialize();

            string initializer = Diagnostics("initializer_diagnostic_*.log");
            Assert.Contains("Initialize() entered (invocation #1 this process)", initializer);
            Assert.Contains("Initialize() entered (invocation #2 this process)", initializer);
            string poc = Diagnostics("poc_diagnostic_*.log");
            // The install is logged as succeeding once; the second Initialize short-circuits
            // instead of hooking again.
            Assert.Single(poc.Split('\n'), l => l.Contains("Mechanism A install SUCCEEDED"));
            Assert.Contains("SHORT-CIRCUITED", poc);

            // The hook logs each LoadFile path, even for a mod that needs no repair.
            Assert.Matches($@"\[Info:LegacyCompatPoc\] \[MechanismA #\d+\] Assembly\.LoadFile called with: {Regex.Escape(Game.PlainMod)}", CaptureConsole(() => Assembly.LoadFile(Game.PlainMod)));
            Assert.Contains("[Info:LegacyCompatPoc] PoC discovered: Patch() callback fired", CaptureConsole(() => LegacyCompatPocPatcher.Patch(null)));
            // No DLLs are listed for the preloader to patch; the work happens in the load hook.
            Assert.Empty(LegacyCompatPocPatcher.TargetDLLs);
        }

        [Fact]
        public void LegacyModLoadsRepairedFromTheCache()
        {
            Game.Start();
            // Loading by the original path returns the repaired copy from the cache.
            var loaded = Assembly.LoadFile(Game.LegacyMod);

            string package = Path.GetDirectoryName(loaded.Location);
            string entry = Path.GetDirectoryName(package);
            // The expected layout is Root/LegacyCompatCache/lc-<16 hex digits>/ValheimCuisine/,
            // and that folder holds only the DLL and manifest.json.
            Assert.Equal(Path.Combine(Game.Root, "LegacyCompatCache"), Path.GetDirectoryName(entry));
            Assert.Matches("^lc-[0-9a-f]{16}$", Path.GetFileName(entry));
            Assert.Equal("ValheimCuisine", Path.GetFileName(package));
            Assert.Equal(new[] { "ValheimCuisine.dll", "manifest.json" }, Directory.GetFiles(package).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            string cacheKey = Path.Combine(entry, "cachekey.txt");
            // These are the keys of cachekey.txt, in this order; each line has the form key=value.
            Assert.Equal(new[] { "originalHash", "valheimHash", "ruleSetHash", "combinedHash", "canonicalIdentity", "appliedRuleIds", "transformedHash", "sourcePath" },
                File.ReadAllLines(cacheKey).Select(l => l.Substring(0, l.IndexOf('='))));
            // The repaired copy keeps the mod's own assembly identity.
            Assert.Equal("ValheimCuisine, Version=2.2.8.0, Culture=neutral, PublicKeyToken=null", loaded.FullName);
            using (var copy = Game.ReadModule(loaded.Location))
            {
                // Rescanning the cached copy against the current game finds nothing left to
                // repair.
                var (findings, harmonyFindings) = RuleEngine.ScanModule(copy, Game.Module);
                Assert.False(RuleEngine.HasFixable(findings, harmonyFindings));
            }

            // The same inputs rebuild the entry.
            string stale = Path.Combine(package, "stale.txt");
            File.WriteAllText(stale, "");
            // The same location comes back and stale.txt is gone, so the package folder is written
            // again rather than reused as it stood.
            Assert.Equal(loaded.Location, Assembly.LoadFile(Game.LegacyMod).Location);
            Assert.False(File.Exists(stale));

            // An entry whose metadata differs is refused and the original loads.
            File.WriteAllLines(cacheKey, File.ReadAllLines(cacheKey).Select(l => l.StartsWith("originalHash=") ? "originalHash=0" : l));
            Assert.Equal(Game.LegacyMod, Assembly.LoadFile(Game.LegacyMod).Location);
        }

        /// <summary>Writes the legacy mod under another assembly name, changed first by <paramref name="change"/>.</summary>
        private static string WriteRenamedLegacyMod(string folder, string name, Action<ModuleDefinition> change)
        {
            // Each renamed mod gets a folder named after it, laid out as under plugins.
            string path = Path.Combine(folder, name, name + ".dll");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var mod = Game.ReadLegacyMod())
            {
                // Only the assembly name changes before the optional edit; the types stay as in
                // the legacy mod.
                mod.Assembly.Name.Name = name;
                change(mod);
                mod.Assembly.Write(path);
            }
            return path;
        }

        [Fact]
        public void WhatNeedsNoRepairOrIsRefusedLoadsFromItsOwnPath()
        {
            Game.Start();
            // The patchers folder, which Game.Copy creates, is outside plugins, so this copy loads
            // untouched even though it would need repair.
            string outsidePlugins = WriteRenamedLegacyMod(Path.Combine(Game.Root, "BepInEx", "patchers"), "OutsideMod", mod => { });
            string refused = WriteRenamedLegacyMod(Game.Plugins, "RefusedMod", mod =>
            {
                // Changes the read of Everybody into a load of its address. A constant cannot
                // supply an address, so the literal-field rule cannot apply, and the diagnostic
                // logs an unsupported transformation.
                var load = mod.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody)
                    .SelectMany(m => m.Body.Instructions).Single(i => i.OpCode == OpCodes.Ldsfld && ((FieldReference)i.Operand).Name == "Everybody");
                load.OpCode = OpCodes.Ldsflda;
            });

            // PlainMod needs no repair, and the other two are outside plugins or refused; each one
            // reports its own path.
            foreach (var path in new[] { Game.PlainMod, outsidePlugins, refused })
                Assert.Equal(path, Assembly.LoadFile(path).Location);
            Assert.Contains("UNSUPPORTED TRANSFORMATION", Diagnostics("poc_diagnostic_*.log"));
        }
    }
}
