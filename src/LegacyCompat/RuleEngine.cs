/*
 * Scans a mod assembly's IL for references into the game's code and rewrites the ones a migration
 * rule covers. ScanModule first runs three side passes: constant-field hazards, transpiler anchor
 * risks and the structural null-guard scan. It then classifies every member reference into the
 * game as Current, FixableKnownRule or UnknownUnresolved, and separately flags Harmony patches
 * that name an overloaded game method without argument types. IsFullyCurrent, HasFixable and
 * FixableRuleIds summarise those two lists, and ApplyAllApplicableRules runs each strategy's Apply
 * method in a fixed order. All rewrites change the loaded ModuleDefinition in place; nothing here
 * writes the module back to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace LegacyCompat;

/// <summary>Executes MigrationRules against a mod DLL's IL via Mono.Cecil.</summary>
public static class RuleEngine
{
    /// <summary>
    /// Cecil fails fast on an incomplete assembly graph, i.e. an assembly reference its
    /// search path doesn't know how to resolve at all. Mirroring the game directory +
    /// BepInEx's core DLLs + every mod's own extracted folder (and its direct subfolders)
    /// gives Cecil a real chance to resolve cross-mod references too, not just
    /// game-vs-mod ones.
    /// </summary>
    public static DefaultAssemblyResolver BuildResolver(string managedDir, string bepinexCoreDir, string pluginsDir)
    {
        // The game directory, the BepInEx core directory and the plugins root are added first, so
        // they come before any per-mod folder in the search list.
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(managedDir);
        resolver.AddSearchDirectory(bepinexCoreDir);
        resolver.AddSearchDirectory(pluginsDir);
        // Directory.GetDirectories is not recursive, so only two levels below pluginsDir are
        // searched. For example, plugins/ModA and plugins/ModA/lib are covered, but
        // plugins/ModA/lib/x64 is not.
        foreach (var modDir in Directory.GetDirectories(pluginsDir))
        {
            resolver.AddSearchDirectory(modDir);
            foreach (var sub in Directory.GetDirectories(modDir))
                resolver.AddSearchDirectory(sub);
        }
        return resolver;
    }

    /// <summary>
    /// A game field that is now a compile-time `const` still resolves fine under Cecil,
    /// so a mod that reads or writes it through `ldsfld`/`stsfld`/`ldsflda` would look
    /// current to the reference scan even though the access fails at runtime. This pass
    /// reports every such static access to a constant game field, as fixable when a
    /// LiteralFieldInline rule matches and the access is a plain load.
    /// </summary>
    // Returns the set of full field names observed in hazard-classified positions, so
    // `ScanModule`'s main ref-scan pass can skip those same FieldReferences rather than
    // double-reporting them.
    private static HashSet<string> ScanLiteralFieldHazards(ModuleDefinition mod, List<ReferenceFinding> findings)
    {
        // Keyed by FieldReference.FullName, so each distinct constant field is reported once per
        // module, however many methods touch it.
        var hazardNames = new HashSet<string>();
        foreach (var type in mod.GetTypes())
        foreach (var method in type.Methods)
        {
            if (!method.HasBody) continue;
            foreach (var instr in method.Body.Instructions)
            {
                // Only static loads, stores and address-of count here; instance ldfld/stfld on a
                // constant field are not examined by this pass.
                if (instr.Operand is not FieldReference fieldRef) continue;
                if (instr.OpCode != OpCodes.Ldsfld && instr.OpCode != OpCodes.Stsfld && instr.OpCode != OpCodes.Ldsflda) continue;
                // A reference counts as game code when its declaring type's scope name contains
                // either game assembly name. A type with no scope gets a fallback name that never
                // passes this check.
                var scope = fieldRef.DeclaringType?.Scope?.Name ?? "";
                if (!scope.Contains("assembly_valheim") && !scope.Contains("Assembly-CSharp")) continue;
                FieldDefinition? resolvedField;
                // When resolution throws, for example because the resolver cannot find the
                // assembly, the field is skipped here and never enters hazardNames. The general
                // reference pass in ScanModule still sees it.
                try { resolvedField = fieldRef.Resolve(); }
                catch { resolvedField = null; }
                // Only fields that still exist in the game and carry a constant value are hazards;
                // ordinary static fields fall through to the general pass.
                if (resolvedField is not { HasConstant: true }) continue;
                // Add returns false on a repeat, so the first opcode seen for a field decides its
                // one finding. A later stsfld on a field first met through ldsfld is not reported
                // again.
                if (!hazardNames.Add(fieldRef.FullName)) continue;

                // The rule is matched by simple type name and field name only, not by scope or
                // field type. Game types that share a simple name therefore share a rule.
                var matchingFieldRule = Rules.All.FirstOrDefault(r =>
                    r.Strategy == StrategyKind.LiteralFieldInline &&
                    r.DeclaringTypeName == fieldRef.DeclaringType.Name &&
                    r.OldFieldName == fieldRef.Name);
                var opName = instr.OpCode.Name;
                var label = matchingFieldRule is not null
                    ? $"{opName} {fieldRef.FullName}  [LITERAL FIELD HAZARD: resolves fine under Cecil, but the field is compile-time const — {opName} throws at JIT time]"
                    : $"{opName} {fieldRef.FullName}  [LITERAL FIELD HAZARD, NO MATCHING RULE: resolves fine under Cecil, but the field is compile-time const]";
                // Only ldsfld can become a literal load. A stsfld or ldsflda stays
                // UnknownUnresolved and carries no rule even when a rule exists, matching
                // ApplyLiteralFieldInlineRule, which refuses those opcodes.
                bool isLdsfld = instr.OpCode == OpCodes.Ldsfld;
                var status = matchingFieldRule is not null && isLdsfld
                    ? ReferenceStatus.FixableKnownRule
                    : ReferenceStatus.UnknownUnresolved;
                findings.Add(new ReferenceFinding(label, status, isLdsfld ? matchingFieldRule : null));
            }
        }
        return hazardNames;
    }

    /// <summary>
    /// One Harmony target named by type and method name alone while the game declares OverloadCount
    /// methods of that name. MatchedRule is null when no disambiguation rule is scoped to this
    /// exact PatchClassFullName.
    /// </summary>
    public record HarmonyAmbiguityFinding(
        string PatchClassFullName,
        string TargetTypeName,
        string TargetMethodName,
        int OverloadCount,
        MigrationRule? MatchedRule);

    // Collects (type, member) pairs a transpiler builds via `typeof(T)` + a string name
    // passed to `AccessTools.Method/DeclaredMethod/Field/DeclaredField`, when the result
    // feeds a `new CodeMatch(..)` within the next few instructions.
    private static IEnumerable<(string TypeName, string MemberName)> ExtractAccessToolsTargets(MethodDefinition method)
    {
        // This is an iterator, so its body runs only when enumerated; callers materialise it with
        // ToList before combining results.
        if (!method.HasBody) yield break;
        var il = method.Body.Instructions;
        // These hold the latest typeof(T) and string literal seen. The next AccessTools call pairs
        // them up, and both are then cleared.
        string? pendingType = null;
        string? pendingName = null;
        for (int i = 0; i < il.Count; i++)
        {
            var instr = il[i];
            // typeof(T) appears as ldtoken followed by a call to Type.GetTypeFromHandle. Seeing it
            // starts a fresh candidate pair and discards any string seen before it.
            if (instr.OpCode == OpCodes.Ldtoken && instr.Operand is TypeReference tokenType &&
                i + 1 < il.Count && il[i + 1].OpCode == OpCodes.Call &&
                il[i + 1].Operand is MethodReference getType && getType.Name == "GetTypeFromHandle")
            {
                pendingType = tokenType.Name;
                pendingName = null;
                continue;
            }
            // Every ldstr overwrites the pending name, so the last string before the AccessTools
            // call wins. For example, typeof(T), then "Bar", then AccessTools.Method yields (T,
            // "Bar").
            if (instr.OpCode == OpCodes.Ldstr)
            {
                pendingName = (string)instr.Operand;
            }
            else if ((instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) &&
                     instr.Operand is MethodReference called &&
                     called.DeclaringType?.Name == "AccessTools" &&
                     (called.Name == "Method" || called.Name == "DeclaredMethod" || called.Name == "Field" || called.Name == "DeclaredField"))
            {
                bool feedsCodeMatch = false;
                // Looks at most six instructions past the call and stops at the first newobj. If
                // that constructor belongs to anything other than CodeMatch, the pair is dropped
                // even if a CodeMatch follows later.
                for (int j = i + 1; j < il.Count && j <= i + 6; j++)
                {
                    if (il[j].OpCode == OpCodes.Newobj && il[j].Operand is MethodReference ctor)
                    {
                        feedsCodeMatch = ctor.DeclaringType?.Name == "CodeMatch";
                        break;
                    }
                }
                if (feedsCodeMatch && pendingType is not null && pendingName is not null)
                    yield return (pendingType, pendingName);
                // The pair is cleared after every AccessTools call, whether or not it fed a
                // CodeMatch. One typeof therefore never pairs with a later call.
                pendingType = null;
                pendingName = null;
            }
        }
    }

    /// <summary>
    /// Compares by simple names only and ignores the opcode, so a call, a newobj, an ldftn or any
    /// field access naming typeName.memberName all count as a reference.
    /// </summary>
    private static bool MethodBodyReferencesMember(MethodDefinition method, string typeName, string memberName)
    {
        if (!method.HasBody) return false;
        foreach (var instr in method.Body.Instructions)
        {
            if (instr.Operand is MethodReference methodRef &&
                methodRef.DeclaringType?.Name == typeName && methodRef.Name == memberName)
                return true;
            if (instr.Operand is FieldReference fieldRef &&
                fieldRef.DeclaringType?.Name == typeName && fieldRef.Name == memberName)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A shape test only. Harmony transpilers take and return IEnumerable&lt;CodeInstruction&gt;,
    /// but only the generic name IEnumerable`1 is compared, so any method mapping one
    /// IEnumerable&lt;T&gt; to another qualifies.
    /// </summary>
    private static bool LooksLikeTranspiler(MethodDefinition method)
        => method.ReturnType.Name == "IEnumerable`1" &&
           method.Parameters.Count >= 1 &&
           method.Parameters[0].ParameterType.Name == "IEnumerable`1";

    /// <summary>
    /// A transpiler that matches on a member it builds at runtime via
    /// `AccessTools.Method`/`AccessTools.Field` + `new CodeMatch(..)` expects the method it
    /// patches to still contain that member inside its own IL. When a game update removes
    /// the member from every overload of the patched method, the transpiler is likely to
    /// throw at runtime (e.g. `CodeMatcher.ThrowIfInvalid`), even though the patch target
    /// itself still resolves.
    /// </summary>
    private static void ScanTranspilerAnchorRisks(ModuleDefinition mod, ModuleDefinition gameModule, List<ReferenceFinding> findings)
    {
        foreach (var type in mod.GetTypes())
        {
            // Class-level HarmonyPatch attributes are appended after the method's own.
            // MergeHarmonyAttrs therefore takes the method's type and name first and falls back to
            // the class's.
            var typeHarmonyAttrs = type.CustomAttributes.Where(a => a.AttributeType.Name == "HarmonyPatch").ToList();
            foreach (var method in type.Methods)
            {
                if (!LooksLikeTranspiler(method)) continue;
                var (declType, patchedMethodName, _) = MergeHarmonyAttrs(
                    method.CustomAttributes.Where(a => a.AttributeType.Name == "HarmonyPatch").ToList().Concat(typeHarmonyAttrs));
                if (declType is null || patchedMethodName is null) continue;

                // The game type is found by simple name, and the first match wins if several game
                // types share that name.
                var realTarget = gameModule.GetTypes().FirstOrDefault(t => t.Name == declType.Name);
                if (realTarget is null) continue;
                var realOverloads = realTarget.Methods.Where(m => m.Name == patchedMethodName).ToList();
                // If the patched method no longer exists in the game, there are no bodies to
                // compare anchors against, and no anchor risk is reported.
                if (realOverloads.Count == 0) continue;

                var anchors = ExtractAccessToolsTargets(method).ToList();
                // An iterator transpiler keeps its real body in a nested state-machine class whose
                // name contains <MethodName>. That class's MoveNext is scanned too, so anchors
                // built inside yield-based code are found.
                foreach (var nested in type.NestedTypes)
                    if (nested.Name.Contains($"<{method.Name}>"))
                    {
                        var moveNext = nested.Methods.FirstOrDefault(m => m.Name == "MoveNext");
                        if (moveNext is not null) anchors.AddRange(ExtractAccessToolsTargets(moveNext));
                    }

                // Distinct removes pairs reported by both the transpiler and its state machine.
                foreach (var (anchorType, anchorMember) in anchors.Distinct())
                {
                    // Skip self-consistency: if anchorType is the mod's own patch class, the
                    // transpiler is internally consistent by construction.
                    if (anchorType == type.Name) continue;
                    // The anchor counts as present if any single overload still references it. A
                    // risk is reported only when every current overload lacks it.
                    if (realOverloads.Any(m => MethodBodyReferencesMember(m, anchorType, anchorMember))) continue;
                    findings.Add(new ReferenceFinding(
                        $"TRANSPILER ANCHOR RISK: {type.FullName}.{method.Name} (patching {declType.Name}.{patchedMethodName}) expects to find {anchorType}.{anchorMember} inside it — not found in any current overload. Likely to throw at runtime (e.g. CodeMatcher.ThrowIfInvalid) if this transpiler executes.",
                        ReferenceStatus.UnknownUnresolved, null));
                }
            }
        }
    }

    /// <summary>
    /// Returns findings from all passes in one list, plus the Harmony ambiguity findings kept
    /// separate. These are the inputs IsFullyCurrent, HasFixable and FixableRuleIds expect.
    /// </summary>
    public static (List<ReferenceFinding> Findings, List<HarmonyAmbiguityFinding> HarmonyFindings) ScanModule(ModuleDefinition mod, ModuleDefinition gameModule)
    {
        var findings = new List<ReferenceFinding>();
        // Deduplicates by FullName, so each distinct game member appears once no matter how many
        // instructions reference it.
        var seenRefs = new HashSet<string>();

        // Must run before the reference loop: the names it returns are what the loop skips, so a
        // constant field is reported once as a hazard and not a second time as Current.
        var hazardFieldNames = ScanLiteralFieldHazards(mod, findings);
        ScanTranspilerAnchorRisks(mod, gameModule, findings);
        StructuralNullGuard.AddScanFindings(mod, findings);

        // Walks the module's member reference table, meaning the fields and methods the mod uses
        // on types from other assemblies, and keeps only those whose declaring type belongs to the
        // game assembly.
        foreach (var reference in mod.GetMemberReferences())
        {
            var declTypeScope = reference.DeclaringType?.Scope?.Name ?? "";
            if (!declTypeScope.Contains("assembly_valheim") && !declTypeScope.Contains("Assembly-CSharp")) continue;
            if (reference is FieldReference fieldRef && hazardFieldNames.Contains(fieldRef.FullName)) continue;
            if (!seenRefs.Add(reference.FullName)) continue;

            // A reference that resolves is Current and gets no rule. One whose resolution throws,
            // for example because its assembly cannot be located, is handled exactly like one that
            // resolves to nothing.
            bool resolves;
            try { resolves = reference.Resolve() is not null; }
            catch { resolves = false; }

            if (resolves)
            {
                findings.Add(new ReferenceFinding(reference.FullName, ReferenceStatus.Current, null));
            }
            else if (reference is MethodReference methodRef)
            {
                // Prefer an argument-changing rule with the same old parameter signature.
                // Otherwise fall back to a ReturnFieldExtraction rule that also matches the
                // old return type.
                var matchedRule =
                    Rules.All.FirstOrDefault(r =>
                        r.Strategy is StrategyKind.TrailingConstantArg or StrategyKind.TrailingOutScratchArg or StrategyKind.InsertedConstantArg &&
                        r.DeclaringTypeName == methodRef.DeclaringType.Name &&
                        r.MemberName == methodRef.Name &&
                        r.OldParamTypeFullNames is not null &&
                        r.OldParamTypeFullNames.SequenceEqual(methodRef.Parameters.Select(p => p.ParameterType.FullName))) ??
                    Rules.All.FirstOrDefault(r =>
                        r.Strategy == StrategyKind.ReturnFieldExtraction &&
                        r.DeclaringTypeName == methodRef.DeclaringType.Name &&
                        r.MemberName == methodRef.Name &&
                        r.OldParamTypeFullNames is not null &&
                        r.OldParamTypeFullNames.SequenceEqual(methodRef.Parameters.Select(p => p.ParameterType.FullName)) &&
                        r.OldReturnTypeFullName == methodRef.ReturnType.FullName);
                // A method matching neither rule kind stays UnknownUnresolved with a null rule.
                findings.Add(new ReferenceFinding(reference.FullName,
                    matchedRule is not null ? ReferenceStatus.FixableKnownRule : ReferenceStatus.UnknownUnresolved,
                    matchedRule));
            }
            else if (reference is FieldReference fieldRef2)
            {
                // Field renames are matched by simple type name and old field name; the field's
                // type is not compared.
                var matchedRule = Rules.All.FirstOrDefault(r =>
                    r.Strategy == StrategyKind.FieldRename &&
                    r.DeclaringTypeName == fieldRef2.DeclaringType.Name &&
                    r.OldFieldName == fieldRef2.Name);
                findings.Add(new ReferenceFinding(reference.FullName,
                    matchedRule is not null ? ReferenceStatus.FixableKnownRule : ReferenceStatus.UnknownUnresolved,
                    matchedRule));
            }
            else
            {
                // Any other kind of member reference has no rule strategy and is always reported
                // unresolved.
                findings.Add(new ReferenceFinding(reference.FullName, ReferenceStatus.UnknownUnresolved, null));
            }
        }

        // Harmony ambiguity pass: a HarmonyPatch that names a game method by type and name
        // only, without explicit argument types, while the current game declares two or more
        // overloads of that name. `RequiresPatchClassFullName` scopes a matching rule to the
        // exact patch class encountered, so unrelated mods' rules don't cross-match.
        var harmonyFindings = new List<HarmonyAmbiguityFinding>();
        // A local function that shares harmonyFindings and gameModule with ScanModule. It runs
        // once for each class's own attribute set and once for each patched method.
        void ScanHarmonyAttrs(TypeDefinition type, TypeReference? declType, string? methodName, bool hasExplicitArgs)
        {
            // Explicit argument types already select one overload, and without both a type and a
            // name there is nothing to look up.
            if (declType is null || methodName is null || hasExplicitArgs) return;
            var gameType = gameModule.GetTypes().FirstOrDefault(t => t.Name == declType.Name);
            if (gameType is null) return;
            // Counts the game type's methods with that name. For example, Foo(int) and Foo(string)
            // give 2 and are flagged, while a single Foo gives 1 and returns.
            var overloadCount = gameType.Methods.Count(m => m.Name == methodName);
            if (overloadCount < 2) return;
            var matchedRule = Rules.All.FirstOrDefault(r =>
                r.Strategy == StrategyKind.HarmonyDisambiguation &&
                r.DeclaringTypeName == declType.Name &&
                r.MemberName == methodName &&
                r.RequiresPatchClassFullName == type.FullName);
            // A class's own attributes and a method's merged attributes can resolve to the same
            // target, so this keeps one finding per patch class, type and method.
            if (harmonyFindings.Any(h =>
                h.PatchClassFullName == type.FullName &&
                h.TargetTypeName == declType.Name &&
                h.TargetMethodName == methodName)) return;
            // A finding without a rule still makes IsFullyCurrent false; HasFixable counts it only
            // when MatchedRule is set.
            harmonyFindings.Add(new HarmonyAmbiguityFinding(type.FullName, declType.Name, methodName, overloadCount, matchedRule));
        }

        foreach (var type in mod.GetTypes())
        {
            var typeHarmonyAttrs = type.CustomAttributes.Where(a => a.AttributeType.Name == "HarmonyPatch").ToList();
            if (typeHarmonyAttrs.Count > 0)
            {
                // Class-level attributes alone may name the whole target, as in
                // [HarmonyPatch(typeof(T), "M")] on the class.
                var (declType, methodName, hasExplicitArgs) = MergeHarmonyAttrs(typeHarmonyAttrs);
                ScanHarmonyAttrs(type, declType, methodName, hasExplicitArgs);
            }
            foreach (var method in type.Methods)
            {
                var methodHarmonyAttrs = method.CustomAttributes.Where(a => a.AttributeType.Name == "HarmonyPatch").ToList();
                if (methodHarmonyAttrs.Count == 0) continue;
                // Method attributes come first so that a type or name they give overrides the
                // class's.
                var (declType, methodName, hasExplicitArgs) = MergeHarmonyAttrs(methodHarmonyAttrs.Concat(typeHarmonyAttrs));
                ScanHarmonyAttrs(type, declType, methodName, hasExplicitArgs);
            }
        }

        return (findings, harmonyFindings);
    }

    /// <summary>
    /// Reads positional constructor arguments only; named properties are ignored. The first Type
    /// becomes declType and the first string becomes methodName. For example, a class with
    /// [HarmonyPatch(typeof(A))] and a method with [HarmonyPatch("M")], passed method-first, yield
    /// (A, "M", false).
    /// </summary>
    private static (TypeReference? declType, string? methodName, bool hasExplicitArgs) MergeHarmonyAttrs(IEnumerable<CustomAttribute> attrs)
    {
        TypeReference? declType = null;
        string? methodName = null;
        bool hasExplicitArgs = false;
        foreach (var attr in attrs)
        {
            foreach (var arg in attr.ConstructorArguments)
            {
                if (arg.Value is TypeReference tr)
                {
                    declType ??= tr;
                }
                else if (arg.Value is string s)
                {
                    methodName ??= s;
                }
                else if (arg.Value is CustomAttributeArgument[])
                {
                    // Any array argument is taken as an explicit argument-type list, whatever its
                    // element type.
                    hasExplicitArgs = true;
                }
            }
        }
        return (declType, methodName, hasExplicitArgs);
    }

    // True only when every scanned reference resolves against the current game and no
    // Harmony ambiguity was found, i.e. nothing needs to change.
    public static bool IsFullyCurrent(List<ReferenceFinding> findings, List<HarmonyAmbiguityFinding> harmonyFindings)
        => findings.All(f => f.Status == ReferenceStatus.Current) && harmonyFindings.Count == 0;

    /// <summary>
    /// True as soon as one finding has a rule, even while others stay unresolved. It can therefore
    /// be true while IsFullyCurrent is false.
    /// </summary>
    public static bool HasFixable(List<ReferenceFinding> findings, List<HarmonyAmbiguityFinding> harmonyFindings)
        => findings.Any(f => f.Status == ReferenceStatus.FixableKnownRule) ||
           harmonyFindings.Any(h => h.MatchedRule is not null);

    /// <summary>
    /// Every rule a given DLL's findings (member-reference AND HarmonyPatch scans) say it
    /// needs to see applied, distinct and in ordinal order. A mod can legitimately need
    /// more than one rule without any single one being "the" rule.
    /// </summary>
    public static List<string> FixableRuleIds(List<ReferenceFinding> findings, List<HarmonyAmbiguityFinding> harmonyFindings)
        => findings.Where(f => f.Status == ReferenceStatus.FixableKnownRule).Select(f => f.MatchedRule!.RuleId)
            .Concat(harmonyFindings.Where(h => h.MatchedRule is not null).Select(h => h.MatchedRule!.RuleId))
            .Distinct()
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();

    /// <summary>Applies every given rule, grouped by strategy in a fixed order, and
    /// returns the ids of the rules that changed something in the module.</summary>
    public static List<string> ApplyAllApplicableRules(ModuleDefinition module, ModuleDefinition gameModule, IEnumerable<MigrationRule> rules)
    {
        // The rules are materialised once so that every strategy filter below walks the same list.
        var all = rules.ToList();
        var applied = new List<string>();

        // Strategies run in this fixed order regardless of the input order; within one strategy,
        // rules keep their input order.
        foreach (var rule in all.Where(r => r.Strategy is StrategyKind.TrailingConstantArg or StrategyKind.TrailingOutScratchArg))
        {
            // A rule is recorded only if it rewrote at least one site; a rule whose game target is
            // missing returns 0 and is left out silently. An UnsupportedTransformException from
            // any rule escapes this method and stops the remaining rules, while rewrites already
            // made stay in the module.
            if (ApplyTrailingArgRule(module, gameModule, rule) > 0)
                applied.Add(rule.RuleId);
        }
        foreach (var rule in all.Where(r => r.Strategy == StrategyKind.InsertedConstantArg))
        {
            if (ApplyInsertedConstantArgRule(module, gameModule, rule) > 0)
                applied.Add(rule.RuleId);
        }
        foreach (var rule in all.Where(r => r.Strategy == StrategyKind.FieldRename))
        {
            if (ApplyFieldRenameRule(module, gameModule, rule) > 0)
                applied.Add(rule.RuleId);
        }
        foreach (var rule in all.Where(r => r.Strategy == StrategyKind.ReturnFieldExtraction))
        {
            if (ApplyReturnFieldExtractionRule(module, gameModule, rule) > 0)
                applied.Add(rule.RuleId);
        }
        foreach (var rule in all.Where(r => r.Strategy == StrategyKind.HarmonyDisambiguation))
        {
            // Disambiguation returns a bool because it rewrites at most one attribute per rule.
            if (ApplyHarmonyDisambiguationRule(module, gameModule, rule))
                applied.Add(rule.RuleId);
        }
        foreach (var rule in all.Where(r => r.Strategy == StrategyKind.LiteralFieldInline))
        {
            if (ApplyLiteralFieldInlineRule(module, gameModule, rule) > 0)
                applied.Add(rule.RuleId);
        }
        foreach (var rule in all.Where(r => r.Strategy == StrategyKind.StructuralNullGuard))
        {
            if (StructuralNullGuard.Apply(module, rule) > 0)
                applied.Add(rule.RuleId);
        }

        return applied;
    }

    /// <summary>
    /// Raised when a rule matches the patch's own IL but can't be safely translated for
    /// the target game version — e.g. a patch method uses a now-constant field as an
    /// address-of/store, which no fixed-value substitution is semantically sound for, or
    /// a call's argument range can't be located safely.
    /// </summary>
    public class UnsupportedTransformException : Exception
    {
        public UnsupportedTransformException(string message) : base(message) { }
    }

    /// <summary>
    /// `constField` → inline-`ldc.*` translation. When the current game declares a static
    /// field as a compile-time `const long`, Cecil still resolves a mod's reference to it,
    /// yet the runtime can't load a literal field via `ldsfld`. Each such load is rewritten
    /// into `ldc.i8` with the field's constant value; a store or address-of use has no
    /// meaningful translation, so the whole DLL is refused instead.
    /// </summary>
    public static int ApplyLiteralFieldInlineRule(ModuleDefinition module, ModuleDefinition gameModule, MigrationRule rule)
    {
        // The game type is looked up by simple name. A missing type, a missing field, a field-type
        // mismatch or a non-constant field means the rule does not apply, and 0 is returned
        // without touching the module.
        var realType = gameModule.GetTypes().FirstOrDefault(t => t.Name == rule.DeclaringTypeName);
        if (realType is null) return 0;
        var realField = realType.Fields.FirstOrDefault(f => f.Name == rule.OldFieldName);
        if (realField is null || realField.FieldType.FullName != rule.ExpectedFieldTypeFullName) return 0;
        if (!realField.IsStatic || !realField.HasConstant) return 0;
        // Only Int64 constants are handled, matching the ldc.i8 emitted below. Any other constant
        // type throws for the whole rule instead of being skipped.
        if (realField.Constant is not long value)
            throw new UnsupportedTransformException(
                $"{rule.RuleId}: field constant is not an Int64 CLR value (actual: {realField.Constant?.GetType().FullName ?? "null"}) — no ldc opcode mapping implemented for this type yet.");

        // Loads are collected first and rewritten afterwards. A store or address-of anywhere in
        // the module therefore throws before any instruction has changed.
        var loads = new List<Instruction>();
        foreach (var type in module.GetTypes())
        foreach (var method in type.Methods)
        {
            if (!method.HasBody) continue;
            foreach (var instr in method.Body.Instructions)
            {
                if (instr.Operand is not FieldReference fieldRef) continue;
                // Matches by simple declaring type name, field name and field type; scope is not
                // checked.
                if (fieldRef.DeclaringType?.Name != rule.DeclaringTypeName ||
                    fieldRef.Name != rule.OldFieldName ||
                    fieldRef.FieldType.FullName != rule.ExpectedFieldTypeFullName) continue;
                if (instr.OpCode == OpCodes.Ldsfld)
                {
                    loads.Add(instr);
                }
                else if (instr.OpCode == OpCodes.Stsfld || instr.OpCode == OpCodes.Ldsflda)
                {
                    throw new UnsupportedTransformException(
                        $"{rule.RuleId}: {type.FullName}.{method.Name}() uses {instr.OpCode} against {fieldRef.FullName} — unsupported semantics (no meaningful constant translation), refusing the whole DLL rather than guessing.");
                }
            }
        }

        foreach (var instr in loads)
        {
            // Changing the opcode and operand on the same Instruction object keeps branches and
            // exception handlers that target it valid. ldc.i8 pushes one int64 just as ldsfld of a
            // long does, so stack depth is unchanged.
            instr.OpCode = OpCodes.Ldc_I8;
            instr.Operand = value;
        }
        return loads.Count;
    }

    /// <summary>
    /// Maps an opcode's push behaviour to the number of stack slots it adds. Any behaviour not
    /// listed throws NotSupportedException, which TryFindArgumentBoundaries turns into a refusal.
    /// </summary>
    internal static int GetPushCount(Instruction instr)
    {
        switch (instr.OpCode.StackBehaviourPush)
        {
            case StackBehaviour.Push0:
                return 0;
            case StackBehaviour.Push1:
            case StackBehaviour.Pushi:
            case StackBehaviour.Pushi8:
            case StackBehaviour.Pushr4:
            case StackBehaviour.Pushr8:
            case StackBehaviour.Pushref:
                return 1;
            case StackBehaviour.Push1_push1:
                return 2;
            case StackBehaviour.Varpush:
                // Calls push one slot unless the callee returns void. For example, a call
                // returning int counts 1 and a void call counts 0.
                return ((MethodReference)instr.Operand).ReturnType.FullName == "System.Void" ? 0 : 1;
            default:
                throw new NotSupportedException($"push behavior {instr.OpCode.StackBehaviourPush} ({instr.OpCode})");
        }
    }

    /// <summary>
    /// The pop-side counterpart of GetPushCount: it returns how many stack slots an instruction
    /// consumes, throwing NotSupportedException for behaviours not listed.
    /// </summary>
    internal static int GetPopCount(Instruction instr)
    {
        switch (instr.OpCode.StackBehaviourPop)
        {
            case StackBehaviour.Pop0:
                return 0;
            case StackBehaviour.Pop1:
            case StackBehaviour.Popi:
            case StackBehaviour.Popref:
                return 1;
            case StackBehaviour.Pop1_pop1:
            case StackBehaviour.Popi_pop1:
            case StackBehaviour.Popi_popi:
            case StackBehaviour.Popi_popi8:
            case StackBehaviour.Popi_popr4:
            case StackBehaviour.Popi_popr8:
            case StackBehaviour.Popref_pop1:
            case StackBehaviour.Popref_popi:
                return 2;
            case StackBehaviour.Popi_popi_popi:
            case StackBehaviour.Popref_popi_popi:
            case StackBehaviour.Popref_popi_popi8:
            case StackBehaviour.Popref_popi_popr4:
            case StackBehaviour.Popref_popi_popr8:
            case StackBehaviour.Popref_popi_popref:
                return 3;
            case StackBehaviour.Varpop:
                var called = (MethodReference)instr.Operand;
                int count = called.Parameters.Count;
                // newobj creates its own instance, so only non-newobj instance calls add a slot
                // for this. For example, callvirt on a two-parameter instance method pops 3, and
                // newobj of a two-parameter constructor pops 2.
                if (instr.OpCode != OpCodes.Newobj && called.HasThis)
                    count++;
                return count;
            default:
                throw new NotSupportedException($"pop behavior {instr.OpCode.StackBehaviourPop} ({instr.OpCode})");
        }
    }

    // Walks backwards from a call, tracking net stack depth, to find the first instruction
    // of each argument. Returns null plus a reason when the range can't be located safely.
    private static (int[]? ArgStarts, string? Error) TryFindArgumentBoundaries(MethodDefinition method, int callIndex, int paramCount)
    {
        var il = method.Body.Instructions;
        var argStarts = new int[paramCount];
        int found = 0;
        // net is the stack height produced by the instructions from index up to just before the
        // call. When it first reaches found + 1, the current instruction starts the argument at
        // position paramCount - 1 - found.
        int net = 0;
        int index = callIndex;
        try
        {
            while (found < paramCount)
            {
                index--;
                if (index < 0)
                    return (null, "ran off the start of the method body before accounting for all arguments");
                net += GetPushCount(il[index]) - GetPopCount(il[index]);
                // Worked example for Foo(a, b + 1) compiled as ldloc a; ldloc b; ldc.i4.1; add;
                // call. Walking back, add makes net -1 and ldc.i4.1 makes it 0. ldloc b makes it
                // 1, so it starts argument 1. ldloc a then makes it 2 and starts argument 0.
                if (net == found + 1)
                {
                    argStarts[paramCount - 1 - found] = index;
                    found++;
                }
                else if (net > found + 1)
                {
                    // Jumping past found + 1 means one instruction pushed several values at once,
                    // such as dup, so no instruction cleanly starts this argument.
                    return (null, $"stack depth overshot an argument boundary at IL_{il[index].Offset:X4} (expected {found + 1}, got {net})");
                }
            }
        }
        catch (NotSupportedException ex)
        {
            return (null, "unrecognized IL stack behavior: " + ex.Message);
        }
        if (net != paramCount)
            return (null, $"reconciliation mismatch: accumulated net {net} != paramCount {paramCount}");

        // Any try block that begins before the call and ends after argument 0 begins counts as
        // overlapping. This also refuses a call that sits wholly inside a try block.
        foreach (var handler in method.Body.ExceptionHandlers)
        {
            int tryStart = il.IndexOf(handler.TryStart);
            int tryEnd = handler.TryEnd is not null ? il.IndexOf(handler.TryEnd) : il.Count;
            if (tryStart < callIndex && tryEnd > argStarts[0])
                return (null, "an exception handler overlaps the argument-preparation range");
        }
        return (argStarts, null);
    }

    /// <summary>
    /// Inserts rule.NewTrailingArgs in front of the old argument at InsertionIndex rather than at
    /// the end, then retargets the call. For example, old (int, string) with one new bool at index
    /// 1 looks for a game overload (int, bool, string).
    /// </summary>
    public static int ApplyInsertedConstantArgRule(ModuleDefinition module, ModuleDefinition gameModule, MigrationRule rule)
    {
        var realType = gameModule.GetTypes().FirstOrDefault(t => t.Name == rule.DeclaringTypeName);
        if (realType is null) return 0;
        // The game method must have exactly the old count plus the new arguments; MatchesOldPrefix
        // then checks the old types on both sides of the gap.
        int newParamCount = rule.OldParamTypeFullNames.Count + rule.NewTrailingArgs.Count;
        var realMethod = rule.MemberName == ".ctor"
            ? realType.Methods.FirstOrDefault(m => m.IsConstructor && m.Parameters.Count == newParamCount && MatchesOldPrefix(m, rule, rule.InsertionIndex))
            : realType.Methods.FirstOrDefault(m => m.Name == rule.MemberName && m.Parameters.Count == newParamCount && MatchesOldPrefix(m, rule, rule.InsertionIndex));
        if (realMethod is null) return 0;
        // Imported once and shared by every rewritten call site in this module.
        var newMethodRef = module.ImportReference(realMethod);

        int patched = 0;
        foreach (var type in module.GetTypes())
        foreach (var method in type.Methods)
        {
            if (!method.HasBody) continue;
            var il = method.Body.Instructions;
            // After each rewrite the scan restarts from the top, because insertion shifts indices.
            // A rewritten call no longer matches, since its operand now has the new parameter
            // list.
            bool rescan = true;
            while (rescan)
            {
                rescan = false;
                for (int i = 0; i < il.Count; i++)
                {
                    var instr = il[i];
                    if (instr.OpCode != OpCodes.Call && instr.OpCode != OpCodes.Callvirt && instr.OpCode != OpCodes.Newobj) continue;
                    if (instr.Operand is not MethodReference called ||
                        called.Name != rule.MemberName ||
                        called.DeclaringType.Name != rule.DeclaringTypeName) continue;
                    if (!rule.OldParamTypeFullNames.SequenceEqual(called.Parameters.Select(p => p.ParameterType.FullName))) continue;

                    // Only the old argument count is passed: the walk finds where each existing
                    // argument's IL begins, and InsertionIndex picks the one to insert in front
                    // of.
                    var (argStarts, error) = TryFindArgumentBoundaries(method, i, rule.OldParamTypeFullNames.Count);
                    // Unlike a missing game target, an argument range that cannot be located
                    // throws and stops the whole rule, leaving rewrites already made in this
                    // module in place.
                    if (argStarts is null)
                        throw new UnsupportedTransformException(
                            $"{type.Name}.{method.Name}: cannot safely insert argument for {rule.RuleId} — {error}");
                    // The walk is linear, so it holds only where the IL runs straight from the
                    // insertion point to the call. A conditional expression in that range branches
                    // inside it or jumps into it, and is refused.
                    int from = argStarts[rule.InsertionIndex];
                    for (int k = from; k <= i; k++)
                    {
                        if (k < i && il[k].OpCode.FlowControl is FlowControl.Branch or FlowControl.Cond_Branch ||
                            k > from && il.Any(o => o.Operand == il[k] || o.Operand is Instruction[] targets && targets.Contains(il[k])))
                            throw new UnsupportedTransformException(
                                $"{type.Name}.{method.Name}: cannot safely insert argument for {rule.RuleId} — control flow enters or leaves the argument range");
                    }

                    var ilp = method.Body.GetILProcessor();
                    var insertBefore = il[argStarts[rule.InsertionIndex]];

                    // Branches and switch cases that target the old argument start must be
                    // redirected to the first inserted instruction.
                    var jumpSources = new List<(Instruction Source, int SwitchIndex)>();
                    // Collected before inserting. Without this, branches into the old argument
                    // start would keep pointing at insertBefore and skip the new instructions.
                    foreach (var other in il)
                    {
                        if (other.Operand == insertBefore)
                        {
                            jumpSources.Add((other, -1));
                        }
                        else if (other.Operand is Instruction[] targets)
                        {
                            for (int k = 0; k < targets.Length; k++)
                                if (targets[k] == insertBefore)
                                    jumpSources.Add((other, k));
                        }
                    }

                    // insertIndex is read before emitting; afterwards that same index holds the
                    // first newly inserted instruction.
                    int insertIndex = il.IndexOf(insertBefore);
                    foreach (var arg in rule.NewTrailingArgs)
                        EmitArg(ilp, insertBefore, method, module, gameModule, arg);
                    var firstInserted = il[insertIndex];
                    foreach (var (source, switchIndex) in jumpSources)
                    {
                        if (switchIndex < 0)
                            source.Operand = firstInserted;
                        else
                            ((Instruction[])source.Operand)[switchIndex] = firstInserted;
                    }

                    // Only the operand changes, so the opcode stays call, callvirt or newobj.
                    instr.Operand = newMethodRef;
                    // A generous estimate rather than an exact depth: two slots per new argument
                    // plus one, which is 3 for a single inserted argument.
                    method.Body.MaxStackSize += rule.NewTrailingArgs.Count * 2 + 1;
                    patched++;
                    rescan = true;
                    break;
                }
            }
        }
        return patched;
    }

    // The real method's parameters must equal the old ones before the insertion point and
    // after the inserted block.
    private static bool MatchesOldPrefix(MethodDefinition realMethod, MigrationRule rule, int upToIndex)
    {
        // Callers already require the parameter count to equal old plus new. Example: old (A, B,
        // C) with one new argument at index 1 needs (A, X, B, C); A is compared at 0, and B and C
        // at 2 and 3. X's own type is never checked.
        if (realMethod.Parameters.Count < upToIndex) return false;
        for (int i = 0; i < upToIndex; i++)
        {
            if (realMethod.Parameters[i].ParameterType.FullName != rule.OldParamTypeFullNames[i])
                return false;
        }
        // These are the old parameters after the gap, compared at positions shifted by the number
        // of inserted arguments.
        int remaining = rule.OldParamTypeFullNames.Count - upToIndex;
        for (int i = 0; i < remaining; i++)
        {
            if (realMethod.Parameters[upToIndex + rule.NewTrailingArgs.Count + i].ParameterType.FullName != rule.OldParamTypeFullNames[upToIndex + i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Emits rule.NewTrailingArgs directly before each matching call, so they become its last
    /// arguments, then points the call at the game's method with NewParamCount parameters. Returns
    /// the number of call sites rewritten.
    /// </summary>
    public static int ApplyTrailingArgRule(ModuleDefinition module, ModuleDefinition gameModule, MigrationRule rule)
    {
        var realType = gameModule.GetTypes().FirstOrDefault(t => t.Name == rule.DeclaringTypeName);
        if (realType is null) return 0;
        // The old parameters must also form a prefix of the new ones, so an overload with the
        // same count but other leading parameter types is not taken.
        var realMethod = rule.MemberName == ".ctor"
            ? realType.Methods.FirstOrDefault(m => m.IsConstructor && m.Parameters.Count == rule.NewParamCount && MatchesOldPrefix(m, rule))
            : realType.Methods.FirstOrDefault(m => m.Name == rule.MemberName && m.Parameters.Count == rule.NewParamCount && MatchesOldPrefix(m, rule));
        if (realMethod is null) return 0;
        var newMethodRef = module.ImportReference(realMethod);

        int patched = 0;
        foreach (var type in module.GetTypes())
        foreach (var method in type.Methods)
        {
            if (!method.HasBody) continue;
            var il = method.Body.Instructions;
            bool changed = false;
            // No rescan is needed. The inserted instructions land before instr and contain no
            // calls, and when the loop reaches the rewritten call again its operand's parameters
            // no longer match.
            for (int i = 0; i < il.Count; i++)
            {
                var instr = il[i];
                if (instr.OpCode != OpCodes.Call && instr.OpCode != OpCodes.Callvirt && instr.OpCode != OpCodes.Newobj) continue;
                if (instr.Operand is not MethodReference called ||
                    called.Name != rule.MemberName ||
                    called.DeclaringType.Name != rule.DeclaringTypeName) continue;
                if (!rule.OldParamTypeFullNames.SequenceEqual(called.Parameters.Select(p => p.ParameterType.FullName))) continue;

                var ilp = method.Body.GetILProcessor();
                foreach (var arg in rule.NewTrailingArgs)
                    EmitArg(ilp, instr, method, module, gameModule, arg);
                // Branches and switch cases that targeted the call, such as the end of a
                // conditional last argument, now land on the first new argument, which is il[i].
                foreach (var other in il)
                {
                    if (other.Operand == instr)
                        other.Operand = il[i];
                    else if (other.Operand is Instruction[] targets)
                        for (int k = 0; k < targets.Length; k++)
                            if (targets[k] == instr)
                                targets[k] = il[i];
                }
                instr.Operand = newMethodRef;
                patched++;
                changed = true;
            }
            // Raised once per method, however many calls in it were rewritten.
            if (changed)
                method.Body.MaxStackSize += rule.NewTrailingArgs.Count * 2 + 1;
        }
        return patched;
    }

    /// <summary>
    /// Checks only that the first old-count parameters match in order; any extra trailing
    /// parameters are unconstrained.
    /// </summary>
    private static bool MatchesOldPrefix(MethodDefinition realMethod, MigrationRule rule)
    {
        int oldCount = rule.OldParamTypeFullNames.Count;
        if (realMethod.Parameters.Count < oldCount) return false;
        for (int i = 0; i < oldCount; i++)
        {
            if (realMethod.Parameters[i].ParameterType.FullName != rule.OldParamTypeFullNames[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Emits one new argument's IL before insertBefore. Successive calls append in order, so
    /// several arguments keep the rule's order.
    /// </summary>
    private static void EmitArg(ILProcessor ilp, Instruction insertBefore, MethodDefinition method, ModuleDefinition module, ModuleDefinition gameModule, NewArgSpec arg)
    {
        switch (arg.Kind)
        {
            case ArgKind.ConstantOpCode:
            {
                // ConstantOpCodeName must be the name of a public static field on OpCodes, for
                // example Ldc_I4_0 for ldc.i4.0.
                var opCode = (OpCode)typeof(OpCodes).GetField(arg.ConstantOpCodeName).GetValue(null);
                ilp.InsertBefore(insertBefore, ilp.Create(opCode));
                return;
            }
            case ArgKind.DefaultStruct:
            {
                // Compared with TypeDefinition.Name, so TypeFullName must hold the simple type
                // name for this lookup to succeed; otherwise the transform throws.
                var structDef = gameModule.GetTypes().FirstOrDefault(t => t.Name == arg.TypeFullName)
                    ?? throw new UnsupportedTransformException($"Cannot resolve struct type {arg.TypeFullName} for DefaultStruct arg");
                var structRef = module.ImportReference(structDef);
                // A fresh local for each emitted argument. ldloca with initobj zeroes it, then
                // ldloc pushes that zeroed value, equivalent to default(T).
                var local = new VariableDefinition(structRef);
                method.Body.Variables.Add(local);
                ilp.InsertBefore(insertBefore, ilp.Create(OpCodes.Ldloca_S, local));
                ilp.InsertBefore(insertBefore, ilp.Create(OpCodes.Initobj, structRef));
                ilp.InsertBefore(insertBefore, ilp.Create(OpCodes.Ldloc, local));
                return;
            }
            // Passes the address of a new local that nothing else reads, which fits an out or ref
            // parameter whose result the mod does not use. Only the four types below are
            // supported.
            case ArgKind.ScratchOut:
            {
                TypeReference scratchType;
                switch (arg.TypeFullName)
                {
                    case "System.Boolean":
                        scratchType = module.TypeSystem.Boolean;
                        break;
                    case "System.Int32":
                        scratchType = module.TypeSystem.Int32;
                        break;
                    case "System.String":
                        scratchType = module.TypeSystem.String;
                        break;
                    case "System.Single":
                        scratchType = module.TypeSystem.Single;
                        break;
                    default:
                        throw new UnsupportedTransformException($"Unsupported ScratchOut type {arg.TypeFullName}");
                }
                var scratch = new VariableDefinition(scratchType);
                method.Body.Variables.Add(scratch);
                ilp.InsertBefore(insertBefore, ilp.Create(OpCodes.Ldloca_S, scratch));
                return;
            }
            // Any other kind emits nothing, so the call would receive fewer arguments than the new
            // signature expects.
            default:
                return;
        }
    }

    /// <summary>
    /// Rewrites instance field loads, address-of and stores only. Matching is by simple type name
    /// and old field name, and the new field is found by NewFieldName on the game type.
    /// </summary>
    public static int ApplyFieldRenameRule(ModuleDefinition module, ModuleDefinition gameModule, MigrationRule rule)
    {
        var realType = gameModule.GetTypes().FirstOrDefault(t => t.Name == rule.DeclaringTypeName);
        var realField = realType?.Fields.FirstOrDefault(f => f.Name == rule.NewFieldName);
        if (realField is null) return 0;
        var newFieldRef = module.ImportReference(realField);

        int patched = 0;
        foreach (var type in module.GetTypes())
        foreach (var method in type.Methods)
        {
            if (!method.HasBody) continue;
            foreach (var instr in method.Body.Instructions)
            {
                if (instr.OpCode != OpCodes.Ldfld && instr.OpCode != OpCodes.Ldflda && instr.OpCode != OpCodes.Stfld) continue;
                if (instr.Operand is FieldReference fieldRef &&
                    fieldRef.Name == rule.OldFieldName &&
                    fieldRef.DeclaringType.Name == rule.DeclaringTypeName)
                {
                    // Only the operand is replaced; the opcode and stack shape stay as they were.
                    instr.Operand = newFieldRef;
                    patched++;
                }
            }
        }
        return patched;
    }

    /// <summary>
    /// Retargets a call whose old return type no longer matches and inserts an ldfld of
    /// ExtractFieldName right after it. Code following the call then receives that field instead of
    /// the whole new return value.
    /// </summary>
    public static int ApplyReturnFieldExtractionRule(ModuleDefinition module, ModuleDefinition gameModule, MigrationRule rule)
    {
        var realType = gameModule.GetTypes().FirstOrDefault(t => t.Name == rule.DeclaringTypeName);
        // The game method is picked by name and parameter count only, with the first match
        // winning.
        var realMethod = realType?.Methods.FirstOrDefault(m => m.Name == rule.MemberName && m.Parameters.Count == rule.OldParamTypeFullNames.Count);
        if (realMethod is null) return 0;
        var newMethodRef = module.ImportReference(realMethod);
        // A return type without a reachable definition, or one lacking the named field, makes the
        // rule return 0 before any change.
        var returnType = realMethod.ReturnType.Resolve();
        var extractField = returnType?.Fields.FirstOrDefault(f => f.Name == rule.ExtractFieldName);
        if (extractField is null) return 0;
        var extractFieldRef = module.ImportReference(extractField);

        int patched = 0;
        foreach (var type in module.GetTypes())
        foreach (var method in type.Methods)
        {
            if (!method.HasBody) continue;
            var il = method.Body.Instructions;
            for (int i = 0; i < il.Count; i++)
            {
                var instr = il[i];
                if (instr.OpCode != OpCodes.Call && instr.OpCode != OpCodes.Callvirt) continue;
                if (instr.Operand is not MethodReference called ||
                    called.Name != rule.MemberName ||
                    called.DeclaringType.Name != rule.DeclaringTypeName ||
                    called.ReturnType.FullName != rule.OldReturnTypeFullName) continue;
                if (!rule.OldParamTypeFullNames.SequenceEqual(called.Parameters.Select(p => p.ParameterType.FullName))) continue;

                var ilp = method.Body.GetILProcessor();
                instr.Operand = newMethodRef;
                // ldfld accepts either an object reference or a value-type instance on the stack,
                // so this works for a class or a struct return type.
                var loadField = ilp.Create(OpCodes.Ldfld, extractFieldRef);
                // Inserted after the call so the returned value is consumed immediately. The
                // loop's next step visits this ldfld, which is not a call, and moves on.
                ilp.InsertAfter(instr, loadField);
                method.Body.MaxStackSize += 1;
                patched++;
            }
        }
        return patched;
    }

    // Replaces the patch class's ambiguous HarmonyPatch(type, name) with
    // HarmonyPatch(type, name, argumentTypes) naming the rule's chosen overload.
    public static bool ApplyHarmonyDisambiguationRule(ModuleDefinition module, ModuleDefinition gameModule, MigrationRule rule)
    {
        // The rule is scoped to one patch class by full name; nothing else in the module is
        // touched.
        var patchClass = module.GetTypes().FirstOrDefault(t => t.FullName == rule.RequiresPatchClassFullName);
        if (patchClass is null) return false;
        var realType = gameModule.GetTypes().FirstOrDefault(t => t.Name == rule.DeclaringTypeName);
        if (realType is null) return false;
        // The chosen overload must match the rule's parameter type list exactly, compared by full
        // names.
        var chosen = realType.Methods.FirstOrDefault(m =>
            m.Name == rule.MemberName &&
            m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(rule.ChosenOverloadParamTypeFullNames));
        if (chosen is null) return false;

        var typeHarmonyAttrs = patchClass.CustomAttributes.Where(a => a.AttributeType.Name == "HarmonyPatch").ToList();
        // Any HarmonyPatch attribute, class- or method-level, is used only to find the attribute
        // type so its three-argument constructor can be imported.
        var anyHarmonyAttr = typeHarmonyAttrs
            .Concat(patchClass.Methods.SelectMany(m => m.CustomAttributes))
            .FirstOrDefault(a => a.AttributeType.Name == "HarmonyPatch");
        if (anyHarmonyAttr is null) return false;

        // First throws if the resolved attribute type has no (Type, string, array) constructor.
        var ctorDef = anyHarmonyAttr.AttributeType.Resolve().Methods.First(m =>
            m.IsConstructor &&
            m.Parameters.Count == 3 &&
            m.Parameters[0].ParameterType.FullName == "System.Type" &&
            m.Parameters[1].ParameterType.FullName == "System.String" &&
            m.Parameters[2].ParameterType.IsArray);
        var newCtorRef = module.ImportReference(ctorDef);

        // Builds a fresh attribute on each call, with typeof(the game type), the member name, and
        // a Type[] of the chosen overload's parameter types imported into the mod.
        CustomAttribute BuildDisambiguatedAttr()
        {
            var attr = new CustomAttribute(newCtorRef)
            {
                ConstructorArguments =
                {
                    new CustomAttributeArgument(module.ImportReference(typeof(Type)), module.ImportReference(realType)),
                    new CustomAttributeArgument(module.TypeSystem.String, rule.MemberName),
                }
            };
            var typeArrayType = new ArrayType(module.ImportReference(typeof(Type)));
            var argTypes = chosen.Parameters
                .Select(p => new CustomAttributeArgument(module.ImportReference(typeof(Type)), module.ImportReference(p.ParameterType)))
                .ToArray();
            attr.ConstructorArguments.Add(new CustomAttributeArgument(typeArrayType, argTypes));
            return attr;
        }

        // Prefers a class-level attribute that names exactly this type and member with two
        // arguments; that attribute is replaced whole.
        var typeLevelAttr = typeHarmonyAttrs.FirstOrDefault(a =>
            a.ConstructorArguments.Count == 2 &&
            a.ConstructorArguments[0].Value is TypeReference attrType &&
            attrType.Name == rule.DeclaringTypeName &&
            a.ConstructorArguments[1].Value is string attrMember &&
            attrMember == rule.MemberName);
        if (typeLevelAttr is not null)
        {
            patchClass.CustomAttributes.Remove(typeLevelAttr);
            patchClass.CustomAttributes.Add(BuildDisambiguatedAttr());
            return true;
        }

        // Otherwise the first patch method whose merged attributes point at this target without
        // explicit arguments receives the new attribute, and the function returns after changing
        // only that method.
        foreach (var method in patchClass.Methods)
        {
            var methodHarmonyAttrs = method.CustomAttributes.Where(a => a.AttributeType.Name == "HarmonyPatch").ToList();
            if (methodHarmonyAttrs.Count == 0) continue;
            var (declType, methodName, hasExplicitArgs) = MergeHarmonyAttrs(methodHarmonyAttrs.Concat(typeHarmonyAttrs));
            if (hasExplicitArgs) continue;
            if (declType?.Name != rule.DeclaringTypeName || methodName != rule.MemberName) continue;

            // Removes the attribute that supplied the name so the method does not carry two names.
            // A separate class-level attribute stays and still merges with the new one.
            var nameAttr = methodHarmonyAttrs.FirstOrDefault(a =>
                a.ConstructorArguments.Any(arg => arg.Value is string s && s == rule.MemberName));
            if (nameAttr is not null)
                method.CustomAttributes.Remove(nameAttr);
            method.CustomAttributes.Add(BuildDisambiguatedAttr());
            return true;
        }
        return false;
    }
}
