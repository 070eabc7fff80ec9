/*
 * Intercepts every Assembly.LoadFile(string) call in the process through a Harmony prefix, and
 * tries to serve a repaired copy for libraries under the plugins directory. The prefix passes the
 * path to TryTransformAndCache, which proceeds in order: it reads the file, scans it against the
 * current game assembly with RuleEngine and applies rules. It then re-reads and rescans the
 * written bytes, mirrors the library's folder into a hash-named cache folder and loads the copy
 * from there. Any failure returns false, so the prefix lets the original LoadFile run.
 * InstallMechanismAOnlyFromInitializer must run first, since it sets the logger, the normalized
 * roots and the patch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LegacyCompat;
using Mono.Cecil;

namespace ValheimLegacyCompat.Poc
{
    internal static class RealWork
    {
        /// <summary>
        /// Set by InstallMechanismAOnlyFromInitializer and null before that, which is why the
        /// diagnostic helpers use Log?. The prefix can call Log directly because it is only patched
        /// in after Log is set.
        /// </summary>
        private static ManualLogSource Log;
        private static Harmony _harmony;

        // Stand-alone file diagnostic trail, independent of BepInEx's log-writing machinery.
        private static string _diagFile;
        /// <summary>
        /// Becomes true only once the directory exists and _diagFile is built. A failed attempt
        /// leaves it false, so a later call tries again.
        /// </summary>
        private static bool _diagPathsReady;
        private static bool _mechanismAInstalledOnce;

        /// <summary>
        /// Resolves the per-process diagnostic file, named from the process start time. On failure
        /// it reports to the BepInEx log and leaves _diagFile null, so Diag then writes to the log
        /// only.
        /// </summary>
        private static void DiagInitPathsOnce()
        {
            if (_diagPathsReady) return;
            try
            {
                string diagRoot = Path.Combine(Paths.BepInExRootPath, "LegacyCompatDiagnostics");
                Directory.CreateDirectory(diagRoot);
                DateTime procStart = Process.GetCurrentProcess().StartTime;
                _diagFile = Path.Combine(diagRoot, $"poc_diagnostic_{procStart:yyyyMMdd_HHmmss}.log");
                _diagPathsReady = true;
            }
            catch (Exception ex)
            {
                // Diagnostic trail is best-effort — it must never break the real PoC work. Surface the
                // reason to BepInEx's own logger so a failure to create the diagnostic directory is
                // itself diagnosable.
                try { Log?.LogError($"DiagInitPathsOnce failed (continuing without file diagnostics): {ex}"); } catch { }
            }
        }

        /// <summary>
        /// Sends the bare milestone to the BepInEx log and a millisecond-timestamped copy to the
        /// file. Each write swallows its own errors, so a logging failure never stops the caller.
        /// </summary>
        private static void Diag(string milestone)
        {
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {milestone}";
            try { Log?.LogInfo(milestone); } catch { }
            try
            {
                if (_diagFile != null) { File.AppendAllText(_diagFile, line + Environment.NewLine); }
            }
            catch { }
        }

        /// <summary>
        /// The milestone line carries only the exception type and message. The full ex.ToString()
        /// text, with stack trace and inner exceptions, goes to the file alone.
        /// </summary>
        private static void DiagException(string milestone, Exception ex)
        {
            Diag($"{milestone} — EXCEPTION: {ex.GetType().FullName}: {ex.Message}");
            try { if (_diagFile != null) { File.AppendAllText(_diagFile, ex.ToString() + Environment.NewLine); } } catch { }
        }

        public static void InstallMechanismAOnlyFromInitializer(ManualLogSource log)
        {
            // The logger has to be stored before the first Diag call, or early milestones would
            // reach only the file.
            Log = log;

            DiagInitPathsOnce();
            Diag("InstallMechanismAOnlyFromInitializer() entered (called from PatcherPlugin.Initializer).");

            // Guard: this method must install the hook at most once per game process.
            if (_mechanismAInstalledOnce)
            {
                Diag("InstallMechanismAOnlyFromInitializer() SHORT-CIRCUITED by defensive guard (expected exactly 1 invocation this run).");
                return;
            }

            // The flag is set before the install attempt, so an install that throws also counts as
            // done and is never retried in this process.
            _mechanismAInstalledOnce = true;

            try
            {
                // Both roots are stored fully resolved and with no trailing separator. This lets
                // MechanismA_Prefix compare them with StartsWith against Path.GetFullPath of each
                // requested path.
                _pluginsRootNormalized = Path.GetFullPath(Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The cache folder sits in the parent of the BepInEx root, beside it rather than
                // inside it.
                string cacheRoot = Path.Combine(Path.GetDirectoryName(Paths.BepInExRootPath), "LegacyCompatCache");
                _cacheRootNormalized = Path.GetFullPath(cacheRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                Diag($"Plugins root: {_pluginsRootNormalized}");
                Diag($"Cache root:   {_cacheRootNormalized}");

                _harmony = new Harmony("valheim.legacycompat.poc");

                // Mechanism A — global load-path shadow-cache prefix.
                var loadFileMethod = typeof(Assembly).GetMethod("LoadFile", new[] { typeof(string) });
                // GetMethod returns null instead of throwing when the overload is missing. In that
                // case the install only logs and no patch exists.
                if (loadFileMethod == null)
                {
                    Diag("Mechanism A install FAILED: could not find Assembly.LoadFile(string) via reflection.");
                }
                else
                {
                    // Harmony runs MechanismA_Prefix before the original method. When the prefix
                    // returns false, the original is skipped and the caller receives __result.
                    _harmony.Patch(loadFileMethod,
                        prefix: new HarmonyMethod(typeof(RealWork), nameof(MechanismA_Prefix)));
                    Diag("Mechanism A install SUCCEEDED: global prefix on System.Reflection.Assembly.LoadFile(string). Remains active for the rest of the process.");
                }
            }
            catch (Exception ex)
            {
                DiagException("Mechanism A install FAILED", ex);
            }

            Diag("InstallMechanismAOnlyFromInitializer() completed.");
        }

        private static string _pluginsRootNormalized;
        private static string _cacheRootNormalized;
        private static int _loadFileCount;

        /// <summary>
        /// Renders the SHA-256 digest as lowercase hex with two characters per byte, so the 32
        /// digest bytes give a 64-character string.
        /// </summary>
        private static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(bytes);
                var sb = new StringBuilder(h.Length * 2);
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Strips basePath from fullPath, ignoring case. For example, base plugins/Pkg and file
        /// plugins/Pkg/sub/a.dll give sub/a.dll. A path outside the base comes back in full.
        /// </summary>
        private static string RelativePath(string basePath, string fullPath)
        {
            string baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(fullPath);
            if (full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                return full.Substring(baseFull.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            return full;
        }

        /// <summary>
        /// Each read gets a new resolver built from the managed, BepInEx assembly and plugin
        /// directories.
        /// </summary>
        private static DefaultAssemblyResolver BuildResolver()
        {
            return RuleEngine.BuildResolver(Paths.ManagedPath, Paths.BepInExAssemblyDirectory, Paths.PluginPath);
        }

        // ---------- Mechanism A: global Assembly.LoadFile prefix ----------

        private static ModuleDefinition _gameModule;
        /// <summary>
        /// Holds the definition that owns _gameModule. Neither is ever disposed here.
        /// </summary>
        private static AssemblyDefinition _gameAssembly;

        /// <summary>
        /// Reads the current game assembly once and reuses its module for every later scan, rule
        /// pass and validation. If the read throws, _gameModule stays null and the next transform
        /// tries again.
        /// </summary>
        private static ModuleDefinition GetGameModule()
        {
            if (_gameModule != null) return _gameModule;
            _gameAssembly = AssemblyDefinition.ReadAssembly(
                Path.Combine(Paths.ManagedPath, "assembly_valheim.dll"),
                new ReaderParameters { AssemblyResolver = BuildResolver() });
            _gameModule = _gameAssembly.MainModule;
            return _gameModule;
        }

        /// <summary>
        /// Returning true lets the original LoadFile run, and returning false hands back __result
        /// instead. Only paths under the plugins root that are not under the cache root are ever
        /// transformed.
        /// </summary>
        private static bool MechanismA_Prefix(string path, ref Assembly __result)
        {
            // Numbers each intercepted call so that its log and diagnostic lines can be matched
            // up.
            _loadFileCount++;
            int callNum = _loadFileCount;

            Log.LogInfo($"[MechanismA #{callNum}] Assembly.LoadFile called with: {path}");

            string normalized;
            // GetFullPath throws on malformed input. Passing such a path through lets the original
            // LoadFile raise its own error for the caller.
            try { normalized = Path.GetFullPath(path); }
            catch (Exception ex)
            {
                DiagException($"[MechanismA #{callNum}] Path.GetFullPath FAILED for requested path '{path}' — passing through to original LoadFile", ex);
                // Let the original implementation surface its own error naturally.
                return true;
            }

            // Never transform anything already routed to our cache dir — prevents recursion if we
            // ever re-enter here for our own shadow file for any reason.
            if (_cacheRootNormalized != null && normalized.StartsWith(_cacheRootNormalized, StringComparison.OrdinalIgnoreCase))
                return true;

            // A null plugins root means the install never got that far. Anything outside the
            // plugins root is loaded untouched.
            if (_pluginsRootNormalized == null || !normalized.StartsWith(_pluginsRootNormalized, StringComparison.OrdinalIgnoreCase))
                return true;

            try
            {
                // A false result covers both "nothing to fix" and every failure. Either way,
                // control reaches the final return true.
                if (TryTransformAndCache(normalized, callNum, out Assembly loaded))
                {
                    __result = loaded;
                    return false; // skip original LoadFile, satisfy the caller with our shadow copy
                }
            }
            catch (Exception ex)
            {
                DiagException($"[MechanismA #{callNum}] Unhandled exception analyzing '{normalized}' — falling back to original Assembly.LoadFile", ex);
            }

            // Unsupported/uncertain transformation — loudly fall back, do not guess.
            return true;
        }

        /// <summary>
        /// Returns true with result set only when a repaired copy was written to the cache and
        /// loaded from there. Every other outcome leaves result null and returns false.
        /// </summary>
        private static bool TryTransformAndCache(string path, int callNum, out Assembly result)
        {
            result = null;

            byte[] originalBytes;
            try
            {
                originalBytes = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                DiagException($"[Transform #{callNum}] File.ReadAllBytes FAILED for '{path}'", ex);
                return false;
            }
            // The hash of the untouched file bytes is one of the three parts of the cache key.
            string originalHash = Sha256Hex(originalBytes);

            ModuleDefinition gameModule;
            // The game module is the reference point for the first scan, for the rules and for the
            // validation scan.
            try { gameModule = GetGameModule(); }
            catch (Exception ex)
            {
                DiagException($"[Transform #{callNum}] Loading current assembly_valheim.dll FAILED", ex);
                return false;
            }

            string originalIdentity;
            List<ReferenceFinding> findings;
            List<RuleEngine.HarmonyAmbiguityFinding> harmonyFindings;
            List<string> appliedRuleIds;
            byte[] transformedBytes;

            try
            {
                // The assembly is read from the bytes already in memory, so the hash and the
                // rewrite cover the same content.
                using (var resolver = BuildResolver())
                using (var inputStream = new MemoryStream(originalBytes))
                using (var assembly = AssemblyDefinition.ReadAssembly(inputStream, new ReaderParameters { AssemblyResolver = resolver }))
                {
                    // The identity is captured before any rule runs and compared with the
                    // rewritten assembly later.
                    originalIdentity = assembly.Name.FullName;
                    var scanResult = RuleEngine.ScanModule(assembly.MainModule, gameModule);
                    findings = scanResult.Findings;
                    harmonyFindings = scanResult.HarmonyFindings;

                    // With no fixable finding the library already matches the current game build,
                    // so it loads unchanged.
                    if (!RuleEngine.HasFixable(findings, harmonyFindings))
                    {
                        return false; // already current for every rule's target(s)
                    }

                    var fixableIds = RuleEngine.FixableRuleIds(findings, harmonyFindings);
                    Diag($"[Transform #{callNum}] {Path.GetFileName(path)}: {fixableIds.Count} applicable rule(s): {string.Join(", ", fixableIds)}");

                    // Works on the assembly's main module, which is written out below. It returns
                    // the ids of the rules that applied, while the scan's ids above are only
                    // logged.
                    appliedRuleIds = RuleEngine.ApplyAllApplicableRules(assembly.MainModule, gameModule, Rules.All);

                    if (appliedRuleIds.Count == 0)
                    {
                        Diag($"[Transform #{callNum}] Scan found fixable findings but ApplyAllApplicableRules applied nothing — treating as no-op, falling back.");
                        return false;
                    }

                    Diag($"[Transform #{callNum}] Applied rule(s): {string.Join(", ", appliedRuleIds)}");

                    using (var outStream = new MemoryStream())
                    {
                        // Written while the definition and its input stream are still open inside
                        // the using blocks.
                        assembly.Write(outStream);
                        transformedBytes = outStream.ToArray();
                    }
                }
            }
            catch (RuleEngine.UnsupportedTransformException ex)
            {
                // This exception type is caught before the general handler, so a rule that refuses
                // a case is logged as a refusal without a stack trace.
                Diag($"[Transform #{callNum}] UNSUPPORTED TRANSFORMATION — refusing this DLL per rule scope, not guessing: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                DiagException($"[Transform #{callNum}] Cecil load/scan/transform/serialize FAILED", ex);
                return false;
            }

            // Independent re-parse — not trusting the serializer's own writeback in isolation.
            try
            {
                // The written bytes are parsed again as a separate definition. Its identity must
                // match, and a fresh scan must find nothing fixable, or the copy is discarded.
                using (var reResolver = BuildResolver())
                using (var reInputStream = new MemoryStream(transformedBytes))
                using (var transformed = AssemblyDefinition.ReadAssembly(reInputStream, new ReaderParameters { AssemblyResolver = reResolver }))
                {
                    // Name.FullName covers name, version, culture and public key token, so a
                    // change to any of them fails this check.
                    if (transformed.Name.FullName != originalIdentity)
                    {
                        Diag($"[Transform #{callNum}] VALIDATION FAILED: assembly identity changed after transform (was '{originalIdentity}', now '{transformed.Name.FullName}'). Discarding.");
                        return false;
                    }

                    var (stillFixable, stillHarmony) = RuleEngine.ScanModule(transformed.MainModule, gameModule);
                    if (RuleEngine.HasFixable(stillFixable, stillHarmony))
                    {
                        var stillIds = RuleEngine.FixableRuleIds(stillFixable, stillHarmony);
                        Diag($"[Transform #{callNum}] VALIDATION FAILED: rule-targeted reference(s) still fixable after transform: {string.Join(", ", stillIds)}. Discarding.");
                        return false;
                    }

                    Diag($"[Transform #{callNum}] VALIDATION PASSED: identity unchanged ('{originalIdentity}'); zero fixable findings remain; rule(s) applied: {string.Join(", ", appliedRuleIds)}.");
                }
            }
            catch (Exception ex)
            {
                DiagException($"[Transform #{callNum}] Re-parse/validation of transformed bytes FAILED", ex);
                return false;
            }

            // This hash is only recorded in the metadata file.
            string transformedHash = Sha256Hex(transformedBytes);

            // Materialize a mirrored external shadow package: copy the original source package
            // directory next to the transformed target assembly, then overwrite the target
            // assembly with the transformed bytes. The package directory name is kept unchanged.
            string shadowPath;
            try
            {
                // Cache key must change if ANY of these change:
                //   original target DLL hash + assembly_valheim.dll hash + rule-set hash.
                string gameAssemblyHash = Sha256Hex(File.ReadAllBytes(Path.Combine(Paths.ManagedPath, "assembly_valheim.dll")));
                // The ids are sorted ordinally first, so the key does not depend on application
                // order. For example, ids B and A both hash the text rules:A+B.
                string ruleSetHash = Sha256Hex(Encoding.UTF8.GetBytes($"rules:{string.Join("+", appliedRuleIds.OrderBy(x => x, StringComparer.Ordinal))}"));
                string combinedKey = $"{originalHash}|{gameAssemblyHash}|{ruleSetHash}";
                string cacheKeyHash = Sha256Hex(Encoding.UTF8.GetBytes(combinedKey));
                // The first 16 hex characters name the folder, so it is lc- followed by 16
                // characters. Because this is shorter than the full hash, the metadata file is
                // what proves a match.
                string shortKey = cacheKeyHash.Substring(0, 16);
                string cacheDirName = $"lc-{shortKey}"; // intentionally shorter than a raw sha256 subdirectory name

                string originalParentDir = Path.GetDirectoryName(path);
                // This is the folder holding the DLL. For plugins/SomeMod/SomeMod.dll it is
                // SomeMod, which is recreated under the cache folder.
                string packageDirName = Path.GetFileName(originalParentDir); // unchanged identity, preserved deliberately

                string shadowDirRoot = Path.Combine(_cacheRootNormalized, cacheDirName);
                string cacheKeyFile = Path.Combine(shadowDirRoot, "cachekey.txt");

                // Cache-key collision protection, never silently reuse an entry with metadata that
                // doesn't match the expected key — overwrite only that specific key after
                // validation proves its existing metadata also matches this exact transform input.
                if (Directory.Exists(shadowDirRoot))
                {
                    // An existing folder is reused only when all four stored hashes equal the ones
                    // just computed. A missing metadata file or any mismatch returns false and
                    // leaves the folder untouched.
                    bool reusable = false;
                    if (File.Exists(cacheKeyFile))
                    {
                        string[] existing = File.ReadAllLines(cacheKeyFile);
                        // Returns the text after the first "key=" line, so originalHash=abc gives
                        // abc. A missing key gives null, which never equals a hash.
                        string ExistingValue(string key) => existing.FirstOrDefault(line => line.StartsWith(key + "="))?.Substring(key.Length + 1);
                        bool metadataMatches =
                            ExistingValue("originalHash") == originalHash &&
                            ExistingValue("valheimHash") == gameAssemblyHash &&
                            ExistingValue("ruleSetHash") == ruleSetHash &&
                            ExistingValue("combinedHash") == cacheKeyHash;
                        reusable = metadataMatches;
                        if (!metadataMatches)
                            Diag($"[Cache #{callNum}] CACHE-KEY COLLISION DETECTED for {cacheDirName} — existing metadata does not match. Refusing to touch it.");
                    }
                    else
                    {
                        Diag($"[Cache #{callNum}] Existing short-key directory {cacheDirName} has no metadata file (foreign/corrupt) — treating as a collision, not reusing.");
                    }

                    if (!reusable)
                        return false;

                    // A matching entry is not reused as it stands. It is deleted and rebuilt from
                    // the package folder's current files.
                    Directory.Delete(shadowDirRoot, recursive: true);
                }

                Directory.CreateDirectory(shadowDirRoot);
                Directory.CreateDirectory(Path.Combine(shadowDirRoot, packageDirName));

                // The lines use the key=value form that ExistingValue reads back, and only the
                // first four are compared on reuse.
                var markerLines = new List<string>
                {
                    $"originalHash={originalHash}",
                    $"valheimHash={gameAssemblyHash}",
                    $"ruleSetHash={ruleSetHash}",
                    $"combinedHash={cacheKeyHash}",
                    $"canonicalIdentity={combinedKey}",
                    $"appliedRuleIds={string.Join(",", appliedRuleIds)}",
                    $"transformedHash={transformedHash}",
                    $"sourcePath={path}"
                };
                File.WriteAllLines(cacheKeyFile, markerLines);

                // Path-safety check: the source package directory must not lie inside the cache root.
                if (Path.GetFullPath(originalParentDir).StartsWith(_cacheRootNormalized, StringComparison.OrdinalIgnoreCase))
                {
                    Diag($"[Cache #{callNum}] VALIDATION FAILED: source package directory is unexpectedly inside the cache root. Refusing to mirror.");
                    return false;
                }

                var mirroredFiles = 0;
                // Copies the whole package folder recursively and keeps each file's relative path
                // under shadowDirRoot/packageDirName.
                foreach (var srcFile in Directory.GetFiles(originalParentDir, "*", SearchOption.AllDirectories))
                {
                    string relative = RelativePath(originalParentDir, srcFile);
                    string dest = Path.Combine(shadowDirRoot, packageDirName, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));

                    // Compares against path, which MechanismA_Prefix already passed through
                    // GetFullPath. The one matching file receives the transformed bytes, and every
                    // other file is copied as is.
                    if (string.Equals(Path.GetFullPath(srcFile), path, StringComparison.OrdinalIgnoreCase))
                    {
                        File.WriteAllBytes(dest, transformedBytes);
                    }
                    else
                    {
                        File.Copy(srcFile, dest, overwrite: true);
                    }
                    mirroredFiles++;
                }

                Diag($"[Cache #{callNum}] Mirrored {mirroredFiles} file(s) to {Path.Combine(shadowDirRoot, packageDirName)}");

                // Points at the repaired DLL inside the mirrored folder, under the same file name
                // as the original.
                shadowPath = Path.Combine(shadowDirRoot, packageDirName, Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                DiagException($"[Cache #{callNum}] Materializing external mirrored shadow cache FAILED", ex);
                return false;
            }

            try
            {
                // This call goes through MechanismA_Prefix again. Because shadowPath lies under
                // the cache root, the prefix returns true and the original LoadFile performs the
                // load.
                Assembly loaded = Assembly.LoadFile(shadowPath);
                result = loaded;

                // This comparison is only logged and does not affect the result.
                bool locationMatchesShadow = string.Equals(loaded.Location, shadowPath, StringComparison.OrdinalIgnoreCase);
                Diag($"[Transform #{callNum}] Assembly.LoadFile(shadowPath) SUCCEEDED. FullName={loaded.FullName}  Location=\"{loaded.Location}\"  LocationMatchesShadowPath={locationMatchesShadow}  AppliedRules=[{string.Join(", ", appliedRuleIds)}]");
                return true;
            }
            catch (Exception ex)
            {
                // Returning false makes the prefix fall back to loading the original file.
                DiagException($"[Transform #{callNum}] Assembly.LoadFile(shadowPath) THREW despite passing independent Cecil re-parse validation. Falling back to original Assembly.LoadFile.", ex);
                return false;
            }
        }
    }
}
