/*
 * A BepInEx preloader patcher that rewrites no file on disk. Initialize records each call in a
 * per-process diagnostic file, then hands a named log source to RealWork, which installs the
 * runtime load hook. Patch only logs, because the empty TargetDLLs gives the preloader nothing to
 * pass to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;

namespace ValheimLegacyCompat.Poc
{
    public static class LegacyCompatPocPatcher
    {
        /// <summary>
        /// Counts Initialize calls in this process. The count goes into the diagnostic line, so a
        /// repeated call shows up in the file.
        /// </summary>
        private static int _initializeCount;

        // TargetDLLs is empty deliberately — assembly_valheim.dll is not rewritten on disk.
        public static IEnumerable<string> TargetDLLs => Array.Empty<string>();

        public static void Initialize()
        {
            _initializeCount++;

            // The marker write is best-effort. Any failure is swallowed so that the log source and
            // the hook install below still run.
            try
            {
                string diagRoot = Path.Combine(Paths.BepInExRootPath, "LegacyCompatDiagnostics");
                Directory.CreateDirectory(diagRoot);
                DateTime procStart = Process.GetCurrentProcess().StartTime;
                // The name comes from the process start time, so every call in one run appends to
                // the same file and each launch gets a new one.
                string diagFile = Path.Combine(diagRoot, $"initializer_diagnostic_{procStart:yyyyMMdd_HHmmss}.log");
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] Initialize() entered (invocation #{_initializeCount} this process).{Environment.NewLine}";
                File.AppendAllText(diagFile, line);
            }
            catch { }

            var log = Logger.CreateLogSource("LegacyCompatPoc");

            try
            {
                RealWork.InstallMechanismAOnlyFromInitializer(log);
            }
            catch (Exception ex)
            {
                log.LogError($"RealWork.InstallMechanismAOnlyFromInitializer threw: {ex}");
            }
        }

        // TargetDLLs is empty, so BepInEx should never actually invoke Patch — if it ever does,
        // we log it instead of silently doing nothing.
        public static void Patch(AssemblyDefinition a)
        {
            var log = Logger.CreateLogSource("LegacyCompatPoc");
            log.LogInfo("PoC discovered: Patch() callback fired by BepInEx.Preloader (unexpected — TargetDLLs should be empty).");
        }
    }
}
